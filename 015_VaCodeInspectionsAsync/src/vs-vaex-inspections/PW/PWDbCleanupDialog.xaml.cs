/*
 * Shows the database folder rows it is given, keeps each row's in-use flag and a status summary
 * current, and deletes the rows the user picks. Each row raises CheckedChanged, which calls
 * UpdateStatus; UpdateStatus recounts rows and sizes and enables or shows the Delete, Delete all
 * and missing-solution buttons. A two-second background timer re-probes lock directories through
 * PWDbFolders. Deleting confirms through PWConfirmDialog, probes each row once more, removes the
 * rows that were deleted from the list and puts any failures in the status line. ShowModal sizes
 * the window from saved config, saves a changed size on close, stops the timer and returns
 * DeletedAny.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// Lists the project-wide database folders in the data directory and lets the user delete some or
    /// all of them (Options page, Clean up project-wide databases).
    /// </summary>
    internal partial class PWDbCleanupDialog : UserControl
    {
        /// <summary>
        /// Bound to lstFolders, so removing a row here removes it from the list on screen.
        /// UpdateStatus derives all of its counts from this collection.
        /// </summary>
        private readonly ObservableCollection<PWDbFolderRow> _rows;
        /// <summary>
        /// Runs from construction until the finally block in ShowModal stops it.
        /// </summary>
        private readonly DispatcherTimer _inUseTimer;

        /// <summary>True once at least one folder was deleted, which tells the host to clear its in-memory registry too.</summary>
        public bool DeletedAny { get; private set; }

        private PWDbCleanupDialog(IEnumerable<PWDbFolderRow> rows)
        {
            InitializeComponent();

            // A null sequence gives an empty list. The status then reads 0 database(s), and both
            // delete buttons are disabled.
            _rows = new ObservableCollection<PWDbFolderRow>(rows ?? Enumerable.Empty<PWDbFolderRow>());
            // Each subscription made here is undone in DeleteRows when that row is removed.
            foreach (var r in _rows)
                r.CheckedChanged += UpdateStatus;
            lstFolders.ItemsSource = _rows;
            // Runs once so the status text and buttons are correct before any checkbox changes.
            UpdateStatus();

            // A DispatcherTimer ticks on the UI thread, so the handler can touch rows and controls
            // directly. Background priority lets its ticks wait behind input and rendering.
            _inUseTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
            _inUseTimer.Tick += (s, e) => RefreshInUse();
            _inUseTimer.Start();
        }

        private static bool ProbeInUse(PWDbFolderRow r)
        {
            // A row with no lock directory is always treated as not in use.
            return r.LockDir != null && PWDbFolders.IsHeldByAServer(r.LockDir);
        }

        // Re-probes every row so a store opened or released after the scan is shown as such.
        private void RefreshInUse()
        {
            bool changed = false;
            foreach (var r in _rows)
            {
                bool now = ProbeInUse(r);
                // The status is recomputed once after the loop, and only if at least one flag
                // flipped.
                if (r.IsInUse != now) { r.IsInUse = now; changed = true; }
            }
            if (changed) UpdateStatus();
        }

        private void UpdateStatus()
        {
            var checkedRows = _rows.Where(r => r.IsChecked).ToList();
            // The total covers every row, checked or not. With 3 rows and 1 checked, the status
            // reads "3 database(s), X total - 1 checked, Y to free", where Y is the size of the
            // checked row.
            long total = _rows.Sum(r => r.SizeBytes);
            txtStatus.Text = checkedRows.Count == 0
                ? string.Format("{0} database(s), {1} total.", _rows.Count, PWDbFolders.FormatSize(total))
                : string.Format("{0} database(s), {1} total - {2} checked, {3} to free.",
                                _rows.Count, PWDbFolders.FormatSize(total), checkedRows.Count,
                                PWDbFolders.FormatSize(checkedRows.Sum(r => r.SizeBytes)));
            // Delete depends only on whether any row is checked. DeleteRows later drops checked
            // rows that cannot be deleted.
            btnDelete.IsEnabled = checkedRows.Count > 0;

            btnDeleteAll.IsEnabled = _rows.Any(r => r.CanDelete);
            // The missing-solution shortcut appears only when some deletable row has a missing
            // solution.
            btnMissing.Visibility = _rows.Any(r => r.IsSolutionMissing && r.CanDelete)
                                        ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnMissing_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the whole selection: rows that don't match are unchecked rather than left
            // as they were.
            foreach (var r in _rows) r.IsChecked = r.IsSolutionMissing && r.CanDelete;
        }

        private void BtnAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in _rows) r.IsChecked = r.CanDelete;
        }

        private void BtnNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in _rows) r.IsChecked = false;
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Checked rows whose CanDelete is false are skipped here.
            DeleteRows(_rows.Where(r => r.IsChecked && r.CanDelete).ToList());
        }

        private void BtnDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            DeleteRows(_rows.Where(r => r.CanDelete).ToList());
        }

        private void DeleteRows(List<PWDbFolderRow> victims)
        {
            // When no rows qualify, nothing happens and no prompt is shown.
            if (victims.Count == 0) return;

            // The prompt lists at most ten names. With 13 victims it shows ten lines followed by
            // "… and 3 more".
            string names = string.Join(Environment.NewLine,
                                       victims.Take(10).Select(r => "    " + r.DisplayName.Trim()));
            if (victims.Count > 10)
                names += Environment.NewLine + string.Format("    … and {0} more", victims.Count - 10);

            // The plural "s" is dropped only when exactly one folder is being deleted.
            string msg = string.Format("Delete {0} project-wide database folder{1}, freeing {2}?",
                                       victims.Count, victims.Count == 1 ? "" : "s",
                                       PWDbFolders.FormatSize(victims.Sum(r => r.SizeBytes))) +
                         Environment.NewLine + Environment.NewLine + names + Environment.NewLine + Environment.NewLine +
                         "The inspection results for those solutions are lost and will be reparsed the next time each " +
                         "solution is opened. A solution folder also holds that solution's own settings and " +
                         "suppressions, so those go with it.";
            // Declining leaves every row, and DeletedAny, unchanged.
            if (!PWConfirmDialog.ShowModal("Project-wide inspections", msg))
                return;

            // A delete can fail, so anything still on disk stays listed with a note rather than
            // vanishing and pretending it worked.
            var failures = new List<string>();
            // victims is a separate list, so removing rows from _rows inside this loop does not
            // disturb the iteration.
            foreach (var r in victims)
            {
                // Probe once more so a store opened since the last timer tick is not deleted.
                if (!r.IsInUse && ProbeInUse(r))
                    r.IsInUse = true;
                // A row that is in use stays listed and is reported as a failure without any
                // delete attempt.
                if (r.IsInUse)
                {
                    failures.Add(r.DisplayName.Trim() + ": open in another instance");
                    continue;
                }
                // Delete returns null on success and error text otherwise.
                string err = PWDbFolders.Delete(r.Dir);
                if (err == null)
                {
                    // The handler is removed before the row is, so a removed row no longer
                    // triggers UpdateStatus.
                    r.CheckedChanged -= UpdateStatus;
                    _rows.Remove(r);
                    DeletedAny = true;
                }
                else
                    failures.Add(r.DisplayName.Trim() + ": " + err);
            }
            // Recomputed after all removals. When something failed, the text set below overwrites
            // the summary and shows the failure count with only the first failure.
            UpdateStatus();
            if (failures.Count > 0)
                txtStatus.Text = string.Format("{0} folder(s) could not be deleted - {1}",
                                               failures.Count, failures[0]);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { Window.GetWindow(this)?.Close(); e.Handled = true; }
        }

        /// <summary>
        /// These keys, under the DbCleanup config scope, remember the window size between openings.
        /// </summary>
        private const string ConfigScope = "DbCleanup";
        private const string WidthKey = "Width";
        private const string HeightKey = "Height";
        private const int DefaultWidth = 1000;
        private const int DefaultHeight = 500;

        /// <summary>
        /// Shows the dialog modally. Returns true if any folder was deleted.
        /// </summary>
        public static bool ShowModal(IEnumerable<PWDbFolderRow> rows)
        {
            var dlg = new PWDbCleanupDialog(rows);
            var config = PWConfigStoreProvider.Create(ConfigScope);
            try
            {
                PWDialogHost.ShowModal(dlg, "Clean up project-wide databases", w =>
                {
                    w.MinWidth = 520;
                    w.MinHeight = 300;
                    var work = SystemParameters.WorkArea;
                    // The saved size is clamped between the minimum and the screen work area. For
                    // example, a saved width of 300 opens at 520, and 3000 on a 1920-wide work
                    // area opens at 1920.
                    w.Width = Math.Min(Math.Max(config.GetInt(WidthKey, DefaultWidth), w.MinWidth), work.Width);
                    w.Height = Math.Min(Math.Max(config.GetInt(HeightKey, DefaultHeight), w.MinHeight), work.Height);
                    w.ResizeMode = ResizeMode.CanResizeWithGrip;
                    // Remember the size only when the user actually resized the window.
                    double openedWidth = w.Width, openedHeight = w.Height;
                    w.Closing += (s, e) =>
                    {
                        // RestoreBounds gives the normal-state size even if the window is
                        // maximized when it closes. Nothing is saved when it is empty or when both
                        // dimensions changed by less than one pixel from the opening size.
                        var bounds = w.RestoreBounds;
                        if (bounds.IsEmpty
                            || (Math.Abs(bounds.Width - openedWidth) < 1.0
                                && Math.Abs(bounds.Height - openedHeight) < 1.0))
                            return;
                        config.SetInt(WidthKey, (int)Math.Round(bounds.Width));
                        config.SetInt(HeightKey, (int)Math.Round(bounds.Height));
                    };
                });
            }
            finally
            {
                // The finally block stops the timer even if showing the window throws, so no tick
                // runs against a dialog that is gone.
                dlg._inUseTimer.Stop();
            }
            return dlg.DeletedAny;
        }
    }
}
