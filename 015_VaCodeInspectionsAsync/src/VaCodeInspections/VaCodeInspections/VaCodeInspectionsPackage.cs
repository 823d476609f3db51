/*
 * Registers a background-loading Visual Studio package that wires menu commands to a quick-fix
 * tool window and inspection toggles, and manages the lifetime of an out-of-process inspection
 * server reached over IPC. Startup runs in two phases. InitializeAsync reads the IDE major
 * version, builds the registry root and runs InitializeAsyncServices off the UI thread. It then
 * switches to the UI thread for InitializePkg, which registers commands, subscribes to settings
 * and power changes, and advises solution events. Static properties such as Instance,
 * VsSolutionService and the editor services, plus the _isPkgInitialized flag, are shared with
 * other classes and with the server restart callback. Dispose detaches handlers and calls
 * ShutdownServices on the UI thread, and a nested invoker lets test automation change settings and
 * revert them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.Design;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Classification;
using DradaVia.VisualAssist.Interop;
using VaManagedComLib;
using vaIPCnet;
using TelvoVan.VaCodeInspections.IPC;
using VaWPFTheming;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Background auto-load in three UI contexts starts the package without the user invoking a
    /// command, and AllowsBackgroundLoading is what lets InitializeAsync begin off the UI thread.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [ProvideAutoLoad("{D2567162-F94F-4091-8798-A096E61B8B50}", PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideAutoLoad("{8B382828-6202-11d1-8870-0000F87579D2}", PackageAutoLoadFlags.BackgroundLoad)]
    [Guid("3606fe1f-0d41-407b-92ff-509729da3fa6")]
    [ProvideAutoLoad("{F1536EF8-92EC-443C-9ED7-FDADF150DA82}", PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(QuickFixListToolWindow))]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public sealed class VaCodeInspectionsPackage : AsyncPackage, IVsSolutionEvents
    {
        #region Fields and Constants

        /// <summary>
        /// Read-only and true, so InitializeAsync always creates VaPWClangPkg and ShutdownServices
        /// always shuts it down; with false, neither step would run.
        /// </summary>
        public static readonly bool UsePWServer = true;

        /// <summary>Visual Studio major version (eg 16 for VS2019).</summary>
        private static int _vsVer = 0;

        /// <summary>
        /// Static so LoadPackage can check it without an instance. It is set only at the end of
        /// InitializePkg, and not at all if the solution service is missing. ShutdownServices
        /// clears it first, so ShouldServerBeRestarted refuses restarts during teardown.
        /// </summary>
        private static bool _isPkgInitialized = false;

        /// <summary>
        /// Null until AdviseSolutionEvents succeeds; Dispose unadvises only when it is set and then
        /// clears it.
        /// </summary>
        private uint? solution_events_cookie;

        /// <summary>
        /// The same key registers the restart callback, unregisters it and stops the server, so all
        /// three calls must agree on it.
        /// </summary>
        public static readonly string ipc_server_instance = "VaCodeInspectionsServer.exe_CI_1";

        /// <summary>
        /// Stays empty when the database directory is missing; ShouldServerBeRestarted reuses it to
        /// reinitialize the source manager with the same path.
        /// </summary>
        private string tmpDir = string.Empty;

        /// <summary>
        /// Holds the invoker registered for the running test, and null otherwise.
        /// </summary>
        internal CI_AST AST;

        /// <summary>
        /// Snapshot of EnableCodeInspections taken when a test starts, so the user's value can be
        /// restored when it ends; null outside a test.
        /// </summary>
        private bool? _userEnabledCI;

        /// <summary>
        /// Command IDs in the guidVaCodeInspectionsCmdSet group; they must match the IDs in the
        /// Menus.ctmenu command table, or these handlers are never reached.
        /// </summary>
        private const int cmdidVaCodeInspectionsQuickFix = 257;
        private const int cmdidVaCodeInspectionsChecker = 259;
        private const int cmdidVaCodeInspectionsToggleAutoReparse = 260;
        private const int cmdidVaCodeInspectionsQuickFixReparse = 515;
        private const int cmdidVaCodeInspectionsQuickFixCurrDocOnly = 517;
        private const int cmdidVaCodeInspectionsQuickFixScopeToChecker = 518;
        private const int cmdidVaCodeInspectionsQuickFixApplySelected = 519;
        private const int cmdidVaCodeInspectionsQuickFixApplyAll = 520;

        #endregion

        public VaCodeInspectionsPackage()
        {
            // Defer anything requiring VSPackage.Site until Initialize...
        }

        /// <summary>Imports MEF service exports from Visual Studio.</summary>
        /// <remarks>May not always import the service...</remarks>
        public static bool TryImportService<T>(out T service) where T : class
        {
            // Throws when called off the UI thread; EditorFormatMapService calls this whenever its
            // weak reference has no live target.
            ThreadHelper.ThrowIfNotOnUIThread("TryImportService");
            // If the component model is unavailable, service is set to null and false is returned;
            // otherwise the result tells whether MEF supplied an export of T.
            if (ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel)) is IComponentModel componentModel)
            {
                service = componentModel.GetService<T>();
                return service != null;
            }
            service = null;
            return false;
        }

        #region Event Handlers

        /// <summary>
        /// Does nothing until VaPWClangPkg.Instance exists.
        /// </summary>
        private void ToggleVaCodeInspections(object sender, EventArgs e)
        {
            VaPWClangPkg.Instance?.ToggleSolutionInspections();
        }

        private void ToggleAutoReparse(object sender, EventArgs e)
        {
            // Flipping the setting and raising the change event makes OnSettingsChanged refresh
            // this command's checked state and the reparse command's enablement.
            Settings.AutoReparse = !Settings.AutoReparse;
            Settings.RaiseSettingsChanged();
        }

        /// <summary>
        /// Has the void, EventHandler-shaped signature a menu command needs, and hops to the main
        /// thread because ShowToolWindow asserts the UI thread.
        /// </summary>
        private async void ShowToolWindowAsync_(object sender, EventArgs e)
        {
            await JoinableTaskFactory.SwitchToMainThreadAsync();
            ShowToolWindow(sender, e);
        }

        private void ShowToolWindow(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("ShowToolWindow");

            // Get the instance number 0 of this tool window. This window is single instance so this instance is actually the only one.
            // The last flag is set to true so that if the tool window does not exists it will be created.
            var window = CreateToolWindow();
            IVsWindowFrame windowFrame = (IVsWindowFrame)window?.Frame;
            // The null-conditional path turns a missing frame into E_FAIL, so ThrowOnFailure
            // raises a COM exception instead of a null reference.
            ErrorHandler.ThrowOnFailure(windowFrame?.Show() ?? VSConstants.E_FAIL);
        }

        internal ToolWindowPane CreateToolWindow()
        {
            ThreadHelper.ThrowIfNotOnUIThread("CreateToolWindow");
            ToolWindowPane window = FindToolWindow(typeof(QuickFixListToolWindow), 0, true);
            // A missing pane and a pane without a frame are both reported as NotSupportedException
            // with a localized message, so callers only ever get back a window they can show.
            if (window is null || window.Frame is null)
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }

            return window;
        }
        #endregion

        #region Package Members

        /// <summary>Package initialization</summary>
        protected override async System.Threading.Tasks.Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Set global static instance...
            Instance = this;

            // Call base class to perform any necessary initialization...
            await base.InitializeAsync(cancellationToken, progress);

            // The main-thread lambda writes the parsed major version here; if it is still 0, the
            // early return below skips all later setup and _isPkgInitialized stays false.
            int vsVer = 0;
            // Check precondition(s): GetService can only be called from main thread...
            await JoinableTaskFactory.RunAsync(async () =>
            {
                await JoinableTaskFactory.SwitchToMainThreadAsync();
                {
                    var dte = GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
                    // DTE.Version has the form "16.0", so splitting on '.' and parsing the first
                    // piece gives 16.
                    vsVer = Int32.Parse(dte.Version.Split('.')[0]);
                    // The returned object is not kept; the request is made on the main thread,
                    // ahead of the background setup below.
                    GetService(typeof(SVaGlobalService));
                }
            });

            if (vsVer == 0)
            {
                return;
            }

            // Must run before InitializeAsyncServices, which passes VaCodeInspectionsRegistryRoot
            // to Registry.Initialize; with the root already set, that getter never falls back to
            // VsVersion.
            SetRegistryRoot(vsVer);

            // Initialize asynchronous services synchronously:
            InitializeAsyncServices();

            // Ensure running in Main (UI) thread for rest of the code...
            await JoinableTaskFactory.SwitchToMainThreadAsync();

            // Initialize services that require the UI thread:
            InitializePkg();

            if (UsePWServer)
            {
                // Runs last, after InitializePkg. Handlers that run before it completes use null
                // checks on VaPWClangPkg.Instance.
                await JoinableTaskFactory.RunAsync(async () =>
                {
                    await new VaPWClangPkg(this).InitializeAsync(cancellationToken, progress);
                });
            }
        }

        internal void RunAsyncOnJtfWithPriority(VsTaskRunContext priority, Action action)
        {
            // Schedules action on the UI thread at the given priority without blocking; the task
            // is not returned, so the caller is not told when it finishes.
            VsTaskLibraryHelper.RunAsync(JoinableTaskFactory, priority, async () =>
            {
                await JoinableTaskFactory.SwitchToMainThreadAsync();
                action();
            });
        }

        #endregion
        #region UI code

        private void InitializePkg()
        {
            ThreadHelper.ThrowIfNotOnUIThread("InitializePkg");

            // Subscribing and then calling the handler once applies the current AST state now, not
            // only on its next change.
            VaInteropService.IsAstEnabledChanged += OnAstEnabledChanged;
            OnAstEnabledChanged(VaInteropService, EventArgs.Empty);

            // Called from UI code section...
            InitializeServices();

            // Add command handlers for menu, (if the command service is available)...
            if (GetService(typeof(IMenuCommandService)) is OleMenuCommandService mcs)
            {
                // Create the command for the menu item...
                var menuCommandID = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidVaCodeInspectionsQuickFix);
                // OleMenuCommand is used here because its BeforeQueryStatus lets the caption
                // follow QuickFixListToolWindow.CurrentCommandText each time the menu is shown.
                var menuItem = new OleMenuCommand(ShowToolWindowAsync_, menuCommandID);
                menuItem.BeforeQueryStatus += OnToolWindowCommandQueryStatus;
                mcs.AddCommand(menuItem);

                // Create the command for the menu item...
                var menuCommandID1 = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidVaCodeInspectionsChecker);
                var menuItem1 = new OleMenuCommand(ToggleVaCodeInspections, menuCommandID1);
                // Enabled and checked state are recomputed on every query from the server package
                // state.
                menuItem1.BeforeQueryStatus += OnToggleVaCodeInspectionsQueryStatus;
                mcs.AddCommand(menuItem1);

                // Create the command for the menu item...
                var menuCommandID2 = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidVaCodeInspectionsToggleAutoReparse);
                // Plain MenuCommand: OnSettingsChanged pushes its Checked and Enabled values
                // instead of having them queried.
                var menuItem2 = new MenuCommand(ToggleAutoReparse, menuCommandID2);
                mcs.AddCommand(menuItem2);

                // Create the command for the menu item...
                var menuCommandID3 = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidVaCodeInspectionsQuickFixReparse);
                // The remaining commands go to static handlers on QuickFixListToolWindow; of
                // these, OnSettingsChanged updates only the reparse command.
                var menuItem3 = new MenuCommand(QuickFixListToolWindow.OnQuickFixReparseClick, menuCommandID3);
                mcs.AddCommand(menuItem3);

                // Create the command for the menu item...
                var menuCommandID4 = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidVaCodeInspectionsQuickFixCurrDocOnly);
                var menuItem4 = new MenuCommand(QuickFixListToolWindow.OnQuickFixShowCurrentFileOnlyClick, menuCommandID4);
                mcs.AddCommand(menuItem4);

                // Create the command for the menu item...
                var menuCommandID5 = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidVaCodeInspectionsQuickFixScopeToChecker);
                var menuItem5 = new MenuCommand(QuickFixListToolWindow.OnQuickFixScopeToCheckerClick, menuCommandID5);
                mcs.AddCommand(menuItem5);

                // Create the command for the menu item...
                var menuCommandID6 = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidVaCodeInspectionsQuickFixApplySelected);
                var menuItem6 = new MenuCommand(QuickFixListToolWindow.OnQuickFixApplySelectedClick, menuCommandID6);
                mcs.AddCommand(menuItem6);

                // Create the command for the menu item...
                var menuCommandID7 = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidVaCodeInspectionsQuickFixApplyAll);
                var menuItem7 = new MenuCommand(QuickFixListToolWindow.OnQuickFixApplyAllClick, menuCommandID7);
                mcs.AddCommand(menuItem7);
                // Apply All starts disabled.
                menuItem7.Enabled = false;
            }

            var componentModel = GetService(typeof(SComponentModel)) as IComponentModel;
            // A missing component model leaves both services null; the EditorFormatMapService
            // getter can still import its service later.
            EditorAdaptersFactoryService = componentModel?.GetService<IVsEditorAdaptersFactoryService>();
            EditorFormatMapService = componentModel?.GetService<IEditorFormatMapService>();

            VsSolutionService = GetService(typeof(SVsSolution)) as IVsSolution;
            // Without the solution service, the method returns before subscribing to settings and
            // power events and before setting _isPkgInitialized, so server restarts will be
            // refused.
            if (VsSolutionService is null)
            {
                return;
            }

            Settings.SettingsChanged += OnSettingsChanged;
            SystemPower.PowerStatusChanged += OnSettingsChanged;

            // Raising once runs OnSettingsChanged and gives the commands registered above their
            // initial state.
            Settings.RaiseSettingsChanged();

            // The cookie is kept only on S_OK, so Dispose unadvises only a subscription that
            // succeeded.
            if (VsSolutionService.AdviseSolutionEvents(this, out uint cookie) == VSConstants.S_OK)
            {
                solution_events_cookie = cookie;
            }

            _isPkgInitialized = true;
        }

        private static void OnToolWindowCommandQueryStatus(object sender, EventArgs e)
        {
            if (sender is OleMenuCommand command)
            {
                // Runs before the menu is shown, so the caption always matches the tool window's
                // current text.
                command.Text = QuickFixListToolWindow.CurrentCommandText;
            }
        }

        private static void OnToggleVaCodeInspectionsQueryStatus(object sender, EventArgs e)
        {
            if (!(sender is OleMenuCommand command))
            {
                return;
            }

            ThreadHelper.ThrowIfNotOnUIThread("OnToggleVaCodeInspectionsQueryStatus");

            // A missing server package counts as Unavailable, which disables the command. For
            // example, with VaEnabled true, state Off gives enabled and unchecked, and state On
            // gives enabled and checked.
            VaPWClangPkg.InspectionsMenuState state = VaPWClangPkg.Instance?.CurrentInspectionsMenuState() ?? VaPWClangPkg.InspectionsMenuState.Unavailable;
            command.Enabled = Settings.VaEnabled && state != VaPWClangPkg.InspectionsMenuState.Unavailable;
            command.Checked = state == VaPWClangPkg.InspectionsMenuState.On;
        }

        /// <summary>
        /// Handles both settings and power events, so a switch between battery and AC also
        /// re-evaluates the reparse command.
        /// </summary>
        private void OnSettingsChanged(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnSettingsChanged");

            if (!(GetService(typeof(IMenuCommandService)) is OleMenuCommandService mcs))
            {
                return;
            }


            CommandID autoReparseCommandID = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidVaCodeInspectionsToggleAutoReparse);
            MenuCommand autoReparse = mcs.FindCommand(autoReparseCommandID);
            if (autoReparse != null)
            {
                autoReparse.Checked = Settings.AutoReparse;
                // Auto-reparse can only be toggled while both the product and code inspections are
                // enabled.
                autoReparse.Enabled = Settings.VaEnabled && Settings.EnableCodeInspections;
            }

            CommandID fixAllCommandID = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidVaCodeInspectionsQuickFixReparse);
            MenuCommand fixAll = mcs.FindCommand(fixAllCommandID);
            if (fixAll != null)
            {
                bool oldState = fixAll.Enabled;
                // Once the server is initialized, only VaEnabled matters. Otherwise reparse is
                // offered when auto-reparse is off, or when it is on but barred on battery and the
                // machine is on battery. For example, AutoReparse true, AutoReparseOnBattery false
                // and OnBattery true gives enabled, and going back to AC gives disabled.
                fixAll.Enabled = VaPWClangPkg.IsPWServerInitialized ?
                    Settings.VaEnabled :
                    Settings.VaEnabled && Settings.EnableCodeInspections && (!Settings.AutoReparse || (!Settings.AutoReparseOnBattery && SystemPower.OnBattery));
                // When the command goes from enabled to disabled while auto-reparse is active, for
                // example on returning to AC power, a reparse of the active buffer starts at once.
                if (oldState && !fixAll.Enabled && Settings.VaEnabled && Settings.EnableCodeInspections && Settings.AutoReparse)
                {
                    BufferListener.ReparseActive();
                }
            }
        }
        #endregion
        #region Service Initializations

        /// <summary>Initializes asynchronous services - must not call GetService here.</summary>
        private void InitializeAsyncServices()
        {
            // Runs first, before settings are loaded.
            InitializeIPC();
            ThemeContext.EnsureAssemblyLoaded();
            // Registry is initialized ahead of Settings.Load below.
            Registry.Initialize(VaCodeInspectionsRegistryRoot);

            tmpDir = String.Empty;
            string vaDir = VaInteropService.GetDbDir();
            // The Temp folder under the database directory is deleted recursively on each start. A
            // failure, such as a locked file, is logged and startup continues, and tmpDir keeps
            // the path either way.
            if (Directory.Exists(vaDir))
            {
                tmpDir = Path.Combine(vaDir, "Temp");
                if (Directory.Exists(tmpDir))
                {
                    try
                    {
                        Directory.Delete(tmpDir, true);
                    }
                    catch (Exception e)
                    {
                        Logger.Log(e);
                    }
                }
            }

            Settings.Load();

            {
                // An empty or whitespace instance directory is simply not recorded in the debug
                // history.
                string instanceDir = SourceManager_client.Initialize(tmpDir);
                if (!String.IsNullOrWhiteSpace(instanceDir))
                {
                    ParseResultsInfo2.AppendDebugHistory($"Initialized {instanceDir}...");
                }
            }

            SourceManager_client.EnableLogging(false);
            SourceManager_client.ClearCaches();

            QuickFixCatalog.Initialize();
        }

        /// <summary>Initializes services that require the UI thread.</summary>
        private void InitializeServices()
        {
            ThreadHelper.ThrowIfNotOnUIThread("InitializeServices");

            // Caches are cleared a second time, now on the UI thread.
            SourceManager_client.ClearCaches();

            // Notifies us of power state changes
            SystemPower.Initialize();

            // connect to debugger events...
            DebuggerEvents.Initialize(this);

            // setup dynamic menus...
            QuickFixDynamicMenu.Initialize(this);
        }

        #endregion
        #region VA integration

        /// <summary>VA's Managed Model Invoker API</summary>
        internal static VaManagedService VaInteropService => VaManagedService.Get();

        private void OnAstEnabledChanged(object sender, EventArgs e)
        {
            // Test start and end notifications, and so the invoker registration, are only received
            // while AST is enabled; removing a handler that is not attached has no effect.
            if (VaInteropService.IsAstEnabled())
            {
                VaInteropService.TestStartingEnding += OnTestStartingEnding;
            }
            else
            {
                VaInteropService.TestStartingEnding -= OnTestStartingEnding;
            }
        }

        /// <summary>
        /// Invoker that test automation calls by method name through VaInteropService;
        /// OnTestStartingEnding registers it under Name when a test starts.
        /// </summary>
        internal class CI_AST : IMethodInvoker
        {
            private static VaManagedService VaInteropService => VaManagedService.Get();

            public static string Name = "CI_AST";

            [DefaultValue(true)] internal bool EnableLogging { get; set; }

            internal void LogString(string str, bool force)
            {
                // Nothing is written unless AST is enabled; within that mode, force bypasses
                // EnableLogging.
                if (!VaInteropService.IsAstEnabled())
                {
                    return;
                }

                if (force || EnableLogging)
                {
                    VaInteropService?.WriteToTestLog(str);
                }
            }

            /// <summary>
            /// Returns 1 for a handled call and 0 otherwise, logging unknown names and wrong
            /// argument counts. For example, SetSetting with ("AutoReparse", "true") parses and
            /// applies the value, records the old one, stops settings from being saved and clears
            /// parse caches.
            /// </summary>
            public object Invoke(string methodName, object[] args)
            {
                switch (methodName)
                {
                    case "EnableCI":
                        SetEnableCI(args);
                        return 1;
                    case "SetSetting":
                        if (args is null || args.Length != 2)
                        {
                            break;
                        }
                        object oldValue = SetCISetting(args[0].ToString(), args[1]);
                        // AddFirst keeps the newest change at the head, so RevertSettings undoes
                        // changes newest first. If A goes from x to y and then to z, the revert
                        // sets y and then x, leaving the first recorded value.
                        changed_settings.AddFirst(Tuple.Create(args[0].ToString(), oldValue));
                        // Keeps test-made values from being persisted while changes are
                        // outstanding; RevertSettings turns this off again.
                        Settings.ASTDontSaveSettings = true;
                        ParseResultsCT.ClearCaches();
                        return 1;
                    case "RevertSettings":
                        // Accepted only with no arguments; any argument falls through to the
                        // unknown-method log.
                        if (args is null || args.Length == 0)
                        {
                            foreach (Tuple<string, object> t in changed_settings)
                            {
                                SetCISetting(t.Item1, t.Item2);
                            }
                            changed_settings.Clear();
                            Settings.ASTDontSaveSettings = false;
                            ParseResultsCT.ClearCaches();
                            return 1;
                        }
                        break;
                }
                LogString(args != null
                    ? $"Unknown {Name} invoker method: {methodName} with {args.Length} arg{(args.Length != 1 ? "s" : "")}"
                    : $"Unknown {Name} invoker method: {methodName} with no args", true);
                return 0;
            }

            /// <summary>
            /// Tries Convert.ToBoolean, then a nonzero integer test, then bool.TryParse for
            /// strings. For example, true gives true and 2 gives true, while for "0" ToBoolean
            /// throws and ToInt64 gives 0, so the result is false.
            /// </summary>
            private static bool? GetBool(object obj, bool? defaultValue = false)
            {
                try
                {
                    return Convert.ToBoolean(obj);
                }
                catch
                {
                    // ignored
                }
                try
                {
                    return Convert.ToInt64(obj) != 0;
                }
                catch
                {
                    // ignored
                }
                if (obj is string s && Boolean.TryParse(s, out bool b))
                {
                    return b;
                }
                return defaultValue;
            }

            private void SetEnableCI(object[] args)
            {
                try
                {
                    if (args is null || args.Length != 1)
                    {
                        LogString($"Invalid args count for {Name}:{nameof(SetEnableCI)}", true);
                        return;
                    }

                    bool? enabled = GetBool(args[0]);
                    if (enabled.HasValue is false)
                    {
                        LogString("Invalid argument value for " + Name + ":" + nameof(SetEnableCI), true);
                        return;
                    }

                    // Writes and raises the change only when the value differs, so repeated calls
                    // with the same value don't refresh the menus.
                    if (Settings.EnableCodeInspections != enabled.Value)
                    {
                        Settings.EnableCodeInspections = enabled.Value;
                        Settings.RaiseSettingsChanged();
                    }
                }
                catch (Exception e)
                {
                    // Exceptions are logged with force so they appear even when EnableLogging is
                    // off.
                    LogString($"{Name}:{nameof(SetEnableCI)} failed with exception:", true);
                    LogString(e.ToString(), true);
                }
            }

            /// <summary>
            /// Static, so it is shared by every CI_AST instance and survives across test runs until
            /// reverted.
            /// </summary>
            private static readonly LinkedList<Tuple<string, object>> changed_settings = new LinkedList<Tuple<string, object>>();

            /// <summary>Sets a setting in the Settings class using the property name and its string value.</summary>
            /// <param name="name">Name of the property in the Settings class.</param>
            /// <param name="value">The new value for the setting.</param>
            /// <returns>The old value of the setting</returns>
            private object SetCISetting(string name, object value)
            {
                // Finds a public static property on Settings by name and converts value's string
                // form with the property type's static Parse(string). For example, a bool property
                // gets bool.Parse("true"). Each failed step logs and returns null, and the caller
                // records that null as the old value.
                PropertyInfo pi = typeof(Settings).GetProperty(name, BindingFlags.Public | BindingFlags.Static);
                if (pi == null)
                {
                    LogString("SetCISetting failed to find " + name + "!", true);
                    return null;
                }
                // Property types without a static Parse(string), such as string or nullable types,
                // cannot be set this way.
                MethodInfo parse = pi.PropertyType.GetMethod("Parse", new Type[] { typeof(string) });
                if (parse == null)
                {
                    LogString("SetCISetting failed to find Parse for " + name + "!", true);
                    return null;
                }
                object valueObj = parse.Invoke(null, new object[] { value.ToString() });
                if (valueObj == null)
                {
                    LogString("SetCISetting failed to parse " + value.ToString() + " for " + name + "!", true);
                    return null;
                }
                object oldValueObj;
                try
                {
                    // The old value is read before writing so the caller can record it for revert.
                    oldValueObj = pi.GetValue(null);
                }
                catch
                {
                    LogString("SetCISetting failed to GetValue for " + name + "!", true);
                    return null;
                }
                try
                {
                    pi.SetValue(null, valueObj);
                }
                catch
                {
                    LogString("SetCISetting failed to SetValue " + value.ToString() + " for " + name + "!", true);
                    return null;
                }
                return oldValueObj;
            }
        }

        /// <summary>Registers the test method invoker when a test starts and restores the user setting when it ends.</summary>
        private void OnTestStartingEnding(object sender, TestEventArgs e)
        {
            // Registers a fresh invoker on start and null on end, keeping AST in step with what is
            // registered.
            VaInteropService.RegisterInvoker(CI_AST.Name, AST = e.IsStarting ? new CI_AST() : null);

            // A snapshot is taken on start. On end, the value is restored only if the test changed
            // it, and the snapshot is then cleared so a second end event does nothing.
            if (e.IsStarting)
            {
                _userEnabledCI = Settings.EnableCodeInspections;
            }
            else
            {
                if (_userEnabledCI.HasValue &&
                    Settings.EnableCodeInspections != _userEnabledCI.Value)
                {
                    Settings.EnableCodeInspections = _userEnabledCI.Value;
                    Settings.RaiseSettingsChanged();
                }
                _userEnabledCI = null;
            }
        }

        #endregion
        #region Service Shutdowns + Dispose

        private void ShutdownServices()
        {
            // Blocks the caller until the teardown has run on the UI thread.
            JoinableTaskFactory.Run(async () =>
            {
                await JoinableTaskFactory.SwitchToMainThreadAsync();
                // Cleared first so ShouldServerBeRestarted refuses restarts while the server is
                // being stopped below.
                _isPkgInitialized = false;

                if (UsePWServer)
                {
                    VaPWClangPkg.Instance?.Shutdown();
                }

                SystemPower.Shutdown();

                QuickFixCatalog.Shutdown();
                SourceManager_client.Shutdown();

                // Settings are saved before Registry.Shutdown.
                Settings.Save(false);
                Registry.Shutdown();

                QuickFixDynamicMenu.Shutdown();

                BufferListener.DisposeAll();

                // KillIPC unregisters the restart callback before stopping the server.
                KillIPC();

                DebuggerEvents.Shutdown();

                // The log file is closed last, so earlier shutdown steps can still log.
                Logger.CloseLogFile();
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Teardown runs only on the managed-dispose path and on the UI thread;
                // base.Dispose runs in both cases.
                JoinableTaskFactory.Run(async () =>
                {
                    await JoinableTaskFactory.SwitchToMainThreadAsync();
                    {
                        // Unadvised only if the advise succeeded and the service is still present.
                        if ((solution_events_cookie is not null) && (VsSolutionService is not null))
                        {
                            VsSolutionService.UnadviseSolutionEvents(solution_events_cookie.Value);
                            solution_events_cookie = null;
                        }

                        // Handlers are detached before ShutdownServices runs.
                        Settings.SettingsChanged -= OnSettingsChanged;
                        SystemPower.PowerStatusChanged -= OnSettingsChanged;
                        VaInteropService.IsAstEnabledChanged -= OnAstEnabledChanged;
                        VaInteropService.TestStartingEnding -= OnTestStartingEnding;

                        AST = null;
                        // ShutdownServices runs its own JoinableTaskFactory.Run; since this code
                        // is already on the UI thread, its switch completes at once.
                        ShutdownServices();

                        // Cleared last, so Instance is still set during shutdown.
                        Instance = null;
                    }
                });
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Version and registry root

        internal static int VsVersion
        {
            get
            {
                // Computed lazily if SetRegistryRoot has not stored a version yet. The caller
                // blocks until the main thread reads DTE.Version; for example, "17.0" gives 17.
                if (_vsVer <= 0)
                {
                    ThreadHelper.JoinableTaskFactory.Run(async () =>
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                        var dte = GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
                        _vsVer = Int32.Parse(dte.Version.Split('.')[0]);
                    });
                }
                return _vsVer;
            }
        }


        private string _registryRoot;

        private void SetRegistryRoot(int vsVer)
        {
            // Also caches the version for VsVersion. The number goes between the fixed prefix and
            // the CodeInspections suffix, so 16 yields a key ending in VANet16\CodeInspections.
            _vsVer = vsVer;
            var registryKeyRoot = new StringBuilder();
            registryKeyRoot.Append("Software\\TelvoVan\\Visual Assist X\\VANet");
            registryKeyRoot.Append(vsVer);
            registryKeyRoot.Append("\\CodeInspections");
            _registryRoot = registryKeyRoot.ToString();
        }

        private string VaCodeInspectionsRegistryRoot
        {
            get
            {
                // Falls back to VsVersion, which may block on the main thread, only if
                // InitializeAsync has not set the root yet.
                if (String.IsNullOrEmpty(_registryRoot))
                {
                    SetRegistryRoot(VsVersion);
                }

                return _registryRoot;
            }
        }

        #endregion

        #region Callback support for optional service availability


        /// <summary>VS MEF based service accessible after package initialization.</summary>

        internal static IVsEditorAdaptersFactoryService EditorAdaptersFactoryService { get; private set; }

        /// <summary>VS MEF based service accessible after package initialization.</summary>

        private static WeakReference _formatMapService;
        internal static IEditorFormatMapService EditorFormatMapService
        {
            get
            {
                // The service is held through a WeakReference; if the target is collected or was
                // never set, it is imported again through MEF and cached.
                if (_formatMapService?.Target is IEditorFormatMapService fms)
                {
                    return fms;
                }
                if (TryImportService(out fms))
                {
                    _formatMapService = new WeakReference(fms);
                    return fms;
                }

                return null;
            }

            // A different non-null service replaces the weak reference, and null clears it so the
            // next get imports again.
            private set
            {
                if (value != null)
                {
                    if (_formatMapService?.Target != value)
                    {
                        _formatMapService = new WeakReference(value);
                        return;
                    }
                }

                _formatMapService = null;
            }
        }

        internal static IVsSolution VsSolutionService { get; private set; }

        /// <summary>
        /// Set at the start of InitializeAsync and cleared at the end of Dispose.
        /// </summary>
        internal static VaCodeInspectionsPackage Instance { get; private set; }

        #endregion

        internal static void EnsureLoaded()
        {

        }

        /// <summary>
        /// Pending async load, kept across calls so repeated LoadPackage calls share one request.
        /// </summary>
        private static IVsTask _loadTask;


        /// <summary>
        /// Does nothing once InitializePkg has finished or the shell reports the package loaded.
        /// With allowAsync and IVsShell7 it starts or reuses a load task and waits briefly;
        /// otherwise it loads synchronously.
        /// </summary>
        internal static void LoadPackage(bool allowAsync = false)
        {
            ThreadHelper.ThrowIfNotOnUIThread("LoadPackage");
            if (!_isPkgInitialized)
            {
                if (Package.GetGlobalService(typeof(SVsShell)) is IVsShell shell)
                {
                    Guid pkgGuid = PkgGuids.guidVaCodeInspectionsPkg;
                    if (shell.IsPackageLoaded(ref pkgGuid, out IVsPackage pkg) != VSConstants.S_OK)
                    {
                        if (allowAsync && shell is IVsShell7 shell7)
                        {
                            // VS2015 and newer...
                            if (_loadTask is not null && _loadTask.IsCompleted)
                            {
                                return;
                            }

                            // Canceled or faulted loads are dropped so a new request is started
                            // below.
                            if (_loadTask is not null && (_loadTask.IsCanceled || _loadTask.IsFaulted))
                            {
                                _loadTask = null;
                            }

                            if (_loadTask is null)
                            {
                                pkgGuid = PkgGuids.guidVaCodeInspectionsPkg;
                                _loadTask = shell7.LoadPackageAsync(ref pkgGuid);
                            }

                            // Waits at most 100 ms, so the caller may continue before the package
                            // is ready; AbortOnTaskCancellation ends the wait early if the load is
                            // canceled.
                            _loadTask.Wait(100, VsTaskWaitOptions.AbortOnTaskCancellation);
                        }
                        else
                        {
                            pkgGuid = PkgGuids.guidVaCodeInspectionsPkg;
                            shell.LoadPackage(ref pkgGuid, out pkg);
                        }
                    }
                }
            }
        }

        internal object GetService<T>()
        {
            return GetService(typeof(T));
        }

        private void InitializeIPC()
        {
            // A nonzero simulation type loads the interop DLL from this assembly's folder by
            // reflection and calls its static initializer. Any failure returns before the restart
            // callback is registered.
            if (vaIPC.simulation.type > 0) // in simulation mode the interop assembly registers the server itself...
            {
                try
                {
                    // Find full path to VaCodeInspections.Interop.dll and load it...

                    // Get the location of this VaCodeInspections.dll and get the path we expect that VaCodeInspections.Interop.dll to be in...
                    string interopPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VaCodeInspections.Interop.dll");

                    // Attempt load the VaCodeInspections.Interop.dll at the expected path and call the type's initialize function...
                    Assembly.LoadFrom(interopPath).GetType("TelvoVan.VaCodeInspections.IPC.CIServerRegistration").GetMethod("simulation_1_2_initialize").Invoke(null, null);
                }
                catch (Exception)
                {
                    return;
                }
            }

            // register server ASAP, so it will be restarted in case it crashes during initialization...
            InvokeOnServer.RegisterServerRestartingCallback(ipc_server_instance, ShouldServerBeRestarted);
        }

        private void KillIPC()
        {
            // unregister first...
            InvokeOnServer.UnregisterServerRestartingCallback(ipc_server_instance);

            // The server is stopped only for simulation types 0 and 2; other types only unregister
            // the callback.
            if ((vaIPC.simulation.type == 0) || (vaIPC.simulation.type == 2))
            {

                // tell it to go away (if it exists)...
                vaIPCnet.Client.StopServerInstance(ipc_server_instance, wait4server: true);

            }

        }

        /// <summary> Called when the server is restarting.</summary>
        /// <param name="fails_history">History of server restarts due to unrequested termination. If null, the server has been restarted and the client state is reinitialized.</param>
        /// <returns>Set to false to avoid restarting the server.</returns>
        private bool ShouldServerBeRestarted(DateTime[] fails_history)
        {
            // Refuses while the package is not initialized, covering both early startup and
            // shutdown.
            if (!_isPkgInitialized)
            {
                return false;
            }

            // A history at least as long as the absolute limit refuses outright; for example, a
            // limit of 5 with 5 entries gives false.
            if (fails_history != null)
            {
                // avoid restarting the server if it was restarted too many times...
                if (Settings.DontRestartServer_MaxAbsoluteRestarts != null && fails_history.Length >= Settings.DontRestartServer_MaxAbsoluteRestarts.Value)
                    return false;

                // With a 2-minute window and a short-time limit of 3, four failures in the last
                // 120 seconds refuse a restart, because the fourth increment makes restart_count
                // 4, which exceeds 3.
                if (Settings.DontRestartServer_MaxShortTimeRestarts_min != null)
                {
                    int restart_count = 0;
                    foreach (DateTime hist in fails_history)
                    {
                        TimeSpan span = DateTime.Now - hist;
                        // Because of the short-circuit &&, only failures inside the window are
                        // counted.
                        if (span.TotalSeconds <= Settings.DontRestartServer_MaxShortTimeRestarts_min.Value * 60 && ++restart_count > Settings.DontRestartServer_MaxShortTimeRestarts)
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
            else
            {
                try
                {
                    // The server has already restarted, so client state is rebuilt. Settings are
                    // saved and reloaded, the source manager is reinitialized with the same
                    // tmpDir, caches and the catalog are reset, and every buffer listener is
                    // flagged.
                    Settings.Save(false);
                    Settings.Load();

                    _ = SourceManager_client.Initialize(tmpDir);
                    SourceManager_client.ClearCaches();
                    QuickFixCatalog.Initialize();

                    // The list's lock is held while each listener is flagged.
                    lock (BufferListener.sAllBufferListeners)
                    {
                        foreach (BufferListener l in BufferListener.sAllBufferListeners)
                        {
                            l.server_restarted = true;
                        }
                    }

                    return true;
                }
                catch (Exception)
                {
                    // Any failure during the rebuild returns false.
                    return false;
                }
            }
        }

        /// <summary>
        /// Only the close-solution query does any work; the other solution events just return S_OK.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded) => VSConstants.S_OK;

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved) => VSConstants.S_OK;

        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy) => VSConstants.S_OK;

        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel) => VSConstants.S_OK;

        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy) => VSConstants.S_OK;

        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution) => VSConstants.S_OK;

        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            // Parse result caches are cleared when closing the solution is queried.
            ParseResultsCT.ClearCaches();
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved) => VSConstants.S_OK;

        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved) => VSConstants.S_OK;
    }
}
