using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelvoVan.VaCodeInspections.PW
{
    // ---------------------------------------------------------------
    // TaskSnapshot - per-task element of the queue JSON payload, plus
    // the JSON deserialisation helper.
    // ---------------------------------------------------------------
    [DataContract]
    internal sealed class TaskSnapshot
    {
        [DataMember(Name = "id")]           public string Id                       { get; set; }
        [DataMember(Name = "name")]         public string Name                     { get; set; }
        [DataMember(Name = "longName")]     public string LongName                 { get; set; }
        [DataMember(Name = "queuedAt")]     public string QueuedAt                 { get; set; }
        [DataMember(Name = "startedAt")]    public string StartedAt                { get; set; }
        [DataMember(Name = "endedAt")]      public string EndedAt                  { get; set; }
        [DataMember(Name = "status")]       public string Status                   { get; set; }
        [DataMember(Name = "priority")]     public string Priority                 { get; set; }
        // Control actions allowed for this task in its current state.
        [DataMember(Name = "allowedActions")] public List<string> AllowedActions  { get; set; }
        // Optional hover-tooltip text for the task.
        [DataMember(Name = "extraInfo")]    public string ExtraInfo                { get; set; }
        // Optional per-task detail text.
        [DataMember(Name = "details")]      public string Details                  { get; set; }

        // Parses a JSON array into a list of TaskSnapshot instances.
        // Returns null for empty input or on any parse error.
        public static List<TaskSnapshot> ParseArray(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;
            try
            {
                var ser = new DataContractJsonSerializer(typeof(List<TaskSnapshot>));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return (List<TaskSnapshot>)ser.ReadObject(ms);
            }
            catch (Exception ex)
            {
                Trace.TraceWarning("[PWQueueControl] Failed to parse TasksJson: " + ex.Message);
                return null;
            }
        }
    }

    // ---------------------------------------------------------------
    // PWQueueItem - view-model for one task in the Queue tab.
    // ---------------------------------------------------------------
    internal sealed class PWQueueItem : INotifyPropertyChanged
    {
        private string _task;
        private PWQueueItemStatus _status;
        private bool _isFirstInQueue;
        private bool _isLastInQueue;

        // Allowed control actions; drive the CanX flags below.
        private List<string> _allowedActions = new List<string>();

        // Retirement-progress indicator state.
        private double _retireProgress;
        private bool _showRetireProgress;
        internal DateTime? RetireStart;
        internal bool RetirePinned;

        // Set the first time the status becomes terminal; null until then.
        public DateTime? EndedTime { get; internal set; }

        // Allowed control actions; a null value is stored as an empty list.
        public List<string> AllowedActions
        {
            get { return _allowedActions; }
            set
            {
                _allowedActions = value ?? new List<string>();
                OnPropertyChanged(nameof(AllowedActions));
                OnPropertyChanged(nameof(CanTerminate));
                OnPropertyChanged(nameof(CanSnooze));
                OnPropertyChanged(nameof(CanResume));
                OnPropertyChanged(nameof(CanMoveToFront));
            }
        }

        public bool CanTerminate
        {
            get { return _allowedActions != null && _allowedActions.Contains("terminate"); }
        }

        public bool CanSnooze
        {
            get { return _allowedActions != null && _allowedActions.Contains("snooze") && !_isLastInQueue; }
        }

        public bool CanResume
        {
            get { return _allowedActions != null && _allowedActions.Contains("resume"); }
        }

        // True when moveToFront is allowed, the task is not already first
        // and it is not running.
        public bool CanMoveToFront
        {
            get
            {
                return _allowedActions != null
                    && _allowedActions.Contains("moveToFront")
                    && !_isFirstInQueue
                    && _status != PWQueueItemStatus.Running
                    && _status != PWQueueItemStatus.RunningLowPriority;
            }
        }

        // Identity / scheduling fields
        public int Number { get; set; }
        public DateTime AddedTime { get; set; }
        public DateTime? StartedTime { get; set; }

        private string _extraInfo;
        // Hover-tooltip text for the Task column.
        public string ExtraInfo
        {
            get { return _extraInfo; }
            set
            {
                if (_extraInfo != value)
                {
                    _extraInfo = value;
                    OnPropertyChanged(nameof(ExtraInfo));
                    OnPropertyChanged(nameof(TaskTooltip));
                }
            }
        }

        public string Priority { get; set; }
        public string ServerId { get; set; }

        public string ShortName { get; set; }
        public string LongName { get; set; }

        private string _details;
        // Per-task detail text.
        public string Details
        {
            get { return _details; }
            set
            {
                if (_details != value)
                {
                    _details = value;
                    OnPropertyChanged(nameof(Details));
                }
            }
        }

        // Task column display text; see RefreshTask.
        public string Task
        {
            get { return _task; }
            set
            {
                _task = value;
                OnPropertyChanged(nameof(Task));
            }
        }

        public PWQueueItemStatus Status
        {
            get { return _status; }
            set
            {
                _status = value;
                // Pin EndedTime the FIRST time the task transitions into a
                // terminal state, before the notifications below.
                if (HasEnded(value))
                    EndedTime = EndedTime ?? DateTime.Now;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(StatusDisplay));
                OnPropertyChanged(nameof(StartedTimeDisplay));
                OnPropertyChanged(nameof(EndedTimeDisplay));
                OnPropertyChanged(nameof(RunningTimeDisplay));
                OnPropertyChanged(nameof(StatusSortOrder));
            }
        }

        // True iff the status is one of the three terminal states:
        // Succeeded / Failed / Cancelled.
        internal static bool HasEnded(PWQueueItemStatus s)
        {
            return s == PWQueueItemStatus.Succeeded
                || s == PWQueueItemStatus.Failed
                || s == PWQueueItemStatus.Cancelled;
        }

        public bool IsFirstInQueue
        {
            get { return _isFirstInQueue; }
            set
            {
                if (_isFirstInQueue == value) return;
                _isFirstInQueue = value;
                OnPropertyChanged(nameof(IsFirstInQueue));
                OnPropertyChanged(nameof(CanMoveToFront));
            }
        }

        // The last task in the queue cannot be snoozed.
        public bool IsLastInQueue
        {
            get { return _isLastInQueue; }
            set
            {
                if (_isLastInQueue == value) return;
                _isLastInQueue = value;
                OnPropertyChanged(nameof(IsLastInQueue));
                OnPropertyChanged(nameof(CanSnooze));
                OnPropertyChanged(nameof(CanMoveToFront));
            }
        }

        // Pre-formatted display strings for the three time columns.
        public string AddedTimeDisplay   => AddedTime.ToString("HH:mm:ss");
        public string StartedTimeDisplay => StartedTime?.ToString("HH:mm:ss") ?? "";
        public string EndedTimeDisplay   => EndedTime?.ToString("HH:mm:ss")   ?? "";

        // Tooltips for the three time columns; null while the time is not set.
        public string AddedTimeTooltip   => "Added: "   + AddedTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
        public string StartedTimeTooltip => StartedTime.HasValue
            ? "Started: " + StartedTime.Value.ToString("yyyy-MM-dd HH:mm:ss.fff")
            : null;
        public string EndedTimeTooltip   => EndedTime.HasValue
            ? "Ended: " + EndedTime.Value.ToString("yyyy-MM-dd HH:mm:ss.fff")
            : null;

        // Task-cell tooltip; mirrors ExtraInfo.
        public string TaskTooltip => ExtraInfo;

        public double RetireProgress
        {
            get { return _retireProgress; }
            set { if (_retireProgress != value) { _retireProgress = value; OnPropertyChanged(nameof(RetireProgress)); } }
        }

        public bool ShowRetireProgress
        {
            get { return _showRetireProgress; }
            set
            {
                if (_showRetireProgress != value)
                {
                    _showRetireProgress = value;
                    OnPropertyChanged(nameof(ShowRetireProgress));
                }
            }
        }

        // Running-time column display. Running tasks show the time elapsed
        // since start; ended tasks show the time from start to end; all
        // others are empty. The start falls back to AddedTime.
        public string RunningTimeDisplay
        {
            get
            {
                DateTime start = StartedTime ?? AddedTime;
                if (_status == PWQueueItemStatus.Running
                    || _status == PWQueueItemStatus.RunningLowPriority)
                {
                    // Live elapsed time; refreshed via RefreshRunningTime.
                    TimeSpan t = DateTime.Now - start;
                    return FormatDuration(t);
                }
                // Terminal states: show the final recorded running time.
                if (HasEnded(_status) && EndedTime.HasValue)
                    return FormatDuration(EndedTime.Value - start);
                return string.Empty;
            }
        }

        // Raises the RunningTimeDisplay change for tasks that are running.
        internal void RefreshRunningTime()
        {
            if (_status == PWQueueItemStatus.Running
                || _status == PWQueueItemStatus.RunningLowPriority)
            {
                OnPropertyChanged(nameof(RunningTimeDisplay));
            }
        }

        // Sets the Task column text from LongName (falling back to
        // ShortName) or ShortName.
        internal void RefreshTask(bool useLongName)
        {
            string newTask = useLongName ? (LongName ?? ShortName) : ShortName;
            Task = newTask;
        }

        // Sort key for the Status column: running first, then pending /
        // snoozed / paused, then terminal outcomes.
        public int StatusSortOrder
        {
            get
            {
                switch (_status)
                {
                    case PWQueueItemStatus.Running:            return 0;
                    case PWQueueItemStatus.RunningLowPriority: return 1;
                    case PWQueueItemStatus.Pending:            return 2;
                    case PWQueueItemStatus.Snoozed:            return 3;
                    case PWQueueItemStatus.Paused:             return 4;
                    case PWQueueItemStatus.Succeeded:          return 5;
                    case PWQueueItemStatus.Failed:             return 6;
                    case PWQueueItemStatus.Cancelled:          return 7;
                    default:                                   return 8;
                }
            }
        }

        // Formats as "<1s", "Xs", "XmYYs" or "XhYYm".
        private static string FormatDuration(TimeSpan t)
        {
            if (t.TotalHours >= 1)
                return string.Format("{0}h{1:D2}m", (int)t.TotalHours, t.Minutes);
            if (t.TotalMinutes >= 1)
                return string.Format("{0}m{1:D2}s", (int)t.TotalMinutes, t.Seconds);
            if (t.TotalSeconds < 1)
                return "<1s";
            return string.Format("{0}s", (int)t.TotalSeconds);
        }

        public string StatusDisplay
        {
            get
            {
                switch (_status)
                {
                    case PWQueueItemStatus.Pending:            return "Pending";
                    case PWQueueItemStatus.Running:            return "Running";
                    case PWQueueItemStatus.RunningLowPriority: return "Running (low priority)";
                    case PWQueueItemStatus.Succeeded:          return "✓ Succeeded";
                    case PWQueueItemStatus.Failed:             return "✗ Failed";
                    case PWQueueItemStatus.Cancelled:          return "Cancelled";
                    case PWQueueItemStatus.Snoozed:            return "Snoozed";
                    case PWQueueItemStatus.Paused:             return "Paused";
                    default:                                   return "";
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
