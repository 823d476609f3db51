using System.Windows.Controls;
using System.Windows.Media;

namespace TelvoVan.VaCodeInspections.QuickActions {
    /// <summary>
    /// An action the developer can use to address a Dirty thing in a line of code that
    /// they are working on.
    /// </summary>
    internal interface IQuickAction {
        ImageSource Icon { get; }

        /// <summary>
        /// Label for this action.
        /// </summary>
        string MenuText { get; }

        /// <summary>
        /// The actual thing we want done.
        /// </summary>
        void Invoke();

        /// <summary>
        /// Called right before displaying the QuickAction in the QuickActionTray.
        /// </summary>
        void UpdateMenuItem(MenuItem mi);

        bool CanFix { get; }
    }
}
