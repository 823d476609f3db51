using System.Reflection;
using System.Windows;

namespace VaWPFTheming
{
	/// <summary>
	/// Key list for the colors for VSColorTheme exposed.
	/// </summary>
	[Obfuscation(Feature = "renaming", Exclude = true)]
	class EnvironmentColors : ColorsBase<EnvironmentColors>
	{
		#region CommandBarColorKey

		/// <summary>
		/// Gets the CommandBarText active kind color key.
		/// </summary>
		public static object CommandBarTextActiveColorKey => GetColor(SystemColors.ControlTextColorKey, "CommandBarTextActiveColorKey", "VSCOLOR_COMMANDBAR_TEXT_SELECTED");

		/// <summary>
		/// Gets the CommandBarGradientBegin kind color key.
		/// </summary>
		public static object CommandBarGradientBeginColorKey => GetColor(SystemColors.ControlColorKey, "CommandBarGradientBeginColorKey", "VSCOLOR_COMMANDBAR_GRADIENT_BEGIN");

		/// <summary>
		/// Gets the CommandBarGradientMiddle kind color key.
		/// </summary>
		public static object CommandBarGradientMiddleColorKey => GetColor(SystemColors.ControlColorKey, "CommandBarGradientMiddleColorKey", "VSCOLOR_COMMANDBAR_GRADIENT_MIDDLE");

		/// <summary>
		/// Gets the CommandBarGradientEnd kind color key.
		/// </summary>
		public static object CommandBarGradientEndColorKey => GetColor(SystemColors.ControlColorKey, "CommandBarGradientEndColorKey", "VSCOLOR_COMMANDBAR_GRADIENT_END");

		/// <summary>
		/// Gets the CommandBarBorder kind color key.
		/// </summary>
		public static object CommandBarBorderColorKey => GetColor(SystemColors.ControlDarkColorKey, "CommandBarBorderColorKey", "VSCOLOR_COMMANDBAR_BORDER");
		public static object CommandBarBorder2ColorKey => GetColor(SystemColors.ControlDarkColorKey, "CommandBarBorderColorKey", "Transparent");

		/// <summary>
		/// Gets the CommandBarTextMouseDown kind color key.
		/// </summary>
		public static object CommandBarTextMouseDownColorKey => GetColor(SystemColors.ControlTextColorKey, "CommandBarTextMouseDownColorKey", "VSCOLOR_COMMANDBAR_TEXT_SELECTED");

		/// <summary>
		/// Gets the CommandBarMouseDownBackgroundBegin kind color key.
		/// </summary>
		public static object CommandBarMouseDownBackgroundBeginColorKey => GetColor(SystemColors.ControlColorKey, "CommandBarMouseDownBackgroundBeginColorKey", "VSCOLOR_COMMANDBAR_MOUSEDOWN_BACKGROUND_BEGIN");

		/// <summary>
		/// Gets the CommandBarMouseDownBackgroundMiddle kind color key.
		/// </summary>
		public static object CommandBarMouseDownBackgroundMiddleColorKey => GetColor(SystemColors.ControlColorKey, "CommandBarMouseDownBackgroundMiddleColorKey", "VSCOLOR_COMMANDBAR_MOUSEDOWN_BACKGROUND_MIDDLE");

		/// <summary>
		/// Gets the CommandBarMouseDownBackgroundEnd kind color key.
		/// </summary>
		public static object CommandBarMouseDownBackgroundEndColorKey => GetColor(SystemColors.ControlColorKey, "CommandBarMouseDownBackgroundEndColorKey", "VSCOLOR_COMMANDBAR_MOUSEDOWN_BACKGROUND_END");

		/// <summary>
		/// Gets the CommandBarMouseDownBorder kind color key.
		/// </summary>
		public static object CommandBarMouseDownBorderColorKey => GetColor(SystemColors.ControlDarkColorKey, "CommandBarMouseDownBorderColorKey", "VSCOLOR_COMMANDBAR_MOUSEDOWN_BORDER");

		/// <summary>
		/// Gets the CommandBarTextHover kind color key.
		/// </summary>
		public static object CommandBarTextHoverColorKey => GetColor(SystemColors.ControlTextColorKey, "CommandBarTextHoverColorKey", "VSCOLOR_COMMANDBAR_TEXT_HOVER");

		/// <summary>
		/// Gets the CommandBarMouseOverBackgroundBegin kind color key.
		/// </summary>
		public static object CommandBarMouseOverBackgroundBeginColorKey => GetColor(SystemColors.ControlLightColorKey, "CommandBarMouseOverBackgroundBeginColorKey", "VSCOLOR_COMMANDBAR_MOUSEOVER_BACKGROUND_BEGIN");

		/// <summary>
		/// Gets the CommandBarMouseOverBackgroundMiddle1 kind color key.
		/// </summary>
		public static object CommandBarMouseOverBackgroundMiddle1ColorKey => GetColor(SystemColors.ControlLightColorKey, "CommandBarMouseOverBackgroundMiddle1ColorKey", "VSCOLOR_COMMANDBAR_MOUSEOVER_BACKGROUND_MIDDLE1");

		/// <summary>
		/// Gets the CommandBarMouseOverBackgroundMiddle2 kind color key.
		/// </summary>
		public static object CommandBarMouseOverBackgroundMiddle2ColorKey => GetColor(SystemColors.ControlLightColorKey, "CommandBarMouseOverBackgroundMiddle2ColorKey", "VSCOLOR_COMMANDBAR_MOUSEOVER_BACKGROUND_MIDDLE2");

		/// <summary>
		/// Gets the CommandBarMouseOverBackgroundEnd kind color key.
		/// </summary>
		public static object CommandBarMouseOverBackgroundEndColorKey => GetColor(SystemColors.ControlLightColorKey, "CommandBarMouseOverBackgroundEndColorKey", "VSCOLOR_COMMANDBAR_MOUSEOVER_BACKGROUND_END");

		/// <summary>
		/// Gets the CommandBarSelected kind color key.
		/// </summary>
		public static object CommandBarSelected => GetColor(SystemColors.ControlColorKey, "CommandBarSelectedColorKey", "VSCOLOR_COMMANDBAR_SELECTED");

		/// <summary>
		/// Gets the CommandBarTextSelected kind color key.
		/// </summary>
		public static object CommandBarTextSelected => GetColor(SystemColors.ControlColorKey, "CommandBarTextSelectedColorKey", "VSCOLOR_COMMANDBAR_TEXT_SELECTED");

		/// <summary>
		/// Gets the CommandBarSelectedBorder kind color key.
		/// </summary>
		public static object CommandBarBorderSelected => GetColor(SystemColors.ControlColorKey, "CommandBarSelectedBorderColorKey", "VSCOLOR_COMMANDBAR_BORDER");

		/// <summary>
		/// Gets the CommandBarHoverOverSelectedIconBorder kind color key.
		/// </summary>
		public static object CommandBarHoverOverSelectedIconBorderColorKey => GetColor(SystemColors.ControlColorKey, "CommandBarHoverOverSelectedIconBorderColorKey", "VSCOLOR_COMMANDBAR_HOVEROVERSELECTEDICON_BORDER");

		/// <summary>
		/// Gets the CommandBarHoverOverSelectedIcon kind color key.
		/// </summary>
		public static object CommandBarHoverOverSelectedIconColorKey => GetColor(SystemColors.ControlDarkColorKey, "CommandBarHoverOverSelectedIconColorKey", "VSCOLOR_COMMANDBAR_HOVEROVERSELECTEDICON");

		/// <summary>
		/// Gets the CommandBarCheckBox kind color key.
		/// </summary>
		public static object CommandBarCheckBoxColorKey => GetColor(SystemColors.WindowTextColorKey, "CommandBarCheckBoxColorKey", "VSCOLOR_COMMANDBAR_CHECKBOX");

		/// <summary>
		/// Gets the CommandBarCheckBoxBackground kind color key.
		/// </summary>
		public static object CommandBarCheckBoxBackgroundColorKey => GetColor(SystemColors.WindowTextColorKey, "CommandBarSelectedIconColorKey", "VSCOLOR_COMMANDBAR_SELECTED");

		/// <summary>
		/// Gets the CommandBarCheckBoxBorder kind color key.
		/// </summary>
		public static object CommandBarCheckBoxBorderColorKey => GetColor(SystemColors.WindowTextColorKey, "CommandBarSelectedIconColorKey", "VSCOLOR_COMMANDBAR_SELECTED_BORDER");

		/// <summary>
		/// Gets the CommandBarCheckBoxBorderHighlighted kind color key.
		/// </summary>
		public static object CommandBarCheckBoxBorderHighlightedColorKey => GetColor(SystemColors.WindowTextColorKey, "CommandBarHoverOverSelectedIconColorKey", "VSCOLOR_COMMANDBAR_HOVEROVERSELECTEDICON_BORDER");

		/// <summary>
		/// Gets the CommandBarSplitButtonSeparator kind color key.
		/// </summary>
		public static object CommandBarSplitButtonSeparatorColorKey => GetColor(SystemColors.ControlDarkColorKey, "CommandBarSplitButtonSeparatorColorKey", "VSCOLOR_COMMANDBAR_HOVEROVERSELECTEDICON_BORDER");

		/// <summary>
		/// Gets the CommandBarSplitButtonGlyph kind color key.
		/// </summary>
		public static object CommandBarSplitButtonGlyphColorKey => GetColor(SystemColors.ControlDarkColorKey, "CommandBarSplitButtonGlyphColorKey", "VSCOLOR_COMMANDBAR_OPTIONS_GLYPH");

		/// <summary>
		/// Gets the CommandBarSplitButtonMouseOverGlyph kind color key.
		/// </summary>
		public static object CommandBarSplitButtonMouseOverGlyphColorKey => GetColor(SystemColors.ControlDarkColorKey, "CommandBarSplitButtonMouseOverGlyphColorKey", "VSCOLOR_COMMANDBAR_OPTIONS_GLYPH");

		/// <summary>
		/// Gets the CommandBarSplitButtonMouseDownGlyph kind color key.
		/// </summary>
		public static object CommandBarSplitButtonMouseDownGlyphColorKey => GetColor(SystemColors.ControlDarkColorKey, "CommandBarSplitButtonMouseDownGlyphColorKey", "VSCOLOR_COMMANDBAR_OPTIONS_GLYPH");

		/// <summary>
		/// Gets the CommandBarToolBarSeparator kind color key.
		/// </summary>
		public static object CommandBarToolBarSeparatorColorKey => GetColor(SystemColors.InactiveBorderColorKey, "CommandBarToolBarSeparatorColorKey", "VSCOLOR_COMMANDBAR_TOOLBAR_SEPARATOR");

		/// <summary>
		/// Gets the CommandBarToolBarSeparatorHighlight kind color key.
		/// </summary>
		public static object CommandBarToolBarSeparatorHighlightColorKey => GetColor(SystemColors.InactiveBorderColorKey, "CommandBarToolBarSeparatorHighlightColorKey", "Transparent");

		#endregion

		#region ToolWindowColorKey

		/// <summary>
		/// Gets the ToolWindowTabText kind color key.
		/// </summary>
		public static object ToolWindowTabTextColorKey => GetColor(SystemColors.ControlTextColorKey, "ToolWindowTabTextColorKey", "VSCOLOR_TOOLWINDOW_TAB_TEXT");

		/// <summary>
		/// Gets the ToolWindowTabGradientBegin kind color key.
		/// </summary>
		public static object ToolWindowTabGradientBeginColorKey => GetColor(SystemColors.ControlColorKey, "ToolWindowTabGradientBeginColorKey", "VSCOLOR_FILETAB_GRADIENTDARK");

		/// <summary>
		/// Gets the ToolWindowTabBorder kind color key.
		/// </summary>
		public static object ToolWindowTabBorderColorKey => GetColor(SystemColors.ControlDarkColorKey, "ToolWindowTabBorderColorKey", "VSCOLOR_TOOLWINDOW_TAB_BORDER");

		/// <summary>
		/// Gets the ToolWindowTabSelectedText kind color key.
		/// </summary>
		public static object ToolWindowTabSelectedTextColorKey => GetColor(SystemColors.HighlightTextColorKey, "ToolWindowTabSelectedTextColorKey", "VSCOLOR_TOOLWINDOW_TAB_SELECTEDTEXT");

		/// <summary>
		/// Gets the ToolWindowTabSelectedTab kind color key.
		/// </summary>
		public static object ToolWindowTabSelectedTabColorKey => GetColor(SystemColors.HighlightColorKey, "ToolWindowTabSelectedTabColorKey", "VSCOLOR_TOOLWINDOW_TAB_SELECTEDTAB");

		/// <summary>
		/// Gets the ToolWindowTabSeparator kind color key.
		/// </summary>
		public static object ToolWindowTabSeparatorColorKey => GetColor(SystemColors.ControlDarkColorKey, "ToolWindowTabSeparatorColorKey", "VSCOLOR_COMMANDBAR_TOOLBAR_SEPARATOR");

		/// <summary>
		/// Gets the ToolWindowTabMouseOverText kind color key.
		/// </summary>
		public static object ToolWindowTabMouseOverTextColorKey => GetColor(SystemColors.WindowTextColorKey, "ToolWindowTabMouseOverTextColorKey", "VSCOLOR_TOOLWINDOW_TAB_MOUSEOVER_TEXT");

		/// <summary>
		/// Gets the ToolWindowTabMouseOverBackgroundBegin kind color key.
		/// </summary>
		public static object ToolWindowTabMouseOverBackgroundBeginColorKey => GetColor(SystemColors.WindowColorKey, "ToolWindowTabMouseOverBackgroundBeginColorKey", "VSCOLOR_TOOLWINDOW_TAB_GRADIENTBEGIN");

		/// <summary>
		/// Gets the ToolWindowTabMouseOverBorder kind color key.
		/// </summary>
		public static object ToolWindowTabMouseOverBorderColorKey => GetColor(SystemColors.ControlDarkColorKey, "ToolWindowTabMouseOverBorderColorKey", "VSCOLOR_TOOLWINDOW_TAB_MOUSEOVER_BORDER");

		/// <summary>
		/// Gets the MainWindowActiveCaption kind color key.
		/// </summary>
		public static object MainWindowActiveCaptionColorKey => GetColor(SystemColors.ActiveCaptionColorKey, "MainWindowActiveCaptionColorKey", null);

		/// <summary>
		/// Gets the MainWindowActiveCaptionText kind color key.
		/// </summary>
		public static object MainWindowActiveCaptionTextColorKey => GetColor(SystemColors.ActiveCaptionTextColorKey, "MainWindowActiveCaptionTextColorKey", null);

		/// <summary>
		/// Gets the MainWindowActiveDefaultBorder kind color key.
		/// </summary>
		public static object MainWindowActiveBorderColorKey => GetColor(SystemColors.ActiveBorderColorKey, "MainWindowActiveDefaultBorderColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonActiveBorder kind color key.
		/// </summary>
		public static object MainWindowButtonActiveBorderColorKey => GetColor(SystemColors.ControlDarkColorKey, "MainWindowButtonActiveBorderColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonActiveGlyph kind color key.
		/// </summary>
		public static object MainWindowButtonActiveGlyphColorKey => GetColor(SystemColors.ControlTextColorKey, "MainWindowButtonActiveGlyphColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonDownBorder kind color key.
		/// </summary>
		public static object MainWindowButtonDownBorderColorKey => GetColor(SystemColors.ControlDarkColorKey, "MainWindowButtonDownBorderColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonDown kind color key.
		/// </summary>
		public static object MainWindowButtonDownColorKey => GetColor(SystemColors.ControlDarkColorKey, "MainWindowButtonDownColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonDownGlyph kind color key.
		/// </summary>
		public static object MainWindowButtonDownGlyphColorKey => GetColor(SystemColors.ControlTextColorKey, "MainWindowButtonDownGlyphColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonHoverActiveBorder kind color key.
		/// </summary>
		public static object MainWindowButtonHoverActiveBorderColorKey => GetColor(SystemColors.ControlColorKey, "MainWindowButtonHoverActiveBorderColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonHoverActive kind color key.
		/// </summary>
		public static object MainWindowButtonHoverActiveColorKey => GetColor(SystemColors.ControlLightColorKey, "MainWindowButtonHoverActiveColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonHoverActiveGlyph kind color key.
		/// </summary>
		public static object MainWindowButtonHoverActiveGlyphColorKey => GetColor(SystemColors.ControlTextColorKey, "MainWindowButtonHoverActiveGlyphColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonHoverInactiveBorder kind color key.
		/// </summary>
		public static object MainWindowButtonHoverInactiveBorderColorKey => GetColor(SystemColors.ControlDarkColorKey, "MainWindowButtonHoverInactiveBorderColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonHoverInactive kind color key.
		/// </summary>
		public static object MainWindowButtonHoverInactiveColorKey => GetColor(SystemColors.ControlDarkColorKey, "MainWindowButtonHoverInactiveColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonHoverInactiveGlyph kind color key.
		/// </summary>
		public static object MainWindowButtonHoverInactiveGlyphColorKey => GetColor(SystemColors.ControlTextColorKey, "MainWindowButtonHoverInactiveGlyphColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonInactiveBorder kind color key.
		/// </summary>
		public static object MainWindowButtonInactiveBorderColorKey => GetColor(SystemColors.ControlDarkColorKey, "MainWindowButtonInactiveBorderColorKey", null);

		/// <summary>
		/// Gets the MainWindowButtonInactiveGlyph kind color key.
		/// </summary>
		public static object MainWindowButtonInactiveGlyphColorKey => GetColor(SystemColors.ControlTextColorKey, "MainWindowButtonInactiveGlyphColorKey", null);

		/// <summary>
		/// Gets the MainWindowInactiveBorder kind color key.
		/// </summary>
		public static object MainWindowInactiveBorderColorKey => GetColor(SystemColors.InactiveBorderColorKey, "MainWindowInactiveBorderColorKey", null);

		/// <summary>
		/// Gets the MainWindowInactiveCaption kind color key.
		/// </summary>
		public static object MainWindowInactiveCaptionColorKey => GetColor(SystemColors.InactiveCaptionColorKey, "MainWindowInactiveCaptionColorKey", null);

		/// <summary>
		/// Gets the MainWindowInactiveCaptionText kind color key.
		/// </summary>
		public static object MainWindowInactiveCaptionTextColorKey => GetColor(SystemColors.InactiveCaptionTextColorKey, "MainWindowInactiveCaptionTextColorKey", null);

		/// <summary>
		/// Gets the MainWindowResizeGripTexture1 kind color key.
		/// </summary>
		public static object MainWindowResizeGripTexture1ColorKey => GetColor(SystemColors.WindowColorKey, "MainWindowResizeGripTexture1ColorKey", null);

		/// <summary>
		/// Gets the MainWindowResizeGripTexture2 kind color key.
		/// </summary>
		public static object MainWindowResizeGripTexture2ColorKey => GetColor(SystemColors.WindowTextColorKey, "MainWindowResizeGripTexture2ColorKey", null);
		#endregion

		/// <summary>
		/// Gets the ComboBoxBackground kind color key.
		/// </summary>
		public static object ComboBoxBackgroundColorKey => GetColor(SystemColors.ControlColorKey, "ComboBoxBackgroundColorKey", "VSCOLOR_COMBOBOX_BACKGROUND");

		/// <summary>
		/// Gets the ComboBoxMouseOverBackgroundBegin kind color key.
		/// </summary>
		public static object ComboBoxMouseOverBackgroundBeginColorKey => GetColor(SystemColors.ControlLightColorKey, "ComboBoxMouseOverBackgroundBeginColorKey", "VSCOLOR_COMBOBOX_MOUSEOVER_BACKGROUND_BEGIN");

		/// <summary>
		/// Gets the ComboBoxButtonMouseDownBackground kind color key.
		/// </summary>
		public static object ComboBoxButtonMouseDownBackgroundColorKey => GetColor(SystemColors.ControlDarkColorKey, "ComboBoxButtonMouseDownBackgroundColorKey", "VSCOLOR_COMBOBOX_MOUSEDOWN_BACKGROUND");

		/// <summary>
		/// Gets the ComboBoxBorder kind color key.
		/// </summary>
		public static object ComboBoxBorderColorKey => GetColor(SystemColors.ControlDarkColorKey, "ComboBoxBorderColorKey", "VSCOLOR_COMBOBOX_BORDER");

		/// <summary>
		/// Gets the ComboBoxText kind color key.
		/// </summary>
		public static object ComboBoxTextColorKey => GetColor(SystemColors.ControlTextColorKey, "ComboBoxTextColorKey", "VSCOLOR_COMBOBOX_GLYPH");

		/// <summary>
		/// Gets the ToolWindowText kind color key.
		/// </summary>
		public static object ToolWindowTextColorKey => GetColor(SystemColors.WindowTextColorKey, "ToolWindowTextColorKey", "VSCOLOR_TOOLWINDOW_TEXT");

		/// <summary>
		/// Gets the TabDialogBackground kind color key.
		/// </summary>
		public static object TabDialogBackground => GetColor(SystemColors.ControlColorKey, "Transparent", "VSCOLOR_COMMANDBAR_GRADIENT_MIDDLE");

		/// <summary>
		/// Gets the TabControl kind color key.
		/// </summary>
		public static object TabBackgroundNoTab => GetColor(SystemColors.ControlColorKey, "Transparent", "VSCOLOR_FILETAB_GRADIENTDARK");
		public static object SplitterBackground => GetColor(SystemColors.ControlColorKey, "CommandBarGradientMiddleColorKey", "VSCOLOR_FILETAB_GRADIENTDARK");
		public static object SplitterBackground2 => GetColor(SystemColors.ControlColorKey, "CommandBarBorderColorKey", "VSCOLOR_FILETAB_GRADIENTDARK");
		public static object SplitterDots => GetColor(SystemColors.ControlDarkColorKey, "CommandBarTextActiveColorKey", "VSCOLOR_WINDOWFRAME");

		/// <summary>
		/// Gets the CommandBarMenuSeparator kind color key.
		/// </summary>
		public static object MenuSeparator => GetColor(SystemColors.ActiveBorderColorKey, "CommandBarMenuSeparatorColorKey", "VSCOLOR_COMMANDBAR_MENU_BORDER");

		/// <summary>
		/// Gets the CommandBarMenuBorder kind color key.
		/// </summary>
		public static object MenuBorder => GetColor(SystemColors.ActiveBorderColorKey, "CommandBarMenuBorderColorKey", "VSCOLOR_COMMANDBAR_MENU_BORDER");

		/// <summary>
		/// Gets the CommandBarMenuBackgroundGradientBegin kind color key.
		/// </summary>
		public static object MenuBackground => GetColor(SystemColors.MenuColorKey, "CommandBarMenuBackgroundGradientBeginColorKey", "VSCOLOR_COMMANDBAR_MENU_BACKGROUND_GRADIENTBEGIN");

		/// <summary>
		/// Gets the CommandBarMenuBackgroundGradientEnd kind color key.
		/// </summary>
		public static object MenuBackgroundEnd => GetColor(SystemColors.MenuColorKey, "CommandBarMenuBackgroundGradientEndColorKey", "VSCOLOR_COMMANDBAR_MENU_BACKGROUND_GRADIENTEND");

		/// <summary>
		/// Gets the CommandBarMenuItemText kind color key.
		/// </summary>
		public static object MenuForeground => GetColor(SystemColors.MenuTextColorKey, "CommandBarTextActiveColorKey", "VSCOLOR_COMMANDBAR_TEXT_ACTIVE");

		/// <summary>
		/// Gets the CommandBarMenuItemMouseOverText kind color key.
		/// </summary>
		public static object MenuForegroundHighlighted => GetColor(SystemColors.ControlColorKey, "CommandBarMenuItemMouseOverTextColorKey", "VSCOLOR_COMMANDBAR_TEXT_HOVER");

		/// <summary>
		/// Gets the CommandBarMenuItemMouseOverColor kind color key.
		/// </summary>
		public static object MenuBackgroundHighlighted => GetColor(SystemColors.MenuHighlightColorKey, "CommandBarMenuItemMouseOverColorKey", "VSCOLOR_COMMANDBAR_MOUSEOVER_BACKGROUND_BEGIN");
		public static object MenuBackgroundHighlightedMid1 => GetColor(SystemColors.MenuHighlightColorKey, "CommandBarMenuItemMouseOverColorKey", "VSCOLOR_COMMANDBAR_MOUSEOVER_BACKGROUND_MIDDLE1");

		public static object MenuBackgroundHighlightedMid2 => GetColor(SystemColors.MenuHighlightColorKey, "CommandBarMenuItemMouseOverColorKey", "VSCOLOR_COMMANDBAR_MOUSEOVER_BACKGROUND_MIDDLE2");
		public static object MenuBackgroundHighlightedEnd => GetColor(SystemColors.MenuHighlightColorKey, "CommandBarMenuItemMouseOverColorKey", "VSCOLOR_COMMANDBAR_MOUSEOVER_BACKGROUND_MIDDLE2");

		/// <summary>
		/// Gets the CommandBarMenuIconBackground kind color key.
		/// </summary>
		public static object MenuIconBackground => GetColor(SystemColors.MenuColorKey, "CommandBarMenuIconBackgroundColorKey", "VSCOLOR_COMMANDBAR_MENU_ICONBACKGROUND");

		/// <summary>
		/// Gets the CommandBarMenuSubmenuGlyph kind color key.
		/// </summary>
		public static object MenuSubmenuGlyph => GetColor(SystemColors.MenuColorKey, "CommandBarMenuSubmenuGlyphColorKey", "VSCOLOR_COMMANDBAR_MENU_SUBMENU_GLYPH");

		/// <summary>
		/// Gets the CommandBarMenuMouseOverSubmenuGlyph kind color key.
		/// </summary>
		public static object MenuMouseOverSubmenuGlyph => GetColor(SystemColors.MenuColorKey, "CommandBarMenuMouseOverSubmenuGlyphColorKey", "VSCOLOR_COMMANDBAR_MENU_MOUSEOVER_SUBMENU_GLYPH");

		/// <summary>
		/// Gets the CommandBarMenuItemMouseOverBorder kind color key.
		/// </summary>
		public static object MenuBorderHighlighted => GetColor(SystemColors.ControlColorKey, "CommandBarMenuItemMouseOverColorKey", "VSCOLOR_COMMANDBAR_BORDER");

		public static object MenuItemBorderHighlighted => GetColor(SystemColors.ControlColorKey, "CommandBarMenuItemMouseOverColorKey", "VSCOLOR_COMMANDBAR_BORDER", "CommandBarMenuItemMouseOverBorderColorKey");

		/// <summary>
		/// Gets the ToolTipBackground kind color key.
		/// </summary>
		public static object ToolTipBackground => GetColor(SystemColors.InfoColorKey, "ToolTipColorKey", "VSCOLOR_INFOBACKGROUND");

		/// <summary>
		/// Gets the ToolTipText kind color key.
		/// </summary>
		public static object ToolTipText => GetColor(SystemColors.InfoTextColorKey, "ToolTipTextColorKey", "VSCOLOR_INFOTEXT");

		/// <summary>
		/// Gets the ToolTipBorder kind color key.
		/// </summary>
		public static object ToolTipBorder => GetColor(SystemColors.ActiveBorderColorKey, "ToolTipBorderColorKey", "VSCOLOR_ACTIVEBORDER");
	}
}
