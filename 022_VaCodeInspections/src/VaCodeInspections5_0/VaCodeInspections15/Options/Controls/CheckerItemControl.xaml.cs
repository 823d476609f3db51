/*
 * Code-behind for one checker item in the options UI. A click on its options toggle becomes a
 * bubbling routed event with the toggle as its source, so a parent container can handle clicks
 * from many items in one place. At run time the constructor binds its text blocks and combo box to
 * page style resources.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelvoVan.VaCodeInspections.Options.Controls
{
    /// <summary>
    /// Interaction logic for CheckerItemControl.xaml
    /// </summary>
    internal partial class CheckerItemControl : ContentControl
    {
        public static readonly RoutedEvent IndividualToggleClickedEvent =
            EventManager.RegisterRoutedEvent(
                "IndividualToggleClicked",
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(CheckerItemControl));

        public event RoutedEventHandler IndividualToggleClicked
        {
            add { AddHandler(IndividualToggleClickedEvent, value); }
            remove { RemoveHandler(IndividualToggleClickedEvent, value); }
        }

        protected void RaiseIndividualToggleClicked()
        {
            // The toggle, not this control, becomes the event's Source, so handlers can tell which
            // element started it.
            RaiseEvent(new RoutedEventArgs(IndividualToggleClickedEvent, IndividualOptionsToggle));
        }

        public CheckerItemControl()
        {
            InitializeComponent();

            // SetResourceReference is a dynamic lookup by key, so the styles follow later changes
            // to the page's resources.
            if (VAOpsWinNet.PageContext.IsLoaded) // Not for UI designer
            {
                tbDescription.SetResourceReference(StyleProperty, "PageTextBlock");
                tbRawName.SetResourceReference(StyleProperty, "PageTextBlock");
                IndividualOptionsLevel.SetResourceReference(StyleProperty, "PageComboBox");
            }
        }

        private void IndividualOptionsToggle_Click(object sender, RoutedEventArgs e)
        {
            RaiseIndividualToggleClicked();
        }
    }
}
