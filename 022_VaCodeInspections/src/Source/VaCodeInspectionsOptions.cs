/*
 * Holds the extension's settings as static fields and loads them from and saves them to the
 * current user's registry key Registry.RootKey. Nearly every setting is a triple: a Default
 * constant, a static field starting at that default, and a Reg value name; booleans are stored as
 * DWORD 0/1. Load fills the fields, sends the parsed checker options to SourceManager_client and
 * subscribes to the VA settings service, so any change made there runs RaiseSettingsChanged.
 * RaiseSettingsChanged tells listeners and then syncs logging and the inspection-enabled flag with
 * VA. The issues-in-headers values are gated by a feature flag that is read from the registry only
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Policy;
using System.Windows;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;
using TelvoVan.VaCodeInspections.IPC;
using DradaVia.VisualAssist.Interop;

namespace TelvoVan.VaCodeInspections
{
    public static class Settings
    {
        /// <summary>
        /// While true, Save returns at once and nothing is written to the registry.
        /// </summary>
        internal static bool ASTDontSaveSettings = false;




        #region General Options

        public const bool DefaultEnableCodeInspections = true;
        public static bool EnableCodeInspections = DefaultEnableCodeInspections;
        internal const string RegEnableCodeInspections = @"EnableCodeInspections";

        public const bool DefaultEnableWhileDebugging = false;
        public static bool EnableWhileDebugging = DefaultEnableWhileDebugging;
        internal const string RegEnableWhileDebugging = @"EnableWhileDebugging";

        /// <summary>
        /// Both AutoReparseOnBattery and AutoReparse are read in Load and written in Save as DWORD
        /// 0/1 values.
        /// </summary>
        public const bool DefaultAutoReparseOnBattery = true;
        public static bool AutoReparseOnBattery = DefaultAutoReparseOnBattery;
        internal const string RegAutoReparseOnBattery = @"AutoReparseOnBattery";
        #endregion


        #region View Options
        public const bool DefaultShowScrollbarMargin = true;
        public static bool ShowScrollbarMargin = DefaultShowScrollbarMargin;
        internal const string RegShowScrollbarMargin = @"ShowScrollbarMargin";

        public const bool DefaultUnderlineCodeIssues = true;
        public static bool UnderlineCodeIssues = DefaultUnderlineCodeIssues;
        internal const string RegUnderlineCodeIssues = @"UnderlineCodeIssues";

        // This is a bad place to store it, as it does not have anything to do with each other.
        public const bool DefaultShowUnevaluatedCheckers = false;
        #endregion






        #region Checker Options

        /// <summary>
        /// Expected format is semicolon-separated key=value pairs; Load parses it and sends each
        /// pair to SourceManager_client.
        /// </summary>
        public const string DefaultCheckerOptions = @"";
        public static string CheckerOptions = DefaultCheckerOptions;
        internal const string RegCheckerOptions = @"AdditionalCheckerOptions";




        public const string DefaultAdditionalCompileFlags = @"";
        public static string AdditionalCompileFlags = DefaultAdditionalCompileFlags;
        internal const string RegAdditionalCompileFlags = @"AdditionalCompileFlags";



        public static bool SuppressErrors = true;
        public static bool EnableProfiling = false;
        #endregion



        #region Processing
        public static bool ShowCheckNameInTooltip = DefaultShowCheckNameInTooltip;
        public const bool DefaultShowCheckNameInTooltip = false;
        internal const string RegShowCheckNameInTooltip = @"ShowCheckNameInTooltip";





        public const bool DefaultAutoReparse = true;
        public static bool AutoReparse = DefaultAutoReparse;
        internal const string RegAutoReparse = @"AutoReparse";





        public const bool DefaultShowQuickActionsOnCaret = false;
        public static bool ShowQuickActionsOnCaret = DefaultShowQuickActionsOnCaret;
        internal const string RegShowQuickActionsOnCaret = @"ShowQuickActionsOnCaret";





        /// <summary>
        /// Has no initializer, so it stays null.
        /// </summary>
        public static readonly Int32? DontRestartServer_MaxAbsoluteRestarts;

        // No need to restart when it's crashing this times in few minutes
        public static readonly Int32 DontRestartServer_MaxShortTimeRestarts = 3;
        public static readonly int? DontRestartServer_MaxShortTimeRestarts_min = 1;

        // Server is killed when it's rendered unstable for a particular file
        public static readonly int MaximumCrashesForASingleFile = 5;


        #endregion



        #region File spec [Auto Add Directory Includes]
        public const bool DefaultAddIncludeDirective = true;
        public static bool AddIncludeDirective = DefaultAddIncludeDirective;
        internal const string RegAddIncludeDirective = @"AddIncludeDirective";


        /// <summary>
        /// Matches "third party", "3rd party", "thirdparty" or "3rd   party", since [ ]* allows any
        /// number of spaces. Load reads it from Registry.RootKey_parent, not RootKey, and Save does
        /// not write it.
        /// </summary>
        public const string DefaultThirdPartyRegex = @"(third|3rd)[ ]*party";
        public static string ThirdPartyRegex = DefaultThirdPartyRegex;
        internal const string RegThirdPartyRegex = @"ThirdPartyRegex";

        public const bool DefaultExclude3rdPartyDirectories = true;
        public static bool Exclude3rdPartyDirectories = DefaultExclude3rdPartyDirectories;
        internal const string RegExclude3rdPartyDirectories = @"Exclude3rdPartyDirectories";

        public const bool DefaultExcludeSystemDirectories = true;
        public static bool ExcludeSystemDirectories = DefaultExcludeSystemDirectories;
        internal const string RegExcludeSystemDirectories = @"ExcludeSystemDirectories";
        #endregion



        #region Issues in headers
        public const bool DefaultEnableIssuesInHeadersFeature = false;
        /// <summary>
        /// Null means the feature flag has not been read yet; Load reads it from the registry only
        /// while it is null, so a value assigned in code survives later Load calls.
        /// </summary>
        public static bool? _EnableIssuesInHeadersFeature = null;
        /// <summary>
        /// These backing values are read and written straight by Load; other code reaches them
        /// through the gated EnableIssuesInHeaders and TryToGuessMatchingCpp properties further
        /// down.
        /// </summary>
        public static bool _EnableIssuesInHeaders { get; set; } = DefaultEnableIssuesInHeaders;
        public static int _TryToGuessMatchingCpp { get; set; } = DefaultTryToGuessMatchingCpp;


        internal const string RegEnableIssuesInHeadersFeature = @"EnableIssuesInHeadersFeature";
        internal const string RegEnableIssuesInHeaders = @"EnableIssuesInHeaders";
        internal const string RegTryToGuessMatchingCpp = @"TryToGuessMatchingCpp";




        public const bool DefaultEnableIssuesInHeaders = false;

        /// <summary>
        /// Read as 0 or 1 according to the trailing note; the gated property returns 0 whenever the
        /// feature is off.
        /// </summary>
        public const int DefaultTryToGuessMatchingCpp = 1;      //No | Yes
        public const bool DefaultShowClangNames = false;
        #endregion




        #region Checkers
        public const string DefaultCheckerFilter = @"";
        public static string CheckerFilter = DefaultCheckerFilter;
        internal const string RegCheckerFilter = @"CheckerFilter";

        public static bool ShowDebugTabs { get; set; } = DefaultShowDebugTabs;
        public const bool DefaultShowDebugTabs = false;
        internal const string RegShowDebugTabs = @"ShowDebugTabs";




        public const string DefaultSelectedCheckersSet = @"Combined";
        public static string SelectedCheckersSet = DefaultSelectedCheckersSet;
        internal const string RegSelectedCheckersSet = @"SelectedCheckersSet";


        public const string DefaultCheckersSets = @"";
        public static string CheckersSets = DefaultCheckersSets;
        internal const string RegCheckersSets = @"CheckersSets";
        #endregion





        #region STUFF
        /// <summary>
        /// Null until first read, so the registry is read once and later reads use the cached
        /// value.
        /// </summary>
        static bool? _pwDbPerVsVersion = null;

        public const bool DefaultPWDbPerVsVersion = false;
        public static bool PWDbPerVsVersion
        {
            get
            {
                if (!_pwDbPerVsVersion.HasValue)
                {
                    _pwDbPerVsVersion = LoadPWDbPerVsVersion();
                }
                // Compares with true so that a null value would give false, although the branch
                // above has already set it.
                return (_pwDbPerVsVersion == true);
            }
        }



        internal const string RegPWDbPerVsVersion = @"PWDbPerVsVersion";

        public static bool LoadPWDbPerVsVersion()
        {
            try
            {
                // When the key is missing, OpenSubKey returns null and GetValue throws. That
                // exception, and the cast exception from a non-integer value, land in the catch,
                // which returns false (the same as the default).
                using (RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(global::TelvoVan.VaCodeInspections.Registry.RootKey))
                {
                    return ((int)subkey.GetValue(RegPWDbPerVsVersion, DefaultPWDbPerVsVersion ? 1 : 0)) != 0;
                }
            }
            catch
            {
                return false;
            }
        }
        


        /// <summary>
        /// CreateSubKey creates the key if it is missing; every failure is swallowed, and the
        /// cached _pwDbPerVsVersion is not updated here.
        /// </summary>
        public static void SavePWDbPerVsVersion(bool value)
        {
            try
            {
                using (RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(global::TelvoVan.VaCodeInspections.Registry.RootKey))
                {
                    subkey.SetValue(RegPWDbPerVsVersion, value ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch { }
        }
        #endregion





        internal const string RegPWStoreDebugOutput = @"PWStoreDebugOutput";
        public const bool DefaultPWStoreDebugOutput = true;

        /// <summary>
        /// Unlike LoadPWDbPerVsVersion, a failure here returns the default, which is true.
        /// </summary>
        public static bool LoadPWStoreDebugOutput()
        {
            try
            {
                using (RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(global::TelvoVan.VaCodeInspections.Registry.RootKey))
                {
                    return ((int)subkey.GetValue(RegPWStoreDebugOutput, DefaultPWStoreDebugOutput ? 1 : 0)) != 0;
                }
            }
            catch
            {
                return DefaultPWStoreDebugOutput;
            }
        }
        
        
        
        public static void SavePWStoreDebugOutput(bool value)
        {
            try 
            { 
                using (RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(global::TelvoVan.VaCodeInspections.Registry.RootKey))    
                {
                    subkey.SetValue(RegPWStoreDebugOutput, value ? 1 : 0, RegistryValueKind.DWord);
                }
            }
            catch { }
        }






        // Settings logic

        public static void Load() 
        {
            // Everything below sits in one try, so the first failure skips all later reads. For
            // example, a missing key gives a null subkey, or a value stored as text fails the
            // (int) cast, and the remaining fields keep whatever values they held before.
            using (RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(global::TelvoVan.VaCodeInspections.Registry.RootKey))
            {
                try
                {
                    EnableCodeInspections = ((int)subkey.GetValue(RegEnableCodeInspections, DefaultEnableCodeInspections ? 1 : 0)) != 0;
                    EnableWhileDebugging = ((int)subkey.GetValue(RegEnableWhileDebugging, DefaultEnableWhileDebugging ? 1 : 0)) != 0;
                    AutoReparseOnBattery = ((int)subkey.GetValue(RegAutoReparseOnBattery, DefaultAutoReparseOnBattery ? 1 : 0)) != 0;

                    ShowScrollbarMargin = ((int)subkey.GetValue(RegShowScrollbarMargin, DefaultShowScrollbarMargin ? 1 : 0)) != 0;
                    UnderlineCodeIssues = ((int)subkey.GetValue(RegUnderlineCodeIssues, DefaultUnderlineCodeIssues ? 1 : 0)) != 0;

                    // The "as string" cast gives null rather than throwing when the stored value
                    // is not a string.
                    CheckerOptions = subkey.GetValue(RegCheckerOptions, DefaultCheckerOptions) as string;
                    AdditionalCompileFlags = subkey.GetValue(RegAdditionalCompileFlags, DefaultAdditionalCompileFlags) as string;


                    ShowCheckNameInTooltip = ((int)subkey.GetValue(RegShowCheckNameInTooltip, DefaultShowCheckNameInTooltip ? 1 : 0)) != 0;
                    AutoReparse = ((int)subkey.GetValue(RegAutoReparse, DefaultAutoReparse ? 1 : 0)) != 0;
                    ShowQuickActionsOnCaret = ((int)subkey.GetValue(RegShowQuickActionsOnCaret, DefaultShowQuickActionsOnCaret ? 1 : 0)) != 0;

                    AddIncludeDirective = ((int)subkey.GetValue(RegAddIncludeDirective, DefaultAddIncludeDirective ? 1 : 0)) != 0;
                    using (RegistryKey subkey2 = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(global::TelvoVan.VaCodeInspections.Registry.RootKey_parent))
                    {
                        ThirdPartyRegex = subkey2.GetValue(RegThirdPartyRegex, DefaultThirdPartyRegex) as string;
                    }
                    Exclude3rdPartyDirectories = ((int)subkey.GetValue(RegExclude3rdPartyDirectories, DefaultExclude3rdPartyDirectories ? 1 : 0)) != 0;
                    ExcludeSystemDirectories = ((int)subkey.GetValue(RegExcludeSystemDirectories, DefaultExcludeSystemDirectories ? 1 : 0)) != 0;

                    // A value of -1 marks the entry as absent. In that case the default is written
                    // back through a writable key, so the next Load finds a stored value; if that
                    // write fails, the default is still used in memory.
                    if (!_EnableIssuesInHeadersFeature.HasValue)
                    {
                        int v = (int)subkey.GetValue(RegEnableIssuesInHeadersFeature, -1);
                        if (v == -1)
                        {
                            v = DefaultEnableIssuesInHeadersFeature ? 1 : 0;
                            try
                            {
                                using (RegistryKey _subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(global::TelvoVan.VaCodeInspections.Registry.RootKey, writable: true))
                                {
                                    _subkey.SetValue(RegEnableIssuesInHeadersFeature, v);
                                }
                            }
                            catch
                            {
                            }
                        }
                        _EnableIssuesInHeadersFeature = (v != 0); 
                    }

                    _EnableIssuesInHeaders = ((int)subkey.GetValue(RegEnableIssuesInHeaders, DefaultEnableIssuesInHeaders ? 1 : 0)) != 0;
                    // Assigned straight to the backing value, so the stored number is kept even
                    // while the feature is off; only the property getter hides it.
                    _TryToGuessMatchingCpp = ((int)subkey.GetValue(RegTryToGuessMatchingCpp, DefaultTryToGuessMatchingCpp)); ;
                    CheckerFilter = subkey.GetValue(RegCheckerFilter, DefaultCheckerFilter) as string;
                    ShowDebugTabs = ((int)subkey.GetValue(RegShowDebugTabs, DefaultShowDebugTabs ? 1 : 0)) != 0;



                    // Skipped when the PWDbPerVsVersion getter already loaded and cached it.
                    if (!_pwDbPerVsVersion.HasValue)
                    {
                        _pwDbPerVsVersion = LoadPWDbPerVsVersion();
                    }
                    SelectedCheckersSet = subkey.GetValue(RegSelectedCheckersSet, DefaultSelectedCheckersSet) as string;
                    CheckersSets = subkey.GetValue(RegCheckersSets, DefaultCheckersSets) as string;
                }
                catch
                {
                }
            }



            // Example: "a=1;b=x=y;=z;c" sends ("a","1") and ("b","x=y"). "=z" is skipped because n
            // > 0 requires a non-empty key, and "c" is skipped because it has no '='. An empty
            // string gives one empty entry, so nothing is sent.
            foreach (string checkerOption in CheckerOptions.Split(';'))
            {
                int n = checkerOption.IndexOf('=');
                if (n > 0)
                {
                    string ckey = checkerOption.Substring(0, n);
                    string cval = checkerOption.Substring(n + 1);
                    SourceManager_client.SetCheckerOption(ckey, cval);
                }
            }


            var vam = VaManagedService.Get();
            // Removing the handler before adding it keeps repeated Load calls from attaching it
            // twice.
            vam.Settings.OnSettingsChanged -= Settings_OnSettingsChanged;
            vam.Settings.OnSettingsChanged += Settings_OnSettingsChanged;
        }



        


        /// <summary>
        /// With save_only_ui_state true, only CheckerFilter and SelectedCheckersSet are written and
        /// every other stored value is left as it is.
        /// </summary>
        public static void Save(bool save_only_ui_state = false)
        {
            if (ASTDontSaveSettings)
                return;

            using (RegistryKey subkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(global::TelvoVan.VaCodeInspections.Registry.RootKey, writable: true))
            {
                if (!save_only_ui_state)
                {
                    // With DWord kind the bool is written as 1 or 0, which matches the (int) != 0
                    // read in Load.
                    subkey.SetValue(RegEnableCodeInspections, EnableCodeInspections, RegistryValueKind.DWord);
                    subkey.SetValue(RegEnableWhileDebugging, EnableWhileDebugging, RegistryValueKind.DWord);
                    subkey.SetValue(RegAutoReparseOnBattery, AutoReparseOnBattery, RegistryValueKind.DWord);

                    subkey.SetValue(RegShowScrollbarMargin, ShowScrollbarMargin, RegistryValueKind.DWord);
                    subkey.SetValue(RegUnderlineCodeIssues, UnderlineCodeIssues, RegistryValueKind.DWord);
                    subkey.SetValue(RegCheckerOptions, CheckerOptions);

                    subkey.SetValue(RegShowCheckNameInTooltip, ShowCheckNameInTooltip, RegistryValueKind.DWord);
                    subkey.SetValue(RegAutoReparse, AutoReparse, RegistryValueKind.DWord);
                    subkey.SetValue(RegShowQuickActionsOnCaret, ShowQuickActionsOnCaret, RegistryValueKind.DWord);

                    subkey.SetValue(RegAddIncludeDirective, AddIncludeDirective, RegistryValueKind.DWord);
                                                           
                    subkey.SetValue(RegExclude3rdPartyDirectories, Exclude3rdPartyDirectories, RegistryValueKind.DWord);
                    subkey.SetValue(RegExcludeSystemDirectories, ExcludeSystemDirectories, RegistryValueKind.DWord);

                    // When the feature is off these values are not written, so the stored values
                    // survive. Writing would store the gated getters' false and 0 instead.
                    if (EnableIssuesInHeadersFeature)
                    {
                        subkey.SetValue(RegEnableIssuesInHeaders, EnableIssuesInHeaders, RegistryValueKind.DWord);
                        subkey.SetValue(RegTryToGuessMatchingCpp, TryToGuessMatchingCpp, RegistryValueKind.DWord);
                    }
                    subkey.SetValue(RegCheckersSets, CheckersSets);
                }

                subkey.SetValue(RegCheckerFilter, CheckerFilter);
                subkey.SetValue(RegSelectedCheckersSet, SelectedCheckersSet);
            }
        }

        #region Interface
        /// <summary>
        /// Raised with a null sender and EventArgs.Empty.
        /// </summary>
        public static event EventHandler<EventArgs> SettingsChanged;

        public static bool VaEnabled => VaManagedService.Get().Settings.VaEnabled;
        public static bool VaLicensed => VaManagedService.Get().Settings.GetBoolSetting("VaLicensed", false);
        #endregion

        /// <summary>
        /// Listeners run first; then the local log file and SourceManager_client logging are both
        /// set to VA's logging flag. Last, VA is told that inspections are on when either
        /// EnableCodeInspections or BufferListener.UsePwForEditorLink is true.
        /// </summary>
        public static void RaiseSettingsChanged()
        {
            if (SettingsChanged != null)
                SettingsChanged(null, EventArgs.Empty);

            var vam = VaManagedService.Get();
            bool bOn = vam.IsLoggingEnabledW();
            if (bOn)
            {
                Logger.OpenLogFile();
            }
            else
            {
                Logger.CloseLogFile();
            }
            SourceManager_client.EnableLogging(bOn);

            vam.UpdateInspectionEnabledSetting(EnableCodeInspections || BufferListener.UsePwForEditorLink);
        }



        /// <summary>
        /// Attached in Load, so every VA settings change re-runs the full RaiseSettingsChanged
        /// sequence.
        /// </summary>
        private static void Settings_OnSettingsChanged(object sender, EventArgs e)
        {
            RaiseSettingsChanged();
        }


        public static bool EnableIssuesInHeadersFeature
        {
            // Since the default constant is false, the result is the loaded flag itself, with null
            // counting as false. The setter changes only memory; the flag is not saved.
            get => DefaultEnableIssuesInHeadersFeature || _EnableIssuesInHeadersFeature.GetValueOrDefault();
            set => _EnableIssuesInHeadersFeature = value;
        }
        public static bool EnableIssuesInHeaders
        {
            // Example: with the feature off, setting true is ignored and the getter returns false;
            // once the feature is on, the stored value shows through.
            get => !EnableIssuesInHeadersFeature ? false : _EnableIssuesInHeaders;
            set
            {
                if (EnableIssuesInHeadersFeature)
                    _EnableIssuesInHeaders = value;
            }
        }
        public static int TryToGuessMatchingCpp
        {
            // Returns 0 while the feature is off, whatever number was loaded, and ignores writes
            // until the feature is on.
            get => !EnableIssuesInHeadersFeature ? 0 : _TryToGuessMatchingCpp;
            set
            {
                if (EnableIssuesInHeadersFeature)
                    _TryToGuessMatchingCpp = value;
            }
        }


        /// <summary>
        /// These pass-throughs read VA's current settings on every access rather than caching them.
        /// </summary>
        public static bool UseTomatoes => VaManagedService.Get().Settings.UseTomatoBackground;
        public static bool ShowQuickActionsOnHover => VaManagedService.Get().Settings.ShowQuickActionsOnHover;
        /// <summary>
        /// Uses TryGet, so it returns false instead of calling Get when the VA service is not
        /// available.
        /// </summary>
        public static bool VaIntelligenceEnabled => VaManagedService.TryGet(out var vam) && vam.Settings.GetBoolSetting("EnableExplainWithAI", false);
    }
}
