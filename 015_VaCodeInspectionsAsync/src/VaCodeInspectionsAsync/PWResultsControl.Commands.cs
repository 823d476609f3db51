/*
 * Keeps the results list's buttons and the shell's menu commands in step with the selection,
 * builds the results context menu for whatever was right-clicked, and sends suppression add and
 * remove requests to the server. Selection changes go through UpdateCommandStates, which sets the
 * toolbar buttons and mirrors the same flags to the menu command service. Opening a context menu
 * walks up from the clicked element to choose between column-header, group-header and row
 * handling. That handling then shows and labels items and records the file, project, checker and
 * row lists in the _menu* fields, which the later Click handlers read. Suppression changes call
 * the server on a thread-pool thread and post the outcome back to the dispatcher, where a
 * successful change invalidates facets and refetches the results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// Command states, suppressions, the show-suppressed toggle and the results context menu.
    /// </summary>
    internal partial class PWResultsControl
    {
        /// <summary>
        /// True when at least one selected item is a quick-fix view model with CanFix. Items of
        /// other types are dropped by OfType, and an empty selection gives false.
        /// </summary>
        public bool CanApplySelected
        {
            get
            {
                return resultsListView.SelectedItems.OfType<ViewModels.QuickFixViewModel>().Any(v => v.CanFix);
            }
        }

        /// <summary>
        /// Depends only on the cached _viewFixableCount, not on the selection, so it can be true
        /// while nothing is selected.
        /// </summary>
        public bool CanApplyAll
        {
            get
            {
                return _viewFixableCount > 0;
            }
        }

        /// <summary>
        /// Rows with no file path cannot be reparsed, so only a selected row carrying a path makes
        /// this true.
        /// </summary>
        internal bool CanReparseSelected
        {
            get
            {
                return resultsListView.SelectedItems.OfType<ViewModels.QuickFixViewModel>().Any(v => !string.IsNullOrEmpty(v.FullFilename));
            }
        }

        /// <summary>
        /// Recomputes the toolbar buttons and then pushes the same states to the shell, so both
        /// stay consistent after each selection change.
        /// </summary>
        private void UpdateCommandStates()
        {
            // Does nothing until _initialized is set, so events raised during setup leave the
            // buttons and the shell commands untouched.
            if (!_initialized)
            {
                return;
            }

            // Next and previous navigation share one condition: there is at least one visible
            // item.
            btnGotoNext.IsEnabled = btnGotoPrev.IsEnabled = HasVisibleItems;
            btnApplySelected.IsEnabled = CanApplySelected;
            btnApplyAll.IsEnabled = CanApplyAll;
            PushCommandStatesToShell();
        }

        /// <summary>
        /// Pushes Apply Selected / Apply All / the two check-box toggles to the VS command bars.
        /// </summary>
        private void PushCommandStatesToShell()
        {
            // Before the server is initialized, the shell commands keep whatever state they
            // already had.
            if (!VaPWClangPkg.IsPWServerInitialized)
            {
                return;
            }

            try
            {
                // If the package instance is null or the service is not an OleMenuCommandService,
                // mcs ends up null and the push is skipped.
                var mcs = (VaCodeInspectionsPackage.Instance as IServiceProvider)?.GetService(typeof(System.ComponentModel.Design.IMenuCommandService))
                    as Microsoft.VisualStudio.Shell.OleMenuCommandService;

                if (mcs == null)
                {
                    return;
                }

                // The two apply commands get only an enabled state. The two toggle commands are
                // always enabled and carry a checked state mirroring _onlyCurrentFile and
                // _trackFile.
                SetShellCommand(mcs, 519, CanApplySelected);
                SetShellCommand(mcs, 520, CanApplyAll);
                SetShellCommand(mcs, 517, true, _onlyCurrentFile);
                SetShellCommand(mcs, 516, true, _trackFile);
            }
            catch (Exception ex)
            {
                // A failure is only traced. The toolbar buttons already set by UpdateCommandStates
                // stay as they are.
                Trace.TraceWarning("[PWResults] pushing command states failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up the command by id in the package command set and skips it silently if it is not
        /// registered. Enabled and Checked are written only when they differ, and a null
        /// checkedState leaves Checked untouched.
        /// </summary>
        private static void SetShellCommand(Microsoft.VisualStudio.Shell.OleMenuCommandService mcs, int cmdId, bool enabled, bool? checkedState = null)
        {
            var cmd = mcs.FindCommand(new System.ComponentModel.Design.CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, cmdId));
            if (cmd == null)
            {
                return;
            }
            if (cmd.Enabled != enabled)
            {
                cmd.Enabled = enabled;
            }

            if (checkedState.HasValue && cmd.Checked != checkedState.Value)
            {
                cmd.Checked = checkedState.Value;
            }
        }

        private void ResultsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateCommandStates();
        }

        private void ChkEditorLink_Changed(object sender, RoutedEventArgs e)
        {
            if (!_initialized)
            {
                return;
            }

            // Passes the check box's nullable state straight through, so an indeterminate box
            // reaches SetPreferred as null.
            PWEditorLink.SetPreferred(chkEditorLink.IsChecked);
        }

        private void MiSuppressInFile_Click(object sender, RoutedEventArgs e)
        {
            SuppressSelected(ScopeFile);
        }

        private void MiSuppressInProject_Click(object sender, RoutedEventArgs e)
        {
            SuppressSelected(ScopeProject);
        }

        private void MiSuppressInSolution_Click(object sender, RoutedEventArgs e)
        {
            SuppressSelected(ScopeSolution);
        }

        /// <summary>
        /// Builds one suppression rule per distinct scope, target and checker among the selected
        /// rows. The target is the file path for file scope, the project name for project scope,
        /// and null for solution scope.
        /// </summary>
        private void SuppressSelected(string scope)
        {
            if (_shutdown || !_initialized)
            {
                return;
            }

            var rules = new List<IPC.Messages.PWServer.SuppressionDto>();
            // Keys compare case-insensitively, so rows for "A.cpp" and "a.cpp" with the same
            // checker produce a single rule.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in resultsListView.SelectedItems.OfType<ViewModels.QuickFixViewModel>())
            {
                // Rows without a checker name cannot form a rule. For file or project scope, a row
                // without the matching target is skipped too.
                if (string.IsNullOrEmpty(item.CheckName))
                {
                    continue;
                }

                string target = scope == ScopeFile ? item.FullFilename : scope == ScopeProject ? item.PwProjectName : null;
                if (scope != ScopeSolution && string.IsNullOrEmpty(target))
                {
                    continue;
                }

                // Example: three selected rows in one file with the same checker, at file scope,
                // all build the same "scope|path|checker" key, giving one rule. At solution scope
                // the null target concatenates as empty, so every row of a checker collapses into
                // one rule.
                if (seen.Add(scope + "|" + target + "|" + item.CheckName))
                {
                    rules.Add(new IPC.Messages.PWServer.SuppressionDto { Scope = scope, Target = target, Checker = item.CheckName });
                }
            }

            // With nothing to send, there is no server call and no status message.
            if (rules.Count == 0)
            {
                return;
            }

            // The server call runs on a thread-pool thread so the UI is not blocked. The rules
            // list is built beforehand and not touched again on the UI side.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                IPC.Messages.PWServer.AddSuppressions.ReturnValue ret = null;
                try
                {
                    // If the control is shut down or the server is not running, ret stays null and
                    // the status later reports "suppression failed".
                    if (!_shutdown && IPC.PWServer_client.IsServerRunning())
                    {
                        ret = IPC.PWServer_client.AddSuppressions(rules);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("[PWResults] AddSuppressions failed: " + ex.Message);
                }

                // Once shut down, nothing is posted back to the dispatcher.
                if (_shutdown)
                {
                    return;
                }

                // Added is used only when the server reports ok; any other outcome counts as zero
                // added.
                var added = ret != null && ret.ok ? ret.Added : 0;
                // The outcome is applied on the UI thread at background priority, because both
                // branches touch controls and refetch results.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    if (added > 0)
                    {
                        OnSuppressionsChanged("added " + Plural(added, "rule", "rules") + " for this " + scope);
                    }
                    else
                    {
                        // An ok reply with zero added means the rules already existed. A null or
                        // failed reply means the request did not succeed.
                        AppendTransientStatus(ret == null || !ret.ok ? "suppression failed" : "already suppressed");
                    }
                }));
            });
        }

        /// <summary>
        /// Shared by the add and remove paths once the server reports a change. It marks facets
        /// stale, optionally reparses the open buffers, refetches the results, then shows the note.
        /// </summary>
        private void OnSuppressionsChanged(string note)
        {
            if (_shutdown || !_initialized)
            {
                return;
            }

            _facetsLoaded = false;

            // Buffers are reparsed only when the editor link uses this server. A reparse failure
            // is traced and does not stop the refetch.
            if (BufferListener.UsePwForEditorLink)
            {
                try
                {
                    BufferListener.ReparseAll();
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("[PWResults] ReparseAll after a suppression change failed: " + ex.Message);
                }
            }

            ResetAndRefetch();
            AppendTransientStatus(note);
        }

        private void MiHideChecker_Click(object sender, RoutedEventArgs e)
        {
            // Uses the checker recorded when the group menu opened, not the current selection.
            var checker = _menuChecker;
            if (string.IsNullOrEmpty(checker) || _filterCheckers == null)
            {
                return;
            }

            // The status message appears only when HideValue reports that the previous filter
            // selection was replaced.
            if (_filterCheckers.HideValue(checker))
            {
                AppendTransientStatus("Checkers filter: all except '" + checker + "' (previous selection replaced)");
            }
        }

        private void MiRemoveSuppression_Click(object sender, RoutedEventArgs e)
        {
            if (_shutdown || !_initialized)
            {
                return;
            }

            // Removal is keyed by each row's PwSuppressedBy. Rows that are not suppressed have an
            // empty key and are dropped, and duplicates collapse case-insensitively, so several
            // rows hidden by one rule send one key.
            var keys = resultsListView.SelectedItems.OfType<ViewModels.QuickFixViewModel>()
                .Select(v => v.PwSuppressedBy).Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (keys.Count == 0)
            {
                return;
            }

            // Same threading pattern as SuppressSelected: the server call runs on the pool, and
            // the result goes back through the dispatcher unless the control has shut down.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                IPC.Messages.PWServer.RemoveSuppressions.ReturnValue ret = null;
                try
                {
                    if (!_shutdown && IPC.PWServer_client.IsServerRunning())
                    {
                        ret = IPC.PWServer_client.RemoveSuppressions(keys);
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("[PWResults] RemoveSuppressions failed: " + ex.Message);
                }

                if (_shutdown)
                {
                    return;
                }

                // Removed is used only when the reply is ok; otherwise it counts as zero.
                var removed = ret != null && ret.ok ? ret.Removed : 0;
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
                {
                    if (removed > 0)
                    {
                        OnSuppressionsChanged("removed " + Plural(removed, "rule", "rules"));
                    }
                    else
                    {
                        // An ok reply with zero removed means the keys no longer matched any rule.
                        AppendTransientStatus(ret == null || !ret.ok ? "removing the suppression failed" : "nothing to remove");
                    }
                }));
            });
        }

        private void MiManageSuppressions_Click(object sender, RoutedEventArgs e)
        {
            // When Host is null, the click does nothing.
            PWStatusBar.Host?.ShowSuppressionsTab();
        }

        private void ChkShowSuppressed_Changed(object sender, RoutedEventArgs e)
        {
            if (!_initialized || _shutdown)
            {
                return;
            }

            _showSuppressed = chkShowSuppressed.IsChecked;
            // Stored as an int: a checked or indeterminate (null) box stores 1, and only an
            // explicit false stores 0.
            _config.SetInt("ShowSuppressed", _showSuppressed != false ? 1 : 0);

            // Facets are marked stale and the list is refetched, so the toggle takes effect
            // immediately.
            _facetsLoaded = false;
            ResetAndRefetch();
        }

        private void BtnResultsMenu_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's own context menu on a normal click, anchored below the button. A
            // button with no menu does nothing.
            var menu = btnResultsMenu.ContextMenu;
            if (menu == null)
            {
                return;
            }

            menu.PlacementTarget = btnResultsMenu;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void ResultsListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Climbs the visual or logical tree from the element under the pointer until it
            // reaches a column header, a row or a group header. If none is found, element ends up
            // null and the row menu is built with no clicked row.
            DependencyObject element = e.OriginalSource as DependencyObject;
            while (element != null && !(element is GridViewColumnHeader) && !(element is ListViewItem) && !(element is GroupItem))
            {
                element = VisualOrLogicalParent(element);
            }

            // The header menu is handed off entirely, and the early return keeps the row and group
            // items unchanged.
            if (element is GridViewColumnHeader)
            {
                _columns.OnHeaderContextMenuOpening(resultsListView, e);
                return;
            }

            if (element is GroupItem groupItem)
            {
                UpdateGroupMenu(groupItem);
                return;
            }

            var item = element as ListViewItem;
            // A negative CursorLeft means the menu did not open at a mouse position. In that case
            // no column is resolved and the copy items are not narrowed to one column.
            var hit = item != null && e.CursorLeft >= 0;
            UpdateRowMenu(item?.DataContext as ViewModels.QuickFixViewModel, hit ? ColumnAt(item) : null, hit);
        }

        /// <summary>
        /// Maps the pointer's X inside the row presenter to a column by subtracting column widths
        /// in display order; the first column that drives x below zero holds the pointer. Example:
        /// widths 100, 200 and 150 with x = 250 give 150, then -50, so the second column. An x of
        /// exactly 100 also lands in the second column, and an x past the total width returns null.
        /// </summary>
        private GridViewColumn ColumnAt(ListViewItem row)
        {
            var presenter = FindVisualChild<GridViewRowPresenter>(row);
            var columns = (resultsListView.View as GridView)?.Columns;
            if (presenter == null || columns == null)
            {
                return null;
            }

            var x = Mouse.GetPosition(presenter).X;
            foreach (var column in columns)
            {
                x -= column.ActualWidth;
                if (x < 0)
                {
                    return column;
                }
            }
            return null;
        }

        /// <summary>
        /// Toggles the row-only items. The expansion items are always collapsed here, and because
        /// the group path calls this before SetExpansionItems, that later call decides their final
        /// visibility.
        /// </summary>
        private void ShowRowItems(bool show)
        {
            var v = show ? Visibility.Visible : Visibility.Collapsed;
            miApplySelected.Visibility = miApplyAll.Visibility = v;
            miReparseSelected.Visibility = v;
            miSuppressInFile.Visibility = miSuppressInProject.Visibility = miSuppressInSolution.Visibility = v;

            miExpandInScope.Visibility = miExpandAllGroups.Visibility = miCollapseOtherGroups.Visibility
                = sepExpand.Visibility = Visibility.Collapsed;

            sepGoto.Visibility = Visibility.Visible;

            // A group menu also hides Goto, Remove Suppression and the single-row copy items.
            if (!show)
            {
                miGoto.Visibility = miRemoveSuppression.Visibility = Visibility.Collapsed;
                SetSingleRowCopyItems(false, null, false);
            }
        }

        /// <summary>
        /// Clicked is null when the menu opened outside a row. Narrow is true when a column was
        /// hit, which limits the copy items to that column.
        /// </summary>
        private void UpdateRowMenu(ViewModels.QuickFixViewModel clicked, GridViewColumn column, bool narrow)
        {
            ShowRowItems(true);

            miReparseGroupFile.Visibility = miHideProject.Visibility = Visibility.Collapsed;
            sepApply.Visibility = sepReparse.Visibility = Visibility.Visible;
            var selected = SelectedRowsInDisplayOrder();
            // Goto is offered only when exactly one row is selected.
            miGoto.Visibility = Shown(selected.Count == 1);

            miApplySelected.IsEnabled = CanApplySelected;
            miApplyAll.IsEnabled = CanApplyAll;
            miReparseSelected.IsEnabled = CanReparseSelected;
            SetSelectionCountHeaders();
            SetCopyItems(selected, clicked, column, narrow);
            UpdateSuppressMenu();

            var files = resultsListView.SelectedItems.OfType<ViewModels.QuickFixViewModel>()
                .Select(v => v.FullFilename).Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Example: a selection spanning a.cpp and b.cpp has two distinct files, so _menuFile
            // is null. Hide File is then disabled, and the file-scope apply item gets an empty
            // list.
            _menuFile = files.Count == 1 ? files[0] : null;
            _menuProject = null;
            SetHideFileItem();
            // Support-dump items are hidden on row menus; only file or project group menus show
            // them.
            SetSupportDumpItem(forFile: false, forProject: false);

            // Takes every row in the current view for that file that ApplyAllCanTake accepts, not
            // just the selected ones, so the scope item covers the whole file as shown.
            var fileRows = string.IsNullOrEmpty(_menuFile)
                ? new List<ViewModels.QuickFixViewModel>()
                : _view.Cast<ViewModels.QuickFixViewModel>().Where(v => ApplyAllCanTake(v) && string.Equals(v.FullFilename, _menuFile, StringComparison.OrdinalIgnoreCase)).ToList();
            SetApplyInScopeItem(fileRows, string.IsNullOrEmpty(_menuFile) ? "" : System.IO.Path.GetFileName(_menuFile), "Apply All Quick Fixes in this file");
        }

        /// <summary>
        /// The group's depth is the number of GroupItem ancestors, and it indexes the view's group
        /// descriptions. Example: grouped by project, then file, a file group has one GroupItem
        /// ancestor, so depth 1 selects the second description. Depths past the end, or
        /// non-property descriptions, give null.
        /// </summary>
        private string GroupLevelProperty(GroupItem item)
        {
            var depth = 0;
            for (var parent = VisualOrLogicalParent(item); parent != null; parent = VisualOrLogicalParent(parent))
            {
                if (parent is GroupItem)
                {
                    depth++;
                }
            }

            return depth < _view.GroupDescriptions.Count ? (_view.GroupDescriptions[depth] as PropertyGroupDescription)?.PropertyName : null;
        }

        private void UpdateGroupMenu(GroupItem item)
        {
            ShowRowItems(false);

            var group = item.DataContext as CollectionViewGroup;
            var level = GroupLevelProperty(item);
            // The grouping property decides which file, project or checker items apply. Groups at
            // any other level get none of them.
            var isFile = level == nameof(ViewModels.QuickFixViewModel.FullFilename);
            var isProject = level == nameof(ViewModels.QuickFixViewModel.PwProjectName);
            var isChecker = level == nameof(ViewModels.QuickFixViewModel.CheckName);
            // A group name that is not a string becomes "", so the headers fall back to their
            // generic text.
            var name = group?.Name as string ?? "";
            // GroupRows flattens nested subgroups, so a project group includes the rows of its
            // file subgroups.
            var groupRows = group == null ? new List<ViewModels.QuickFixViewModel>() : GroupRows(group).ToList();
            var display = isFile ? System.IO.Path.GetFileName(name) : name;

            SetApplyInScopeItem(groupRows.Where(ApplyAllCanTake).ToList(), display, "Apply All Quick Fixes in this group");
            SetCopyItemForGroup(groupRows, display, isProject);
            SetExpansionItems(item, group, display, isProject);

            _menuFile = isFile ? name : null;
            _menuProject = null;
            if (isProject)
            {
                _menuProject = name;
            }
            else if (isFile)
            {
                // A file group's project is inferred only when all its rows name the same project.
                // A header file shared by two projects gives null, and the hide-project item stays
                // collapsed.
                var projects = groupRows.Select(r => r.PwProjectName).Where(p => !string.IsNullOrEmpty(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                _menuProject = projects.Count == 1 ? projects[0] : null;
            }

            if (isFile)
            {
                SetHideFileItem();
            }
            else
            {
                miHideFile.Visibility = Visibility.Collapsed;
            }

            SetHideProjectItem();
            // Recorded for MiHideChecker_Click, which reads it later.
            _menuChecker = isChecker ? name : null;
            SetHideCheckerItem(isChecker);
            miReparseGroupFile.Visibility = isFile ? Visibility.Visible : Visibility.Collapsed;
            // The header is set even when the item is hidden; for an empty name, GetFileName
            // returns "".
            miReparseGroupFile.Header = "Reparse File '" + System.IO.Path.GetFileName(name) + "'";
            sepApply.Visibility = Visibility.Visible;
            sepReparse.Visibility = isFile ? Visibility.Visible : Visibility.Collapsed;
            SetSupportDumpItem(isFile, isProject);
        }

        private void SetSupportDumpItem(bool forFile, bool forProject)
        {
            // Each support item needs both its flag and a recorded name. The separator shows if
            // either item is visible.
            var hasFile = forFile && !string.IsNullOrEmpty(_menuFile);
            var hasProject = forProject && !string.IsNullOrEmpty(_menuProject);
            miSupportDump.Visibility = hasFile ? Visibility.Visible : Visibility.Collapsed;
            miSupportDumpProject.Visibility = hasProject ? Visibility.Visible : Visibility.Collapsed;
            sepSupport.Visibility = hasFile || hasProject ? Visibility.Visible : Visibility.Collapsed;

            if (hasFile)
            {
                miSupportDump.Header = "Collect Support Information for '" + System.IO.Path.GetFileName(_menuFile) + "'…";
            }

            if (hasProject)
            {
                miSupportDumpProject.Header = "Collect Support Information for '" + _menuProject + "' project…";
            }
        }

        private void SetCopyItems(List<ViewModels.QuickFixViewModel> selected, ViewModels.QuickFixViewModel clicked, GridViewColumn column, bool narrow)
        {
            // The selection is stored for the copy handler, and the header is pluralized from the
            // count.
            _menuCopyRows = selected;
            miCopyRows.IsEnabled = selected.Count > 0;
            miCopyRows.Header = selected.Count == 1
                ? "Copy Selected Row"
                : selected.Count > 1
                    ? string.Format("Copy {0} Selected Rows", selected.Count)
                    : "Copy Selected Rows";

            // Single-row copy items appear only when exactly one row is selected and the clicked
            // row, if any, is that row.
            SetSingleRowCopyItems(selected.Count == 1 && (clicked == null || Equals(clicked, selected[0])), column, narrow);
            SetAiItems(selected.Count);
        }

        private void SetSingleRowCopyItems(bool one, GridViewColumn column, bool narrow)
        {
            // When narrow, each item shows only if the hit column is its own column; otherwise all
            // of them show. Filename and path share colResFile.
            miCopyMessage.Visibility = Shown(one && (!narrow || column == colResMessage));
            miCopyFilename.Visibility = miCopyFilePath.Visibility = Shown(one && (!narrow || column == colResFile));
            miCopyChecker.Visibility = Shown(one && (!narrow || column == colResChecker));
        }

        private static Visibility Shown(bool show)
        {
            return show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetCopyItemForGroup(List<ViewModels.QuickFixViewModel> rows, string display, bool isProject)
        {
            _menuCopyRows = rows;
            // A null row list counts as zero, which disables the copy item.
            var count = rows?.Count ?? 0;
            miCopyRows.IsEnabled = count > 0;
            var counted = count == 1 ? "Copy Row" : count > 1 ? string.Format("Copy {0} Rows", count) : "Copy Rows";
            // Example: a project group "Core" with 3 rows gets "Copy 3 Rows in 'Core' project".
            miCopyRows.Header = string.IsNullOrEmpty(display) ? counted + " in This Group" : counted + " in '" + display + "'" + (isProject ? " project" : "");
            SetAiItems(count);
        }

        private void SetAiItems(int rowCount)
        {
            // The assistant items need at least one row and the VaIntelligenceEnabled setting.
            miExplainWithAi.Visibility = sepAi.Visibility = miFixWithAi.Visibility = Shown(rowCount > 0 && Settings.VaIntelligenceEnabled);
        }

        private void SetHideFileItem()
        {
            // Always visible on row menus and file group menus. It is disabled when there is no
            // single file or the files filter is missing or disabled.
            miHideFile.Visibility = Visibility.Visible;
            miHideFile.IsEnabled = !string.IsNullOrEmpty(_menuFile) && _filterFiles != null && _filterFiles.IsEnabled;
            miHideFile.Header = string.IsNullOrEmpty(_menuFile)
                ? "Hide in the Files Filter"
                : "Hide '" + System.IO.Path.GetFileName(_menuFile) + "' in the Files Filter";
        }

        private void SetHideCheckerItem(bool show)
        {
            miHideChecker.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            miHideChecker.IsEnabled = !string.IsNullOrEmpty(_menuChecker);
            miHideChecker.Header = string.IsNullOrEmpty(_menuChecker)
                ? "Hide in the Checkers Filter"
                : "Hide '" + _menuChecker + "' in the Checkers Filter";
        }

        private void SetHideProjectItem()
        {
            // Without a recorded project, the item is collapsed rather than disabled.
            if (string.IsNullOrEmpty(_menuProject))
            {
                miHideProject.Visibility = Visibility.Collapsed;
                return;
            }

            miHideProject.Visibility = Visibility.Visible;
            miHideProject.IsEnabled = _filterProjects != null && _filterProjects.IsEnabled;
            miHideProject.Header = "Hide '" + _menuProject + "' in the Projects Filter";
        }

        /// <summary>
        /// Yields rows depth-first in group order, recursing into subgroups of any depth.
        /// </summary>
        private static IEnumerable<ViewModels.QuickFixViewModel> GroupRows(CollectionViewGroup group)
        {
            foreach (var item in group.Items)
            {
                if (item is ViewModels.QuickFixViewModel row)
                {
                    yield return row;
                }
                else if (item is CollectionViewGroup sub)
                {
                    foreach (var nested in GroupRows(sub))
                    {
                        yield return nested;
                    }
                }
            }
        }

        private void SetApplyInScopeItem(List<ViewModels.QuickFixViewModel> rows, string display, string unnamedHeader)
        {
            // Stores the rows and display name for the click handler. An empty or null list
            // disables the item.
            _menuScopeRows = rows;
            _menuScopeDisplay = display;
            miApplyAllInScope.IsEnabled = rows != null && rows.Count > 0;
            miApplyAllInScope.Header = string.IsNullOrEmpty(display) ? unnamedHeader : "Apply All Quick Fixes in '" + display + "'";
        }

        private void MiApplyAllInScope_Click(object sender, RoutedEventArgs e)
        {
            // Uses the snapshot taken when the menu opened, so rows added to the view afterwards
            // are not included.
            var rows = _menuScopeRows;
            if (rows == null || rows.Count == 0)
            {
                return;
            }

            // The confirmation text names the scope when a display name exists; otherwise it
            // refers to what the list currently shows.
            if (!ConfirmApplyAll(rows, string.IsNullOrEmpty(_menuScopeDisplay) ? "Only the results the list is currently showing here are changed." : "Only the results shown for '" + _menuScopeDisplay + "' are changed."))
            {
                return;
            }

            ApplyRows(rows);
        }

        private void MiReparseGroupFile_Click(object sender, RoutedEventArgs e)
        {
            // _menuFile comes from the last menu opening, and this item is visible only on file
            // group menus.
            ReparseFiles(new[] { _menuFile });
        }

        private void MiHideFile_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_menuFile) || _filterFiles == null)
            {
                return;
            }

            var file = System.IO.Path.GetFileName(_menuFile);
            // The filter receives the full path, while the status shows only the file name.
            if (_filterFiles.HideValue(_menuFile))
            {
                AppendTransientStatus("Files filter: all except '" + file + "' (previous selection replaced)");
            }

            // Warns when the hidden file is the active document and the include-current-file
            // option keeps it visible anyway.
            if (_filterFiles.IncludeCurrentFile && string.Equals(_menuFile, ActiveDocPath(), StringComparison.OrdinalIgnoreCase))
            {
                AppendTransientStatus("'" + file + "' is still shown by 'Include current file'");
            }
        }

        private void MiHideProject_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_menuProject) || _filterProjects == null)
            {
                return;
            }

            // The status appears only when the filter reports that its previous selection was
            // replaced.
            if (_filterProjects.HideValue(_menuProject))
            {
                AppendTransientStatus("Projects filter: all except '" + _menuProject + "' (previous selection replaced)");
            }
        }

        /// <summary>
        /// Count headers for the Apply Selected and Reparse Selected menu items.
        /// </summary>
        private void SetSelectionCountHeaders()
        {
            var selected = resultsListView.SelectedItems.OfType<ViewModels.QuickFixViewModel>().ToList();

            // Only rows with CanFix count toward the Apply Selected header.
            var quickFixes = selected.Count(v => v.CanFix);
            miApplySelected.Header = quickFixes == 1 ? "Apply Selected Quick Fix" : quickFixes > 1 ? string.Format("Apply {0} Selected Quick Fixes", quickFixes) : "Apply Selected Quick Fixes";

            // Example: selected rows in a.cpp, A.CPP and b.cpp give 2 distinct files, so the
            // header reads "Reparse 2 Selected Files".
            var files = selected.Select(v => v.FullFilename).Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            miReparseSelected.Header = files == 1 ? "Reparse Selected File" : files > 1 ? string.Format("Reparse {0} Selected Files", files) : "Reparse Selected Files";
        }
    }
}
