/*
 * Hosts the inspection tool window's content: a grouped, sortable quick-fix list bound to
 * QuickFixControlViewModel, a set of PW tabs, inline notice bars, an ask banner and one shared
 * status bar. The constructor runs in a fixed order. It creates the PW tab controls, builds the
 * status bar from their detached status content, restores column, sort and grouping settings from
 * the registry, then subscribes to settings, view-model and PW server events and registers its
 * banner delegates on PWAsk. Tab, bar and status-bar visibility is recomputed from static flags on
 * VaPWClangPkg and Settings whenever those events fire, and a one-second timer polls the PW
 * server's run state off the UI thread. Cleanup undoes the subscriptions, stops the timers, closes
 * the tabs and writes the settings back to the registry.
 */
#pragma warning disable CA1303

using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.IPC;
using TelvoVan.VaCodeInspections.PW;
using TelvoVan.VaCodeInspections.ViewModels;
using VaPWServer = TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace TelvoVan.VaCodeInspections.Controls
{
    internal partial class QuickFixListControl : UserControl
    {
        /// <summary>
        /// Created in the constructor with this control's Dispatcher, before InitializeComponent,
        /// and set as DataContext so the XAML bindings resolve against it. The constructor also
        /// hands it quickFixListView through listViewControl.
        /// </summary>
        internal readonly QuickFixControlViewModel _viewModel;
        /// <summary>
        /// Grouped view over the view model's QuickFixList, exposed through View; ApplyGrouping
        /// rewrites its GroupDescriptions.
        /// </summary>
        private FlatGroupListCollectionView _view;
        /// <summary>
        /// The PW tab controls are created by CreatePWTabs and also set as the tab contents.
        /// ApplyPWServerState, the status bar and Cleanup all reach the tabs through these fields.
        /// </summary>
        internal PW.PWResultsControl pwResultsControl;
        internal PW.PWQueueControl pwQueueControl;
        internal PW.PWSuppressionsControl pwSuppressionsControl;
        internal PW.PWStatsControl pwStatsControl;
        internal PW.PWLogControl pwLogControl;
        internal PW.PWCommDebugControl pwCommDebugControl;
        internal PW.PWdbBrowserControl pwDbBrowserControl;
        internal PW.PWSettingsControl pwSettingsControl;
        // The ask currently shown in the banner; null when the banner is hidden.
        private PW.PWAskRequest _currentAsk;
        /// <summary>
        /// SetSinglePageMode ignores repeated calls with the same value. While this is set,
        /// UpdateStatusBarTabContent shows the parsing text whatever tab is selected.
        /// </summary>
        private bool _singlePageMode;            // DevTabs off: Fixes tab hosted inside topGrid, not inside tabControl
        /// <summary>
        /// Set by SelectFirstVisibleTab when it has to move away from a hidden tab. It is cleared
        /// when that tab is restored or when tabControl's selection changes.
        /// </summary>
        private TabItem _tabToRestore;           // tab to return to when it becomes visible again
        /// <summary>
        /// One TextBlock instance, mapped to the Fixes tab and to every old diagnostic tab in
        /// _statusContentByTab; UpdateParsingStatusBar writes its Text.
        /// </summary>
        private TextBlock _parsingStatusContent; // shared "Parsing failed/skipped" text; shown while the Fixes tab is selected
        /// <summary>
        /// Element shown in statusTabContent while a tab is selected. A tab with no entry, such as
        /// PW Settings, shows no tab content.
        /// </summary>
        private readonly Dictionary<TabItem, FrameworkElement> _statusContentByTab = new Dictionary<TabItem, FrameworkElement>();
        /// <summary>
        /// Columns left out of the grid. ApplyHiddenColumns rebuilds the grid from _columnsCache
        /// without them, and SaveToRegistry stores a 0/1 visible flag for each column from this
        /// set.
        /// </summary>
        private readonly HashSet<GridViewColumn> _hiddenColumns = new HashSet<GridViewColumn>();
        /// <summary>
        /// Every column in XAML order, captured once before any hiding. ApplyHiddenColumns clears
        /// gridview.Columns and needs the originals to rebuild it, and SaveToRegistry maps
        /// GetSort's index back to a column through this list.
        /// </summary>
        private readonly List<GridViewColumn> _columnsCache = new List<GridViewColumn>();
        /// <summary>
        /// Active grouping, persisted as an int under "Grouping". It also keys _collapsedGroups, so
        /// each grouping keeps its own collapsed set.
        /// </summary>
        private GroupBy _grouping;

        private DispatcherTimer _statusMessageTimer;    // transient status-bar message timeout
        private DispatcherTimer _runStateTimer;         // periodic run-state poll
        /// <summary>
        /// Set on the UI thread before the work item is queued and cleared in the pool thread's
        /// finally. It is volatile because the two threads write and read it.
        /// </summary>
        private volatile bool _runStatePollInProgress;  // a run-state poll is still in flight
        /// <summary>
        /// Checked on the pool thread and again inside the dispatched callback, so a poll that
        /// finishes after Cleanup drops its result.
        /// </summary>
        private volatile bool _statusBarClosed;         // set on Cleanup so the run-state poll stops
        /// <summary>Right-aligned run state; the panel is hidden when there is no run state.</summary>
        internal void SetStatusRunState(string text, Brush brush, string runningTasks = null)
        {
            // Null text becomes empty, and the empty check below then collapses the panel. Passing
            // (null, null) therefore clears the run state.
            statusRunState.Text = text ?? string.Empty;
            statusRunDot.Fill = brush;
            statusSticky.ToolTip = runningTasks;
            // Hide the whole panel when PW is torn down / there is no run state.
            statusSticky.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            // Run-state visibility is one of the status bar's inputs, so the bar and its separator
            // are recomputed after every change.
            UpdateStatusBarVisibility();
        }

        /// <summary>Transient left-aligned status message; auto-hides after a moment (longer for an error).</summary>
        internal void SetStatusMessage(string text, bool isError)
        {
            // Stopping first gives a new message its full duration, instead of letting the
            // previous message's pending tick clear it early.
            _statusMessageTimer?.Stop();
            // Null or empty text clears the message at once; the timer's Tick handler calls this
            // path with null.
            if (string.IsNullOrEmpty(text))
            {
                statusMessage.Text = string.Empty;
                statusMessage.Visibility = Visibility.Collapsed;
            }
            else
            {
                statusMessage.Text = text;
                statusMessage.Visibility = Visibility.Visible;
                // Errors in orange-red; otherwise the same themed text color as the rest of the status bar.
                if (isError)
                    statusMessage.Foreground = Brushes.OrangeRed;
                else
                    statusMessage.SetResourceReference(TextBlock.ForegroundProperty, "ButtonTextNormal");
                // The timer is created in InitStatusBar, so this method needs InitStatusBar to
                // have run first. The timeout is PWStatusBar.ErrorMessageDuration for errors and
                // PWStatusBar.MessageDuration otherwise.
                _statusMessageTimer.Interval = isError ? PWStatusBar.ErrorMessageDuration : PWStatusBar.MessageDuration;
                _statusMessageTimer.Start();
            }
            UpdateStatusBarVisibility();
        }

        // A tab contributes status content unless it has none or it is an empty text block.
        private bool HasTabStatusContent()
        {
            // Example: with the Fixes tab selected and no parsing text, the content is the shared
            // TextBlock with empty Text, so the result is false. A PW tab's panel is not a
            // TextBlock, so it counts whatever it holds.
            FrameworkElement content = statusTabContent.Content as FrameworkElement;
            if (content == null)
                return false;
            TextBlock text = content as TextBlock;
            return text == null || !string.IsNullOrEmpty(text.Text);
        }

        // Visible if there is a run state, any tab status content or a status message.
        private void UpdateStatusBarVisibility()
        {
            // Reads back the visibility that SetStatusRunState set on the panel instead of keeping
            // a separate flag.
            bool hasRun = statusSticky.Visibility == Visibility.Visible;
            bool hasTab = HasTabStatusContent();
            // Separator only when both sides are shown.
            statusStickySep.Visibility = (hasRun && hasTab) ? Visibility.Visible : Visibility.Collapsed;
            // Example: no run state, the Fixes tab selected with empty parsing text, and no
            // message collapses the whole bar. Any one of the three shows it.
            statusBar.Visibility = hasRun || hasTab || statusMessage.Visibility == Visibility.Visible
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // Run-state poll, once a second while the control is visible and PW is up. Skipped while the Queue tab
        // polls on its own (unless a support dump is in flight) or while the previous poll is still pending.
        // The request runs on a pool thread; the result is applied on the UI thread at Background priority.
        private void OnRunStateTimerTick(object sender, EventArgs e)
        {
            // The timer keeps ticking while the window is hidden; this check skips the server I/O
            // until the control is visible again.
            if (_statusBarClosed || !IsVisible)
                return;
            // The panel is cleared only when it is still visible, so repeated ticks while PW is
            // down do no work.
            if (!VaPWClangPkg.IsPWServerInitialized)
            {
                if (statusSticky.Visibility == Visibility.Visible)
                    SetStatusRunState(null, null);   // PW torn down mid-session: clear the run-state text
                return;
            }
            if ((pwQueueControl.IsPolling && !PWStatusBar.SupportDumpInFlight) || _runStatePollInProgress)
                return;   // own poller already keeps it fresh; or the previous poll I/O is still in flight

            // Set before queuing, so a tick that arrives before the work item runs does not queue
            // a second request.
            _runStatePollInProgress = true;
            // Read here on the UI thread before the hop. The dispatched callback formats this
            // snapshot, not the value at the time the result arrives.
            bool stepping = pwQueueControl.IsStepping;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Stays null when the server is not running or the request throws; the UI callback
                // then treats the poll as not ok.
                VaPWServer.GetRunState.ReturnValue state = null;
                try
                {
                    if (!_statusBarClosed && PWServer_client.IsServerRunning())
                        state = PWServer_client.GetRunState();
                }
                catch (Exception ex) { Trace.WriteLine("VA: [PWStatusBar] run-state poll failed: " + ex.Message); }
                finally { _runStatePollInProgress = false; }   // first thing after the blocking I/O, so the next tick can poll again

                // Skips the dispatcher hop entirely when Cleanup ran during the request.
                if (_statusBarClosed)
                    return;
                // Background priority lets input and rendering go ahead of the status update.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (_statusBarClosed)
                        return;   // tool window closed while the request was in flight
                    // When ok is false, FormatRunState gets a null queue state, zero counts and
                    // not-empty, and FormatRunningTasks gets null.
                    bool ok = state != null && state.ok;
                    PWStatusBar.FormatRunState(ok ? (IPC.Messages.PWQueueRunState?)state.QueueRunState : null,
                        ok ? state.RunningTasksCount : 0, ok ? state.PendingTasksTotal : 0, stepping, ok && state.IsEmpty,
                        out string runText, out Brush dot);
                    SetStatusRunState(runText, dot, PWStatusBar.FormatRunningTasks(ok ? state.RunningTaskNames : null));
                    // While a support dump runs, show its progress from the same poll.
                    if (PWStatusBar.SupportDumpInFlight && state != null && !string.IsNullOrEmpty(state.SupportDumpProgress))
                        PWStatusBar.ShowMessage(state.SupportDumpProgress + "…", false);
                }));
            });
        }

        public static readonly string ParsingFailedString = "Parsing failed!";
        public static readonly string ParsingSkippedString = "Parsing skipped...";
        /// <summary>
        /// Last text handed to UpdateParsingStatusBar. It is static, so it outlives a single
        /// control, and it is compared to skip repeated identical updates.
        /// </summary>
        static string parsing_statusbar = "";

        /// <summary>
        /// Runs on the UI thread. The order matters: the view model and view come first, then XAML,
        /// then the tabs and status bar, then restored settings, and event subscriptions last.
        /// </summary>
        public QuickFixListControl()
        {
            // Throws when called from any other thread.
            ThreadHelper.ThrowIfNotOnUIThread();
            _viewModel = new QuickFixControlViewModel(Dispatcher);
            _view = new FlatGroupListCollectionView(_viewModel.QuickFixList);
            DataContext = _viewModel;

            // DataContext is already set, so bindings created here see the view model immediately.
            InitializeComponent();
            // Create the PW tabs now, before InitStatusBar: the status bar takes its content from them.
            CreatePWTabs();
            // Besides building the status bar, this starts the run-state timer and attaches
            // PWStatusBar.
            InitStatusBar();
            // With add false the text becomes empty. The shared static resets to "" so the next
            // real text is not skipped as a duplicate of an earlier instance's text.
            UpdateParsingStatusBar(null, false);
            _viewModel.listViewControl = quickFixListView;
            GridView gridview = (GridView)quickFixListView.View;
            // Column names used in registry key names and matched against menu item Tags by
            // GetColumnByName, e.g. LineColumn gives "ColumnLine_Width" and "ColumnLine_Visible".
            _columnNames = new Dictionary<GridViewColumn, string>
            {
                { FixableColumn, "Fixable" },
                { LevelColumn, "Level" },
                { LineColumn, "Line" },
                { FilenameColumn, "Filename" },
                { CodeIssueColumn, "CodeIssue" },
                { CheckerColumn, "Checker" },
                { CategoryColumn, "Category" },
            };
            // Snapshot of the columns before any are hidden; later rebuilds use this list.
            foreach (GridViewColumn col in gridview.Columns)
                _columnsCache.Add(col);
            // Default sort is Line ascending; LoadFromRegistry may replace it with the stored
            // column and direction.
            quickFixListView.AllowUserDefinedSort();
            quickFixListView.SetSort(LineColumn, true);
            miGroupByNone.IsChecked = true;
            _viewModel.IsVisible = true;
            // Checker and Category are hidden by default — opt-in columns, not part of the standard view.
            _hiddenColumns.Add(CheckerColumn);
            _hiddenColumns.Add(CategoryColumn);
            // Defaults are applied before LoadFromRegistry. A stored visible flag of 1 re-shows a
            // column, 0 hides it, and a missing value (-1) keeps the default.
            ApplyHiddenColumns();
            LoadFromRegistry();
            // Needs the PW tab controls from CreatePWTabs, since it picks status content and tab
            // selection.
            ApplyTabVisibility();

            // With the headers feature off, every menu item tied to headers, file scoping or file
            // grouping is collapsed.
            if (!Settings.EnableIssuesInHeadersFeature)
            {
                miSeparator.Visibility = Visibility.Collapsed;
                miShowIssuesInIncludedHeaders.Visibility = Visibility.Collapsed;
                miShowResultsForCurrentFileOnly.Visibility = Visibility.Collapsed;
                miShowResultsForSelectedCheckersOnly.Visibility = Visibility.Collapsed;
                miToggleFilename.Visibility = Visibility.Collapsed;
                miGroupByFileName.Visibility = Visibility.Collapsed;
            }

            // Syncs menu items and the package's command states with the restored settings.
            UpdateUI();

            // Connect to the ViewModel changes
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;

            // Listen to settings changes
            Settings.SettingsChanged += OnSettingsChanged;
            // Selection changes re-evaluate which menu commands are enabled.
            quickFixListView.SelectionChanged += QuickFixListView_SelectionChanged;

            // Applied once now, then again on each PWServerStateChanged event, which is marshalled
            // to the UI thread.
            ApplyPWServerState();
            VaPWClangPkg.PWServerStateChanged += OnPWServerStateChanged;
            VaPWClangPkg.PWOverridesChanged += OnPWSettingsChangedElsewhere;

            ApplyAskBannerTheme();
            // PWAsk holds a single set of static delegates, so the latest control wins. Cleanup
            // clears them only while they still point at this instance.
            PWAsk.ShowBanner = ShowAskBanner;
            PWAsk.DismissBanner = HideAskBanner;
            PWAsk.SetAttention = SetToolWindowAttention;
            PWAsk.ReshowCurrent();   // re-show the current environment's ask in case the tool window was just reopened
        }

        private void CreatePWTabs()
        {
            // Each assignment stores the new control in its field and also makes it the tab's
            // content.
            tabItemPWResults.Content = pwResultsControl = new PW.PWResultsControl();
            tabItemPWQueue.Content = pwQueueControl = new PW.PWQueueControl();
            tabItemPWSuppressions.Content = pwSuppressionsControl = new PW.PWSuppressionsControl();
            tabItemPWStats.Content = pwStatsControl = new PW.PWStatsControl();
            tabItemPWLog.Content = pwLogControl = new PW.PWLogControl();
            tabItemPWCommDebug.Content = pwCommDebugControl = new PW.PWCommDebugControl();
            tabItemPWdbBrowser.Content = pwDbBrowserControl = new PW.PWdbBrowserControl();
            tabItemPWSettings.Content = pwSettingsControl = new PW.PWSettingsControl();
        }

        /// <summary>
        /// No-op when no tool window instance exists.
        /// </summary>
        private static void SetToolWindowAttention(bool attention)
        {
            QuickFixListToolWindow.GetToolWindow()?.SetAttentionCaption(attention);
        }

        /// <summary>
        /// Theme color categories passed to ThemeResourceKey by ApplyAskBannerTheme.
        /// </summary>
        private static readonly Guid ShellInternalColorsCategory = new Guid("5af241b7-5627-4d12-bfb1-2b67d11127d7");
        private static readonly Guid ShellColorsCategory = new Guid("73708ded-2d56-4aad-b8eb-73b20d3f4bff");

        // Look up a theme brush by key, falling back to the compiled default where the host doesn't define it.
        private object PickBannerBrushKey(Guid category, string name, object fallback)
        {
            var key = new ThemeResourceKey(category, name, ThemeResourceKeyType.BackgroundBrush);
            return askBanner.TryFindResource(key) is Brush ? key : fallback;
        }

        // Use theme brushes when available, so the banner matches dark/light VS themes and high contrast.
        private void ApplyAskBannerTheme()
        {
            // Each of the three keys falls back independently, so the banner can mix shell brushes
            // and info-bar brushes.
            var background = PickBannerBrushKey(ShellInternalColorsCategory, "EnvironmentLayeredBackground", InfoBarColors.InfoBarBackgroundBrushKey);
            var border     = PickBannerBrushKey(ShellInternalColorsCategory, "EnvironmentLayeredBorder", InfoBarColors.InfoBarBorderBrushKey);
            var foreground = PickBannerBrushKey(ShellColorsCategory, "TextFillPrimary", InfoBarColors.InfoBarBackgroundTextBrushKey);
            askBanner.SetResourceReference(Border.BackgroundProperty, background);
            askBanner.SetResourceReference(Border.BorderBrushProperty, border);
            bannerText.SetResourceReference(TextBlock.ForegroundProperty, foreground);
            // The checkbox uses the same foreground as the text so its label stays readable on the
            // chosen background.
            bannerCheck.SetResourceReference(Control.ForegroundProperty, foreground);
        }

        // Prefer the ask's ready-made icon art; otherwise render its image moniker.
        private void SetAskBannerIcon()
        {
            // When the ask provides no ready-made art, the icon is rendered from
            // PWInfoBar.AskIcon's moniker against the banner's background.
            bannerIcon.Source = PWInfoBar.AskIconArt;
            if (bannerIcon.Source == null)
            {
                var moniker = PWInfoBar.AskIcon;
                bannerIcon.Source = new VaWPFTheming.MonikerImage(moniker.Guid, moniker.Id)
                    .SetVisualVariables(askBanner, true).GetImageSource();
            }
            // The icon collapses when neither source produces an image.
            bannerIcon.Visibility = bannerIcon.Source == null ? Visibility.Collapsed : Visibility.Visible;
        }

        // Show the pending ask inline as a banner: message, one button per ask option and an optional checkbox.
        private void ShowAskBanner(PW.PWAskRequest req)
        {
            if (req == null)
                return;
            _currentAsk = req;
            SetAskBannerIcon();
            bannerText.Text = string.IsNullOrEmpty(req.Title) ? req.Message : req.Message;
            bannerButtons.Children.Clear();
            foreach (var option in req.Options)
            {
                var captured = option; // avoid closure capture issues
                var button = new Button { Content = captured.Label, Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2), MinWidth = 60 };
                // The click only invokes the option's OnChosen; the handler itself does not hide
                // the banner.
                button.Click += (sender, e) => { captured.OnChosen?.Invoke(); };
                bannerButtons.Children.Add(button);
            }
            // The checkbox starts from the request's value; BannerCheck_Toggled writes user
            // changes back into that same request.
            if (req.Checkbox != null)
            {
                bannerCheck.Content = req.Checkbox.Label;
                bannerCheck.IsChecked = req.Checkbox.Checked;
                bannerCheck.Visibility = Visibility.Visible;
            }
            else
            {
                bannerCheck.Visibility = Visibility.Collapsed;
                bannerCheck.Content = null;
            }
            askBanner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Writes the checkbox state into the displayed request, so the request object carries the
        /// user's choice. Nothing is written once no ask is shown.
        /// </summary>
        private void BannerCheck_Toggled(object sender, RoutedEventArgs e)
        {
            if (_currentAsk?.Checkbox != null)
                _currentAsk.Checkbox.Checked = bannerCheck.IsChecked ?? false;
        }

        // Ignores a call for an ask other than the currently displayed one (a later-dismissed
        // earlier ask must not wipe out a still-open banner for a different, unrelated prompt).
        private void HideAskBanner(PW.PWAskRequest req)
        {
            // A null request hides whatever is shown. A request that is not the displayed one
            // leaves the banner alone, compared by reference.
            if (req != null && _currentAsk != null && !ReferenceEquals(req, _currentAsk))
                return;
            askBanner.Visibility = Visibility.Collapsed;
            bannerButtons.Children.Clear();
            _currentAsk = null;
        }

        // Server state changes may arrive off the UI thread.
        private void OnPWServerStateChanged(object sender, EventArgs e)
        {
            // Posting instead of calling directly lets ApplyPWServerState touch controls on the UI
            // thread.
            Dispatcher.BeginInvoke(new Action(ApplyPWServerState));
        }

        private void ApplyPWServerState()
        {
            bool pwRunning = VaPWClangPkg.IsPWServerInitialized;
            // "disabled" means PW is not running because the current target is disabled. In that
            // state the Settings tab stays enabled and loaded so the user can change it.
            bool disabled = !pwRunning && VaPWClangPkg.IsCurrentTargetDisabled;
            if (!pwRunning)
            {
                // A PW stop clears the visible data rather than freezing the last counts as if live.
                pwQueueControl?.Clear();
                pwResultsControl?.Clear();
                pwSuppressionsControl?.Clear();
                pwStatsControl?.Reset();
                pwLogControl?.Clear();
                pwCommDebugControl?.Clear();
                pwDbBrowserControl?.Clear();
                // In the disabled state the Settings tab loads the current solution's values;
                // otherwise it is cleared along with the rest.
                if (disabled)
                    pwSettingsControl?.LoadForCurrentSolution();
                else
                    pwSettingsControl?.Clear();
                // PW is off: clear the run state.
                SetStatusRunState(null, null);
            }
            else
            {
                pwSettingsControl?.LoadForCurrentSolution();
            }
            // The tabs stay in place but are disabled while PW is down; ApplyTabVisibility below
            // decides whether they are shown.
            pwQueueControl.IsEnabled = pwRunning;
            pwResultsControl.IsEnabled = pwRunning;
            pwSuppressionsControl.IsEnabled = pwRunning;
            pwStatsControl.IsEnabled = pwRunning;
            pwLogControl.IsEnabled = pwRunning;
            pwCommDebugControl.IsEnabled = pwRunning;
            pwDbBrowserControl.IsEnabled = pwRunning;
            VaPWClangPkg pkg = VaPWClangPkg.Instance;
            // Unlike "disabled" above, this asks the package instance about the solution and is
            // false when there is no instance.
            bool pwDisabledForSelection = !pwRunning && (pkg?.IsCurrentSolutionPWDisabled() ?? false);
            pwSettingsControl.IsEnabled = pwRunning || disabled;
            // pkg is non-null whenever pwDisabledForSelection is true, because that needs
            // pkg?.IsCurrentSolutionPWDisabled() to return true.
            pwDisabledBar.Visibility = pwDisabledForSelection && !pkg.IsPWDisabledBarHidden()
                ? Visibility.Visible : Visibility.Collapsed;
            // Each notice bar can show only while PW is not running. The locked, API-mismatch and
            // crashed bars also stay hidden while their notice is still pending.
            pwLockedBar.Visibility = !pwRunning && VaPWClangPkg.IsPWLockedByAnotherInstance && !VaPWClangPkg.IsPWLockNoticePending
                ? Visibility.Visible : Visibility.Collapsed;
            pwNoCppBar.Visibility = !pwRunning && pkg?.IsCurrentSolutionWithoutCppProjects == true
                ? Visibility.Visible : Visibility.Collapsed;
            pwFolderModeBar.Visibility = !pwRunning && VaPWClangPkg.IsInOpenFolderMode
                ? Visibility.Visible : Visibility.Collapsed;
            bool apiMismatch = !pwRunning && VaPWClangPkg.IsPWApiMismatch && !VaPWClangPkg.IsPWApiMismatchNoticePending;
            pwApiMismatchBar.Visibility = apiMismatch ? Visibility.Visible : Visibility.Collapsed;
            if (apiMismatch)
                pwApiMismatchText.Text = VaPWClangPkg.PWApiMismatchReason;
            pwCrashedBar.Visibility = !pwRunning && VaPWClangPkg.IsPWServerCrashed && !VaPWClangPkg.IsPWCrashNoticePending
                ? Visibility.Visible : Visibility.Collapsed;
            if (pwCrashedBar.Visibility == Visibility.Visible)
                pwCrashedText.Text = VaPWClangPkg.PWCrashedReason;
            // Both the links and the tab layout depend on whether PW runs, so they are refreshed
            // after every server state change.
            ApplyOldCiLinks();
            ApplyTabVisibility();
        }

        // The old-inspection links show while the old feature is off; the hide link once it is on.
        private void ApplyOldCiLinks()
        {
            bool oldOn = Settings.EnableCodeInspections;
            pwOldCiLink.Visibility = oldOn ? Visibility.Collapsed : Visibility.Visible;
            pwHideLink.Visibility = oldOn ? Visibility.Visible : Visibility.Collapsed;
            // The crash bar's link mirrors the disabled bar's link.
            pwCrashOldCiLink.Visibility = pwOldCiLink.Visibility;
        }

        // The old inspection tabs show while PW is off and the old feature is on (its diagnostic tabs only
        // with debug tabs); the PW tabs show while the PW server runs.
        private void ApplyTabVisibility()
        {
            // Example: PW running shows the PW tabs and hides Fixes. PW off with the old feature
            // on and debug tabs off gives single-page mode. PW off with the old feature on and
            // debug tabs on shows Fixes and the diagnostic tabs. PW off, old feature off and the
            // target not disabled hides tabControl.
            bool pwRunning = VaPWClangPkg.IsPWServerInitialized;
            bool disabled = !pwRunning && VaPWClangPkg.IsCurrentTargetDisabled;
            bool oldFeature = !pwRunning && Settings.EnableCodeInspections;
            bool debugTabs = DebugTabsEnabled;
            fixesItem.Visibility = Vis(oldFeature);
            tabItemStdout.Visibility = tabItemStderr.Visibility = tabItemParams.Visibility = tabItemYaml.Visibility = tabItemHistory.Visibility
                = Vis(oldFeature && debugTabs);
            tabItemPWResults.Visibility = tabItemPWQueue.Visibility = tabItemPWLog.Visibility
                = tabItemPWSuppressions.Visibility = Vis(pwRunning);
            tabItemPWStats.Visibility = Vis(pwRunning && PWSettingsStore.Global.ShowStatsTab);
            tabItemPWSettings.Visibility = Vis(pwRunning || disabled);
            // Developer PW tabs follow the debug tools switch.
            tabItemPWCommDebug.Visibility = tabItemPWdbBrowser.Visibility = Vis(pwRunning && PWDebugTools.Enabled);
            // Single-page mode applies exactly when Fixes would be the only visible tab.
            bool singlePage = oldFeature && !debugTabs;
            SetSinglePageMode(singlePage);
            // In single-page mode Fixes lives in topGrid, so tabControl is hidden even though
            // fixesItem is marked visible.
            tabControl.Visibility = Vis(!_singlePageMode && (pwRunning || oldFeature || disabled));
            // Selection is fixed up after all visibilities change, and the status bar then follows
            // the resulting selection.
            SelectFirstVisibleTab();
            UpdateStatusBarTabContent();
        }

        // Diagnostic tabs are shown only when the debug-tabs setting is on.
        private static bool DebugTabsEnabled => Settings.ShowDebugTabs;

        // The Fixes tab is normally a tabControl item; when the DevTabs feature is off
        // and the Old code inspector is used, it moves out of the TabControl into topGrid,
        // directly under banners, and the tab control row is hidden.
        private void SetSinglePageMode(bool on)
        {
            // Repeat calls return early. This matters because adding fixesGrid to topGrid twice
            // would fail.
            if (on == _singlePageMode)
                return;
            _singlePageMode = on;
            if (on)
            {
                // The content is cleared before the grid is added to topGrid, because a WPF
                // element can have only one logical parent.
                fixesItem.Content = null;                  // detach from TabItem
                Grid.SetRow(fixesGrid, 1);                 // under the banners (row 0)
                topGrid.Children.Add(fixesGrid);
            }
            else
            {
                // Reverse order: the grid leaves topGrid before it becomes the tab's content
                // again.
                topGrid.Children.Remove(fixesGrid);
                fixesItem.Content = fixesGrid;             // back inside TabItem
            }
        }

        // Switch to the Suppressions tab. No-op unless the tab is visible.
        internal void ShowSuppressionsTab()
        {
            if (tabItemPWSuppressions.Visibility != Visibility.Visible)
                return;
            // Selecting fires StatusBar_TabSelectionChanged, which clears any pending restore and
            // updates the status content.
            tabControl.SelectedItem = tabItemPWSuppressions;
        }

        private static Visibility Vis(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

        private void SelectFirstVisibleTab()
        {
            // 1) if the remembered tab is there again, return to it (tabs come and go with PW)
            if (_tabToRestore?.Visibility == Visibility.Visible)
            {
                // Selecting a tab fires StatusBar_TabSelectionChanged, which clears _tabToRestore,
                // so the field is cleared here explicitly as well.
                tabControl.SelectedItem = _tabToRestore;
                _tabToRestore = null;
                return;
            }
            // 2) the selected tab is hidden: move to the first visible tab and remember the hidden one,
            // but never abandon a tab the user is already on.
            TabItem remember = _tabToRestore;
            // Example: the user is on Log and PW stops. Log is hidden, so it is remembered and the
            // first visible tab is selected. When PW returns, Log is visible again and step 1
            // selects it.
            if (tabControl.SelectedItem is TabItem current)
            {
                if (current.Visibility == Visibility.Visible)
                    return;
                remember = current;
            }
            // FirstOrDefault yields null when no tab is visible, leaving nothing selected.
            tabControl.SelectedItem = tabControl.Items.OfType<TabItem>().FirstOrDefault(tab => tab.Visibility == Visibility.Visible);
            // Assigned after the selection change, because that change's handler resets
            // _tabToRestore to null.
            _tabToRestore = remember;
        }

        // One shared status bar under the quick-fixes panel:
        //  - the old CI "Parsing failed/skipped" text — a field of this control, shown while the Fixes tab is selected;
        //  - PW tab status contents, taken from the tab controls;
        //  - PW tool-window status (run state on the right, transient messages on the left).
        private void InitStatusBar()
        {
            // Created here, not in XAML, because the same instance is shared by several tabs and
            // by single-page mode.
            _parsingStatusContent = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,   // long titles are clipped inside the bar, never stacked on top of the dots
            };
            _parsingStatusContent.SetResourceReference(TextBlock.ForegroundProperty, "ButtonTextNormal");
            // The Fixes tab and all old diagnostic tabs share the one parsing TextBlock.
            foreach (TabItem tab in new[] { fixesItem, tabItemStdout, tabItemStderr, tabItemParams, tabItemYaml, tabItemHistory })
                _statusContentByTab[tab] = _parsingStatusContent;
            // Needs the PW controls created by CreatePWTabs. The Settings tab gets no entry, so
            // selecting it shows no tab content.
            AddTabStatusContent(tabItemPWResults, pwResultsControl);
            AddTabStatusContent(tabItemPWSuppressions, pwSuppressionsControl);
            AddTabStatusContent(tabItemPWQueue, pwQueueControl);
            AddTabStatusContent(tabItemPWStats, pwStatsControl);
            AddTabStatusContent(tabItemPWLog, pwLogControl);
            AddTabStatusContent(tabItemPWCommDebug, pwCommDebugControl);
            AddTabStatusContent(tabItemPWdbBrowser, pwDbBrowserControl);
            // Unsubscribed in Cleanup.
            tabControl.SelectionChanged += StatusBar_TabSelectionChanged;

            // Transient status-bar message auto-clear timer.
            _statusMessageTimer = new DispatcherTimer();
            // SetStatusMessage(null, …) stops the timer, so it fires once per message.
            _statusMessageTimer.Tick += (s, e) => SetStatusMessage(null, false);

            // Run-state timer: ~1 s poll at Background priority.
            _runStateTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _runStateTimer.Tick += OnRunStateTimerTick;
            // Runs until Cleanup; each tick decides on its own whether to poll.
            _runStateTimer.Start();

            // Undone by PWStatusBar.Detach in Cleanup.
            PWStatusBar.Attach(this);
            UpdateStatusBarTabContent();
        }

        private void AddTabStatusContent(TabItem tab, object tabControlContent)
        {
            // The status element is taken out of the tab control and hosted in statusTabContent. A
            // control that does not implement IPWStatusBarContent, or returns null, adds no entry.
            FrameworkElement content = (tabControlContent as IPWStatusBarContent)?.DetachStatusBarContent();
            if (content != null)          // tabs without status content contribute nothing
                _statusContentByTab[tab] = content;
        }

        private void StatusBar_TabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ReferenceEquals(e.OriginalSource, tabControl))   // tabControl's own, not one of the tabs' inner controls (those bubble through too)
            {
                // Any change to tabControl's selection, including one made by
                // SelectFirstVisibleTab, cancels a pending restore.
                _tabToRestore = null;
                UpdateStatusBarTabContent();
            }
        }

        private void UpdateStatusBarTabContent()
        {
            FrameworkElement content = null;
            // In single-page mode there is no tab selection to follow, so the parsing text is
            // shown.
            if (_singlePageMode)
                content = _parsingStatusContent;
            else if (tabControl.SelectedItem is TabItem tab)
                _statusContentByTab.TryGetValue(tab, out content);   // null for a tab without status content
            // Assigns only when the element differs, so moving between tabs that share the parsing
            // TextBlock leaves it in place.
            if (!ReferenceEquals(statusTabContent.Content, content))
                statusTabContent.Content = content;
            UpdateStatusBarVisibility();
        }

        private void PwEnableLink_Click(object sender, RoutedEventArgs e)
        {
            // The bar is hidden at once rather than waiting for the package to raise a server
            // state change.
            pwDisabledBar.Visibility = Visibility.Collapsed;
            VaPWClangPkg.Instance?.EnablePWForCurrentSolution();
        }

        private void PwCrashRestartLink_Click(object sender, RoutedEventArgs e)
        {
            // Hidden right away; ApplyPWServerState shows it again if the restart leaves the
            // server crashed.
            pwCrashedBar.Visibility = Visibility.Collapsed;
            VaPWClangPkg.Instance?.RestartPWServerAfterCrash();
        }

        private void PwOldCiLink_Click(object sender, RoutedEventArgs e)
        {
            // The tabs follow through the package's state and override events rather than through
            // this handler.
            VaPWClangPkg.Instance?.UseOldCIForCurrentSolution();
        }
        private void PwHideLink_Click(object sender, RoutedEventArgs e)
        {
            // Hidden immediately; the package call records the choice for the solution.
            pwDisabledBar.Visibility = Visibility.Collapsed;
            VaPWClangPkg.Instance?.HidePWDisabledBarForCurrentSolution();
        }

        private void MiEnablePwci_Click(object sender, RoutedEventArgs e)
        {
            // Context-menu entry for the same action as the disabled bar's enable link.
            VaPWClangPkg.Instance?.EnablePWForCurrentSolution();
        }

        private void QuickFixListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// Static and callable from any thread. With add false, or a null line, the text is
        /// cleared. A value equal to the last one is skipped. The static is updated before the
        /// lookups below, so a call with no open tool window still records its text.
        /// </summary>
        static public void UpdateParsingStatusBar(string line, bool add = false)
        {
            string line_copy = add && line != null ? line : "";
            if (line_copy == parsing_statusbar)
                return;
            parsing_statusbar = line_copy;
            QuickFixListControl _this = QuickFixListToolWindow.GetToolWindow()?._quickFixListControl;
            if (_this == null)
                return;
            // The action captures a copy, so a later call that changes the static does not alter a
            // pending update.
            string parsing_statusbar_copy = parsing_statusbar;
            Action action = new Action(() =>
            {
                _this._parsingStatusContent.Text = parsing_statusbar_copy;
                _this.UpdateStatusBarVisibility();
            });
            VaCodeInspectionsPackage inst = VaCodeInspectionsPackage.Instance;
            if (inst == null)
                return;
            // The TextBlock must be touched on the main thread, so the update is scheduled through
            // the package's JoinableTaskFactory rather than run inline.
            inst.JoinableTaskFactory.RunAsync(async () =>
            {
                await inst.JoinableTaskFactory.SwitchToMainThreadAsync();
                action();
            });
        }

        // PW Settings (or another code path) changed an override after the fact -> reapply tab visibility.
        private void OnPWSettingsChangedElsewhere(object sender, EventArgs e)
        {
            // Re-posts itself to the UI thread when raised from another thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnPWSettingsChangedElsewhere(sender, e)));
                return;
            }
            ApplyTabVisibility();
        }

        /// <summary>
        /// A settings change can affect columns, menu state, the old-inspection links and tab
        /// layout, so all four are re-applied.
        /// </summary>
        private void OnSettingsChanged(object sender, EventArgs e)
        {
            ApplyHiddenColumns();
            UpdateUI();
            ApplyOldCiLinks();
            ApplyTabVisibility();
        }


        internal static QuickFixListControl FromChild(DependencyObject child)
        {
            // Walks up from the child with no depth limit and returns null when no
            // QuickFixListControl is an ancestor.
            return VaWPFTheming.WindowHelp.GetParentOfType<QuickFixListControl>(child, int.MaxValue);
        }

        /// <summary>
        /// Collapsed state is kept by group.Name per grouping. Example: collapsing "Warning" under
        /// Level grouping, switching to None and back to Level finds "Warning" still in the Level
        /// set.
        /// </summary>
        internal void SetGroupCollapsed(CollectionViewGroup group, bool value)
        {
            if (group == null)
                return;

            // The set for the active grouping is created on first use.
            if (!_collapsedGroups.TryGetValue(_grouping, out HashSet<object> collapsedGroups) || collapsedGroups == null)
            {
                collapsedGroups = new HashSet<object>();
                _collapsedGroups[_grouping] = collapsedGroups;
            }
            if (collapsedGroups == null)
                return;

            if (value)
            {
                // Collapsing an already collapsed group, or expanding one that is not collapsed,
                // changes nothing.
                if (!collapsedGroups.Contains(group.Name))
                    collapsedGroups.Add(group.Name);
            }
            else
                collapsedGroups.Remove(group.Name);
        }

        /// <summary>
        /// Also creates the empty set for the active grouping as a side effect. A null group reads
        /// as not collapsed.
        /// </summary>
        internal bool GetGroupCollapsed(CollectionViewGroup group)
        {
            if (!_collapsedGroups.TryGetValue(_grouping, out HashSet<object> collapsedGroups) || collapsedGroups == null)
            {
                collapsedGroups = new HashSet<object>();
                _collapsedGroups[_grouping] = collapsedGroups;
            }
            if (collapsedGroups == null)
                return false;
            return group == null ? false : collapsedGroups.Contains(group.Name);
        }

        /// <summary>
        /// Uses FindNextItem&lt;object&gt;, so group headers count as stops. Without Shift the
        /// selection moves; with Shift the row is added to the selection.
        /// </summary>
        private void SelectNext(bool backwards, bool rewind = true)
        {
            int newIndex = this.FindNextItem<object>(backwards, rewind);
            if (newIndex >= 0)
            {
                var item = quickFixListView.Items[newIndex];
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) == false)
                    quickFixListView.SelectedIndex = newIndex;
                else if (quickFixListView.SelectedItems_workaround().Contains(item) == false)
                    quickFixListView.SelectedItems.Add(item);
                quickFixListView.ScrollIntoView(item);
                (quickFixListView.ItemContainerGenerator.ContainerFromIndex(newIndex) as ListViewItem)?.Focus();
            }
        }

        /// <summary>
        /// Runs in the preview pass, before the ListView handles the key. It does nothing special
        /// unless the list is visible.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (quickFixListView.IsVisible == false)
            {
                base.OnPreviewKeyDown(e);
                return;
            }

            // Ctrl+Left and Ctrl+Right return without base handling or the custom row navigation
            // below.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) == true)
            {
                if (e.Key == Key.Left || e.Key == Key.Right)
                    return;
            }

            // Ctrl+A selects all rows, then marks every QuickFixViewModel inside the selected
            // group headers as selected too.
            if (Keyboard.Modifiers == ModifierKeys.Control
                && e.Key == Key.A)
            {
                e.Handled = true;
                quickFixListView.SelectAll();
                foreach (var item in quickFixListView.SelectedItems_workaround())
                {
                    if (item is CollectionViewGroup group)
                    {
                        foreach (var subitem in group.Items)
                        {
                            if (subitem is QuickFixViewModel subitemVM)
                                subitemVM.IsSelected = true;
                        }
                    }
                }
                return;
            }

            if (e.Key == Key.Return
                || e.Key == Key.Right
                || e.Key == Key.Left)
            {
                // Left and Right are always consumed. Return is consumed only on a header, so on
                // an item it still reaches OnListViewKeyDown.
                e.Handled = e.Key == Key.Left || e.Key == Key.Right;

                // With no focused or selected row, the first row is used when the list has any.
                int focusedIndex = GetFocusedIndex();
                if (focusedIndex == -1 && quickFixListView.Items.Count > 0)
                    focusedIndex = 0;
                if (focusedIndex < 0)
                    return;
                if (quickFixListView.ItemContainerGenerator.ContainerFromIndex(focusedIndex) is ListViewItem item)
                {
                    if (item.IsSelected || item.IsKeyboardFocused)
                    {
                        // On a header row: Return toggles the expander. Right moves to the next
                        // row when the expander is clear, otherwise clears it (Shift also moves
                        // on). Left sets a clear expander, otherwise moves to the previous row.
                        if (FlatGroupListCollectionView.GetIsHeader(item))
                        {
                            // node has children and is expandable.
                            if (VaWPFTheming.WindowHelp.GetChildOfType<ToggleButton>(item) is ToggleButton expander)
                            {
                                if (e.Key == Key.Return)
                                    expander.IsChecked = expander.IsChecked == null ? null : !expander.IsChecked;
                                else if (e.Key == Key.Right)
                                {
                                    if (expander.IsChecked == false)
                                        this.SelectNext(backwards: false, rewind: false);
                                    else
                                    {
                                        expander.IsChecked = false;
                                        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                                            this.SelectNext(backwards: false, rewind: false);
                                    }
                                }
                                else if (e.Key == Key.Left)
                                {
                                    if (expander.IsChecked == false)
                                        expander.IsChecked = true;
                                    else
                                        this.SelectNext(backwards: true, rewind: false);
                                }

                                e.Handled = true;
                            }
                        }
                        else if (e.Key == Key.Left)
                        {
                            // Scans from the top, remembering the last header seen; when the
                            // focused row's DataContext matches, that header is its parent.
                            // Example: rows [G0, a, b, G3, c] and Left on c selects index 3.
                            int parentIndex = -1;
                            for (int i = 0; i < quickFixListView.Items.Count; ++i)
                            {
                                var model = quickFixListView.Items[i];
                                parentIndex = model is CollectionViewGroup ? i : parentIndex;
                                if (parentIndex >= 0
                                    && item.DataContext == model)
                                {
                                    quickFixListView.SelectedIndex = parentIndex;
                                    quickFixListView.ScrollIntoView(quickFixListView.Items[parentIndex]);
                                    var parentItem = quickFixListView.ItemContainerGenerator.ContainerFromIndex(parentIndex) as ListViewItem;
                                    parentItem?.Focus();

                                    // parentIndex != i rules out a row that is itself a header.
                                    // Shift+Left also sets the parent's expander when it is clear.
                                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && parentItem != null && parentIndex != i)
                                    {
                                        if (VaWPFTheming.WindowHelp.GetChildOfType<ToggleButton>(parentItem) is ToggleButton expander
                                            && expander.IsChecked == false)
                                        {
                                            expander.IsChecked = true;
                                        }
                                    }
                                    e.Handled = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            base.OnPreviewKeyDown(e);
        }

        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                // Only ItemUnderCaret is handled: the matching row is selected and scrolled into
                // view. A null item leaves the selection as is.
                if (e.PropertyName == "ItemUnderCaret")
                {
                    var item = _viewModel.ItemUnderCaret;
                    if (item != null)
                    {
                        quickFixListView.SelectedItem = item;
                        quickFixListView.ScrollIntoView(item);
                    }
                }
            }
            catch (Exception exc)
            {
                // Exceptions are logged rather than thrown back into the view model's
                // PropertyChanged raise.
                Logger.Log(exc);
            }
        }

        /// <summary>
        /// Undoes the constructor's wiring. Every event is unsubscribed, so the static Settings and
        /// VaPWClangPkg events no longer reference this control.
        /// </summary>
        internal void Cleanup()
        {
            DisableApplyAllCommand();
            Settings.SettingsChanged -= OnSettingsChanged;
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            quickFixListView.SelectionChanged -= QuickFixListView_SelectionChanged;
            VaPWClangPkg.PWServerStateChanged -= OnPWServerStateChanged;
            VaPWClangPkg.PWOverridesChanged   -= OnPWSettingsChangedElsewhere;
            // Set before the timers stop, so a poll already running on a pool thread drops its
            // result.
            _statusBarClosed = true;
            PWStatusBar.Detach(this);
            _runStateTimer?.Stop();
            _statusMessageTimer?.Stop();
            tabControl.SelectionChanged -= StatusBar_TabSelectionChanged;
            // Let the PW tabs stop their timers and release their resources.
            pwQueueControl?.OnClose();
            pwResultsControl?.OnClose();
            pwSuppressionsControl?.OnClose();
            pwStatsControl?.OnClose();
            pwLogControl?.OnClose();
            pwCommDebugControl?.OnClose();
            pwDbBrowserControl?.OnClose();
            pwSettingsControl?.OnClose();
            // Only unregister our delegates — never clobber a newer instance's if this one was already replaced.
            if (PW.PWAsk.ShowBanner == new Action<PW.PWAskRequest>(ShowAskBanner))
                PW.PWAsk.ShowBanner = null;
            if (PW.PWAsk.DismissBanner == new Action<PW.PWAskRequest>(HideAskBanner))
                PW.PWAsk.DismissBanner = null;
            // Saved last, after the tabs are closed; the view and column state are still intact at
            // this point.
            SaveToRegistry();
        }

        public FlatGroupListCollectionView View => _view;

        public bool TrackCaret
        {
            get => _viewModel.TrackCaret;
            set => _viewModel.TrackCaret = value;
        }

        public bool ShowCurrentFileOnly
        {
            get => _viewModel.ShowCurrentFileOnly;
            set => _viewModel.ShowCurrentFileOnly = value;
        }

        /// <summary>
        /// True while the checker scope list is non-empty. The setter goes through
        /// ScopeToCheckerList instead of assigning the list.
        /// </summary>
        public bool QuickFixScopeToChecker
        {
            get => (_viewModel.QuickFixScopeToCheckerList?.Length ?? 0) > 0;
            set => _viewModel.ScopeToCheckerList(value);
        }

        public bool QuickFixScopeToCheckerCanEnable => _viewModel.QuickFixScopeToCheckerCanEnable;

        public string[] QuickFixScopeToCheckerList
        {
            get => _viewModel.QuickFixScopeToCheckerList;
            set => _viewModel.QuickFixScopeToCheckerList = value;
        }

        public bool QuickFixApplySelectedCanEnable => _viewModel.QuickFixApplySelectedCanEnable;

        public bool QuickFixApplyAllCanEnable => _viewModel.QuickFixApplyAllCanEnable;

        private void OnListViewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            GotoSelectedItem();
        }

        /// <summary>
        /// Persisted as its int value under "Grouping", so the member order defines the stored
        /// numbers.
        /// </summary>
        public enum GroupBy
        {
            None,
            CheckName,
            Level,
            Category,
            FileName
        }

        /// <summary>
        /// Example: FileName requested while headers are off becomes None. Each case sets
        /// _grouping, the list's GroupingSort property and one PropertyGroupDescription on that
        /// property. The None or default branch sets an empty GroupingSort and adds no description.
        /// </summary>
        public void ApplyGrouping(GroupBy groupBy)
        {
            if (!Settings.EnableIssuesInHeaders && groupBy == GroupBy.FileName)
                groupBy = GroupBy.None;

            var groupDescriptions = _view?.GroupDescriptions;
            if (groupDescriptions != null)
            {
                groupDescriptions.Clear();
                switch (groupBy)
                {
                   default:
                        // The default branch also normalises undefined values, such as an
                        // out-of-range number read from the registry, to None.
                        groupBy = _grouping = GroupBy.None;
                        quickFixListView.GroupingSort = "";
                        break;
                    case GroupBy.CheckName:
                        _grouping = groupBy;
                        quickFixListView.GroupingSort = "CheckNameFriendly";
                        var desc1 = new PropertyGroupDescription("CheckNameFriendly");
                        groupDescriptions.Add(desc1);
                        break;
                    case GroupBy.Level:
                        _grouping = groupBy;
                        quickFixListView.GroupingSort = "Level";
                        var desc2 = new PropertyGroupDescription("Level");
                        groupDescriptions.Add(desc2);
                        break;
                    case GroupBy.Category:
                        _grouping = groupBy;
                        quickFixListView.GroupingSort = "Category";
                        var desc3 = new PropertyGroupDescription("Category");
                        groupDescriptions.Add(desc3);
                        break;
                    case GroupBy.FileName:
                        _grouping = groupBy;
                        quickFixListView.GroupingSort = "FullFilename";
                        var desc4 = new PropertyGroupDescription("FullFilename");
                        groupDescriptions.Add(desc4);
                        break;
                }
            }

            // The menu check marks follow the final groupBy, which may differ from the argument
            // after the fallback above.
            miGroupByNone.IsChecked = groupBy == GroupBy.None;
            miGroupByChecker.IsChecked = GroupBy.CheckName == groupBy;
            miGroupByLevel.IsChecked = GroupBy.Level == groupBy;
            miGroupByFileName.IsChecked = GroupBy.FileName == groupBy;
        }

        /// <summary>
        /// Linear scan. Both operands are object, so == compares references. Returns -1 when the
        /// item is absent or the collection is empty.
        /// </summary>
        static private int IndexOf(object obj, System.Windows.Controls.ItemCollection coll)
        {
            int count = coll.Count;
            if (count == 0)
                return -1;
            for (int index = 0; index < count; ++index)
            {
                if (coll[index] == obj)
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// A row that truly holds keyboard focus wins. Otherwise the selected index is returned (-1
        /// when nothing is selected), or -1 when selectedIfNoFocus is false.
        /// </summary>
        private int GetFocusedIndex(bool selectedIfNoFocus = true)
        {
            if (Keyboard.FocusedElement is DependencyObject)
            {
                ListViewItem item = quickFixListView.ContainerFromElement(Keyboard.FocusedElement as DependencyObject) as ListViewItem;
                if (item != null && item.IsKeyboardFocused)
                    return IndexOf(item.DataContext, quickFixListView.Items);
            }
            if (selectedIfNoFocus)
                return quickFixListView.SelectedIndex;
            return -1;
        }

        /// <summary>
        /// Starts from the focused or selected index and steps up to count0 times, wrapping when
        /// rewind is true. Example: 5 rows, at index 4, forward with rewind gives 0; without rewind
        /// it returns 4. From -1, forward gives 0 and backward gives 4. Rows not of type T are
        /// skipped, and so are QuickFixViewModel rows whose GroupVisibility is not Visible. Returns
        /// -1 when none qualify.
        /// </summary>
        private int FindNextItem<T>(bool backwards, bool rewind = true) where T : class
        {
            int count0 = quickFixListView.Items.Count;
            if (count0 == 0)
                return -1;

            int selectedIndex = GetFocusedIndex();

            int count = count0;
            // True for both object and QuickFixViewModel, the two type arguments used in this
            // class, so the GroupVisibility filter always applies for them.
            bool allowHeaders = typeof(T) == typeof(object) || typeof(T) == typeof(QuickFixViewModel);

            while (--count >= 0)
            {
                if (backwards)
                {
                    if (rewind == false && selectedIndex == 0)
                        return selectedIndex;
                    selectedIndex = selectedIndex > 0 ? selectedIndex - 1 : count0 - 1;
                }
                else
                {
                    if (rewind == false && selectedIndex == count0 - 1)
                        return selectedIndex;
                    selectedIndex = selectedIndex < count0 - 1 ? selectedIndex + 1 : 0;
                }

                if (quickFixListView.Items[selectedIndex] is T)
                {
                    var item = quickFixListView.Items[selectedIndex];
                    if (allowHeaders)
                    {
                        if (item is QuickFixViewModel)
                        {
                            var qfvm = item as QuickFixViewModel;
                            if (qfvm.GroupVisibility != Visibility.Visible)
                                continue;
                        }
                    }
                    return selectedIndex;
                }
            }
            return -1;
        }

        public void GotoNextItem()
        {
            // A -1 result clears the selection and skips navigation.
            quickFixListView.SelectedIndex = this.FindNextItem<QuickFixViewModel>(backwards: false);
            if (quickFixListView.SelectedIndex >= 0)
            {
                quickFixListView.ScrollIntoView(quickFixListView.SelectedItem);
                (quickFixListView.ItemContainerGenerator.ContainerFromItem(quickFixListView.SelectedItem) as ListViewItem)?.Focus();
                GotoSelectedItem();
            }
        }

        public void GotoPrevItem()
        {
            quickFixListView.SelectedIndex = this.FindNextItem<QuickFixViewModel>(backwards: true);
            if (quickFixListView.SelectedIndex >= 0)
            {
                // After a wrap to the last row, the scroll viewer is moved to the bottom before
                // ScrollIntoView.
                if (quickFixListView.SelectedIndex == quickFixListView.Items.Count - 1)
                {
                    var scroll_viewer = VaWPFTheming.WindowHelp.GetChildOfType<ScrollViewer>(quickFixListView);
                    if (scroll_viewer != null)
                        scroll_viewer.ScrollToBottom();
                }
                quickFixListView.ScrollIntoView(quickFixListView.SelectedItem);
                GotoSelectedItem();
            }
        }

        private void GotoSelectedItem()
        {
            // Null when a header or nothing is selected; the view model receives that null as is.
            var quickFixVM = quickFixListView.SelectedItem as QuickFixViewModel;
            _viewModel.Goto(quickFixVM);
        }

        /// <summary>
        /// The first selected group header decides the result. It is true when that group has at
        /// least one selected and one unselected quick fix, e.g. 2 of 3 selected gives true.
        /// Returns false when no group header is selected.
        /// </summary>
        private bool HaveMixedSelection()
        {
            foreach (var item in quickFixListView.SelectedItems_workaround())
            {
                if (item is CollectionViewGroup group)
                {
                    int has_selected = 0;
                    int has_unselected = 0;
                    foreach (object groupItem in group.Items)
                    {
                        if (groupItem is QuickFixViewModel qfvm)
                        {
                            if (qfvm.IsSelected)
                                ++has_selected;
                            else
                                ++has_unselected;
                        }
                        if (has_selected != 0 && has_unselected != 0)
                            return true;
                    }
                    return has_selected != 0 && has_unselected != 0;
                }
            }
            return false;
        }

        internal void UpdateUI()
        {
            // Apply is enabled only when the view model accepts the selection and no selected
            // group is partly selected.
            miApply.IsEnabled = _viewModel.CanApplyFixes(quickFixListView.SelectedItems_workaround()) && !this.HaveMixedSelection();
            miApplyAll.IsEnabled = this.QuickFixApplyAllCanEnable;
            miDisableChecker.IsEnabled = _viewModel.CanDisableChecker(quickFixListView.SelectedItems_workaround());
            miToggleFilename.IsEnabled = Settings.EnableIssuesInHeaders;
            miGroupByFileName.IsEnabled = Settings.EnableIssuesInHeaders;
            miShowIssuesInIncludedHeaders.IsChecked = Settings.EnableIssuesInHeaders;
            miShowResultsForCurrentFileOnly.IsEnabled = Settings.EnableIssuesInHeaders;
            miShowResultsForCurrentFileOnly.IsChecked = this.ShowCurrentFileOnly;
            miShowResultsForSelectedCheckersOnly.IsEnabled = Settings.EnableIssuesInHeaders && this.QuickFixScopeToCheckerCanEnable;
            miShowResultsForSelectedCheckersOnly.IsChecked = this.QuickFixScopeToChecker;
            // Each package command is kept in step with its menu item. Its Enabled and Checked are
            // written only when they differ, and only while VA and code inspections are both
            // enabled.
            var oleCommandService = VaCodeInspectionsPackage.Instance.GetService<System.ComponentModel.Design.IMenuCommandService>() as OleMenuCommandService;
            var commandID = new System.ComponentModel.Design.CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, (int)PkgCmdIDList.cmdidShowResultsForCurrentFileOnly);
            var command = oleCommandService?.FindCommand(commandID);
            if (command != null)
            {
                bool enabled = Settings.VaEnabled && Settings.EnableCodeInspections && miShowResultsForCurrentFileOnly.IsEnabled;
                if (command.Enabled != enabled)
                    command.Enabled = enabled;
                if (command.Checked != miShowResultsForCurrentFileOnly.IsChecked)
                    command.Checked = miShowResultsForCurrentFileOnly.IsChecked;
            }
            commandID = new System.ComponentModel.Design.CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, (int)PkgCmdIDList.cmdidShowResultsForSelectedCheckersOnly);
            command = oleCommandService?.FindCommand(commandID);
            if (command != null)
            {
                bool enabled = Settings.VaEnabled && Settings.EnableCodeInspections && miShowResultsForSelectedCheckersOnly.IsEnabled;
                if (command.Enabled != enabled)
                    command.Enabled = enabled;
                if (command.Checked != miShowResultsForSelectedCheckersOnly.IsChecked)
                    command.Checked = miShowResultsForSelectedCheckersOnly.IsChecked;
            }
            commandID = new System.ComponentModel.Design.CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, (int)PkgCmdIDList.cmdidApplyFixes);
            command = oleCommandService?.FindCommand(commandID);
            if (command != null)
            {
                bool enabled = Settings.VaEnabled && Settings.EnableCodeInspections && miApply.IsEnabled;
                if (command.Enabled != enabled)
                    command.Enabled = enabled;
            }
            commandID = new System.ComponentModel.Design.CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, (int)PkgCmdIDList.cmdidApplyFixes_Selection);
            command = oleCommandService?.FindCommand(commandID);
            if (command != null)
            {
                bool enabled = Settings.VaEnabled && Settings.EnableCodeInspections && miApplyAll.IsEnabled;
                if (command.Enabled != enabled)
                    command.Enabled = enabled;
            }
        }

        internal static void DisableApplyAllCommand()
        {
            // Static, so it can run without a control; Cleanup calls it. It does nothing when the
            // command is not registered.
            var oleCommandService = VaCodeInspectionsPackage.Instance.GetService<System.ComponentModel.Design.IMenuCommandService>() as OleMenuCommandService;
            var commandID = new System.ComponentModel.Design.CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, (int)PkgCmdIDList.cmdidApplyFixes_Selection);
            var command = oleCommandService?.FindCommand(commandID);
            if (command != null)
            {
                command.Enabled = false;
            }
        }

        private void OnListViewContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            UpdateUI();
            ListView list_view = sender as ListView;
            // The menu gets this control as its DataContext, so its bindings see the control's
            // properties.
            list_view.ContextMenu.DataContext = this;
            // The enable entry and its separator appear only when PW is disabled for the current
            // solution.
            bool can_enable_pwci = VaPWClangPkg.Instance?.IsCurrentSolutionPWDisabled() ?? false;
            miEnablePwci.Visibility = miEnablePwciSeparator.Visibility = can_enable_pwci ? Visibility.Visible : Visibility.Collapsed;

            // When the menu is opened from the keyboard, it is placed under the focused row and
            // opened here. Marking the event handled stops the default placement.
            if (InputManager.Current.MostRecentInputDevice is KeyboardDevice) // context menu opening keyboard shortcut key and cursor key
            {
                DependencyObject focusedElement = (FocusManager.GetFocusedElement(list_view) ?? Keyboard.FocusedElement) as DependencyObject;
                if (focusedElement != null)
                {
                    ListViewItem focusedItem = list_view.ContainerFromElement(focusedElement) as ListViewItem; // Tab switches and this is null
                    if (focusedItem != null)
                    {
                        list_view.ContextMenu.Placement = PlacementMode.Bottom;
                        list_view.ContextMenu.PlacementTarget = focusedItem;
                        list_view.ContextMenu.IsOpen = true;
                        e.Handled = true;
                    }
                }
            }
        }


        /// <summary>
        /// Defaulted parameters let commands call this without event arguments.
        /// </summary>
        internal void MenuItemApply_OnClick(object sender = null, RoutedEventArgs e = null)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _viewModel.ApplyFixes(quickFixListView.SelectedItems_workaround());
        }

        internal void MenuItemApplyAll_OnClick(object sender = null, RoutedEventArgs e = null)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Passes every row in the list, including group header rows, to the view model.
            _viewModel.ApplyFixes(quickFixListView.Items);
        }

        /// <summary>
        /// Toggles the headers setting. Turning it off clears ParseResultsCT's caches, and the
        /// column refresh then drops the Filename column.
        /// </summary>
        private void ShowIssuesInIncludedHeaders_OnClick(object sender, RoutedEventArgs e)
        {
            Settings.EnableIssuesInHeaders = !Settings.EnableIssuesInHeaders;
            if (Settings.EnableIssuesInHeaders == false)
                ParseResultsCT.ClearCaches();
            UpdateUI();
            CheckerConfigurationPage.ApplySettings();
            ApplyHiddenColumns();
        }

        private void ShowResultsForCurrentFileOnly_OnClick(object sender, RoutedEventArgs e)
        {
            // No-op while the headers feature is off, matching the disabled menu item.
            if (Settings.EnableIssuesInHeaders == false)
                return;
            this.ShowCurrentFileOnly = !this.ShowCurrentFileOnly;
            UpdateUI();
        }

        private void ShowResultsForSelectedCheckers_OnClick(object sender, RoutedEventArgs e)
        {
            // Same guard as the current-file toggle.
            if (Settings.EnableIssuesInHeaders == false)
                return;
            this.QuickFixScopeToChecker = !this.QuickFixScopeToChecker;
            UpdateUI();
        }

        private void MenuItemToggleColumns_OnClick(object sender, RoutedEventArgs e)
        {
            // The menu item's check state is read as the new visibility: checked shows the column,
            // unchecked hides it. The column is found by the item's Tag name.
            var mi = sender as MenuItem;
            GridViewColumn col = GetColumnByName(mi.Tag as string);
            if (col != null)
            {
                if (mi.IsChecked)
                    _hiddenColumns.Remove(col);
                else
                    _hiddenColumns.Add(col);
                ApplyHiddenColumns();
            }
        }

        private void MenuItemGrouping_OnClick(object sender, RoutedEventArgs e)
        {
            var mi = sender as MenuItem;
            // Any item not matched below, such as miGroupByNone, yields None.
            GroupBy groupBy = GroupBy.None;
            if (mi == miGroupByChecker)
                groupBy = GroupBy.CheckName;
            else if (mi == miGroupByLevel)
                groupBy = GroupBy.Level;
            else if (mi == miGroupByFileName)
                groupBy = GroupBy.FileName;
            ApplyGrouping(groupBy);
        }

        public void Reparse()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            _viewModel.Reparse();
        }

        private Dictionary<GridViewColumn, string> _columnNames;

        private static string columnWidthKeyName(string column_name)
        {
            // Example: "Line" gives "ColumnLine_Width".
            return "Column" + column_name + "_Width";
        }

        private static string columnVisibleKeyName(string column_name)
        {
            return "Column" + column_name + "_Visible";
        }

        private void LoadFromRegistry()
        {
            // CreateSubKey opens the key or creates it, so a first run reads every default.
            using (var rkRoot = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Registry.RootKey + "\\" + "ToolWindow"))
            {
                TrackCaret = (int)rkRoot.GetValue("TrackCaret", (int)(0)) != 0;
                // Malformed VS-profile grouping data falls back to Group by none.
                int grouping_value = (int)rkRoot.GetValue("Grouping", (int)GroupBy.None);
                // An undefined number still parses here, and ApplyGrouping's default branch then
                // maps it to None.
                if (!Enum.TryParse(grouping_value.ToString(), out GroupBy grouping))
                    grouping = GroupBy.None;
                ApplyGrouping(grouping);
                // A missing or unknown column name falls back to FixableColumn. A missing
                // SortAscending (-1) counts as ascending.
                var sortColumn = GetColumnByName((string)rkRoot.GetValue("SortColumnName", ""), FixableColumn);
                int sortAsc = (int)rkRoot.GetValue("SortAscending", -1);
                quickFixListView.SetSort(sortColumn, sortAsc != 0);
                foreach (var kv in _columnNames)
                {
                    GridViewColumn col = kv.Key;
                    string width_key = columnWidthKeyName(kv.Value);
                    int width = (int)rkRoot.GetValue(width_key, -1);
                    // Stored widths outside [0, 10000) are ignored and keep the XAML width.
                    if (width >= 0 && width < 10000)
                        col.Width = width;
                    string visible_key = columnVisibleKeyName(kv.Value);
                    int visible = (int)rkRoot.GetValue(visible_key, -1);
                    // With the headers feature off, the Filename column is forced hidden whatever
                    // was stored.
                    if (!Settings.EnableIssuesInHeaders && col == FilenameColumn)
                        visible = 0;
                    if (visible == 0)
                        _hiddenColumns.Add(col);
                    else if (visible == 1)
                        _hiddenColumns.Remove(col);
                }
                ShowCurrentFileOnly = (int)rkRoot.GetValue("ShowCurrentFileOnly", (int)(0)) != 0;
                try
                {
                    // A value that is not a string array fails the cast, and the list becomes
                    // null.
                    QuickFixScopeToCheckerList = (string[])rkRoot.GetValue("QuickFixScopeToCheckerList", new string[0]);
                }
                catch { QuickFixScopeToCheckerList = null; }
                ApplyHiddenColumns();
            }
        }

        private void SaveToRegistry()
        {
            using (var rkRoot = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Registry.RootKey + "\\" + "ToolWindow"))
            {
                rkRoot.SetValue("TrackCaret", TrackCaret ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                bool sort_asc;
                // GetSort returns an index into the original columns. ElementAtOrDefault gives
                // null for an out-of-range index, and "" is then saved as the column name.
                GridViewColumn sort_column = _columnsCache.ElementAtOrDefault(quickFixListView.GetSort(out sort_asc));
                string sort_column_name = sort_column != null ? _columnNames[sort_column] : "";
                rkRoot.SetValue("SortColumnName", sort_column_name, Microsoft.Win32.RegistryValueKind.String);
                rkRoot.SetValue("SortAscending", sort_asc ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                rkRoot.SetValue("Grouping", (int)_grouping, Microsoft.Win32.RegistryValueKind.DWord);
                foreach (var kv in _columnNames)
                {
                    GridViewColumn col = kv.Key;
                    string width_key = columnWidthKeyName(kv.Value);
                    rkRoot.SetValue(width_key, (int)col.Width, Microsoft.Win32.RegistryValueKind.DWord);
                    string visible_key = columnVisibleKeyName(kv.Value);
                    // Visibility is written as 0 or 1, which is what LoadFromRegistry reads back.
                    rkRoot.SetValue(visible_key, _hiddenColumns.Contains(col) ? 0 : 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
                rkRoot.SetValue("ShowCurrentFileOnly", ShowCurrentFileOnly ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                // A null scope list is written as an empty multi-string.
                rkRoot.SetValue("QuickFixScopeToCheckerList", this.QuickFixScopeToCheckerList ?? new string[0], Microsoft.Win32.RegistryValueKind.MultiString);
            }
        }

        private GridViewColumn GetColumnByName(string name, GridViewColumn @default = null)
        {
            try
            {
                // First throws when nothing matches, including for a null name, and the catch
                // returns the default.
                var acolumn = _columnNames.First(kv => kv.Value == name);
                return acolumn.Key;
            }
            catch
            {
                return @default;
            }
        }

        /// <summary>
        /// Rebuilds the grid from _columnsCache, so shown columns keep their original order. The
        /// Filename column is left out while the headers feature is off, and the menu check marks
        /// are synced afterwards.
        /// </summary>
        private void ApplyHiddenColumns()
        {
            GridView gridview = quickFixListView?.View as GridView;
            if (gridview == null)
                return;
            gridview.Columns.Clear();
            foreach (GridViewColumn col in _columnsCache)
            {
                if (!Settings.EnableIssuesInHeaders && col == FilenameColumn)
                    continue;
                if (_hiddenColumns.Contains(col) == false)
                    gridview.Columns.Add(col);
            }

            miToggleFixable.IsChecked = !_hiddenColumns.Contains(FixableColumn);
            miToggleLevel.IsChecked = !_hiddenColumns.Contains(LevelColumn);
            miToggleLine.IsChecked = !_hiddenColumns.Contains(LineColumn);
            miToggleFilename.IsChecked = Settings.EnableIssuesInHeaders && !_hiddenColumns.Contains(FilenameColumn);
            miToggleCodeIssue.IsChecked = !_hiddenColumns.Contains(CodeIssueColumn);
            miToggleChecker.IsChecked = !_hiddenColumns.Contains(CheckerColumn);
            miToggleCategory.IsChecked = !_hiddenColumns.Contains(CategoryColumn);

            // FileName grouping is re-applied so it falls back to None once the headers feature
            // has been switched off.
            if (_grouping == GroupBy.FileName)
                ApplyGrouping(_grouping);
        }

        private void miDisableChecker_Click(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Disables the checkers of the selected rows through the view model; runs on the UI
            // thread only.
            _viewModel.DisableChecker(quickFixListView.SelectedItems_workaround());
        }

        /// <summary>
        /// Per-grouping sets of collapsed group names, filled lazily by GetGroupCollapsed and
        /// SetGroupCollapsed. They are kept in memory and not saved.
        /// </summary>
        private readonly Dictionary<GroupBy, HashSet<object>> _collapsedGroups = new Dictionary<GroupBy, HashSet<object>>();

        private void OnListViewKeyDown(object sender, KeyEventArgs e)
        {
            // Return on a header row is marked handled in OnPreviewKeyDown and does not arrive
            // here. On an item it opens the selected fix.
            if (e.Key == Key.Return)
            {
                GotoSelectedItem();
            }
        }

        private void DumpAll_Click(object sender, RoutedEventArgs e)
        {
            // Handled by FileParser_client; this handler only forwards the click.
            FileParser_client.DumpAll();
        }
    }
}
