using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace TelvoVan.VaCodeInspections.Options.Controls
{
    // The parts of a checker row that CheckerItemInputHandler finds by type: the individual-options toggle, the
    // options content and the level box.
    internal class CheckerToggleButton : ToggleButton { }

    internal class CheckerContentControl : ContentControl { }

    internal class CheckerLevelComboBox : ComboBox { }

    internal static class CheckerItemParts
    {
        public static bool IsParentOf(this DependencyObject parent, DependencyObject child) => VaWPFTheming.WindowHelp.IsParentOf(parent, child);
    }
}
