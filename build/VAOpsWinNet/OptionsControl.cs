using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace VAOpsWinNet
{
    /// <summary>
    /// The options dialog: the page tree on the left, the active page on the right, OK / Cancel / Apply below.
    /// Also keeps the one help popup the pages open for their tooltips.
    /// </summary>
    public class OptionsControl : UserControl
    {
        private readonly OptionsDataContext _odc;
        private readonly OptionsTreeView _tree = new OptionsTreeView { Width = 220, Margin = new Thickness(0, 0, 8, 0) };
        private readonly TextBlock _title = new TextBlock { FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) };
        private readonly ContentControl _host = new ContentControl { Focusable = false };
        private readonly DispatcherTimer _popupTimer = new DispatcherTimer();
        private FrameworkElement _popupTarget;

        public PageControl ActivePage { get; private set; }

        public Popup Popup { get; private set; }

        public static Window CreateDialog(OptionsDataContext odc)
        {
            var opt = new OptionsControl(odc);
            var wnd = new Window
            {
                Title = "Visual Assist Options",
                Content = opt,
                Width = 900,
                Height = 640,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
            };
            if (Application.Current?.MainWindow is Window main && main.IsLoaded)
            {
                wnd.Owner = main;
                wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            odc.Attach(wnd, opt);
            wnd.Closed += (s, e) => opt.Cleanup();
            return wnd;
        }

        private OptionsControl(OptionsDataContext odc)
        {
            _odc = odc;
            Margin = new Thickness(8);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(CreateButton("OK", (s, e) => Window.GetWindow(this).DialogResult = true, isDefault: true));
            buttons.Children.Add(CreateButton("Cancel", (s, e) => Window.GetWindow(this).DialogResult = false, isCancel: true));
            buttons.Children.Add(CreateButton("Apply", (s, e) => Apply()));

            var page = new DockPanel();
            DockPanel.SetDock(_title, Dock.Top);
            page.Children.Add(_title);
            page.Children.Add(new ScrollViewer { Content = _host, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            var root = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Bottom);
            DockPanel.SetDock(_tree, Dock.Left);
            root.Children.Add(buttons);
            root.Children.Add(_tree);
            root.Children.Add(page);
            Content = root;

            _tree.View.SelectedItemChanged += (s, e) =>
            {
                if (e.NewValue is OptionsTreeView.PageTreeItemModel item)
                    ShowPage(item.PageName);
            };
            _popupTimer.Tick += PopupTimer_Tick;
            Loaded += (s, e) => ShowPage(PageContext.LastActiveOptionsPage);
        }

        private static Button CreateButton(string text, RoutedEventHandler click, bool isDefault = false, bool isCancel = false)
        {
            var button = new Button { Content = text, MinWidth = 75, Margin = new Thickness(8, 0, 0, 0), IsDefault = isDefault, IsCancel = isCancel };
            button.Click += click;
            return button;
        }

        private void ShowPage(string pageName)
        {
            ClosePopup();
            PageContext.LastActiveOptionsPage = pageName;
            _title.Text = pageName;
            if (ActivePage != null)
            {
                ActivePage.IsActive = false;
                ActivePage.Visibility = Visibility.Collapsed;
            }
            PageContext.TryGetByName(pageName, out var ctx);
            ActivePage = ctx?.PageContent;
            if (ActivePage != null)
            {
                if (ActivePage.ODC == null)
                    ActivePage.PageSetupInternal(_odc);
                ActivePage.Visibility = Visibility.Visible;
                ActivePage.IsActive = true;
            }
            _host.Content = ActivePage;
        }

        private void Apply()
        {
            _odc.ApplyChanges();
            foreach (var ctx in PageContext.Instances)
            {
                (ctx.PageContent as CodeInspectionPage)?.Apply();
                (ctx.PageContent as SourceLinksPage)?.Apply();
            }
        }

        private void Cleanup()
        {
            ClosePopup();
            _popupTimer.Tick -= PopupTimer_Tick;
            _host.Content = null;
            ActivePage = null;
            _tree.Cleanup();
        }

        #region tooltip popup

        internal bool IsPopupValid(FrameworkElement fe)
        {
            return Popup != null && Popup.IsOpen && _popupTarget == fe;
        }

        internal void OpenPopup(Popup popup, FrameworkElement fe)
        {
            Popup = popup;
            _popupTarget = fe;
            popup.IsOpen = true;
            ResetPopupTimer(0.5);
        }

        /// <summary>The popup closes once the mouse has left its target and the popup for the given time.</summary>
        internal void ResetPopupTimer(double seconds)
        {
            _popupTimer.Stop();
            _popupTimer.Interval = TimeSpan.FromSeconds(seconds);
            _popupTimer.Start();
        }

        internal void ClosePopup()
        {
            _popupTimer.Stop();
            if (Popup != null)
            {
                Popup.IsOpen = false;
                Popup.Child = null;
            }
            _popupTarget = null;
        }

        private void PopupTimer_Tick(object sender, EventArgs e)
        {
            if (Popup != null && Popup.IsOpen && _popupTarget != null &&
                (Utils.IsMouseOverElement(_popupTarget) || Utils.IsMouseOverPopup(Popup)))
                return;
            ClosePopup();
        }

        #endregion
    }

    public static class DialogProperties
    {
        public const int S_OK = 0, S_FALSE = 1;

        /// <summary>What the native caller gets: S_OK when the dialog closed with OK, else S_FALSE.</summary>
        public static int GetHResult(Window wnd)
        {
            return wnd?.DialogResult == true ? S_OK : S_FALSE;
        }
    }

    public static class OptionsHelp
    {
        /// <summary>The directory of a page's HTML help: Help\&lt;page name&gt; beside the assembly.</summary>
        public static bool TryGetFromPageName(string pageName, out string dir)
        {
            dir = null;
            if (string.IsNullOrEmpty(pageName))
                return false;
            foreach (char c in Path.GetInvalidFileNameChars())
                pageName = pageName.Replace(c, '_');
            var path = Path.Combine(Utils.AssemblyDir, "Help", pageName);
            if (!Directory.Exists(path))
                return false;
            dir = path;
            return true;
        }
    }

    internal static class VerticalFix
    {
        /// <summary>Nothing is registered with VerticalFix in this build; called by Utils.DoCleanup.</summary>
        internal static void DoCleanup()
        {
        }
    }

    internal static class MousePage
    {
        /// <summary>Hover tooltips on option pages need a mouse.</summary>
        public static bool IsHoverTooltipSupported => System.Windows.Forms.SystemInformation.MousePresent;
    }

    /// <summary>The comparison PageToolTipIdeCmpExtension makes between the IDE version and its Version.</summary>
    public enum Condition
    {
        EQ,
        LT,
        GT,
        LTE,
        GTE,
    }
}
