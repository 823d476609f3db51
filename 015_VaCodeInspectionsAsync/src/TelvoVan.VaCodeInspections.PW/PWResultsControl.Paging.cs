using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.ViewModels;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;
using IPCReparse = TelvoVan.VaCodeInspections.IPC.Messages.PWServer.GetResults.ReparseDto;
using IPCProjectRename = TelvoVan.VaCodeInspections.IPC.Messages.PWServer.GetResults.ProjectRenameDto;
using IPCFacetChecker = TelvoVan.VaCodeInspections.IPC.Messages.PWServer.GetResultFacets.CheckerDto;
using IPCFacetProject = TelvoVan.VaCodeInspections.IPC.Messages.PWServer.GetResultFacets.ProjectDto;

namespace TelvoVan.VaCodeInspections.PW
{
    // The Project-Wide Results list engine: pages finding rows from the server using this pane's
    // filter sets (checkers, projects, files).
    internal partial class PWResultsControl : UserControl, IPWStatusBarContent, IPWResultsCommands
    {
        // ---------------------------------------------------------------- settings

        private void OnGlobalSettingsChanged(object sender, EventArgs e)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (_shutdown) return;
                ApplyToolbarButtonStyle();
                if (!LoadResultsCapSettings()) return;
                UpdateLoadMoreLabel();
                RefreshStatus();
                FetchNextPage();
            }));
        }

        // Keeps the Load more button's label and tooltip in step with the configured page step.
        private void UpdateLoadMoreLabel()
        {
            if (_loadMoreCount <= 0) return;
            btnLoadMore.Content = string.Format("Load {0:N0} more", _loadMoreCount);
            btnLoadMore.ToolTip = string.Format("Fetch the next {0:N0} results. The limit and this step are on the ", _loadMoreCount) +
                "Project-Wide options page, and can be overridden per solution on the Settings tab. Rows " +
                "arrive in the order the server found them, not by severity.";
        }

        // ---------------------------------------------------------------- status bar + commands

        /// <summary>
        /// Detaches the status bar content from this control's status bar host.
        /// </summary>
        public FrameworkElement DetachStatusBarContent() => PWStatusBar.DetachContent(statusBarHost, statusBarContent);

        private void ResetAndRefetch()
        {
            // The pending result report belongs to the fetch being discarded.
            CancelPendingReport();
            _fetchEpoch++;       // a fetch already in flight becomes stale
            _items.Clear();
            _rowsById.Clear();
            _reinsertAnchors.Clear();
            _cursor = 0;
            _sinceGeneration = 0;
            _serverHasMore = false;
            _loadCeiling = _maxResults;      // back to "one page" until the user clicks Load more
            RefreshStatus();
            FetchNextPage();
        }

        // ---------------------------------------------------------------- timers / polling

        private void OnPollTimerTick(object sender, EventArgs e)
        {
            if (_shutdown || !_initialized) return;
            ApplyDefaultGrouping();
            if (!_alwaysPoll && !IsVisible) return;

            // Renames that arrived before this solution's settings store was readable are applied now.
            DrainRenamesAwaitingStore();

            if (!_facetsLoaded) LoadFacets(); else RestoreFacetState();
            RestoreCollapsedState();
            RestoreFilterSets();
            EnsureResultsCapSettings();
            ReportIfPending();
            FetchNextPage();
        }

        // ---------------------------------------------------------------- server fetch

        // True when this dimension's list is not "show all" and nothing in it is checked: "select none" =
        // show none.
        private static bool SelectsNothing(PWFacetFilter f) => f != null && !f.IsShowAll && f.CheckedCount == 0;

        // Builds the filter block from the filter sets: one include list per dimension. It returns
        // FALSE (with MatchesNothing set) when the selection can match no rows.
        private bool ComposeFilters(out ServerFilters filters)
        {
            filters = new ServerFilters();
            if (SelectsNothing(_filterCheckers))
            {
                filters.MatchesNothing = true;
                return false;
            }
            filters.IncChk = _filterCheckers?.GetInclude();
            if (_onlyCurrentFile) return true;
            if (SelectsNothing(_filterProjects))
            {
                filters.MatchesNothing = true;
                return false;
            }
            filters.IncPrj = _filterProjects?.GetInclude();

            filters.IncFile = _filterFiles?.GetInclude();

            // "Current file" plus a file list: the current file is folded INTO the asked list.
            string cur = (_filterFiles?.IncludeCurrentFile == true) ? _currentFile : "";
            if (string.IsNullOrEmpty(cur))
            {
                // Without a path to fold in, an empty file list means "nothing", not "no filter".
                filters.MatchesNothing = SelectsNothing(_filterFiles);
                return !filters.MatchesNothing;
            }

            if (SelectsNothing(_filterFiles))
                filters.IncFile = new List<string> { cur };
            else if (filters.IncFile != null && filters.IncFile.Count > 0
                     && !filters.IncFile.Any(p => string.Equals(p, cur, StringComparison.OrdinalIgnoreCase)))
                filters.IncFile.Add(cur);
            return true;
        }

        // True when a dimension's `after` list is a subset of `before`. Null is "no filter".
        private static bool DimensionNarrowed(List<string> before, List<string> after)
        {
            if (after == null) return before == null;
            if (before == null) return true;
            var old = new HashSet<string>(before, StringComparer.OrdinalIgnoreCase);
            return after.All(old.Contains);
        }

        // A filter block only narrows the applied one when every dimension's new list is a subset
        // of its old list, or the new block selects nothing.
        private static bool FilterNarrowed(ServerFilters before, ServerFilters after)
        {
            if (before == null || after == null) return false;
            if (after.MatchesNothing) return true;           // selecting nothing displays nothing
            if (before.MatchesNothing) return false;         // was nothing: everything new is here
            return DimensionNarrowed(before.IncChk, after.IncChk)
                && DimensionNarrowed(before.IncPrj, after.IncPrj)
                && DimensionNarrowed(before.IncFile, after.IncFile);
        }

        private static bool MatchesServerFilter(ServerFilters f, string checkName, string projectName, string filePath)
            => f == null || f.Admits(checkName, projectName, filePath);

        // Removes rows that the applied filter block now excludes, without refetching.
        private void PruneToAppliedFilter()
        {
            bool Doomed(QuickFixViewModel vm)
                => vm.Fix is PWFixRow p
                   && !MatchesServerFilter(_appliedFilters, p.CheckName, vm.PwProjectName, p.Filename);

            List<QuickFixViewModel> doomed = new List<QuickFixViewModel>();
            foreach (QuickFixViewModel vm in _items)
                if (Doomed(vm)) doomed.Add(vm);
            if (doomed.Count == 0) return;

            // Stored anchors name positions in the list being thinned.
            _reinsertAnchors.Clear();

            // A few removals thin the live list in place; many removals rebuild it.
            if (doomed.Count <= PruneRebuildThreshold)
            {
                foreach (QuickFixViewModel vm in doomed)
                {
                    _items.Remove(vm);
                    if (vm.Fix is PWFixRow p) _rowsById.Remove(p.Id);
                }
                return;
            }

            List<QuickFixViewModel> kept = new List<QuickFixViewModel>(_items.Count - doomed.Count);
            foreach (QuickFixViewModel vm in _items)
                if (!Doomed(vm)) kept.Add(vm);
            _items.Clear();
            _rowsById.Clear();
            foreach (QuickFixViewModel vm in kept)
            {
                _items.Add(vm);
                if (vm.Fix is PWFixRow p) _rowsById[p.Id] = vm;
            }
        }

        private void FetchNextPage()
        {
            if (_shutdown || !_initialized || _pollInProgress) return;

            if (LoadPaused) { RefreshStatus(); return; }

            ServerFilters filters;
            bool nothingSelected = !ComposeFilters(out filters);
            _appliedFilters = filters;

            // The selection matches nothing: rows, facet counts and the cursor all hold.
            if (nothingSelected)
            {
                RefreshStatus();
                return;
            }

            _pollInProgress = true;
            int epoch = _fetchEpoch;
            int afterId = _cursor;
            long sinceGen = _sinceGeneration;
            List<string> incChk = filters.IncChk, incPrj = filters.IncPrj, incFile = filters.IncFile;
            bool showSuppressed = _showSuppressed;

            // Window-level cap: never request past it. Load more raises _loadCeiling a page at a time.
            int want = _loadCeiling > 0
                ? Math.Max(1, Math.Min(PageSize, _loadCeiling - _items.Count))
                : PageSize;

            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                GetResults.ReturnValue result = null;
                try
                {
                    if (!_shutdown && PWServer_client.IsServerRunning())
                        result = PWServer_client.GetResults(afterId, want, incChk, null, incPrj, null, null, null, incFile, null, sinceGen, showSuppressed);
                }
                catch (Exception ex) { Trace.TraceWarning("[PWResults] GetResults failed: " + ex.Message); }
                finally { _pollInProgress = false; }

                if (_shutdown) return;
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    try
                    {
                    if (_shutdown || !_initialized || result == null || !result.ok || result.Rows == null) return;

                    // The window was refetched while this call was in flight: its page is stale.
                    if (epoch != _fetchEpoch) return;

                    ApplyProjectRenames(result.ProjectRenames);

                    if (result.RequiresFullRefetch)
                    {
                        _facetsLoaded = false;        // file list / counts may be stale too
                        ResetAndRefetch();
                        return;
                    }

                    RemoveStaleRows(result.Reparses);

                    // Edited files can change the file list and the per-checker counts.
                    if (result.Reparses != null && result.Reparses.Count > 0)
                        _facetsLoaded = false;

                    // Skip rows already shown and rows outside the applied filter.
                    if (result.Rows.Count > 0)
                    {
                        foreach (var dto in result.Rows)
                        {
                            if (_rowsById.ContainsKey(dto.Id)) continue;
                            PWFixRow fi = new PWFixRow(dto);
                            if (!MatchesServerFilter(_appliedFilters, fi.CheckName, fi.ProjectName, fi.Filename)) continue;
                            QuickFixViewModel vm = new QuickFixViewModel(fi)
                            {
                                PwProjectName = fi.ProjectName,
                                IsCurrentFile = _trackFile && IsCurrent(fi.Filename),
                                PwSuppressedBy = dto.SuppressedBy,
                            };
                            // Rows of a file that was reparsed land where that file's rows were
                            // (see _reinsertAnchors), not at the end.
                            if (_reinsertAnchors.TryGetValue(dto.ProjectItemId, out var at))
                            {
                                at = Math.Min(at, _items.Count);
                                _items.Insert(at, vm);
                                _reinsertAnchors[dto.ProjectItemId] = at + 1;
                            }
                            else
                            {
                                _items.Add(vm);
                            }
                            _rowsById[dto.Id] = vm;
                        }
                    }

                    if (result.LastId > _cursor) _cursor = result.LastId;
                    _sinceGeneration = result.Generation;
                    _serverHasMore = result.HasMore;

                    UpdateFileStates(result.QueuedItemIds, result.ProcessingItemIds, result.FailedItemIds);
                    RefreshStatus();

                    // Keep catching up while rows arrive; when caught up the poll timer drives.
                    if (result.HasMore && !LoadPaused)
                        this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => FetchNextPage()));
                    else
                        ReportIfPending();
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("VA: [PWResults] UI update failed: " + ex.Message);
                    }
                }));
            });
        }

        // Existing display rows, the project filter and the stored settings follow a renamed project.
        private void ApplyProjectRenames(List<IPCProjectRename> renames)
        {
            if (renames == null || renames.Count == 0) return;
            bool touched = false;
            foreach (var r in renames)
            {
                if (string.IsNullOrEmpty(r.OldName) || string.IsNullOrEmpty(r.NewName)) continue;
                foreach (QuickFixViewModel vm in _items)
                {
                    if (string.Equals(vm.PwProjectName, r.OldName, StringComparison.OrdinalIgnoreCase))
                    {
                        vm.PwProjectName = r.NewName;
                        touched = true;
                    }
                }
                _filterProjects.RenameValue(r.OldName, r.NewName);

                // The applied server filter block holds literal project names in IncPrj.
                RenameInFilter(_appliedFilters?.IncPrj, r.OldName, r.NewName);

                ApplyRenameToStores(r.OldName, r.NewName);
            }
            _facetsLoaded = false;   // the facet's project counts still carry the old names
            if (touched) _view.Refresh();
        }

        private static void RenameInFilter(List<string> names, string oldName, string newName)
        {
            if (names == null) return;
            for (int i = 0; i < names.Count; i++)
                if (string.Equals(names[i], oldName, StringComparison.OrdinalIgnoreCase)) names[i] = newName;
        }

        // Persisted state that names the project: the stored project selections and the collapsed
        // group names. With the store not readable yet, the rename is remembered and applied by
        // DrainRenamesAwaitingStore.
        private void ApplyRenameToStores(string oldName, string newName)
        {
            if (!_solutionConfig.IsAvailable) { _renamesAwaitingStore.Add((oldName, newName)); return; }
            RenameInStoredProjectSelections(oldName, newName);
            RenameInCollapsedGroups(oldName, newName);
        }

        private void DrainRenamesAwaitingStore()
        {
            if (_renamesAwaitingStore.Count == 0 || !_solutionConfig.IsAvailable) return;
            var pending = _renamesAwaitingStore.ToList();
            _renamesAwaitingStore.Clear();
            foreach (var r in pending) ApplyRenameToStores(r.Item1, r.Item2);
        }

        // Rewrites project names inside every stored project checked list: the active one and the
        // one each configured filter set carries. A line is either the plain name or "guid<US>Name";
        // comparing the name suffix catches both shapes.
        private void RenameInStoredProjectSelections(string oldName, string newName)
        {
            void PatchStored(string key)
            {
                string stored = _solutionConfig.GetString(key, "");
                if (string.IsNullOrEmpty(stored)) return;
                string[] lines = stored.Split('\n');
                bool changed = false;
                for (int i = 0; i < lines.Length; i++)
                {
                    int split = lines[i].IndexOf("\u001F", StringComparison.Ordinal);
                    string refPrefix = split < 0 ? "" : lines[i].Substring(0, split + "\u001F".Length);
                    if (string.Equals(lines[i].Substring(refPrefix.Length), oldName, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = refPrefix + newName;
                        changed = true;
                    }
                }
                if (changed) _solutionConfig.SetString(key, string.Join("\n", lines.Distinct(StringComparer.OrdinalIgnoreCase)));
            }

            PatchStored("Facet.Projects.Checked");
            for (int i = 1; i <= PWFilterSetPicker.SetCount; i++)
                if (_solutionConfig.GetInt(FilterSetKey(i, "Configured"), 0) != 0)
                    PatchStored(FilterSetKey(i, "Facet.Projects.Checked"));
        }

        private void RenameInCollapsedGroups(string oldName, string newName)
        {
            var names = (_solutionConfig.GetString("CollapsedGroups", "") ?? "")
                .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            bool changed = false;
            for (int i = 0; i < names.Count; i++)
            {
                var renamed = GroupFacetRenamed(names[i], oldName, newName);
                if (renamed == null) continue;
                names[i] = renamed;
                changed = true;
            }
            if (changed) _solutionConfig.SetString("CollapsedGroups",
                string.Join('\n'.ToString(), names.Distinct(StringComparer.OrdinalIgnoreCase)));

            // The live set mirrors the store.
            foreach (var (oldKey, newKey) in _collapsedGroups.Select(p => (p, GroupFacetRenamed(p, oldName, newName))).Where(p => p.Item2 != null).ToList())
            {
                _collapsedGroups.Remove(oldKey);
                _collapsedGroups.Add(newKey);
            }
        }

        private static bool SameLines(string a, string b)
        {
            var x = (a ?? "").Split('\n').Where(s => s.Length > 0).ToList();
            var y = (b ?? "").Split('\n').Where(s => s.Length > 0).ToList();
            return x.Count == y.Count && !x.Except(y, StringComparer.Ordinal).Any();
        }

        // --- Reparse handling -----------------------------------------------------------------
        // A reparse removes its file's old rows (ids below the first new id), moves the file's new
        // rows to where the old ones were, and anchors later rows of that file after them.
        private void RemoveStaleRows(List<IPCReparse> reparses)
        {
            if (reparses == null || reparses.Count == 0) return;
            foreach (var r in reparses)
            {
                // Walk the live set once: collect the file's old rows (removed) and its new tail
                // (pulled out for reinsertion at the file's anchor).
                int firstOldIndex = -1;
                var oldVms = new List<QuickFixViewModel>();
                var newVms = new List<QuickFixViewModel>();
                for (int i = 0; i < _items.Count; i++)
                {
                    if (!(_items[i].Fix is PWFixRow row) || row.ProjectItemId != r.ProjectItemId)
                    {
                        continue;
                    }
                    if (row.Id < r.FirstNewFixId)
                    {
                        if (firstOldIndex < 0) firstOldIndex = i;
                        oldVms.Add(_items[i]);
                    }
                    else newVms.Add(_items[i]);
                }
                if (firstOldIndex < 0) continue;        // file had no old rows displayed; nothing to move
                foreach (var vm in oldVms) { _items.Remove(vm); _rowsById.Remove(((PWFixRow)vm.Fix).Id); }
                int at = Math.Min(firstOldIndex, _items.Count);
                foreach (var vm in newVms) { _items.Remove(vm); at = Math.Min(at, _items.Count); _items.Insert(at++, vm); }
                _reinsertAnchors[r.ProjectItemId] = at;    // later rows of this file land after the new tail
            }
        }

        // --- File state -----------------------------------------------------------------------
        // Drives QuickFixViewModel.PwFileState from the queued / processing / failed project item
        // ids of each GetResults response. Replaced wholesale per poll: a file absent from all three
        // lists reads clean again.
        private void UpdateFileStates(List<int> queuedItemIds, List<int> processingItemIds, List<int> failedItemIds)
        {
            string StateFor(int rank) =>
                rank == 3 ? PwStateProcessing :
                rank == 2 ? PwStateQueued :
                rank == 1 ? PwStateFailed : "";

            var queued = (queuedItemIds?.Count ?? 0) > 0 ? new HashSet<int>(queuedItemIds) : null;
            var processing = (processingItemIds?.Count ?? 0) > 0 ? new HashSet<int>(processingItemIds) : null;
            var failed = (failedItemIds?.Count ?? 0) > 0 ? new HashSet<int>(failedItemIds) : null;
            var byPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (queued != null || processing != null || failed != null)
            {
                foreach (QuickFixViewModel vm in _items)
                {
                    if (!(vm.Fix is PWFixRow row) || string.IsNullOrEmpty(vm.FullFilename)) continue;
                    // Precedence: processing > queued > failed.
                    int rank =
                        processing != null && processing.Contains(row.ProjectItemId) ? 3 :
                        queued != null && queued.Contains(row.ProjectItemId) ? 2 :
                        failed != null && failed.Contains(row.ProjectItemId) ? 1 : 0;
                    if (rank == 0) continue;
                    if (!byPath.TryGetValue(vm.FullFilename, out int best) || rank > best)
                        byPath[vm.FullFilename] = rank;
                }
            }
            foreach (QuickFixViewModel vm in _items)
                vm.PwFileState = byPath.TryGetValue(vm.FullFilename ?? "", out int rank) ? StateFor(rank) : "";
        }

        // ---------------------------------------------------------------- facets

        // Fetches the file / project / checker lists for the filter boxes plus the per-checker counts.
        private void LoadFacets()
        {
            if (_shutdown) return;
            bool showSuppressed = _showSuppressed;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                GetResultFacets.ReturnValue facets = null;
                try
                {
                    if (!_shutdown && PWServer_client.IsServerRunning())
                        facets = PWServer_client.GetResultFacets(showSuppressed);
                }
                catch (Exception ex) { Trace.TraceWarning("[PWResults] GetResultFacets failed: " + ex.Message); }

                if (_shutdown || facets == null || !facets.ok) return;
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    if (_shutdown || !_initialized) return;
                    if ((facets.Checkers?.Count ?? 0) == 0 && (facets.Projects?.Count ?? 0) == 0
                        && (facets.FilePaths?.Count ?? 0) == 0 && facets.SuppressedCount == 0) return;

                    _suppressedCount = facets.SuppressedCount;

                    var checkers = facets.Checkers ?? new List<IPCFacetChecker>();
                    _filterCheckers.SetItems(checkers.Select(c => c.Name).Where(n => n != null));
                    var projects = facets.Projects ?? new List<IPCFacetProject>();
                    RememberProjectGuids(projects);
                    _filterProjects.SetItems(projects.Select(p => p.Name).Where(n => n != null).Distinct());
                    _filterFiles.SetItems(facets.FilePaths ?? new List<string>());
                    _facetsLoaded = true;

                    // Each checker's finding count sets its badge number; the sum is the total.
                    var countByChecker = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var c in checkers) if (c.Name != null) countByChecker[c.Name] = c.Count;
                    _filterCheckers.SetCounts(countByChecker);
                    _totalResults = checkers.Sum(c => c.Count);

                    RefreshStatus();
                    RestoreFacetState();    // after the facet lists are known (value re-match)
                }));
            });
        }

        // ---------------------------------------------------------------- facet persistence

        // Remembers guid<->name pairs from every facet response. A guid seen with two names is
        // ambiguous and never used for encoding or decoding.
        private void RememberProjectGuids(List<IPCFacetProject> projects)
        {
            var candidate = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in projects)
            {
                if (string.IsNullOrEmpty(p.Name) || string.IsNullOrEmpty(p.Guid)) continue;
                _projectGuidByName[p.Name] = p.Guid;
                if (candidate.TryGetValue(p.Guid, out var otherName) && !string.Equals(otherName, p.Name, StringComparison.OrdinalIgnoreCase))
                    _ambiguousProjectGuids.Add(p.Guid);         // one node, two names
                else candidate[p.Guid] = p.Name;
            }
            foreach (var kv in candidate)
                if (!_ambiguousProjectGuids.Contains(kv.Key)) _projectNameByGuid[kv.Key] = kv.Value;
        }

        // Project dimension lines to persist: resolvable guids ride as identity refs, everything else
        // saves as the plain name form.
        private string EncodeCheckedState(string facetKey, string state)
        {
            if (facetKey != ProjectsFacetKey || string.IsNullOrEmpty(state)) return state;
            return string.Join("\n",
                state.Split('\n').Select(name => _projectGuidByName.TryGetValue(name, out string g)
                    && !string.IsNullOrEmpty(g) && !_ambiguousProjectGuids.Contains(g) ? g + "\u001F" + name : name));
        }

        // Inverse: identity refs decode back to the current name for that guid, or to the stored name.
        private string DecodeCheckedState(string facetKey, string state)
        {
            if (facetKey != ProjectsFacetKey || string.IsNullOrEmpty(state)) return state;
            return string.Join("\n",
                state.Split('\n').Select(line =>
                {
                    int split = line.IndexOf("\u001F", StringComparison.Ordinal);
                    if (split < 0) return line;
                    string guid = line.Substring(0, split), name = line.Substring(split + "\u001F".Length);
                    return !_ambiguousProjectGuids.Contains(guid) && _projectNameByGuid.TryGetValue(guid, out string n) && !string.IsNullOrEmpty(n)
                        ? n : name;
                }));
        }

        // Saved lists -> live state.
        private void RestoreFacetState()
        {
            if (_facetStateRestored || _shutdown) return;
            if (!_solutionConfig.IsAvailable) return;   // keep retrying per poll tick
            DrainRenamesAwaitingStore();
            _facetStateRestored = true;
            bool filtered = false;
            foreach (var (key, get) in _facets)
            {
                PWFacetFilter f = get(this);
                f.IsShowAll = _solutionConfig.GetInt($"Facet.{key}.ShowAll", 1) != 0;
                f.IncludeCurrentFile = _solutionConfig.GetInt($"Facet.{key}.CurrentFile", 0) != 0;
                string stored = _solutionConfig.GetString($"Facet.{key}.Checked", "");
                f.SetCheckedState(DecodeCheckedState(key, stored));
                // Upgrade stored project entries to identity refs, writing only when the encoded
                // form actually differs from what is stored.
                if (key == ProjectsFacetKey)
                {
                    string encoded = EncodeCheckedState(key, f.GetCheckedState());
                    if (!SameLines(encoded, stored))
                        _solutionConfig.SetString($"Facet.{key}.Checked", encoded);
                }
                filtered |= (f.GetInclude()?.Count ?? 0) > 0;
            }
            PublishCheckerFilter();
            if (filtered) ResetAndRefetch();      // the server answered the unfiltered opening page
        }

        // Writes all facets' current state.
        private void SaveFacetState()
        {
            foreach (var (key, get) in _facets)
            {
                PWFacetFilter f = get(this);
                _solutionConfig.SetInt($"Facet.{key}.ShowAll", f.IsShowAll ? 1 : 0);
                _solutionConfig.SetInt($"Facet.{key}.CurrentFile", f.IncludeCurrentFile ? 1 : 0);
                _solutionConfig.SetString($"Facet.{key}.Checked", EncodeCheckedState(key, f.GetCheckedState()));
            }
        }

    }
}
