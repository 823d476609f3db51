// Stand-in for VaSettings of the native C++/CLI half: the native core answered these from Visual Assist's settings;
// here they are read from VA's settings key, HKCU\Software\TelvoVan\Visual Assist X\VANet<IDE version> (the key the
// options dialog in 027 and VaUtils in 017 use). Not attached to a core: IsAttachedToVA() is false. The licence
// ("VaLicensed") is the core's to answer and is always false here.
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace DradaVia.VisualAssist.Interop
{
    public enum VAColors
    {
        C_Text = 0,
        C_Keyword,
        C_Number,
        C_Operator,
        C_String,
        C_Comment,
        C_Var,
        C_Type,
        C_Function,
        C_Macro,
        C_EnumMember,
        C_Namespace,
        C_Undefined = 31
    }

    public enum VsVerTheme
    {
        vs10,
        vs11Light,
        vs11Blue,
        vs11Dark
    }

    public class VaSettings
    {
        private const string LicenceSetting = "VaLicensed";

        private static readonly Version _ideVersion = ReadIdeVersion();

        public event EventHandler<EventArgs> OnSettingsChanged;

        private string RegistryPath => @"Software\TelvoVan\Visual Assist X\VANet" + IdeVersion;

        public int IdeVersion => _ideVersion.Major;
        public int IdeVersionMinor => _ideVersion.Minor;

        public bool VaEnabled => GetVaRegistryValue("Enabled", true);
        public bool DoOldStyleMainMenu => GetVaRegistryValue("DoOldStyleMainMenu", false);
        public bool ActiveSyntaxColoring => GetVaRegistryValue("EnhSyntaxColoring", false);
        public bool ColorSourceWindows => GetVaRegistryValue("EnhColorSourceWindows", false);
        public bool ColorFindResults => GetVaRegistryValue("HighlightFindResults", false);
        public bool ColorBuildOutput => GetVaRegistryValue("HighlightBuildOutput", false);
        public int ColorBuildOutputBg => GetVaRegistryValue("ColorBuildOutputBg", -1);
        public int MaxLineClassifyLength => GetVaRegistryValue("MaxLineClassifyLength", int.MaxValue);
        public bool EnableHighlightCurrentLine => GetVaRegistryValue("HighlightActiveLine", false);
        public int CurrentLineVisualStyle => GetVaRegistryValue("CurrentLineVisualStyle", 0);
        public int CurrentLineBorderStyle => GetVaRegistryValue("CurrentLineBorderStyle", 0);
        public bool EnableColumnIndicator => GetVaRegistryValue("DisplayIndicator", false);
        public int ColumnIndicatorColumn => GetVaRegistryValue("IndicatorColumn", 0);
        public bool EnableShaderSupport => GetVaRegistryValue("EnableShaderSupport", false);
        public string ShaderExtensions => GetVaRegistryValue("ShaderExtensions", "");
        public bool EnableEnhancedMacroExpansion => GetVaRegistryValue("EnableEnhancedMacroExpansion", false);
        public bool EnableEnhancedMacroExpansionUseLastContext => GetVaRegistryValue("EnableEnhancedMacroExpansionUseLastContext", false);
        public bool EnableEnhancedMacroExpansionKeepBoth => GetVaRegistryValue("EnableEnhancedMacroExpansionKeepBoth", false);
        public bool EnableFormatEnhancedMacroExpansion => GetVaRegistryValue("EnableFormatEnhancedMacroExpansion", false);
        public bool UseTomatoBackground => GetVaRegistryValue("UseTomatoBackground", false);
        public bool ShowQuickActionsOnHover => GetVaRegistryValue("ShowQuickActionsOnHover", false);

        // Foreground/background per VA colour id; the core's colour table is not here, so VS's plain text colours.
        public Tuple<Color, Color>[] VAColors => Palette.Get().Item1;
        public Tuple<Brush, Brush>[] VAColorBrushes => Palette.Get().Item2;

        public void FireColorsChanged() { Palette.Reset(); }

        public bool IsAttachedToVA() { return false; }

        public bool GetBoolSetting(string name, bool defaultValue)
        {
            return name != LicenceSetting && GetVaRegistryValue(name, defaultValue);
        }

        public string GetStringSetting(string name) { return GetVaRegistryValue(name, ""); }

        public T GetVaRegistryValue<T>(string name, T defaultValue)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    object value = key?.GetValue(name);
                    if (value != null)
                        return (T)Convert.ChangeType(value, typeof(T));
                }
            }
            catch (Exception)
            {
            }
            return defaultValue;
        }

        private static Version ReadIdeVersion()
        {
            try
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    FileVersionInfo info = process.MainModule.FileVersionInfo;
                    return new Version(info.FileMajorPart, info.FileMinorPart);
                }
            }
            catch (Exception)
            {
                return new Version(0, 0);
            }
        }

        // Kept apart so that VaSettings loads where WPF is absent (Mono).
        private static class Palette
        {
            private static Tuple<Tuple<Color, Color>[], Tuple<Brush, Brush>[]> _palette;

            internal static Tuple<Tuple<Color, Color>[], Tuple<Brush, Brush>[]> Get()
            {
                if (_palette == null)
                {
                    var colors = new Tuple<Color, Color>[32];
                    var brushes = new Tuple<Brush, Brush>[32];
                    for (int i = 0; i < colors.Length; i++)
                    {
                        colors[i] = Tuple.Create(SystemColors.WindowTextColor, Colors.Transparent);
                        brushes[i] = Tuple.Create<Brush, Brush>(SystemColors.WindowTextBrush, Brushes.Transparent);
                    }
                    _palette = Tuple.Create(colors, brushes);
                }
                return _palette;
            }

            internal static void Reset() { _palette = null; }
        }
    }
}
