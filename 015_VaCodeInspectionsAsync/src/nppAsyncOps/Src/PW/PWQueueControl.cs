/*
 * Shows a task queue whose contents come from polling a server. The constructor binds the list to
 * a view model, restores the column layout and option checkboxes from a scoped config store, and
 * starts three dispatcher timers: a one-second status refresh, a fast retire-countdown tick and a
 * background poll tick. Each poll fetches queue state on a thread-pool thread and marshals the
 * result back to the UI thread. There it updates the run-state fields, the view model and the
 * status bar. Per-item actions and the pause, resume and step commands also go to the server from
 * the thread pool. OnClose sets a shutdown flag that turns callbacks already queued into no-ops,
 * stops the timers and saves the settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.IPC;
using TelvoVan.VaCodeInspections.IPC.Messages;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// Queue dockable content: holds the queue UI. VM lives in PWQueueViewModel.
    /// </summary>
    internal partial class PWQueueControl : IPWStatusBarContent
    {
        /// <summary>
        /// Scope passed to PWConfigStoreProvider.Create; every key this control reads or writes,
        /// including the column layout, lives under it.
        /// </summary>
        private const string            ConfigScope = "Queue";
        /// <summary>
        /// Default delay before an ended item retires; it is also the fallback when
        /// "AutoRetireSeconds" is missing from the config.
        /// </summary>
        private const int               DefaultAutoRetireSeconds = 10;

        /// <summary>
        /// Field initializers run before the constructor body, so _vm and _config already exist
        /// when the constructor binds the list and builds the column manager.
        /// </summary>
        private readonly PWQueueViewModel _vm       = new PWQueueViewModel();
        private readonly DispatcherTimer _statusTimer;
        private readonly IPWConfigStore _config     = PWConfigStoreProvider.Create(ConfigScope);
        private PWColumnManager _columns;
        private bool        _initialized;

        // Server poll state
        private DispatcherTimer         _pollTimer;
        /// <summary>
        /// Drives the retire-countdown animation; it runs only while auto-retire is on.
        /// </summary>
        private DispatcherTimer         _retireFillTimer;
        /// <summary>
        /// Set on the UI thread when a fetch is queued and cleared in the pool thread's finally
        /// block, so it is volatile to make the cross-thread write visible.
        /// </summary>
        private volatile bool           _pollInProgress; // prevents overlapping fetches if the server is slow
        private int                     _pollInterval_ms;
        private bool                    _alwaysPoll;
        private bool                    _autoRetire;
        private bool                    _autoRetireSuccessfulOnly;
        /// <summary>
        /// Overwritten in the constructor from "AutoRetireSeconds", clamped to zero or more.
        /// </summary>
        private TimeSpan                _autoRetireDelay = TimeSpan.FromSeconds(DefaultAutoRetireSeconds);
        /// <summary>
        /// Passed to the view model's countdown tick; it stays DateTime.MinValue until auto-retire
        /// is switched on through its checkbox, which stamps the current time.
        /// </summary>
        private DateTime                _autoRetireSince = DateTime.MinValue;
        /// <summary>
        /// Counts successful polls, while _refreshesApplied counts only polls that carried tasks;
        /// both appear in the poll-status text and are reset by Clear.
        /// </summary>
        private int                     _pollsReceived;
        private int                     _refreshesApplied;
        private bool                    _shutdown; // set by OnClose; stops dispatcher callbacks

        // Queue control state
        private PWQueueRunState? _queueRunState;
        private bool _isQueueEmpty;
        private int _pendingTasksTotal;
        private int _runningTasksCount;
        private List<string> _runningTaskNames;
        /// <summary>
        /// True while a single step is in flight: set by the step click or the step reply, and
        /// cleared when a poll reports Paused with nothing running.
        /// </summary>
        private bool _stepping;

        /// <summary>
        /// 33 ms gives roughly 30 countdown updates per second.
        /// </summary>
        private static readonly TimeSpan RetireFillRefresh = TimeSpan.FromMilliseconds(33);
        private readonly TimeSpan RefreshRate = TimeSpan.FromSeconds(1);

        public PWQueueControl()
        {
            // Must run first: every following line touches elements created from the markup.
            InitializeComponent();
            // The list shows the view model's View rather than the items themselves.
            queueListView.ItemsSource = _vm.View;

            PWScrollMemory.Remember(this, queueListView);
            ApplyDebugToolsVisibility();
            // Global event subscription; OnClose removes it so the package no longer calls into a
            // closed control.
            VaPWClangPkg.PWOverridesChanged += OnGlobalSettingsChanged;

            // The manager gets the config store and the list view so it can load and save the
            // column layout under the same scope.
            _columns = new PWColumnManager(new PWColumnDef[]
            {
                new PWColumnDef { Name = "#",         Header = "#",         DefaultWidth =  40, Column = colQueueNum,      Required = true },
                new PWColumnDef { Name = "Task",      Header = "Task",      DefaultWidth = 350, Column = colQueueTask },
                new PWColumnDef { Name = "Added",     Header = "Added",     DefaultWidth = 140, Column = colQueueAdded },
                new PWColumnDef { Name = "Status",    Header = "Status",    DefaultWidth = 130, Column = colQueueResult },
                new PWColumnDef { Name = "Priority",  Header = "Priority",  DefaultWidth =  70, Column = colQueuePriority },
                new PWColumnDef { Name = "Time",      Header = "Time",      DefaultWidth =  70, Column = colQueueTime },
                new PWColumnDef { Name = "Started",   Header = "Started",   DefaultWidth =  80, Column = colQueueStarted },
                new PWColumnDef { Name = "Ended",     Header = "Ended",     DefaultWidth =  80, Column = colQueueEnded },
                new PWColumnDef { Name = "Details",   Header = "Details",   DefaultWidth = 220, Column = colQueueDetails },
            }, _config, queueListView);
            _columns.LoadConfig();

            // Load misc config
            chkShowCompleted.IsChecked = _config.GetInt("ShowCompleted", 1) != 0;
            _vm.ShowCompleted = (bool)chkShowCompleted.IsChecked;
            chkShowLongTaskNames.IsChecked = _config.GetInt("ShowLongTaskNames", 0) != 0;
            _vm.UseLongTaskNames = (bool)chkShowLongTaskNames.IsChecked;
            chkAutoRetire.IsChecked = _config.GetInt("AutoRetire", 1) != 0;
            _autoRetire = (bool)chkAutoRetire.IsChecked;
            chkAutoRetireSuccessful.IsChecked = _config.GetInt("AutoRetireSuccessfulOnly", 1) != 0;
            _autoRetireSuccessfulOnly = (bool)chkAutoRetireSuccessful.IsChecked;
            // Negative stored values clamp to zero; for example, -5 becomes a zero-second delay.
            _autoRetireDelay = TimeSpan.FromSeconds(Math.Max(0, _config.GetInt("AutoRetireSeconds", DefaultAutoRetireSeconds)));

            _statusTimer = new DispatcherTimer { Interval = RefreshRate };
            _statusTimer.Tick += (s, e) => OnStatusTimerTick();
            _statusTimer.Start();

            // Render priority keeps the countdown fill updating smoothly alongside layout and
            // drawing.
            _retireFillTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = RetireFillRefresh };
            _retireFillTimer.Tick += (s, e) => { if (_autoRetire) _vm.TickRetireCountdown(_autoRetireDelay, _autoRetireSuccessfulOnly, _autoRetireSince); };
            // Starts only if auto-retire was saved as on; ChkAutoRetire_Changed starts and stops
            // it later.
            if (_autoRetire) _retireFillTimer.Start();

            LoadPollConfig();
            _pollTimer = new DispatcherTimer(DispatcherPriority.Background);
            // The interval is read once here from LoadPollConfig, so it is at least 100 ms;
            // changing the config later does not affect this timer.
            _pollTimer.Interval = TimeSpan.FromMilliseconds(_pollInterval_ms);
            _pollTimer.Tick += OnPollTimerTick;
            // The timer is always running; the tick body checks IsPolling and no-ops when the
            // control is hidden, so a hidden queue frame costs essentially nothing.
            _pollTimer.Start();

            // Set last: the handlers, the refresh methods and the poll tick all return early until
            // construction has finished.
            _initialized = true;
        }

        // =======================================================================
        // List selection -- enable/disable action buttons
        // =======================================================================

        private void UpdateActionButtons()
        {
            // SelectionChanged can fire before construction completes; this guard keeps the
            // buttons untouched until then.
            if (!_initialized)
                return;
            // Each button is enabled if at least one selected item supports its action; an empty
            // selection disables all four.
            var items = queueListView.SelectedItems.Cast<PWQueueItem>().ToList();
            bool anyTerminate   = items.Any(i => i.CanTerminate);
            bool anySnooze      = items.Any(i => i.CanSnooze);
            bool anyResume      = items.Any(i => i.CanResume);
            bool anyMoveToFront = items.Any(i => i.CanMoveToFront);

            btnTerminate.IsEnabled   = anyTerminate;
            btnSnooze.IsEnabled      = anySnooze;
            btnResumeItem.IsEnabled  = anyResume;
            btnMoveToFront.IsEnabled = anyMoveToFront;
        }

        private void QueueListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateActionButtons();
        }

        // =======================================================================
        // Public API
        // =======================================================================

        public PWQueueItem Enqueue(string task)
        {
            return _vm.Enqueue(task);
        }

        public PWQueueItem Dequeue()
        {
            return _vm.Dequeue();
        }

        public void Clear()
        {
            // After the view model empties, the counters and server state are reset; a null run
            // state makes the refresh disable the queue-control buttons.
            _vm.Clear();
            _pollsReceived = 0; _refreshesApplied = 0;
            _queueRunState = null; _isQueueEmpty = false; _pendingTasksTotal = 0;
            RefreshStatusBar();
        }

        // =======================================================================
        // UI handlers
        // =======================================================================

        private void BtnClearCompleted_Click(object sender, RoutedEventArgs e)
        {
            _vm.ClearCompleted();
            RefreshStatusBar();
        }

        private void BtnQueueMenu_Click(object sender, RoutedEventArgs e)
        {
            // Without a context menu in the markup, the click does nothing.
            var menu = btnQueueMenu.ContextMenu;
            if (menu == null)
                return;
            // Opens the button's own context menu below it on a left click.
            menu.PlacementTarget = btnQueueMenu;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void ChkShowCompleted_Changed(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            _vm.ShowCompleted = chkShowCompleted.IsChecked;
            SaveConfig();
        }

        private void ChkShowLongTaskNames_Changed(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            _vm.UseLongTaskNames = chkShowLongTaskNames.IsChecked;
            SaveConfig();
        }

        private void ChkAutoRetire_Changed(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            _autoRetire = chkAutoRetire.IsChecked;
            if (_autoRetire)
            {
                // Enabling restarts the countdown reference at the current time before the
                // animation timer resumes.
                _autoRetireSince = DateTime.Now;
                _retireFillTimer?.Start();
            }
            else
            {
                // Disabling stops the animation and clears any countdown already shown on items.
                _retireFillTimer?.Stop();
                _vm.ClearRetireCountdown();
            }
            SaveConfig();
        }

        private void ChkAutoRetireSuccessful_Changed(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            _autoRetireSuccessfulOnly = chkAutoRetireSuccessful.IsChecked;
            // Changing which items qualify clears the countdowns shown so far.
            _vm.ClearRetireCountdown();
            SaveConfig();
        }

        private void OnStatusTimerTick()
        {
            RefreshStatusBar();
        }

        private void QueueItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = (sender as System.Windows.Controls.ListViewItem)?.DataContext as PWQueueItem;
            // Only ended items react to a double-click; for them, it toggles the pin.
            if (item == null || !PWQueueItem.HasEnded(item.Status)) return;
            item.RetirePinned = !item.RetirePinned;
            // Pinning removes the retire start time and hides the progress bar; unpinning leaves
            // those fields for the countdown tick to handle.
            if (item.RetirePinned)
            {
                item.RetireStart = null;
                item.RetireProgress = 0;
                item.ShowRetireProgress = false;
            }
            // Marks the event handled so it is not processed further.
            e.Handled = true;
        }

        #region Context Menu

        private void QueueListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Check if right-clicking on a column header
            var dep = e.OriginalSource as DependencyObject;
            // Walks up the visual tree from the clicked element until it reaches a column header,
            // a list item or the root.
            while (dep != null && !(dep is GridViewColumnHeader) && !(dep is ListViewItem))
                dep = VisualTreeHelper.GetParent(dep);

            if (dep is GridViewColumnHeader)
            {
                // A right-click on a header gets the column manager's menu, and the item menu
                // enabling below is skipped.
                _columns.OnHeaderContextMenuOpening(queueListView, e);
                return;
            }
            var items = queueListView.SelectedItems.Cast<PWQueueItem>().ToList();
            bool hasItems = items.Count > 0;
            // Same per-action rule as the toolbar buttons: an item is enabled when any selected
            // item allows the action.
            miTerminate.IsEnabled   = hasItems && items.Any(i => i.CanTerminate);
            miSnooze.IsEnabled      = hasItems && items.Any(i => i.CanSnooze);
            miResumeItem.IsEnabled  = hasItems && items.Any(i => i.CanResume);
            miMoveToFront.IsEnabled = hasItems && items.Any(i => i.CanMoveToFront);
        }

        private void SendItemAction(string action)
        {
            if (_shutdown || !_initialized) return;
            // Server ids are gathered on the UI thread, because SelectedItems belongs to it; items
            // without an id are skipped, and an empty result sends nothing.
            var taskIds = queueListView.SelectedItems.Cast<PWQueueItem>()
                .Where(i => !string.IsNullOrEmpty(i.ServerId))
                .Select(i => i.ServerId)
                .ToList();

            if (taskIds.Count == 0)
                return;

            // The server call runs on the thread pool so a slow server does not block the UI.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (PWServer_client.IsServerRunning())
                    {
                        // Ids that fail to parse yield Guid.Empty and are filtered out; for
                        // example, "abc" never reaches the server.
                        var guids = taskIds.Select(id =>
                        {
                            Guid.TryParse(id, out Guid g);
                            return g;
                        }).Where(g => g != Guid.Empty);
                        var ret = PWServer_client.ExecuteTaskActions(action, guids, null);
                        // Errors returned by the server are only traced; this method does not
                        // update the UI.
                        if (ret != null && ret.errors != null && ret.errors.Count > 0)
                            System.Diagnostics.Trace.TraceWarning("[PWQueueControl] ExecuteTaskActions '" + action + "' errors: " + string.Join("; ", ret.errors));
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are caught and traced, because an unhandled exception on a
                    // thread-pool thread would end the process.
                    System.Diagnostics.Trace.TraceWarning("[PWQueueControl] ExecuteTaskActions '" + action + "' failed: " + ex.Message);
                }
            });
        }

        private void MiTerminate_Click(object sender, RoutedEventArgs e) { SendItemAction("terminate"); }
        private void MiSnooze_Click(object sender, RoutedEventArgs e)    { SendItemAction("snooze");    }
        private void MiResumeItem_Click(object sender, RoutedEventArgs e){ SendItemAction("resume");    }
        private void MiMoveToFront_Click(object sender, RoutedEventArgs e){ SendItemAction("moveToFront"); }

        private void MiClearCompleted_Click(object sender, RoutedEventArgs e)
        {
            _vm.ClearCompleted();
            RefreshStatusBar();
        }

        private void MiClearAll_Click(object sender, RoutedEventArgs e)
        {
            _vm.Clear();
            RefreshStatusBar();
        }

        #endregion

        #region Poll Config

        private void LoadPollConfig()
        {
            // The poll interval defaults to 1000 ms and has a 100 ms floor; a stored 20 becomes
            // 100.
            _pollInterval_ms = Math.Max(100, _config.GetInt("PollInterval_ms", 1000));
            // Off by default, so polling then happens only while the view is visible.
            _alwaysPoll      = _config.GetInt("AlwaysPoll", 0) != 0;
        }

        #endregion

        #region Queue Control

        private void UpdateQueueControlButtons()
        {
            if (!_initialized) return;
            // Comparing a null nullable enum gives false, so with no state all three flags are
            // false.
            bool isRunning = _queueRunState == PWQueueRunState.Running;
            bool isPaused = _queueRunState == PWQueueRunState.Paused;
            bool hasState = _queueRunState.HasValue;
            // btn* live in the dockable queue content, which exists once the control is constructed.
            btnPauseQueue.IsEnabled = hasState && isRunning;
            btnResumeQueue.IsEnabled = hasState && isPaused;
            // Step is enabled only when the queue is paused, no step is in flight, nothing is
            // running and work is pending: paused with 3 pending and 0 running enables it.
            btnStepQueue.IsEnabled = hasState && isPaused && !_stepping
                                     && _runningTasksCount == 0 && _pendingTasksTotal > 0;
        }

        private void SendQueueControlCommand(string command)
        {
            if (_shutdown || !_initialized) return;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (PWServer_client.IsServerRunning())
                    {
                        // The reply is applied only when ok; on failure or an exception, the state
                        // waits for the next poll.
                        var ret = PWServer_client.ControlQueue(command);
                        if (ret != null && ret.ok)
                        {
                            // The fields and controls belong to the UI thread, so the reply is
                            // applied through the dispatcher and rechecked against shutdown there.
                            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                            {
                                if (!_shutdown && _initialized)
                                {
                                    _queueRunState = ret.QueueRunState;
                                    // For a step, _stepping takes ret.ok, which is true inside
                                    // this branch.
                                    if (command == "step")
                                        _stepping = ret.ok;
                                    // Unlike the poll path, this call does not factor in whether
                                    // the queue is empty.
                                    _vm.SetQueueRunState(_queueRunState == PWQueueRunState.Running);
                                    RefreshStatusBar();
                                }
                            }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning("[PWQueueControl] ControlQueue '" + command + "' failed: " + ex.Message);
                }
            });
        }

        private void BtnPauseQueue_Click(object sender, RoutedEventArgs e)
        {
            SendQueueControlCommand("pause");
        }

        private void BtnResumeQueue_Click(object sender, RoutedEventArgs e)
        {
            SendQueueControlCommand("resume");
        }

        private void BtnStepQueue_Click(object sender, RoutedEventArgs e)
        {
            // Setting the flag before the server replies disables the step button at once; the
            // command is sent even if a step was already marked.
            if (!_stepping)
            {
                _stepping = true;
                UpdateQueueControlButtons();
                RefreshStatusBar();
            }
            SendQueueControlCommand("step");
        }

        /// <summary>
        /// Hands the status-bar host and content to PWStatusBar.DetachContent and returns what it
        /// gives back.
        /// </summary>
        public FrameworkElement DetachStatusBarContent() =>
            PWStatusBar.DetachContent(statusBarHost, statusBarContent);

        #endregion

        #region Poll Timer

        /// <summary>
        /// Whether queue polling is wanted now: the always-poll setting, or this view is actually
        /// shown.
        /// </summary>
        internal bool IsPolling =>
            _alwaysPoll || this.IsVisible;

        /// <summary>Whether a single-step through a paused queue is underway.</summary>
        internal bool IsStepping => _stepping;

        private void OnPollTimerTick(object sender, EventArgs e)
        {
            if (_shutdown || !_initialized)
                return;
            // The timer keeps ticking; a hidden view simply skips the fetch unless AlwaysPoll is
            // set.
            if (!IsPolling)
                return; // hidden queue view: don't touch the server
            if (_pollInProgress)
                return; // previous fetch still running
            // Set before queueing and cleared in finally, so a failing fetch never blocks later
            // polls.
            _pollInProgress = true;
            // The wire fetch can take hundreds of milliseconds: keep it off the UI thread.
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                IPC.Messages.PWServer.GetQueueState.ReturnValue result = null;
                string errorMsg = null;
                try
                {
                    // When the server is not running, result stays null; the poll status is still
                    // redrawn, but the counters do not change.
                    if (!_shutdown && PWServer_client.IsServerRunning())
                        result = PWServer_client.GetQueueState();
                }
                catch (Exception ex) { errorMsg = ex.Message; }
                finally { _pollInProgress = false; }

                // Checked again after the fetch, since OnClose may have run meanwhile; the UI
                // callback rechecks for the same reason.
                if (_shutdown)
                    return;
                // Apply the results on the UI thread: the items, the bindings and the
                // queue state all live there.
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        if (_shutdown || !_initialized)
                            return;
                        if (result != null)
                        {
                            _pollsReceived++;
                            _queueRunState = result.QueueRunState;
                            _isQueueEmpty = result.IsEmpty;
                            _pendingTasksTotal = result.PendingTasksTotal;
                            _runningTasksCount = result.RunningTasksCount;
                            _runningTaskNames = result.RunningTaskNames;
                            // A step counts as finished once the queue is paused with no task
                            // running.
                            if (_queueRunState == PWQueueRunState.Paused && _runningTasksCount == 0)
                                _stepping = false; // complete / collapsed to a pause
                            // The view model is told "running" only when the server reports
                            // Running and the queue is not empty.
                            _vm.SetQueueRunState(_queueRunState == PWQueueRunState.Running && !_isQueueEmpty);
                            // ApplyQueueState refreshes the status bar itself when it applies
                            // tasks; when both lists are empty, the refresh happens here instead,
                            // and _refreshesApplied does not grow.
                            if (ApplyQueueState(result))
                            {
                                _refreshesApplied++;
                            }
                            else
                            {
                                RefreshStatusBar();
                            }
                        }
                        // Runs for every callback, including failed fetches, so the error or the
                        // counts stay current.
                        UpdatePollStatus(result, errorMsg);
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("VA: [PWQueue] UI update failed: " + ex.Message);
                    }
                }));
            });
        }

        private bool ApplyQueueState(IPC.Messages.PWServer.GetQueueState.ReturnValue state)
        {
            // A null list and an empty list count the same; the view model is called only if at
            // least one list has entries.
            var lateTasks = TaskSnapshot.ParseArray(state.LateTasksJson);
            var tasks = TaskSnapshot.ParseArray(state.TasksJson);
            if ((lateTasks == null || lateTasks.Count == 0) && (tasks == null || tasks.Count == 0))
                return false;
            _vm.ApplyServerTasks(lateTasks, tasks);
            RefreshStatusBar();
            return true;
        }

        private void UpdatePollStatus(IPC.Messages.PWServer.GetQueueState.ReturnValue result, string errorMsg)
        {
            if (!_initialized) return;
            // txt* live in the dockable queue content, which exists once the control is constructed.
            if (errorMsg != null)
            {
                // Example with no error: "Polls: 12  |  Updates: 7"; with an error, the message
                // comes first.
                txtQueuePollStatus.Text = string.Format("Error: {0}  |  Polls: {1}  |  Updates: {2}",
                    errorMsg, _pollsReceived, _refreshesApplied);
            }
            else
            {
                txtQueuePollStatus.Text = string.Format("Polls: {0}  |  Updates: {1}",
                    _pollsReceived, _refreshesApplied);
            }
        }

        #endregion

        /// <summary>
        /// Shows or hides the poll-diagnostics controls and the step button from the global
        /// debug-tools flag.
        /// </summary>
        private void ApplyDebugToolsVisibility()
        {
            // Reads the global flag on every call; OnGlobalSettingsChanged calls this again when
            // overrides change.
            Visibility v = PWDebugTools.Enabled ? Visibility.Visible : Visibility.Collapsed;
            sepQueuePollStatus.Visibility = v;
            txtQueuePollStatus.Visibility = v;
            btnStepQueue.Visibility = v;
        }

        #region Status Bar

        private void RefreshStatusBar()
        {
            if (!_initialized) return;

            // For example, 3 shown of 10 held gives "3 / 10 items".
            txtQueueStatus.Text = string.Format("{0} / {1} items", _vm.VisibleCount, _vm.TotalCount);
            // The shared status bar is written only while this view is polling, so a hidden queue
            // leaves it alone.
            if (IsPolling)
            {
                PWStatusBar.SetRunState(_queueRunState, _runningTasksCount, _pendingTasksTotal, _stepping, _isQueueEmpty, _runningTaskNames);
            }

            TimeSpan elapsed = _vm.Elapsed;
            // Durations under one second hide the time and its separator; 125 s shows "02:05
            // elapsed", and minutes come from TotalMinutes, so 65 minutes show as "65:..".
            bool showElapsed = elapsed.TotalSeconds >= 1;
            txtQueueTime.Text = showElapsed
                ? string.Format("{0:D2}:{1:D2} elapsed", (int)elapsed.TotalMinutes, elapsed.Seconds)
                : "";
            txtQueueTime.Visibility = showElapsed ? Visibility.Visible : Visibility.Collapsed;
            txtQueueTimeSep.Visibility = showElapsed ? Visibility.Visible : Visibility.Collapsed;

            // Running times and button states are refreshed with every status refresh, including
            // the one-second timer tick.
            _vm.RefreshRunningTimes();
            UpdateQueueControlButtons();
        }

        #endregion

        #region Config

        private void SaveConfig()
        {
            // Saves the column layout and the four checkbox flags; the retire delay is never
            // written here, and the poll settings are written only in OnClose.
            _columns.SaveConfig();
            // Each checkbox is null-checked before its value is read; a checked box is stored as 1
            // and anything else as 0.
            if (chkShowCompleted != null)
                _config.SetInt("ShowCompleted", chkShowCompleted.IsChecked == true ? 1 : 0);
            if (chkShowLongTaskNames != null)
                _config.SetInt("ShowLongTaskNames", chkShowLongTaskNames.IsChecked == true ? 1 : 0);
            if (chkAutoRetire != null)
                _config.SetInt("AutoRetire", chkAutoRetire.IsChecked == true ? 1 : 0);
            if (chkAutoRetireSuccessful != null)
                _config.SetInt("AutoRetireSuccessfulOnly", chkAutoRetireSuccessful.IsChecked == true ? 1 : 0);
        }

        private void OnGlobalSettingsChanged(object sender, EventArgs e)
        {
            // BeginInvoke queues the update on this control's dispatcher, so it runs on the UI
            // thread whatever thread raised the event.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_shutdown)
                    ApplyDebugToolsVisibility();
            }));
        }

        public void OnClose()
        {
            // Set first, so ticks and dispatcher callbacks that run after this point return early.
            _shutdown = true; // any dispatcher callbacks already queued become no-ops
            VaPWClangPkg.PWOverridesChanged -= OnGlobalSettingsChanged;
            _statusTimer.Stop();
            if (_pollTimer != null) _pollTimer.Stop();
            if (_retireFillTimer != null) _retireFillTimer.Stop();
            // Writes back the poll settings, which LoadPollConfig reads, with the interval as
            // clamped at load.
            _config.SetInt("PollInterval_ms", _pollInterval_ms);
            _config.SetInt("AlwaysPoll", _alwaysPoll ? 1 : 0);
            SaveConfig();
        }

        #endregion
    }
}
