/*
 * Hosts the tool window's list of code-inspection results. It is a WPF grid of quick fixes backed
 * by a view model, wrapped in a grouping collection view, with optional diagnostic tabs and a
 * status bar. The constructor builds the view model and the view, records every grid column,
 * applies defaults and then overrides them from a per-user registry key, which Cleanup writes
 * back. Selection changes, settings changes and context-menu opening all go through UpdateUI,
 * which copies the menu item states into the package's shell menu commands. Keyboard handling
 * walks the flat list of group headers and fixes, expanding, collapsing and moving between them.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.ViewModels;
using VaWPFTheming;

namespace TelvoVan.VaCodeInspections.Controls
{
    /// <summary>
    /// Interaction logic for QuickFixListControl.xaml
    /// </summary>
    internal partial class QuickFixListControl : UserControl
    {
        /// <summary>
        /// Grouping choice stored as a DWORD under "Grouping". The numeric values are what the
        /// registry holds, so renumbering the members would change how saved settings are read
        /// back.
        /// </summary>
        public enum GroupBy
        {
            None      = 0,
            CheckName = 1,
            Level     = 2,
            Category  = 3,
            /// <summary>
            /// Honoured only while issues in headers are enabled. Otherwise ApplyGrouping falls
            /// back to None.
            /// </summary>
            FileName  = 4,
        }

        /// <summary>
        /// Command IDs within the package command set. UpdateUI and DisableApplyAllCommand look
        /// them up to keep the shell menu commands in step with this control's context menu.
        /// </summary>
        const int cmdidShowCurrentFileOnly      = 517;
        const int cmdidShowSelectedCheckersOnly = 518;
        const int cmdidApplySelected            = 519;
        const int cmdidApplyAll                 = 520;

        /// <summary>
        /// Owns the quick-fix list and the filter state. It is created with this control's
        /// Dispatcher and serves as the DataContext.
        /// </summary>
        internal readonly QuickFixControlViewModel _viewModel;
        /// <summary>
        /// Grouping view over the view model's QuickFixList. ApplyGrouping edits its
        /// GroupDescriptions.
        /// </summary>
        private FlatGroupListCollectionView _view;
        /// <summary>
        /// True when fixesGrid sits directly in topGrid rather than inside fixesItem.
        /// SetSinglePageMode keeps this flag in step with where the grid actually lives.
        /// </summary>
        private bool _singlePageMode;
        /// <summary>
        /// Tab that was selected when it became hidden. SelectFirstVisibleTab reselects it once it
        /// is visible again, and a selection change on the tab control clears it.
        /// </summary>
        private TabItem _tabToRestore;
        /// <summary>
        /// Shared status TextBlock for parsing messages. Every tab in _statusContentByTab maps to
        /// this same instance.
        /// </summary>
        private TextBlock _parsingStatusContent;
        /// <summary>
        /// Clears a status message five seconds after SetStatusMessage shows it.
        /// </summary>
        private DispatcherTimer _statusMessageTimer;
        /// <summary>
        /// Stopped in Cleanup when it exists.
        /// </summary>
        private DispatcherTimer _runStateTimer;
        private volatile bool _runStatePollInProgress;
        /// <summary>
        /// Set in Cleanup to mark the status bar as closed.
        /// </summary>
        private volatile bool _statusBarClosed;
        /// <summary>
        /// Current grouping. It is also the key into _collapsedGroups, so each grouping mode keeps
        /// its own set of collapsed groups.
        /// </summary>
        private GroupBy _grouping;
        /// <summary>
        /// Maps each column to the stable name used in registry value names, in sort persistence
        /// and in the toggle menu items' Tag.
        /// </summary>
        private readonly Dictionary<GridViewColumn, string> _columnNames;
        /// <summary>
        /// Columns the user has hidden. ApplyHiddenColumns rebuilds the grid from _columnsCache
        /// minus these.
        /// </summary>
        private readonly HashSet<GridViewColumn> _hiddenColumns = new HashSet<GridViewColumn>();
        /// <summary>
        /// Every column in its original order, captured once in the constructor. ApplyHiddenColumns
        /// removes columns from the GridView and needs the full set to restore them. SaveToRegistry
        /// also maps sort indexes through this list.
        /// </summary>
        private readonly List<GridViewColumn> _columnsCache = new List<GridViewColumn>();
        /// <summary>
        /// Collapsed group names per grouping mode, so switching to another grouping and back
        /// restores which groups were collapsed.
        /// </summary>
        private readonly Dictionary<GroupBy, HashSet<object>> _collapsedGroups = new Dictionary<GroupBy, HashSet<object>>();

        /// <summary>
        /// Registry value names per column. For example "Line" gives ColumnLine_Width and
        /// ColumnLine_Visible.
        /// </summary>
        static string columnWidthKeyName(string column_name)   { return "Column" + column_name + "_Width";   }
        static string columnVisibleKeyName(string column_name) { return "Column" + column_name + "_Visible"; }

        /// <summary>
        /// Reads the saved tool-window state from the user's registry key, creating the key if it
        /// is absent, and applies it. A missing value falls back to the default passed to GetValue.
        /// </summary>
        void LoadFromRegistry()
        {
            using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Registry.RootKey + "\\ToolWindow"))
            {
                // Stored as a DWORD. Any non-zero value means on.
                TrackCaret           = (int)key.GetValue("TrackCaret", 0) != 0;
                int wraw             = (int)key.GetValue("Grouping", (int) GroupBy.None);
                GroupBy grouping;
                // The stored number is parsed back through its string form. Enum.TryParse accepts
                // any integer, so a stored 7 becomes an undefined GroupBy, and ApplyGrouping's
                // default branch turns it into None.
                if (Enum.TryParse<GroupBy>(wraw.ToString(), out grouping) == false)
                    grouping = GroupBy.None;
                ApplyGrouping(grouping);
                // An unknown or empty saved name makes GetColumnByName return its fallback, the
                // Fixable column.
                GridViewColumn sort_column = GetColumnByName((string)key.GetValue("SortColumnName", ""), FixableColumn);
                // With no saved value, the default -1 is non-zero, so the sort is ascending. Only
                // a stored 0 means descending.
                int  i  = (int)key.GetValue("SortAscending", -1);
                bool sa = i != 0;
                quickFixListView.SetSort(sort_column, sa);

                foreach (KeyValuePair<GridViewColumn, string> kv in _columnNames) {
                    // A missing width reads as -1 and is skipped, leaving the column's existing
                    // width.
                    int width = (int)key.GetValue( columnWidthKeyName(kv.Value),   -1);
                    if (width >= 0 && width < 10000) // Limit w/h to a sane value... these DWORD registry values can be crazy big when corrupt
                        kv.Key.Width = width;
                    // Visible is tri-state: 0 hides, 1 shows, and the -1 default leaves the
                    // constructor's defaults (Checker and Category hidden) as they are.
                    int visible = (int)key.GetValue(columnVisibleKeyName(kv.Value),-1);
                    if (!Settings.EnableIssuesInHeaders && kv.Key == FilenameColumn)
                        visible = 0;  // This column for display saved values that are now different
                    if (visible == 0)
                        _hiddenColumns.Add(kv.Key);
                    else if (visible == 1)
                        _hiddenColumns.Remove(kv.Key);
                }

                _viewModel.ShowCurrentFileOnly = (int)key.GetValue("ShowCurrentFileOnly", 0) != 0;
                // A value of another registry kind makes the cast to string[] throw. In that case
                // the checker scope is cleared to null.
                try
                {
                    _viewModel.QuickFixScopeToCheckerList = (string[])key.GetValue("QuickFixScopeToCheckerList", new string[] { });
                }
                catch
                {
                    _viewModel.QuickFixScopeToCheckerList = null;
                }

                // Columns are applied once at the end, so the rebuilt grid reflects every
                // visibility flag read above.
                ApplyHiddenColumns();
            }
        }

        /// <summary>
        /// Writes the same values LoadFromRegistry reads, under the same key. Cleanup calls it.
        /// </summary>
        void SaveToRegistry()
        {
            using (RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Registry.RootKey + "\\ToolWindow"))
            {
                key.SetValue("TrackCaret",           TrackCaret        ? 1 : 0, RegistryValueKind.DWord);
                bool   ascending   =  false;
                // GetSort yields an index into the column list, which is mapped through
                // _columnsCache to the column's stable name. An out-of-range index such as -1
                // gives null, and an empty name is saved.
                int    sort_index  = quickFixListView.GetSort(out ascending);
                var    cur = _columnsCache.ElementAtOrDefault(sort_index);
                string header_name = (cur != null ? _columnNames[cur] : "");
                key.SetValue("SortColumnName",       header_name, RegistryValueKind.String);
                key.SetValue("SortAscending",        ascending         ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("Grouping",             (int)_grouping           , RegistryValueKind.DWord);

                foreach(KeyValuePair<GridViewColumn, string> kv in _columnNames) {
                    // Widths are truncated to whole pixels by the int cast.
                    key.SetValue(columnWidthKeyName(kv.Value),   (int)kv.Key.Width,                RegistryValueKind.DWord);
                    key.SetValue(columnVisibleKeyName(kv.Value), _hiddenColumns.Contains(kv.Key) ? 0 : 1, RegistryValueKind.DWord);
                }

                key.SetValue("ShowCurrentFileOnly", ShowCurrentFileOnly ? 1 : 0, RegistryValueKind.DWord);
                // A null checker list is saved as an empty multi-string, which LoadFromRegistry
                // reads back as an empty array.
                key.SetValue("QuickFixScopeToCheckerList", QuickFixScopeToCheckerList ?? new string[0], RegistryValueKind.MultiString );
            }
        }

        /// <summary>
        /// Order matters here. DataContext is set before InitializeComponent, and the status bar
        /// exists before UpdateParsingStatusBar and ApplyTabVisibility touch it. Columns are cached
        /// before any are hidden, and defaults are applied before LoadFromRegistry overrides them.
        /// Handlers are attached last, so changes made while loading saved state do not reach them.
        /// </summary>
        public QuickFixListControl()
        {
            _viewModel = new QuickFixControlViewModel( Dispatcher );
            _view = new FlatGroupListCollectionView( _viewModel.QuickFixList ); // We never change its SourceCollection.
            DataContext = _viewModel;
            InitializeComponent();
            InitStatusBar();
            // Clears the shared parsing text. When that text is already empty the call returns at
            // once.
            UpdateParsingStatusBar(null, false);
            // The view model keeps a reference to the list view.
            _viewModel.listViewControl = quickFixListView;

            GridView grid_view = (GridView)quickFixListView.View;   // Correlate to registry values
            _columnNames  = new Dictionary<GridViewColumn, string> {
                { FixableColumn,      "Fixable"   },
                { LevelColumn,        "Level"     },
                { LineColumn,         "Line"      },
                { FilenameColumn,     "Filename"  },
                { CodeIssueColumn,    "CodeIssue" },
                { CheckerColumn,      "Checker"   },
                { CategoryColumn,     "Category"  },
            };
            // Captured before any column is hidden, so the cache holds every column.
            foreach (GridViewColumn gvc in grid_view.Columns)
                _columnsCache.Add(gvc);

            quickFixListView.AllowUserDefinedSort();
            // Default sort by line, ascending, which LoadFromRegistry may replace.
            quickFixListView.SetSort(LineColumn, true);

            miGroupByNone.IsChecked = true;
            _viewModel.IsVisible = true;

            // Columns hidden by default. Saved visibility flags read in LoadFromRegistry can show
            // them again.
            _hiddenColumns.Add(CheckerColumn);
            _hiddenColumns.Add(CategoryColumn);
            ApplyHiddenColumns();
            LoadFromRegistry();

            // Runs after LoadFromRegistry, so the tab layout reflects the current settings.
            ApplyTabVisibility();

            // With the headers feature off, the menu entries for header results, scope filters,
            // the filename column and filename grouping are all hidden.
            if (!Settings.EnableIssuesInHeadersFeature) {
                miSeparator.Visibility              = Visibility.Collapsed;
                miShowIssuesInIncludedHeaders.Visibility= Visibility.Collapsed;
                miShowResultsForCurrentFileOnly.Visibility           = Visibility.Collapsed;
                miShowResultsForSelectedCheckersOnly.Visibility   = Visibility.Collapsed;

                miToggleFilename.Visibility         = Visibility.Collapsed;
                miGroupByFileName.Visibility        = Visibility.Collapsed;
            }
            // Sets the initial enablement of the menu items and the shell commands.
            UpdateUI();

            // These handlers are removed again in Cleanup.
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            Settings.SettingsChanged   += OnSettingsChanged;
            quickFixListView.SelectionChanged += QuickFixListView_SelectionChanged;
        }

        /// <summary>
        /// Not called from the code here.
        /// </summary>
        private void BannerCheck_Toggled(object sender, RoutedEventArgs e) {
        }

        /// <summary>Shows either the old-CI link or the hide link, depending on whether
        /// code inspections are enabled.</summary>
        private void ApplyOldCiLinks() {
            bool cio = Settings.EnableCodeInspections;
            pwOldCiLink .Visibility = cio ? Visibility.Collapsed : Visibility.Visible;
            pwHideLink  .Visibility = cio ? Visibility.Visible   : Visibility.Collapsed;
            pwCrashOldCiLink.Visibility = pwOldCiLink.Visibility; // Same visibility for Crashed banner
        }

        /// <summary>Shows the fixes tab when code inspections are on, and the diagnostic
        /// tabs only when debug tabs are enabled as well.</summary>
        private void ApplyTabVisibility() {
            bool ciOnly = Settings.EnableCodeInspections;
            bool debug  = DebugTabsEnabled;
            fixesItem         .Visibility = Vis(ciOnly);
            tabItemStdout     .Visibility = tabItemStderr.Visibility = Vis(ciOnly && debug);
            tabItemParams     .Visibility = tabItemYaml  .Visibility = Vis(ciOnly && debug);
            tabItemHistory    .Visibility = Vis(ciOnly && debug);
            // Single-page mode applies when the fixes tab would be the only visible one. The tab
            // control is then collapsed and fixesGrid is moved out of it.
            SetSinglePageMode(ciOnly && !debug);
            tabControl        .Visibility = Vis(!_singlePageMode && ciOnly);
            // Hiding tabs can leave a hidden tab selected, so a visible tab is reselected first.
            // The status bar then picks up that tab's content.
            SelectFirstVisibleTab();
            UpdateStatusBarTabContent();
        }

        private static Visibility Vis(bool visible) { return visible ? Visibility.Visible : Visibility.Collapsed; }
        private static bool DebugTabsEnabled        { get { return Settings.ShowDebugTabs; } }

        /// <summary>In single-page mode the fixes grid is shown directly instead of
        /// inside a one-tab TabControl.</summary>
        private void SetSinglePageMode(bool on) {
            // Returns when already in the requested mode, so fixesGrid is never added to topGrid
            // twice.
            if (on == _singlePageMode)
                return;
            _singlePageMode = on;
            if (on) {
                // A WPF element can have only one parent, so fixesGrid is detached from the tab
                // item before it joins topGrid in row 1. The reverse path removes it from topGrid
                // first.
                fixesItem.Content       = null;
                Grid.SetRow(fixesGrid, 1);
                topGrid.Children.Add(fixesGrid);
            } else {
                topGrid.Children.Remove(fixesGrid);
                fixesItem.Content       = fixesGrid;
            }
        }

        /// <summary>Brings the Suppressions tab to the front if it is visible.</summary>
        internal void ShowSuppressionsTab() {
            // Does nothing while the tab is hidden, so a hidden tab is never selected.
            if (tabItemPWSuppressions.Visibility != Visibility.Visible) return;
            tabControl.SelectedItem = tabItemPWSuppressions;
        }

        /// <summary>
        /// Keeps or restores a visible selection. A remembered tab that is visible again wins, and
        /// the memory is cleared. Otherwise a visible current selection is left as it is, while a
        /// hidden one is remembered and the first visible tab is selected. For example, with
        /// History selected and debug tabs turned off, History is remembered and the fixes tab is
        /// selected; turning debug tabs back on selects History again.
        /// </summary>
        private void SelectFirstVisibleTab() {
            TabItem restore = _tabToRestore;
            TabItem target  = restore?.Visibility == Visibility.Visible ? restore : null;
            TabItem pending = null;
            if (target == null) {
                pending = restore;
                if (tabControl.SelectedItem is TabItem selected) {
                    if (selected.Visibility == Visibility.Visible) return;
                    pending = selected;
                }
                target = tabControl.Items.OfType<TabItem>().FirstOrDefault(tab => tab.Visibility == Visibility.Visible);
            }
            tabControl.SelectedItem = target;
            // Assigned after the selection change, because StatusBar_TabSelectionChanged clears
            // _tabToRestore when the selection changes.
            _tabToRestore = pending;
        }

        /// <summary>Status bar content shown for each tab.</summary>
        private readonly Dictionary<TabItem, FrameworkElement> _statusContentByTab =
                         new Dictionary<TabItem, FrameworkElement>();

        /// <summary>
        /// Builds the shared parsing TextBlock, maps the fixes tab and the diagnostic tabs to it,
        /// and creates the message timer. It has to run before SetStatusMessage shows a message,
        /// since that method starts this timer.
        /// </summary>
        private void InitStatusBar() {
            _parsingStatusContent = new TextBlock {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming      = TextTrimming.CharacterEllipsis
            };
            // A resource reference, so the colour follows theme changes.
            _parsingStatusContent.SetResourceReference(TextBlock.ForegroundProperty, "ButtonTextNormal");
            foreach (TabItem item in new[] { fixesItem, tabItemStdout, tabItemStderr, tabItemParams,
                                             tabItemYaml, tabItemHistory, })
                _statusContentByTab[item] = _parsingStatusContent;
            tabControl.SelectionChanged    += StatusBar_TabSelectionChanged;

            _statusMessageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // Each tick clears the message. SetStatusMessage stops the timer on entry, so each
            // message gets a single five-second tick.
            _statusMessageTimer.Tick += delegate { SetStatusMessage(null, false); };
            UpdateStatusBarTabContent();
        }

        /// <summary>Reacts only to the tab control's own selection changes, not to those
        /// bubbling up from its content.</summary>
        private void StatusBar_TabSelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (e.OriginalSource != tabControl) return;
            _tabToRestore = null; // The user picked something — no restoring later
            UpdateStatusBarTabContent();
        }

        /// <summary>
        /// In single-page mode the tab control is collapsed, so the parsing text is shown whatever
        /// the selection. A tab with no mapping gives null and an empty slot.
        /// </summary>
        private void UpdateStatusBarTabContent() {
            FrameworkElement content = null;
            if (_singlePageMode)
                content = _parsingStatusContent;
            else if (tabControl.SelectedItem is TabItem tab)
                _statusContentByTab.TryGetValue(tab, out content);
            // Content is reassigned only when it changes.
            if ((statusTabContent.Content as FrameworkElement) != content)
                statusTabContent.Content = content;
            UpdateStatusBarVisibility();
        }

        /// <summary>Sets the run-state field of the status bar with an optional
        /// running-tasks tooltip; empty text hides the field.</summary>
        internal void SetStatusRunState(string text, System.Windows.Media.Brush brush, string runningTasks = null) {
            statusRunState.Text     = text ?? string.Empty;
            statusRunDot.Fill       = brush;
            statusSticky.ToolTip    = runningTasks;
            // Visibility depends on the text alone, so a brush or tooltip without text stays
            // hidden.
            statusSticky.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            UpdateStatusBarVisibility();
        }

        /// <summary>Shows a transient status message until the timer clears it;
        /// empty text hides it.</summary>
        internal void SetStatusMessage(string text, bool isError) {
            _statusMessageTimer?.Stop();
            if (string.IsNullOrEmpty(text)) {
                statusMessage.Text       = string.Empty;
                statusMessage.Visibility = Visibility.Collapsed;
            } else {
                statusMessage.Text = text;
                statusMessage.Visibility = Visibility.Visible;
                // Error text uses a fixed brush. Normal text goes back to the themed resource,
                // replacing any error colour set earlier.
                if (isError)
                    statusMessage.Foreground = System.Windows.Media.Brushes.OrangeRed;
                else
                    statusMessage.SetResourceReference(TextBlock.ForegroundProperty, "ButtonTextNormal");
                _statusMessageTimer.Start();
            }
            UpdateStatusBarVisibility();
        }

        /// <summary>Does the status bar's tab slot have anything to show.
        /// A TextBlock without text counts as nothing.</summary>
        private bool HasTabStatusContent() {
            FrameworkElement content = statusTabContent.Content as FrameworkElement;
            if (content == null) return false;
            TextBlock text = content as TextBlock;
            return text == null || !string.IsNullOrEmpty(text.Text);
        }

        /// <summary>Shows the status bar only when it has something to show — otherwise
        /// there would be an empty border when the tool window is open.</summary>
        private void UpdateStatusBarVisibility() {
            bool hasSticky = statusSticky.Visibility == Visibility.Visible;
            bool hasTab    = HasTabStatusContent();
            // The separator is shown only when both the sticky run state and the tab content are
            // shown.
            statusStickySep.Visibility = hasSticky && hasTab ? Visibility.Visible : Visibility.Collapsed;
            // The bar shows if any of the three parts has content. For example, an empty parsing
            // text and no run state, but a showing message, still shows the bar.
            statusBar.Visibility       = hasSticky || hasTab || statusMessage.Visibility == Visibility.Visible ? Visibility.Visible
                                                                                                                : Visibility.Collapsed;
        }

        /// <summary>
        /// Only dismisses the disabled banner.
        /// </summary>
        private void PwEnableLink_Click(object sender, RoutedEventArgs e) {
            pwDisabledBar.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only dismisses the crashed banner.
        /// </summary>
        private void PwCrashRestartLink_Click(object sender, RoutedEventArgs e) {
            pwCrashedBar.Visibility = Visibility.Collapsed;
        }

        private void PwOldCiLink_Click(object sender, RoutedEventArgs e) {
        }

        private void PwHideLink_Click(object sender, RoutedEventArgs e) {
            pwDisabledBar.Visibility = Visibility.Collapsed;
        }

        private void MiEnablePwci_Click(object sender, RoutedEventArgs e) {
        }

        /// <summary>
        /// The selection decides whether fixes can be applied or checkers disabled, so menu and
        /// shell command states are refreshed.
        /// </summary>
        private void QuickFixListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateUI();
        }

       
        public static readonly string ParsingFailedString = "Parsing failed!";
        public static readonly string ParsingSkippedString = "Parsing skipped...";
        /// <summary>
        /// Last parsing text sent, shared by all instances and used to skip repeats.
        /// </summary>
        static string parsing_statusbar = "";
        /// <summary>
        /// Static, so callers need no reference to the control. It finds the live tool window's
        /// control and queues the update with BeginInvoke, so the TextBlock is changed on that
        /// control's UI thread whatever thread calls this.
        /// </summary>
        public static  void UpdateParsingStatusBar(string line, bool add)
        {
            // add false or a null line clears the text. For example,
            // UpdateParsingStatusBar(ParsingFailedString, true) shows that string, and sending the
            // same string again returns early without dispatching anything.
            string lcopy = add && line != null ? line : "";
            if (lcopy == parsing_statusbar)
                return;
            parsing_statusbar = lcopy;
            // With no tool window, the text is only recorded in the static field.
            QuickFixListControl _this = QuickFixListToolWindow.GetToolWindow()?._quickFixListControl;
            if (_this != null)
            {
                // Copied into a local, so the queued delegate shows the text as of this call even
                // if the field changes before the delegate runs.
                string parsing_statusbar_copy = parsing_statusbar;
                Action SetStatusbarToolWindow = delegate  {  _this._parsingStatusContent.Text = parsing_statusbar_copy;
                                                             _this.UpdateStatusBarVisibility();
                                                          };
                _this.Dispatcher.BeginInvoke(SetStatusbarToolWindow);
            }
        }

        /// <summary>
        /// Re-applies everything that depends on settings: the columns (the filename column depends
        /// on issues in headers), menu states, banner links and tab visibility.
        /// </summary>
        void OnSettingsChanged(object sender, EventArgs e)
        {
            ApplyHiddenColumns();
            UpdateUI();
            ApplyOldCiLinks();
            ApplyTabVisibility();
        }

        /// <summary>
        /// Finds the QuickFixListControl enclosing a given element, for example one inside a group
        /// header.
        /// </summary>
        internal static QuickFixListControl FromChild(DependencyObject child) {
            return WindowHelp.GetParentOfType<QuickFixListControl>(child);
        }

        /// <summary>
        /// Records a group's collapsed state by group name in the set for the current grouping.
        /// Because it is keyed by Name, a rebuilt group with the same name keeps its state. A null
        /// group is ignored.
        /// </summary>
        internal void SetGroupCollapsed(CollectionViewGroup group, bool value)
        {
            if (group == null)
                return;
            // Creates the set for this grouping on first use.
            if (!_collapsedGroups.TryGetValue(_grouping, out HashSet<object> list) || list == null)
                _collapsedGroups[_grouping] = list = new HashSet<object>();
            if (list == null)
                return;
            if (value == true) {
                if (list.Contains(group.Name) == false)
                    list.Add(group.Name);
            }
            else
                list.Remove(group.Name);
        }

        /// <summary>
        /// Reading also creates the set for the current grouping. A null group reads as expanded.
        /// </summary>
        internal bool GetGroupCollapsed(CollectionViewGroup group)
        {
            if (!_collapsedGroups.TryGetValue(_grouping, out HashSet<object> list) || list == null)
                _collapsedGroups[_grouping] = list = new HashSet<object>();
            if (list == null)
                return false;
            return group != null && list.Contains(group.Name);
        }

        /// <summary>
        /// Moves to the next or previous row, header or fix, as FindNextItem&lt;object&gt; finds
        /// it. Without Shift the move replaces the selection; with Shift it adds the row to the
        /// selection. With rewind false the move stays on the first or last row instead of
        /// wrapping.
        /// </summary>
        void SelectNext(bool backwards, bool rewind=true)
        {
            int i = FindNextItem<object>(backwards, rewind);
            if (i >= 0)
            {
                object obj = quickFixListView.Items[i];
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) == false)
                    quickFixListView.SelectedIndex = i;
                else if (quickFixListView.SelectedItems_workaround().Contains(obj) == false)
                    quickFixListView.SelectedItems.Add(obj);
                // Scrolls first, then focuses. ContainerFromIndex returns null for a row with no
                // generated container, and Focus is skipped in that case.
                quickFixListView.ScrollIntoView(obj);
                (quickFixListView.ItemContainerGenerator.ContainerFromIndex(i) as ListViewItem)?.Focus();
            }
        }

        /// <summary>
        /// Gives the flat list tree-like keys. Return toggles a group header. Right expands a
        /// collapsed header or moves past an expanded one. Left collapses an expanded header, moves
        /// up from a collapsed one, or jumps from a fix to its group. Ctrl+A selects every row and
        /// marks every fix in the selected groups. This runs at the preview stage, before the
        /// ListView's own key handling.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // When the list is not visible, keys go straight to the base handling.
            if (quickFixListView.IsVisible == false)
            {
                base.OnPreviewKeyDown(e);
                return;
            }
            // Ctrl+Left and Ctrl+Right are left alone, without the navigation below.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.Left  || e.Key == Key.Right)
                    return;
            }
            // Modifiers must be exactly Control, so Ctrl+Shift+A falls through.
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.A)
            {
                e.Handled = true;
                quickFixListView.SelectAll();
                // Selected group headers pass their selection to their fixes' IsSelected, which
                // HaveMixedSelection reads.
                foreach (var group_or_fix in quickFixListView.SelectedItems_workaround())
                    if (group_or_fix is CollectionViewGroup group)
                        foreach (var fix in group.Items)
                            if (fix is QuickFixViewModel viewmodel_fix)
                                viewmodel_fix.IsSelected = true;
                return;
            }
            if (e.Key == Key.Return || e.Key == Key.Right || e.Key == Key.Left)
            {
                // Left and Right are always consumed. Return is consumed only when it toggles a
                // header, so on a fix it can reach the list's own key handling.
                e.Handled = e.Key == Key.Left || e.Key == Key.Right;
                int index = GetFocusedIndex();
                // With no focused or selected row, the first row is used when the list has items.
                if (index == -1 && quickFixListView.Items.Count > 0)
                    index = 0;
                if (index < 0)
                    return;
                // Acts only on a row that has a container and is selected or keyboard-focused.
                if (quickFixListView.ItemContainerGenerator.ContainerFromIndex(index) is ListViewItem item
                 && (item.IsSelected || item.IsKeyboardFocused))
                {
                    if (FlatGroupListCollectionView.GetIsHeader(item))
                    {
                        ToggleButton expander = item.GetChildOfType<ToggleButton>(); // The expander button
                        if (expander != null)
                        {
                            // Return flips IsChecked. As the Right and Left branches show,
                            // IsChecked true means collapsed.
                            if (e.Key == Key.Return)
                                expander.IsChecked = !expander.IsChecked;
                            else if (e.Key == Key.Right)
                            {
                                // Already expanded: moves to the next row. Because rewind is
                                // false, this stops at the last row.
                                if (expander.IsChecked == false)
                                    SelectNext(false, false);
                                else
                                {
                                    expander.IsChecked = false; // Expand
                                    // With Shift, expanding also extends the selection to the next
                                    // row.
                                    if(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                                        SelectNext(false, false);
                                }
                            }
                            else if (e.Key == Key.Left)
                            {
                                // Left collapses an expanded header. On an already collapsed
                                // header it moves to the previous row.
                                if (expander.IsChecked == false)
                                    expander.IsChecked = true;
                                else
                                    SelectNext(true, false);
                            }
                            e.Handled = true;
                        }
                    }
                    else if (e.Key == Key.Left)
                    {
                        // Find parent group and select that
                        int parent_index = -1;
                        // Scans from the top, tracking the last header seen. When the focused fix
                        // is reached, that header is its group. For example, with rows [G1, a, b,
                        // G2, c] and c focused, parent_index becomes 3 at G2 and G2 is selected.
                        for (int i = 0; i < quickFixListView.Items.Count; i++)
                        {
                            object obj   = quickFixListView.Items[i];
                            parent_index = obj is CollectionViewGroup ? i : parent_index;
                            if (parent_index >= 0 && item.DataContext == obj)
                            {
                                quickFixListView.SelectedIndex = parent_index;
                                quickFixListView.ScrollIntoView(quickFixListView.Items[parent_index]);
                                var parent_item = quickFixListView.ItemContainerGenerator.ContainerFromIndex(parent_index) as ListViewItem;
                                parent_item?.Focus();
                                // With Shift, the parent group is also collapsed.
                                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && parent_item != null&& parent_index != i)
                                {
                                    ToggleButton expander = parent_item.GetChildOfType<ToggleButton>(); // The expander button
                                    if (expander?.IsChecked == false)
                                        expander.IsChecked = true;
                                }
                                e.Handled = true;
                                break;
                            }
                        }
                    }
                }
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Follows the caret. When the view model reports a new ItemUnderCaret, that fix is
        /// selected and scrolled into view. Any exception is logged instead of escaping the event.
        /// </summary>
        void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try {
                if (e.PropertyName == "ItemUnderCaret")
                {
                    QuickFixViewModel item = _viewModel.ItemUnderCaret;
                    if (item != null)
                    {
                        quickFixListView.SelectedItem = item;
                        quickFixListView.ScrollIntoView(item);
                    }
                }
            } catch (Exception ex) {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// Tears the control down. It disables the shell Apply All command, detaches the handlers
        /// attached in the constructor and InitStatusBar so the Settings event no longer calls into
        /// this control, and stops the timers.
        /// </summary>
        internal void Cleanup()
        {
            DisableApplyAllCommand();
            Settings.SettingsChanged   -= OnSettingsChanged;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            quickFixListView.SelectionChanged -= QuickFixListView_SelectionChanged;
            _statusBarClosed  = true;
            _runStateTimer?.Stop();
            _statusMessageTimer?.Stop();
            tabControl.SelectionChanged        -= StatusBar_TabSelectionChanged;

            // Saved last, reading widths, sort, grouping and flags that the controls still hold.
            SaveToRegistry();
        }

        public FlatGroupListCollectionView View { get { return _view; } }
        /// <summary>
        /// Pass-through to the view model, so the registry code and the menus share one source of
        /// state.
        /// </summary>
        public bool TrackCaret
        {
            get { return _viewModel.TrackCaret; }
            set { _viewModel.TrackCaret = value; }
        }
        public bool ShowCurrentFileOnly
        {
            get { return _viewModel.ShowCurrentFileOnly; }
            set { _viewModel.ShowCurrentFileOnly = value; }
        }
        /// <summary>
        /// On when a non-empty checker list is set. Setting it passes the new state to
        /// ScopeToCheckerList.
        /// </summary>
        public bool QuickFixScopeToChecker
        {
            get { return (_viewModel.QuickFixScopeToCheckerList?.Length ?? 0) > 0; }
            set { _viewModel.ScopeToCheckerList(value); }
        }
        public bool QuickFixScopeToCheckerCanEnable
        {
            get { return _viewModel.QuickFixScopeToCheckerCanEnable; }
        }
        public string[] QuickFixScopeToCheckerList
        {
            get { return _viewModel.QuickFixScopeToCheckerList; }
            set { _viewModel.QuickFixScopeToCheckerList = value; }
        }

        public bool QuickFixApplySelectedCanEnable
        {
            get { return _viewModel.QuickFixApplySelectedCanEnable; }
        }
        public bool QuickFixApplyAllCanEnable
        {
            get { return _viewModel.QuickFixApplyAllCanEnable; }
        }
        /// <summary>
        /// A double-click goes to the selected fix through the view model.
        /// </summary>
        void OnListViewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            GotoSelectedItem();
        }

        /// <summary>
        /// Replaces the view's group description with one for the chosen property and tells the
        /// list which property to sort groups by. None and any undefined value clear the grouping.
        /// FileName falls back to None while issues in headers are off.
        /// </summary>
        public void ApplyGrouping(GroupBy groupBy)
        {
            if (!Settings.EnableIssuesInHeaders && groupBy == GroupBy.FileName)
                groupBy = GroupBy.None;
            // _grouping changes only when the view exists, but the menu checks below are updated
            // either way.
            ObservableCollection< GroupDescription > coll = _view?.GroupDescriptions;
            if (coll != null) {
                coll.Clear();
                switch (groupBy) {
                    case GroupBy.CheckName:
                        _grouping = groupBy;
                        quickFixListView.GroupingSort = "CheckNameFriendly";
                        coll.Add(new PropertyGroupDescription("CheckNameFriendly"));
                        break;
                    case GroupBy.Level:
                        _grouping = groupBy;
                        quickFixListView.GroupingSort = "Level";
                        coll.Add(new PropertyGroupDescription("Level"));
                        break;
                    case GroupBy.Category:
                        _grouping = groupBy;
                        quickFixListView.GroupingSort = "Category";
                        coll.Add(new PropertyGroupDescription("Category"));
                        break;
                    case GroupBy.FileName:
                        _grouping = groupBy;
                        quickFixListView.GroupingSort = "FullFilename";
                        coll.Add(new PropertyGroupDescription("FullFilename"));
                        break;
                    default:
                        _grouping = groupBy = GroupBy.None;
                        quickFixListView.GroupingSort = "";
                        break;
                }
            }
            miGroupByNone.IsChecked       = groupBy == GroupBy.None;
            miGroupByChecker.IsChecked    = GroupBy.CheckName == groupBy;
            miGroupByLevel.IsChecked      = GroupBy.Level     == groupBy;
            miGroupByFileName.IsChecked   = GroupBy.FileName  == groupBy;
        }

        /// <summary>
        /// Uses reference comparison, so it finds the exact row object. Returns -1 when the object
        /// is absent.
        /// </summary>
        private static int IndexOf(object obj, ItemCollection coll)
        {
            int count = coll.Count;
            if (count == 0)
                return -1;
            for (int index = 0; index < count; ++index)
                if (coll[index] == obj)
                    return index;
            return -1;
        }

        /// <summary>
        /// Returns the index of the row holding keyboard focus, found from the focused element's
        /// container. With no focused row it falls back to SelectedIndex, or returns -1 when
        /// selected_if_no_focus is false.
        /// </summary>
        private int GetFocusedIndex(bool selected_if_no_focus = true) {
            if (Keyboard.FocusedElement is DependencyObject elem && quickFixListView.ContainerFromElement(elem) is ListViewItem item && item.IsKeyboardFocused)
                return IndexOf(item.DataContext, quickFixListView.Items);
            return selected_if_no_focus ? quickFixListView.SelectedIndex : -1;
        }

        /// <summary>
        /// Steps from the focused row one place at a time, wrapping at the ends, until it finds a
        /// row of type T. Each row is tried at most once. For example, with 5 rows, focus on row 4
        /// and moving forwards, it checks 0, 1, 2, 3, then 4. With no focus or selection the start
        /// is -1, so forwards begins at 0 and backwards at the last row.
        /// </summary>
        int FindNextItem<T>(bool backwards, bool rewind=true) where T : class
        {
            int count = quickFixListView.Items.Count;
            if (count == 0)
                return -1;
            int index = GetFocusedIndex();
            int n   = count;
            // Filtering by GroupVisibility applies only when T can be a fix, that is, object or
            // QuickFixViewModel.
            bool is_qf_items   = typeof(T) == typeof(object) || typeof(T) == typeof(QuickFixViewModel);
            while (--n >= 0)
            {
                if (backwards)
                {
                    // Without rewind, being at an end returns the current index, so the caller
                    // stays on that row.
                    if (rewind == false && index == 0)
                        return index;
                    index = index > 0 ? (index - 1) : (count - 1);
                }
                else
                {
                    if (rewind == false && index == (count - 1))
                        return index;
                    index = index < (count - 1) ? (index + 1) : 0;
                }
                if (quickFixListView.Items[index] is T)
                {
                    object item = quickFixListView.Items[index];
                    if (is_qf_items)
                    {
                        // Fixes whose GroupVisibility is not Visible are skipped.
                        if (item is QuickFixViewModel qf_item && qf_item.GroupVisibility != Visibility.Visible)
                            continue;
                    }
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Selects the next fix, skipping headers and wrapping past the end, then focuses it and
        /// goes to it. When no fix is found, SelectedIndex becomes -1 and nothing else happens.
        /// </summary>
        public void GotoNextItem()
        {
            quickFixListView.SelectedIndex = FindNextItem<QuickFixViewModel>(false);
            if (quickFixListView.SelectedIndex >= 0)
            {
                quickFixListView.ScrollIntoView(quickFixListView.SelectedItem);
                (quickFixListView.ItemContainerGenerator.ContainerFromItem(quickFixListView.SelectedItem) as ListViewItem)?.Focus();
                GotoSelectedItem();
            }
        }

        /// <summary>
        /// Same search as GotoNextItem, but backwards. Unlike GotoNextItem, it does not move
        /// keyboard focus.
        /// </summary>
        public void GotoPrevItem()
        {
            quickFixListView.SelectedIndex = FindNextItem<QuickFixViewModel>(true);
            if (quickFixListView.SelectedIndex >= 0)
            {
                // WPF workaround: .ScrollIntoView(.SelectedItem) sometimes leaves gaps at the end for unknown reasons
                if (quickFixListView.SelectedIndex == (quickFixListView.Items.Count - 1))
                {
                    ScrollViewer scroll_view = quickFixListView.GetChildOfType<ScrollViewer>();
                    scroll_view?.ScrollToBottom();
                }
                quickFixListView.ScrollIntoView(quickFixListView.SelectedItem);
                GotoSelectedItem();
            }
        }

        /// <summary>
        /// A selected group header gives null here, and that null is passed to Goto unchanged.
        /// </summary>
        void GotoSelectedItem()
        {
            QuickFixViewModel item = quickFixListView.SelectedItem as QuickFixViewModel;
            _viewModel.Goto(item);
        }

        /// <summary>
        /// True when a selected group header has some fixes marked IsSelected and some not. The
        /// first selected header found decides the result. For example, a group with fixes
        /// [selected, not selected] gives true, and UpdateUI then disables Apply.
        /// </summary>
        bool HaveMixedSelection() {
            foreach (var group_or_fix in quickFixListView.SelectedItems_workaround())
                if (group_or_fix is CollectionViewGroup group) {
                    int haveSelected = 0, haveNotSelected = 0;
                    foreach (var fix in group.Items) {
                        if (fix is QuickFixViewModel viewmodel_fix) {
                            if (viewmodel_fix.IsSelected) haveSelected++;
                            else                          haveNotSelected++;
                        }
                        // Stops as soon as both kinds have been seen.
                        if (haveSelected != 0 && haveNotSelected != 0) return true;
                    }
                    return haveSelected != 0 && haveNotSelected != 0;
                }
            return false;
        }

        /// <summary>
        /// Refreshes context-menu enablement and checks from the view model, the selection and the
        /// settings. It then copies them into four shell commands, each also gated by the package
        /// and code inspections being enabled.
        /// </summary>
        internal void UpdateUI() {
            miApply.IsEnabled                           = _viewModel.CanApplyFixes(quickFixListView.SelectedItems_workaround()) && !HaveMixedSelection();
            miApplyAll.IsEnabled                        = QuickFixApplyAllCanEnable;
            miDisableChecker.IsEnabled                  = _viewModel.CanDisableChecker(quickFixListView.SelectedItems_workaround());
            miToggleFilename.IsEnabled                  = Settings.EnableIssuesInHeaders;
            miGroupByFileName.IsEnabled                 = Settings.EnableIssuesInHeaders;
            miShowIssuesInIncludedHeaders.IsChecked     = Settings.EnableIssuesInHeaders;
            miShowResultsForCurrentFileOnly.IsEnabled            = Settings.EnableIssuesInHeaders;
            miShowResultsForCurrentFileOnly.IsChecked            = ShowCurrentFileOnly;
            miShowResultsForSelectedCheckersOnly.IsEnabled    = Settings.EnableIssuesInHeaders && QuickFixScopeToCheckerCanEnable;
            miShowResultsForSelectedCheckersOnly.IsChecked    = QuickFixScopeToChecker;

            // Without the menu service, every command lookup gives null and only the context menu
            // is updated.
            var ms       = VaCodeInspectionsPackage.Instance.GetService<IMenuCommandService>() as OleMenuCommandService;
            var miComCmd = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidShowCurrentFileOnly);
            var mic      = ms?.FindCommand(miComCmd);
            if (mic != null)
            {
                bool enabled = Settings.VaEnabled && Settings.EnableCodeInspections && miShowResultsForCurrentFileOnly.IsEnabled;
                // Each command property is written only when its value changes.
                if (mic.Enabled != enabled)
                    mic.Enabled = enabled;
                if (mic.Checked != miShowResultsForCurrentFileOnly.IsChecked)
                    mic.Checked = miShowResultsForCurrentFileOnly.IsChecked;
            }

            miComCmd = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidShowSelectedCheckersOnly);
            mic      = ms?.FindCommand(miComCmd);
            if (mic != null)
            {
                bool enabled = Settings.VaEnabled && Settings.EnableCodeInspections && miShowResultsForSelectedCheckersOnly.IsEnabled;
                if (mic.Enabled != enabled)
                    mic.Enabled = enabled;
                if (mic.Checked != miShowResultsForSelectedCheckersOnly.IsChecked)
                    mic.Checked = miShowResultsForSelectedCheckersOnly.IsChecked;
            }

            miComCmd = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidApplySelected);
            mic      = ms?.FindCommand(miComCmd);
            if (mic != null)
            {
                bool enabled = Settings.VaEnabled && Settings.EnableCodeInspections && miApply.IsEnabled;
                if (mic.Enabled != enabled)
                    mic.Enabled = enabled;
            }

            miComCmd = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdidApplyAll);
            mic      = ms?.FindCommand(miComCmd);
            if (mic != null)
            {
                bool enabled = Settings.VaEnabled && Settings.EnableCodeInspections && miApplyAll.IsEnabled;
                if (mic.Enabled != enabled)
                    mic.Enabled = enabled;
            }
        }

        /// <summary>
        /// Static, so it works without a control instance. It turns off the shell Apply All command
        /// and is used during Cleanup.
        /// </summary>
        internal static void DisableApplyAllCommand() {
            var ms        = VaCodeInspectionsPackage.Instance.GetService<IMenuCommandService>() as OleMenuCommandService;
            var accApply  = new CommandID( PkgGuids.guidVaCodeInspectionsCmdSet, cmdidApplyAll);
            var mc        = ms?.FindCommand(accApply);
            if(mc != null)
                mc.Enabled = false;
        }

        /// <summary>
        /// Refreshes states before the menu shows, binds the menu to this control and hides the
        /// enable entries. When the menu is opened from the keyboard, it is placed under the
        /// focused row and opened here, and the event is marked handled.
        /// </summary>
        void OnListViewContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            UpdateUI();
            var listview            = sender as ListView;
            listview.ContextMenu.DataContext = this; // As if the context menu is set up in XAML
            miEnablePwci.Visibility = miEnablePwciSeparator.Visibility = Visibility.Collapsed;
            bool by_keyboard        = InputManager.Current.MostRecentInputDevice is KeyboardDevice;
            DependencyObject focused_element = (FocusManager.GetFocusedElement(listview) ?? Keyboard.FocusedElement) as DependencyObject;
            if (by_keyboard && focused_element != null)
            {
                ListViewItem clicked_row = listview.ContainerFromElement(focused_element) as ListViewItem;
                if (clicked_row != null)
                {
                    listview.ContextMenu.Placement       = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    listview.ContextMenu.PlacementTarget = clicked_row;
                    listview.ContextMenu.IsOpen          = true;
                    e.Handled                            = true;
                }
            }
        }

        /// <summary>
        /// Both parameters default to null, so this can be called with no arguments.
        /// </summary>
        internal void MenuItemApply_OnClick(object sender = null, RoutedEventArgs e = null)
        {
            _viewModel.ApplyFixes(quickFixListView.SelectedItems_workaround());
        }

        internal void MenuItemApplyAll_OnClick(object sender = null, RoutedEventArgs e = null)
        {
            // Passes every row in the list, headers included, to the view model.
            _viewModel.ApplyFixes(quickFixListView.Items);
        }

        /// <summary>
        /// Toggles the setting and re-applies everything that depends on it, including the checker
        /// configuration.
        /// </summary>
        private void ShowIssuesInIncludedHeaders_OnClick(object sender, RoutedEventArgs e)
        {
            Settings.EnableIssuesInHeaders = !Settings.EnableIssuesInHeaders;
            if (Settings.EnableIssuesInHeaders == false)
                ParseResultsCT.ClearCaches(); // Ensure we reparse next time versus showing old stale results

            UpdateUI();
            CheckerConfigurationPage.ApplySettings();
            ApplyHiddenColumns(); // Needed to update the filename column in list to show or hide headers results
        }

        /// <summary>
        /// Ignored while issues in headers are off, matching the disabled menu item.
        /// </summary>
        private void ShowResultsForCurrentFileOnly_OnClick(object sender, RoutedEventArgs e)
        {
            if (Settings.EnableIssuesInHeaders)
            {
                ShowCurrentFileOnly = !ShowCurrentFileOnly;
                UpdateUI();
            }
        }

        /// <summary>
        /// Ignored while issues in headers are off. Otherwise it flips the checker scope and
        /// refreshes the menus.
        /// </summary>
        private void ShowResultsForSelectedCheckers_OnClick(object sender, RoutedEventArgs e)
        {
            if (Settings.EnableIssuesInHeaders)
            {
                QuickFixScopeToChecker = !QuickFixScopeToChecker;
                UpdateUI();
            }
        }

        /// <summary>
        /// The menu item's Tag holds the column's stable name, and checked means the column should
        /// be shown. An unknown Tag finds no column and changes nothing.
        /// </summary>
        private void MenuItemToggleColumns_OnClick(object sender, RoutedEventArgs e)
        {
            MenuItem mi             = sender as MenuItem;
            GridViewColumn gvc      = GetColumnByName(mi.Tag as string);
            if (gvc != null)
            {
                if (mi.IsChecked)
                    _hiddenColumns.Remove(gvc);
                else
                    _hiddenColumns.Add(gvc);
                ApplyHiddenColumns();
            }
        }

        /// <summary>
        /// Any other sender, including the None item, groups by None.
        /// </summary>
        private void MenuItemGrouping_OnClick(object sender, RoutedEventArgs e)
        {
            MenuItem mi       = sender as MenuItem;
            GroupBy groupBy = GroupBy.None;
            if(mi == miGroupByChecker)
                groupBy = GroupBy.CheckName;
            else if ( mi == miGroupByLevel)
                groupBy = GroupBy.Level;
            else if ( mi == miGroupByFileName)
                groupBy = GroupBy.FileName;
            ApplyGrouping(groupBy);
        }

        public void Reparse()
        {
            _viewModel.Reparse();
        }

        private GridViewColumn GetColumnByName(string name, GridViewColumn @default=null)
        {
            try
            {
                KeyValuePair<GridViewColumn, string> found = _columnNames.First(
                    (KeyValuePair<GridViewColumn, string> kv) => { return kv.Value == name; });
                return found.Key;
            }
            catch
            {

            }
            return @default;
        }

        /// <summary>
        /// Rebuilds the grid's columns from the cached full list in their original order. It leaves
        /// out hidden columns, and the filename column while issues in headers are off, then syncs
        /// the toggle menu checks.
        /// </summary>
        private void ApplyHiddenColumns()
        {
            GridView grid_view = quickFixListView?.View as GridView;
            if(grid_view == null)
                return;
            grid_view.Columns.Clear();
            foreach (GridViewColumn gridColumn in _columnsCache)
            {
                if (!Settings.EnableIssuesInHeaders && gridColumn == FilenameColumn)
                    continue;
                if (!_hiddenColumns.Contains(gridColumn))
                    grid_view.Columns.Add(gridColumn);
            }

            miToggleFixable.IsChecked    = !_hiddenColumns.Contains(FixableColumn);
            miToggleLevel.IsChecked      = !_hiddenColumns.Contains(LevelColumn);
            miToggleLine.IsChecked       = !_hiddenColumns.Contains(LineColumn);
            miToggleFilename.IsChecked   =  Settings.EnableIssuesInHeaders && !_hiddenColumns.Contains(FilenameColumn);
            miToggleCodeIssue.IsChecked  = !_hiddenColumns.Contains(CodeIssueColumn);
            miToggleChecker.IsChecked    = !_hiddenColumns.Contains(CheckerColumn);
            miToggleCategory.IsChecked   = !_hiddenColumns.Contains(CategoryColumn);

            // Filename grouping is re-applied, so it falls back to None if issues in headers have
            // just been turned off.
            if (_grouping == GroupBy.FileName)
                ApplyGrouping(_grouping);
        }

        /// <summary>
        /// Disables the checkers of the selected rows through the view model.
        /// </summary>
        private void miDisableChecker_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.DisableChecker(quickFixListView.SelectedItems_workaround());
        }

        /// <summary>
        /// Return goes to the selected fix. OnPreviewKeyDown leaves Return on a fix unhandled, so
        /// it can arrive here.
        /// </summary>
        void OnListViewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                GotoSelectedItem();
        }

        private void DumpAll_Click(object sender, RoutedEventArgs e)
        {
            IPC.FileParser_client.DumpAll( );
        }
    }

}
