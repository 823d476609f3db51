/*
 * Supplies the value that themed WPF controls use as a color resource key. In design mode it
 * returns a SystemColors key, and inside the running IDE it returns a Visual Studio theme key.
 * Each property pairs a design-time fallback with a VsColors key and passes both to GetObject, or
 * adds a named color string and goes through GetObjectEnv, which calls GetObjectEx. GetObjectEx
 * checks design mode first, then ThemeContext.IDEVersion: version 10 gets the VsColors key, and
 * any other version gets whatever GetColorVS2013<T>.GetColor returns for the string. Nothing is
 * cached. Every property read checks IsDesignMode again, and any read that needs it checks
 * IDEVersion again, so the result depends on the state at the moment of the read.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;

namespace VaWPFTheming
{
	/// <summary>
	/// Static-only lookup surface. Callers never need an instance, because every member is static
	/// and the class holds no fields. The properties return object rather than ResourceKey, because
	/// a result can be a SystemColors key, a VsColors key, a plain Color value or whatever
	/// GetColorVS2013&lt;T&gt;.GetColor produces.
	/// </summary>
	public class VSColorKeys
	{
		/// <summary>
		/// Decides which branch of GetObject and GetObjectEx runs. It is a computed property with
		/// no backing field, so it can change between reads: before Application.Current.MainWindow
		/// is assigned it reports true, and once a window exists the answer comes from that window.
		/// </summary>
		public static bool IsDesignMode
		{
			get
			{
				Application curApp = Application.Current;
				// With no main window yet, for example early in startup or inside a designer host,
				// every property yields its SystemColors fallback rather than a theme key.
				if (curApp.MainWindow == null)
				{
					// Assume design mode when there is no main window.
					return true;
				}
				// Reads the WPF designer attached property from the main window itself, so only
				// that window's design-mode flag matters, not the flag of whichever control is
				// asking.
				return DesignerProperties.GetIsInDesignMode(curApp.MainWindow);
			}
		}

		/// <summary>
		/// Two-way selector used by most properties. It returns the design argument unchanged when
		/// IsDesignMode is true, and otherwise the vsRscKey argument unchanged. It does no version
		/// check, so a property built only on GetObject gives the same VsColors key on every IDE
		/// version.
		/// </summary>
		public static object GetObject(object design, object vsRscKey)
		{
			if (IsDesignMode)
			{
				return design;
			}
			return vsRscKey;
		}

		/// <summary>
		/// Three-way selector. Design mode wins first, so the version check is skipped entirely in
		/// a designer. T is used only to choose the GetColorVS2013&lt;T&gt; type that resolves
		/// vs2012Key; design and vsRscKey are returned as given. For example, with design mode off
		/// and IDEVersion 10 it returns vsRscKey. With IDEVersion 12, or any value other than
		/// exactly 10, including smaller numbers, it returns
		/// GetColorVS2013&lt;T&gt;.GetColor(vs2012Key).
		/// </summary>
		public static object GetObjectEx<T>(object design, object vsRscKey, string vs2012Key)
		{
			if (IsDesignMode)
			{
				return design;
			}
			// Only the exact value 10 takes the VsColors path, and every other version goes
			// through the string lookup below.
			if (ThemeContext.IDEVersion == 10)
			{
				return vsRscKey;
			}
			return GetColorVS2013<T>.GetColor(vs2012Key);
		}

		/// <summary>
		/// Shorthand that fixes T to EnvironmentColors. Every call site in this class that supplies
		/// a named color string goes through here, so those strings are looked up against
		/// EnvironmentColors.
		/// </summary>
		public static object GetObjectEnv(object design, object vsRscKey, string vs2012Key)
		{
			return GetObjectEx<EnvironmentColors>(design, vsRscKey, vs2012Key);
		}

		#region From VsColors

		/// <summary>
		/// Each entry below pairs a SystemColors key, shown while designing, with a VsColors key,
		/// used inside the IDE. The getter runs on every access, so the design-mode test is
		/// repeated each time the property is read.
		/// </summary>
		public static object PanelBorderKey => GetObject(SystemColors.ActiveBorderColorKey, VsColors.PanelBorderKey);

		public static object PanelGradientLightKey => GetObject(SystemColors.ControlLightColorKey, VsColors.PanelGradientLightKey);

		public static object PanelGradientDarkKey => GetObject(SystemColors.ControlColorKey, VsColors.PanelGradientDarkKey);

		public static object PanelTextKey => GetObject(SystemColors.ControlTextColorKey, VsColors.PanelTextKey);

		public static object PanelTitleBarKey => GetObject(SystemColors.ControlColorKey, VsColors.PanelTitleBarKey);

		public static object PanelTitleBarTextKey => GetObject(SystemColors.ControlTextColorKey, VsColors.PanelTitleBarTextKey);

		public static object PanelTitleBarUnselectedKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.PanelTitleBarUnselectedKey);

		public static object ControlOutlineKey => GetObject(SystemColors.ActiveBorderColorKey, VsColors.ControlOutlineKey);

		/// <summary>
		/// The property name and the theme key differ here: BackgroundKey resolves to the
		/// environment background key.
		/// </summary>
		public static object BackgroundKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.EnvironmentBackgroundKey);

		public static object HyperLinkKey => GetObject(SystemColors.HighlightColorKey, VsColors.PanelHyperlinkKey);

		public static object HyperLinkHoverKey => GetObject(SystemColors.HighlightColorKey, VsColors.PanelHyperlinkHoverKey);

		public static object HyperLinkPressedKey => GetObject(SystemColors.HighlightColorKey, VsColors.PanelHyperlinkPressedKey);

		public static object WindowKey => GetObject(SystemColors.WindowColorKey, VsColors.WindowKey);

		public static object WindowTextKey => GetObject(SystemColors.WindowTextColorKey, VsColors.WindowTextKey);

		public static object GrayTextKey => GetObject(SystemColors.WindowColorKey, VsColors.GrayTextKey);

		public static object HintTextKey => GetObject(SystemColors.GrayTextColorKey, VsColors.ControlEditHintTextKey);

		public static object HighlightKey => GetObject(SystemColors.HighlightColorKey, VsColors.HighlightKey);

		/// <summary>
		/// Uses exactly the same pair of keys as HighlightKey, so the two properties always resolve
		/// to the same value. Changing one of them will not change the other.
		/// </summary>
		public static object InputFocusBorderKey => GetObject(SystemColors.HighlightColorKey, VsColors.HighlightKey);

		public static object ToolWindowBackground => GetObject(SystemColors.ControlColorKey, VsColors.ToolWindowBackgroundKey);

		public static object ToolWindowBorder => GetObject(SystemColors.ControlDarkColorKey, VsColors.ToolWindowBorderKey);

		public static object ToolWindowContentBegin => GetObject(SystemColors.ControlDarkColorKey, VsColors.ToolWindowContentTabGradientBeginKey);

		public static object ToolWindowContentEnd => GetObject(SystemColors.ControlDarkColorKey, VsColors.ToolWindowContentTabGradientEndKey);

		public static object ToolWindowButtonActiveGlyphKey => GetObject(SystemColors.ControlTextColorKey, VsColors.ToolWindowButtonActiveGlyphKey);

		public static object ToolWindowButtonDownActiveGlyphKey => GetObject(SystemColors.ControlTextColorKey, VsColors.ToolWindowButtonDownActiveGlyphKey);

		public static object ToolWindowButtonDownBorderKey => GetObject(SystemColors.ControlColorKey, VsColors.ToolWindowButtonDownBorderKey);

		public static object ToolWindowButtonDownInactiveGlyphKey => GetObject(SystemColors.ControlTextColorKey, VsColors.ToolWindowButtonDownInactiveGlyphKey);

		public static object ToolWindowButtonDownKey => GetObject(SystemColors.ControlColorKey, VsColors.ToolWindowButtonDownKey);

		public static object ToolWindowButtonHoverActiveBorderKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.ToolWindowButtonHoverActiveBorderKey);

		public static object ToolWindowButtonHoverActiveGlyphKey => GetObject(SystemColors.ControlTextColorKey, VsColors.ToolWindowButtonHoverActiveGlyphKey);

		public static object ToolWindowButtonHoverActiveKey => GetObject(SystemColors.ControlColorKey, VsColors.ToolWindowButtonHoverActiveKey);

		public static object ToolWindowButtonHoverInactiveBorderKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.ToolWindowButtonHoverInactiveBorderKey);

		public static object ToolWindowButtonHoverInactiveGlyphKey => GetObject(SystemColors.ControlTextColorKey, VsColors.ToolWindowButtonHoverInactiveGlyphKey);

		public static object ToolWindowButtonHoverInactiveKey => GetObject(SystemColors.ControlColorKey, VsColors.ToolWindowButtonHoverInactiveKey);

		public static object ToolWindowButtonInactiveBorderKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.ToolWindowButtonInactiveBorderKey);

		public static object ToolWindowButtonInactiveGlyphKey => GetObject(SystemColors.ControlTextColorKey, VsColors.ToolWindowButtonInactiveGlyphKey);

		public static object ToolWindowButtonInactiveKey => GetObject(SystemColors.ControlColorKey, VsColors.ToolWindowButtonInactiveKey);

		public static object PushButtonText => GetObject(SystemColors.ControlTextColorKey, VsColors.ButtonTextKey);

		public static object PushButtonBackground => GetObject(SystemColors.ControlColorKey, VsColors.ButtonFaceKey);

		public static object PushButtonHighlight => GetObject(SystemColors.ControlLightColorKey, VsColors.ButtonHighlightKey);

		public static object PushButtonShadow => GetObject(SystemColors.ControlDarkColorKey, VsColors.ButtonShadowKey);

		public static object CommandBarSelectedKey => GetObject(SystemColors.ControlColorKey, VsColors.CommandBarSelectedKey);

		public static object CommandBarSelectedTextKey => GetObject(SystemColors.ControlTextColorKey, VsColors.CommandBarTextSelectedKey);

		public static object CommandBarSelectedBorderKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.CommandBarSelectedBorderKey);

		public static object CommandBarHoverKey => GetObject(SystemColors.ControlColorKey, VsColors.CommandBarHoverKey);

		public static object CommandBarHoverTextKey => GetObject(SystemColors.ControlTextColorKey, VsColors.CommandBarTextHoverKey);

		public static object CommandBarTextKey => GetObject(SystemColors.ControlTextColorKey, VsColors.CommandBarTextActiveKey);

		public static object CommandBarTextInactiveKey => GetObject(SystemColors.ControlTextColorKey, VsColors.CommandBarTextInactiveKey);

		public static object CommandBarBorderKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.CommandBarToolBarBorderKey);

		public static object CommandBarSeparatorKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.CommandBarToolBarSeparatorKey);

		/// <summary>
		/// The second argument is Colors.Transparent, a Color value and not a resource key. With
		/// design mode off and IDEVersion 10, this property therefore returns a boxed Color, so
		/// callers must handle a plain color as well as a key.
		/// </summary>
		public static object CommandBarSeparatorHighlightKey => GetObjectEnv(SystemColors.ControlDarkColorKey, Colors.Transparent, "CommandBarToolBarSeparatorHighlightColorKey");

		public static object CommandBarGradientBeginKey => GetObject(SystemColors.ControlColorKey, VsColors.CommandBarGradientBeginKey);

		public static object CommandBarGradientMiddleKey => GetObject(SystemColors.ControlLightColorKey, VsColors.CommandBarGradientMiddleKey);

		public static object CommandBarGradientEndKey => GetObject(SystemColors.ControlColorKey, VsColors.CommandBarGradientEndKey);

		public static object CommandBarShelfBackgroundKey => GetObject(SystemColors.ControlColorKey, VsColors.CommandShelfBackgroundGradientBeginKey);

		/// <summary>
		/// This property and DialogBackgroundLowerRegionKey below both map to
		/// NewProjectBackgroundKey with the same fallback, so the two regions always get the same
		/// color.
		/// </summary>
		public static object DialogBackgroundKey => GetObject(SystemColors.ControlColorKey, VsColors.NewProjectBackgroundKey);

		public static object DialogBackgroundLowerRegionKey => GetObject(SystemColors.ControlColorKey, VsColors.NewProjectBackgroundKey);

		/// <summary>
		/// Normal, mouse-over and pressed drop-down text all fall back to DropDownMouseOverGlyphKey
		/// on IDEVersion 10. Only other versions tell the three states apart, through their
		/// separate named keys.
		/// </summary>
		public static object DDNormalText => GetObjectEnv(SystemColors.WindowTextColorKey, VsColors.DropDownMouseOverGlyphKey, "DropDownTextColorKey");

		public static object DDMouseOverText => GetObjectEnv(SystemColors.WindowTextColorKey, VsColors.DropDownMouseOverGlyphKey, "DropDownMouseOverTextColorKey");

		public static object DDPressedText => GetObjectEnv(SystemColors.WindowTextColorKey, VsColors.DropDownMouseOverGlyphKey, "DropDownMouseDownTextColorKey");

		/// <summary>
		/// Disabled text has its own VsColors key and a GrayTextColorKey fallback, unlike the three
		/// text states above.
		/// </summary>
		public static object DDDisabledText => GetObjectEnv(SystemColors.GrayTextColorKey, VsColors.DropDownDisabledGlyphKey, "DropDownDisabledTextColorKey");

		public static object DDNormalBorder => GetObject(SystemColors.WindowColorKey, VsColors.DropDownBorderKey);

		public static object DDMouseOverBorder => GetObject(SystemColors.WindowColorKey, VsColors.DropDownMouseOverBorderKey);

		public static object DDPressedBorder => GetObject(SystemColors.WindowColorKey, VsColors.DropDownMouseDownBorderKey);

		public static object DDDisabledBorder => GetObject(SystemColors.WindowColorKey, VsColors.DropDownDisabledBorderKey);

		public static object DDNormalGlyph => GetObject(SystemColors.WindowTextColorKey, VsColors.DropDownGlyphKey);

		/// <summary>
		/// Mouse-over and pressed glyphs share DropDownMouseOverGlyphKey on version 10 and separate
		/// only through their named keys on other versions. The normal and disabled glyphs use
		/// GetObject, so they carry no named key and ignore the version.
		/// </summary>
		public static object DDMouseOverGlyph => GetObjectEnv(SystemColors.WindowTextColorKey, VsColors.DropDownMouseOverGlyphKey, "DropDownMouseOverGlyphColorKey");

		public static object DDPressedGlyph => GetObjectEnv(SystemColors.WindowTextColorKey, VsColors.DropDownMouseOverGlyphKey, "DropDownMouseDownGlyphColorKey");

		public static object DDDisabledGlyph => GetObject(SystemColors.WindowTextColorKey, VsColors.DropDownDisabledGlyphKey);

		public static object DDPopupBackground0 => GetObject(SystemColors.WindowColorKey, VsColors.DropDownPopupBackgroundBeginKey);

		public static object DDPopupBackground1 => GetObject(SystemColors.WindowColorKey, VsColors.DropDownPopupBackgroundEndKey);

		public static object DDPopupBorder => GetObject(SystemColors.WindowColorKey, VsColors.DropDownPopupBorderKey);

		public static object DDPopupMouseOverBackground0 => GetObject(SystemColors.WindowColorKey, VsColors.DropDownMouseOverBackgroundBeginKey);

		public static object DDPopupMouseOverBackground1 => GetObject(SystemColors.WindowColorKey, VsColors.DropDownMouseOverBackgroundMiddle1Key);

		public static object DDPopupMouseOverBackground2 => GetObject(SystemColors.WindowColorKey, VsColors.DropDownMouseOverBackgroundMiddle2Key);

		public static object DDPopupMouseOverBackground3 => GetObject(SystemColors.WindowColorKey, VsColors.DropDownMouseOverBackgroundEndKey);

		public static object DDNormalBackground => GetObject(SystemColors.WindowColorKey, VsColors.DropDownBackgroundKey);

		/// <summary>
		/// The version test sits in the argument, so it runs before GetObject and reads
		/// ThemeContext.IDEVersion even in design mode. On IDEVersion 10 all four mouse-over stops
		/// give DropDownBackgroundKey, the same key as DDNormalBackground. On other versions each
		/// stop gets its own begin, middle or end key.
		/// </summary>
		public static object DDMouseOverBackground0 => GetObject(SystemColors.WindowColorKey, (ThemeContext.IDEVersion == 10) ? VsColors.DropDownBackgroundKey : VsColors.DropDownMouseOverBackgroundBeginKey);

		public static object DDMouseOverBackground1 => GetObject(SystemColors.WindowColorKey, (ThemeContext.IDEVersion == 10) ? VsColors.DropDownBackgroundKey : VsColors.DropDownMouseOverBackgroundMiddle1Key);

		public static object DDMouseOverBackground2 => GetObject(SystemColors.WindowColorKey, (ThemeContext.IDEVersion == 10) ? VsColors.DropDownBackgroundKey : VsColors.DropDownMouseOverBackgroundMiddle2Key);

		public static object DDMouseOverBackground3 => GetObject(SystemColors.WindowColorKey, (ThemeContext.IDEVersion == 10) ? VsColors.DropDownBackgroundKey : VsColors.DropDownMouseOverBackgroundEndKey);

		/// <summary>
		/// Same version-10 collapse as the stops above: pressed uses the plain background key on 10
		/// and the mouse-down background key elsewhere.
		/// </summary>
		public static object DDPressedBackground => GetObject(SystemColors.WindowColorKey, (ThemeContext.IDEVersion == 10) ? VsColors.DropDownBackgroundKey : VsColors.DropDownMouseDownBackgroundKey);

		public static object DDDisabledBackground => GetObject(SystemColors.WindowColorKey, VsColors.DropDownDisabledBackgroundKey);

		/// <summary>
		/// This mirrors the drop-down pattern in reverse. On IDEVersion 10 the four stops get four
		/// distinct VsColors gradient keys, but on other versions all four pass the same string,
		/// DropDownButtonMouseOverBackgroundColorKey, so every stop resolves to one color.
		/// </summary>
		public static object DDBMouseOverBackground0 => GetObjectEnv(SystemColors.ControlColorKey, VsColors.DropDownMouseOverBackgroundBeginKey, "DropDownButtonMouseOverBackgroundColorKey");

		public static object DDBMouseOverBackground1 => GetObjectEnv(SystemColors.ControlColorKey, VsColors.DropDownMouseOverBackgroundMiddle1Key, "DropDownButtonMouseOverBackgroundColorKey");

		public static object DDBMouseOverBackground2 => GetObjectEnv(SystemColors.ControlColorKey, VsColors.DropDownMouseOverBackgroundMiddle2Key, "DropDownButtonMouseOverBackgroundColorKey");

		public static object DDBMouseOverBackground3 => GetObjectEnv(SystemColors.ControlColorKey, VsColors.DropDownMouseOverBackgroundEndKey, "DropDownButtonMouseOverBackgroundColorKey");

		public static object DDBPressedBackground => GetObjectEnv(SystemColors.ControlColorKey, VsColors.DropDownMouseDownBackgroundKey, "DropDownButtonMouseDownBackgroundColorKey");

		/// <summary>
		/// On version 10 the button separators reuse the drop-down border keys, mouse-over border
		/// for hover and mouse-down border for pressed.
		/// </summary>
		public static object DDBMouseOverSeparator => GetObjectEnv(SystemColors.ControlDarkColorKey, VsColors.DropDownMouseOverBorderKey, "DropDownButtonMouseOverSeparatorColorKey");

		public static object DDBPressedSeparator => GetObjectEnv(SystemColors.ControlDarkColorKey, VsColors.DropDownMouseDownBorderKey, "DropDownButtonMouseDownSeparatorColorKey");

		// ComboBox

		public static object CBNormalBorder => GetObject(SystemColors.ControlDarkColorKey, VsColors.ComboBoxBorderKey);

		/// <summary>
		/// The ComboBox keys follow the same layout as the drop-down keys: borders, glyphs,
		/// backgrounds, then the button part, with GetObjectEnv only where a state has a named
		/// color string.
		/// </summary>
		public static object CBMouseOverBorder => GetObject(SystemColors.ControlDarkColorKey, VsColors.ComboBoxMouseOverBorderKey);

		public static object CBPressedBorder => GetObject(SystemColors.ControlDarkColorKey, VsColors.ComboBoxMouseDownBorderKey);

		/// <summary>
		/// On IDEVersion 10 the focused border gets the mouse-down border key, the same as
		/// CBPressedBorder. Only other versions give focus its own named key.
		/// </summary>
		public static object CBFocusedBorder => GetObjectEnv(SystemColors.ControlDarkColorKey, VsColors.ComboBoxMouseDownBorderKey, "ComboBoxFocusedBorderColorKey");

		public static object CBDisabledBorder => GetObject(SystemColors.ControlDarkColorKey, VsColors.ComboBoxDisabledBorderKey);

		public static object CBNormalGlyph => GetObject(SystemColors.WindowTextColorKey, VsColors.ComboBoxGlyphKey);

		/// <summary>
		/// Mouse-over and pressed glyphs both use ComboBoxMouseOverGlyphKey on version 10 and
		/// differ only through their named keys on other versions.
		/// </summary>
		public static object CBMouseOverGlyph => GetObjectEnv(SystemColors.WindowTextColorKey, VsColors.ComboBoxMouseOverGlyphKey, "ComboBoxMouseOverGlyphColorKey");

		public static object CBPressedGlyph => GetObjectEnv(SystemColors.WindowTextColorKey, VsColors.ComboBoxMouseOverGlyphKey, "ComboBoxMouseDownGlyphColorKey");

		public static object CBDisabledGlyph => GetObject(SystemColors.WindowTextColorKey, VsColors.ComboBoxDisabledGlyphKey);

		public static object CBNormalBackground => GetObject(SystemColors.WindowColorKey, VsColors.ComboBoxBackgroundKey);

		/// <summary>
		/// These four gradient stops use GetObject, so unlike DDMouseOverBackground0 to 3 they keep
		/// their separate VsColors keys on every version.
		/// </summary>
		public static object CBMouseOverBackground0 => GetObject(SystemColors.WindowColorKey, VsColors.ComboBoxMouseOverBackgroundBeginKey);

		public static object CBMouseOverBackground1 => GetObject(SystemColors.WindowColorKey, VsColors.ComboBoxMouseOverBackgroundMiddle1Key);

		public static object CBMouseOverBackground2 => GetObject(SystemColors.WindowColorKey, VsColors.ComboBoxMouseOverBackgroundMiddle2Key);

		public static object CBMouseOverBackground3 => GetObject(SystemColors.WindowColorKey, VsColors.ComboBoxMouseOverBackgroundEndKey);

		public static object CBPressedBackground => GetObject(SystemColors.WindowColorKey, VsColors.ComboBoxMouseDownBackgroundKey);

		public static object CBDisabledBackground => GetObject(SystemColors.WindowColorKey, VsColors.ComboBoxDisabledBackgroundKey);

		/// <summary>
		/// As with the drop-down button stops, all four pass the single name
		/// ComboBoxButtonMouseOverBackgroundColorKey, so on versions other than 10 the four stops
		/// resolve to one value.
		/// </summary>
		public static object CBBMouseOverBackground0 => GetObjectEnv(SystemColors.ControlColorKey, VsColors.ComboBoxMouseOverBackgroundBeginKey, "ComboBoxButtonMouseOverBackgroundColorKey");

		public static object CBBMouseOverBackground1 => GetObjectEnv(SystemColors.ControlColorKey, VsColors.ComboBoxMouseOverBackgroundMiddle1Key, "ComboBoxButtonMouseOverBackgroundColorKey");

		public static object CBBMouseOverBackground2 => GetObjectEnv(SystemColors.ControlColorKey, VsColors.ComboBoxMouseOverBackgroundMiddle2Key, "ComboBoxButtonMouseOverBackgroundColorKey");

		public static object CBBMouseOverBackground3 => GetObjectEnv(SystemColors.ControlColorKey, VsColors.ComboBoxMouseOverBackgroundEndKey, "ComboBoxButtonMouseOverBackgroundColorKey");

		public static object CBBPressedBackground => GetObjectEnv(SystemColors.ControlColorKey, VsColors.ComboBoxMouseDownBackgroundKey, "ComboBoxButtonMouseDownBackgroundColorKey");

		/// <summary>
		/// On version 10 the button separators reuse the combo-box border keys, mouse-over border
		/// for hover and mouse-down border for pressed.
		/// </summary>
		public static object CBBMouseOverSeparator => GetObjectEnv(SystemColors.ControlDarkColorKey, VsColors.ComboBoxMouseOverBorderKey, "ComboBoxButtonMouseOverSeparatorColorKey");

		public static object CBBPressedSeparator => GetObjectEnv(SystemColors.ControlDarkColorKey, VsColors.ComboBoxMouseDownBorderKey, "ComboBoxButtonMouseDownSeparatorColorKey");

		/// <summary>
		/// The popup begin and end both fall back to ControlColorKey, so in design mode the popup
		/// gradient is a single color.
		/// </summary>
		public static object ComboPopupBgBeginKey => GetObject(SystemColors.ControlColorKey, VsColors.ComboBoxPopupBackgroundBeginKey);

		public static object ComboPopupBgEndKey => GetObject(SystemColors.ControlColorKey, VsColors.ComboBoxPopupBackgroundEndKey);

		// SearchBox

		public static object SBNormalBorder => GetObjectEnv(SystemColors.WindowColorKey, VsColors.SearchBoxBorderKey, "SearchBoxBorderColorKey");

		/// <summary>
		/// Search box borders go through GetObjectEnv and can change by version, while the search
		/// box backgrounds below use GetObject and get the same VsColors key on every version.
		/// </summary>
		public static object SBMouseOverBorder => GetObjectEnv(SystemColors.WindowColorKey, VsColors.SearchBoxMouseOverBorderKey, "SearchBoxMouseOverBorderColorKey");

		public static object SBPressedBorder => GetObjectEnv(SystemColors.WindowColorKey, VsColors.SearchBoxPressedBorderKey, "SearchBoxPressedBorderColorKey");

		public static object SBNormalBackground => GetObject(SystemColors.WindowColorKey, VsColors.SearchBoxBackgroundKey);

		/// <summary>
		/// In design mode all four mouse-over stops and the normal background resolve to
		/// WindowColorKey, so hover gives no visible change in a designer.
		/// </summary>
		public static object SBMouseOverBackground0 => GetObject(SystemColors.WindowColorKey, VsColors.SearchBoxMouseOverBackgroundBeginKey);

		public static object SBMouseOverBackground1 => GetObject(SystemColors.WindowColorKey, VsColors.SearchBoxMouseOverBackgroundMiddle1Key);

		public static object SBMouseOverBackground2 => GetObject(SystemColors.WindowColorKey, VsColors.SearchBoxMouseOverBackgroundMiddle2Key);

		public static object SBMouseOverBackground3 => GetObject(SystemColors.WindowColorKey, VsColors.SearchBoxMouseOverBackgroundEndKey);

		public static object SBPressedBackground => GetObject(SystemColors.WindowColorKey, VsColors.SearchBoxPressedBackgroundKey);

		// ScrollBar Arrow keys
		public static object ScrollBarArrowGlyphKey => GetObjectEnv(SystemColors.ControlColorKey, VsColors.ScrollBarThumbGlyphKey, "ScrollBarArrowGlyphColorKey");

		/// <summary>
		/// On IDEVersion 10 the arrow glyph states borrow general keys: normal and disabled share
		/// ScrollBarThumbGlyphKey, mouse-over uses GrayTextKey and pressed uses WindowTextKey.
		/// Other versions use the four named arrow-glyph strings instead.
		/// </summary>
		public static object ScrollBarArrowGlyphMouseOverKey => GetObjectEnv(SystemColors.ControlColorKey, VsColors.GrayTextKey, "ScrollBarArrowGlyphMouseOverColorKey");

		public static object ScrollBarArrowGlyphPressedKey => GetObjectEnv(SystemColors.ControlColorKey, VsColors.WindowTextKey, "ScrollBarArrowGlyphPressedColorKey");

		public static object ScrollBarArrowGlyphDisabledKey => GetObjectEnv(SystemColors.ControlColorKey, VsColors.ScrollBarThumbGlyphKey, "ScrollBarArrowGlyphDisabledColorKey");

		/// <summary>
		/// The arrow background states use GetObject, so they get the same VsColors key on every
		/// version. Only the design fallback differs: ControlLight for disabled, ControlDark for
		/// mouse-over and pressed.
		/// </summary>
		public static object ScrollBarArrowBackgroundKey => GetObject(SystemColors.ControlColorKey, VsColors.ScrollBarArrowBackgroundKey);

		public static object ScrollBarArrowDisabledBackgroundKey => GetObject(SystemColors.ControlLightColorKey, VsColors.ScrollBarArrowDisabledBackgroundKey);

		public static object ScrollBarArrowMouseOverBackgroundKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.ScrollBarArrowMouseOverBackgroundKey);

		public static object ScrollBarArrowPressedBackgroundKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.ScrollBarArrowPressedBackgroundKey);

		// ScrollBar Bar keys
		public static object ScrollBarBackgroundKey => GetObject(SystemColors.WindowColorKey, VsColors.ScrollBarBackgroundKey);

		/// <summary>
		/// The scroll bar track keys have no version branch, and their design fallbacks switch
		/// between window and control colors by state.
		/// </summary>
		public static object ScrollBarDisabledBackgroundKey => GetObject(SystemColors.ControlColorKey, VsColors.ScrollBarDisabledBackgroundKey);

		public static object ScrollBarKey => GetObject(SystemColors.WindowTextColorKey, VsColors.ScrollBarKey);

		public static object ScrollBarThumbBackgroundKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.ScrollBarThumbBackgroundKey);

		public static object ScrollBarThumbBorderKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.ScrollBarThumbBorderKey);

		public static object ScrollBarThumbGlyphKey => GetObject(SystemColors.ControlTextColorKey, VsColors.ScrollBarThumbGlyphKey);

		/// <summary>
		/// The mouse-over and pressed thumb backgrounds fall back to ControlTextColorKey in design
		/// mode, while the resting thumb background uses ControlDarkColorKey.
		/// </summary>
		public static object ScrollBarThumbMouseOverBackgroundKey => GetObject(SystemColors.ControlTextColorKey, VsColors.ScrollBarThumbMouseOverBackgroundKey);

		public static object ScrollBarThumbPressedBackgroundKey => GetObject(SystemColors.ControlTextColorKey, VsColors.ScrollBarThumbPressedBackgroundKey);

		// FileTabControl

		public static object FileTabBorderKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabBorderKey);

		/// <summary>
		/// The file tab keys all use GetObject, so they resolve the same way on every IDE version.
		/// The design fallback is ControlColorKey for surfaces, ControlTextColorKey for text and
		/// glyphs, and ControlDarkColorKey for edges and the selected border.
		/// </summary>
		public static object FileTabChannelBackgroundKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabChannelBackgroundKey);

		public static object FileTabDocumentBorderBackgroundKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabDocumentBorderBackgroundKey);

		public static object FileTabDocumentBorderHighlightKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabDocumentBorderHighlightKey);

		public static object FileTabDocumentBorderShadowKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabDocumentBorderShadowKey);

		public static object FileTabGradientDarkKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabGradientDarkKey);

		public static object FileTabGradientLightKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabGradientLightKey);

		public static object FileTabHotBorderKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabHotBorderKey);

		public static object FileTabHotGlyphKey => GetObject(SystemColors.ControlTextColorKey, VsColors.FileTabHotGlyphKey);

		public static object FileTabHotGradientBottomKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabHotGradientBottomKey);

		public static object FileTabHotGradientTopKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabHotGradientTopKey);

		public static object FileTabHotTextKey => GetObject(SystemColors.ControlTextColorKey, VsColors.FileTabHotTextKey);

		public static object FileTabInactiveDocumentBorderBackgroundKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabInactiveDocumentBorderBackgroundKey);

		/// <summary>
		/// Inactive and last-active document border edges use ControlDarkColorKey as the fallback,
		/// while the matching border backgrounds use ControlColorKey.
		/// </summary>
		public static object FileTabInactiveDocumentBorderEdgeKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.FileTabInactiveDocumentBorderEdgeKey);

		public static object FileTabInactiveGradientBottomKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabInactiveGradientBottomKey);

		public static object FileTabInactiveGradientTopKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabInactiveGradientTopKey);

		public static object FileTabInactiveTextKey => GetObject(SystemColors.ControlTextColorKey, VsColors.FileTabInactiveTextKey);

		public static object FileTabLastActiveDocumentBorderBackgroundKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabLastActiveDocumentBorderBackgroundKey);

		public static object FileTabLastActiveDocumentBorderEdgeKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.FileTabLastActiveDocumentBorderEdgeKey);

		public static object FileTabLastActiveGlyphKey => GetObject(SystemColors.ControlTextColorKey, VsColors.FileTabLastActiveGlyphKey);

		public static object FileTabLastActiveGradientBottomKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabLastActiveGradientBottomKey);

		/// <summary>
		/// The last-active and selected tab gradients each have four stops, top, middle 1, middle 2
		/// and bottom, and all four stops share one design fallback.
		/// </summary>
		public static object FileTabLastActiveGradientMiddle1Key => GetObject(SystemColors.ControlColorKey, VsColors.FileTabLastActiveGradientMiddle1Key);

		public static object FileTabLastActiveGradientMiddle2Key => GetObject(SystemColors.ControlColorKey, VsColors.FileTabLastActiveGradientMiddle2Key);

		public static object FileTabLastActiveGradientTopKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabLastActiveGradientTopKey);

		public static object FileTabLastActiveTextKey => GetObject(SystemColors.ControlTextColorKey, VsColors.FileTabLastActiveTextKey);

		public static object FileTabSelectedBackgroundKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabSelectedBackgroundKey);

		public static object FileTabSelectedBorderKey => GetObject(SystemColors.ControlDarkColorKey, VsColors.FileTabSelectedBorderKey);

		public static object FileTabSelectedGradientBottomKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabSelectedGradientBottomKey);

		public static object FileTabSelectedGradientMiddle1Key => GetObject(SystemColors.ControlColorKey, VsColors.FileTabSelectedGradientMiddle1Key);

		public static object FileTabSelectedGradientMiddle2Key => GetObject(SystemColors.ControlColorKey, VsColors.FileTabSelectedGradientMiddle2Key);

		public static object FileTabSelectedGradientTopKey => GetObject(SystemColors.ControlColorKey, VsColors.FileTabSelectedGradientTopKey);

		public static object FileTabSelectedTextKey => GetObject(SystemColors.ControlTextColorKey, VsColors.FileTabSelectedTextKey);

		/// <summary>
		/// This is the only file tab entry whose design fallback is HighlightTextColorKey. The
		/// other file tab text keys fall back to ControlTextColorKey.
		/// </summary>
		public static object FileTabTextKey => GetObject(SystemColors.HighlightTextColorKey, VsColors.FileTabTextKey);
		#endregion
	}
}
