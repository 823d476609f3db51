/*
 * Shows themed message boxes in place of the standard one, and provides a static MessageCenter for
 * questions, warnings, information, errors and exception reports. Both ThemedMessageBox
 * constructors call InitDialog first, then set up the template's left, middle and right buttons,
 * plus any extra ones, to call ClickHandler. ClickHandler stores the chosen MessageBoxResult and
 * closes the window. The static Show overloads build the dialog, may attach an owner, and run
 * ShowDialog inside a MessageCenter modal session before returning Result. Sessions form a stack
 * shared by the process, so MessageCenter.Title and Parent follow the innermost open dialog, and
 * while any session exists a dispatcher handler reports unhandled exceptions and closes that
 * dialog. MessageCenter's Show* methods share the IsMessageBoxOpen flag, so a call made while
 * another of their boxes is showing returns None without displaying anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VaWPFTheming
{
    /////////////////////////////////////////////
    // Themed message box to replace MessageBox.

    public partial class ThemedMessageBox : GlowingWindow
    {
        /// <summary>
        /// Result reads this value. Each constructor seeds it with the answer reported if the
        /// window closes without a button click, and ClickHandler overwrites it when a button is
        /// clicked.
        /// </summary>
        private MessageBoxResult _rslt;

        // Default constructor
        public ThemedMessageBox()
            : this("Message Box",
                   "Default message",
                   MessageBoxButton.YesNoCancel,
                   MessageBoxImage.Asterisk)
        {
        }

        // N-button style constructor
        public ThemedMessageBox(string caption,
                                string message,
                                MessageBoxImage icon,
                                MessageBoxResult resultX, int defaultIndex, int cancelIndex,
                                params Tuple<string, MessageBoxResult>[] btns)
        {
            // InitDialog must run first because it calls InitializeComponent, which creates
            // ButtonLeft, ButtonMiddle, ButtonRight and PART_Buttons used below.
            InitDialog(caption, message, icon);
            // resultX is what Result reports when the dialog closes without a click. Passing None
            // instead hides the close control once the window has loaded, leaving the listed
            // buttons as the way out.
            if (resultX != MessageBoxResult.None)
            {
                _rslt = resultX;
            }
            else
            {
                this.Loaded += HideSysMenu;
            }
            // Entries 0, 1 and 2 reuse the template buttons in that order. From index 3 on, each
            // non-null entry gets a new button appended to PART_Buttons. For example, five tuples
            // fill left, middle and right and add two more buttons.
            for (var i = 0; i < btns.Length; ++i)
            {
                Button b = null;
                if (i == 0) b = ButtonLeft;
                else if (i == 1) b = ButtonMiddle;
                else if (i == 2) b = ButtonRight;
                else if (btns[i] != null)
                {
                    b = new Button();
                    // Copying ButtonRight's style gives the added buttons the same look as the
                    // template ones.
                    b.Style = ButtonRight.Style;
                    PART_Buttons.Children.Add(b);
                }
                if (b != null)
                {
                    var btn = btns[i];
                    if (btn != null)
                    {
                        // The tuple's result is kept in Tag, so ClickHandler returns it directly
                        // instead of parsing the caption.
                        b.Tag = btn.Item2;
                        b.Click += ClickHandler;
                        if (!String.IsNullOrEmpty(btn.Item1))
                        {
                            b.Content = btn.Item1;
                        }
                        else
                        {
                            // With no caption, the enum name becomes the text with an access-key
                            // underscore, e.g. MessageBoxResult.No gives "_No".
                            b.Content = "_" + Enum.GetName(typeof(MessageBoxResult), btn.Item2);
                        }
                        // defaultIndex and cancelIndex are compared with the tuple position. A
                        // value that matches no position, such as -1, leaves no default or cancel
                        // button.
                        if (defaultIndex == i)
                        {
                            b.IsDefault = true;
                            b.Focus();
                        }
                        if (cancelIndex == i)
                        {
                            b.IsCancel = true;
                        }
                    }
                    else
                    {
                        // A null entry in one of the first three slots hides that template button.
                        // Null entries beyond them are skipped, because b stays null.
                        b.Visibility = Visibility.Collapsed;
                    }
                }
            }
            // Template slots with no tuple at all are hidden too: one tuple collapses middle and
            // right, two tuples collapse only right.
            if (btns.Length < 2)
            {
                ButtonMiddle.Visibility = Visibility.Collapsed;
            }
            if (btns.Length < 3)
            {
                ButtonRight.Visibility = Visibility.Collapsed;
            }
        }


        // MessageBoxButton style constructor
        public ThemedMessageBox(string caption,
                                string message,
                                MessageBoxButton buttons,
                                MessageBoxImage icon)
        {
            InitDialog(caption, message, icon);

            // Each case picks which template buttons show, which one Enter (IsDefault) and Esc
            // (IsCancel) trigger, and what Result reports if the window closes without a click.
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    {
                        // With a lone OK button, Enter, Esc and closing all end in OK: the button
                        // is both default and cancel, and _rslt already starts as OK.
                        _rslt = MessageBoxResult.OK;
                        ButtonLeft.Click += ClickHandler;
                        ButtonLeft.Content = "_OK";
                        ButtonLeft.IsDefault = true;
                        ButtonLeft.IsCancel = true;
                        ButtonLeft.Focus();
                        ButtonMiddle.Visibility = Visibility.Collapsed;
                        ButtonRight.Visibility = Visibility.Collapsed;
                    }
                    break;

                case MessageBoxButton.OKCancel:
                    {
                        _rslt = MessageBoxResult.Cancel;
                        // The left slot is collapsed, and OK and Cancel use the middle and right
                        // buttons. Closing without a click leaves Cancel as the result.
                        ButtonLeft.Visibility = Visibility.Collapsed;
                        ButtonMiddle.Content = "_OK";
                        ButtonMiddle.Click += ClickHandler;
                        ButtonMiddle.IsDefault = true;
                        ButtonMiddle.Focus();
                        ButtonRight.Content = "_Cancel";
                        ButtonRight.Click += ClickHandler;
                        ButtonRight.IsCancel = true;
                    }
                    break;

                case MessageBoxButton.YesNo:
                    {
                        _rslt = MessageBoxResult.None; // So that titlebar X button produces no result
                        // HideSysMenu also removes the close control, and no button is marked
                        // IsCancel, so the two visible buttons are the only way to answer.
                        Loaded += HideSysMenu;
                        ButtonLeft.Click += ClickHandler;
                        ButtonLeft.IsDefault = true;
                        ButtonLeft.Focus();
                        ButtonMiddle.Click += ClickHandler;
                        ButtonRight.Visibility = Visibility.Collapsed;
                    }
                    break;

                case MessageBoxButton.YesNoCancel:
                    {
                        // Cancel is both the Esc button's result and the fallback when the window
                        // is closed some other way.
                        _rslt = MessageBoxResult.Cancel;
                        ButtonLeft.Click += ClickHandler;
                        ButtonLeft.IsDefault = true;
                        ButtonLeft.Focus();
                        ButtonMiddle.Click += ClickHandler;
                        ButtonRight.Click += ClickHandler;
                        ButtonRight.IsCancel = true;
                    }
                    break;

                // Any other MessageBoxButton value leaves the template buttons without click
                // handlers.
                default:
                    break;
            }
        }


        /// <summary>
        /// Runs once on Loaded and then unsubscribes itself. Themed windows hide their own close
        /// button; otherwise WindowHelp.ToggleSysMenu is called on this window with false.
        /// </summary>
        private void HideSysMenu(object sender, RoutedEventArgs e)
        {
            if (IsThemed)
            {
                ThemedCloseButtonVisible = false;
            }
            else
            {
                WindowHelp.ToggleSysMenu(this, false); // Legacy windows only
            }
            this.Loaded -= HideSysMenu;
        }



        /// <summary>
        /// Read after ShowDialog returns. It holds the constructor's fallback unless a button click
        /// replaced it.
        /// </summary>
        public MessageBoxResult Result => _rslt;


        /////////////////////////////
        // Code

        protected override void OnClosed(EventArgs e)
        {
            // Detaches the SizeChanged handler that InitDialog added and clears the part
            // references, so these fields are null once the window has closed.
            if (PART_Message != null)
            {
                PART_Message.SizeChanged -= PART_Message_SizeChanged;
                PART_Message = null;
            }
            if (PART_Image != null)
            {
                PART_Image = null;
            }
            if (PART_Buttons != null)
            {
                PART_Buttons = null;
            }
            base.OnClosed(e);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Any change of Owner, including the one made by SetOwnerSafe and the reset to null in
            // Show, recomputes the size limits from the owner's screen.
            if (e.Property.Name == nameof(Owner))
            {
                SetMaxSize(Owner);
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            // Once the window has grown to its width limit, the message switches to wrapping, so
            // longer text continues on new lines instead of widening the window.
            if (this.ActualWidth == this.MaxWidth)
            {
                PART_Message.TextWrapping = TextWrapping.Wrap;
            }
        }

        private void SetMaxSize(Window owner)
        {
            // The limit comes from the working area of the owner's monitor, or of the primary
            // monitor when there is no owner; the working area is the screen without the taskbar.
            System.Drawing.Rectangle boundsToFit = (owner == null) ?
                System.Windows.Forms.Screen.PrimaryScreen.WorkingArea :
                System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(owner).Handle).WorkingArea;
            // Max width drawn from experiment till looks good
            boundsToFit.Width /= 8;
            // Integer math: a working area 1920 pixels wide gives 1920 / 8 = 240, times 5 = 1200
            // pixels of maximum width.
            boundsToFit.Width *= 5;
            // Height is flexible so let window adapt to message 
            boundsToFit.Height /= 8;
            // A working area 1040 pixels high gives 130 * 7 = 910. Dividing first drops any
            // remainder, so 1000 / 8 * 7 = 875.
            boundsToFit.Height *= 7;
            // The pixel values pass through Extensions.TransformToUnits, whose outputs become
            // MaxWidth and MaxHeight.
            Extensions.TransformToUnits(this, boundsToFit.Width, boundsToFit.Height, out var width, out var height);
            MaxWidth = width;
            MaxHeight = height;
        }

        private void InitDialog(string caption, string message, MessageBoxImage icon)
        {
            // InitializeComponent must come before every access to a PART_ field or template
            // button in this class.
            InitializeComponent();

            PART_Message.SizeChanged += PART_Message_SizeChanged;

            Title = caption;

            SetMaxSize(Owner);
            // These limits use the primary monitor at 7/8 of width and height, e.g. 1920 / 8 * 7 =
            // 1680. They stay in force until an Owner assignment replaces them through
            // OnPropertyChanged with the narrower 5/8 width.
            System.Drawing.Rectangle boundsToFit = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            // Max width drawn from experiment till looks good
            boundsToFit.Width /= 8;
            boundsToFit.Width *= 7;
            // Height is flexible so let window adapt to message 
            boundsToFit.Height /= 8;
            boundsToFit.Height *= 7;
            Extensions.TransformToUnits(this, boundsToFit.Width, boundsToFit.Height, out var width, out var height);
            MaxWidth = width;
            MaxHeight = height;

            System.Drawing.Icon sysIcon = null;
            // Only Hand, Question, Exclamation and Asterisk get a system icon; None leaves sysIcon
            // null. Error, Stop, Warning and Information share enum values with these four, so
            // they map too.
            switch (icon)
            {
                case MessageBoxImage.Hand:
                    sysIcon = System.Drawing.SystemIcons.Hand;
                    break;
                case MessageBoxImage.Question:
                    sysIcon = System.Drawing.SystemIcons.Question;
                    break;
                case MessageBoxImage.Exclamation:
                    sysIcon = System.Drawing.SystemIcons.Exclamation;
                    break;
                case MessageBoxImage.Asterisk:
                    sysIcon = System.Drawing.SystemIcons.Asterisk;
                    break;
                default:
                    break;
            }

            var messageBox = PART_Message;
            var image = PART_Image;
            if (sysIcon != null && image != null)
            {
                var handle = sysIcon.Handle;
                // The Win32 icon is converted to a WPF BitmapSource at its native size and shown
                // in PART_Image.
                image.Source = Imaging.CreateBitmapSourceFromHIcon(
                                handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }

            if (messageBox != null)
            {
                // Without an icon, the image is collapsed and the message starts at column 0 and
                // spans two columns, taking over the icon's space.
                if (sysIcon == null)
                {
                    if (image != null)
                    {
                        image.Visibility = Visibility.Collapsed;
                    }
                    messageBox.SetValue(Grid.ColumnProperty, 0);
                    messageBox.SetValue(Grid.ColumnSpanProperty, 2);
                }
                messageBox.Text = message;
            }
        }

        private void PART_Message_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Runs each time the message block resizes and sets vertical alignment by comparing
            // the text height with the icon height.
            var messageText = PART_Message.Text;
            var canvas = PART_Image;
            if (canvas.Source != null)
            {
                // Measures the message using PART_Message's text, culture, flow direction and font
                // settings.
                var formattedText = WindowHelp.CreateFormattedText(
                    messageText,
                    CultureInfo.CurrentUICulture, PART_Message.FlowDirection,
                    new Typeface(PART_Message.FontFamily, PART_Message.FontStyle, PART_Message.FontWeight, PART_Message.FontStretch),
                    PART_Message.FontSize, Brushes.Black,
                    PART_Message);

                var imgHeight = canvas.Source.Height;
                // Text taller than the icon top-aligns both, so the icon sits beside the first
                // lines; shorter text centres both. For example, a 32-unit icon next to text
                // measuring 48 units picks Top.
                if (formattedText.Height > imgHeight)
                {
                    canvas.VerticalAlignment = VerticalAlignment.Top;
                    PART_Message.VerticalAlignment = VerticalAlignment.Top;
                }
                else
                {
                    canvas.VerticalAlignment = VerticalAlignment.Center;
                    PART_Message.VerticalAlignment = VerticalAlignment.Center;
                }
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Handled)
            {
                return;
            }

            // When Alt is held, WPF reports Key.System and puts the real key in SystemKey, so both
            // forms are checked.
            var key = (e.Key == Key.System ? e.SystemKey : e.Key);
            // Ctrl+C copies a text summary: a [Window Title] header and the title, a [Main
            // Instruction] header and the message, then the button captions in brackets on one
            // line, e.g. [Yes] [No] [Cancel].
            if (key == Key.C && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                var copyFormatted = false;
                var sb = new StringBuilder();
                if (copyFormatted)
                {
                    sb.AppendLine("---------------------------");
                    sb.AppendLine(Title);
                    sb.AppendLine("---------------------------");
                    sb.AppendLine(PART_Message.Text);
                    sb.AppendLine("---------------------------");
                }
                else
                {
                    sb.AppendLine("[Window Title]");
                    sb.AppendLine(Title);
                    sb.AppendLine();
                    sb.AppendLine("[Main Instruction]");
                    sb.AppendLine(PART_Message.Text);
                    sb.AppendLine();
                }

                var first = true;
                // Buttons are read in their PART_Buttons order. first decides whether a separating
                // space goes before the caption.
                foreach (var button in PART_Buttons.Children)
                {
                    var btn = button as Button;
                    if (btn != null)
                    {
                        if (btn.Content != null)
                        {
                            var s = Convert.ToString(btn.Content);
                            if (!String.IsNullOrEmpty(s))
                            {
                                // Access-key underscores are stripped from captions, so "_OK" is
                                // copied as OK.
                                s = s.Replace("__", "\u0005");
                                s = s.Replace("_", "");
                                s = s.Replace("\u0005", "");
                                if (copyFormatted)
                                {
                                    sb.Append(String.Format(first ? "{0}" : " {0}", s));
                                }
                                else
                                {
                                    sb.Append(String.Format(first ? "[{0}]" : " [{0}]", s));
                                }
                                first = false;
                            }
                        }
                    }
                }
                if (copyFormatted)
                {
                    sb.AppendLine();
                    sb.Append("---------------------------");
                }
                // The text goes to the clipboard as Unicode through the Windows Forms clipboard
                // API.
                System.Windows.Forms.Clipboard.SetText(
                    sb.ToString(), System.Windows.Forms.TextDataFormat.UnicodeText);
            }
        }

        private void ClickHandler(object sender, RoutedEventArgs e)
        {
            // Buttons with a tag (from the tuple constructor) return their Tag. Other buttons have
            // their caption matched against MessageBoxResult names after underscores are removed,
            // e.g. "_Yes" becomes Yes. A caption that matches no name leaves _rslt unchanged.
            var b = sender as Button;
            if (b != null)
            {
                if (b.Tag is MessageBoxResult tag)
                {
                    _rslt = tag;
                }
                else
                {
                    var content = b.Content.ToString();
                    content = content.Replace("_", "");
                    foreach (var val in Enum.GetValues(typeof(MessageBoxResult)))
                    {
                        if (val.ToString().Equals(content))
                        {
                            _rslt = (MessageBoxResult)val;
                            break;
                        }
                    }
                }
            }
            // Every click closes the dialog, whatever result it set.
            b.Click -= ClickHandler;
            Close();
        }

        private void SetOwnerSafe(Window owner)
        {
            // Only set owner if not busy and either modeless or modal...

            if (owner != null)
            {
                // An owner is accepted only if it is an IVaWPFWindow that is not closed, or if
                // PresentationSource.FromVisual finds it connected to a presentation source. Any
                // exception during the check is swallowed and leads to no owner.
                try
                {
                    if ((owner is IVaWPFWindow vwpfWindow && !vwpfWindow.IsClosed) || PresentationSource.FromVisual(owner) != null)
                    {
                        // Assigning Owner triggers OnPropertyChanged, which recomputes the size
                        // limits from the owner's screen.
                        Owner = owner;
                        return;
                    }
                }
                catch
                {
                }
            }
            Owner = null;
        }

        public static MessageBoxResult Show(Window owner,
                                            string message,
                                            string caption,
                                            MessageBoxButton buttons,
                                            MessageBoxImage icon)
        {
            // Builds the dialog, attaches the owner if usable, and runs it modally inside a
            // MessageCenter session so it becomes Current for Title, Parent and the exception
            // handler. It then clears Owner and returns Result.
            var dlg = new ThemedMessageBox(caption, message, buttons, icon);
            dlg.SetOwnerSafe(owner);

            // The using block disposes the session when ShowDialog returns, even if it throws,
            // which pops this dialog off the session stack.
            using (MessageCenter.BeginModalDialogSession(dlg, caption))
            {
                dlg.ShowDialog();
            }

            dlg.Owner = null;
            // Result stays readable after the window has closed because it only reads the _rslt
            // field.
            return dlg.Result;
        }

        public static MessageBoxResult Show(string message,
                                    string caption,
                                    MessageBoxButton buttons,
                                    MessageBoxImage icon)
        {
            // With no owner, SetMaxSize is not run again here, so the 7/8 primary-monitor limits
            // from InitDialog stay in force.
            var dlg = new ThemedMessageBox(caption, message, buttons, icon);

            using (MessageCenter.BeginModalDialogSession(dlg, caption))
            {
                dlg.ShowDialog();
            }

            return dlg.Result;
        }

        public static MessageBoxResult Show(Window owner,
                                            string message,
                                            string caption,
                                            MessageBoxImage icon,
                                            MessageBoxResult resultX, int defaultIndex, int cancelIndex,
                                            params Tuple<string, MessageBoxResult>[] buttons)
        {
            // Same flow as the MessageBoxButton overload, except that the buttons come from the
            // tuples and resultX, defaultIndex and cancelIndex go unchanged to the N-button
            // constructor.
            var dlg = new ThemedMessageBox(caption, message, icon, resultX, defaultIndex, cancelIndex, buttons);
            dlg.SetOwnerSafe(owner);

            using (MessageCenter.BeginModalDialogSession(dlg, caption))
            {
                dlg.ShowDialog();
            }

            dlg.Owner = null;
            return dlg.Result;
        }

        public static MessageBoxResult Show(string message,
                                    string caption,
                                    MessageBoxImage icon,
                                    MessageBoxResult resultX, int defaultIndex, int cancelIndex,
                                    params Tuple<string, MessageBoxResult>[] buttons)
        {
            // Ownerless version of the tuple overload; the session still makes this dialog Current
            // while it is shown.
            var dlg = new ThemedMessageBox(caption, message, icon, resultX, defaultIndex, cancelIndex, buttons);

            using (MessageCenter.BeginModalDialogSession(dlg, caption))
            {
                dlg.ShowDialog();
            }

            return dlg.Result;
        }
    }

    /////////////////////////
    // MessageCenter

    public class MessageCenter
    {
        /// <summary>
        /// Records one running modal dialog and its title. The static list acts as a stack whose
        /// last entry is the innermost dialog.
        /// </summary>
        private class ModalDialogSession : IDisposable
        {
            Window wnd;
            string exc_title;

            /// <summary>
            /// Shared by every session in the process; every access is wrapped in lock(sessions).
            /// </summary>
            static List<ModalDialogSession> sessions = new List<ModalDialogSession>();

            internal ModalDialogSession(Window window, string title)
            {
                wnd = window;
                exc_title = title;
                lock (sessions)
                {
                    sessions.Add(this);
                    // Only the first session subscribes to UnhandledException, on its dialog's
                    // Dispatcher. Sessions opened while it is open add no further subscription.
                    if (sessions.Count == 1)
                    {
                        wnd.Dispatcher.UnhandledException += Dispatcher_UnhandledException;
                    }
                }
            }

            internal string Title => exc_title;

            internal Window Dialog => wnd;

            /// <summary>
            /// Returns the most recently added session that is still open, or null when none is.
            /// </summary>
            internal static ModalDialogSession Current
            {
                get
                {
                    lock (sessions)
                    {
                        if (sessions.Count > 0)
                        {
                            return sessions[sessions.Count - 1];
                        }
                        return null;
                    }
                }
            }

            private static void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
            {
                // An exception already marked handled elsewhere is left alone.
                if (e.Handled)
                {
                    return;
                }
                try
                {
                    var mds = Current;
                    if (mds != null && mds.wnd != null)
                    {
                        var showSt = true;
                        // That particular clipboard failure message is not reported while
                        // ThemeContext.IsASTActive is true. The dialog is still closed and the
                        // exception still marked handled.
                        if (e.Exception.Message == "Requested Clipboard operation did not succeed." && ThemeContext.IsASTActive)
                        {
                            showSt = false;
                        }
                        if (showSt)
                        {
                            // Reported against the innermost dialog, with the session title or,
                            // when that is null, the window's title. If a MessageCenter box is
                            // already open, ShowException returns without showing anything.
                            MessageCenter.ShowException(mds.wnd, e.Exception, mds.exc_title ?? mds.wnd.Title);
                        }
                        try
                        {
                            // Closing the dialog ends its ShowDialog call, so the using block that
                            // opened the session can dispose it.
                            mds.wnd.Close();
                        }
                        catch
                        {   // Avoid propagating exception
                        }
                    }
                }
                finally
                {
                    // Every exception that reaches this handler is marked handled, even when no
                    // session exists or reporting throws, so the dispatcher does not treat it as
                    // unhandled.
                    e.Handled = true;
                }
            }

            public void Dispose()
            {
                lock (sessions)
                {
                    sessions.Remove(this);
                    // The last session to close removes the handler from its dialog's Dispatcher.
                    // A later first session subscribes again.
                    if (sessions.Count == 0)
                    {
                        wnd.Dispatcher.UnhandledException -= Dispatcher_UnhandledException;
                    }
                }
            }
        }

        /// <summary>
        /// Callers wrap ShowDialog in a using block with the returned session, so it is removed
        /// when the dialog returns.
        /// </summary>
        public static IDisposable BeginModalDialogSession(Window w, string title) =>
            new ModalDialogSession(w, title);

        /// <summary>
        /// Title of the innermost modal session, or a fixed default string when none is open. The
        /// parameterless Show* overloads use it as their caption.
        /// </summary>
        public static string Title
        {
            get
            {
                var mds = ModalDialogSession.Current;
                if (mds != null)
                {
                    return mds.Title;
                }
                return "Visual Assist";
            }
        }

        /// <summary>
        /// Innermost modal dialog, so a message raised inside it is owned by it; falls back to the
        /// application's main window.
        /// </summary>
        public static Window Parent
        {
            get
            {
                var mds = ModalDialogSession.Current;
                if (mds != null)
                {
                    return mds.Dialog;
                }
                return Application.Current.MainWindow;
            }
        }

        /// <summary>
        /// Set for the length of each Show* call below and cleared in finally. A nested call
        /// therefore returns None, or shows nothing for ShowException, instead of opening a second
        /// box.
        /// </summary>
        public static bool IsMessageBoxOpen { get; private set; }


        public static MessageBoxResult ShowQuestion(string message, MessageBoxButton buttons = MessageBoxButton.OKCancel)
        {
            // Owner and caption come from the innermost session, so a question raised inside a
            // dialog is shown over it.
            return ShowQuestion(Parent, message, Title, buttons);
        }

        public static MessageBoxResult ShowQuestion(Window parent, string message, string title, MessageBoxButton buttons = MessageBoxButton.OKCancel)
        {
            // Returns None at once when another MessageCenter box is already showing.
            if (IsMessageBoxOpen)
            {
                return MessageBoxResult.None;
            }
            try
            {
                IsMessageBoxOpen = true;
                // A null parent uses the ownerless Show overload, which keeps the primary-monitor
                // size limits.
                if (parent != null)
                {
                    return ThemedMessageBox.Show(parent, message, title, buttons, MessageBoxImage.Question);
                }
                else
                {
                    return ThemedMessageBox.Show(message, title, buttons, MessageBoxImage.Question);
                }
            }
            finally
            {
                IsMessageBoxOpen = false;
            }
        }

        public static MessageBoxResult ShowWarning(string message, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            // Warnings use the Exclamation icon and default to a single OK button.
            return ShowWarning(Parent, message, Title, buttons);
        }

        public static MessageBoxResult ShowWarning(Window parent, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            if (IsMessageBoxOpen)
            {
                return MessageBoxResult.None;
            }
            try
            {
                IsMessageBoxOpen = true;
                if (parent != null)
                {
                    return ThemedMessageBox.Show(parent, message, title, buttons, MessageBoxImage.Exclamation);
                }
                else
                {
                    return ThemedMessageBox.Show(message, title, buttons, MessageBoxImage.Exclamation);
                }
            }
            finally
            {
                IsMessageBoxOpen = false;
            }
        }

        public static MessageBoxResult ShowInfo(string message, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            // Information boxes use the Asterisk icon, which MessageBoxImage.Information shares.
            return ShowInfo(Parent, message, Title, buttons);
        }

        public static MessageBoxResult ShowInfo(Window parent, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            if (IsMessageBoxOpen)
            {
                return MessageBoxResult.None;
            }
            try
            {
                IsMessageBoxOpen = true;
                if (parent != null)
                {
                    return ThemedMessageBox.Show(parent, message, title, buttons, MessageBoxImage.Asterisk);
                }
                else
                {
                    return ThemedMessageBox.Show(message, title, buttons, MessageBoxImage.Asterisk);
                }
            }
            finally
            {
                IsMessageBoxOpen = false;
            }
        }

        public static MessageBoxResult ShowError(string message, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            return ShowError(Parent, message, Title, buttons);
        }

        public static MessageBoxResult ShowError(Window parent, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            if (IsMessageBoxOpen)
            {
                return MessageBoxResult.None;
            }
            try
            {
                IsMessageBoxOpen = true;
                // " Error" is appended unless the title already contains it, so a title T becomes
                // "T Error" and is never doubled. title must not be null, since IndexOf is called
                // on it.
                int index = title.IndexOf(" Error");
                if (-1 == index)
                {
                    title += " Error";
                }
                if (parent != null)
                {
                    return ThemedMessageBox.Show(parent, message, title, buttons, MessageBoxImage.Error);
                }
                else
                {
                    return ThemedMessageBox.Show(message, title, buttons, MessageBoxImage.Error);
                }
            }
            finally
            {
                IsMessageBoxOpen = false;
            }
        }

        public static MessageBoxResult ShowInternalError(string message, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            return ShowInternalError(Parent, message, Title, buttons);
        }

        public static MessageBoxResult ShowInternalError(Window parent, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            if (IsMessageBoxOpen)
            {
                return MessageBoxResult.None;
            }
            try
            {
                IsMessageBoxOpen = true;
                int index = title.IndexOf(" Error");
                if (-1 == index)
                {
                    title += " Error";
                }
                if (parent != null)
                {
                    // Unlike ShowError, this goes through MessageBox.Show rather than
                    // ThemedMessageBox.Show.
                    return MessageBox.Show(parent, message, title, buttons, MessageBoxImage.Error);
                }
                else
                {
                    return MessageBox.Show(message, title, buttons, MessageBoxImage.Error);
                }
            }
            finally
            {
                IsMessageBoxOpen = false;
            }
        }

        public static void ShowException(Exception ex)
        {
            ShowException(Parent, ex, Title);
        }

        public static void ShowException(Window parent, Exception ex, string title)
        {
            if (IsMessageBoxOpen)
            {
                return;
            }
            try
            {
                IsMessageBoxOpen = true;
                // Same title rule as ShowError: " Error" is appended only when it is absent.
                int index = title.IndexOf(" Error");
                if (-1 == index)
                {
                    title += " Error";
                }
                var result = MessageBoxResult.None;
                var sb = new StringBuilder();
                // The prompt names the exception's Source when it is set, gives its message, and
                // asks whether to copy the full details.
                if (string.IsNullOrEmpty(ex.Source))
                {
                    sb.AppendLine("An unhandled exception has been thrown.");
                }
                else
                {
                    sb.AppendLine(String.Format("An unhandled exception has been thrown in {0}.", ex.Source));
                }
                sb.AppendLine(String.Format("Message: {0}", ex.Message));
                sb.AppendLine();
                sb.AppendLine("Copy exception detail to the clipboard?");
                if (parent != null)
                {
                    result = MessageBox.Show(parent, sb.ToString(), title, MessageBoxButton.YesNo, MessageBoxImage.Error);
                }
                else
                {
                    result = MessageBox.Show(sb.ToString(), title, MessageBoxButton.YesNo, MessageBoxImage.Error);
                }
                // Yes builds a report that walks the InnerException chain: type, then message,
                // source and stack trace when present. Each inner exception gets an INNER
                // EXCEPTION: header and is indented two more spaces than the one before.
                if (MessageBoxResult.Yes == result)
                {
                    sb = new StringBuilder();
                    using (var writer = new System.IO.StringWriter(sb))
                    using (var tw = new System.CodeDom.Compiler.IndentedTextWriter(writer, "  "))
                    {
                        while (ex != null)
                        {
                            tw.WriteLine(String.Format("Type: {0}", ex.GetType().Name));
                            if (!string.IsNullOrEmpty(ex.Message))
                            {
                                tw.WriteLine(String.Format("Message: {0}", ex.Message));
                            }
                            if (!string.IsNullOrEmpty(ex.Source))
                            {
                                tw.WriteLine(String.Format("Source: {0}", ex.Source));
                            }
                            if (!string.IsNullOrEmpty(ex.StackTrace))
                            {
                                tw.WriteLine(String.Format("StackTrace: {0}", ex.StackTrace));
                            }
                            ex = ex.InnerException;
                            if (ex != null)
                            {
                                tw.Indent++;
                                tw.WriteLine();
                                tw.WriteLine("INNER EXCEPTION:");
                            }
                        }
                    }
                    // The finished report is put on the clipboard as text, after the writers above
                    // have been disposed.
                    Clipboard.SetText(sb.ToString());
                }
            }
            finally
            {
                IsMessageBoxOpen = false;
            }
        }
    }
}
