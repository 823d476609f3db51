/*
 * Pairs a toggle button with a popup: checking the button opens the popup and focuses its content,
 * unchecking closes it, and closing the popup any other way unchecks the button. Tooltips on the
 * control are off while the popup is open and back on once it closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VAOpsWinNet
{
    /// <summary>
    /// Interaction logic for dropdown.xaml
    /// </summary>
    public partial class Dropdown : UserControl
    {
        /// <summary>
        /// Its change callback pushes each new value into PopupContentCtrl.
        /// </summary>
        public static readonly DependencyProperty PopupContentProperty =
     DependencyProperty.Register(nameof(PopupContent), typeof(object), typeof(Dropdown),
         new PropertyMetadata(null, OnPopupContentChanged));

        public object PopupContent
        {
            get => GetValue(PopupContentProperty);
            set => SetValue(PopupContentProperty, value);
        }

        public static readonly DependencyProperty ButtonContentProperty =
     DependencyProperty.Register(nameof(ButtonContent), typeof(object), typeof(Dropdown),
         new PropertyMetadata((PropertyChangedCallback)null));

        public object ButtonContent
        {
            get => GetValue(ButtonContentProperty);
            set => SetValue(ButtonContentProperty, value);
        }

        public Dropdown()
        {
            this.InitializeComponent();
            // Gives the popup content its own logical focus, separate from the surrounding
            // window's.
            FocusManager.SetIsFocusScope(PopupContentCtrl, true);
            Popup.Closed += ColorPopup_Closed;
            Popup.Opened += ColorPopup_Opened;
        }

        // Disable tooltip activation when popup is first opened
        private void ColorPopup_Opened(object sender, EventArgs e)
        {
            ToolTipService.SetIsEnabled(this, false);
        }

        private void ColorPopup_Closed(object sender, EventArgs e)
        {
            // If the click that closed the popup was on the button, the button's own toggle
            // unchecks it; unchecking here as well would let that click check it again and reopen
            // the popup.
            ToolTipService.SetIsEnabled(this, true);

            // Only uncheck the color popup button if the popup was NOT closed by clicking the button.
            if (!DropdownButton.IsMouseOver)
            {
                DropdownButton.IsChecked = false;
            }
        }

        private static void OnPopupContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Dropdown)d).PopupContentCtrl.Content = e.NewValue;
        }

        private void DropdownButton_Checked(object sender, RoutedEventArgs e)
        {
            Popup.IsOpen = true;
            // Called after IsOpen so the content, now inside the open popup, can take keyboard
            // focus.
            PopupContentCtrl.Focus();
        }

        private void DropdownButton_Unchecked(object sender, RoutedEventArgs e)
        {
            Popup.IsOpen = false;
        }
    }
}
