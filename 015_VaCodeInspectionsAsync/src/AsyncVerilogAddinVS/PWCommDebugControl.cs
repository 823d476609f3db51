/*
 * Shows a debug log of sent messages and their replies, fed by PWCommDebugCollector, which holds a
 * reference to this control and may call AddEntry from any thread. AddEntry builds each entry on
 * the calling thread and posts the insertion to the UI dispatcher, where the list is capped at
 * 5000 rows and renumbered. The four channel checkboxes are saved in a config store and copied
 * into the collector's static flags, which FilterEntry also reads to hide or show rows. OnClose
 * must run to unhook from the collector and save column layout, detail-pane height and checkbox
 * states. Selecting a row fills the detail pane, and the item context menu copies entries to the
 * clipboard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace TelvoVan.VaCodeInspections.PW
{
    // ---------------------------------------------------------------
    // Data model (plain wrapper for ListView binding)
    // ---------------------------------------------------------------
    internal sealed class CommDebugEntry
    {
        /// <summary>
        /// One-based row number shown in the # column; AddEntry renumbers rows when the oldest is
        /// dropped, so it is not a stable identity.
        /// </summary>
        public int Index                    { get; set; }
        public string Time                  { get; set; }  // "HH:mm:ss.fff"
        public string TimeTooltip           { get; set; }  // "yyyy-MM-dd HH:mm:ss.fff"
        public string Channel               { get; set; }
        /// <summary>
        /// Summaries come from MakeSummary, while the Full fields keep the whole text for the
        /// detail pane and the copy commands.
        /// </summary>
        public string SentSummary           { get; set; }  // First line, ≤200 chars
        public string ReplySummary          { get; set; }  // First line, ≤200 chars
        public string SentFull              { get; set; }
        public string ReplyFull             { get; set; }
    }

    // ---------------------------------------------------------------
    // XAML code-behind
    // ---------------------------------------------------------------
    internal partial class PWCommDebugControl : System.Windows.Controls.UserControl, IPWStatusBarContent
    {
        /// <summary>
        /// Once this many entries are held, each new entry removes the oldest one.
        /// </summary>
        private const int    MaxEntries  = 5000;
        /// <summary>
        /// Config scope shared by the column manager and this control's own settings.
        /// </summary>
        private const string ConfigScope = "CommDebug";

        private readonly System.Collections.ObjectModel.ObservableCollection<CommDebugEntry> _entries
            = new System.Collections.ObjectModel.ObservableCollection<CommDebugEntry>();

        private System.ComponentModel.ICollectionView _view;
        private bool _paused;
        /// <summary>
        /// Number for the next entry; it is read and incremented on the caller's thread in
        /// AddEntry.
        /// </summary>
        private int  _nextIndex = 1;
        /// <summary>
        /// Volatile because it is set on the UI thread by OnClose and read by collector threads and
        /// queued dispatcher callbacks.
        /// </summary>
        private volatile bool _shutdown;
        /// <summary>
        /// True while LoadConfig sets the checkboxes, so ChkChannel_Changed ignores the change
        /// events this causes instead of saving and refreshing during the load.
        /// </summary>
        private bool _loadingConfig;
        private IPWConfigStore      _config;
        private PWColumnManager     _columns;

        // -----------------------------------------------------------
        // Constructor
        // -----------------------------------------------------------
        public PWCommDebugControl()
        {
            this.InitializeComponent();
            PWScrollMemory.Remember(this, this.listView);
            _config = PWConfigStoreProvider.Create(ConfigScope);
            _columns = new PWColumnManager(
                new[]
                {
                    new PWColumnDef { Name = "#",       Header = "#",       DefaultWidth =  48, Column = this.colIndex,   Required = true },
                    new PWColumnDef { Name = "Time",    Header = "Time",    DefaultWidth =  80, Column = this.colTime    },
                    new PWColumnDef { Name = "Channel", Header = "Channel", DefaultWidth =  70, Column = this.colChannel },
                    new PWColumnDef { Name = "Sent",    Header = "Sent",    DefaultWidth = 340, Column = this.colSent    },
                    new PWColumnDef { Name = "Reply",   Header = "Reply",   DefaultWidth = 340, Column = this.colReply   },
                },
                _config,
                this.listView);

            _columns.LoadConfig();

            // Saved height is used only if it lies between 21 and 1999; for example 0 or 5000
            // keeps the height from the XAML. The default is 120.
            int savedDetailH = _config.GetInt("DetailHeight", 120);
            if (savedDetailH > 20 && savedDetailH < 2000)
            {
                mainGrid.RowDefinitions[2].Height = new GridLength(savedDetailH);
            }

            // Runs before _view exists; it also pushes the loaded flags to the collector.
            this.LoadConfig();

            _view = CollectionViewSource.GetDefaultView(_entries);
            // The filter runs against the collector's flags whenever the view refreshes or an
            // entry is added.
            _view.Filter = new Predicate<object>(FilterEntry);

            this.listView.ItemsSource = _view;

            // From here on the collector can call AddEntry on this instance.
            PWCommDebugCollector.Control = this;
            RefreshStatus();
        }

        // -----------------------------------------------------------
        // API called by the collector (any thread)
        // -----------------------------------------------------------
        public void AddEntry(DebugChannel channel, string sentMessage, string debugReply)
        {
            // While paused, incoming messages are dropped rather than buffered, so they never
            // appear after Resume.
            if (_paused || _shutdown) return;

            // The timestamp is taken on the calling thread, so it reflects when the message was
            // collected, not when the dispatcher ran.
            var now = DateTime.Now;
            var entry = new CommDebugEntry
            {
                Index        = _nextIndex++,
                Time         = now.ToString("HH:mm:ss.fff"),
                TimeTooltip  = now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                Channel      = channel.ToString(),
                SentFull     = sentMessage  ?? string.Empty,
                ReplyFull    = debugReply   ?? string.Empty,
                SentSummary  = MakeSummary(sentMessage),
                ReplySummary = MakeSummary(debugReply),
            };

            // The ObservableCollection and ListView may only be touched on the UI thread, so the
            // insert is queued there at Background priority.
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    // Checked again because OnClose may run between posting this callback and its
                    // execution.
                    if (_shutdown) return;
                    // At the cap, the oldest row is removed and the rest are renumbered from 1;
                    // for example, with 5000 rows, row #1 goes, rows 2..5000 become 1..4999, and
                    // _nextIndex becomes 5000.
                    if (_entries.Count >= MaxEntries)
                    {
                        _entries.RemoveAt(0);
                        // Renumber so # stays contiguous
                        for (int i = 0; i < _entries.Count; i++)
                            _entries[i].Index = i + 1;
                        _nextIndex = _entries.Count + 1;
                    }

                    _entries.Add(entry);
                    // RefreshStatus counts visible rows by enumerating the filtered view.
                    RefreshStatus();

                    // Auto-scroll to newest entry
                    listView.ScrollIntoView(entry);
                }));
        }

        // -----------------------------------------------------------
        // Config persistence
        // -----------------------------------------------------------
        private void LoadConfig()
        {
            // The guard must wrap every IsChecked assignment; each one raises ChkChannel_Changed.
            _loadingConfig = true;
            // A missing key reads as 0, so every channel starts unchecked.
            chkLogQueue.IsChecked       = _config.GetInt("LogQueue",       0) != 0;
            chkLogResults.IsChecked     = _config.GetInt("LogResults",     0) != 0;
            chkLogStats.IsChecked       = _config.GetInt("LogStats",       0) != 0;
            chkLogLogMessages.IsChecked = _config.GetInt("LogLogMessages", 0) != 0;
            _loadingConfig = false;
            // Pushes the loaded flags so the collector matches the saved state from the start.
            PushFlagsToCollector();
        }

        private void SaveConfig()
        {
            // Stored as 1 or 0; a null IsChecked is saved as 0.
            _config.SetInt("LogQueue",       chkLogQueue.IsChecked       == true ? 1 : 0);
            _config.SetInt("LogResults",     chkLogResults.IsChecked     == true ? 1 : 0);
            _config.SetInt("LogStats",       chkLogStats.IsChecked       == true ? 1 : 0);
            _config.SetInt("LogLogMessages", chkLogLogMessages.IsChecked == true ? 1 : 0);
        }

        private void PushFlagsToCollector()
        {
            // These are static, so the last control to push its flags sets them for the collector.
            PWCommDebugCollector.LogQueue       = chkLogQueue.IsChecked       == true;
            PWCommDebugCollector.LogResults     = chkLogResults.IsChecked     == true;
            PWCommDebugCollector.LogStats       = chkLogStats.IsChecked       == true;
            PWCommDebugCollector.LogLogMessages = chkLogLogMessages.IsChecked == true;
        }

        // -----------------------------------------------------------
        // Clear
        // -----------------------------------------------------------
        public void Clear()
        {
            _entries.Clear();
            // Numbering restarts at 1 once the list is empty.
            _nextIndex = 1;
            txtDetail.Clear();
            RefreshStatus();
        }

        // -----------------------------------------------------------
        // Toolbar events
        // -----------------------------------------------------------
        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            Clear();
        }

        private void BtnPause_Click(object sender, RoutedEventArgs e)
        {
            // Only new AddEntry calls are blocked; callbacks already queued on the dispatcher
            // still add their entries.
            _paused = true;
            btnPause.IsEnabled  = false;
            btnResume.IsEnabled = true;
            RefreshStatus();
        }

        private void BtnResume_Click(object sender, RoutedEventArgs e)
        {
            _paused = false;
            btnPause.IsEnabled  = true;
            btnResume.IsEnabled = false;
            RefreshStatus();
        }

        private void ChkChannel_Changed(object sender, RoutedEventArgs e)
        {
            if (_loadingConfig) return;
            PushFlagsToCollector();
            SaveConfig();
            // Re-runs FilterEntry, so rows already in the list for the toggled channel appear or
            // disappear.
            _view?.Refresh();
        }

        private void ListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Walk up from source to detect header vs item
            DependencyObject source = e.OriginalSource as DependencyObject;
            // Climbs visual parents until a column header, a list item or the root is reached.
            while (source != null && !(source is GridViewColumnHeader) && !(source is ListViewItem))
                source = VisualTreeHelper.GetParent(source);

            if (source is GridViewColumnHeader)
            {
                // Header right-clicks get the column manager's menu; item right-clicks fall
                // through to the XAML menu.
                _columns.OnHeaderContextMenuOpening(listView, e);
                return;
            }
            // Item context menu uses the static XAML menu (Copy Sent / Copy Reply / Copy Both / Copy All)
        }

        public void OnClose()
        {
            // Set first so later AddEntry calls and callbacks still in the queue do nothing.
            _shutdown = true;
            // Cleared only if the collector still points at this instance, so a newer control's
            // registration is left alone.
            if (PWCommDebugCollector.Control == this)
                PWCommDebugCollector.Control = null;
            _columns.SaveConfig();
            // The detail row height is truncated to an int; LoadConfig's constructor check later
            // accepts only 21 to 1999.
            _config.SetInt("DetailHeight", (int)mainGrid.RowDefinitions[2].Height.Value);
            SaveConfig();
        }

        public System.Windows.FrameworkElement DetachStatusBarContent()
            => PWStatusBar.DetachContent(statusBarHost, txtStatus);

        // -----------------------------------------------------------
        // Detail pane on selection change
        // -----------------------------------------------------------
        private void ListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var entry = listView.SelectedItem as CommDebugEntry;
            if (entry == null)
            {
                txtDetail.Clear();
                return;
            }
            // Uses the same layout as Copy Both.
            txtDetail.Text = "--- Sent ---\r\n" + entry.SentFull
                           + "\r\n\r\n--- Reply ---\r\n" + entry.ReplyFull;
        }

        // -----------------------------------------------------------
        // Context-menu copy
        // -----------------------------------------------------------
        private void MiCopySent_Click(object sender, RoutedEventArgs e)
        {
            if (listView.SelectedItem is CommDebugEntry entry)
                TrySetClipboard(entry.SentFull);
        }

        private void MiCopyReply_Click(object sender, RoutedEventArgs e)
        {
            if (listView.SelectedItem is CommDebugEntry entry)
                TrySetClipboard(entry.ReplyFull);
        }

        private void MiCopyBoth_Click(object sender, RoutedEventArgs e)
        {
            if (!(listView.SelectedItem is CommDebugEntry entry)) return;
            TrySetClipboard("--- Sent ---\r\n" + entry.SentFull
                          + "\r\n\r\n--- Reply ---\r\n" + entry.ReplyFull);
        }

        // Copy All: iterate the underlying collection (not the view) to capture everything
        private void MiCopyAll_Click(object sender, RoutedEventArgs e)
        {
            // With an empty list the clipboard is left untouched.
            if (_entries.Count == 0) return;
            var sb = new StringBuilder();
            // Walks _entries rather than the view, so rows hidden by the filter are included.
            foreach (var entry in _entries)
            {
                sb.AppendLine($"[{entry.Index}] {entry.Time} {entry.Channel}");
                sb.AppendLine("--- Sent ---");
                sb.AppendLine(entry.SentFull);
                sb.AppendLine("--- Reply ---");
                sb.AppendLine(entry.ReplyFull);
                sb.AppendLine();
            }
            TrySetClipboard(sb.ToString());
        }

        // -----------------------------------------------------------
        // Filter predicate (used by ICollectionView filter)
        // -----------------------------------------------------------
        private bool FilterEntry(object obj)
        {
            // Objects that are not entries always pass.
            if (!(obj is CommDebugEntry entry)) return true;
            // Channel holds DebugChannel.ToString(), so these cases must match the enum member
            // names exactly.
            switch (entry.Channel)
            {
                case "Queue":       return PWCommDebugCollector.LogQueue;
                case "Results":     return PWCommDebugCollector.LogResults;
                case "Stats":       return PWCommDebugCollector.LogStats;
                case "LogMessages": return PWCommDebugCollector.LogLogMessages;
                default:            return true; // Misc / Other always shown
            }
        }

        // -----------------------------------------------------------
        // Status bar text
        // -----------------------------------------------------------
        private void RefreshStatus()
        {
            // Shows visible and total, e.g. "12 / 40 entries" when 28 rows are filtered out; falls
            // back to the full count if no view exists yet.
            int visible = _view != null ? _view.Cast<object>().Count() : _entries.Count;
            txtStatus.Text = _paused
                ? $"{visible} / {_entries.Count} entries  [PAUSED]"
                : $"{visible} / {_entries.Count} entries";
        }

        // -----------------------------------------------------------
        // Summary helper
        // -----------------------------------------------------------
        private static string MakeSummary(string text)
        {
            // Null and empty input both give an empty summary.
            if (string.IsNullOrEmpty(text)) return string.Empty;
            int nl = text.IndexOf('\n');
            // Only the first line is kept and a trailing \r is removed, so "abc\r\ndef" gives
            // "abc".
            string firstLine = nl >= 0 ? text.Substring(0, nl).TrimEnd('\r') : text;
            // A 250-character first line becomes its first 200 characters plus an ellipsis, 201
            // characters in all.
            return firstLine.Length > 200 ? firstLine.Substring(0, 200) + "…" : firstLine;
        }

        // -----------------------------------------------------------
        // Clipboard helper (ignores clipboard failures)
        // -----------------------------------------------------------
        private static void TrySetClipboard(string text)
        {
            // Clipboard.SetText can throw, for example when another process holds the clipboard;
            // any exception is swallowed, so the copy silently does nothing.
            try { Clipboard.SetText(text); } catch { }
        }
    }
}
