using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using VAOpsWinNet;
using Key = System.Windows.Input.Key;

namespace VAOpsWPF
{
    /// <summary>
    /// This class is the base class for derived, concrete option pages. It has to 
    /// be derived to implement the CreateUIElement-method that has to be used to create the
    /// specific UIElement/WPF control that will be embedded into the page. Furthermore, this base
    /// implementation provides minimal support to use this page also within an WPF dialog.
    /// </summary>
    public abstract class VaOpsPage : VAOpsWinNet.VaOpsPageBase
    {
        #region internal members
        private const int WM_SETFOCUS = 0x0007;
        private const int WM_GETDLGCODE = 0x0087;
        private const int WM_LBUTTONDOWN = 0x0201;

        private const int DLGC_WANTARROWS = 0x0001;
        private const int DLGC_WANTTAB = 0x0002;
        private const int DLGC_WANTMESSAGE = 0x0004;
        private const int DLGC_WANTCHARS = 0x0080;

        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_TABSTOP = 0x00010000;

        private UIElement m_ctl;
        private HwndSource m_source;
        private InputHandler m_input_handler;
        private FocusHandler m_focus_handler;
        private DispatcherOperation m_redraw_op;

        private static readonly DependencyProperty ParentPageProperty = DependencyProperty.RegisterAttached("ParentPage",
            typeof(VAOpsWinNet.WeakRef<VAOpsWinNet.VaOpsPageBase>), typeof(VaOpsPage),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits,
                                          ParentPageChanged));
        #endregion

        #region implementations

        /// <summary>
        /// Inherited classes have to implement this method to create and initialize the
        /// actual control that will be displayed as page content window.
        /// </summary>
        /// <returns>A UIElement derived (WPF based) control.</returns>
        protected abstract UIElement CreateUIElement();
        #endregion

        #region class VaOpsPage
        /// <summary>
        /// Initializes a new instance of the VAOpsPage class.
        /// </summary>
        protected VaOpsPage() : this(false)
        {
        }

        /// <summary>
        /// Initializes a new instance of the VAOpsPage class.
        /// </summary>
        /// <param name="forWpfDialog">Indicates whether the page gets embedded into a WPF based dialog.</param>
        protected VaOpsPage(bool forWpfDialog) : base(forWpfDialog)
        {
        }

        public virtual void WPFDialogPageLoaded()
        {
        }

        /// <summary>
        /// Returns the reference to the page that is attached to the given element.
        /// </summary>
        public static WeakRef<VaOpsPageBase> GetParentPage(DependencyObject element)
        {
            return element?.GetValue(ParentPageProperty) as WeakRef<VaOpsPageBase>;
        }

        /// <summary>
        /// Returns the page that is attached to the given element, if any.
        /// </summary>
        public static VaOpsPage GetAttachedParentPage(object element)
        {
            return GetParentPage(element as DependencyObject)?.Target as VaOpsPage;
        }

        /// <summary>
        /// Attaches the given page reference to the element and, through inheritance, to all of its children.
        /// </summary>
        public static void SetParentPage(DependencyObject element, WeakRef<VaOpsPageBase> value)
        {
            element?.SetValue(ParentPageProperty, value);
        }

        /// <summary>
        /// This DependencyProperty-Change-Callback gets called whenever the ParentPage-Attribute changes for any of the WPF Controls embedded into any of the Pages.
        /// </summary>
        public static void ParentPageChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
        {
            WeakRef<VaOpsPageBase> ParentRef = (args.NewValue ?? args.OldValue) as WeakRef<VaOpsPageBase>;

            if (ParentRef != null && ParentRef.Target is VaOpsPage parent)
                // if the page is not interested in the passed element,
                // the method is finished here.
                if (parent.WantLoadedUnloadedFor(element) == false)
                    return;

            // so we even take care that the "ParentPageChanged" callback
            // is called only once for any object and still is able to 
            // check whether only child controls changed or whether we get
            // a new parent page.
            if (element is FrameworkElement fe)
            {
                if (args.NewValue != null)
                    fe.Loaded += OnChildLoadedPrivate;
                else
                {
                    fe.Loaded -= OnChildLoadedPrivate;
                    fe.Unloaded -= OnChildUnloadedPrivate;
                }
            }
            else if (element is FrameworkContentElement fce)
            {
                if (args.NewValue != null)
                    fce.Loaded += OnChildLoadedPrivate;
                else
                {
                    fce.Loaded -= OnChildLoadedPrivate;
                    fce.Unloaded -= OnChildUnloadedPrivate;
                }
            }
        }

        /// <summary>
        /// Allows a derived page to return when a specific child of the page (UIElement) wants
        /// to be informed about being loaded and unloaded, in other words when that element
        /// wants to get involved in processing dialog keys, access keys or caption layout.
        /// This method is only queried for elements that got the page assigned through the
        /// inherited ParentPage attribute.
        /// </summary>
        /// With the default implementation ComboBoxes, DatePickers, Hyperlinks, AccessTexts,
        /// CheckBoxes and RadioButtons are reported.
        protected virtual bool WantLoadedUnloadedFor(DependencyObject child)
        {
            return WantProcessDialogKeysFor(child) ||
                   /* access texts take part in the access key processing */
                   child is AccessText ||
                   /* checkbox caption requires extra handling */
                   child is CheckBox || child is RadioButton;
        }

        /// <summary>
        /// Is called when an interesting child control (as returned by the
        /// WantLoadedUnloadedFor-method) got loaded.
        /// </summary>
        protected virtual void OnChildLoaded(DependencyObject child)
        {
            if (WantProcessDialogKeysFor(child))
                DialogKeyHandler.AddHandler(child);

            // if the control in question is an access text object,
            // we call the input handler to take care of it.
            if (child is AccessText act && m_input_handler != null)
                m_input_handler.Add(act);

            if (child is CheckBox || child is RadioButton)
            {
                if (child is CheckBox cb)
                    NormalizeCheckboxSize(cb);

                Label lbl = null;
                ToggleButton tb = child as ToggleButton;

                if (tb.Content is Label)
                    lbl = tb.Content as Label;
                else
                {
                    lbl = new Label();
                    var ui = tb.Content;
                    tb.Content = lbl;
                    lbl.Content = ui;
                }

                if (lbl != null)
                {
                    lbl.VerticalContentAlignment = VerticalAlignment.Center;
                    lbl.HorizontalAlignment = HorizontalAlignment.Left;
                    lbl.Height = tb.ActualHeight - tb.Padding.Top - tb.Padding.Bottom;
                    lbl.Margin = new Thickness(0.0);
                    lbl.Padding = new Thickness(0.0);
                }
            }
        }

        /// <summary>
        /// Is called when a previously reported child control (as returned by the
        /// WantLoadedUnloadedFor-method) gets unloaded.
        /// </summary>
        protected virtual void OnChildUnloaded(DependencyObject child)
        {
            if (WantProcessDialogKeysFor(child))
                DialogKeyHandler.RemoveHandler(child);

            // if the control in question is an access text object,
            // we call the input handler to remove it from the
            // access key processing
            if (child is AccessText act && m_input_handler != null)
                m_input_handler.Remove(act);
        }

        /// <summary>
        /// This static (private) method handles the load events of any dependency object passed
        /// to the pages within the ParentPageProperty Attribute. This event handler retrieves
        /// the owner page and, if available, passes the event to it. Afterwards the element
        /// gets registered for its unload event.
        /// </summary>
        private static void OnChildLoadedPrivate(object sender, RoutedEventArgs e)
        {
            if (!(sender is DependencyObject dep))
                return;

            try
            {
                WeakRef<VaOpsPageBase> ParentRef = GetParentPage(dep);
                if (ParentRef != null)
                    (ParentRef.Target as VaOpsPage)?.OnChildLoaded(dep);
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                if (sender is FrameworkElement fe)
                {
                    fe.Loaded -= OnChildLoadedPrivate;
                    fe.Unloaded += OnChildUnloadedPrivate;
                }
                else if (sender is FrameworkContentElement fce)
                {
                    fce.Loaded -= OnChildLoadedPrivate;
                    fce.Unloaded += OnChildUnloadedPrivate;
                }
            }
        }

        /// <summary>
        /// This is the event-handler for the corresponding unload event. It first tries to get the
        /// VaOpsPage that is stored in the Page.ParentPageProperty, then, (if existing) it tries to cast
        /// it to a VaOpsPage and calls the OnChildUnloaded-method for it.
        /// </summary>
        private static void OnChildUnloadedPrivate(object sender, RoutedEventArgs e)
        {
            if (!(sender is DependencyObject dep))
                return;

            try
            {
                WeakRef<VaOpsPageBase> ParentRef = GetParentPage(dep);
                if (ParentRef != null)
                    (ParentRef.Target as VaOpsPage)?.OnChildUnloaded(dep);
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                if (sender is FrameworkElement fe)
                {
                    fe.Unloaded -= OnChildUnloadedPrivate;
                    fe.Loaded += OnChildLoadedPrivate;
                }
                else if (sender is FrameworkContentElement fce)
                {
                    fce.Unloaded -= OnChildUnloadedPrivate;
                    fce.Loaded += OnChildLoadedPrivate;
                }
            }
        }

        public override void OnPageActivated(object sender, EventArgs args)
        {
            base.OnPageActivated(sender, args);
        }

        /// <summary>
        /// Before setting focus to the page itself we register the keyboard as most recent input device.
        /// </summary>
        public override void OnBeforeKeyboardFocus(object sender, EventArgs args)
        {
            InputHandler.SetMostRecentInputDevice(Keyboard.PrimaryDevice);
            base.OnBeforeKeyboardFocus(sender, args);
        }

        /// <summary>
        /// Whenever the environment has to know whether a specific access key is assigned to one
        /// of the page's controls, this message will be passed. If the input handler processes
        /// the access key, a non-zero value is returned, otherwise the base result.
        /// </summary>
        public override nint OnPendingAccessKey(object sender, char accessKey)
        {
            return (m_input_handler != null && m_input_handler.OnAccessKey(accessKey)) ? new IntPtr(1) : base.OnPendingAccessKey(sender, accessKey);
        }

        protected override INativeWindowHook HookContent(nint content)
        {
            return new SourceHook(m_source, this);
        }

        /// <summary>
        /// Some dialogs want key processing of ComboBoxes or DatePicker Controls or even Hyperlink Controls, overwrite this method and let it return true if you need this behavior.
        /// This method only returns true for ComboBox, DatePicker and Hyperlink, but you can override this method in order to override this decision.
        /// </summary>
        protected virtual bool WantProcessDialogKeysFor(DependencyObject dobj)
        {
            return dobj is ComboBox || dobj is DatePicker || dobj is Hyperlink;
        }

        /// <summary>
        /// Returns true if the element handles the given dialog key itself: ComboBox and DatePicker
        /// controls with an open drop-down consume Return and Escape, Hyperlinks consume Return.
        /// For all other keys and elements false is returned.
        /// </summary>
        protected internal virtual bool ProcessDialogKey(DependencyObject element, Key key)
        {
            switch (key)
            {
                case Key.Return:
                case Key.Escape:
                    return element switch
                    {
                        ComboBox cb => cb.IsDropDownOpen,
                        DatePicker dp => dp.IsDropDownOpen,
                        Hyperlink _ => key == Key.Return,
                        _ => false
                    };
            }

            return false;
        }

        public override IntPtr OnMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case WM_GETDLGCODE:
                    // as the standard QueryDlgCode implementation doesn't set DLGC_WANTARROWS
                    // we implement a modified version here.
                    handled = true;
                    var key = KeyInterop.KeyFromVirtualKey(wParam.ToInt32());
                    var result = DLGC_WANTARROWS | DLGC_WANTTAB | DLGC_WANTCHARS;
                    if (DialogKeyHandler.WantProcessKey(key))
                        result |= DLGC_WANTMESSAGE;
                    return new IntPtr(result);

                case WM_SETFOCUS:
                    var ks = m_source as IKeyboardInputSink;

                    IntPtr hw1 = FocusHandler.GetNextFocusElement(m_source.Handle, true);

                    if (FocusHandler.GetNextFocusElement(m_source.Handle, false) == wParam)
                        ks.TabInto(new TraversalRequest(FocusNavigationDirection.First));

                    else if (hw1 == wParam)
                        ks.TabInto(new TraversalRequest(FocusNavigationDirection.Last));
                    break;
                case WM_LBUTTONDOWN:
                    InputHandler.SetMostRecentInputDevice(Mouse.PrimaryDevice);

                    // give the focus to the window hosting the WPF content
                    NativeMethods.SetFocus(m_source.Handle);
                    break;
                default:
                    // when the page size has been applied, let the WPF content
                    // re-run its layout as soon as the dispatcher becomes idle.
                    if ((VaOpsPageBase.WM_VAOPTSPAGE)msg == VaOpsPageBase.WM_VAOPTSPAGE.APPLY_SIZE && m_ctl != null)
                    {
                        m_redraw_op?.Abort();

                        m_redraw_op = m_ctl.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                if (m_ctl is UIElement ui)
                                {
                                    ui.InvalidateVisual();
                                    ui.UpdateLayout();
                                }
                            }
                            catch
                            {
                                // ignored
                            }

                            m_redraw_op = null;
                        }), DispatcherPriority.ContextIdle);
                    }
                    break;
            }

            return base.OnMessage(hWnd, msg, wParam, lParam, ref handled);
        }
        #endregion

        internal static void ForeachChildOfType<T>(DependencyObject depObj, Func<T, bool> action) where T : DependencyObject
        {
            if ((depObj == null) || (action == null))
                return;

            Stack<object> s = new Stack<object>();

            s.Push(depObj);

            while (s.Count > 0)
            {
                var node = s.Pop();

                if ((node is T t) && action(t))
                    return;

                depObj = node as DependencyObject;

                if (depObj != null)
                {
                    foreach (var item in LogicalTreeHelper.GetChildren(depObj))
                        if ((item != null) && !s.Contains(item))
                            s.Push(item);
                }

                if (node is Visual or Visual3D)
                {
                    int num = VisualTreeHelper.GetChildrenCount(depObj);

                    for (int i = 0; i < num; ++i)
                    {
                        DependencyObject v = VisualTreeHelper.GetChild(depObj, i);

                        if ((v != null) && !s.Contains(v))
                            s.Push(v);
                    }
                }
            }
        }

        protected virtual void NormalizeCheckboxSize(CheckBox cb)
        {
            ForeachChildOfType<Border>(cb, (b) =>
            {
                if ((b.ActualWidth - b.ActualHeight) >= 0.5)
                {
                    ScaleTransform st = new ScaleTransform(b.ActualHeight / b.ActualWidth, 1.0);
                    b.RenderTransform = st;
                }

                return true;
            });
        }

        protected virtual HwndSource CreateHwndSource(ref HwndSourceParameters sourceParams)
        {
            return new HwndSource(sourceParams);
        }

        protected virtual void OnHwndSourceInitialized(HwndSource source)
        {
        }

        protected virtual void ApplyDefaultFont(UIElement ctl)
        {
            var df = System.Drawing.SystemFonts.DefaultFont;

            var ff = new FontFamily(df.FontFamily.Name);
            double fs = df.SizeInPoints * 96.0 / 72.0;
            var fw = (df.Bold == true) ? FontWeights.Bold : FontWeights.Normal;
            var fi = (df.Italic == true) ? FontStyles.Italic : FontStyles.Normal;

            TextBlock.SetFontFamily(ctl, ff);
            TextBlock.SetFontSize(ctl, fs);
            TextBlock.SetFontWeight(ctl, fw);
            TextBlock.SetFontStyle(ctl, fi);

            TextElement.SetFontFamily(ctl, ff);
            TextElement.SetFontSize(ctl, fs);
            TextElement.SetFontWeight(ctl, fw);
            TextElement.SetFontStyle(ctl, fi);

            // as this method will be called initially when creating the
            // specific page, we can use this default setting to start out
            // with the same text decorating rules for all of the derived
            // implementations.
            TextOptions.SetTextFormattingMode(ctl, TextFormattingMode.Display);
        }

        protected virtual Visual CreateRootVisual(UIElement elm)
        {
            return new AdornerDecorator() { Child = elm };
        }

        /// <summary>
        /// This method will be called from VAOpsPageBase inside the CreateWindow method.
        /// We simply create a source window here and embed our UIElement derived control
        /// into it as a WPF content host.
        /// </summary>
        protected override nint CreateContent(nint parent)
        {
            nint htmlParent = GetPageValue("HtmlParent");

            m_input_handler = new InputHandler();

            if ((m_ctl = CreateUIElement()) == null)
                return 0;

            m_input_handler.SetScope(m_ctl);

            SetParentPage(m_ctl, Identity);

            ApplyDefaultFont(m_ctl);

            // determine the size of the hidden window and the position of
            // the HTML help window inside.
            NativeMethods.GetClientRect(Handle, out NativeMethods.RECT vaopsrect);
            NativeMethods.GetWindowRect(htmlParent, out NativeMethods.RECT screen_htmlframerect);

            NativeMethods.POINT pt = new NativeMethods.POINT(screen_htmlframerect.X, screen_htmlframerect.Y);
            NativeMethods.ScreenToClient(Handle, ref pt);
            vaopsrect.Bottom = pt.Y;

            {
                var srcp = new HwndSourceParameters("HwndSource") { PositionX = 0, PositionY = 0, Width = vaopsrect.Width, Height = vaopsrect.Height, ParentWindow = Handle, RestoreFocusMode = RestoreFocusMode.None, WindowStyle = WS_CHILD | WS_VISIBLE | WS_TABSTOP };

                m_source = CreateHwndSource(ref srcp);
                m_source.CompositionTarget.BackgroundColor = System.Windows.SystemColors.ControlColor;
                (m_source as IKeyboardInputSink).KeyboardInputSite = new KeyboardInputSite(m_source);

                m_source.RootVisual = CreateRootVisual(m_ctl);

                m_focus_handler = new FocusHandler(m_ctl);
                Handlers.Add(m_focus_handler);

                OnHwndSourceInitialized(m_source);
            }

            return m_source.Handle;
        }

        /// <summary>
        /// We use this function to answer questions about mouse capturing - the page counts as
        /// capturing the mouse if WPF has captured it or the base implementation reports so.
        /// </summary>
        public override bool IsMouseCaptured()
        {
            return Mouse.Captured != null || base.IsMouseCaptured();
        }

        /// <summary>
        /// Use that method to associate help with a specific WPF based element that's part of the page.
        /// </summary>
        /// <param name="elm">The element the corresponding help item shall be assigned to.</param>
        /// <param name="helpFile">The relative file name of the chm file. We only support chm type help files.</param>
        public void SetHelpForControl(IInputElement elm, string helpFile)
        {
            // within a WPF dialog the help is provided by a tool tip extension,
            // otherwise a help item gets registered with the page.
            if (m_forWpfDialog)
            {
                if (elm is System.Windows.FrameworkElement fe)
                    new PageToolTipExtension(fe, helpFile, true);
            }
            else
                AddHelpItem(new HelpItem(elm, helpFile));
        }

        public override void OnPageCleanup(object sender, EventArgs args)
        {
            if (m_ctl != null)
            {
                SetParentPage(m_ctl, null);
                m_ctl = null;
            }

            if (m_input_handler != null)
            {
                m_input_handler.Cleanup();
                m_input_handler = null;
            }

            if (m_focus_handler != null)
            {
                m_focus_handler.Cleanup();
                m_focus_handler = null;
            }

            if (m_source != null)
            {
                if (!m_source.IsDisposed)
                {
                    (m_source as IKeyboardInputSink).KeyboardInputSite = null;
                    m_source.Dispose();
                }

                m_source = null;
            }

            base.OnPageCleanup(sender, args);
        }

        /// <summary>
        /// Returns the WPF content window that's been created to embed the specific controls.
        /// </summary>
        public virtual UIElement Content => m_ctl;

        private class SourceHook : INativeWindowHook
        {
            private HwndSource m_source;
            private IMessageHandler m_handler;

            internal SourceHook(HwndSource source, IMessageHandler handler)
            {
                m_source = source;
                m_handler = handler;
            }

            public void BeginHook()
            {
                m_source.AddHook(m_handler.OnMessage);
            }

            public void EndHook()
            {
                m_source.RemoveHook(m_handler.OnMessage);
            }

            public nint GetHandle()
            {
                return m_source.Handle;
            }
        }
    }
}
