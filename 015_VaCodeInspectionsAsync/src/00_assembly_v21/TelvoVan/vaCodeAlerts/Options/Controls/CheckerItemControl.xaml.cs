/*
 * Re-raises a click on the toggle inside each checker item as a bubbling routed event, so an
 * ancestor can handle clicks from every item in one place without holding references to the items.
 * When the page theming context is loaded, the constructor also points the two text blocks and the
 * level combo box at named page styles.
 */
namespace TelvoVan.VaCodeInspections.Options.Controls {
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Controls;
    using Window = System.Windows.Window;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio;
    using VAOpsWinNet;

    /// <summary>
    /// Interaction logic for CheckerItemControl.xaml
    /// </summary>

    internal partial class CheckerItemControl : ContentControl {
        /// <summary>
        /// <see cref="RoutedEvent"/> for the individual options toggle click event.
        /// </summary>
        public static readonly RoutedEvent IndividualToggleClickedEvent =
            EventManager.RegisterRoutedEvent("IndividualToggleClicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CheckerItemControl));

        public event RoutedEventHandler IndividualToggleClicked {
            add { this.AddHandler(IndividualToggleClickedEvent, value); }
            remove { this.RemoveHandler(IndividualToggleClickedEvent, value); }
        }

        protected void RaiseIndividualToggleClicked() {
            // The event's source is the toggle rather than this item, so handlers get the toggle
            // in e.Source while the event bubbles up from the item.
            this.RaiseEvent(new RoutedEventArgs(IndividualToggleClickedEvent, this.IndividualOptionsToggle));
        }

        public CheckerItemControl() {
            this.InitializeComponent();
            // SetResourceReference keeps the lookup dynamic, so a later change to those resources
            // restyles these controls; with no loaded context they keep the style they already
            // had.
            if (VAOpsWinNet.PageContext.IsLoaded) {
                tbDescription.SetResourceReference(TextBlock.StyleProperty, "PageTextBlock");
                tbRawName.SetResourceReference(TextBlock.StyleProperty, "PageTextBlock");
                IndividualOptionsLevel.SetResourceReference(System.Windows.Controls.Control.StyleProperty, "PageComboBox");
            }
        }

        private void IndividualOptionsToggle_Click(object sender, RoutedEventArgs e) {
            this.RaiseIndividualToggleClicked();
        }
    }
}
