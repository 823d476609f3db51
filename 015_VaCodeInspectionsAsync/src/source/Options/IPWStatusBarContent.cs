/*
 * Gives up a WPF element to be shown as status-bar content.
 */
using System.Windows;

namespace TelvoVan.VaCodeInspections.PW
{
    internal interface IPWStatusBarContent
    {
        FrameworkElement DetachStatusBarContent();
    }
}
