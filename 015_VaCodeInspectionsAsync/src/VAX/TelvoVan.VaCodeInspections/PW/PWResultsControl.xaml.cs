/*
 * Drives the results list's context menu, wheel scrolling, active-document tracking, the
 * go-to-cursor jump, the status bar and the clipboard report. Selected rows feed the suppress
 * menu, and the rows held in _menuCopyRows feed the copy and VA Agent commands. Editor activation
 * and rename events set _currentFile, which marks rows, refreshes the filtered _view or starts a
 * refetch. AppendTransientStatus stores a timed note that RefreshStatus appends to the counts
 * line. A report asked for while the server still has pages is deferred through _reportWhenLoaded
 * until ReportIfPending finds paging finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.ViewModels;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using DradaVia.VisualAssist.Interop;

namespace TelvoVan.VaCodeInspections.PW
{
    internal partial class PWResultsControl : UserControl, IPWStatusBarContent, IPWResultsCommands
    {

        /// <summary>
        /// Only selected rows with a checker name count. Checkers are deduplicated ignoring case,
        /// so rows for "Foo" and "foo" make one checker and the label shows the first spelling
        /// seen.
        /// </summary>
        private void UpdateSuppressMenu()
        {
            List<QuickFixViewModel> rows = resultsListView.SelectedItems
                .OfType<QuickFixViewModel>()
                .Where(v => !string.IsNullOrEmpty(v.CheckName))
                .ToList();
            List<string> checkers = rows
                .Select(v => v.CheckName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            bool any = checkers.Count > 0;
            // With one checker the label is the quoted name; otherwise it is a count, e.g. three
            // distinct checkers give "3 checkers". With zero checkers all three suppress items are
            // disabled anyway.
            string label = checkers.Count == 1 ? "'" + checkers[0] + "'" : string.Format("{0} checkers", checkers.Count);

            // File and project scopes need at least one selected row that carries a file path or
            // project name. Solution scope needs only a checker.
            miSuppressInFile.IsEnabled = any && rows.Any(v => !string.IsNullOrEmpty(v.FullFilename));
            miSuppressInProject.IsEnabled = any && rows.Any(v => !string.IsNullOrEmpty(v.PwProjectName));
            miSuppressInSolution.IsEnabled = any;

            // A concrete file or project name appears in the header only for a single selected
            // row. Several rows fall back to the generic "This File"/"This Project" wording.
            miSuppressInFile.Header = rows.Count == 1 && !string.IsNullOrEmpty(rows[0].Filename)
                ? "Suppress " + label + " in '" + rows[0].Filename + "' file"
                : "Suppress " + label + " in This File";
            miSuppressInProject.Header = rows.Count == 1 && !string.IsNullOrEmpty(rows[0].PwProjectName)
                ? "Suppress " + label + " in '" + rows[0].PwProjectName + "' project"
                : "Suppress " + label + " in This Project";
            miSuppressInSolution.Header = "Suppress " + label + " in This Solution";

            // _menuChecker is null unless exactly one distinct checker is selected.
            _menuChecker = checkers.Count == 1 ? checkers[0] : null;
            SetHideCheckerItem(true);

            // Counts distinct suppression rules among the suppressed selected rows. Two rows
            // suppressed by the same rule count once, so the header stays singular.
            int ruleCount = rows
                .Where(v => v.PwIsSuppressed)
                .Select(v => v.PwSuppressedBy)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            miRemoveSuppression.Visibility = ruleCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            miRemoveSuppression.Header = ruleCount > 1
                ? string.Format("Remove {0} Suppression Rules", ruleCount)
                : "Remove This Suppression Rule";
        }

        /// <summary>
        /// Steps one level up. Visual and Visual3D elements use the visual tree, because
        /// VisualTreeHelper.GetParent rejects non-visuals. Other elements try the logical parent,
        /// then FrameworkContentElement.Parent, and otherwise end with null.
        /// </summary>
        private static DependencyObject VisualOrLogicalParent(DependencyObject d)
        {
            if (d is Visual || d is Visual3D)
                return VisualTreeHelper.GetParent(d);

            DependencyObject parent = LogicalTreeHelper.GetParent(d);
            if (parent == null)
            {
                FrameworkContentElement contentElement = d as FrameworkContentElement;
                if (contentElement == null)
                    return null;
                parent = contentElement.Parent;
            }
            return parent;
        }

        /// <summary>
        /// Returns without handling when no ScrollViewer is found or the delta is zero, so WPF's
        /// own handling applies.
        /// </summary>
        private void ResultsListView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scroller = FindVisualChild<ScrollViewer>(resultsListView);
            if (scroller == null || e.Delta == 0)
                return;

            // During a drag selection, each wheel event scrolls whole lines, at least one even
            // when the system setting is negative. UpdateLayout runs first so ExtendDragTo
            // hit-tests the rows now under the mouse.
            if (_dragging)
            {
                int lines = Math.Max(1, SystemParameters.WheelScrollLines);
                for (int i = 0; i < lines; i++)
                {
                    if (e.Delta > 0)
                        scroller.LineUp();
                    else
                        scroller.LineDown();
                }
                resultsListView.UpdateLayout();
                ExtendDragTo(Mouse.GetPosition(resultsListView));
                e.Handled = true;
                return;
            }

            // Pixel-unit virtualized scrolling is left to the default handler. Every other case is
            // scrolled here and marked handled.
            if (scroller.CanContentScroll && VirtualizingPanel.GetScrollUnit(resultsListView) == ScrollUnit.Pixel)
                return;

            e.Handled = true;
            int wheelLines = SystemParameters.WheelScrollLines;
            // One notch is 120 delta units. A negative WheelScrollLines means page scrolling: a
            // delta of -120 moves down by one viewport height.
            double notches = e.Delta / 120d;
            if (wheelLines < 0)
            {
                scroller.ScrollToVerticalOffset(scroller.VerticalOffset - notches * scroller.ViewportHeight);
                return;
            }
            // With content scrolling the offset is counted in items, otherwise in pixels. Example:
            // delta -240 and 3 lines gives +6 items, or +120 px when rows are 20 px high.
            double step = scroller.CanContentScroll ? 1d : RowHeight();
            scroller.ScrollToVerticalOffset(scroller.VerticalOffset - notches * Math.Max(1, wheelLines) * step);
        }

        /// <summary>
        /// Caches the height of the first realized row. The font-based fallback is not cached, so a
        /// later call can still measure a real row; e.g. FontSize 12 gives 16.8.
        /// </summary>
        private double RowHeight()
        {
            if (_rowHeight > 0d)
                return _rowHeight;

            ListViewItem row = FindVisualChild<ListViewItem>(resultsListView);
            if (row != null && row.ActualHeight > 0d)
            {
                _rowHeight = row.ActualHeight;
                return _rowHeight;
            }
            return Math.Max(1d, FontSize * 1.4);
        }

        /// <summary>
        /// Depth-first pre-order search. A child is tested before its descendants, and the first
        /// match wins. A null root yields null.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null)
                return default(T);

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                T match = child as T;
                if (match != null)
                    return match;
                T nested = FindVisualChild<T>(child);
                if (nested != null)
                    return nested;
            }
            return default(T);
        }

        /// <summary>
        /// Lazily yields every match depth-first, including matches nested inside other matches.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null)
                yield break;

            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                T match = child as T;
                if (match != null)
                    yield return match;
                foreach (T nested in FindVisualChildren<T>(child))
                    yield return nested;
            }
        }

        private void MiCopyRows_Click(object sender, RoutedEventArgs e)
        {
            // Works on the rows captured in _menuCopyRows, not on the live selection. Nothing
            // happens when that list is null or empty.
            List<QuickFixViewModel> rows = _menuCopyRows;
            if (rows == null || rows.Count == 0)
                return;

            AppendTransientStatus(TrySetClipboardText(BuildResultsText(rows))
                ? (rows.Count == 1 ? "row copied to clipboard" : string.Format("{0:N0} rows copied to clipboard", rows.Count))
                : "could not put the rows on the clipboard - another application is holding it");
        }

        private void MiFixWithAi_Click(object sender, RoutedEventArgs e)
        {
            SendRowsToAgent("Fix", false);
        }

        private void MiExplainWithAi_Click(object sender, RoutedEventArgs e)
        {
            SendRowsToAgent("Explain", true);
        }

        /// <summary>
        /// Explain sends askMode true and Fix sends false. A missing service and a failed window
        /// open give the same status.
        /// </summary>
        private void SendRowsToAgent(string task, bool askMode)
        {
            List<QuickFixViewModel> rows = _menuCopyRows;
            if (rows == null || rows.Count == 0)
                return;

            VaManagedService service = VaManagedService.Get();
            if (service == null)
            {
                AppendTransientStatus("could not open the VA Agent window");
                return;
            }

            // The mode is set before the prompt is shown. If setting it fails, the prompt is still
            // delivered, and the status reports the agent as busy with its mode unchanged.
            bool modeSet = service.SetAgentAskMode(askMode);
            if (!service.ShowVaAgentWindowWithPrompt(BuildAgentPrompt(rows, task), true))
            {
                AppendTransientStatus("could not open the VA Agent window");
                return;
            }

            string what = rows.Count == 1 ? "1 row" : string.Format("{0:N0} rows", rows.Count);
            AppendTransientStatus(modeSet
                ? what + " sent to the VA Agent"
                : "the VA Agent is busy - " + what + " left in its box, mode unchanged");
        }

        /// <summary>
        /// Non-null only when exactly one row was captured. The single-field copy commands
        /// therefore do nothing for multi-row menus, since CopyField ignores null or empty values.
        /// </summary>
        private QuickFixViewModel MenuSingleRow
        {
            get
            {
                if (_menuCopyRows == null || _menuCopyRows.Count != 1)
                    return null;
                return _menuCopyRows[0];
            }
        }

        private void MiCopyMessage_Click(object sender, RoutedEventArgs e)
        {
            CopyField(MenuSingleRow?.Message, "message");
        }

        private void MiCopyFilename_Click(object sender, RoutedEventArgs e)
        {
            CopyField(MenuSingleRow?.Filename, "filename");
        }

        private void MiCopyFilePath_Click(object sender, RoutedEventArgs e)
        {
            CopyField(MenuSingleRow?.FullFilename, "file path");
        }

        private void MiCopyChecker_Click(object sender, RoutedEventArgs e)
        {
            CopyField(MenuSingleRow?.CheckName, "checker");
        }

        private void CopyField(string value, string what)
        {
            if (string.IsNullOrEmpty(value))
                return;

            AppendTransientStatus(TrySetClipboardText(value)
                ? what + " copied to clipboard"
                : "could not put the " + what + " on the clipboard - another application is holding it");
        }

        /// <summary>
        /// Apply-all counts only rows that can be fixed and are not suppressed.
        /// </summary>
        private static bool ApplyAllCanTake(QuickFixViewModel vm)
        {
            return vm != null && vm.CanFix && !vm.PwIsSuppressed;
        }

        /// <summary>
        /// Walks the entire filtered view on each call, so the cost grows with the number of shown
        /// rows. The counts are stored before UpdateCommandStates so command states read fresh
        /// values.
        /// </summary>
        private void RefreshStatus()
        {
            if (!_initialized)
                return;

            int shown = 0;
            int fixable = 0;
            foreach (QuickFixViewModel vm in _view)
            {
                shown++;
                if (ApplyAllCanTake(vm))
                    fixable++;
            }
            _viewCount = shown;
            _viewFixableCount = fixable;
            UpdateCommandStates();

            // The " of N" suffix appears only when the server total exceeds what is loaded, e.g.
            // "1,200 shown / 2,000 loaded of 5,000".
            bool partial = _totalResults > _items.Count;
            txtResultsStatus.Text = string.Format("{0:N0} shown / {1:N0} loaded", shown, _items.Count)
                + (partial ? string.Format(" of {0:N0}", _totalResults) : "");

            bool paused = LoadPaused;
            Visibility pausedVisibility = paused ? Visibility.Visible : Visibility.Collapsed;
            sepResultsPaused.Visibility = pausedVisibility;
            txtResultsPaused.Visibility = pausedVisibility;
            // Load More appears only when loading is paused and _loadMoreCount is positive. Load
            // All follows the paused state alone.
            btnLoadMore.Visibility = paused && _loadMoreCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            btnLoadAll.Visibility = pausedVisibility;
            if (paused)
                txtResultsPaused.Text = string.Format("paused at {0:N0}", _loadCeiling);

            if (_suppressedCount > 0)
                txtResultsStatus.Text += string.Format("  |  {0} suppressed", _suppressedCount) + (_showSuppressed ? " (shown)" : "");

            if (string.IsNullOrEmpty(_statusNote))
                return;

            // The note expires lazily. It is cleared by the first refresh after its deadline, and
            // nothing here triggers that refresh.
            if (DateTime.UtcNow < _statusNoteUntil)
            {
                txtResultsStatus.Text += "  |  " + _statusNote;
                return;
            }
            _statusNote = "";
        }

        /// <summary>
        /// Windows without a document, or whose Document access throws, are ignored. Focusing a
        /// tool window therefore leaves the current file unchanged.
        /// </summary>
        private void OnWindowActivated(EnvDTE.Window GotFocus, EnvDTE.Window LostFocus)
        {
            if (_shutdown || !_initialized)
                return;

            string path = null;
            try
            {
                path = GotFocus != null ? GotFocus.Document?.FullName : null;
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(path))
                return;

            SetCurrentFile(NormalizeFile(path));
        }

        private void OnDocumentRenamed(object sender, EventArgs e)
        {
            if (_shutdown || !_initialized)
                return;

            // Deferred at Background priority before reading the active document path. Shutdown
            // and init are checked again because either may change before the callback runs.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (_shutdown || !_initialized)
                    return;
                SetCurrentFile(ActiveDocPath());
            }));
        }

        /// <summary>
        /// Rows are marked first. The view is refreshed when showing only the current file. A
        /// refetch happens when the file facet includes the current file and the file really
        /// changed ignoring case; that refetch returns before any scrolling.
        /// </summary>
        private void SetCurrentFile(string path)
        {
            string previous = _currentFile;
            _currentFile = path;
            MarkCurrentFileRows();

            if (_onlyCurrentFile)
            {
                _view.Refresh();
                RefreshStatus();
            }

            if (!_onlyCurrentFile && _filterFiles != null && _filterFiles.IncludeCurrentFile && IsFiltering(_filterFiles)
                && !string.Equals(previous, _currentFile, StringComparison.OrdinalIgnoreCase))
            {
                ResetAndRefetch();
                return;
            }

            if (_trackFile)
                ScrollToCurrentFile();
        }

        /// <summary>
        /// Case-insensitive match; an empty current file never matches.
        /// </summary>
        private bool IsCurrent(string fullFilename)
        {
            return !string.IsNullOrEmpty(_currentFile) && fullFilename != null
                && string.Equals(fullFilename, _currentFile, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// With tracking off, every loaded row's flag is cleared.
        /// </summary>
        private void MarkCurrentFileRows()
        {
            foreach (QuickFixViewModel vm in _items)
                vm.IsCurrentFile = _trackFile && IsCurrent(vm.FullFilename);
        }

        private void BtnGotoCursor_Click(object sender, RoutedEventArgs e)
        {
            if (!_initialized || _shutdown)
                return;

            string path = ActiveDocPath();
            if (string.IsNullOrEmpty(path))
            {
                SystemSounds.Beep.Play();
                AppendTransientStatus("no active document");
                return;
            }

            // The nearest row is chosen by absolute line distance among rows in the filtered view.
            // Ties keep the first row in view order, and an exact line stops the search. Example:
            // caret 40 with rows at 35 and 45 picks whichever comes first.
            int caretLine = CaretLine();
            QuickFixViewModel nearest = null;
            int nearestDistance = int.MaxValue;
            foreach (QuickFixViewModel vm in _view)
            {
                if (vm.FullFilename == null || !string.Equals(vm.FullFilename, path, StringComparison.OrdinalIgnoreCase))
                    continue;

                int distance = Math.Abs(vm.Line - caretLine);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = vm;
                    if (distance == 0)
                        break;
                }
            }

            if (nearest == null)
            {
                SystemSounds.Beep.Play();
                AppendTransientStatus("no results for the active document");
                return;
            }

            // Collapsed groups are expanded before selecting, so ScrollIntoView can reach the row.
            ExpandGroupsFor(nearest);
            resultsListView.SelectedItem = nearest;
            resultsListView.ScrollIntoView(nearest);
            try
            {
                resultsListView.Focus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds every group on the path to the item and drops remembered collapsed keys for them.
        /// That state is saved only when _rememberCollapsed is set. Only GroupItems realized in the
        /// visual tree can be expanded.
        /// </summary>
        private void ExpandGroupsFor(object item)
        {
            HashSet<object> groups = new HashSet<object>();
            CollectGroupsContaining(_view.Groups, item, groups);
            if (groups.Count == 0)
                return;

            if (ForgetCollapsedKeys(_view.Groups, null, groups) && _rememberCollapsed)
                SaveCollapsedState();

            bool expanded = false;
            foreach (GroupItem groupItem in FindVisualChildren<GroupItem>(resultsListView))
            {
                if (!groups.Contains(groupItem.Content))
                    continue;

                Expander expander = FindVisualChild<Expander>(groupItem);
                if (expander != null && !expander.IsExpanded)
                {
                    SetExpanded(expander, true);
                    expanded = true;
                }
            }
            if (expanded)
                resultsListView.UpdateLayout();
        }

        /// <summary>
        /// Recursive: a parent group is added when a child's recursion reports the item, so the
        /// whole path from leaf group to top is collected. Returns whether the item was found below
        /// these groups.
        /// </summary>
        private static bool CollectGroupsContaining(IEnumerable groups, object item, HashSet<object> found)
        {
            if (groups == null)
                return false;

            bool any = false;
            foreach (object entry in groups)
            {
                CollectionViewGroup group = entry as CollectionViewGroup;
                if (group == null)
                    continue;

                if (group.IsBottomLevel ? group.Items.Contains(item) : CollectGroupsContaining(group.Items, item, found))
                {
                    found.Add(group);
                    any = true;
                }
            }
            return any;
        }

        private static int CaretLine()
        {
            try
            {
                DTE dte = Package.GetGlobalService(typeof(DTE)) as DTE;
                TextSelection selection = dte?.ActiveDocument?.Selection as TextSelection;
                return selection != null ? Math.Max(1, selection.CurrentLine) : 1;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Ignored before initialization. A new note replaces the old one and stays for
        /// StatusNoteSeconds.
        /// </summary>
        private void AppendTransientStatus(string why)
        {
            if (!_initialized)
                return;

            _statusNote = why ?? "";
            _statusNoteUntil = DateTime.UtcNow.AddSeconds(StatusNoteSeconds);
            RefreshStatus();
        }

        private void ScrollToCurrentFile()
        {
            if (string.IsNullOrEmpty(_currentFile))
                return;

            // Searches all loaded items in load order, not the filtered view.
            QuickFixViewModel first = _items.FirstOrDefault(v => IsCurrent(v.FullFilename));
            if (first != null)
                resultsListView.ScrollIntoView(first);
        }

        /// <summary>
        /// Any failure returns "", the same as having no active document.
        /// </summary>
        private static string ActiveDocPath()
        {
            try
            {
                DTE dte = Package.GetGlobalService(typeof(DTE)) as DTE;
                return NormalizeFile(dte?.ActiveDocument?.FullName);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Null or empty input gives "". If normalization throws, the lowercased input is used
        /// instead.
        /// </summary>
        private static string NormalizeFile(string p)
        {
            if (string.IsNullOrEmpty(p))
                return "";

            try
            {
                return ParseResultsCT.NormalizePath(p);
            }
            catch
            {
                return p.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Persists the choice under "TrackFileV2". Turning tracking on rereads the active
        /// document; turning it off clears the row marks.
        /// </summary>
        private void ChkTrackFile_Changed(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
                return;

            _trackFile = chkTrackFile.IsChecked;
            _config.SetInt("TrackFileV2", _trackFile ? 1 : 0);
            if (_trackFile)
                _currentFile = ActiveDocPath();
            MarkCurrentFileRows();
            if (_trackFile)
                ScrollToCurrentFile();
        }

        /// <summary>
        /// While only the current file is shown, the project and file pickers are disabled. Any
        /// active project or file facet forces a server refetch instead of a local refresh.
        /// </summary>
        private void ChkOnlyCurrentFile_Changed(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
                return;

            _onlyCurrentFile = chkOnlyCurrentFile.IsChecked;
            _config.SetInt("OnlyCurrentFile", _onlyCurrentFile ? 1 : 0);
            if (_onlyCurrentFile)
                _currentFile = ActiveDocPath();
            UpdateFacetPickersEnabled();

            if (IsFiltering(_filterProjects) || IsFiltering(_filterFiles))
            {
                ResetAndRefetch();
                return;
            }
            _view.Refresh();
            RefreshStatus();
        }

        private static bool IsFiltering(PWFacetFilter f)
        {
            return f != null && !f.IsShowAll;
        }

        private void UpdateFacetPickersEnabled()
        {
            if (_filterProjects != null)
                _filterProjects.IsEnabled = !_onlyCurrentFile;
            if (_filterFiles != null)
                _filterFiles.IsEnabled = !_onlyCurrentFile;
        }

        /// <summary>
        /// The cache is keyed by the filename as passed. A failed read is cached as null, so that
        /// file is not retried. An open buffer's snapshot, including unsaved edits, is preferred
        /// over the file on disk.
        /// </summary>
        private static string GetBufferText(string filename, Dictionary<string, string> cache)
        {
            string cached;
            if (cache.TryGetValue(filename, out cached))
                return cached;

            string text = null;
            try
            {
                ITextSnapshot snapshot = BufferListener.FindInstance(ParseResultsCT.NormalizePath(filename), true)?.GetTextSnapshot();
                text = snapshot != null ? snapshot.GetText() : File.ReadAllText(filename);
            }
            catch
            {
            }
            cache[filename] = text;
            return text;
        }

        private void BtnReport_Click(object sender, RoutedEventArgs e)
        {
            if (!_initialized || _shutdown)
                return;

            // A click while a report is pending cancels it.
            if (_reportWhenLoaded)
            {
                _reportWhenLoaded = false;
                AppendTransientStatus("report cancelled");
                return;
            }

            // If the server has more pages, the report is deferred: the load ceiling is reset to 0
            // and the next page is fetched.
            if (_serverHasMore)
            {
                _reportWhenLoaded = true;
                _loadCeiling = 0;
                AppendTransientStatus("loading the remaining results before reporting… (click again to cancel)");
                FetchNextPage();
                return;
            }

            WriteReport();
        }

        private void WriteReport()
        {
            // The report covers the rows of the filtered view, in view order.
            List<QuickFixViewModel> rows = _view.Cast<QuickFixViewModel>().ToList();
            if (rows.Count == 0)
            {
                AppendTransientStatus("nothing to report");
                return;
            }

            AppendTransientStatus(TrySetClipboardText(BuildReport(rows))
                ? string.Format("report copied to clipboard ({0} results)", rows.Count)
                : "could not put the report on the clipboard - another application is holding it");
        }

        private void ReportIfPending()
        {
            // Writes the deferred report only when one is pending, no poll is running and the
            // server reports no further pages.
            if (!_reportWhenLoaded || _shutdown || !_initialized || _pollInProgress || _serverHasMore)
                return;

            _reportWhenLoaded = false;
            WriteReport();
        }

        /// <summary>
        /// Drops a deferred report and tells the user why; does nothing when no report is pending.
        /// </summary>
        private void CancelPendingReport()
        {
            if (!_reportWhenLoaded)
                return;

            _reportWhenLoaded = false;
            AppendTransientStatus("report cancelled - the results changed");
        }
    }
}
