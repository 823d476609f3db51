/*
 * Keeps the queue list shown in a WPF view: one observable collection of queue items, shown
 * through its default collection view, which hides ended items on request and sorts by Number.
 * Items arrive from local Enqueue calls or from server task snapshots. Snapshots are matched to
 * existing items by task id, case-insensitively, so repeated snapshots update items in place.
 * ClearCompleted and the retire countdown drop the id entry along with the item, and every add or
 * remove path refreshes the first/last markers. It also sums how long the queue has been running
 * across start and stop transitions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Data;
using System.Windows.Threading;

namespace TelvoVan.VaCodeInspections.PW
{
    internal sealed class PWQueueViewModel : INotifyPropertyChanged
    {
        private readonly ObservableCollection<PWQueueItem> _allItems = new ObservableCollection<PWQueueItem>();
        /// <summary>
        /// Default view over _allItems; its filter and sort are set once in the constructor.
        /// </summary>
        private ICollectionView _view;
        public ICollectionView View { get { return _view; } }

        /// <summary>
        /// Time from finished running segments; the current segment is read from
        /// _activeSegmentTimer only while _isQueueRunning is true.
        /// </summary>
        private TimeSpan _accumulatedActiveTime;
        private bool _isQueueRunning;

        // Maps server task ids to their queue items, so server snapshots
        // update the existing items instead of creating duplicates.
        private readonly Dictionary<string, PWQueueItem> _serverItems =
            new Dictionary<string, PWQueueItem>(StringComparer.OrdinalIgnoreCase);

        private bool _useLongTaskNames;
        // While a batch of snapshots is applied, position markers are recomputed once at the
        // end instead of once per added task (the recompute is O(n) per add → O(n²) on refresh).
        private bool _suspendMarkerRefresh;

        public PWQueueViewModel()
        {
            // GetDefaultView returns the default view shared by every binding to _allItems, so
            // they all see the same filter and sort.
            _view = CollectionViewSource.GetDefaultView(_allItems);
            _view.Filter = FilterItem;
            _view.SortDescriptions.Add(new SortDescription("Number", ListSortDirection.Ascending));
        }

        private bool FilterItem(object obj)
        {
            // With completed items shown, everything passes; otherwise ended items are hidden, and
            // objects that are not PWQueueItem pass.
            if (_showCompleted) return true;
            PWQueueItem item = obj as PWQueueItem;
            return item == null || !PWQueueItem.HasEnded(item.Status);
        }

        private int _nextNumber = 1;
        private bool _showCompleted = true;
        private readonly Stopwatch _activeSegmentTimer = new Stopwatch();

        public bool ShowCompleted
        {
            get { return _showCompleted; }
            // The filter runs again on each set, and the notification fires even when the value
            // did not change.
            set { _showCompleted = value; _view.Refresh(); RaisePropertyChanged(nameof(ShowCompleted)); }
        }

        public bool UseLongTaskNames
        {
            get { return _useLongTaskNames; }
            set
            {
                _useLongTaskNames = value;
                // Each item rebuilds its display text from the chosen name form before the view
                // reapplies filter and sort.
                foreach (var item in _allItems) item.RefreshTask(value);
                _view.Refresh();
                RaisePropertyChanged(nameof(UseLongTaskNames));
            }
        }

        public PWQueueItem Enqueue(string task)
        {
            var item = new PWQueueItem { Number = _nextNumber++, Task = task, AddedTime = DateTime.Now, Status = PWQueueItemStatus.Pending };
            _allItems.Add(item);
            RefreshQueuePositionFlags();
            return item;
        }

        public PWQueueItem Dequeue()
        {
            // Picks the first Pending or Running item in collection order, not view order, so
            // Paused, Snoozed or RunningLowPriority items are skipped; returns null when none
            // match.
            var next = _allItems.FirstOrDefault(i => i.Status == PWQueueItemStatus.Pending || i.Status == PWQueueItemStatus.Running);
            if (next != null) { _allItems.Remove(next); RefreshQueuePositionFlags(); }
            return next;
        }

        public void Clear()
        {
            // Resets numbering so the next added item gets 1, and zeros the run time so Elapsed
            // reads zero.
            _allItems.Clear();
            _serverItems.Clear();
            _accumulatedActiveTime = TimeSpan.Zero;
            _activeSegmentTimer.Stop();
            _isQueueRunning = false;
            _nextNumber = 1;
        }

        /// <summary>
        /// Applies a server task-queue snapshot. Tasks in <paramref name="late"/> only update
        /// items already in the list; tasks in <paramref name="live"/> update existing items
        /// or are appended at the end of the list.
        /// </summary>
        public void ApplyServerTasks(List<TaskSnapshot> late, List<TaskSnapshot> live)
        {
            // The flag makes ApplyServerTask skip its per-add marker refresh; the finally block
            // resets it and refreshes once even if a snapshot throws.
            _suspendMarkerRefresh = true;
            try
            {
                // Late tasks are applied first, so a task present in both lists ends with the live
                // snapshot's values.
                if (late != null)
                {
                    foreach (TaskSnapshot s in late)
                        ApplyServerTask(s, updateOnly: true);
                }
                if (live != null)
                {
                    foreach (TaskSnapshot s in live)
                        ApplyServerTask(s);
                }
            }
            finally
            {
                _suspendMarkerRefresh = false;
                RefreshQueuePositionFlags();
            }
        }

        public void ApplyServerTask(TaskSnapshot snap, bool updateOnly = false)
        {
            // The id is the map key, so snapshots without one are ignored.
            if (snap == null || string.IsNullOrEmpty(snap.Id))
                return;

            PWQueueItemStatus status = ParseStatus(snap.Status);
            PWQueueItem item;
            // For a known task, null snapshot fields keep the current values, while Status and
            // AllowedActions are overwritten on every snapshot.
            if (_serverItems.TryGetValue(snap.Id, out item))
            {
                item.ShortName = snap.Name ?? item.ShortName;
                item.LongName = snap.LongName ?? item.LongName;
                item.RefreshTask(_useLongTaskNames);
                // The start time is taken from the first snapshot that carries a parseable
                // StartedAt, and is not changed after that.
                if (!item.StartedTime.HasValue)
                {
                    DateTimeOffset started;
                    // RoundtripKind keeps the offset or UTC marker of the text, and the value is
                    // then converted to local time.
                    if (!string.IsNullOrEmpty(snap.StartedAt) && DateTimeOffset.TryParse(snap.StartedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out started))
                        item.StartedTime = started.LocalDateTime;
                }
                item.ExtraInfo = snap.ExtraInfo ?? item.ExtraInfo;
                item.Details = snap.Details ?? item.Details;
                item.Priority = snap.Priority ?? item.Priority;
                if (!item.EndedTime.HasValue)
                {
                    // Frozen once set.
                    DateTime? ended = ParseTime(snap.EndedAt);
                    // If one snapshot sets EndedAt and a later one carries a different value, the
                    // first value stays.
                    if (ended.HasValue) item.EndedTime = ended.Value;
                }
                item.Status = status;
                item.AllowedActions = snap.AllowedActions;
                return;
            }
            // Unknown ids from the late list are dropped rather than appended.
            if (updateOnly) return;

            // The name falls back to the id, and AddedTime falls back to the local clock when
            // QueuedAt is missing or unparseable.
            var newItem = new PWQueueItem
            {
                Number = _nextNumber++,
                ShortName = snap.Name ?? snap.Id,
                LongName = snap.LongName,
                AddedTime = ParseTime(snap.QueuedAt) ?? DateTime.Now,
                StartedTime = ParseTime(snap.StartedAt),
                ExtraInfo = snap.ExtraInfo,
                Details = snap.Details,
                Priority = snap.Priority,
                EndedTime = ParseTime(snap.EndedAt),
                Status = status,
                ServerId = snap.Id,
                AllowedActions = snap.AllowedActions
            };
            newItem.RefreshTask(_useLongTaskNames);
            _allItems.Add(newItem);
            _serverItems[snap.Id] = newItem;
            // Skipped during a batch; ApplyServerTasks refreshes once at the end.
            if (!_suspendMarkerRefresh) RefreshQueuePositionFlags();
        }

        private static DateTime? ParseTime(string s)
        {
            DateTimeOffset t;
            // Returns null for null, empty or unparseable text; otherwise the local-time
            // equivalent of the parsed instant.
            return !string.IsNullOrEmpty(s) && DateTimeOffset.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind, out t)
                ? (DateTime?)t.LocalDateTime
                : null;
        }

        private static PWQueueItemStatus ParseStatus(string s)
        {
            // Null becomes empty and falls to Pending, as does any unknown status. "Finished"
            // lowercases to "finished" and maps to Succeeded. "aborting" counts as Running and
            // "invalid" as Failed.
            switch ((s ?? string.Empty).ToLower())
            {
                case "running": return PWQueueItemStatus.Running;
                case "runninglowpriority": return PWQueueItemStatus.RunningLowPriority;
                case "retired":
                case "succeeded":
                case "finished": return PWQueueItemStatus.Succeeded;
                case "failed": return PWQueueItemStatus.Failed;
                case "aborting": return PWQueueItemStatus.Running;
                case "aborted": return PWQueueItemStatus.Cancelled;
                case "invalid": return PWQueueItemStatus.Failed;
                case "snoozed": return PWQueueItemStatus.Snoozed;
                case "paused": return PWQueueItemStatus.Paused;
                default: return PWQueueItemStatus.Pending;
            }
        }

        /// <summary>Removes all finished (Succeeded/Failed/Cancelled) items, keeping the pending ones.</summary>
        public void ClearCompleted()
        {
            // ToList copies the matches first, because removing from the collection while
            // enumerating it would throw.
            foreach (var item in _allItems.Where(i => PWQueueItem.HasEnded(i.Status)).ToList())
            {
                _allItems.Remove(item);
                // Dropping the id means a later snapshot for that task is added again as a new
                // item with a new number.
                if (item.ServerId != null) _serverItems.Remove(item.ServerId);
            }
            RefreshQueuePositionFlags();
        }

        /// <summary>
        /// Called repeatedly. An item is eligible when it has ended, has an EndedTime and is not
        /// pinned; with successfulOnly it must also be Succeeded. Ineligible items lose any
        /// countdown state.
        /// </summary>
        public void TickRetireCountdown(TimeSpan delay, bool successfulOnly, DateTime autoRetireSince)
        {
            double totalMs = delay.TotalMilliseconds;
            // A zero or negative delay removes eligible items on this tick with no progress
            // display.
            bool instant = totalMs <= 0.0;
            DateTime now = DateTime.Now;
            List<PWQueueItem> toRetire = null;
            foreach (var item in _allItems)
            {
                bool eligible = PWQueueItem.HasEnded(item.Status) && item.EndedTime.HasValue && !item.RetirePinned &&
                                (!successfulOnly || item.Status == PWQueueItemStatus.Succeeded);
                if (!eligible)
                {
                    item.RetireStart = null;
                    item.ShowRetireProgress = false;
                }
                else if (instant)
                {
                    (toRetire ?? (toRetire = new List<PWQueueItem>())).Add(item);
                }
                else
                {
                    if (!item.RetireStart.HasValue)
                    {
                        // Count from completion, but never before the current auto-retire
                        // grace window opened — so the delay is measured from when it's shown.
                        DateTime baseTime = item.EndedTime.Value;
                        // Takes the later of the end time and autoRetireSince, so an item that
                        // ended before the window opened starts counting at the window start.
                        item.RetireStart = baseTime > autoRetireSince ? baseTime : autoRetireSince;
                    }
                    // With a 10 s delay and 4 s since RetireStart, p is 0.4; values outside 0..1
                    // are clamped.
                    double p = (now - item.RetireStart.Value).TotalMilliseconds / totalMs;
                    if (p < 0.0) p = 0.0; else if (p > 1.0) p = 1.0;
                    bool wasRetired = item.RetireProgress >= 1.0;
                    item.RetireProgress = p;
                    item.ShowRetireProgress = true;
                    // An item is removed only on the tick after it first reached 1, so the full
                    // bar is shown for one tick before removal.
                    if (p >= 1.0 && wasRetired) (toRetire ?? (toRetire = new List<PWQueueItem>())).Add(item);
                }
            }
            // Removal waits until after the loop, since changing _allItems inside its foreach
            // would throw.
            if (toRetire != null)
            {
                foreach (var item in toRetire)
                {
                    _allItems.Remove(item);
                    if (item.ServerId != null) _serverItems.Remove(item.ServerId);
                }
                RefreshQueuePositionFlags();
            }
        }

        public void ClearRetireCountdown()
        {
            // With RetireStart cleared, the next countdown tick computes a new base time.
            foreach (var item in _allItems) { item.RetireStart = null; item.ShowRetireProgress = false; }
        }

        public void CancelItems(IList items)
        {
            // Each element is cast to PWQueueItem, and only the local status changes.
            foreach (PWQueueItem item in items)
                item.Status = PWQueueItemStatus.Cancelled;
        }

        private void RefreshQueuePositionFlags()
        {
            // The markers follow collection index, not the sorted or filtered view order.
            for (int i = 0; i < _allItems.Count; i++)
            {
                _allItems[i].IsFirstInQueue = i == 0;
                _allItems[i].IsLastInQueue = i == _allItems.Count - 1;
            }
        }

        public int TotalCount { get { return _allItems.Count; } }
        /// <summary>
        /// Enumerates the filtered view on each read, counting only the items that pass the filter.
        /// </summary>
        public int VisibleCount { get { return _view.Cast<object>().Count(); } }
        public TimeSpan Elapsed
        {
            get
            {
                return _accumulatedActiveTime + (_isQueueRunning ? _activeSegmentTimer.Elapsed : TimeSpan.Zero);
            }
        }

        public void SetQueueRunState(bool isRunning)
        {
            // Repeated calls with the same state do nothing, so the timer is not restarted.
            if (_isQueueRunning == isRunning) return;
            // When stopping, the current segment is added in first. For example, 5 s running and a
            // stop give 5 s; after restarting, 3 s later Elapsed reads 8 s.
            if (_isQueueRunning) _accumulatedActiveTime += _activeSegmentTimer.Elapsed;
            _isQueueRunning = isRunning;
            if (isRunning) _activeSegmentTimer.Restart();
            else _activeSegmentTimer.Stop();
            RaisePropertyChanged(nameof(Elapsed));
        }

        public void RefreshRunningTimes()
        {
            // Each item updates its own running-time display.
            foreach (var item in _allItems) item.RefreshRunningTime();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
