/*
 * A WPF window base class that registers itself with ThemeContext on construction and applies
 * theming once its native handle exists. If IsThemed is set, the frame is made borderless, and
 * after the first render a GlowNativeWindow border is added in colors taken from the main window's
 * resources. Otherwise the system menu's minimize and maximize items follow MinimizeEnabled and
 * MaximizeEnabled. The caption buttons captured in OnApplyTemplate are shared state, so later
 * changes to those two properties reach both the system menu and the themed buttons. Default and
 * cancel button roles apply only while the window is active.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using VaWPFTheming.WindowGlow;
using System.Windows.Input;

namespace VaWPFTheming
{
    public class GlowingWindow : Window, IVaWPFWindow
    {
        /// <summary>
        /// Only read by OnClosing: while true, the base call is skipped, so Closing handlers are
        /// not raised.
        /// </summary>
        bool m_avoid_closing_events;
        /// <summary>
        /// Created at most once, in OnContentRendered; the null check there stops later renders
        /// from making a second glow, and OnClosed clears it.
        /// </summary>
        GlowNativeWindow m_glow;

        #region Dependency properties

        /// <summary>
        /// Defaults to 12; AffectsParentArrange makes a change re-run the parent's arrange pass.
        /// </summary>
        [TypeConverter(typeof(LengthConverter))]
        public static readonly DependencyProperty ResizeGripSizeProperty =
            DependencyProperty.RegisterAttached("ResizeGripSize", typeof(double), typeof(GlowingWindow),
                new FrameworkPropertyMetadata(12d, FrameworkPropertyMetadataOptions.AffectsParentArrange));

        /// <summary>
        /// Defaults to false; OnMinMaxEnabledChanged pushes each change to the system menu and the
        /// themed caption button.
        /// </summary>
        public static readonly DependencyProperty MinimizeEnabledProperty =
            DependencyProperty.RegisterAttached("MinimizeEnabled", typeof(bool), typeof(GlowingWindow),
                new UIPropertyMetadata(false, OnMinMaxEnabledChanged));

        public static readonly DependencyProperty MaximizeEnabledProperty =
            DependencyProperty.RegisterAttached("MaximizeEnabled", typeof(bool), typeof(GlowingWindow),
                new UIPropertyMetadata(false, OnMinMaxEnabledChanged));

        /// <summary>
        /// Drives the borderless path in OnSourceInitialized, F1 help in OnPreviewKeyDown and glow
        /// creation in OnContentRendered.
        /// </summary>
        public static readonly DependencyProperty IsThemedProperty =
            DependencyProperty.RegisterAttached("IsThemed", typeof(bool), typeof(GlowingWindow),
                new UIPropertyMetadata(false));

        public static readonly DependencyProperty ThemedCloseButtonVisibleProperty =
            DependencyProperty.RegisterAttached("ThemedCloseButtonVisible", typeof(bool), typeof(GlowingWindow),
                new UIPropertyMetadata(true));

        public static readonly DependencyProperty ThemedHelpButtonVisibleProperty =
            DependencyProperty.RegisterAttached("ThemedHelpButtonVisible", typeof(bool), typeof(GlowingWindow),
                new UIPropertyMetadata(true));

        /// <summary>
        /// Written by OnContentRendered to record whether the glow window came up valid; it stays
        /// false for unthemed windows.
        /// </summary>
        public static readonly DependencyProperty HasGlowProperty =
            DependencyProperty.RegisterAttached("HasGlow", typeof(bool), typeof(GlowingWindow),
                new UIPropertyMetadata(false));

        [TypeConverter(typeof(LengthConverter))]
        public double ResizeGripSize
        {
            get { return (double)GetValue(ResizeGripSizeProperty); }
            set { SetValue(ResizeGripSizeProperty, value); }
        }

        public bool MinimizeEnabled
        {
            get { return (bool)GetValue(MinimizeEnabledProperty); }
            set { SetValue(MinimizeEnabledProperty, value); }
        }

        public bool MaximizeEnabled
        {
            get { return (bool)GetValue(MaximizeEnabledProperty); }
            set { SetValue(MaximizeEnabledProperty, value); }
        }

        /// <summary>
        /// Shared by both min and max properties, so it reapplies both flags, not just the one that
        /// changed. Before the HWND exists the system menu step is skipped, and OnSourceInitialized
        /// sets it later. Buttons are null until OnApplyTemplate runs, which sets their initial
        /// visibility itself. The menu step runs whenever a handle exists, whether or not the
        /// window is themed.
        /// </summary>
        private static void OnMinMaxEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var wnd = sender as GlowingWindow;
            if (wnd != null)
            {
                if (new WindowInteropHelper(wnd).Handle != IntPtr.Zero)
                    WindowHelp.SetSysMenu(wnd, wnd.MinimizeEnabled, wnd.MaximizeEnabled);

                if (wnd.m_themed_minimize_button != null)
                    wnd.m_themed_minimize_button.Visibility = wnd.MinimizeEnabled ? Visibility.Visible : Visibility.Collapsed;

                if (wnd.m_themed_maximize_button != null)
                    wnd.m_themed_maximize_button.Visibility = wnd.MaximizeEnabled ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool IsThemed
        {
            get { return (bool)GetValue(IsThemedProperty); }
            set { SetValue(IsThemedProperty, value); }
        }

        public bool ThemedCloseButtonVisible
        {
            get { return (bool)GetValue(ThemedCloseButtonVisibleProperty); }
            set { SetValue(ThemedCloseButtonVisibleProperty, value); }
        }

        public bool ThemedHelpButtonVisible
        {
            get { return (bool)GetValue(ThemedHelpButtonVisibleProperty); }
            set { SetValue(ThemedHelpButtonVisibleProperty, value); }
        }

        public bool HasGlow
        {
            get { return (bool)GetValue(HasGlowProperty); }
            set { SetValue(HasGlowProperty, value); }
        }

        #endregion

        /// <summary>
        /// Runs ThemeContext.EnsureAssemblyLoaded once, before the first instance is built.
        /// </summary>
        static GlowingWindow()
        {
            ThemeContext.EnsureAssemblyLoaded();
        }

        public GlowingWindow()
        {
            // TrackFinalization is virtual and read here inside the base constructor, so a
            // subclass override runs before the subclass's own constructor body and must not
            // depend on its fields.
            ThemeContext.AttachWindow(this, TrackFinalization);
        }

        protected virtual bool TrackFinalization { get { return true; } }
        protected virtual void OnLoaded(RoutedEventArgs e) { }

        private void GlowingWindow_Loaded(object sender, RoutedEventArgs e)
        {
            OnLoaded(e);
        }

        #region Initialization and Application of settings

        /// <summary>
        /// The title is cut at the first occurrence of the marker text, so everything from the
        /// marker onward is dropped; when IndexOf returns -1 the title is left as it is.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            if (ThemeContext.IsASTActive)
            {
                // Avoid mentioning Visual Assist in windows if the ATC is integrated
                // technically into VS (like in VS2017 Express)
                int dash = Title.IndexOf(" -- Visual Assist");
                if (dash >= 0)
                    Title = Title.Substring(0, dash);
            }
            base.OnInitialized(e);
        }

        /// <summary>
        /// OnLoaded must run once whether or not Loaded has already fired: it is called at once if
        /// the window is loaded, and otherwise deferred to the Loaded handler, which OnClosed
        /// removes.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var handle = new WindowInteropHelper(this).Handle;
            if (handle != System.IntPtr.Zero)
            {
                if (IsLoaded)
                    OnLoaded(new RoutedEventArgs());
                else
                    Loaded += GlowingWindow_Loaded;

                if (IsThemed)
                    WindowHelp.MakeBorderLess(this);
                else
                    WindowHelp.SetSysMenu(this, MinimizeEnabled, MaximizeEnabled);
                // Hides the taskbar button for both themed and unthemed windows.
                WindowHelp.ShowTaskBarButton(this, false);
            }
        }

        /// <summary>
        /// Set by AttachOKCancel; the IsDefault and IsCancel roles are applied only while the
        /// window is active.
        /// </summary>
        Button m_default_button = null;
        Button m_cancel_button = null;
        /// <summary>
        /// Filled from the template parts CaptionMinButton and CaptionMaxButton; they stay null
        /// when the template lacks them.
        /// </summary>
        Button m_themed_minimize_button = null, m_themed_maximize_button = null;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // apply visibility bindings for themed title buttons if they're
            // part of the themed captionbar
            m_themed_minimize_button = GetTemplateChild("CaptionMinButton") as Button;
            if (m_themed_minimize_button != null)
                m_themed_minimize_button.Visibility = MinimizeEnabled ? Visibility.Visible : Visibility.Collapsed;

            m_themed_maximize_button = GetTemplateChild("CaptionMaxButton") as Button;
            if (m_themed_maximize_button != null)
                m_themed_maximize_button.Visibility = MaximizeEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Handles plain F1 with no modifiers, and only on themed windows whose help button is
        /// visible. Handled takes ShowHelp's result, so if no help is shown the key keeps routing.
        /// The base handler still runs afterward.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.F1 && e.KeyboardDevice.Modifiers == ModifierKeys.None
                && IsThemed && ThemedHelpButtonVisible)
            {
                var help_win = this as WindowHelp.IHelpWindow;
                if (help_win != null)
                    e.Handled = help_win.ShowHelp();
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // Needs a themed window, no glow yet and a main window to read the border colors from.
            if (IsThemed && m_glow == null && ThemeContext.MainWnd != null)
            {
                // Both resources are unboxed to Color, so each key must resolve to a Color value.
                var color_active = (Color)ThemeContext.FindResourceInMainWnd(EnvironmentColors.MainWindowActiveBorderColorKey);
                var color_inactive = (Color)ThemeContext.FindResourceInMainWnd(EnvironmentColors.MainWindowInactiveBorderColorKey);

                IntPtr WindowHandle = new WindowInteropHelper(this).Handle;

                // set border, q.v. AbstractGlowNativeWindow.SetupResizeGrip(...)
                int BorderSize = WindowHelp.GetBorderSize() + 1;

                // convert window resize grip size from points to pixels
                float ResizeGripWidth = 8;
                float ResizeGripHeight = 8;
                WinGlowAPI.PointsToPixels(WindowHandle, ref ResizeGripWidth, ref ResizeGripHeight);

                // convert border size from points to pixels
                float horizOffset = 1, vertOffset = 1;
                WinGlowAPI.PointsToPixels(WindowHandle, ref horizOffset, ref vertOffset);
                // Both one-point offsets are converted, summed, rounded and halved with integer
                // division. For example, 1.25 + 1.25 = 2.5 rounds to even, giving 2, and 2 / 2 =
                // 1; 1.5 + 1.5 = 3 gives 3 / 2 = 1.
                int schlurps = (int)(Math.Round(horizOffset + vertOffset)) / 2;
                BorderSize += schlurps;

                // Alpha is dropped from both colors, and the active and inactive states get the
                // same size and offset. Resize grips are enabled only for CanResize and
                // CanResizeWithGrip.
                m_glow = new GlowNativeWindow(WindowHandle,
                    System.Drawing.Color.FromArgb(color_active.R, color_active.G, color_active.B), BorderSize, schlurps,
                    System.Drawing.Color.FromArgb(color_inactive.R, color_inactive.G, color_inactive.B), BorderSize, schlurps,
                    new System.Drawing.Point((int)Math.Round(ResizeGripWidth),
                    (int)Math.Round(ResizeGripHeight)), (ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip), GlowNativeWindow.InitialState.Normal, false);

                HasGlow = m_glow != null && m_glow.IsValid;
            }
        }

        /// <summary>
        /// Null before the first render, for unthemed windows, and after the window closes.
        /// </summary>
        public GlowNativeWindow Glow { get { return m_glow; } }
        public bool IsClosed { get; private set; }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (m_avoid_closing_events)
                return;
            base.OnClosing(e);
        }

        /// <summary>
        /// Either button may be null; a null button simply gets no role.
        /// </summary>
        protected void AttachOKCancel(Button ok, Button cancel)
        {
            m_default_button = ok;
            m_cancel_button = cancel;
        }

        /// <summary>
        /// Drops the button and glow references, marks the window closed and removes the deferred
        /// Loaded handler, so a later Loaded event cannot call OnLoaded.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            m_default_button = null;
            m_cancel_button = null;
            m_glow = null;
            IsClosed = true;
            Loaded -= GlowingWindow_Loaded;
        }

        /// <summary>
        /// Enter and Escape go only to the active window's attached buttons, because IsDefault and
        /// IsCancel are set here and cleared in OnDeactivated. InvalidateVisual redraws the
        /// buttons' default look.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            if (m_default_button != null)
            {
                m_default_button.IsDefault = true;
                m_default_button.InvalidateVisual();
            }
            if (m_cancel_button != null)
            {
                m_cancel_button.IsCancel = true;
                m_cancel_button.InvalidateVisual();
            }
        }

        /// <summary>
        /// Reverses OnActivated, so an inactive window holds no default or cancel button.
        /// </summary>
        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            if (m_default_button != null)
            {
                m_default_button.IsDefault = false;
                m_default_button.InvalidateVisual();
            }
            if (m_cancel_button != null)
            {
                m_cancel_button.IsCancel = false;
                m_cancel_button.InvalidateVisual();
            }
        }
    }
    #endregion
}
