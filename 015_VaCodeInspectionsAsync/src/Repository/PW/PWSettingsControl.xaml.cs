/*
 * Drives a WPF settings page for project-wide inspections of the open solution. It fills its
 * controls from a global and a per-solution settings object, writes the controls back as the
 * solution's settings, and then raises package notifications so the server side picks up the
 * change. Per-section override toggles choose whether a section shows the solution's values or the
 * global ones. The flags _seeding, _loaded and _applying gate the change handlers, so that
 * code-driven control updates don't save and this page's own broadcasts don't reload it. Buttons
 * start database export, import, clone, backup, reset and clean-up through the package and report
 * results on a shared status bar.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using VAOpsWinNet;

namespace TelvoVan.VaCodeInspections.PW
{
    internal partial class PWSettingsControl : UserControl
    {
        /// <summary>
        /// Rows of the project list. LoadProjects hooks each row's IncludedChanged to
        /// UpdateProjectsSummary, and unhooks the old rows before clearing so discarded rows stop
        /// calling back.
        /// </summary>
        private readonly ObservableCollection<PWProjectRow> _projects = new ObservableCollection<PWProjectRow>();
        /// <summary>
        /// Global settings, reloaded by LoadForCurrentSolution. They supply the values shown for
        /// sections whose override is off, and the fallbacks Save uses when a text box doesn't
        /// parse as a number.
        /// </summary>
        private PWSettings _global = new PWSettings();
        /// <summary>
        /// This solution's settings. Save fills this object from the controls and stores it, so
        /// seeding and Save's before/after comparisons both read what was last written.
        /// </summary>
        private PWSettings _solution = new PWSettings();
        /// <summary>
        /// False until LoadForCurrentSolution succeeds, and false again after Clear. While it is
        /// false, Save, the override handler and the delayed-text handler return at once, so
        /// control events raised during construction or with no solution never write settings.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Set around the broadcasts this page raises itself. OnOverridesChangedElsewhere checks it
        /// and ignores an echo that arrives during that call, instead of reloading and reseeding in
        /// the middle of a save.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// True while controls are filled from code. Save and the delayed and override handlers
        /// return early while it is set, so the SelectionChanged and TextChanged events fired by
        /// seeding don't write half-seeded values back.
        /// </summary>
        private bool _seeding;
        /// <summary>
        /// Debounce for the text boxes: each change restarts it, and one tick after the last change
        /// saves once. Background priority lets pending input and rendering run before the tick.
        /// </summary>
        private readonly DispatcherTimer _saveTimer = new DispatcherTimer(DispatcherPriority.Background);
        /// <summary>
        /// Folder the database context menu acts on. RefreshDbLocation sets it to the target
        /// folder, and each link's click repoints it before the menu opens.
        /// </summary>
        private string _dbLinkPath;

        public PWSettingsControl()
        {
            // The combo lists are built before the handlers are wired, so filling them raises no
            // saves.
            InitializeComponent();
            BuildComboItems();
            WireChangeHandlers();

            _saveTimer.Interval = TimeSpan.FromMilliseconds(500);
            // Stopping inside the tick makes the timer one-shot; without the Stop, Save would
            // repeat every interval.
            _saveTimer.Tick += (_, __) => { _saveTimer.Stop(); Save(); };

            // These are static package events, so the delegates keep this control reachable until
            // OnClose removes them.
            VaPWClangPkg.DbOpStatus += OnDbOpStatus;
            VaPWClangPkg.PWOverridesChanged += OnOverridesChangedElsewhere;
            VaPWClangPkg.PWServerStateChanged += OnPWServerStateChanged;
            // The startup line and the engine version can be shown before any solution is loaded;
            // the settings values wait for LoadForCurrentSolution.
            RefreshStartupState();
            RefreshClangVersion();
            PWScrollMemory.Remember(this, scroller);
        }

        // ---------------------------------------------------------- controls ---

        private void WireChangeHandlers()
        {
            // Override toggles reseed as well as save, because a toggle switches which settings
            // object the section's controls display.
            foreach (var override_ in new[] {
                    ovInclude, ovTargetChange, ovCheckers, ovFanout,
                    ovConcurrency, ovApply, ovBuffers, ovDatabase, ovResults })
            {
                override_.Checked += OnOverrideToggled;
                override_.Unchecked += OnOverrideToggled;
            }

            // Check boxes and combos save at once; the text boxes further down use the delayed
            // path so typing doesn't save on every character.
            foreach (var checkbox in new[] { chkConfirmApplyAll, chkSendBuffers })
            {
                checkbox.Checked += OnSettingChanged;
                checkbox.Unchecked += OnSettingChanged;
            }

            foreach (var combo in new ComboBox[] {
                    cmbNewProject, cmbExcludedProject, cmbTargetChange, cmbCheckerSet,
                    cmbCheckerChange, cmbFanoutPolicy, cmbCores, cmbLowPri })
            {
                // OnSettingChanged has no guard of its own and relies on the _seeding and _loaded
                // checks inside Save.
                combo.SelectionChanged += OnSettingChanged;
            }

            // Picking "Exactly" in the low-pri combo enables the seat box.
            cmbLowPri.SelectionChanged += (_, __) => RefreshExplicitCoreRows();

            // These boxes all hold integers. Save reads them with ParseInt and falls back to a
            // default when the text isn't a number.
            foreach (var box in new[] { txtFanoutThreshold, txtExplicitCores, txtLowPriCores,
                    txtBufferDebounce, txtMaxBackups, txtMaxLogSize,
                    txtMaxResults, txtLoadMoreCount })
            {
                box.TextChanged += OnSettingChangedDelayed;
            }

            // The backups box also drives the "Delete backups now" button.
            txtMaxBackups.TextChanged += (_, __) => RefreshBackupsState();
        }

        private void OnSettingChanged(object sender, EventArgs e)
        {
            Save();
        }

        private void OnEditCheckerSet(object sender, RoutedEventArgs e)
        {
            // An empty or missing selection falls back to the ProjectWide set name, the same
            // default that SelectCheckerSet and Save use.
            var checkerSetName = cmbCheckerSet.SelectedItem as string;
            if (string.IsNullOrEmpty(checkerSetName))
                checkerSetName = "ProjectWide";
            // The set to edit is handed to the checker page first, and only then is the options
            // dialog opened.
            CheckerConfigurationPage.EditCheckerSet(checkerSetName);

            // Jump the Visual Assist Options dialog to the Checker Sets page; this has to be set
            // before the dialog is opened.
            try
            {
                VAOpsWinNet.PageContext.LastActiveOptionsPage = "Checker Sets";
                // DTE comes from the Visual Studio global service provider; if it isn't available,
                // the command call is skipped.
                var dte = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
                dte?.ExecuteCommand("VAssistX.Options", "");
                // Set names are reloaded after the command call returns, so sets added, renamed or
                // removed in the dialog show up in the combo.
                RefreshCheckerSetItems();
            }
            catch (Exception ex)
            {
                UpdateStatus("Could not open Visual Assist Options: " + ex.Message, isError: true);
            }
        }

        private void RefreshCheckerSetItems()
        {
            // The selection is remembered by name, because clearing the items loses the selected
            // index.
            string before = cmbCheckerSet.SelectedItem as string;
            // Seeding blocks the saves that SelectionChanged would trigger while the list is
            // cleared and refilled.
            _seeding = true;
            try
            {
                cmbCheckerSet.Items.Clear();
                foreach (string name in QuickFixCatalog.GetAvailableCheckerSets())
                {
                    if (!string.IsNullOrEmpty(name))
                        cmbCheckerSet.Items.Add(name);
                }
                // Restores the old name if it is still listed, otherwise ProjectWide, otherwise
                // the first item.
                SelectCheckerSet(before);
            }
            catch { }
            finally
            {
                _seeding = false;
            }

            // One save after the refill, outside the seeding block. A selection that fell back to
            // another set is stored this way, and Save detects the checker set change and requests
            // its resync.
            Save();
        }

        private void OnOverrideToggled(object sender, EventArgs e)
        {
            // The guard matters here too: SeedControls sets these toggles, and without it each
            // toggle would recurse into Save and SeedControls.
            if (_seeding || !_loaded)
                return;

            // Save the new override state, then reseed so the controls show the values now in effect.
            Save();
            // Turning an override off makes the section show the global values again. Turning it
            // on stores the values currently on screen as the solution's own, so the reseed shows
            // the same numbers.
            SeedControls();
        }

        private void OnSettingChangedDelayed(object sender, EventArgs e)
        {
            if (_seeding || !_loaded)
                return;
            // Stop followed by Start restarts the interval, so only a pause in typing leads to a
            // save.
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        private void OnOverridesChangedElsewhere(object sender, EventArgs e)
        {
            // Broadcasts raised by this page's own Save or project edit are ignored. Any other
            // broadcast reloads both settings objects and reseeds the controls.
            if (_applying)
                return;

            // The event may arrive on a background thread. It is re-posted to the UI thread, where
            // the access check passes on the second call.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnOverridesChangedElsewhere(sender, e)));
                return;
            }

            LoadForCurrentSolution();
        }

        private void OnDbOpStatus(string message, bool isError)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnDbOpStatus(message, isError)));
                return;
            }

            // Status lines from database operations reach the shared status bar here, already on
            // the UI thread.
            UpdateStatus(message, isError);
            // Backups happen automatically as well as from the button - keep the count honest.
            RefreshBackupsState();
        }

        // ------------------------------------------------------------- db ops ---

        private void BtnExportDb_Click(object sender, RoutedEventArgs e)
        {
            // Only the target file is chosen here; the package's BeginExportDb does the work.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export project-wide database",
                Filter = "PWCI database (*.db)|*.db|All files (*.*)|*.*",
                FileName = "pwci-export.db",
            };
            if (dialog.ShowDialog() != true)
                return;

            // If there is no package instance, the click does nothing after the dialog.
            VaPWClangPkg.Instance?.BeginExportDb(dialog.FileName);
        }

        private void BtnImportDb_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Import project-wide database",
                Filter = "PWCI database (*.db)|*.db|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog() != true)
                return;

            // Import replaces the current database, so it needs confirmation; isClone false is
            // what separates it from the clone button.
            if (!Confirm("Replace this solution's database with the selected file?"))
                return;

            VaPWClangPkg.Instance?.BeginReplaceDb(dialog.FileName, isClone: false);
        }

        private void BtnCloneDb_Click(object sender, RoutedEventArgs e)
        {
            // A full .db, from another solution or a backup - whichever it is, what lands
            // here is this solution's database, its stored paths rebased and the rest reconciled.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Clone from another solution's database, or from a backup",
                Filter = "PWCI database or backup (pwci*.db)|pwci*.db|PWCI database (*.db)|*.db|All files (*.*)|*.*",
            };
            if (dialog.ShowDialog() != true)
                return;

            // The file name alone goes into the question; the full path only goes to the package
            // call.
            if (!Confirm("Replace this solution's database with '" + Path.GetFileName(dialog.FileName) + "'?\n\n" +
                    "The source can be another solution's database or a backup of this one; stored paths are " +
                    "rebased on the next start and any remaining differences are reconciled by reparsing."))
            {
                return;
            }

            // Same package call as import, but with isClone true.
            VaPWClangPkg.Instance?.BeginReplaceDb(dialog.FileName, isClone: true);
        }

        private void BtnBackupDb_Click(object sender, RoutedEventArgs e)
        {
            // Backups switched off is not a way to turn the button into a silent no-op: say so.
            if (!BackupsEnabled())
            {
                UpdateStatus("Backups are switched off - set \"Backups to keep\" to 1 or more.", isError: true);
                return;
            }

            VaPWClangPkg.Instance?.BeginBackupDb();
        }

        /// <summary>
        /// Reads the text box rather than the saved settings, and falls back to the global
        /// MaxBackups when the text doesn't parse. For example, "0" or "-3" counts as backups off,
        /// while "abc" uses the global value.
        /// </summary>
        private bool BackupsEnabled()
        {
            // The value on screen counts too, like the rest of the page's toggles.
            return ParseInt(txtMaxBackups.Text, _global.Database.MaxBackups) > 0;
        }

        private void BtnResetDb_Click(object sender, RoutedEventArgs e)
        {
            // Reset is refused while the server is stopped.
            if (!VaPWClangPkg.IsPWServerInitialized)
            {
                UpdateStatus("Reset: the server is not running - nothing to reset.", isError: true);
                return;
            }

            // Offer to back the database up before wiping it when backups are allowed.
            // Off: a plain confirmation without the checkbox.
            bool backupFirst = false;
            // With backups on, the dialog that has a backup checkbox decides both whether to go
            // ahead and the value of backupFirst. With backups off, backupFirst stays false, so no
            // backup is requested.
            bool proceed = BackupsEnabled()
                ? PWConfirmDialog.ShowModal("Project-wide inspections",
                    "Reset this solution's project-wide database?\n\n" +
                    "Project-wide inspections stop, the database is deleted and the solution is parsed again " +
                    "from scratch. This solution's settings and project selection are kept.",
                    "_Back up the database first",
                    true,
                    out backupFirst)
                : Confirm("Reset this solution's project-wide database?\n\n" +
                    "Project-wide inspections stop, the database is deleted and the solution is parsed again " +
                    "from scratch. This solution's settings and project selection are kept.\n\n" +
                    "Backups are switched off, so no backup is taken.");
            if (!proceed)
                return;

            VaPWClangPkg.Instance?.BeginResetDb(backupFirst);
        }

        /// <summary>
        /// Checks the whole data directory and lists every database folder on it - the current and the
        /// previous build target of this solution, other solutions', and orphaned or abandoned files.
        /// </summary>
        private void BtnCleanupDbs_Click(object sender, RoutedEventArgs e)
        {
            string dataDir, clientId, solutionPath;
            // Clean-up needs the solution identity to find the data directory and the folders it
            // marks as current.
            if (!VaPWClangPkg.TryGetPwSolutionIdentity(out clientId, out solutionPath, out dataDir))
            {
                UpdateStatus("Clean up: no solution.");
                return;
            }

            string currentDir = PWSettingsStore.SolutionDir(dataDir, clientId, solutionPath);
            // The target's own folder, not the solution folder.
            string currentDb = VaPWClangPkg.CurrentTargetDbDir();
            // The button stays disabled during the scan so a second click can't start another one;
            // it is re-enabled in the posted callback.
            btnCleanupDbs.IsEnabled = false;
            UpdateStatus("Scanning databases…");
            Task.Run(() =>
            {
                // The scan runs on the thread pool. Everything that touches controls, including
                // the modal dialog, is posted back through the Dispatcher.
                List<PWDbFolderRow> rows = PWDbFolders.Scan(dataDir, currentDir, currentDb);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnCleanupDbs.IsEnabled = true;
                    if (rows.Count == 0)
                    {
                        UpdateStatus("No project-wide databases found.");
                        return;
                    }

                    // The dialog reports whether anything was deleted, and that picks the status
                    // line.
                    bool deleted = PWDbCleanupDialog.ShowModal(rows);
                    UpdateStatus(deleted ? "Databases deleted." : "Clean up: nothing deleted.");
                }));
            });
        }

        private void RefreshBackupsState()
        {
            // The named controls can be null if this runs before the XAML is built, so the method
            // returns without doing anything.
            if (txtBackupsInfo == null || btnApplyBackups == null)
                return;

            string dbDir = CurrentSolutionDbDir();
            if (dbDir == null)
            {
                txtBackupsInfo.Text = "No database open.";
                btnApplyBackups.Visibility = Visibility.Collapsed;
                return;
            }

            // The first entry of the list is the one whose file time is labelled Newest.
            List<string> backups = PWDbFolders.GetBackups(dbDir);
            int count = backups.Count;
            // The limit comes from the text box, floored at zero. For example, 5 backups with the
            // box at 3 gives over = 2, which shows the surplus and the apply button; with the box
            // at 7, over is -2 and the button is hidden.
            int max = Math.Max(0, ParseInt(txtMaxBackups.Text, _global.Database.MaxBackups));
            int over = count - max;
            string newest = "";
            if (count > 0)
            {
                try
                {
                    // If reading the file time fails, the date is simply left out of the line.
                    newest = " Newest: " + File.GetLastWriteTime(backups[0]).ToString("yyyy-MM-dd HH:mm:ss") + ".";
                }
                catch { }
            }

            // The line reads "No backups on disk." for zero, names the surplus when there is one,
            // and otherwise gives just the count.
            txtBackupsInfo.Text = count == 0
                ? "No backups on disk."
                : over > 0
                    ? $"{count} on disk - {over} over the limit.{newest}"
                    : $"{count} on disk.{newest}";
            btnApplyBackups.Visibility = over > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>The solution's own database folder - its Backups folder holds the backups.</summary>
        private string CurrentSolutionDbDir()
        {
            // Callers treat null as "no database open".
            return VaPWClangPkg.CurrentTargetDbDir();
        }

        /// <summary>
        /// Applies the current "Backups to keep" value to the files on disk, keeping the newest.
        /// </summary>
        private void BtnApplyBackups_Click(object sender, RoutedEventArgs e)
        {
            string dbDir = CurrentSolutionDbDir();
            if (dbDir == null)
            {
                UpdateStatus("No solution - backups unavailable.", isError: true);
                return;
            }

            // The backups are counted again at click time rather than trusting the info line; with
            // nothing over the limit, the line is only refreshed.
            int keep = Math.Max(0, ParseInt(txtMaxBackups.Text, _global.Database.MaxBackups));
            int over = PWDbFolders.GetBackups(dbDir).Count - keep;
            if (over <= 0)
            {
                RefreshBackupsState();
                return;
            }

            // Singular or plural follows the count: over = 1 asks to delete "1 database backup".
            if (!Confirm($"Delete {over} database backup{(over == 1 ? "" : "s")}, keeping the {keep} newest?"))
                return;

            // A negative return means failure and is reported as an error; otherwise it is the
            // number of files removed.
            int deleted = PWDbFolders.DeleteSurplusBackups(dbDir, keep);
            RefreshBackupsState();
            UpdateStatus(deleted < 0
                ? "Deleting backups failed - see the log."
                : $"Deleted {deleted} backup{(deleted == 1 ? "" : "s")}.", isError: deleted < 0);
        }

        private static bool Confirm(string message)
        {
            return PWConfirmDialog.ShowModal("Project-wide inspections", message);
        }

        // --------------------------------------------------------- seeding ---

        private void BuildComboItems()
        {
            // If reading the set names fails, the combo is left empty instead of aborting
            // construction.
            try
            {
                foreach (string name in QuickFixCatalog.GetAvailableCheckerSets())
                {
                    if (!string.IsNullOrEmpty(name))
                        cmbCheckerSet.Items.Add(name);
                }
            }
            catch { }

            // The cores list is fixed. The low-priority list depends on it, so it is built
            // afterwards.
            foreach (string item in PWCoreCombo.BuildCoresItems())
                cmbCores.Items.Add(item);

            RefreshLowPriItems();
        }

        /// <summary>
        /// Rebuilds the low-priority seats list from the "Use" setting and the seat box, keeping the
        /// current selection. Called when either of them changes; never saves - reseeding fires
        /// SelectionChanged and saving there would loop.
        /// </summary>
        private void RefreshLowPriItems()
        {
            // The allowed seat count comes from the Use combo and the typed explicit count (0 when
            // the text isn't a number); the low-priority items are derived from that number.
            int allowed = PWCoreCombo.ResolveAllowed(
                cmbCores.SelectedIndex, ParseInt(txtExplicitCores.Text, 0));

            // The selection is kept by position; -1, meaning nothing selected, falls back to the
            // first item.
            int previous = cmbLowPri.SelectedIndex;

            // The earlier flag value is restored rather than cleared, because SeedControlsCore
            // calls this while already seeding and must stay in that state afterwards.
            bool wasSeeding = _seeding;
            _seeding = true;
            try
            {
                cmbLowPri.Items.Clear();
                foreach (string item in PWCoreCombo.BuildLowPriItems(allowed))
                    cmbLowPri.Items.Add(item);

                cmbLowPri.SelectedIndex = previous >= 0 ? previous : 0;
            }
            finally
            {
                _seeding = wasSeeding;
            }
        }

        /// <summary>
        /// Enables the seat textbox only where the value it edits is the one being applied: the
        /// concurrency override on, and that field's own combo set to Exactly.
        /// </summary>
        private void RefreshExplicitCoreRows()
        {
            // With the override off, the section shows the global values, and both seat rows stay
            // disabled.
            bool overridden = ovConcurrency.IsChecked == true;
            // Enabled, not hidden: hiding a seat box moved the rows below it.
            rowExplicitCores.IsEnabled = overridden && cmbCores.SelectedIndex == 7;
            rowLowPriCores.IsEnabled = overridden &&
                PWCoreCombo.LowPriModeAt(cmbLowPri.SelectedIndex) == PWLowPriMode.Explicit;
        }

        /// <summary>
        /// Order matters: the low-priority list is rebuilt first, so the enabled state is computed
        /// from its final selection.
        /// </summary>
        private void CmbCores_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The low-pri combo's list is derived from the "Use" value.
            RefreshLowPriItems();
            RefreshExplicitCoreRows();
        }

        /// <summary>
        /// Only the list is rebuilt here; saving this box goes through the delayed handler wired in
        /// WireChangeHandlers.
        /// </summary>
        private void TxtExplicitCores_TextChanged(object sender, TextChangedEventArgs e)
        {
            // So the low-pri combo's options follow a seat count typed in this same overridden view.
            RefreshLowPriItems();
        }

        // ---------------------------------------------------------- loading ---

        public void LoadForCurrentSolution()
        {
            try
            {
                // A null load result becomes default settings, so later code never sees a null
                // settings object.
                _global = PWSettingsStore.LoadGlobal() ?? new PWSettings();

                string clientId, solutionPath, dataDir;
                // Without a solution identity, the solution side shows defaults, and Save later
                // refuses to store anything.
                if (VaPWClangPkg.TryGetPwSolutionIdentity(out clientId, out solutionPath, out dataDir))
                {
                    SetSolutionText(clientId);
                    _solution = PWSettingsStore.LoadSolution(dataDir, clientId, solutionPath) ?? new PWSettings();
                }
                else
                {
                    SetSolutionText(null);
                    _solution = new PWSettings();
                }

                // Seeding runs before _loaded is set, so it can't trigger a save; saves are
                // allowed only after projects and startup state are in place.
                SeedControls();
                LoadProjects();
                RefreshStartupState();
                // _loaded is set only when every step above succeeded. On an exception it keeps
                // its earlier value and the error goes to the status bar.
                _loaded = true;
                UpdateStatus("Loaded.");
            }
            catch (Exception ex)
            {
                UpdateStatus("Load failed: " + ex.Message, isError: true);
            }
        }

        /// <summary>
        /// The solution name behind "Solution:" is plain text - only the prefix is styled.
        /// </summary>
        private void SetSolutionText(string name)
        {
            // A null or empty name shows "(no solution)" with an empty name run.
            runSolutionPrefix.Text = string.IsNullOrEmpty(name) ? "(no solution)" : "Solution: ";
            runSolutionName.Text = string.IsNullOrEmpty(name) ? string.Empty : name;
        }

        public void Clear()
        {
            // A pending delayed save must land before the solution changes, not after.
            if (_saveTimer.IsEnabled)
            {
                _saveTimer.Stop();
                Save();
            }

            // From here on, edits are ignored until LoadForCurrentSolution runs for the next
            // solution.
            _loaded = false;
            _projects.Clear();
            SetSolutionText(null);
            UpdateProjectsSummary();
            RefreshStartupState();
            RefreshBackupsState();
            ClearTargetState();
            ResetStatus();
        }

        public void OnClose()
        {
            // The same flush as in Clear, so a value typed just before closing still reaches the
            // store before the event handlers are removed.
            if (_saveTimer.IsEnabled)
            {
                _saveTimer.Stop();
                Save();
            }

            // Removing the static event handlers stops the package from calling into a closed
            // page.
            VaPWClangPkg.DbOpStatus -= OnDbOpStatus;
            VaPWClangPkg.PWOverridesChanged -= OnOverridesChangedElsewhere;
            VaPWClangPkg.PWServerStateChanged -= OnPWServerStateChanged;
        }

        private void OnPWServerStateChanged(object sender, EventArgs e)
        {
            // The event can fire off the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnPWServerStateChanged(sender, e)));
                return;
            }

            // Both the startup line and the target section depend on whether the server is
            // running.
            RefreshStartupState();
            RefreshTargetState();
        }

        // ------------------------------------------------------ build target ---

        /// <summary>
        /// The "Build target" section: the target in effect, what asking did with it, and the means to
        /// change the answer.
        /// </summary>
        private void RefreshTargetState()
        {
            // The controls can be null before the XAML is built.
            if (txtTargetState == null || btnResetTargetChoice == null)
                return;

            // shown is the current target's display name, and open is the target whose database is
            // open, which the freeze message names.
            var shown = PWTarget.Display(VaPWClangPkg.CurrentTarget);

            string clientId, solutionPath, dataDir;
            if (!VaPWClangPkg.TryGetPwSolutionIdentity(out clientId, out solutionPath, out dataDir))
            {
                ClearTargetState();
                return;
            }

            // Target answers are read fresh from the store rather than from _solution. A missing
            // file or group yields an empty group, so policy comes out null.
            var group = PWSettingsStore.LoadSolution(dataDir, clientId, solutionPath)?.TargetState
                        ?? new PWTargetStateGroup();
            var open = PWTarget.Display(VaPWClangPkg.DbTarget);
            // A null policy means no answer has been recorded for this target. The origin target
            // is described as using the solution's own database whether or not an answer exists.
            var policy = group.DecisionFor(VaPWClangPkg.CurrentTarget);
            bool isOrigin = PWTarget.IsSame(VaPWClangPkg.CurrentTarget, group.OriginTarget);

            string explanation;
            if (policy == null)
            {
                explanation = isOrigin
                    ? "Target: " + shown + " - uses the solution's own database."
                    : "Target: " + shown + " - not decided yet; you will be asked when you switch to it.";
            }
            else switch (policy.Value)
            {
                case PWTargetChangePolicy.SeparateDb:
                    explanation = isOrigin
                        ? "Target: " + shown + " - uses the solution's own database."
                        : "Target: " + shown + " - has its own database.";
                    break;
                case PWTargetChangePolicy.LockCurrent:
                    // The freeze text applies only when the package reports the target as locked;
                    // otherwise the message says changes are applied normally.
                    explanation = VaPWClangPkg.IsTargetLocked
                        ? "Target: " + shown + " - results are frozen as " + open +
                          " left them. Project setting changes are not applied until you switch back to " + open + "."
                        : "Target: " + shown + " - set to freeze, but the open database is this target's, so changes are applied normally.";
                    break;
                case PWTargetChangePolicy.Disable:
                    explanation = "Target: " + shown + " - project-wide inspections are off for this target.";
                    break;
                default:
                    explanation = "Target: " + shown + " - reparses everything when it is selected.";
                    break;
            }

            txtTargetState.Text = explanation;
            // Reset is offered only when an answer is recorded for the current target.
            btnResetTargetChoice.IsEnabled = policy != null;
        }

        private void ClearTargetState()
        {
            if (txtTargetState == null || btnResetTargetChoice == null)
                return;
            // The database location line is hidden along with the target text, since it also
            // depends on a solution.
            txtTargetState.Text = "No solution.";
            btnResetTargetChoice.IsEnabled = false;
            if (txtDbLocation != null)
            {
                txtDbLocation.Inlines.Clear();
                txtDbLocation.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Forgets the answer for the current target so it can be chosen again.
        /// </summary>
        private void BtnResetTargetChoice_Click(object sender, RoutedEventArgs e)
        {
            var shown = PWTarget.Display(VaPWClangPkg.CurrentTarget);
            if (!Confirm("Forget the answer given for build target " + shown + " and choose again now? "
                    + "Other targets keep their answers, and databases already on disk are kept."))
            {
                return;
            }

            VaPWClangPkg.Instance?.ResetCurrentTarget();
            UpdateStatus("Answer for " + shown + " forgotten - choose what it should use.");
        }

        private void RefreshStartupState()
        {
            // mode is null when there is no package instance, or when the package returns no mode;
            // either way the line shows "No solution.".
            PWStartupMode? mode = VaPWClangPkg.Instance?.CurrentSolutionStartupMode();
            bool running = VaPWClangPkg.IsPWServerInitialized;

            string state;
            // The checks run in order: a running server wins over the stored mode, then a disabled
            // build target, then the stored off modes.
            if (mode == null)
                state = "No solution.";
            else if (running)
                state = "Project-wide inspections are on for this solution.";
            else if (VaPWClangPkg.IsCurrentTargetDisabled)
                // On for the solution, but off for the current build target.
                state = "Project-wide inspections are on for this solution, but off for build target "
                        + PWTarget.Display(VaPWClangPkg.CurrentTarget) + ".";
            else if (mode.Value == PWStartupMode.DisabledUseOldCI)
                state = "Project-wide inspections are off for this solution - the old per-file engine is used instead.";
            else if (mode.Value == PWStartupMode.Disabled)
                state = "Project-wide inspections are off for this solution.";
            else
                state = "Project-wide inspections are not running for this solution.";
            txtStartupState.Text = state;

            RefreshDbLocation();
            RefreshFirstScanInfo(running);

            // Each is offered unless the solution is already in that mode and the server is stopped.
            btnDisablePW.IsEnabled = mode != null && (running || mode.Value != PWStartupMode.Disabled);
            // For example, mode Disabled with the server stopped greys out the disable button but
            // still offers the old-engine button; while the server runs, both are offered.
            btnUseOldCI.IsEnabled = mode != null && (running || mode.Value != PWStartupMode.DisabledUseOldCI);

            // Database operations need the running server.
            btnExportDb.IsEnabled = running;
            btnImportDb.IsEnabled = running;
            btnCloneDb.IsEnabled = running;
            btnBackupDb.IsEnabled = running;
            btnResetDb.IsEnabled = running;
        }

        /// <summary>
        /// Shows the size, duration and date of this solution's first scan as the server recorded them.
        /// Asked off-thread - GetStats blocks, and this runs on the Dispatcher.
        /// </summary>
        private void RefreshFirstScanInfo(bool serverRunning)
        {
            // When the server is stopped, the line is hidden without asking.
            if (!serverRunning)
            {
                txtFirstScanInfo.Visibility = Visibility.Collapsed;
                return;
            }

            // Stats are fetched on a pool thread. Any exception leaves stats null, and a null
            // result hides the line.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                IPC.Messages.PWServer.GetStats.ReturnValue stats = null;
                try
                {
                    if (IPC.PWServer_client.IsServerRunning())
                        stats = IPC.PWServer_client.GetStats();
                }
                catch { }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // A count of zero or less is treated as no recorded first scan, so the
                        // line is hidden.
                        if (stats == null || stats.FirstScanItems <= 0)
                        {
                            txtFirstScanInfo.Visibility = Visibility.Collapsed;
                            return;
                        }

                        string when = null;
                        // The timestamp is parsed with RoundtripKind so a UTC or offset marker is
                        // kept, then converted to local time; if parsing fails, the line ends
                        // without a date.
                        if (DateTime.TryParse(stats.FirstScanAt, null, DateTimeStyles.RoundtripKind, out DateTime t))
                            when = t.ToLocalTime().ToString("d MMM yyyy");

                        // Item becomes items for any count other than 1; for example, 2 reads "2
                        // items".
                        txtFirstScanInfo.Text = $"First scan of this solution: {stats.FirstScanItems} " +
                            $"item{(stats.FirstScanItems == 1 ? "" : "s")} in " +
                            PWStatsControl.FormatDuration(stats.FirstScan_ms) +
                            (when == null ? "." : ", on " + when + ".");
                        txtFirstScanInfo.Visibility = Visibility.Visible;
                    }
                    catch (Exception ex)
                    {
                        // Failures here only go to trace output, since this runs in a posted
                        // callback with no caller to report to.
                        System.Diagnostics.Trace.WriteLine("VA: [PWSettings] first-scan info update failed: " + ex.Message);
                    }
                }));
            });
        }

        private void RefreshClangVersion()
        {
            // An empty version string leaves the line as the XAML defines it.
            string version = IPC.SourceManager_client.clangVersion;
            if (string.IsNullOrWhiteSpace(version))
                return;

            // "Clang <x> ..." - show just "clang-tidy <x>".
            string shownVersion = version.StartsWith("Clang ")
                ? version.Substring("Clang ".Length).Split(' ')[0]
                : null;

            // A string without the "Clang " prefix is shown whole. One with the prefix is cut at
            // the first space after it, and if that leaves nothing, the whole string is shown.
            txtClangVersion.Text = "Inspection engine: " + (string.IsNullOrEmpty(shownVersion)
                ? version
                : "clang-tidy " + shownVersion);
            // The full string, for anyone to whom the version matters.
            txtClangVersion.ToolTip = version;
            txtClangVersion.Visibility = Visibility.Visible;
        }

        private void RefreshDbLocation()
        {
            if (txtDbLocation == null)
                return;

            // The line is cleared first so repeated refreshes don't pile up runs.
            txtDbLocation.Inlines.Clear();

            string clientId, solutionPath, dataDir;
            if (!VaPWClangPkg.TryGetPwSolutionIdentity(out clientId, out solutionPath, out dataDir))
            {
                txtDbLocation.Visibility = Visibility.Collapsed;
                return;
            }

            string solutionDir = PWSettingsStore.SolutionDir(dataDir, clientId, solutionPath);
            // The directory of the current build target's database.
            string shownDir = VaPWClangPkg.CurrentTargetDbDir();
            // If either folder can't be resolved, the line is hidden rather than showing half a
            // path.
            if (string.IsNullOrEmpty(solutionDir) || string.IsNullOrEmpty(shownDir))
            {
                txtDbLocation.Visibility = Visibility.Collapsed;
                return;
            }

            txtDbLocation.Visibility = Visibility.Visible;
            // The menu targets the build target's folder until a link click points it somewhere
            // else.
            _dbLinkPath = shownDir;

            // The solution folder as a link, with the full path as its tooltip.
            txtDbLocation.Inlines.Add(new Run("Database: "));
            txtDbLocation.Inlines.Add(PathLink(solutionDir, solutionDir));

            // The build target's folder one level down, when it differs from the solution folder.
            string targetPart = RelativeToSolutionDir(shownDir, solutionDir);
            // targetPart is null when both paths are the same folder, so only one link is shown.
            if (targetPart != null)
            {
                txtDbLocation.Inlines.Add(new Run("  \\  "));
                txtDbLocation.Inlines.Add(PathLink(targetPart, shownDir));
            }
        }

        /// <summary>
        /// The parts of <paramref name="dbDir"/> below the solution folder, for display. Null when the
        /// paths are the same place; the whole path when the database is somewhere else entirely.
        /// </summary>
        private static string RelativeToSolutionDir(string dbDir, string solutionDir)
        {
            // Trailing backslashes are trimmed so a path with and without one compares equal,
            // ignoring case. For example, dbDir C:\D\S\T under C:\D\S gives T, C:\D\S gives null,
            // and C:\X gives C:\X. Adding the separator keeps C:\D\S2 from counting as inside
            // C:\D\S.
            if (string.IsNullOrEmpty(dbDir))
                return null;

            string db = dbDir.TrimEnd('\\');
            string root = solutionDir.TrimEnd('\\');
            if (string.Equals(db, root, StringComparison.OrdinalIgnoreCase))
                return null;
            if (!db.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase))
                return db;
            return db.Substring(root.Length + 1);
        }

        /// <summary>
        /// Each link captures its own full path. Clicking repoints _dbLinkPath and opens the one
        /// shared context menu at the mouse position.
        /// </summary>
        private Hyperlink PathLink(string text, string fullPath)
        {
            var link = new Hyperlink(new Run(text))
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0x4E, 0x9A, 0xF1)),
                ToolTip = fullPath,
            };
            link.Click += (_, __) =>
            {
                // One context menu, repointed and reopened per link at the mouse.
                _dbLinkPath = fullPath;
                if (txtDbLocation?.ContextMenu != null)
                {
                    txtDbLocation.ContextMenu.PlacementTarget = txtDbLocation;
                    txtDbLocation.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                    txtDbLocation.ContextMenu.IsOpen = true;
                }
            };
            return link;
        }

        private void MiCopyDbPath_Click(object sender, RoutedEventArgs e)
        {
            // Without a path there is nothing to copy, so the menu item does nothing.
            if (string.IsNullOrEmpty(_dbLinkPath))
                return;

            try
            {
                // Clipboard access can throw, so a failure is reported on the status bar instead.
                Clipboard.SetText(_dbLinkPath);
                UpdateStatus("Path copied.");
            }
            catch (Exception ex)
            {
                UpdateStatus("Copy failed: " + ex.Message, isError: true);
            }
        }

        private void MiOpenDbPath_Click(object sender, RoutedEventArgs e)
        {
            OpenInExplorer(_dbLinkPath);
        }

        private void OpenInExplorer(string dir)
        {
            try
            {
                // A null dir becomes empty so Path.Combine doesn't throw. If the database file
                // exists, Explorer opens with it selected; otherwise the folder itself opens, or a
                // status error is shown when the folder doesn't exist either.
                string target = Path.Combine(dir ?? string.Empty, IPC.Messages.PWServer.DbFileName);
                if (File.Exists(target))
                    Process.Start("explorer.exe", "/select,\"" + target + "\"");
                else if (Directory.Exists(dir))
                    Process.Start("explorer.exe", "\"" + dir + "\"");
                else
                    UpdateStatus("That folder does not exist yet.", isError: true);
            }
            catch (Exception ex)
            {
                UpdateStatus("Could not open Explorer: " + ex.Message, isError: true);
            }
        }

        private void BtnDisablePW_Click(object sender, RoutedEventArgs e)
        {
            if (!Confirm("Disable project-wide inspections for this solution? The server stops; the database is kept."))
                return;

            // Without a package instance, the confirmed click does nothing.
            if (VaPWClangPkg.Instance != null)
                VaPWClangPkg.Instance.DisablePWForCurrentSolution();
        }

        private void BtnUseOldCI_Click(object sender, RoutedEventArgs e)
        {
            if (!Confirm("Disable project-wide inspections for this solution and use the old per-file engine instead?"))
                return;

            if (VaPWClangPkg.Instance != null)
                VaPWClangPkg.Instance.UseOldCIForCurrentSolution();
        }

        private void SeedControls()
        {
            // The flag is reset in finally, so an exception during seeding can't leave saves
            // blocked.
            _seeding = true;
            try
            {
                SeedControlsCore();
            }
            finally
            {
                _seeding = false;
            }
        }

        private void SeedControlsCore()
        {
            // Include / Exclude Projects
            ovInclude.IsChecked = _solution.Include.Overridden;
            // Each section shows the solution's values when its override is on and the global ones
            // otherwise; combo indexes are the enum values cast to int.
            var includeEffective = _solution.Include.Overridden ? _solution.Include : _global.Include;
            cmbNewProject.SelectedIndex = (int)includeEffective.NewProject;
            cmbExcludedProject.SelectedIndex = (int)includeEffective.ExcludedProject;

            // Switching Build Target
            ovTargetChange.IsChecked = _solution.TargetChange.Overridden;
            cmbTargetChange.SelectedIndex = (int)(_solution.TargetChange.Overridden
                ? _solution.TargetChange.Policy : _global.TargetChange.Policy);
            // The target section is redrawn together with the policy combo.
            RefreshTargetState();

            // Inspect / Checker Selection
            ovCheckers.IsChecked = _solution.Checkers.Overridden;
            var checkersEffective = _solution.Checkers.Overridden ? _solution.Checkers : _global.Checkers;
            SelectCheckerSet(checkersEffective.SetName);
            cmbCheckerChange.SelectedIndex = (int)checkersEffective.ChangePolicy;

            // File Fanout
            ovFanout.IsChecked = _solution.Fanout.Overridden;
            var fanoutEffective = _solution.Fanout.Overridden ? _solution.Fanout : _global.Fanout;
            txtFanoutThreshold.Text = fanoutEffective.Threshold.ToString();
            cmbFanoutPolicy.SelectedIndex = (int)fanoutEffective.Policy;

            // Concurrency Level
            ovConcurrency.IsChecked = _solution.Concurrency.Overridden;
            var coresEffective = _solution.Concurrency.Overridden ? _solution.Concurrency : _global.Concurrency;
            cmbCores.SelectedIndex = (int)coresEffective.CoresMode;
            txtExplicitCores.Text = coresEffective.ExplicitCores.ToString();
            // The low-priority list is rebuilt after the cores mode and explicit count are set,
            // and only then is its selection set from the stored mode; the other order would
            // select against the old list.
            RefreshLowPriItems();
            cmbLowPri.SelectedIndex = PWCoreCombo.IndexOfLowPriMode(coresEffective.LowPriMode);
            txtLowPriCores.Text = coresEffective.LowPriorityCores.ToString();
            RefreshExplicitCoreRows();

            // Apply Results
            ovApply.IsChecked = _solution.Apply.Overridden;
            chkConfirmApplyAll.IsChecked = (_solution.Apply.Overridden ? _solution.Apply : _global.Apply).ConfirmApplyAll;

            // Feed unsaved document buffers to the server while typing
            ovBuffers.IsChecked = _solution.Buffers.Overridden;
            var buffersEffective = _solution.Buffers.Overridden ? _solution.Buffers : _global.Buffers;
            chkSendBuffers.IsChecked = buffersEffective.SendUnsaved;
            txtBufferDebounce.Text = buffersEffective.DebounceMs.ToString();

            // DB Backup and Size Limits
            ovDatabase.IsChecked = _solution.Database.Overridden;
            var dbEffective = _solution.Database.Overridden ? _solution.Database : _global.Database;
            txtMaxBackups.Text = dbEffective.MaxBackups.ToString();
            txtMaxLogSize.Text = dbEffective.MaxLogSizeMB.ToString();
            // The backup info line reads the MaxBackups text set just above.
            RefreshBackupsState();

            // Results Delivery
            ovResults.IsChecked = _solution.Results.Overridden;
            var resultsEffective = _solution.Results.Overridden ? _solution.Results : _global.Results;
            txtMaxResults.Text = resultsEffective.MaxResults.ToString();
            txtLoadMoreCount.Text = resultsEffective.LoadMoreCount.ToString();
        }

        private void SelectCheckerSet(string setName)
        {
            // Lookup is by name. An unknown or empty name falls back to ProjectWide, and if that
            // isn't listed either, to the first item.
            int index = string.IsNullOrEmpty(setName) ? -1 : cmbCheckerSet.Items.IndexOf(setName);
            if (index < 0)
                index = cmbCheckerSet.Items.IndexOf("ProjectWide");
            cmbCheckerSet.SelectedIndex = index >= 0 ? index : 0;
        }

        // ----------------------------------------------------------- projects ---

        private void LoadProjects()
        {
            foreach (var old in _projects)
                old.IncludedChanged -= UpdateProjectsSummary;
            _projects.Clear();

            // GUIDs are compared ignoring case, so stored and reported GUIDs match regardless of
            // letter case.
            var excluded = new HashSet<string>(
                _solution.Projects.ExcludedProjectGuids ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);

            // The project list may not be readable yet - show none rather than fail.
            List<(string guid, string name)> projects;
            try { projects = VaPWClangPkg.GetSolutionProjects(); }
            catch { projects = new List<(string, string)>(); }

            // Rows are sorted by name ignoring case, and a project counts as included unless its
            // GUID is in the excluded set.
            foreach (var (guid, name) in projects.OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase))
            {
                var row = new PWProjectRow { Guid = guid, Name = name, IsIncluded = !excluded.Contains(guid) };
                row.IncludedChanged += UpdateProjectsSummary;
                _projects.Add(row);
            }

            UpdateProjectsSummary();
        }

        /// <summary>
        /// Opens the project picker for the current solution. The chosen exclusions are saved as this
        /// solution's override and broadcast.
        /// </summary>
        private void BtnEditProjects_Click(object sender, RoutedEventArgs e)
        {
            string clientId, solutionPath, dataDir;
            if (!VaPWClangPkg.TryGetPwSolutionIdentity(out clientId, out solutionPath, out dataDir))
            {
                UpdateStatus("No solution - project selection unavailable.", isError: true);
                return;
            }

            // Read the store directly - the page may not have loaded this solution yet.
            var settings = PWSettingsStore.LoadSolution(dataDir, clientId, solutionPath) ?? new PWSettings();
            // The picker receives the GUIDs of the projects that aren't currently excluded.
            var current = new HashSet<string>(settings.Projects.ExcludedProjectGuids
                    ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            // Saying the list is unavailable is more honest than presenting an apparently empty solution.
            List<(string guid, string name)> all;
            try
            {
                all = VaPWClangPkg.GetSolutionProjects();
            }
            catch (Exception ex)
            {
                UpdateStatus("Project list unavailable: " + ex.Message, isError: true);
                return;
            }

            // A cancelled dialog, or one closed without applyAll, changes nothing.
            if (!PWProjectPickerDialog.ShowModal(all.Select(p => p.guid).Where(g => !current.Contains(g)),
                    out bool applyAll, out List<string> newExcluded, false) || !applyAll)
                return;

            // Projects are per solution: the choice has to leave an override here, or neither the
            // next SeedControls nor the next broadcast can see it.
            settings.Projects.Overridden = true;
            // A null result from the picker is stored as an empty list, meaning every project is
            // included.
            settings.Projects.ExcludedProjectGuids = newExcluded ?? new List<string>();
            PWSettingsStore.SaveSolution(settings, dataDir, clientId, solutionPath);
            // Only the Projects part of _solution is replaced; edits elsewhere on the page that
            // haven't been saved yet are left as they are.
            _solution.Projects = settings.Projects;

            LoadProjects();
            // The broadcast is flagged as this page's own, so the change handler doesn't reload
            // the page it just updated.
            _applying = true;
            try { VaPWClangPkg.OnPWOverridesChanged(); }
            finally { _applying = false; }
            UpdateStatus(VaPWClangPkg.IsPWServerInitialized
                ? "Projects updated - resync: " + VaPWClangPkg.LastSolutionSendResult
                : "Projects updated - PW server not running, nothing sent.");
        }

        private void UpdateProjectsSummary()
        {
            // For example, 5 projects with 2 included lists those 2 as "Only: ..."; with 4
            // included it lists the one left out as "All except: ..."; a tie lists the included
            // ones.
            int total = _projects.Count;
            int included = _projects.Count(p => p.IsIncluded);
            string summary;
            if (total == 0)
                summary = "No projects";
            else if (included == total)
                summary = "All projects";
            else if (included == 0)
                summary = "None";
            else
            {
                // The phrasing follows whichever list is shorter.
                bool listIncluded = included <= total - included;
                var names = _projects.Where(p => p.IsIncluded == listIncluded)
                                     .Select(p => p.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase);
                summary = (listIncluded ? "Only: " : "All except: ") + string.Join(", ", names);
            }

            // The summary control can be null before the XAML is built.
            if (txtProjectsSummary != null)
                txtProjectsSummary.Text = summary;
        }

        // ------------------------------------------------------------- save ---

        private void Save()
        {
            // This gate is what makes seeding and the unloaded state silent for every caller of
            // Save.
            if (_seeding || !_loaded)
                return;

            // _solution is updated in place, so the before-values must be captured first; they
            // read the same object that is about to change.
            var settings = _solution ?? new PWSettings();
            string resyncKeyBefore = ProjectsResyncKey();
            string checkerSetBefore = EffectiveCheckerSetName();

            settings.Include.Overridden = ovInclude.IsChecked == true;
            // Combo indexes are clamped to each enum's range, so -1 (no selection) stores the
            // first value and any higher index stores the last.
            settings.Include.NewProject = (PWNewProjectPolicy)Clamp(cmbNewProject.SelectedIndex, 0, 2);
            settings.Include.ExcludedProject = (PWExcludedProjectPolicy)Clamp(cmbExcludedProject.SelectedIndex, 0, 1);

            // Project exclusions are always marked as overridden, because they are per solution;
            // the list comes from the rows' check boxes.
            settings.Projects.Overridden = true;
            settings.Projects.ExcludedProjectGuids = _projects.Where(p => !p.IsIncluded).Select(p => p.Guid).ToList();

            settings.TargetChange.Overridden = ovTargetChange.IsChecked == true;
            settings.TargetChange.Policy = (PWTargetChangePolicy)Clamp(cmbTargetChange.SelectedIndex, 0, 4);

            settings.Checkers.Overridden = ovCheckers.IsChecked == true;
            settings.Checkers.SetName = cmbCheckerSet.SelectedItem as string ?? "ProjectWide";
            settings.Checkers.ChangePolicy = (PWChangePolicy)Clamp(cmbCheckerChange.SelectedIndex, 0, 2);

            settings.Fanout.Overridden = ovFanout.IsChecked == true;
            // Unparsable text falls back to the global value, and the result is then floored or
            // clamped. For example, a threshold of 0 becomes 1, a debounce of 50 becomes 100, and
            // 250 backups become 100.
            settings.Fanout.Threshold = Math.Max(1, ParseInt(txtFanoutThreshold.Text, _global.Fanout.Threshold));
            settings.Fanout.Policy = (PWFanoutPolicy)Clamp(cmbFanoutPolicy.SelectedIndex, 0, 3);

            settings.Concurrency.Overridden = ovConcurrency.IsChecked == true;
            settings.Concurrency.CoresMode = (PWCoresMode)Clamp(cmbCores.SelectedIndex, 0, 7);
            settings.Concurrency.ExplicitCores = Math.Max(0, ParseInt(txtExplicitCores.Text, 0));
            settings.Concurrency.LowPriMode = PWCoreCombo.LowPriModeAt(cmbLowPri.SelectedIndex);
            settings.Concurrency.LowPriorityCores = Math.Max(0, ParseInt(txtLowPriCores.Text, 0));
            // ClampToMachine gets the processor count only after every concurrency field has been
            // set.
            settings.Concurrency.ClampToMachine(Environment.ProcessorCount);

            settings.Apply.Overridden = ovApply.IsChecked == true;
            settings.Apply.ConfirmApplyAll = chkConfirmApplyAll.IsChecked == true;

            settings.Buffers.Overridden = ovBuffers.IsChecked == true;
            settings.Buffers.SendUnsaved = chkSendBuffers.IsChecked == true;
            settings.Buffers.DebounceMs = Math.Max(100, ParseInt(txtBufferDebounce.Text, _global.Buffers.DebounceMs));

            settings.Database.Overridden = ovDatabase.IsChecked == true;
            settings.Database.MaxBackups = Clamp(ParseInt(txtMaxBackups.Text, _global.Database.MaxBackups), 0, 100);
            settings.Database.MaxLogSizeMB = Clamp(ParseInt(txtMaxLogSize.Text, _global.Database.MaxLogSizeMB), 0, 1024);

            settings.Results.Overridden = ovResults.IsChecked == true;
            settings.Results.MaxResults = Math.Max(0, ParseInt(txtMaxResults.Text, _global.Results.MaxResults));
            settings.Results.LoadMoreCount = Math.Max(0, ParseInt(txtLoadMoreCount.Text, _global.Results.LoadMoreCount));

            string clientId, solutionPath, dataDir;
            // The identity is checked after the settings are built; with no solution, nothing is
            // written to the store.
            if (!VaPWClangPkg.TryGetPwSolutionIdentity(out clientId, out solutionPath, out dataDir))
            {
                UpdateStatus("No solution - nothing saved.", isError: true);
                return;
            }

            // _applying covers the store write and every broadcast below, so echoes back into
            // OnOverridesChangedElsewhere are ignored.
            _applying = true;
            try
            {
                PWSettingsStore.SaveSolution(settings, dataDir, clientId, solutionPath);
                // _solution now holds what was stored, so the after-values below are computed from
                // the saved state.
                _solution = settings;

                VaPWClangPkg.OnPWSettingsChanged();

                // Only a change of the scan scope is worth a rebroadcast; everything else just
                // reloads the overrides.
                bool projectsChanged = ProjectsResyncKey() != resyncKeyBefore;
                // A checker set change takes priority over a project change: it reloads the
                // overrides and requests the checker resync, instead of the project broadcast.
                bool checkerSetChanged = EffectiveCheckerSetName() != checkerSetBefore;
                if (checkerSetChanged)
                {
                    // A checker set change needs a resync of its own.
                    VaPWClangPkg.NotifyPWOverridesReloaded();
                    VaPWClangPkg.Instance?.RequestSolutionResyncForCheckersChange();
                }
                else if (projectsChanged)
                    VaPWClangPkg.OnPWOverridesChanged();
                else
                    VaPWClangPkg.NotifyPWOverridesReloaded();

                // The unsaved-buffer settings may have changed too.
                VaPWClangPkg.OnUnsavedBufferSettingsChanged();

                // The status names what was sent. For example, a project change with the server
                // stopped reports that nothing was sent, and with the server running it shows the
                // resync result.
                UpdateStatus(!checkerSetChanged && !projectsChanged ? "Saved."
                    : !VaPWClangPkg.IsPWServerInitialized ? "Saved - PW server not running, nothing sent."
                    : checkerSetChanged ? "Saved - checker set changed."
                    : "Saved - resync: " + VaPWClangPkg.LastSolutionSendResult);
            }
            catch (Exception ex)
            {
                // Failures in the store or in the broadcasts are shown here, and finally still
                // clears _applying.
                UpdateStatus("Save failed: " + ex.Message, isError: true);
            }
            finally
            {
                _applying = false;
            }
        }

        /// <summary>
        /// Everything that changes a solution's scan scope: the excluded projects.
        /// </summary>
        private string ProjectsResyncKey()
        {
            // The effective settings merge global and solution values. GUIDs are sorted ignoring
            // case and joined with ';', so a reordered list alone doesn't count as a change: "b;A"
            // and "A;b" give the same key.
            var effective = PWSettingsStore.Effective(_global, _solution);
            return string.Join(";", (effective.Projects?.ExcludedProjectGuids
                ?? new List<string>()).OrderBy(g => g, StringComparer.OrdinalIgnoreCase));
        }

        private string EffectiveCheckerSetName()
        {
            // An empty string stands in for no set name, so the before/after comparison never
            // meets null.
            return PWSettingsStore.Effective(_global, _solution).Checkers?.SetName ?? string.Empty;
        }

        private static int ParseInt(string s, int fallback)
        {
            int v;
            // For example, "" or "12a" returns the fallback and "-5" returns -5; callers do their
            // own range limits.
            return int.TryParse(s, out v) ? v : fallback;
        }

        private static int Clamp(int v, int lo, int hi)
        {
            // For example, Clamp(9, 0, 7) gives 7 and Clamp(-1, 0, 2) gives 0.
            return v < lo ? lo : (v > hi ? hi : v);
        }

        private void UpdateStatus(string s) { UpdateStatus(s, isError: false); }
        private void UpdateStatus(string s, bool isError)
        {
            // Errors also go to trace output; every message goes to the shared status bar.
            if (isError)
                Trace.WriteLine("VA: PWSettings: " + s);
            PWStatusBar.ShowMessage(s, isError);
        }

        private void ResetStatus()
        {
            // Clear uses this so no status from the previous solution stays on screen.
            PWStatusBar.ClearMessage();
        }
    }
}
