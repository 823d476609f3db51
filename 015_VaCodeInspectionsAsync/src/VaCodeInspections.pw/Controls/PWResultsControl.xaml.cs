/*
 * A WPF results panel for code inspections that shows quick-fix rows through a filtered, grouped
 * collection view. The constructor reads the poll and result-cap settings, sets up the facet
 * filters, the filter-set picker and the column manager, restores the toolbar state from the
 * per-user config store, and then starts a background poll timer. Clear resets the rows, the
 * paging position, the facet state and the caches, and it reopens the gate so the next entry
 * re-reads this solution's caps. Toolbar icons come from resource PNGs held in a static cache that
 * is shared across instances and locked on each access.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.ViewModels;

namespace TelvoVan.VaCodeInspections.PW
{
    internal partial class PWResultsControl : UserControl, IPWStatusBarContent, IPWResultsCommands
    {
        /// <summary>
        /// The same scope names both the per-user config store and the per-solution config store
        /// created below.
        /// </summary>
        private const string ConfigScope = "Results";
        private const int PageSize = 500;

        /// <summary>
        /// This is the backing list for rows. The list view binds to _view, the default view over
        /// this collection, so filtering and grouping work on these items.
        /// </summary>
        private readonly ObservableCollection<QuickFixViewModel> _items = new ObservableCollection<QuickFixViewModel>();

        // O(1) row location by id.
        private readonly Dictionary<int, QuickFixViewModel> _rowsById = new Dictionary<int, QuickFixViewModel>();

        private readonly Dictionary<int, int> _reinsertAnchors = new Dictionary<int, int>();

        private readonly ICollectionView _view;
        private PWColumnManager _columns;
        private PWFacetFilter _filterCheckers, _filterProjects, _filterFiles;
        private bool _facetStateRestored;
        private readonly PWFilterSetPicker _setPicker;
        private bool _filterSetsRestored;
        private bool _applyingFilterSet;
        private DispatcherTimer _setSaveTimer;
        private int _pendingSaveSet;
        private readonly IPWConfigStore _config = PWConfigStoreProvider.Create(ConfigScope);
        private readonly SolutionPWConfigStore _solutionConfig = new SolutionPWConfigStore(ConfigScope);
        private PWResultsControl.ServerFilters _appliedFilters;

        private int _cursor;
        private long _sinceGeneration;
        private int _fetchEpoch;
        private bool _facetsLoaded;
        /// <summary>
        /// Starts at -1, and Clear puts it back to -1.
        /// </summary>
        private int _totalResults = -1;

        private int _pollInterval_ms;
        private bool _alwaysPoll;
        private readonly DispatcherTimer _pollTimer;
        private volatile bool _pollInProgress;
        private bool _serverHasMore;

        private int _maxResults;
        private int _loadMoreCount;
        /// <summary>
        /// LoadPaused compares this against _items.Count, and a value of 0 means there is no
        /// ceiling. A cap change and Clear both set it back to _maxResults.
        /// </summary>
        private int _loadCeiling;
        private bool _capSettingsLoaded;

        private bool _showSuppressed;
        private int _suppressedCount;

        private bool _trackFile;
        private bool _onlyCurrentFile;
        private WindowEvents _windowEvents;
        private bool _initialized;
        /// <summary>
        /// The dispatched theme callback reads this before it touches the control.
        /// </summary>
        private volatile bool _shutdown;

        private const int PruneRebuildThreshold = 1000;
        internal const string PwStateQueued = "queued";
        internal const string PwStateProcessing = "processing…";
        internal const string PwStateFailed = "parse failed";
        private const string ProjectsFacetKey = "Projects";
        private const string CheckedGuidSeparator = "\u001F";
        private const string FilterSetPrefix = "Set.";
        private const int FilterSetSaveDelay_ms = 400;

        private bool _groupByChosen;
        private bool _applyingDefaultGroupBy;
        private bool _groupByDefaulted;
        private bool _ownExpansionChange;
        private bool _collapsedStateRestored;
        private bool _restoringExpansion;
        private const string GroupKeySeparator = "\u001F";
        private const char CollapsedGroupsSeparator = '\n';

        private QuickFixViewModel _selAnchor;
        private List<QuickFixViewModel> _dragOrder;
        private List<QuickFixViewModel> _dragRange;
        private QuickFixViewModel _dragLast;
        private bool _pressedOnRow;
        private bool _dragging;
        private Point _dragStart;
        private int _viewCount;
        private int _viewFixableCount;

        private const string ScopeSolution = "solution";
        private const string ScopeProject = "project";
        private const string ScopeFile = "file";
        private List<QuickFixViewModel> _menuScopeRows;
        private List<QuickFixViewModel> _menuCopyRows;
        private string _menuScopeDisplay;
        private string _menuFile;
        private string _menuProject;
        private string _menuChecker;
        private string _menuGroupKey;
        private double _rowHeight;

        private const int StatusNoteSeconds = 10;
        private DateTime _statusNoteUntil;
        private bool _reportWhenLoaded;

        private string _levelFilter = "";
        private string _textFilter = "";
        private string _currentFile = "";
        private readonly List<ValueTuple<string, string>> _renamesAwaitingStore = new List<ValueTuple<string, string>>();
        private readonly Dictionary<string, string> _projectGuidByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _projectNameByGuid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _ambiguousProjectGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, int> _levelRank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _collapsedGroups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _rememberCollapsed = true;
        private bool _dragSelect = true;
        private string _statusNote = "";

        /// <summary>
        /// True only when a positive ceiling is set, the rows have reached it and the server has
        /// more. For example, a ceiling of 500 with 500 rows and more on the server is paused, and
        /// a ceiling of 0 never pauses.
        /// </summary>
        private bool LoadPaused
        {
            get { return _loadCeiling > 0 && _items.Count >= _loadCeiling && _serverHasMore; }
        }

        public PWResultsControl()
        {
            // Both settings reads come before the view and the timer are built, because the timer
            // at the end of the constructor takes its interval from _pollInterval_ms.
            LoadPollConfig();
            LoadResultsCapSettings();
            // The default view wraps _items, and FilterItem decides which rows are visible. The
            // list view binds to this view, not to the raw collection.
            _view = CollectionViewSource.GetDefaultView(_items);
            _view.Filter = FilterItem;
            // Named elements such as resultsListView and filterPanel exist only after
            // InitializeComponent, so the code that uses them has to follow this call.
            InitializeComponent();
            PWScrollMemory.Remember(this, resultsListView);
            IsDarkTheme = VaWPFTheming.ThemeContext.IsDarkTheme;
            Microsoft.VisualStudio.PlatformUI.VSColorTheme.ThemeChanged += OnVsThemeChanged;
            ApplyToolbarButtonStyle();
            VaPWClangPkg.PWOverridesChanged += OnGlobalSettingsChanged;
            resultsListView.ItemsSource = _view;
            resultsListView.AllowUserDefinedSort();
            // Each of the three facet filters sends FilterChanged to OnServerFilterChanged. Only
            // the Files facet gets the extra option label passed as the second argument.
            _filterCheckers = new PWFacetFilter("Checkers", null, "Show only results from the ticked checkers (the editor's squiggles follow this one too)");
            _filterProjects = new PWFacetFilter(ProjectsFacetKey, null, "Show only results from the ticked projects");
            _filterFiles = new PWFacetFilter("Files", "Include current file", "Show only results from the ticked files");
            _filterCheckers.FilterChanged += OnServerFilterChanged;
            _filterProjects.FilterChanged += OnServerFilterChanged;
            _filterFiles.FilterChanged += OnServerFilterChanged;
            filterPanel.Children.Add(_filterCheckers);
            filterPanel.Children.Add(_filterProjects);
            filterPanel.Children.Add(_filterFiles);

            _setPicker = new PWFilterSetPicker();
            _setPicker.SetSelected += OnFilterSetSelected;
            _setPicker.SetRenamed += OnFilterSetRenamed;
            setPickerHost.Children.Add(_setPicker);

            // The Line column is the only one marked Required. The manager is given the per-user
            // config store so that LoadConfig can restore its saved state.
            _columns = new PWColumnManager(new[] {
                new PWColumnDef { Name = "Fix", Header = "Fix", DefaultWidth = 34, Column = colResFixable },
                new PWColumnDef { Name = "Line", Header = "Line", DefaultWidth = 60, Column = colResLine, Required = true },
                new PWColumnDef { Name = "File", Header = "Filename", DefaultWidth = 160, Column = colResFile },
                new PWColumnDef { Name = "Level", Header = "Level", DefaultWidth = 70, Column = colResLevel },
                new PWColumnDef { Name = "Message", Header = "Message", DefaultWidth = 450, Column = colResMessage },
                new PWColumnDef { Name = "Checker", Header = "Checker", DefaultWidth = 200, Column = colResChecker },
                new PWColumnDef { Name = "Category", Header = "Category", DefaultWidth = 150, Column = colResCategory } },
                _config, resultsListView);
            _columns.LoadConfig();

            var savedGroupBy = _config.GetString("GroupBy", null);
            // A non-empty saved value counts as a grouping the user chose explicitly.
            _groupByChosen = !String.IsNullOrEmpty(savedGroupBy);
            SelectByContent(cmbGroupBy, savedGroupBy);
            BuildLevelFilterItems();
            SelectByContent(cmbFilterLevel, _config.GetString("LevelFilter", null));
            // The filter is read back from the item that ended up selected, not from the raw saved
            // string. When nothing is selected, or the content is not a string, it falls back to
            // "".
            _levelFilter = (cmbFilterLevel.SelectedItem as ComboBoxItem)?.Content as string ?? "";
            ApplyGrouping();

            // Active-document tracking is hooked only once the control has loaded, not during
            // construction.
            Loaded += (s, e) => HookActiveDocTracking();
            chkEditorLink.IsChecked = PWEditorLink.Preferred;
            // The setting is stored under TrackFileV2 and is on by default, while OnlyCurrentFile
            // and ShowSuppressed default to off.
            _trackFile = _config.GetInt("TrackFileV2", 1) != 0;
            chkTrackFile.IsChecked = _trackFile;
            _onlyCurrentFile = _config.GetInt("OnlyCurrentFile", 0) != 0;
            chkOnlyCurrentFile.IsChecked = _onlyCurrentFile;
            _showSuppressed = _config.GetInt("ShowSuppressed", 0) != 0;   // hidden by default
            chkShowSuppressed.IsChecked = _showSuppressed;

            // Drag-select toggle (default ON).
            _dragSelect = _config.GetInt("DragSelect", 1) != 0;
            chkDragSelect.IsChecked = _dragSelect;

            UpdateLoadMoreLabel();
            UpdateFacetPickersEnabled();
            // _initialized becomes true only after every toolbar control above holds its restored
            // value.
            _initialized = true;
            UpdateCommandStates();

            // The timer uses Background priority, so its ticks run after higher-priority
            // dispatcher work.
            _pollTimer = new DispatcherTimer(DispatcherPriority.Background);
            _pollTimer.Tick += OnPollTimerTick;
            _pollTimer.Interval = TimeSpan.FromMilliseconds(_pollInterval_ms);
            _pollTimer.Start();
        }

        private void LoadPollConfig()
        {
            // The interval is clamped to at least 250 ms. A saved 100 becomes 250, and a missing
            // setting gives 1500.
            _pollInterval_ms = Math.Max(250, _config.GetInt("PollInterval_ms", 1500));
            _alwaysPoll = _config.GetInt("AlwaysPoll", 0) != 0;
        }

        /// <summary>(Re)reads the solution's Results settings: the hit-row cap and
        /// the Load-more growth. Returns whether either value changed.</summary>
        private bool LoadResultsCapSettings()
        {
            // When there are no settings or no Results section, both values come out as 0.
            var results = PWSettingsStore.EffectiveForCurrentSolution()?.Results;
            // Negative settings are clamped to 0, and a cap of 0 turns the ceiling off (see
            // LoadPaused).
            int maxResults = Math.Max(0, results?.MaxResults ?? 0);
            int loadMore = Math.Max(0, results?.LoadMoreCount ?? 0);
            // Returns false without side effects when both values match what is held.
            if (maxResults == _maxResults && loadMore == _loadMoreCount)
                return false;

            // Only a cap change cancels the pending report and resets the ceiling. For example, a
            // cap going from 1000 to 2000 sets the ceiling to 2000, while a Load-more change from
            // 200 to 300 alone leaves the ceiling as it is.
            bool capChanged = maxResults != _maxResults;
            _maxResults = maxResults;
            _loadMoreCount = loadMore;
            if (capChanged)
            {
                CancelPendingReport();
                // A new cap gives a new working set.
                _loadCeiling = _maxResults;
            }
            return true;
        }

        /// <summary>Re-reads the caps once per entry; Clear() opens the gate
        /// for the next one.</summary>
        private void EnsureResultsCapSettings()
        {
            // Clear resets _capSettingsLoaded, so this check lets the settings be read again after
            // each Clear.
            if (_capSettingsLoaded)
                return;
            _capSettingsLoaded = true;
            // When nothing changed, the label and status are not refreshed.
            if (!LoadResultsCapSettings())
                return;
            // A changed cap changes the toolbar and the status text.
            UpdateLoadMoreLabel();
            RefreshStatus();
        }

        /// <summary>The Next / Previous / Apply / Apply All toolbar: plain text
        /// buttons by default; with the icons option on, an icon in place of
        /// the text.</summary>
        private void ApplyToolbarButtonStyle()
        {
            bool icons = false;
            // If reading the setting throws, the failure is traced and the buttons stay as text.
            try { icons = PWSettingsStore.Global?.ResultsToolbarIcons ?? false; }
            catch (Exception ex) { Trace.TraceWarning($"[PWResults] toolbar-look setting read failed: {ex.Message}"); }
            // The strip indexes are 1-based, so cell 4 covers pixels 48 to 63 of the strip.
            SetButtonContent(btnGotoNext, icons, "Next", StripIcon(4));
            SetButtonContent(btnGotoPrev, icons, "Previous", StripIcon(5));
            SetButtonContent(btnApplySelected, icons, "Apply", PackIcon("ApplyCodeChanges1_16x.png"));
            SetButtonContent(btnApplyAll, icons, "Apply All", PackIcon("ApplyCodeChangesPlus_16x.png"));
        }

        private static void SetButtonContent(Button btn, bool icons, string label, ImageSource icon)
        {
            // The text label is used when icons are off and also when the icon could not be
            // loaded, which means PackIcon or StripIcon returned null.
            if (!icons || icon == null)
            {
                btn.Content = label;
                btn.Padding = new Thickness(6, 2, 6, 2);
                return;
            }
            btn.Content = new Image
            {
                Source = icon,
                Width = 16,
                Height = 16,
                Stretch = Stretch.Uniform,
                SnapsToDevicePixels = true
            };
            btn.Padding = new Thickness(4, 2, 4, 2);   // a square button around the glyph
        }

        /// <summary>A Resources PNG as an icon source. Loaded by URI with
        /// BitmapCacheOption.OnLoad, so no stream is held open; cached, also
        /// when loading fails.</summary>
        private static ImageSource PackIcon(string fileName)
        {
            // The whole lookup-load-store sequence runs under the lock, so each file is loaded at
            // most once.
            lock (_iconCache)
            {
                if (_iconCache.TryGetValue(fileName, out var cached))
                    return cached;
                ImageSource src = null;
                try
                {
                    var asmName = typeof(PWResultsControl).Assembly.GetName().Name;
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // The pack URI points at the Resources folder of this control's own assembly,
                    // using the assembly's short name.
                    bi.UriSource = new Uri($"pack://application:,,,/{asmName};component/Resources/{fileName}", UriKind.Absolute);
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.EndInit();
                    // Freezing makes the bitmap immutable and usable from any thread, which
                    // matters because the cache is static.
                    bi.Freeze();
                    src = bi;
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning($"[PWResults] loading {fileName} failed: {ex.Message}");
                }
                // Null is cached when loading fails, so a missing or broken file is not retried.
                _iconCache[fileName] = src;
                return src;
            }
        }

        /// <summary>One 16x16 cell (1-based index) cropped out of the Images.png
        /// strip.</summary>
        private static ImageSource StripIcon(int index)
        {
            // The key adds the cell index to the strip name, so cropped cells and the whole strip
            // sit in the cache under different keys.
            string key = $"Images.png#{index}";
            lock (_iconCache)
            {
                if (_iconCache.TryGetValue(key, out var cached))
                    return cached;
            }
            ImageSource src = null;
            try
            {
                // The bounds check requires the strip to be wide enough for the cell. Index 5
                // needs at least 80 px and crops x from 64 to 80. A narrower strip, or a strip
                // that failed to load, gives null.
                if (PackIcon("Images.png") is BitmapSource strip &&
                    strip.PixelWidth >= index * 16)
                {
                    var cropped = new CroppedBitmap(strip, new Int32Rect((index - 1) * 16, 0, 16, 16));
                    cropped.Freeze();
                    src = cropped;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"[PWResults] cropping toolbar icon {index} failed: {ex.Message}");
            }
            // A failed or out-of-range crop is cached as null, the same way PackIcon caches a
            // failed load.
            lock (_iconCache)
                _iconCache[key] = src;
            return src;
        }

        /// <summary>
        /// Empties the working set, resets paging, facet and grouping state, and drops cached parse
        /// results. The next EnsureResultsCapSettings call then re-reads the caps.
        /// </summary>
        public void Clear()
        {
            _reportWhenLoaded = false;
            _fetchEpoch++;            // discard any in-flight paging fetch
            _items.Clear();
            _rowsById.Clear();
            _reinsertAnchors.Clear();
            _cursor = 0;
            _sinceGeneration = 0;
            _totalResults = -1;
            _serverHasMore = false;
            // The ceiling goes back to the current cap, which undoes any growth from Load-more.
            _loadCeiling = _maxResults;     // a fresh working set
            _capSettingsLoaded = false;     // next entry: re-read this solution's caps
            _appliedFilters = null;
            _facetsLoaded = false;
            _facetStateRestored = false;
            _renamesAwaitingStore.Clear();
            _projectGuidByName.Clear();
            _projectNameByGuid.Clear();
            _ambiguousProjectGuids.Clear();
            _groupByDefaulted = false;
            _collapsedGroups.Clear();
            _collapsedStateRestored = false;
            _suppressedCount = 0;
            // Any delayed filter-set save is written out before the picker and the restore flag
            // are reset below.
            FlushPendingFilterSetSave();        // before the reset
            _filterSetsRestored = false;
            _setPicker.Reset();
            // Each facet accessor is applied to this instance. Every facet is set back to show
            // all, with include-current-file off and an empty checked state.
            foreach (var (_, get) in _facets)
            {
                var fv = get(this);
                fv.IsShowAll = true;
                fv.IncludeCurrentFile = false;
                fv.SetCheckedState(String.Empty);
            }
            // Also clears the parse-results cache and resets its checker filter by passing null
            // for both arguments.
            PwParseResults.ClearCache();
            PwParseResults.SetCheckerFilter(null, null);
            // Refreshes the status so the text matches the emptied list.
            RefreshStatus();
        }

        private void OnVsThemeChanged(Microsoft.VisualStudio.PlatformUI.ThemeChangedEventArgs e)
        {
            // The update is queued onto this control's dispatcher. The callback can run after
            // shutdown, which is why it checks _shutdown first.
            Dispatcher.BeginInvoke(new Action(() => {
                if (_shutdown) return;
                IsDarkTheme = VaWPFTheming.ThemeContext.IsDarkTheme;
            }));
        }
    }
}
