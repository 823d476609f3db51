/*
 * Resolves WPF styles for themed controls through a fallback chain: a Visual Studio resource found
 * by reflection, then a named style from ThemeContext, then the application's implicit style for
 * the control type. Each public style property supplies one control's keys, GetResource runs the
 * chain, and GetVsResource does the reflective lookup, caching the type it finds in _type. Design
 * mode and IDE versions 10 and below skip the Visual Studio step. The colors classes below hand a
 * system color key and name strings to the inherited GetColor for each visual state.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Xaml;
using System.Xml.Linq;
using VaWPFTheming.WindowGlow;

namespace VaWPFTheming
{
    public class VSControlStyles
    {
        /// <summary>
        /// Holds the reflected VsResourceKeys type once an assembly supplies it; while it is null
        /// the assembly scan repeats on every lookup.
        /// </summary>
        static Type _type;
        #region Properties
        public static bool IsDesignMode
        {
            get
            {
                // This is also true when no main window exists yet, so lookups made before the
                // main window is set take the design-mode paths.
                return Application.Current.MainWindow == null || DesignerProperties.GetIsInDesignMode(Application.Current.MainWindow);
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Tries XamlServices first and falls back to XamlWriter; if both throw, the result is an
        /// empty string.
        /// </summary>
        internal static string GetXAMLFromObject(object obj)
        {
            string res = string.Empty;
            try
            {
                res = XamlServices.Save(obj);
            }
            catch
            {
                try
                {
                    res = System.Windows.Markup.XamlWriter.Save(obj);
                }
                catch { }
            }
            // A non-empty result is reparsed to get indented XML; this parse is outside the try
            // blocks, so its exceptions reach the caller.
            if (!string.IsNullOrWhiteSpace(res)) return XElement.Parse(res).ToString();
            return res;

        }

        /// <summary>
        /// Returns null in design mode, on IDE 10 or lower, when no assembly defines the type, when
        /// the property is missing, unreadable or null, and on any exception.
        /// </summary>
        private static object GetVsResource(string name)
        {
            try
            {
                if (IsDesignMode || ThemeContext.IDEVersion <= 10)
                    return null;

                if (_type == null)
                {
                    // Assemblies are checked in the order the domain returns them, and the first
                    // one defining the type wins.
                    foreach (Assembly item in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        _type = item.GetType("Microsoft.VisualStudio.Shell.VsResourceKeys");
                        if (_type != null)
                            break;
                    }
                }
                if (_type != null)
                {
                    PropertyInfo p = _type.GetProperty(name);
                    if (p != null && p.CanRead)
                    {
                        // The property is static, so it is read with a null target, and its value
                        // becomes the key passed to TryFindResource.
                        object value = p.GetValue(null, null);
                        if (value != null)
                            return Application.Current.TryFindResource(value);
                    }
                }

            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Lookup order: the Visual Studio resource when vs_name is given and the version is above
        /// 10, then the local theme style, then the implicit style keyed by the control type. For
        /// example, TextBoxStyle passes no vs_name, so it starts at "MetroTextBox".
        /// </summary>
        private static object GetResource(Type type, string vs_name, string local_name)
        {
            object style = null;
            if (vs_name != null && ThemeContext.IDEVersion > 10)
            {
                style = GetVsResource(vs_name);
                if (style != null)
                    return style;
            }
            style = ThemeContext.GetThemeStyle(local_name);
            if (style != null)
                return style;
            return Application.Current.TryFindResource(type);
        }

        #endregion
        public static object ScrollBarStyle
        {
            get { return GetResource(typeof(ScrollBar), "ScrollBarStyleKey", null); }
        }

        public static object ToolTipStyle
        {
            get
            {
                return GetResource(typeof(ToolTip), "LargeToolTipStyleKey", "VsStyleThemedToolTip");
            }
        }

        public static object ScrollViewerStyle
        {
            // On IDE version 10 no local style name is passed, so the ThemedScrollViewer style is
            // only requested on other versions.
            get { return GetResource(typeof(ScrollViewer), "ScrollViewerStyleKey", ThemeContext.IDEVersion == 10 ? null : "ThemedScrollViewer"); }
        }

        public static object HyperlinkStyle
        {
            get { return GetResource(typeof(Hyperlink), "ThemedDialogHyperlinkStyleKey", "ThemedHyperlink"); }
        }
        public static object LabelStyle
        {
            get { return GetResource(typeof(Label), "ThemedDialogLabelStyleKey", "ThemedLabel"); }
        }
        public static object ButtonStyle
        {
            // Same version rule as ScrollViewerStyle: on version 10 "ThemedButton" is not
            // requested.
            get { return GetResource(typeof(Button), "ThemedDialogButtonStyleKey", ThemeContext.IDEVersion == 10 ? null : "ThemedButton"); }
        }
        public static object TextBoxStyle
        {
            get { return GetResource(typeof(TextBox), null, "MetroTextBox"); }
        }
        public static object WindowStyle
        {
            get
            {
                // The designer gets the WindowInstance resource directly, bypassing the theme
                // lookup.
                if (IsDesignMode)
                    return Application.Current.TryFindResource("WindowInstance");

                object style = null;
                // Themed window styles are only tried once ThemeContext.LastWnd is set; before
                // that the implicit Window style is used.
                if (ThemeContext.LastWnd != null)
                {
                    // The 2010 style is chosen when the IDE version is 10 or the per-monitor DPI
                    // check fails; for example, version 15 with an inconsistent DPI result still
                    // gets "VS2010Window".
                    style = ThemeContext.GetThemeStyle(ThemeContext.IDEVersion == 10 ||
                                !WinGlowAPI.IsPerMonitorDPIConsistent() ? "VS2010Window" : "VS2012Window");
                    if (style != null)
                        return style;
                }
                return Application.Current.TryFindResource(typeof(Window));
            }
        }
        public static object ComboBoxStyle
        {
            get
            {
                object style = null;
                // As with WindowStyle, the themed combo box style needs ThemeContext.LastWnd to be
                // set first.
                if (ThemeContext.LastWnd != null)
                {
                    style = ThemeContext.GetThemeStyle("ThemedComboBox");
                    if (style != null)
                        return style;
                }
                return Application.Current.TryFindResource(typeof(ComboBox));
            }
        }
    }
    /// <summary>
    /// Each property passes GetColor a SystemColors key, its own name and a second name string; how
    /// these combine is decided in ColorsBase.
    /// </summary>
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
    internal class TreeViewColors : ColorsBase<TreeViewColors>
    {
        //Define the specific colors used by this control
        public static object BackgroundColorKey { get { return GetColor(SystemColors.WindowColorKey, "BackgroundColorKey", "VSCOLOR_WINDOW"); } }
        public static object GlyphColorKey { get { return GetColor(SystemColors.WindowTextColorKey, "GlyphColorKey", "VSCOLOR_WINDOWTEXT"); } }
        public static object SelectedItemActiveColorKey { get { return GetColor(SystemColors.HighlightColorKey, "SelectedItemActiveColorKey", "%Highlight%40"); } }
        public static object SelectedItemActiveGlyphColorKey { get { return GetColor(SystemColors.HighlightTextColorKey, "SelectedItemActiveGlyphColorKey", "VSCOLOR_DROPDOWN_GLYPH"); } }
        public static object GlyphMouseOverColorKey { get { return GetColor(SystemColors.MenuTextColorKey, "GlyphMouseOverColorKey", "VSCOLOR_DROPDOWN_MOUSEOVER_GLYPH"); } }
        public static object SelectedItemInactiveColorKey { get { return GetColor(SystemColors.ControlDarkColorKey, "SelectedItemInactiveColorKey", "%ControlDark%40"); } }
        public static object SelectedItemInactiveGlyphColorKey { get { return GetColor(SystemColors.ControlTextColorKey, "SelectedItemInactiveGlyphColorKey", "VSCOLOR_DROPDOWN_GLYPH"); } }

        /// <summary>
        /// Reuses the active selected-item arguments and adds its own name as a fourth argument.
        /// </summary>
        public static object FocusVisualBorderColorKey { get { return GetColor(SystemColors.HighlightColorKey, "SelectedItemActiveColorKey", "%Highlight%40", "FocusVisualBorderColorKey"); } }
    }
    /// <summary>
    /// Header colors follow the same pattern as TreeViewColors, one property per visual state.
    /// </summary>
    [System.Reflection.Obfuscation(Feature = "renaming", Exclude = true)]
    internal class HeaderColors : ColorsBase<HeaderColors>
    {
        //Define the specific colors used by this control
        public static object SeparatorLineColorKey { get { return GetColor(SystemColors.ActiveBorderColorKey, "SeparatorLineColorKey", "VSCOLOR_COMMANDBAR_TOOLBAR_SEPARATOR"); } }

        public static object DefaultColorKey { get { return GetColor(SystemColors.ControlColorKey, "DefaultColorKey", "VSCOLOR_WINDOW"); } }
        public static object DefaultTextColorKey { get { return GetColor(SystemColors.ControlTextColorKey, "DefaultTextColorKey", "VSCOLOR_WINDOWTEXT"); } }
        /// <summary>
        /// Mouse-over and mouse-down share the second name with the default state and differ only
        /// in using ControlLightColorKey as the system key.
        /// </summary>
        public static object MouseOverColorKey { get { return GetColor(SystemColors.ControlLightColorKey, "MouseOverColorKey", "VSCOLOR_WINDOW"); } }
        public static object MouseOverTextColorKey { get { return GetColor(SystemColors.ControlTextColorKey, "MouseOverTextColorKey", "VSCOLOR_WINDOWTEXT"); } }
        public static object MouseDownColorKey { get { return GetColor(SystemColors.ControlLightColorKey, "MouseDownColorKey", "VSCOLOR_WINDOW"); } }
        public static object MouseDownTextColorKey { get { return GetColor(SystemColors.ControlTextColorKey, "MouseDownTextColorKey", "VSCOLOR_WINDOWTEXT"); } }

        public static object GlyphColorKey { get { return GetColor(SystemColors.ControlTextColorKey, "GlyphColorKey", "VSCOLOR_WINDOWTEXT"); } }
        /// <summary>
        /// Differs from GlyphColorKey only in its second name string, since both use the same
        /// system color key.
        /// </summary>
        public static object MouseOverGlyphColorKey { get { return GetColor(SystemColors.ControlTextColorKey, "MouseOverGlyphColorKey", "VSCOLOR_COMBOBOX_MOUSEOVER_GLYPH"); } }
    }
}
