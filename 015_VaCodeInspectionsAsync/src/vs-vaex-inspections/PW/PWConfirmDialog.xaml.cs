/*
 * Asks the user a yes/no question, or shows an OK-only notice, in a window opened by PWDialogHost.
 * Each public entry point goes through the private Show helper. Show builds the control, lets an
 * optional setup callback adjust the checkbox, and opens it modally at a fixed 460-pixel width
 * with the height fitted to the content. The button and key handlers only set Confirmed and close
 * the hosting window. The entry points then read Confirmed and the checkbox state from that same
 * instance after PWDialogHost.ShowModal returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// Themed replacement for the MessageBox calls we used to ask a yes/no question.
    /// </summary>
    internal partial class PWConfirmDialog : UserControl
    {
        /// <summary>
        /// Only the OK button sets this. Cancel, Escape and closing the window all leave it false,
        /// so every exit other than OK counts as No.
        /// </summary>
        public bool Confirmed { get; private set; }

        public bool OptionChecked { get { return chkOption.IsChecked == true; } }

        /// <summary>
        /// A null message shows as empty text. When okOnly is set, Cancel is hidden and OK is the
        /// only button.
        /// </summary>
        private PWConfirmDialog(string message, bool offerOption, bool okOnly)
        {
            InitializeComponent();
            txtMessage.Text = message ?? "";
            chkOption.Visibility = offerOption ? Visibility.Visible : Visibility.Collapsed;
            btnCancel.Visibility = okOnly ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e) { Confirmed = true; Window.GetWindow(this)?.Close(); }
        private void BtnCancel_Click(object sender, RoutedEventArgs e) { Window.GetWindow(this)?.Close(); }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key handled stops Escape from routing further once the window is
            // closing.
            if (e.Key == Key.Escape) { Window.GetWindow(this)?.Close(); e.Handled = true; }
        }

        /// <summary>Returns true when "Yes". Optionally reports the "don't ask again" checkbox.</summary>
        public static bool ShowModal(string title, string message, bool offerDontAsk, out bool dontAskAgain)
        {
            PWConfirmDialog dlg = Show(title, message, offerDontAsk, false);
            // The checkbox counts only when the user confirmed and the checkbox was offered. For
            // example, checking the box and then pressing Cancel reports false.
            dontAskAgain = dlg.Confirmed && offerDontAsk && dlg.OptionChecked;
            return dlg.Confirmed;
        }

        /// <summary>Same, but with a custom checkbox caption and default state.</summary>
        public static bool ShowModal(string title, string message, string optionText, bool optionDefault,
                                     out bool optionChecked)
        {
            PWConfirmDialog dlg = Show(title, message, true, false, d =>
            {
                d.chkOption.Content = optionText;
                d.chkOption.IsChecked = optionDefault;
                // Clears any tooltip set on the checkbox, since the caller supplies this caption.
                d.chkOption.ToolTip = null;
            });
            // As above, a box that was checked on a declined dialog reports false.
            optionChecked = dlg.Confirmed && dlg.OptionChecked;
            return dlg.Confirmed;
        }

        /// <summary>Yes / No with no checkbox.</summary>
        public static bool ShowModal(string title, string message)
        {
            return Show(title, message, false, false).Confirmed;
        }

        /// <summary>Single OK button, for notices and errors.</summary>
        public static void ShowInfo(string title, string message)
        {
            // The result is ignored because Cancel is hidden, so OK and any other close both just
            // dismiss the notice.
            Show(title, message, false, true);
        }

        private static PWConfirmDialog Show(string title, string message, bool offerOption, bool okOnly,
                                            Action<PWConfirmDialog> setup = null)
        {
            PWConfirmDialog dlg = new PWConfirmDialog(message, offerOption, okOnly);
            // setup runs before the window is shown, so the checkbox changes are already in place
            // when it opens.
            setup?.Invoke(dlg);
            PWDialogHost.ShowModal(dlg, title, w =>
            {
                w.Width = 460;
                w.SizeToContent = SizeToContent.Height;
                w.MinHeight = 170;
                w.ResizeMode = ResizeMode.NoResize;
            });
            return dlg;
        }
    }
}
