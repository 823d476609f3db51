/*
 * Hosts a WPF page as a native child window inside a parent window handle supplied by a COM
 * caller, and shows a tree of project groups, files and references that a search pushes in between
 * OnSearchBegin and OnSearchComplete. Filtered-out containers are queued as deferred "ghost" add
 * actions and attached to their parent only when something visible follows or FlushGhostItems
 * runs, so filtering, copying and removal flush that queue first. A keyword filter, optionally
 * delayed by a typing timer, marks items as filtered out, and the collection view hides them.
 * Filter history and per-node collapsed state go to a per-solution XML config file, while the
 * collapse mode and split-view ratio go to the registry. Theme brushes, icons and the environment
 * font are cached and rebuilt on DPI, color or settings changes, and calls back to the native side
 * go through frt_callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Utilities;
using Microsoft.Win32;
using DradaVia.VisualAssist.MEF;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Imaging.Interop;
using System.Windows.Controls.Primitives;


namespace DradaVia.VisualAssist
{

    public partial class FindReferenceTree : Page, IFindReferenceTree, IChildren<FindReferenceTreeItem>
    {
        internal readonly VaManagedService VAService;
        internal readonly IVsImageService2 ImageService;
        internal readonly IVsFontAndColorStorage FontAndColorStorage;
        internal readonly IVsSolution2 VsSolution;
        /// <summary>
        /// Item that should become selected before its TreeViewItem container exists; SelectedItem
        /// falls back to it, and TreeViewItem_OnLoaded selects it and clears it once that container
        /// loads.
        /// </summary>
        private FindReferenceTreeItem _pendingSelectedItem;

        /// <summary>
        /// The split ratio is stored in the registry as an integer per-mille of the tree row's
        /// height, so a ratio of 0.35 is written as 350 and read back as 350 / 1000.0.
        /// </summary>
        private const string SplitViewRatioReg = "FindRef_SplitViewRatioPermille";
        private const double DefaultSplitViewRatio = 0.5;
        /// <summary>
        /// The clamp bounds keep each of the two rows at no less than a tenth of their shared
        /// height.
        /// </summary>
        private const double MinSplitViewRatio = 0.1;
        private const double MaxSplitViewRatio = 0.9;
        private const double SplitViewRatioScale = 1000.0;
        private double splitViewTreeRatio = DefaultSplitViewRatio;

        /// <summary>
        /// Re-entrancy flags for TreeViewItem_RequestBringIntoView. The first stops the handler
        /// from reacting to the BringIntoView call it makes itself. The second, set only during
        /// SetFocus, swallows requests without scrolling.
        /// </summary>
        private bool suppress_RequestBringIntoView;
        private bool suppress_RequestBringIntoView_handled;

        private const MaintainCollapsedStateConstant default_maintain_collapsed_state_mode = MaintainCollapsedStateConstant.mode_enabled_continuous;
        /// <summary>
        /// collapsed_nodes_changes counts edits to collapsed_nodes, and SaveCollapsedState writes
        /// only when it differs from the value recorded at the last save. The dont_save counter is
        /// nested and blocks unforced saves while it is above zero.
        /// </summary>
        private uint collapsed_nodes_changes;
        private uint collapsed_nodes_changes_at_last_save;
        private uint collapsed_nodes_changes_dont_save;
        /// <summary>
        /// Lazy, so the solution config path is resolved on the first config read or write rather
        /// than when it is declared.
        /// </summary>
        private Lazy<string> config_filename;

        /// <summary>
        /// Totals returned by AssistExtensions.CountVisibleItems, reported to the native side
        /// through OnCountsUpdated.
        /// </summary>
        internal int total_items_count;
        internal int total_filtered_out_items_count;
        protected HwndSource hwnd_source;
        internal FindReferenceTreeCallback frt_callback;
        private static bool UnhandledException_event_set = false;

        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;

        /// <summary>
        /// Registry path under HKEY_CURRENT_USER whose last part ends with the shell's major
        /// version, or 0 when the version cannot be read. Each access builds a new Lazy, so the
        /// value is computed again each time.
        /// </summary>
        internal Lazy<string> varegkey => new Lazy<string>(() => $"HKEY_CURRENT_USER\\Software\\TelvoVan\\Visual Assist X\\VANet{VS.Shell.GetVsVersionAsync()?.Result?.Major ?? 0}");

        public ObservableCollection<FindReferenceTreeItem> Children { get; } = new ObservableCollection<FindReferenceTreeItem>();
        /// <summary>
        /// On the root this starts true, and reset sets it back to true.
        /// </summary>
        public bool IsFilteredOut { get; set; } = true;

        [Description("Could not find the key in the registry")]
        private const int REGDB_E_KEYMISSING = unchecked((int)0x80040152);
        protected const bool precache_inlines = true;

        /// <summary>
        /// Prefers the tree's real selection, then the pending one, so a selection requested before
        /// its container exists is still reported.
        /// </summary>
        public FindReferenceTreeItem SelectedItem => tree?.SelectedItem as FindReferenceTreeItem ?? _pendingSelectedItem;
        /// <summary>
        /// Incremented by ClearCaches whenever inline caches are cleared.
        /// </summary>
        internal uint color_generation = 1;
        internal bool tooltips_enabled = true;
        /// <summary>
        /// Weak reference to the currently open tooltip, so CloseToolTip can close it without
        /// keeping it alive.
        /// </summary>
        private readonly WeakReference<ToolTip> current_tooltip = new WeakReference<ToolTip>(null);

        /// <summary>
        /// Frozen brushes keyed by theme color key, built by GetColor and emptied by
        /// ClearCaches(colors: true).
        /// </summary>
        private readonly Dictionary<ThemeResourceKey, Brush> colors_cache = new Dictionary<ThemeResourceKey, Brush>();
        public bool do_highlight { get; private set; } = true;

        /// <summary>
        /// Keys (collapsed_node_key) of container nodes that are collapsed. OnInitIsExpanded reads
        /// this set when items are created, OnIsExpandedChanged updates it in continuous mode, and
        /// the config file persists it.
        /// </summary>
        private readonly HashSet<string> collapsed_nodes = new HashSet<string>();
        private MaintainCollapsedStateConstant maintain_collapsed_state_mode = MaintainCollapsedStateConstant.mode_enabled_continuous;
        /// <summary>
        /// Icons keyed by icon index and optional background key. An entry may be null when the
        /// image service yields no bitmap.
        /// </summary>
        private readonly Dictionary<Tuple<int, ThemeResourceKey>, BitmapSource> icon_cache = new Dictionary<Tuple<int, ThemeResourceKey>, BitmapSource>();
        /// <summary>
        /// Every loaded instance: TreeView_Loaded adds it and TreeView_Unloaded removes it.
        /// </summary>
        private static readonly List<FindReferenceTree> s_FindReferences = new List<FindReferenceTree>();
        private static readonly string LastMaintainCollapsedStateMode_reg = "FindRef_LastMaintainCollapsedStateMode";

        /// <summary>
        /// Records whether any reference added since the last flush was not filtered out. When it
        /// is set, the next filtered-out container flushes the queued adds before queuing itself.
        /// </summary>
        private bool ghost_items_were_visible = false;

        protected const bool bulk_add = true;
        /// <summary>
        /// Counts items added since the last reset; only the first 5000 get their inlines
        /// precached.
        /// </summary>
        protected int items_added = 0;


        /// <summary>
        /// Distinct lower-case words of the applied filter, filled by SetFilter.
        /// </summary>
        internal readonly List<string> filter_keywords = new List<string>();
        /// <summary>
        /// Filter predicate for the collection view. It keeps any item that is not filtered out,
        /// and also keeps any object that is not a FindReferenceTreeItem, because the null case
        /// falls back to false before the negation.
        /// </summary>
        internal static readonly Predicate<object> IsFilteredOut_pred = (object frti) => !((frti as FindReferenceTreeItem)?.IsFilteredOut ?? false);

        /// <summary>
        /// Most recently added file and project group. Later adds use them as parents, with file
        /// taking precedence over project and the root as last resort.
        /// </summary>
        private FindReferenceTreeItem last_file = null;
        private FindReferenceTreeItem last_project = null;
        /// <summary>
        /// While a search runs, RefreshFilter does not reset the root view's filter. It sets
        /// postponed_root_filter_refresh instead, and OnSearchComplete consumes that flag.
        /// </summary>
        internal bool search_in_progress = false;
        protected bool postponed_root_filter_refresh = false;

        /// <summary>
        /// Each delayed SetFilter call restarts this 500 ms wait, so only the text present 500 ms
        /// after the last keystroke is applied.
        /// </summary>
        private readonly TimeSpan filter_typing_delay = TimeSpan.FromMilliseconds(500);
        private DispatcherTimer filter_typing_delay_timer;
        /// <summary>
        /// last_filter is the trimmed lower-case text most recently applied; pending_filter is text
        /// waiting for the typing timer.
        /// </summary>
        private string last_filter = null;
        private string pending_filter = null;
        private bool highlight_filter_keywords = true;
        /// <summary>
        /// All words of the filter split on comma, space and tab, used for highlighting; null when
        /// the filter is empty.
        /// </summary>
        internal List<string> filter_highlight_words = null;
        /// <summary>
        /// Returns true for items that should be hidden; null means no filter is active.
        /// </summary>
        internal Func<FindReferenceTreeItem, bool> current_filter_out_func = null;

        /// <summary>
        /// The history keeps at most 10 entries, most recent first.
        /// </summary>
        private const int max_filter_history_size = 10;
        private readonly List<string> filter_history = new List<string>();


        #region IFindReferenceTree Implementation

        /// <summary>
        /// Creates an instance and hands its IUnknown pointer to the native caller as a 64-bit
        /// integer; that pointer carries a reference the caller owns. The first call also hooks the
        /// current dispatcher so unhandled exceptions thrown from methods named GetNameCore or
        /// AsNonNullVisual are marked handled instead of reaching the default handling.
        /// </summary>
        internal static UInt64 CreateObject()
        {
            // The static flag ensures the dispatcher handler is added once, however many trees are
            // created.
            if (!UnhandledException_event_set)
            {
                Dispatcher.CurrentDispatcher.UnhandledException += (s, e) =>
                {
                    if (e.Exception.TargetSite?.Name == "GetNameCore" ||
                        e.Exception.TargetSite?.Name == "AsNonNullVisual")
                        e.Handled = true;
                };

                UnhandledException_event_set = true;
            }

            return (UInt64)Marshal.GetIUnknownForObject(new FindReferenceTree());
        }
        /// <summary>
        /// Returns the handle of a visible child window hosting this page at the given position and
        /// size inside parent. Off the UI thread it returns IntPtr.Zero. A second call returns the
        /// existing handle and keeps the first callback.
        /// </summary>
        public IntPtr CreateTree(IntPtr parent, IntPtr IFindReferenceTreeCallback_callback, int x, int y, int width, int height)
        {
            if (!ThreadHelper.CheckAccess())
                return IntPtr.Zero;

            if (hwnd_source != null)
                return hwnd_source.Handle;

            hwnd_source = new HwndSource(new HwndSourceParameters("va findref")
            {
                WindowStyle = WS_CHILD | WS_VISIBLE,
                PositionX = x,
                PositionY = y,
                Width = width,
                Height = height,
                ParentWindow = parent
            });

            // The callback wrapper must exist before OnTreeCreated, because
            // UpdateDoHighlightSetting asks it for the highlight setting and would otherwise
            // default to true.
            frt_callback = new FindReferenceTreeCallback(IFindReferenceTreeCallback_callback);
            hwnd_source.RootVisual = this;
            OnTreeCreated();
            return hwnd_source.Handle;
        }

        /// <summary>
        /// Stops any pending filter timer, detaches the page from its window and disposes the
        /// window, swallowing exceptions. Because hwnd_source ends up null, a later CreateTree
        /// builds a new window.
        /// </summary>
        public void DestroyTree()
        {
            if (!ThreadHelper.CheckAccess())
                return;

            try
            {
                CancelFilterTypingDelay();
                if (hwnd_source != null)
                {
                    hwnd_source.RootVisual = null;
                    hwnd_source.Dispose();
                    hwnd_source = null;
                }
            }
            catch { }
            // With the callback dropped, native notifications made through frt_callback?. become
            // no-ops.
            frt_callback = null;
        }

        /// <summary>
        /// Bring-into-view requests raised while focusing are marked handled without scrolling, so
        /// focusing the tree keeps its current scroll position.
        /// </summary>
        public void SetFocus()
        {
            if (!ThreadHelper.CheckAccess())
                return;

            try
            {
                suppress_RequestBringIntoView_handled = true;
                Keyboard.Focus(tree);
            }
            finally
            {
                suppress_RequestBringIntoView_handled = false;
            }
        }

        /// <summary>
        /// Icons are rendered for a specific DPI, so the icon cache is emptied and the font size,
        /// which depends on DPI, is recomputed.
        /// </summary>
        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            ClearCaches(false, true);
            UpdateCurrentFont();
            base.OnDpiChanged(oldDpi, newDpi);
        }

        /// <summary>
        /// Must run on the UI thread. The shell services are fetched synchronously through
        /// JoinableTaskFactory.Run. ReadCollapsedState runs last: it reads the mode from the
        /// registry and then the config file, and a version 2 config overrides the registry mode.
        /// </summary>
        public FindReferenceTree()
        {
            ThreadHelper.ThrowIfNotOnUIThread(".ctor");

            VAService = VaManagedService.Get();

            ImageService = ThreadHelper.JoinableTaskFactory.Run(async () => await VaServiceProvider.GetServiceAsync(typeof(SVsImageService))) as IVsImageService2;
            FontAndColorStorage = ThreadHelper.JoinableTaskFactory.Run(async () => await VaServiceProvider.GetServiceAsync(typeof(SVsFontAndColorStorage))) as IVsFontAndColorStorage;
            VsSolution = ThreadHelper.JoinableTaskFactory.Run(async () => await VaServiceProvider.GetServiceAsync(typeof(SVsSolution))) as IVsSolution2;

            config_filename = new Lazy<string>(() => FindRefPaths.GetSolutionConfigPath(VsSolution, true));

            InitializeComponent();

            splitter.DragCompleted += Splitter_DragCompleted;
            LoadSplitViewRatio();

            // Clears only the color cache and fires the service's colors-changed notification;
            // there are no items yet to refresh icons or inlines on.
            ClearCaches(true);
            UpdateCurrentFont();
            ReadCollapsedState();
        }

        #endregion IFindReferenceTree Implementation

        #region Events

        /// <summary>
        /// Runs when each item's container loads: it stretches the middle column of a three-column
        /// template grid and sizes the last column to its content, completes any pending selection
        /// for this item, and paints the selected background.
        /// </summary>
        private void TreeViewItem_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (e.Source is TreeViewItem tvi)
            {
                if (AssistExtensions.FindVisualChild<Grid>(tvi, null, 1) is Grid g &&
                    g.ColumnDefinitions.Count == 3)
                {
                    g.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                    g.ColumnDefinitions[2].Width = GridLength.Auto;
                }

                if (tvi.DataContext is FindReferenceTreeItem item && ReferenceEquals(item, _pendingSelectedItem))
                {
                    tvi.IsSelected = true;
                    tvi.BringIntoView();
                    _pendingSelectedItem = null;
                }

                UpdateTreeViewItemBackgroundColor(tvi, true);
            }
        }

        private void OnTreeCreated()
        {
            UpdateDoHighlightSetting();
            RefreshWindow();
        }

        /// <summary>
        /// Replaces the default scroll request. The handler marks it handled and issues its own
        /// BringIntoView with a rectangle that extends far to both sides of the item and is only as
        /// tall as the item's own border, not its expanded subtree.
        /// </summary>
        private void TreeViewItem_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            if (suppress_RequestBringIntoView)
                return;

            e.Handled = true;

            if (suppress_RequestBringIntoView_handled)
                return;

            // Set before the nested BringIntoView so the request it raises returns at the first
            // check instead of recursing.
            suppress_RequestBringIntoView = true;
            try
            {
                if ((sender as TreeViewItem ?? e.Source as TreeViewItem ?? e.OriginalSource as TreeViewItem) is TreeViewItem tvi)
                {
                    tvi.BringIntoView(new Rect(
                        -Int32.MaxValue / 4.0,
                        0,
                        tvi.ActualWidth + Int32.MaxValue / 4,
                        AssistExtensions.FindBorder(tvi)?.ActualHeight ?? tvi.ActualHeight));
                }
            }
            finally
            {
                suppress_RequestBringIntoView = false;
            }
        }

        /// <summary>
        /// Cancels tooltips while they are disabled, loads an item's tooltip text only when it is
        /// about to open, and cancels it when that text is blank.
        /// </summary>
        private void TreeViewItem_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (!tooltips_enabled)
            {
                e.Handled = true;
                return;
            }

            FindReferenceTreeItem frti = FindReferenceTreeItem_from_sender(e.Source);

            if (frti != null)
            {
                frti.LoadToolTip();
                if (String.IsNullOrWhiteSpace(frti.ToolTip))
                    e.Handled = true;
            }
        }

        public void EnableToolTips(bool enable = true) => tooltips_enabled = enable;

        /// <summary>
        /// Remembers the open tooltip for CloseToolTip and gives it the environment font when one
        /// can be read.
        /// </summary>
        private void ToolTip_Opened(object sender, RoutedEventArgs e)
        {
            ToolTip tt = sender as ToolTip;

            current_tooltip.SetTarget(tt);
            if (tt != null)
            {
                if (GetCurrentFont() is (FontFamily font, double size))
                    (tt.FontFamily, tt.FontSize) = (font, size);
            }
        }

        private void ToolTip_Closed(object sender, RoutedEventArgs e)
        {
            current_tooltip.SetTarget(null);
        }

        private void CloseToolTip()
        {
            if (current_tooltip.TryGetTarget(out ToolTip tt) &&
                tt.IsOpen)
                tt.IsOpen = false;
        }

        /// <summary>
        /// Maps the sender of an event to its item by walking up the item template. A StackPanel
        /// steps to its parent, and a ContainerVisual inside a Viewbox steps to the Viewbox's
        /// parent. A ContentPresenter inside a Border inside a Grid inside a TreeViewItem then
        /// yields that item's DataContext. Anything else returns null.
        /// </summary>
        private FindReferenceTreeItem FindReferenceTreeItem_from_sender(object sender)
        {
            if (sender is FindReferenceTreeItem frti)
                return frti;

            if (sender is TreeViewItem tvi)
                return tvi.DataContext as FindReferenceTreeItem;

            if (sender is StackPanel sp)
                sender = VisualTreeHelper.GetParent(sp);

            if (sender is ContainerVisual cv &&
                VisualTreeHelper.GetParent(cv) is Viewbox vb)
                sender = VisualTreeHelper.GetParent(vb);

            if (sender is ContentPresenter cp &&
                VisualTreeHelper.GetParent(cp) is Border brd &&
                VisualTreeHelper.GetParent(brd) is Grid grd &&
                VisualTreeHelper.GetParent(grd) is TreeViewItem itm)
                return itm.DataContext as FindReferenceTreeItem;

            return null;
        }

        /// <summary>
        /// The icon refresh is queued at Normal priority rather than run inline.
        /// </summary>
        private void TreeViewItem_RefreshIcon(object sender)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TreeViewItem_RefreshIcon));

            if (FindReferenceTreeItem_from_sender(sender) is FindReferenceTreeItem frti)
                _ = Dispatcher.InvokeAsync(() => frti.RefreshIcon(), DispatcherPriority.Normal);
        }

        /// <summary>
        /// Creates one frozen brush per theme key from the current theme color and reuses it until
        /// the cache is cleared.
        /// </summary>
        private Brush GetColor(ThemeResourceKey color)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(GetColor));

            if (!colors_cache.TryGetValue(color, out Brush bru))
            {
                bru = new SolidColorBrush(AssistExtensions.ToMediaColor(VSColorTheme.GetThemedColor(color)));
                bru.Freeze();
                colors_cache[color] = bru;
            }

            return bru;
        }

        /// <summary>
        /// With only_if_selected, unselected items are left alone. A selected item gets the active
        /// or inactive selection color depending on IsSelectionActive. Clearing the local value
        /// lets an unselected item fall back to its template background.
        /// </summary>
        private void UpdateTreeViewItemBackgroundColor(TreeViewItem item, bool only_if_selected = false)
        {
            if (item == null)
                return;

            if (!item.IsSelected && only_if_selected)
                return;

            if (AssistExtensions.FindBorder(item) is not Border border)
                return;

            if (item.IsSelected)
                border.Background = GetColor(item.IsSelectionActive
                    ? TreeViewColors.SelectedItemActiveColorKey
                    : TreeViewColors.SelectedItemInactiveColorKey);
            else
                border.ClearValue(Border.BackgroundProperty);
        }

        /// <summary>
        /// Selected is a routed event that bubbles through ancestor TreeViewItems, so marking it
        /// handled stops parent containers from also scrolling themselves into view.
        /// </summary>
        private void TreeViewItem_OnSelected(object sender, RoutedEventArgs e)
        {
            var tvitem = sender as TreeViewItem;
            tvitem?.BringIntoView();
            e.Handled = true;

            UpdateTreeViewItemBackgroundColor(tvitem);
            CloseToolTip();
            TreeViewItem_RefreshIcon(sender);
        }

        private void TreeViewItem_OnUnselected(object sender, RoutedEventArgs e)
        {
            var tvitem = sender as TreeViewItem;
            // Drops the pending selection if it was this item, so SelectedItem stops reporting it.
            if (ReferenceEquals(tvitem?.DataContext as FindReferenceTreeItem, _pendingSelectedItem))
                _pendingSelectedItem = null;

            UpdateTreeViewItemBackgroundColor(tvitem);
            CloseToolTip();
            TreeViewItem_RefreshIcon(sender);
        }

        private void TreeViewItem_GotFocus(object sender, RoutedEventArgs e) =>
            UpdateTreeViewItemBackgroundColor(sender as TreeViewItem, true);

        private void TreeViewItem_LostFocus(object sender, RoutedEventArgs e) =>
            UpdateTreeViewItemBackgroundColor(sender as TreeViewItem, true);


        /// <summary>
        /// Loaded and Unloaded subscribe and unsubscribe the same shell color and settings
        /// handlers, and keep s_FindReferences in step.
        /// </summary>
        private void TreeView_Loaded(object sender, RoutedEventArgs e)
        {
            s_FindReferences.Add(this);
            Community.VisualStudio.Toolkit.VS.Events.ShellEvents.EnvironmentColorChanged += this.ShellEvents_EnvironmentColorChanged;
            VAService.Settings.OnSettingsChanged += OnSettingsChanged;
        }

        private void TreeView_Unloaded(object sender, RoutedEventArgs e)
        {
            Community.VisualStudio.Toolkit.VS.Events.ShellEvents.EnvironmentColorChanged -= this.ShellEvents_EnvironmentColorChanged;
            VAService.Settings.OnSettingsChanged -= OnSettingsChanged;
            s_FindReferences.Remove(this);
        }

        /// <summary>
        /// Closes the tooltip when keyboard focus moves to something other than this page or an
        /// item, then refreshes the selected item's icon and repaints the native window.
        /// </summary>
        private void TreeView_FocusChanged(object sender, RoutedEventArgs e)
        {
            if (e is KeyboardFocusChangedEventArgs kfce &&
                !ReferenceEquals(kfce.NewFocus, this) &&
                !(kfce.NewFocus is TreeViewItem))
                CloseToolTip();
            TreeViewItem_RefreshIcon(tree.SelectedItem);
            RefreshWindow();
        }

        /// <summary>
        /// e.Handled takes the result of DoAction. It stays false when no item is found under the
        /// sender or when IfSelected yields null.
        /// </summary>
        private void TreeViewItem_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            FindReferenceTreeItem frti = FindReferenceTreeItem_from_sender(sender);
            e.Handled = (frti != null ? AssistExtensions.IfSelected(frti)?.DoAction() : null) ?? false;
        }

        /// <summary>
        /// Return runs the item's action. Letters A to Z are forwarded to the native side as
        /// virtual-key codes, and are handled only if it says so. Space toggles expansion of a
        /// folder and is always handled, so the TreeView never sees it. Other keys pass through.
        /// </summary>
        private void TreeViewItem_KeyDown(object sender, KeyEventArgs e)
        {
            CloseToolTip();

            if (e.Key == Key.Return)
            {
                FindReferenceTreeItem frti_return = FindReferenceTreeItem_from_sender(sender);
                e.Handled = (frti_return != null ? AssistExtensions.IfSelected(frti_return)?.DoAction() : null) ?? false;
            }
            else if (Key.A <= e.Key && e.Key <= Key.Z)
                e.Handled = frt_callback?.OnTreeKeyDown(KeyInterop.VirtualKeyFromKey(e.Key)) ?? false;
            else if (e.Key == Key.Space)
            {
                if (FindReferenceTreeItem_from_sender(sender) is FindReferenceTreeItem frti &&
                    frti.IsFolder)
                    frti.IsExpanded = !frti.IsExpanded;

                e.Handled = true;
            }
        }

        private void tree_KeyDown(object sender, KeyEventArgs e) => TreeViewItem_KeyDown(sender, e);

        /// <summary>
        /// Invalidates the whole native child window and erases its background.
        /// </summary>
        private void RefreshWindow()
        {
            if (hwnd_source != null)
                NativeMethods2.InvalidateRect(hwnd_source.Handle, IntPtr.Zero, true);
        }
        #endregion Events

        #region Public Methods
        /// <summary>
        /// Raising dont_save makes each IsExpanded change skip saving while still counting in
        /// OnIsExpandedChanged, so only one save happens at the end. With only_file_nodes, only
        /// folders of type file are touched.
        /// </summary>
        public void ExpandOrCollapseNodes(bool expand, bool only_file_nodes)
        {
            if (!ThreadHelper.CheckAccess())
                return;

            try
            {
                ++collapsed_nodes_changes_dont_save;

                AssistExtensions.ForEachDescendant<FindReferenceTreeItem>(this, item =>
                {
                    if (!item.IsFolder)
                        return;

                    if (only_file_nodes &&
                        item.Type != FindReferenceTreeItemType.file)
                        return;

                    item.IsExpanded = expand;
                }, true);
            }
            finally
            {
                --collapsed_nodes_changes_dont_save;
            }

            SaveCollapsedState();
        }

        /// <summary>
        /// A registry DWORD comes back as int and is cast through uint to the enum. Any registry
        /// failure leaves the current mode unchanged before the config file is read.
        /// </summary>
        private void ReadCollapsedState()
        {
            try
            {
                if (Registry.GetValue(
                        varegkey.Value,
                        LastMaintainCollapsedStateMode_reg,
                        null) is int stored_mode)
                    maintain_collapsed_state_mode = (MaintainCollapsedStateConstant)(uint)stored_mode;
            }
            catch { }

            ReadFindRefConfig();
        }

        /// <summary>
        /// A missing or non-integer value leaves the default of 0.5. The loaded ratio is not
        /// clamped here; ApplySplitViewRatio clamps it before use.
        /// </summary>
        private void LoadSplitViewRatio()
        {
            splitViewTreeRatio = DefaultSplitViewRatio;

            try
            {
                object raw = Registry.GetValue(varegkey.Value, SplitViewRatioReg, null);
                if (raw is int permille)
                    splitViewTreeRatio = permille / SplitViewRatioScale;
            }
            catch
            {
                splitViewTreeRatio = DefaultSplitViewRatio;
            }
        }

        /// <summary>
        /// NaN and infinity fall back to the default, and other values are bounded. For example,
        /// 0.03 becomes 0.1, 0.95 becomes 0.9, and 0.4 is kept.
        /// </summary>
        private double ClampSplitViewRatio(double ratio)
        {
            if (Double.IsNaN(ratio) || Double.IsInfinity(ratio))
                return DefaultSplitViewRatio;

            if (ratio < MinSplitViewRatio)
                return MinSplitViewRatio;

            if (ratio > MaxSplitViewRatio)
                return MaxSplitViewRatio;

            return ratio;
        }

        /// <summary>
        /// Saves only while both the splitter and the text box are shown, since otherwise the row
        /// heights do not reflect a user choice. For example, a tree row of 300 and a text row of
        /// 100 give 300 / 400 = 0.75, stored as 750. A zero total is skipped to avoid dividing by
        /// zero.
        /// </summary>
        private void SaveSplitViewRatio()
        {
            AssistExtensions.RunOnMainThread(() =>
            {
                if (splitter.Visibility != Visibility.Visible ||
                    llmResultTextBox.Visibility != Visibility.Visible)
                    return;

                double treeH = TreeRow.ActualHeight;
                double collH = TextBoxRow.ActualHeight;
                double total = treeH + collH;
                if (total <= 0)
                    return;

                double ratio = ClampSplitViewRatio(treeH / total);
                splitViewTreeRatio = ratio;

                int permille = (int)Math.Round(ratio * SplitViewRatioScale);
                try
                {
                    Registry.SetValue(
                        varegkey.Value,
                        SplitViewRatioReg,
                        permille,
                        RegistryValueKind.DWord);
                }
                catch { }
            });
        }

        /// <summary>
        /// The two rows become star heights summing to 1. For example, a ratio of 0.75 gives 0.75*
        /// for the tree and 0.25* for the text box.
        /// </summary>
        private void ApplySplitViewRatio()
        {
            splitViewTreeRatio = ClampSplitViewRatio(splitViewTreeRatio);
            double textboxRatio = 1.0 - splitViewTreeRatio;
            TreeRow.Height = new GridLength(splitViewTreeRatio, GridUnitType.Star);
            TextBoxRow.Height = new GridLength(textboxRatio, GridUnitType.Star);
        }

        private void Splitter_DragCompleted(object sender, DragCompletedEventArgs e) =>
            SaveSplitViewRatio();

        private static readonly System.Guid GUID_VsEnvironmentFontCategory =
            new System.Guid("1F987C00-E7C4-4869-8A17-23FD602268B0");

        private static readonly double FontSize_fallback = 12.0;

        /// <summary>
        /// Unless forced, it skips while saving is suppressed, when nothing changed since the last
        /// save, or when the mode is not continuous. A forced call always writes, and the change
        /// counter is then marked as saved.
        /// </summary>
        private void SaveCollapsedState(bool force = false)
        {
            if (!force)
            {
                if (collapsed_nodes_changes_dont_save > 0)
                    return;

                if (collapsed_nodes_changes == collapsed_nodes_changes_at_last_save)
                    return;

                if (maintain_collapsed_state_mode != MaintainCollapsedStateConstant.mode_enabled_continuous)
                    return;
            }

            SaveFindRefConfig();

            collapsed_nodes_changes_at_last_save = collapsed_nodes_changes;
        }

        /// <summary>
        /// Persisted by DataContractSerializer. Reading accepts only version 2; any other version
        /// leaves the in-memory state untouched.
        /// </summary>
        [Serializable]
        [DataContract]
        private class findref_config
        {
            [DataMember, DefaultValue(2)]
            public int version = 2;
            [DataMember, DefaultValue(MaintainCollapsedStateConstant.mode_enabled_continuous)]
            public MaintainCollapsedStateConstant maintain_collapsed_state_mode;
            [DataMember]
            public HashSet<string> collapsed_nodes;
            [DataMember]
            public List<string> filter_history = null;
        }

        /// <summary>
        /// Reads the file as Unicode, letting a byte-order mark pick the actual encoding. For a
        /// version 2 config it replaces the mode, collapsed set and filter history. The change
        /// counter is advanced and marked saved together, so the loaded set does not count as an
        /// unsaved edit. Any failure is swallowed and leaves the current state.
        /// </summary>
        private void ReadFindRefConfig()
        {
            try
            {
                string file = config_filename.Value;

                if (String.IsNullOrWhiteSpace(file))
                    return;

                if (!System.IO.File.Exists(file))
                    return;

                string content;
                using (var sr = new System.IO.StreamReader(file, Encoding.Unicode, true))
                    content = sr.ReadToEnd();

                var s = new System.IO.StringReader(content);
                var rs = new XmlReaderSettings() { CloseInput = true };
                findref_config config;
                using (var xr = System.Xml.XmlReader.Create(s, rs))
                {
                    config = new DataContractSerializer(typeof(findref_config)).ReadObject(xr) as findref_config;
                }

                if (config != null &&
                    config.version == 2)
                {
                    maintain_collapsed_state_mode = config.maintain_collapsed_state_mode;

                    collapsed_nodes.Clear();
                    if (config.collapsed_nodes != null)
                        collapsed_nodes.UnionWith(config.collapsed_nodes);
                    last_config = config;
                    ++collapsed_nodes_changes;
                    collapsed_nodes_changes_at_last_save = collapsed_nodes_changes;

                    filter_history.Clear();
                    if (config.filter_history != null)
                        filter_history.AddRange(config.filter_history);
                }
            }
            catch { }
        }

        /// <summary>
        /// The config last read, or last written with collapsed state; saves that only update the
        /// history reuse its collapsed section.
        /// </summary>
        private findref_config last_config = null;

        /// <summary>
        /// With save_collapsed_state false, as history updates use it, the mode and collapsed nodes
        /// come from last_config, or the default mode and no nodes when none exists. Only the
        /// filter history then reflects current memory. Errors are swallowed.
        /// </summary>
        private void SaveFindRefConfig(bool save_collapsed_state = true)
        {
            try
            {
                string file = config_filename.Value;

                if (String.IsNullOrWhiteSpace(file))
                    return;

                var config = new findref_config();

                if (save_collapsed_state)
                {
                    config.maintain_collapsed_state_mode = maintain_collapsed_state_mode;
                    config.collapsed_nodes = new HashSet<string>(collapsed_nodes);
                    last_config = config;
                }
                else
                {
                    config.maintain_collapsed_state_mode = last_config?.maintain_collapsed_state_mode ?? default_maintain_collapsed_state_mode;
                    config.collapsed_nodes = last_config?.collapsed_nodes;
                }

                config.filter_history = filter_history;

                StringBuilder content = new StringBuilder();
                var ws = new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true };
                using (var xw = System.Xml.XmlWriter.Create(content, ws))
                {
                    new DataContractSerializer(config.GetType()).WriteObject(xw, config);
                }

                FindRefPaths.WriteFileIfChanged(file, content.ToString(), Encoding.Unicode);
            }
            catch { }
        }

        /// <summary>
        /// The mode is written as a DWORD next to the split ratio, and ReadCollapsedState reads it
        /// back.
        /// </summary>
        private void SaveMaintainCollapsedStateMode()
        {
            try
            {
                Registry.SetValue(
                    varegkey.Value,
                    LastMaintainCollapsedStateMode_reg,
                    (uint)maintain_collapsed_state_mode,
                    RegistryValueKind.DWord);
            }
            catch { }
        }

        /// <summary>
        /// Counts a change only if the set was not already empty.
        /// </summary>
        private void ClearCollapsedState()
        {
            if (collapsed_nodes.Count > 0)
            {
                collapsed_nodes.Clear();
                ++collapsed_nodes_changes;
            }
        }

        /// <summary>
        /// Rebuilds the set from the tree by recording every container that is currently collapsed,
        /// and counts one more change if any were found.
        /// </summary>
        private void FillCollapsedState()
        {
            ClearCollapsedState();

            AssistExtensions.ForEachDescendant<FindReferenceTreeItem>(this, i =>
            {
                if (i is FindReferenceTreeItemWithChildren frtwc &&
                    !frtwc.IsExpanded)
                    _ = collapsed_nodes.Add(frtwc.collapsed_node_key);
            }, true);

            if (collapsed_nodes.Count > 0)
                ++collapsed_nodes_changes;
        }

        /// <summary>
        /// Expands every container whose key is absent and collapses the rest. Saves are suppressed
        /// because the state comes from the set itself.
        /// </summary>
        private void ApplyCollapsedState()
        {
            ++collapsed_nodes_changes_dont_save;
            try
            {
                AssistExtensions.ForEachDescendant<FindReferenceTreeItem>(this, i =>
                {
                    if (i is FindReferenceTreeItemWithChildren frtwc)
                        frtwc.IsExpanded = !collapsed_nodes.Contains(frtwc.collapsed_node_key);
                }, true);
            }
            finally
            {
                --collapsed_nodes_changes_dont_save;
            }
        }

        public MaintainCollapsedStateConstant GetMaintainCollapsedStateMode() => maintain_collapsed_state_mode;
        public bool HasMaintainCollapsedState() => collapsed_nodes.Count > 0;

        /// <summary>
        /// Switching to continuous mode snapshots the current tree, while switching to disabled or
        /// manual mode empties the set; each switch writes the mode and forces a config save.
        /// update snapshots only in manual mode, clear always empties and saves, and apply reshapes
        /// the tree and marks the counter as saved so no write follows. Repeating the current mode
        /// does nothing.
        /// </summary>
        public void DoMaintainCollapsedStateAction(MaintainCollapsedStateConstant action)
        {
            if (!ThreadHelper.CheckAccess())
                return;
            switch (action)
            {
                case MaintainCollapsedStateConstant.mode_enabled_continuous:
                    if (maintain_collapsed_state_mode != action)
                    {
                        FillCollapsedState();
                        maintain_collapsed_state_mode = action;
                        SaveMaintainCollapsedStateMode();
                        SaveCollapsedState(true);
                    }
                    break;
                case MaintainCollapsedStateConstant.mode_disabled:
                case MaintainCollapsedStateConstant.mode_enabled_manual:
                    if (maintain_collapsed_state_mode != action)
                    {
                        ClearCollapsedState();
                        maintain_collapsed_state_mode = action;
                        SaveMaintainCollapsedStateMode();
                        SaveCollapsedState(true);
                    }
                    break;
                case MaintainCollapsedStateConstant.update:
                    if (maintain_collapsed_state_mode == MaintainCollapsedStateConstant.mode_enabled_manual)
                    {
                        FillCollapsedState();
                        SaveMaintainCollapsedStateMode();
                        SaveCollapsedState(true);
                    }
                    break;
                case MaintainCollapsedStateConstant.clear:
                    ClearCollapsedState();
                    SaveMaintainCollapsedStateMode();
                    SaveCollapsedState(true);
                    break;
                case MaintainCollapsedStateConstant.apply:
                    ApplyCollapsedState();
                    collapsed_nodes_changes_at_last_save = collapsed_nodes_changes;
                    break;
            }
        }

        /// <summary>
        /// Called as an item decides its initial expansion: in any mode except disabled, an item
        /// whose key is in the set starts collapsed. A blank key never matches.
        /// </summary>
        internal void OnInitIsExpanded(string key, ref bool isExpanded)
        {
            if (!ThreadHelper.CheckAccess())
                return;

            if (maintain_collapsed_state_mode == MaintainCollapsedStateConstant.mode_disabled)
                return;

            if (!String.IsNullOrWhiteSpace(key) &&
                collapsed_nodes.Contains(key))
                isExpanded = false;
        }

        /// <summary>
        /// Only continuous mode records toggles. HashSet Add and Remove report whether the set
        /// changed, so expanding an item not in the set, or collapsing one already in it, neither
        /// counts nor saves.
        /// </summary>
        internal void OnIsExpandedChanged(string key, bool isExpanded)
        {
            if (!ThreadHelper.CheckAccess())
                return;

            if (maintain_collapsed_state_mode != MaintainCollapsedStateConstant.mode_enabled_continuous)
                return;

            bool changed;
            if (isExpanded)
                changed = collapsed_nodes.Remove(key);
            else
                changed = collapsed_nodes.Add(key);

            if (changed)
            {
                ++collapsed_nodes_changes;
                SaveCollapsedState();
            }
        }
        /// <summary>
        /// True only when highlighting is requested and the filter produced at least one word.
        /// </summary>
        internal bool is_filter_keywords_highlighter_active => highlight_filter_keywords && (filter_highlight_words?.Count ?? 0) > 0;

        public void CancelFilterTypingDelay()
        {
            filter_typing_delay_timer?.Stop();
            filter_typing_delay_timer = null;
        }

        /// <summary>
        /// Normalizes the text by trimming and lower-casing it, with null treated as empty, and
        /// returns early when both the text and the highlight flag match what is already applied.
        /// In delayed mode it stores the text and starts a 500 ms background timer; any earlier
        /// timer was already cancelled, and the tick calls again undelayed. Otherwise it rebuilds
        /// the keyword lists and installs a hide predicate.
        /// </summary>
        public void SetFilter(string filter /* "keywords" */, bool highlight_filter_keywords, bool delayed = false)
        {
            if (!ThreadHelper.CheckAccess())
                return;

            CancelFilterTypingDelay();

            var filter_ = filter?.Trim().ToLowerInvariant();
            if (last_filter == filter_ &&
                this.highlight_filter_keywords == highlight_filter_keywords)
                return;

            if (delayed)
            {
                pending_filter = filter_;
                filter_typing_delay_timer = new DispatcherTimer(DispatcherPriority.Background);
                filter_typing_delay_timer.Interval = filter_typing_delay;
                filter_typing_delay_timer.Tick += (object s, EventArgs e) =>
                {
                    CancelFilterTypingDelay();
                    SetFilter(filter, highlight_filter_keywords, false);
                };
                filter_typing_delay_timer.Start();
            }
            else
            {
                last_filter = filter_;

                this.highlight_filter_keywords = highlight_filter_keywords;

                filter_keywords.Clear();

                if (!String.IsNullOrEmpty(filter_))
                    filter_highlight_words = filter_.Split(new char[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                else
                    filter_highlight_words = null;

                if (String.IsNullOrEmpty(filter_))
                    UpdateFilter(this, null);
                else if (filter_.IndexOfAny(new char[] { ',', ' ', '\t' }) == -1)
                {
                    filter_keywords.Add(filter_);
                    UpdateFilter(this, (frti) => frti.Text.IndexOf(filter_, StringComparison.OrdinalIgnoreCase) == -1);
                }
                else
                {
                    // "func1,func2 param"
                    List<string[]> filters = new List<string[]>();
                    var d = new List<string>();
                    foreach (var i in filter_.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        filters.Add(i.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
                        d.AddRange(filters.Last());
                    }
                    filter_keywords.AddRange(d.Distinct());
                    UpdateFilter(this, (frti) =>
                    {
                        var text = frti.Text;

                        foreach (var fts in filters)
                        {
                            bool all = true;

                            foreach (var word in fts)
                            {
                                if (text.IndexOf(word, StringComparison.OrdinalIgnoreCase) == -1)
                                {
                                    all = false;
                                    break;
                                }
                            }

                            if (all)
                                return false;
                        }

                        return true;
                    });
                }
            }
        }

        /// <summary>
        /// Stores the predicate that items consult when updating their filtered state, then reruns
        /// the filter over the whole tree.
        /// </summary>
        internal void UpdateFilter(FindReferenceTree tree, Func<FindReferenceTreeItem, bool> filter_out_func)
        {
            current_filter_out_func = filter_out_func;
            UpdateFilter(tree);
        }

        /// <summary>
        /// Flushes queued ghost items first so every item is in a Children collection before the
        /// walk. Visits with a negative level only reset that item's filtered-out child count;
        /// other visits recompute the item's flag and count it against its parent.
        /// </summary>
        internal void UpdateFilter(FindReferenceTree frtree)
        {
            FlushGhostItems();

            frtree.FilteredOutChildrenCount = 0;

            AssistExtensions.ForEachDescendantWithDepth<FindReferenceTreeItem>(frtree, (item, level) =>
            {
                if (level < 0)
                {
                    item.FilteredOutChildrenCount = 0;
                    return;
                }

                item.UpdateIsFilteredOut();
                if (item.IsFilteredOut)
                    ++item.Parent.FilteredOutChildrenCount;
            }, false);

            RefreshFilter();
            UpdateCounts();

            if (Children.Count > 0)
            {
                // Deferred at Background priority so it runs after the view has refreshed: it
                // scrolls to the next visible item, moves the selection off an item that is now
                // hidden via GotoNextItem, and repaints the selection background.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    AssistExtensions.FindNextVisible<FindReferenceTreeItem>(this, frtree.SelectedItem ?? Children.FirstOrDefault(), true)?.tvitem?.BringIntoView();

                    if ((frtree.tree.SelectedItem ?? _pendingSelectedItem) is FindReferenceTreeItem frti_selected &&
                        frti_selected.IsFilteredOut)
                        GotoNextItem();

                    UpdateTreeViewItemBackgroundColor(SelectedItem?.tvitem);
                }, DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Assigning Filter makes the root view re-evaluate every item against the predicate.
        /// During a search this is postponed and done once in OnSearchComplete.
        /// </summary>
        public void RefreshFilter()
        {
            if (!search_in_progress)
                CollectionViewSource.GetDefaultView(tree.ItemsSource).Filter = IsFilteredOut_pred;
            else
                postponed_root_filter_refresh = true;
        }

        /// <summary>
        /// Records the text the user committed: the pending text when the timer is still running,
        /// otherwise the applied text. A zero interval makes the running timer fire at its next
        /// opportunity instead of waiting out the delay.
        /// </summary>
        public void OnFilterReturnKeyPressed()
        {
            SetFocus();
            UpdateFilterHistory(filter_typing_delay_timer?.IsEnabled == true ? pending_filter : last_filter);
            if (filter_typing_delay_timer?.IsEnabled == true)
                filter_typing_delay_timer.Interval = TimeSpan.Zero;
        }

        /// <summary>
        /// Blank text is ignored. A case-insensitive match already at the front does nothing.
        /// Otherwise any match is removed, the text is inserted first, and the list is trimmed to
        /// 10. For example, [x, y, z] plus "y" becomes [y, x, z].
        /// </summary>
        private void UpdateFilterHistory(string filter, bool save = true)
        {
            filter = filter?.Trim();
            if (String.IsNullOrWhiteSpace(filter))
                return;

            int idx = filter_history.FindIndex(s => String.Equals(s, filter, StringComparison.OrdinalIgnoreCase));
            if (idx == 0)
                return;

            if (idx != -1)
                filter_history.RemoveAt(idx);

            filter_history.Insert(0, filter);

            if (filter_history.Count > max_filter_history_size)
                filter_history.RemoveRange(max_filter_history_size, filter_history.Count - max_filter_history_size);

            if (save)
                SaveFindRefConfig(false);
        }

        public void ClearFilterHistory()
        {
            if (filter_history.Count == 0)
                return;

            filter_history.Clear();
            SaveFindRefConfig(false);
        }

        public string[] GetFilterHistory() => filter_history.ToArray();

        /// <summary>
        /// Either part can be skipped: add operations pass update_counts false to report the stored
        /// totals without walking the tree again.
        /// </summary>
        public void UpdateCounts(bool update_counts = true, bool update_ui = true)
        {
            if (update_counts)
                (total_items_count, total_filtered_out_items_count) = AssistExtensions.CountVisibleItems(this);

            if (update_ui)
                frt_callback?.OnCountsUpdated(total_items_count, total_filtered_out_items_count);
        }

        #endregion Public Methods

        #region Custom Colors

        /// <summary>
        /// Runs on theme, coloring or settings changes. It rereads the highlight setting, drops
        /// brushes and icons, advances the inline generation, refreshes every item's icon and
        /// inlines, reloads the font, and repaints the selection.
        /// </summary>
        private void ShellEvents_EnvironmentColorChanged()
        {
            UpdateDoHighlightSetting();
            ClearAllCaches();
            UpdateCurrentFont();
            UpdateTreeViewItemBackgroundColor(SelectedItem?.tvitem);
        }

        public void OnColoringSettingsChanged() => ShellEvents_EnvironmentColorChanged();

        private void OnSettingsChanged(object sender, EventArgs e) => ShellEvents_EnvironmentColorChanged();

        private void UpdateDoHighlightSetting() => do_highlight = frt_callback?.GetDoHighlight() ?? true;

        /// <summary>
        /// Queued ghost items are flushed first so that items not yet in the tree are refreshed
        /// too. Clearing colors also fires the service's colors-changed notification.
        /// </summary>
        private void ClearCaches(bool colors = false, bool icons = false, bool inlines = false)
        {
            FlushGhostItems();

            if (colors)
            {
                colors_cache.Clear();
                VaManagedService.Get()?.Settings?.FireColorsChanged();
            }
            if (icons)
                icon_cache.Clear();
            if (inlines)
                ++color_generation;

            if (icons || inlines)
            {
                AssistExtensions.ForEachDescendant<FindReferenceTreeItem>(this, item =>
                {
                    if (icons)
                        item.RefreshIcon();
                    if (inlines)
                        item.RefreshInlines();
                }, true);
            }
        }

        private void ClearAllCaches() => ClearCaches(true, true, true);

        #endregion Custom Colors

        #region Custom Fonts

        /// <summary>
        /// Converts a LOGFONT height, in device pixels at the system DPI, to WPF units of 1/96
        /// inch; the absolute value is taken because a negative height gives the character height.
        /// For example, -16 at 120 DPI gives 16 * 96 / 120 = 12.8.
        /// </summary>
        private static double FontSizeFromLOGFONTHeight(int lfHeight) => Math.Abs(lfHeight) * 96.0 / DpiAwareness.SystemDpiY;
        private static FontFamily FontFamily_fallback => new FontFamily("Segoe UI");

        /// <summary>
        /// Returns the environment font face and size when the stored face name is valid, non-empty
        /// and not Automatic and its height is nonzero. Otherwise it returns the theme's
        /// environment font resources, falling back to Segoe UI at 12. It returns null only when
        /// the category cannot be opened or an exception occurs. The category is always closed once
        /// it has been opened.
        /// </summary>
        private (FontFamily, double)? GetCurrentFont()
        {
            try
            {
                System.Guid category = GUID_VsEnvironmentFontCategory;
                if (FontAndColorStorage.OpenCategory(ref category, 5) == VSConstants.S_OK)
                {
                    try
                    {
                        FontInfo[] font_info = new FontInfo[1];
                        LOGFONTW[] logfont = new LOGFONTW[1];

                        var ret = FontAndColorStorage.GetFont(logfont, font_info);
                        if (ret != REGDB_E_KEYMISSING && ret == VSConstants.S_OK)
                        {
                            ref LOGFONTW logfont0 = ref logfont[0];
                            ref FontInfo font_info0 = ref font_info[0];

                            if (font_info0.bFaceNameValid != 0 &&
                                !String.IsNullOrEmpty(font_info0.bstrFaceName) &&
                                !String.Equals(font_info0.bstrFaceName, FontDefinition.Automatic.FamilyName))
                            {
                                double font_height = FontSizeFromLOGFONTHeight((int)logfont0.lfHeight);
                                if (font_height != 0)
                                    return (new FontFamily(font_info0.bstrFaceName), font_height);
                            }
                        }

                        return ((FindResource("VsFont.EnvironmentFontFamily") as FontFamily) ?? FontFamily_fallback,
                                FindResource("VsFont.EnvironmentFontSize") as double? ?? FontSize_fallback);
                    }
                    finally
                    {
                        _ = FontAndColorStorage.CloseCategory();
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Applies the font to the page, measures dummy_item with unlimited space so its desired
        /// size follows the new font, and then tells every item that ItemHeight changed.
        /// </summary>
        private void UpdateCurrentFont()
        {
            if (!ThreadHelper.CheckAccess())
                return;

            try
            {
                if (GetCurrentFont() is (FontFamily font, double size))
                {
                    (FontFamily, FontSize) = (font, size);

                    dummy_item.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));

                    AssistExtensions.ForEachDescendant<FindReferenceTreeItem>(this, item => item.OnPropertyChanged(nameof(FindReferenceTreeItem.ItemHeight)), true);
                }
            }
            catch { }
        }

        public BitmapSource DummyIcon => GetIcon(ICONIDX_REFERENCE);

        #endregion Custom Fonts

        #region Icons

        private static readonly int ICONIDX_REFERENCE = 23;

        /// <summary>
        /// Icons are cached per index and background key. The request asks the image service for a
        /// WPF bitmap 16 logical pixels square scaled to the page's DPI, so 144 DPI gives 24. A
        /// themed background is added only when bgcolor is given. StructSize must hold the struct's
        /// marshaled size. No moniker means a null result that is not cached; a null bitmap from
        /// the service is cached.
        /// </summary>
        internal BitmapSource GetIcon(int icon_index, ThemeResourceKey bgcolor = null)
        {
            var t = new Tuple<int, ThemeResourceKey>(icon_index, bgcolor);
            if (icon_cache.TryGetValue(t, out BitmapSource bms))
                return bms;

            ImageAttributes ia = new ImageAttributes();
            ia.ImageType = (uint)_UIImageType.IT_Bitmap;
            ia.Format = (uint)_UIDataFormat.DF_WPF;

            var dpi = VisualTreeHelper.GetDpi(this);

            ia.Dpi = (int)dpi.PixelsPerInchY;
            ia.LogicalWidth = ia.LogicalHeight = (16 * ia.Dpi) / 96;
            ia.Flags = (uint)(_ImageAttributesFlags.IAF_Size | _ImageAttributesFlags.IAF_Type | _ImageAttributesFlags.IAF_Format | _ImageAttributesFlags.IAF_Dpi);

            if (bgcolor != null)
            {
                ia.Background = AssistExtensions.ToArgb(AssistExtensions.ToMediaColor(VSColorTheme.GetThemedColor(bgcolor)));
                ia.Flags |= unchecked((uint)_ImageAttributesFlags.IAF_Background);
            }

            ia.StructSize = Marshal.SizeOf(ia.GetType());

            if (VAService.GetVaIconMoniker(icon_index) is not (Guid guid, int id))
                return null;

            var iuo = ImageService?.GetImage(new ImageMoniker() { Guid = guid, Id = id }, ia);
            object data = null;
            iuo?.get_Data(out data);

            bms = data as BitmapSource;
            // Freezing makes the cached bitmap immutable so it can be shared by every item that
            // shows it.
            if (bms?.CanFreeze == true)
                bms.Freeze();

            icon_cache.Add(t, bms);

            return bms;
        }

        #endregion Icons

        #region IChildren<FindReferenceTreeItem> Implementation
        /// <summary>
        /// Members that let the root stand in as parent of top-level items. GhostChildrenCount
        /// counts children whose add actions are still queued.
        /// </summary>
        public int GhostChildrenCount { get; set; }
        IChildren<FindReferenceTreeItem> IChildren<FindReferenceTreeItem>.Parent { get; set; }
        public FindReferenceTreeItemType Type { get; }
        public int FilteredOutChildrenCount { get; set; } = 0;
        public bool IsReference { get; } = false;
        #endregion IChildren<FindReferenceTreeItem> Implementation

        #region Add Reference

        /// <summary>
        /// Runs the queued add actions in order, each attaching its item to its parent's Children
        /// and decrementing the parent's ghost count. The visibility flag is reset even when
        /// nothing is queued.
        /// </summary>
        protected void FlushGhostItems()
        {
            ghost_items_were_visible = false;

            if (ghost_items.Count == 0)
                return;

            foreach (var hidden_item in ghost_items)
                hidden_item();

            ghost_items.Clear();
        }

        private readonly List<Action> ghost_items = new List<Action>();

        /// <summary>
        /// Prefix marking the reference where the search started; CopyText strips it again.
        /// </summary>
        public static readonly string findref_start_position_marker = " ► ";

        /// <summary>
        /// The reference is attached under the last file, else the last project, else the root.
        /// </summary>
        public void AddReference(string text, int image, int selected_image, bool set_parent_state, uint refid, bool is_findref_start_position)
        {
            if (!ThreadHelper.CheckAccess())
                return;

            if (is_findref_start_position)
                text = findref_start_position_marker + text;

            var item = new FindReferenceTreeItem(this, FindReferenceTreeItemType.reference, refid)
            {
                Parent = last_file ?? last_project ?? (IChildren<FindReferenceTreeItem>)this,
                Text = text,
                IconIndex = image
            };
            DoAddItem(item);
        }

        /// <summary>
        /// The file is attached under the last project or the root and becomes the parent of the
        /// references that follow. Counts are reported without recounting.
        /// </summary>
        public void AddFileReference(string text, int image, int selected_image, uint refid)
        {
            if (!ThreadHelper.CheckAccess())
                return;

            var item = new FindReferenceTreeItemWithChildren(this, FindReferenceTreeItemType.file, refid)
            {
                Parent = last_project ?? (IChildren<FindReferenceTreeItem>)this,
                Text = text,
                IconIndex = image
            };
            DoAddItem(item);
            last_file = item;

            UpdateCounts(false);
        }

        /// <summary>
        /// A new project group resets last_file, so references added before the next file attach
        /// directly to this project.
        /// </summary>
        public void AddProjectGroup(string text, int image, int selected_image, uint refid)
        {
            if (!ThreadHelper.CheckAccess())
                return;

            var item = new FindReferenceTreeItemWithChildren(this, FindReferenceTreeItemType.project, refid)
            {
                Parent = this,
                Text = text,
                IconIndex = image
            };
            DoAddItem(item);
            last_project = item;
            last_file = null;
        }

        /// <summary>
        /// References are attached at once. Filtered-out containers are queued, flushing first if a
        /// visible reference came since the last flush. Visible containers flush the queue and are
        /// attached immediately. For example, with hidden project P and hidden file F both queued
        /// and a visible reference R added to F, the next hidden file G first attaches P then F,
        /// and then queues G.
        /// </summary>
        private void DoAddItem(FindReferenceTreeItem item)
        {
            item.FinishConstruct();
            // The parent's ghost count is raised before the filter state is computed, and lowered
            // again only when the add action runs.
            ++item.Parent.GhostChildrenCount;

            item.UpdateAndPropagateIsFilteredOut(true);
            item.UpdateGlobalItemCounters();

            Action add_it = () =>
            {
                --item.Parent.GhostChildrenCount;
                item.Parent.Children.Add(item);
            };

            if (item.IsReference)
            {
                add_it();
                ghost_items_were_visible |= !item.IsFilteredOut;
            }
            else if (item.IsFilteredOut)
            {
                if (ghost_items_were_visible)
                    FlushGhostItems();
                ghost_items.Add(add_it);
            }
            else
            {
                FlushGhostItems();
                add_it();
            }

            ++items_added;

            if (items_added <= 5000)
                item.PrecacheInlines(false);
        }

        /// <summary>
        /// Flushes first so the special node follows every queued item. It skips the filter, the
        /// counters and the ghost queue.
        /// </summary>
        public void AddSearchSolutionNode(string text, int image, int selected_image)
        {
            if (!ThreadHelper.CheckAccess())
                return;

            FlushGhostItems();

            var item = new FindReferenceTreeItemSpecial(this, FindReferenceTreeItemType.special__search_solution)
            {
                Parent = this,
                Text = text,
                IconIndex = image
            };
            item.FinishConstruct();
            item.Parent.Children.Add(item);
        }

        /// <summary>
        /// Marshaled to the main thread because searches may report from elsewhere.
        /// </summary>
        public void OnSearchBegin()
        {
            AssistExtensions.RunOnMainThread(() =>
            {
                search_in_progress = true;
                RefreshWindow();
            });
        }

        /// <summary>
        /// Ends the search: it attaches any items still queued, applies a root filter refresh that
        /// was postponed, reports counts, focuses the tree and repaints.
        /// </summary>
        public void OnSearchComplete()
        {
            AssistExtensions.RunOnMainThread(() =>
            {
                search_in_progress = false;

                FlushGhostItems();

                if (postponed_root_filter_refresh)
                {
                    postponed_root_filter_refresh = false;
                    RefreshFilter();
                }

                UpdateCounts(false);

                SetFocus();
                RefreshWindow();
            });
        }
        #endregion Add Reference

        #region custom keyboard handling

        /// <summary>
        /// Depth-first, pre-order search that returns the first visual descendant of type T, or
        /// null when d is null or nothing matches.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject d) where T : DependencyObject
        {
            if (d == null)
                return default;

            int n = VisualTreeHelper.GetChildrenCount(d);

            for (int i = 0; i < n; ++i)
            {
                var child = VisualTreeHelper.GetChild(d, i);
                if (child is T t)
                    return t;

                var rec = FindDescendant<T>(child);
                if (rec != null)
                    return rec;
            }

            return default;
        }

        private ScrollViewer GetTreeScrollViewer() => FindDescendant<ScrollViewer>(tree);

        /// <summary>
        /// An item's container may not exist yet, so the work is retried at Loaded priority. Each
        /// retry scrolls the parent's container into view and updates layout, and up to 3 more
        /// attempts are made. When the container appears it is selected and scrolled to. Either way
        /// the item's action runs at the end.
        /// </summary>
        private void SelectAndBringIntoViewWhenReady(FindReferenceTreeItem target, int retries = 3)
        {
            _pendingSelectedItem = target;
            target.IsSelected = true;

            this.Dispatcher.BeginInvoke((System.Action)(() =>
            {
                if (target.tvitem != null)
                {
                    target.tvitem.IsSelected = true;
                    target.tvitem.BringIntoView();
                    _pendingSelectedItem = null;
                    target.DoAction();
                }
                else
                {
                    target.ParentItem?.tvitem?.BringIntoView();
                    tree.UpdateLayout();
                    if (retries > 0)
                        SelectAndBringIntoViewWhenReady(target, retries - 1);
                    else
                    {
                        _pendingSelectedItem = null;
                        target.DoAction();
                    }
                }
            }), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Finds the next walking item after the selection, or the first one when nothing is
        /// selected, and expands all of its ancestors so it can have a container. UpdateFilter also
        /// calls this when the selection becomes hidden.
        /// </summary>
        public void GotoNextItem()
        {
            if (!ThreadHelper.CheckAccess())
                return;

            FindReferenceTreeItem sel_frti = SelectedItem;

            FindReferenceTreeItem target = (sel_frti != null
                ? AssistExtensions.OtherDescendants<FindReferenceTreeItem>(this, sel_frti)
                : AssistExtensions.Descendants<FindReferenceTreeItem>(this)).FirstOrDefault(i => i.IsWalkingItem);

            if (target != null)
            {
                if (sel_frti != null)
                    sel_frti.IsSelected = false;

                FindReferenceTreeItem parent = target.ParentItem;
                while (parent is FindReferenceTreeItemWithChildren frtiwc)
                {
                    frtiwc.IsExpanded = true;
                    parent = parent.ParentItem;
                }

                tree.UpdateLayout();

                // If the target is the first walking item of the whole tree while a different item
                // was selected, as happens when the walk comes back to the start, the view scrolls
                // to the top so the target's container gets realized.
                var target2 = AssistExtensions.Descendants<FindReferenceTreeItem>(this).FirstOrDefault(i => i.IsWalkingItem);
                if (sel_frti != null && target == target2 && target != sel_frti)
                {
                    GetTreeScrollViewer()?.ScrollToHome();
                    tree.UpdateLayout();
                }

                SelectAndBringIntoViewWhenReady(target);
            }
        }

        /// <summary>
        /// Mirror of GotoNextItem using post-order walks, so it moves backwards; when it comes back
        /// around it scrolls to the end instead of the top.
        /// </summary>
        public void GotoPreviousItem()
        {
            if (!ThreadHelper.CheckAccess())
                return;

            FindReferenceTreeItem sel_frti = SelectedItem;

            FindReferenceTreeItem target = (sel_frti != null
                ? AssistExtensions.OtherPostOrderDescendants<FindReferenceTreeItem>(this, sel_frti)
                : AssistExtensions.DescendantsPostOrder<FindReferenceTreeItem>(this)).FirstOrDefault(i => i.IsWalkingItem);

            if (target != null)
            {
                if (sel_frti != null)
                    sel_frti.IsSelected = false;

                FindReferenceTreeItem parent = target.ParentItem;
                while (parent is FindReferenceTreeItemWithChildren frtiwc)
                {
                    frtiwc.IsExpanded = true;
                    parent = parent.ParentItem;
                }

                tree.UpdateLayout();

                var target2 = AssistExtensions.DescendantsPostOrder<FindReferenceTreeItem>(this).FirstOrDefault(i => i.IsWalkingItem);
                if (sel_frti != null && target == target2 && target != sel_frti)
                {
                    GetTreeScrollViewer()?.ScrollToEnd();
                    tree.UpdateLayout();
                }

                SelectAndBringIntoViewWhenReady(target);
            }
        }

        public void GoToSelectedItem() => AssistExtensions.RunOnMainThread(() => SelectedItem?.DoAction());
        #endregion custom keyboard handling

        #region Context Menue
        public void RemoveAllItems()
        {
            if (!ThreadHelper.CheckAccess())
                return;

            reset();
        }

        /// <summary>
        /// Restores the state for a new search. Queued ghost items are discarded without being run,
        /// and the counts are reported as recomputed over the now-empty tree.
        /// </summary>
        protected void reset()
        {
            Children.Clear();
            IsFilteredOut = true;
            FilteredOutChildrenCount = 0;
            items_added = 0;
            _pendingSelectedItem = null;
            search_in_progress = false;
            postponed_root_filter_refresh = false;
            last_file = null;
            last_project = null;
            ghost_items.Clear();
            ghost_items_were_visible = false;
            RefreshFilter();
            UpdateCounts();
        }

        /// <summary>
        /// Flattens the visible tree into text with one tab per level reported by the walk, under a
        /// first line that is either "Solution" or the selected item's text. Characters with codes
        /// 1 through 7 and the start-position marker are removed from the result.
        /// </summary>
        public string CopyText(bool start_with_selected_item)
        {
            if (!ThreadHelper.CheckAccess())
                return null;

            FlushGhostItems();

            StringBuilder ret = new StringBuilder();

            FindReferenceTreeItem start_item = null;

            if (start_with_selected_item)
                start_item = SelectedItem;

            if (start_item == null)
                ret.AppendLine("Solution");
            else
                ret.AppendLine(start_item.Text);

            AssistExtensions.ForEachDescendantWithDepth<FindReferenceTreeItem>(
                start_item ?? (IChildren<FindReferenceTreeItem>)this,
                (item, level) =>
                {
                    if (!item.IsFilteredOut && level >= 0)
                    {
                        ret.Append('\t', level);
                        ret.AppendLine(item.Text);
                    }
                }, true);

            foreach (var i in Enumerable.Range(1, 7))
                ret.Replace(((char)i).ToString(), "");

            ret.Replace(findref_start_position_marker, "");

            return ret.ToString();
        }

        /// <summary>
        /// Picks the next selection first: the previous visible sibling, else the next, else the
        /// parent. Special items are never removed. During a search, a folder that is the last
        /// sibling is kept, since later results may still be added to it.
        /// </summary>
        public void RemoveSelectedItem()
        {
            if (!ThreadHelper.CheckAccess())
                return;

            FlushGhostItems();

            var s = SelectedItem;
            if (s == null)
                return;

            FindReferenceTreeItem nsibling_item = AssistExtensions.PrevUnfilteredSibling(s) ?? AssistExtensions.NextUnfilteredSibling(s) ?? s.ParentItem;

            if (s.IsFolder)
            {
                if (search_in_progress &&
                    s.NextSiblingItem == null)
                    return;
            }
            else
            {
                if (s.IsSpecial)
                    return;

                // A reference that is the only child of its parent removes the parent instead,
                // unless a search is running and that parent is the last sibling.
                var ip = s.ParentItem;
                if (ip != null && ip.Children.Count == 1)
                {
                    if (!search_in_progress ||
                        ip.NextSiblingItem != null)
                        s = ip;
                }
            }

            // The native side is told which references to hide: each reference with (id, 1, 0),
            // and a (uint.MaxValue, 0, 1) call after each child container's references, or once
            // after all of them when the folder holds only references.
            if (s.IsFolder)
            {
                bool isAFolder = false;

                foreach (FindReferenceTreeItem cntnr in s.Children)
                {
                    if (cntnr.Children != null)
                    {
                        foreach (FindReferenceTreeItem cntnrItem in cntnr.Children)
                            frt_callback?.HideReference(cntnrItem.RefID, 1, 0);

                        frt_callback?.HideReference(uint.MaxValue, 0, 1);
                        isAFolder = true;
                    }
                    else
                        frt_callback?.HideReference(cntnr.RefID, 1, 0);
                }

                if (!isAFolder)
                    frt_callback?.HideReference(uint.MaxValue, 0, 1);
            }
            else
                frt_callback?.HideReference(s.RefID, 1, 0);

            var ip_ = s.ParentItem;

            s.DeleteItem();

            // A parent left empty is deleted too, under the same last-sibling rule during a
            // search.
            if (ip_?.Children?.Count == 0)
            {
                if (!search_in_progress ||
                    ip_.NextSiblingItem != null)
                    ip_.DeleteItem();
            }

            RefreshFilter();
            UpdateCounts();

            if (!(nsibling_item?.IsFilteredOut ?? true))
                nsibling_item.IsSelected = true;
        }

        /// <summary>
        /// Selects the item under the cursor, finds the deepest visible level in the tree, and lets
        /// the native side show its menu with that depth and whether anything is selected. Requests
        /// from other senders, except the tree itself, are ignored.
        /// </summary>
        private void tree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            FindReferenceTreeItem item = FindReferenceTreeItem_from_sender(sender);
            if (item != null || sender == tree)
            {
                if (item != null)
                    item.IsSelected = true;
                e.Handled = true;

                int levels = 0;
                AssistExtensions.ForEachDescendantWithDepth<FindReferenceTreeItem>(this,
                    (item2, level) =>
                    {
                        if (!item2.IsFilteredOut && level > levels)
                            levels = level;
                    }, true);

                frt_callback?.ShowContextMenu(tree.SelectedItem != null, levels);
            }
        }
        #endregion Context Menue

        #region Split View
        /// <summary>
        /// The saved ratio is applied before the rows become visible, so the split shows at its
        /// stored proportion.
        /// </summary>
        public void ShowSplitView(string llmResult)
        {
            AssistExtensions.RunOnMainThread(() =>
            {
                llmResultTextBox.Text = llmResult ?? string.Empty;

                ApplySplitViewRatio();
                splitter.Visibility = Visibility.Visible;
                llmResultTextBox.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Saves the ratio before anything is hidden, because SaveSplitViewRatio returns early once
        /// the splitter or text box is collapsed. The tree then takes all the height.
        /// </summary>
        public void HideSplitView()
        {
            AssistExtensions.RunOnMainThread(() =>
            {
                SaveSplitViewRatio();

                TreeRow.Height = new GridLength(1, GridUnitType.Star);
                TextBoxRow.Height = new GridLength(0);

                splitter.Visibility = Visibility.Collapsed;
                llmResultTextBox.Visibility = Visibility.Collapsed;
                llmResultTextBox.Text = string.Empty;
            });
        }
        #endregion Split View

        #region In-document search stubs (not implemented)

        public int FindInCurrentDocument(string pattern, bool useRegex, out bool found)
        {
            found = false;
            return VSConstants.E_FAIL;
        }

        #endregion In-document search stubs (not implemented)
    }
}
