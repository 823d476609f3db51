/*
 * Shows suppression rules fetched from a server client in a WPF list, where the user can filter,
 * copy and remove them. A DispatcherTimer triggers Poll, which queries the server on a thread-pool
 * thread and passes the result back to the UI thread. There ApplySnapshot rebuilds the item
 * collection only when the ordered list of rule keys has changed. Each rule becomes a
 * PWSuppressionItem with nulls replaced by empty strings and a formatted timestamp. A text filter
 * on the collection view hides rows that don't match, and RefreshStatus writes the counts to a
 * status text. The poll settings and column layout are loaded in the constructor and saved in
 * OnClose.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace TelvoVan.VaCodeInspections.PW
{
    // ---------------------------------------------------------------- one rule

    internal sealed class PWSuppressionItem
    {
        public string Key { get; }
        public string Scope { get; }
        public string Target { get; }
        public string FullPath { get; }
        public string Checker { get; }
        public string Added { get; }

        /// <summary>
        /// Copies a server DTO and turns null strings into empty ones, so the comparisons, filter
        /// and copy code never see null.
        /// </summary>
        public PWSuppressionItem(SuppressionDto dto)
        {
            Key = dto.Key ?? "";
            Scope = dto.Scope ?? "";
            Checker = dto.Checker ?? "";
            Added = FormatAdded(dto.Added);

            string t = dto.Target ?? "";
            bool isFile = String.Equals(Scope, "file", StringComparison.OrdinalIgnoreCase);
            // The scope test ignores case. A relative file target gets a ".\" prefix for display:
            // scope "File" with target "src\a.cpp" shows ".\src\a.cpp", while a rooted "C:\a.cpp"
            // or an empty target is left as it is.
            Target = isFile && t.Length > 0 && !System.IO.Path.IsPathRooted(t) ? ".\\" + t : t;
            // Only file-scoped rules get a FullPath, and CopyAsText uses it instead of Target when
            // it is non-empty.
            FullPath = isFile ? dto.ResolvedTarget ?? "" : "";
        }

        /// <summary>
        /// Null or empty gives "", text that won't parse is returned unchanged, and a parsed value
        /// is shown in local time as "yyyy-MM-dd HH:mm".
        /// </summary>
        private static string FormatAdded(string added)
        {
            if (String.IsNullOrEmpty(added)) return "";
            DateTime dt;
            // RoundtripKind keeps a UTC marker such as a trailing Z, so ToLocalTime converts the
            // value correctly; the null provider means the current culture is used.
            if (!DateTime.TryParse(added, null,
                                   System.Globalization.DateTimeStyles.RoundtripKind, out dt))
                return added;
            return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }
    }

    // ---------------------------------------------------------------- Suppressions sub-tab

    internal partial class PWSuppressionsControl : UserControl, IPWStatusBarContent
    {
        /// <summary>
        /// Names the config store section that holds the poll settings and the column layout.
        /// </summary>
        private const string ConfigScope = "Suppressions";

        /// <summary>
        /// _items is the source collection; the ListView binds to _view, which wraps it and applies
        /// FilterItem.
        /// </summary>
        private readonly ObservableCollection<PWSuppressionItem> _items =
            new ObservableCollection<PWSuppressionItem>();
        private readonly ICollectionView _view;

        private PWColumnManager _columns;
        private readonly IPWConfigStore _config = PWConfigStoreProvider.Create(ConfigScope);

        private readonly DispatcherTimer _pollTimer;
        /// <summary>
        /// Volatile because it is cleared on a thread-pool thread and read on the UI thread.
        /// </summary>
        private volatile bool _pollInProgress;
        /// <summary>
        /// Milliseconds between ticks, read in the constructor with a default of 1500 and a floor
        /// of 250.
        /// </summary>
        private int _pollInterval_ms;
        private bool _alwaysPoll;
        private bool _initialized;
        /// <summary>
        /// Set by OnClose; background work and queued UI callbacks check it so they don't touch the
        /// control after closing.
        /// </summary>
        private volatile bool _shutdown;
        private string _textFilter = "";           // client-side filter over the (small) rule list

        public PWSuppressionsControl()
        {
            // read before InitializeComponent() parses the XAML
            _pollInterval_ms = Math.Max(250, _config.GetInt("PollInterval_ms", 1500));
            _alwaysPoll      = _config.GetInt("AlwaysPoll", 0) != 0;

            // The filter is attached before the view is bound, so FilterItem applies from the
            // first item.
            _view = CollectionViewSource.GetDefaultView(_items);
            _view.Filter = FilterItem;

            InitializeComponent();

            rulesListView.ItemsSource = _view;
            PWScrollMemory.Remember(this, rulesListView);

            _columns = new PWColumnManager(new[]
            {
                new PWColumnDef { Name = "Scope",   Header = "Scope",   DefaultWidth =  80, Column = colSupScope,   Required = true },
                new PWColumnDef { Name = "Target",  Header = "Target",  DefaultWidth = 380, Column = colSupTarget,  Required = true },
                new PWColumnDef { Name = "Checker", Header = "Checker", DefaultWidth = 260, Column = colSupChecker, Required = true },
                new PWColumnDef { Name = "Added",   Header = "Added",   DefaultWidth = 140, Column = colSupAdded }
            }, _config, rulesListView);
            _columns.LoadConfig();

            // Set before RefreshStatus because it and the event handlers return early until setup
            // is complete.
            _initialized = true;
            RefreshStatus();

            // Background priority keeps ticks from competing with input and rendering; the timer
            // starts last, so the first tick sees a fully built control.
            _pollTimer = new DispatcherTimer(DispatcherPriority.Background);
            _pollTimer.Interval = TimeSpan.FromMilliseconds(_pollInterval_ms);
            _pollTimer.Tick += OnPollTimerTick;
            _pollTimer.Start();
        }

        // ---------------------------------------------------------------- lifecycle

        /// <summary>Empties the list.</summary>
        public void Clear()
        {
            // A later poll refills the list whenever the server reports any rules, because the
            // counts no longer match.
            _items.Clear();
            RefreshStatus();
        }

        public void OnClose()
        {
            // Set first so in-flight requests and queued callbacks drop their results.
            _shutdown = true;
            _pollTimer?.Stop();
            // These are saved so the next instance reads them back in its constructor.
            _config.SetInt("PollInterval_ms", _pollInterval_ms);
            _config.SetInt("AlwaysPoll", _alwaysPoll ? 1 : 0);
            _columns?.SaveConfig();
        }

        public FrameworkElement DetachStatusBarContent()
        {
            return PWStatusBar.DetachContent(statusBarHost, txtSuppressionsStatus);
        }

        // ---------------------------------------------------------------- polling

        private void OnPollTimerTick(object sender, EventArgs e)
        {
            // Ticks that arrive before setup has finished or after closing are ignored.
            if (_shutdown || !_initialized) return;
            // keep a warm snapshot only when configured to, or when this subtab is on screen
            if (!_alwaysPoll && !IsVisible) return;
            Poll();
        }

        private void Poll()
        {
            // Only one request is in flight at a time; a tick during a running request is skipped,
            // not queued.
            if (_shutdown || !_initialized || _pollInProgress) return;
            _pollInProgress = true;

            // The server call runs off the UI thread so a slow server can't freeze the list.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                GetSuppressions.ReturnValue result = null;
                try
                {
                    if (!_shutdown && PWServer_client.IsServerRunning())
                        result = PWServer_client.GetSuppressions();
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("[PWSuppressions] GetSuppressions failed: " + ex.Message);
                }
                finally
                {
                    // Cleared in finally so a call that throws does not block every later poll.
                    _pollInProgress = false;
                }

                if (_shutdown) return;
                // The result is handed back to the dispatcher because _items and the ListView
                // belong to the UI thread.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                        // A null result (server not running or the call failed) or a not-ok reply
                        // leaves the current list untouched.
                        if (_shutdown || !_initialized || result == null || !result.ok) return;
                        ApplySnapshot(result.Rules ?? new List<SuppressionDto>());
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("VA: [PWSuppressions] UI update failed: " + ex.Message);
                    }
                }));
            });
        }

        /// <summary>
        /// Replace the contents with the new snapshot. The Key is the stable id, so when the
        /// snapshot order/set is unchanged nothing is touched — the ListView doesn't lose its
        /// selection/scroll on each poll.
        /// </summary>
        private void ApplySnapshot(List<SuppressionDto> rules)
        {
            // The comparison depends on order: keys [a,b] against [b,a] count as a change and
            // trigger a rebuild.
            bool same = _items.Count == rules.Count
                        && !_items.Where((it, i) => !String.Equals(it.Key, rules[i].Key ?? "", StringComparison.Ordinal)).Any();
            if (same) return;

            // remember which rules were selected (Key-identified)
            var selKeys = new HashSet<string>(
                rulesListView.SelectedItems.OfType<PWSuppressionItem>().Select(i => i.Key), StringComparer.Ordinal);

            // Rebuilding drops the selection, so the selected keys captured above are used to
            // reselect the matching new items.
            _items.Clear();
            foreach (var dto in rules)
            {
                // Null entries in the snapshot are skipped.
                if (dto == null) continue;
                _items.Add(new PWSuppressionItem(dto));
            }
            if (selKeys.Count > 0)
            {
                foreach (var it in _items)
                    if (selKeys.Contains(it.Key)) rulesListView.SelectedItems.Add(it);
            }
            RefreshStatus();
        }

        // ---------------------------------------------------------------- per-item actions

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            if (_shutdown || !_initialized) return;
            // Keys are collected on the UI thread before the background call; empty and duplicate
            // keys are dropped.
            List<string> keys = rulesListView.SelectedItems.OfType<PWSuppressionItem>()
                                            .Select(i => i.Key).Where(k => !String.IsNullOrEmpty(k)).Distinct(StringComparer.Ordinal).ToList();
            if (keys.Count == 0) return;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                RemoveSuppressions.ReturnValue ret = null;
                try
                {
                    if (!_shutdown && PWServer_client.IsServerRunning())
                        ret = PWServer_client.RemoveSuppressions(keys);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("[PWSuppressions] RemoveSuppressions failed: " + ex.Message);
                }
                if (_shutdown) return;

                // A failed call or a server that isn't running counts as zero removed.
                int removed = (ret != null && ret.ok) ? ret.Removed : 0;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // A failed call is shown as an error, while a successful call that removed
                    // nothing gets a plain message.
                    if (removed <= 0)
                    {
                        PWStatusBar.ShowMessage(ret == null || !ret.ok
                            ? "removing the suppression failed" : "nothing to remove", isError: ret == null || !ret.ok);
                        return;
                    }
                    if (BufferListener.UsePwForEditorLink)
                    {
                        // Failures from the reparse are only logged, so the success message still
                        // appears.
                        try { BufferListener.ReparseAll(); }
                        catch (Exception ex) { Trace.TraceWarning("[PWSuppressions] ReparseAll after a rule removal failed: " + ex.Message); }
                    }
                    PWStatusBar.ShowMessage(String.Format("removed {0} suppression rule{1}", removed, removed == 1 ? "" : "s"), isError: false);
                    // Polls at once rather than waiting for the next tick; if a poll is already
                    // running, this call is skipped.
                    Poll();   // show the new rule set right away
                }));
            });
        }

        private void MiCopy_Click(object sender, RoutedEventArgs e) { CopyAsText(rulesListView.SelectedItems.OfType<PWSuppressionItem>()); }
        /// <summary>
        /// Goes through _view, so Copy all copies only the rows that pass the current filter.
        /// </summary>
        private void MiCopyAll_Click(object sender, RoutedEventArgs e) { CopyAsText(_view.Cast<PWSuppressionItem>()); }
        /// <summary>
        /// Writes one tab-separated line per rule: scope, full path or target, checker and added
        /// time. The clipboard is set only when there is at least one line, and clipboard errors
        /// are only logged.
        /// </summary>
        private static void CopyAsText(IEnumerable<PWSuppressionItem> items)
        {
            var sb = new StringBuilder();
            foreach (var it in items)
                sb.Append(it.Scope).Append('\t').Append(it.FullPath.Length > 0 ? it.FullPath : it.Target)
                  .Append('\t').Append(it.Checker).Append('\t').AppendLine(it.Added);
            if (sb.Length > 0) try { Clipboard.SetText(sb.ToString()); }
                               catch (Exception ex) { Trace.TraceWarning("[PWSuppressions] Clipboard.SetText failed: " + ex.Message); }
        }

        private void RulesListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var dep = e.OriginalSource as DependencyObject;
            // Walks up the visual tree from the clicked element to find either a column header or
            // a row.
            while (dep != null && !(dep is GridViewColumnHeader) && !(dep is ListViewItem))
                dep = VisualTreeHelper.GetParent(dep);
            // A right-click on a header opens the column menu instead of the row menu.
            if (dep is GridViewColumnHeader) { _columns.OnHeaderContextMenuOpening(rulesListView, e); return; }

            bool any = rulesListView.SelectedItems.Count > 0;
            miRemove.IsEnabled = any;
            miCopy.IsEnabled = any;
            // Based on the unfiltered count, not the rows the filter currently shows.
            miCopyAll.IsEnabled = _items.Count > 0;
        }

        // ---------------------------------------------------------------- filter (client-side)

        private bool FilterItem(object obj)
        {
            var it = obj as PWSuppressionItem;
            // Objects that are not items, and any item while the filter is empty, always pass.
            if (it == null || String.IsNullOrEmpty(_textFilter)) return true;
            // Case-insensitive substring match against checker, target, full path and scope, but
            // not the added time; for example, "cpp" matches the target ".\src\a.cpp".
            return Hit(it.Checker) || Hit(it.Target) || Hit(it.FullPath) || Hit(it.Scope);
        }
        private bool Hit(string s)
        {
            return s != null && s.IndexOf(_textFilter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The clear button is updated even before setup has finished.
            btnClearSearch.Visibility = String.IsNullOrEmpty(txtSearch.Text) ? Visibility.Collapsed : Visibility.Visible;
            if (!_initialized) return;   // may fire before the constructor has finished
            _textFilter = txtSearch.Text ?? "";
            // Refresh runs FilterItem again over every item.
            _view.Refresh();
            RefreshStatus();
        }

        private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box raises TextChanged, which resets the filter and the status.
            txtSearch.Clear();
            txtSearch.Focus();
        }

        // ---------------------------------------------------------------- status

        private static string Plural(int n) { return String.Format("{0} rule{1}", n, n == 1 ? "" : "s"); }

        /// <summary>
        /// Shows "no suppression rules", "N rules", or, when filtered, something like "3 shown / 10
        /// rules"; a single rule reads "1 rule".
        /// </summary>
        private void RefreshStatus()
        {
            if (!_initialized) return;
            // The shown count comes from enumerating the filtered view.
            int shown = _view.Cast<PWSuppressionItem>().Count();
            txtSuppressionsStatus.Text = _items.Count == 0 ? "no suppression rules"
                : shown == _items.Count ? Plural(_items.Count)
                : String.Format("{0} shown / {1}", shown, Plural(_items.Count));
        }
    }
}
