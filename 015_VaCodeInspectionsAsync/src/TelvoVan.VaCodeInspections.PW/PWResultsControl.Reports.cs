using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.IPC;
using TelvoVan.VaCodeInspections.ViewModels;
using CollectSupportInfoMessage = TelvoVan.VaCodeInspections.IPC.Messages.PWServer.CollectSupportInfo;

namespace TelvoVan.VaCodeInspections.PW {
    /// <summary>
    /// The project-wide results list: report and clipboard producers, and the support dump
    /// requested from the project-wide server.
    /// </summary>
    internal partial class PWResultsControl : UserControl, IPWStatusBarContent, IPWResultsCommands {
        /// <summary>
        /// A plain-text report of the given rows: the solution, the filter set and the active
        /// filters, the loaded share of the stored results, totals per level, then the
        /// breakdowns per checker, category, project and file.
        /// </summary>
        string BuildReport(List<QuickFixViewModel> rows) {
            var levels = rows.GroupBy(r => Label(r.Level))
                .OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
            var sb = new StringBuilder();
            sb.AppendLine("Visual Assist - project-wide code inspections report");
            sb.AppendLine("Generated:  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            var solution = SolutionPath();
            if (!string.IsNullOrEmpty(solution))
                sb.AppendLine("Solution:   " + solution);
            var setName = _setPicker.GetName(_setPicker.CurrentSet);
            sb.AppendLine("Filter set: " + _setPicker.CurrentSet
                + (string.IsNullOrEmpty(setName) ? "" : " (" + setName + ")"));
            sb.AppendLine("Showing:    " + DescribeFilters());
            if (_totalResults > _items.Count) {
                sb.AppendLine(string.Format("Loaded:     {0:N0} of {1:N0} stored results",
                    _items.Count, _totalResults)
                    + (LoadPaused
                        ? string.Format(" - loading paused at {0:N0}", _loadCeiling) : ""));
            }
            sb.AppendLine();
            sb.AppendLine(string.Format("{0} results ({1} fixable)",
                rows.Count, rows.Count(ApplyAllCanTake))
                + string.Format(" in {0} files", DistinctCount(rows, r => r.FullFilename))
                + string.Format(", {0} projects", DistinctCount(rows, r => r.PwProjectName))
                + string.Format(", {0} checkers", DistinctCount(rows, r => r.CheckName)));
            foreach (var lvl in levels) {
                sb.AppendLine(string.Format("    {0}: {1}", lvl,
                    rows.Count(r => Label(r.Level) == lvl)));
            }
            // Either the suppressed rows shown in the report, or a note about the hidden ones.
            var suppressed = rows.Count(r => r.PwIsSuppressed);
            if (suppressed > 0) {
                sb.AppendLine(string.Format("    (of these, {0} are suppressed by a rule and shown for review)", suppressed));
            } else if (!_showSuppressed && _suppressedCount > 0) {
                sb.AppendLine(string.Format("    ({0} suppressed results in this solution are not listed)", _suppressedCount));
            }
            AppendBreakdown(sb, "By checker", "checker", levels,
                rows.GroupBy(r => Label(r.CheckName)));
            AppendBreakdown(sb, "By category", "category", levels,
                rows.GroupBy(r => Label(r.Category)));
            AppendBreakdown(sb, "By project", ScopeProject, levels,
                rows.GroupBy(r => Label(r.PwProjectName)));
            AppendBreakdown(sb, "By file", ScopeFile, levels,
                rows.GroupBy(r => Label(r.FullFilename)));
            return sb.ToString();
        }

        /// <summary>One facet's histogram, rows = groups most-results first, columns sized to their
        /// own contents.</summary>
        static void AppendBreakdown(StringBuilder sb, string title, string keyHeader,
                List<string> levels, IEnumerable<IGrouping<string, QuickFixViewModel>> groups) {
            var byGroup = groups.OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
            var headers = new List<string> { "count", "fixable" };
            headers.AddRange(levels);
            var widths = headers.Select(h => Math.Max(h.Length, 5)).ToList();
            sb.AppendLine();
            sb.AppendLine(string.Format("{0} ({1})", title, byGroup.Count));
            sb.AppendLine(FormatReportRow(headers, widths, keyHeader));
            foreach (var g in byGroup) {
                var cells = new List<string> { g.Count().ToString(), g.Count(ApplyAllCanTake).ToString() };
                cells.AddRange(levels.Select(l => g.Count(r => Label(r.Level) == l).ToString()));
                sb.AppendLine(FormatReportRow(cells, widths, g.Key));
            }
        }

        static string FormatReportRow(IList<string> cells, IList<int> widths, string key) {
            var sb = new StringBuilder();
            for (int i = 0; i < cells.Count; i++)
                sb.Append(cells[i].PadLeft(widths[i])).Append("  ");
            return sb.Append(key).ToString();
        }

        static string Label(string s) { return string.IsNullOrEmpty(s) ? "(none)" : s; }

        static int DistinctCount(List<QuickFixViewModel> rows, Func<QuickFixViewModel, string> key) {
            return rows.Select(r => Label(key(r)))
                .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }

        /// <summary>
        /// The rows as tab-separated text with a header line: fix state, line, file, level,
        /// message, checker, category and project, plus the suppression reason when any row
        /// is suppressed.
        /// </summary>
        private static string BuildResultsText(List<QuickFixViewModel> rows) {
            // The "Suppressed by" column appears only when the set holds suppressed rows.
            var anySuppressed = rows.Any(r => r.PwIsSuppressed);
            var sb = new StringBuilder();
            sb.Append("Fix\tLine\tFile\tLevel\tMessage\tChecker\tCategory\tProject");
            if (anySuppressed) sb.Append("\tSuppressed by");
            sb.AppendLine();
            foreach (var r in rows) {
                sb.Append(r.CanFix ? "yes" : "")
                    .Append('\t').Append(r.Line)
                    .Append('\t').Append(Cell(r.FullFilename))
                    .Append('\t').Append(Cell(r.Level))
                    .Append('\t').Append(Cell(r.Message))
                    .Append('\t').Append(Cell(r.CheckName))
                    .Append('\t').Append(Cell(r.Category))
                    .Append('\t').Append(Cell(r.PwProjectName));
                if (anySuppressed) sb.Append('\t').Append(Cell(r.PwSuppressedBy));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>Tabs/line breaks collapse to spaces so each value stays inside its cell; absent
        /// values become empty cells, not "(none)" - a paste is data, not a view.</summary>
        static string Cell(string s) {
            return string.IsNullOrEmpty(s) ? "" : s.Replace('\t', ' ').Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        }

        /// <summary>
        /// The rows framed as a task: the given instruction, what it applies to, then the
        /// tab-separated results.
        /// </summary>
        private static string BuildAgentPrompt(List<QuickFixViewModel> rows, string task) {
            var what = rows.Count == 1 ? "this code inspection result"
                : string.Format("these {0:N0} code inspection results", rows.Count);
            return task + " " + what + ":" + Environment.NewLine + Environment.NewLine
                + BuildResultsText(rows);
        }

        /// <summary>The active filters in words: the severity floor, the text filter, the
        /// current-file restriction and each facet with a selection.</summary>
        string DescribeFilters() {
            var allLevels = string.IsNullOrEmpty(_levelFilter) || _levelFilter == "All";
            var parts = new List<string> { allLevels ? "all levels" : _levelFilter + " or more severe" };
            if (!string.IsNullOrEmpty(_textFilter))
                parts.Add("text '" + _textFilter + "'");
            if (_onlyCurrentFile)
                parts.Add("only the current file");
            foreach (var facet in _facets) {
                // With only the current file shown, only the Checkers facet still applies.
                if (_onlyCurrentFile && facet.Item1 != "Checkers")
                    continue;
                var filter = facet.Item2(this);
                if (IsFiltering(filter)) {
                    parts.Add(string.Format("{0}: {1} selected",
                        facet.Item1.ToLowerInvariant(), filter.GetInclude()?.Count ?? 0));
                }
            }
            return string.Join(", ", parts);
        }

        /// <summary>The open solution's full path, or "" when there is none.</summary>
        static string SolutionPath() {
            try {
                var dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(EnvDTE.DTE)) as EnvDTE.DTE;
                return dte?.Solution?.FullName ?? "";
            } catch {
                return "";
            }
        }

        private void MiSupportDump_Click(object sender, RoutedEventArgs e) {
            CollectSupportInfo(_menuFile, "'" + System.IO.Path.GetFileName(_menuFile ?? "") + "'", forProject: false);
        }

        private void MiSupportDumpProject_Click(object sender, RoutedEventArgs e) {
            CollectSupportInfo(_menuProject, "the '" + _menuProject + "' project", forProject: true);
        }

        /// <summary>
        /// Asks the project-wide server for a support dump about the given file or project,
        /// off the UI thread, then reports the outcome in the status line and shows the
        /// resulting zip in Explorer.
        /// </summary>
        void CollectSupportInfo(string subject, string display, bool forProject) {
            if (!_initialized || _shutdown || string.IsNullOrEmpty(subject))
                return;
            AppendTransientStatus("collecting support information for " + display + "…");
            ThreadPool.QueueUserWorkItem(_ => {
                CollectSupportInfoMessage.ReturnValue ret = null;
                bool serverUp = false;
                string failure = null;
                PWStatusBar.BeginSupportDump();
                try {
                    serverUp = !_shutdown && PWServer_client.IsServerRunning();
                    if (serverUp)
                        ret = forProject
                            ? PWServer_client.CollectProjectSupportInfo(subject)
                            : PWServer_client.CollectFileSupportInfo(subject);
                } catch (Exception ex) {
                    failure = ex.Message;
                    System.Diagnostics.Trace.TraceWarning("[PWResults] CollectSupportInfo failed: " + ex);
                } finally { PWStatusBar.EndSupportDump(); }
                if (_shutdown) return;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => {
                    if (!serverUp) {
                        AppendTransientStatus("the project-wide server is not running");
                        return;
                    }
                    if (ret == null) {
                        AppendTransientStatus("the project-wide server did not answer" + (failure == null
                            ? " (is it the build this package expects?)" : ": " + failure));
                        return;
                    }
                    if (!ret.ok || string.IsNullOrEmpty(ret.ZipPath)) {
                        AppendTransientStatus("could not collect support information: "
                            + (ret.error ?? "unknown error"));
                        return;
                    }
                    AppendTransientStatus("support information: "
                        + System.IO.Path.GetFileName(ret.ZipPath)
                        + string.Format(" ({0} KB) in {1}",
                            Math.Max(1L, ret.ZipBytes / 1024L),
                            System.IO.Path.GetDirectoryName(ret.ZipPath)));
                    RevealInExplorer(ret.ZipPath);
                }));
            });
        }

        /// <summary>Opens Explorer with the file selected - for handing over a dump.</summary>
        static void RevealInExplorer(string path) {
            try {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true });
            } catch (Exception ex) {
                System.Diagnostics.Trace.TraceWarning("[PWResults] could not open Explorer at " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Puts the text on the clipboard and flushes it so it outlives the process. Failures
        /// are logged, never thrown; false when the text could not be set at all.
        /// </summary>
        private static bool TrySetClipboardText(string text) {
            try {
                System.Windows.Clipboard.SetDataObject(text, false);
            } catch (Exception ex) {
                System.Diagnostics.Trace.TraceWarning("[PWResults] clipboard set failed: " + ex.Message);
                return false;
            }
            // A failed flush still leaves the text on the clipboard while this process runs.
            try {
                System.Windows.Clipboard.Flush();
            } catch (Exception ex) {
                System.Diagnostics.Trace.TraceWarning(
                    "[PWResults] clipboard flush failed (text is on the clipboard, but only while VS runs): " + ex.Message);
            }
            return true;
        }
    }
}
