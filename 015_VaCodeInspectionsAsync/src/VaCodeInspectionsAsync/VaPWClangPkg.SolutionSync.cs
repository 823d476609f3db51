/*
 * Keeps the project-wide inspection server in step with the open Visual Studio solution. The
 * solution events reset per-solution flags when a solution opens, start the server on the first
 * background-load completion, and resync the solution on later completions. A full send pushes the
 * checker config and settings, opens a solution update, walks the projects through SendProject and
 * closes the update with timing and walker counters; the incremental path does the same for a
 * filtered list of changed projects. Include and exclude choices are saved as solution overrides
 * through PWSettingsStore, and each write is followed by RefreshEffectiveSettings so the shared
 * _effective snapshot matches. New projects are routed by the new-project policy, sometimes
 * through a prompt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using TelvoVan.VaCodeInspections.IPC;
using TelvoVan.VaCodeInspections.PW;

namespace TelvoVan.VaCodeInspections
{
    internal partial class VaPWClangPkg : IVsSolutionEvents3, IVsSolutionEvents2, IVsSolutionEvents, IVsSolutionEvents4, IVsSolutionLoadEvents, IVsUpdateSolutionEvents3, IVsTrackProjectDocumentsEvents2, IVsRunningDocTableEvents, IVsRunningDocTableEvents4
    {
        // Triggered when a project has finished opening
        public int OnAfterAsynchOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            // fAdded is nonzero when the project was added to a solution that was already open,
            // rather than loaded as part of opening it. Only that case goes to
            // HandleNewProjectAdded.
            Trace.WriteLine($"VA: OnAfterAsynchOpenProject fAdded={fAdded}");
            // Instance may be null, for example while the package is not initialized, so the call
            // is skipped rather than failing the event.
            if (fAdded != 0)
                Instance?.HandleNewProjectAdded(pHierarchy);

            return VSConstants.S_OK;
        }

        public int OnBeforeOpenSolution(string pszSolutionFilename)
        {
            // All three per-solution flags are reset before any load event of the new solution
            // runs, so state left over from the previous solution cannot suppress the server start
            // or a resync.
            _backgroundLoadBegan = false;             // safety reset; covers anomalous prior runs
            _pwStartTriggeredForSolution = false;     // force OnAfterBackgroundSolutionLoadComplete to fire Start on this next opening, even for empty solutions
            _lastFullSendProjectCount = -1;           // no full send for the new solution yet
            return VSConstants.E_NOTIMPL;
        }

        public int OnBeforeBackgroundSolutionLoadBegins()
        {
            // Records that projects are arriving through background load, so the completion
            // handler knows a resync may be needed.
            _backgroundLoadBegan = true;
            return VSConstants.E_NOTIMPL;
        }

        public int OnQueryBackgroundLoadProjectBatch(out bool pfShouldDelayLoadToNextIdle)
        {
            // Setting false asks Visual Studio not to postpone the next project batch to idle
            // time.
            pfShouldDelayLoadToNextIdle = false;
            return VSConstants.E_NOTIMPL;
        }

        public int OnBeforeLoadProjectBatch(bool fIsBackgroundIdleBatch)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int OnAfterLoadProjectBatch(bool fIsBackgroundIdleBatch)
        {
            return VSConstants.E_NOTIMPL;
        }

        // Called after the background solution has loaded (regardless if it was cancelled or if it completed).
        public int OnAfterBackgroundSolutionLoadComplete()
        {
            // This handler can run more than once for one solution. The first run after
            // OnBeforeOpenSolution starts the server; later runs only resync or notify.
            Trace.WriteLine($"VA: OnAfterBackgroundSolutionLoadComplete backgroundLoad={_backgroundLoadBegan} pwStarted={_pwStartTriggeredForSolution}");

            // Start PW once per solution opening; the guard prevents repeated triggers if load completes repeatedly.
            if (!_pwStartTriggeredForSolution && !IsInOpenFolderMode)
            {
                // The flag is set before the asynchronous start is queued. A second completion
                // that arrives while the start is still running therefore takes the resync path
                // instead of starting the server again.
                _pwStartTriggeredForSolution = true;
                // The server start covers the projects loaded so far, so the background-load
                // marker is cleared here. The early return also skips the resync and the no-C++
                // notification on this first pass.
                _backgroundLoadBegan = false;
                ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                    await Instance?.InitializePWServerAsync(false));

                return VSConstants.S_OK;
            }

            // Projects loaded in the background are picked up by resyncing the solution.
            if (_backgroundLoadBegan)
            {
                _backgroundLoadBegan = false;
                // A later background load after the server started adds projects the server has
                // not seen, so the solution is resynced instead of started.
                Instance?.ResyncSolutionAfterBackgroundLoad();
            }

            if (_noCppProjects)
            {
                // Listeners are told about the server state even though nothing started, for
                // solutions flagged as having no C++ projects.
                PWServerStateChanged?.Invoke(null, EventArgs.Empty);
            }

            return VSConstants.S_OK;
        }

        // Send every project in the open solution, followed by the solution, to the server (subprocess mode).
        internal void SendSolutionToPWServer(bool suppressReparse = false)
        {
            // Everything below touches DTE and the walk dialog, which require the UI thread.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SendSolutionToPWServer));

            // Results are frozen at a target; see PWTarget.
            if (IsTargetLocked)
            {
                // When results are locked to a target, a send would replace them. The method stops
                // here and only records why, without contacting the server.
                LastSolutionSendResult = $"not sent - results frozen at target '{PWTarget.Display(DbTarget)}'";
                return;
            }

            if (!CanSendToPWServer)
            {
                LastSolutionSendResult = "not sent - server not running";
                return;
            }

            int sent = 0;
            bool walkStarted = false;
            try
            {
                // The inspector is loaded before any message reaches the server. If it is missing,
                // no InitiateSolutionUpdate is sent, so the server is never left with an update
                // that has no end.
                IProjectItemInspector solutionWalkerInspector = GetOrLoadSolutionWalkerInspector(DTE);
                if (solutionWalkerInspector == null)
                {
                    LastSolutionSendResult = "solution walker unavailable - nothing sent";
                    Trace.WriteLine("VA: SendSolutionToPWServer - inspector null");
                    return;
                }

                // suppressReparse is passed by reference and can be changed here before
                // InitiateSolutionUpdate uses it. When the call returns false, the current checker
                // config is sent explicitly.
                if (!ResolveStoredCheckersConfigOnOpen(ref suppressReparse))
                {
                    SendCheckersConfigToPWServer();
                }
                SendPWSettingsToPWServer();

                // The server may have gone away while the settings were being sent.
                if (!CanSendToPWServer)
                {
                    LastSolutionSendResult = "not sent - server not running";
                    return;
                }

                // InitiateSolutionUpdate and UpdateSolutionEnd bracket the project sends.
                // walkStarted is set only after the dialog opens, so the finally block closes a
                // dialog only if one was opened.
                PWServer_client.InitiateSolutionUpdate(suppressReparse);
                BeginWalkDialog();
                walkStarted = true;

                // Times the whole walk. Include bytes and include build time are added up across
                // projects through the ref parameters of SendProject.
                var solutionStopwatch = System.Diagnostics.Stopwatch.StartNew();
                long totalIncludeBytes = 0L;
                long totalIncludeBuildMs = 0L;

                // Buffered output is flushed before the walk begins.
                FlushBuffersNow();

                // Reset the walker counters so UpdateSolutionEnd reports totals for this solution only.
                TakeInspectorConfigCounters();
                TakeWalkItemCounters();
                ClearInspectorConfigCache();

                // The project list is materialized first so the dialog can show progress as
                // "processed of total", for example 3 of 12.
                var projectsToWalk = EnumerateProjects(DTE).ToList();
                int processed = 0;

                foreach (Project project in projectsToWalk)
                {
                    // Cancellation is checked before each project, so a project that is already
                    // being sent always finishes.
                    if (WalkCancelRequested())
                    {
                        break;
                    }

                    // processed counts every project that was attempted, including ones that
                    // failed. sent counts only projects for which SendProject returned true.
                    processed++;
                    try
                    {
                        SetWalkDialogProject(project.Name, processed, projectsToWalk.Count);
                        if (SendProject(DTE, project, solutionWalkerInspector, ref totalIncludeBytes, ref totalIncludeBuildMs))
                        {
                            sent++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one project is logged and the walk moves on to the next
                        // project; it does not abort the solution send.
                        Trace.WriteLine("VA: SendSolutionToPWServer - error sending project '" + project.Name + "': " + ex.Message);
                    }
                }

                // A cancelled walk returns before UpdateSolutionEnd, so the server gets no end
                // message for this update. The finally block still runs.
                if (WalkCancelRequested())
                {
                    // Skip UpdateSolutionEnd after a cancelled walk.
                    return;
                }

                var end_config = TakeInspectorConfigCounters();
                var end_walk = TakeWalkItemCounters();
                // The first argument false marks a full solution update; the incremental path
                // passes true. totalIncludeBuildMs is converted with TicksToMs, so it holds ticks
                // despite its name.
                PWServer_client.UpdateSolutionEnd(false,
                    solutionStopwatch.ElapsedMilliseconds, totalIncludeBytes, TicksToMs(totalIncludeBuildMs),
                    end_config, end_walk.Visited, end_walk.Collected, end_walk.Enum_ms, end_walk.Probe_ms);
                LastSolutionSendResult = string.Format("{0} project(s) sent", sent);
                // Recorded only after a completed send. A cancelled or failed walk leaves the -1
                // set by OnBeforeOpenSolution, or the count from the last completed send.
                _lastFullSendProjectCount = GetSolutionProjects().Count;
            }
            catch (Exception ex)
            {
                // Any exception outside the per-project catch ends the walk and its message
                // becomes the visible send result.
                LastSolutionSendResult = "failed: " + ex.Message;
                Trace.WriteLine("VA: SendSolutionToPWServer - unexpected error: " + ex.Message);
            }
            finally
            {
                // The sanitize cache is cleared on every exit path: success, cancel, early return
                // or exception.
                ClearInspectorSanitizeCache();
                // When EndWalkDialog returns true, DisableAfterCancelledWalk runs. This check is
                // skipped if the dialog was never opened.
                if (walkStarted && EndWalkDialog())
                {
                    DisableAfterCancelledWalk();
                }
            }
        }


        // Send only the projects that just changed (a project was added/renamed), then end the update.
        // Unlike SendSolutionToPWServer this relies on the previously-sent state, so it never resets the solution.
        internal void SendIncrementalProjectUpdate(IEnumerable<Project> changedProjects)
        {
            // Same UI-thread rule as the full send, since DTE projects and the dialog are used.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SendIncrementalProjectUpdate));

            // changedProjects is a snapshot taken at enqueue time; the queue can be processed later, after the user
            // has excluded/deleted projects, so filter with the shared inspectability rule again before sending.
            if (changedProjects == null || _awaitingInitialIncludeAnswer)
            {
                return;
            }

            // Locked results are left untouched. Unlike the full send, no result text is recorded
            // here.
            if (IsTargetLocked)
            {
                return;
            }

            // Null entries and projects that fail IsInspectableProject are dropped. If nothing
            // remains, the method returns before any server traffic or dialog.
            var projectsToSend = changedProjects
                .Where(p => p != null && IsInspectableProject(p, ProjectKindAsString(p)))
                .ToList();
            if (projectsToSend.Count == 0)
            {
                return;
            }

            bool walkStarted = false;
            try
            {
                IProjectItemInspector solutionWalkerInspector = GetOrLoadSolutionWalkerInspector(DTE);
                if (solutionWalkerInspector == null)
                {
                    return;
                }

                // The checker config is pushed again once the open-time checker decision has been
                // resolved. Before that, the config is left as the open-time resolution set it.
                if (_checkersOnOpenResolved)
                {
                    SendCheckersConfigToPWServer();
                }
                // Only the in-memory settings are refreshed here. Unlike the full send, settings
                // are not pushed to the server on this path.
                RefreshEffectiveSettings();
                if (!CanSendToPWServer)
                {
                    return;
                }

                // false is passed for suppressReparse, so this update never asks the server to
                // skip reparsing.
                PWServer_client.InitiateSolutionUpdate(false);
                BeginWalkDialog();
                walkStarted = true;

                var updateStopwatch = System.Diagnostics.Stopwatch.StartNew();
                long totalIncludeBytes = 0L;
                long totalIncludeBuildMs = 0L;

                FlushBuffersNow();

                // Same per-solution counter windows as SendSolutionToPWServer, scoped to these projects.
                TakeInspectorConfigCounters();
                TakeWalkItemCounters();
                ClearInspectorConfigCache();

                int processed = 0;
                foreach (Project project in projectsToSend)
                {
                    if (WalkCancelRequested())
                    {
                        break;
                    }

                    processed++;
                    try
                    {
                        SetWalkDialogProject(project.Name, processed, projectsToSend.Count);
                        // isIncrementalUpdate tells SendProject it is part of a partial update.
                        // Its return value is not counted on this path.
                        SendProject(DTE, project, solutionWalkerInspector, ref totalIncludeBytes, ref totalIncludeBuildMs, isIncrementalUpdate: true);
                    }
                    catch (Exception ex)
                    {
                        // project?.Name guards the log line, although nulls were already filtered
                        // out of the list.
                        Trace.WriteLine("VA: SendIncrementalProjectUpdate - error sending project '" + project?.Name + "': " + ex.Message);
                    }
                }

                if (WalkCancelRequested())
                {
                    return;
                }

                var update_config = TakeInspectorConfigCounters();
                var update_walk = TakeWalkItemCounters();
                // true marks an incremental end. The server keeps earlier project state and only
                // the walked projects are replaced.
                PWServer_client.UpdateSolutionEnd(true,
                    updateStopwatch.ElapsedMilliseconds, totalIncludeBytes, TicksToMs(totalIncludeBuildMs),
                    update_config, update_walk.Visited, update_walk.Collected, update_walk.Enum_ms, update_walk.Probe_ms);
            }
            catch (Exception ex)
            {
                // Failures are only traced; the incremental path sets no LastSolutionSendResult.
                Trace.WriteLine("VA: SendIncrementalProjectUpdate - unexpected error: " + ex.Message);
            }
            finally
            {
                ClearInspectorSanitizeCache();
                if (walkStarted && EndWalkDialog())
                {
                    DisableAfterCancelledWalk();
                }
            }
        }

        // Build the solution Checks/Warnings filter and checker options and send them to the server.
        internal void SendCheckersConfigToPWServer()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SendCheckersConfigToPWServer));
            // Without a running server the method returns before withdrawing the pending prompt,
            // so that prompt remains.
            if (!CanSendToPWServer)
            {
                return;
            }

            // An explicit send supersedes a pending open-time checkers prompt.
            if (_checkersOnOpenAsk != null)
            {
                // The open-time checkers prompt is withdrawn before sending, so answering it later
                // cannot override this config.
                PWAsk.Withdraw(_checkersOnOpenAsk);
                _checkersOnOpenAsk = null;
            }

            BuildPWCheckersConfig(out string checkFilter, out string warningFilter, out Dictionary<string, string> options,
                out string setName);

            PWServer_client.SetCheckersConfig(checkFilter, warningFilter, options);

            // The sent signature and its hash are kept so a later comparison can tell whether the
            // checker config has changed, and under which set name it was sent.
            _lastSentCheckersSignature = CheckersSignature(checkFilter, warningFilter, options);
            RememberParsedCheckers(setName, CheckersSignatureHash(_lastSentCheckersSignature));
        }

        // Resolve the solution Checks/Warnings filter + options from the effective settings. A named set supplies
        // its own filter; otherwise the live inspector filter is used, rebuilt once if it is not loaded yet.
        private void BuildPWCheckersConfig(out string checkFilter, out string warningFilter,
            out Dictionary<string, string> options, out string setName)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(BuildPWCheckersConfig));
            // Settings are reloaded first so that a change to the active set name takes effect.
            RefreshEffectiveSettings();
            string active = EffectiveSettings.Checkers?.SetName;
            // A named set is used only if the catalog can build it. If BuildCheckerFilterForSet
            // fails, the code falls back to the live filter with an empty set name.
            if (!string.IsNullOrEmpty(active) &&
                QuickFixCatalog.BuildCheckerFilterForSet(active, out checkFilter, out warningFilter, out options))
            {
                setName = active;
                return;
            }

            setName = "";
            // The rebuild is tried at most once per flag lifetime. If it throws or still leaves
            // checkFilter2 null, null filters are passed on to the caller.
            if (SourceManager_client.checkFilter2 == null && !_checkerConfigRebuildAttempted)
            {
                _checkerConfigRebuildAttempted = true;
                try { QuickFixCatalog.RebuildCheckerFilter(); }
                catch (Exception ex) { Trace.WriteLine("VA: BuildPWCheckersConfig - RebuildCheckerFilter failed: " + ex.Message); }
            }
            checkFilter = SourceManager_client.checkFilter2;
            warningFilter = SourceManager_client.warningFilter2;
            // A copy of the options is returned, so the caller and the signature work on a
            // dictionary that later changes to the live options cannot alter.
            options = SourceManager_client.GetCheckerOptionsCopy2();
        }

        // Deterministic content signature of a checker config (filters + options sorted by key).
        private static string CheckersSignature(string checkFilter, string warningFilter, IReadOnlyDictionary<string, string> options)
        {
            // Options are sorted by ordinal key so that the same content always gives the same
            // text, whatever the dictionary order.
            IEnumerable<string> optionPairs = options == null
                ? Enumerable.Empty<string>()
                : options.OrderBy(o => o.Key, StringComparer.Ordinal).Select(o => o.Key + "=" + o.Value);
            // Example: checkFilter "a", warningFilter null and options {b=2, a=1} give "a", "",
            // "a=1", "b=2" joined with newlines, that is "a\n\na=1\nb=2".
            return string.Join("\n", new[] { checkFilter ?? "", warningFilter ?? "" }.Concat(optionPairs));
        }

        private static string CheckersSignatureHash(string signature)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(signature ?? ""));
                var sb = new StringBuilder(32);
                // Only the first 16 of the 32 SHA-256 bytes are used, giving a 32-character
                // lowercase hex string, which matches the builder capacity.
                for (int i = 0; i < 16; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        // Push the effective PW settings to the server.
        internal void SendPWSettingsToPWServer()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SendPWSettingsToPWServer));
            if (!CanSendToPWServer)
            {
                return;
            }

            try
            {
                // Settings are reloaded before each push so the server gets the current global and
                // solution layers.
                RefreshEffectiveSettings();
                PWServer_client.SetPWSettings(_effective);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("VA: SendPWSettingsToPWServer failed: " + ex.Message);
            }
        }

        // Refresh the in-memory effective PW settings snapshot (global + solution layers).
        // Persisted storage is never changed; server push is a separate call.
        private static void RefreshEffectiveSettings()
        {
            try
            {
                // The solution layer is looked up by the static data directory, solution name and
                // path. Effective merges it over the global layer.
                var global = PWSettingsStore.LoadGlobal();
                var solution = PWSettingsStore.LoadSolution(_pwDataDir, _pwSolutionName, _pwSolutionPath);
                _effective = PWSettingsStore.Effective(global, solution);
            }
            catch
            {
                // On any load failure the previous snapshot is kept, or a default PWSettings is
                // created if none exists. _effective is therefore not null after this method.
                _effective = _effective ?? new PWSettings();
            }
        }

        // The effective settings snapshot; a default instance is created on first access if none was loaded.
        internal static PWSettings EffectiveSettings => _effective ?? (_effective = new PWSettings());

        private static bool IsProjectExcluded(string guid)
        {
            // The check reads the cached snapshot and does not reload it. Callers must refresh
            // after changing storage, which every writer in this file does.
            var excluded = _effective?.Projects?.ExcludedProjectGuids;
            if (string.IsNullOrEmpty(guid) || excluded == null)
            {
                return false;
            }
            foreach (var g in excluded)
            {
                // GUIDs are compared without regard to case, so "{ABC...}" and "{abc...}" count as
                // the same project.
                if (string.Equals(g, guid, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // Add one project to this solution's exclusion list and persist it as a solution override.
        private void ExcludeProjectGuid(string guid)
        {
            // An empty GUID or a solution without a resolvable identity is ignored, so callers can
            // pass the result of GetProjectGuid without checking it.
            if (string.IsNullOrEmpty(guid) || !TryGetPwSolutionIdentity(out string slnName, out string slnPath, out string dataDir))
            {
                return;
            }

            var data = PWSettingsStore.LoadSolution(dataDir, slnName, slnPath) ?? new PWSettings();
            // Overridden is set so the stored list wins over the global project settings, and so
            // ApplyInitialIncludePolicy leaves this solution alone on later opens.
            data.Projects.Overridden = true;
            if (data.Projects.ExcludedProjectGuids == null)
            {
                data.Projects.ExcludedProjectGuids = new List<string>();
            }
            // The GUID is added only if it is not already in the list, ignoring case, so repeated
            // excludes do not create duplicates.
            if (!data.Projects.ExcludedProjectGuids.Any(
                    g => string.Equals(g, guid, StringComparison.OrdinalIgnoreCase)))
            {
                data.Projects.ExcludedProjectGuids.Add(guid);
            }
            PWSettingsStore.SaveSolution(data, dataDir, slnName, slnPath);
            RefreshEffectiveSettings();
        }

        // The startup choice's "No" branch: exclude every loaded project and persist the solution override,
        // so a later reopen cannot silently revert the user's deliberate decision.
        private void ExcludeAllProjects()
        {
            if (!TryGetPwSolutionIdentity(out string slnName, out string slnPath, out string dataDir))
            {
                return;
            }
            var data = PWSettingsStore.LoadSolution(dataDir, slnName, slnPath) ?? new PWSettings();
            // The exclusion list is replaced, not added to. Projects excluded earlier but no
            // longer in the solution are dropped.
            data.Projects.Overridden = true;
            // Non-empty guids only.
            data.Projects.ExcludedProjectGuids = GetSolutionProjects()
                .Select(p => p.Item1)
                .Where(g => !string.IsNullOrEmpty(g))
                .ToList();
            PWSettingsStore.SaveSolution(data, dataDir, slnName, slnPath);
            RefreshEffectiveSettings();
        }

        // The startup choice's "Everything" branch records an explicit empty override instead of deleting the
        // solution settings.
        private void IncludeAllProjects()
        {
            if (!TryGetPwSolutionIdentity(out string slnName, out string slnPath, out string dataDir))
            {
                return;
            }
            var data = PWSettingsStore.LoadSolution(dataDir, slnName, slnPath) ?? new PWSettings();
            // An empty list with Overridden true means "everything included, chosen explicitly".
            // That differs from a solution with no stored override, which the initial policy would
            // still handle.
            data.Projects.Overridden = true;
            data.Projects.ExcludedProjectGuids = new List<string>();
            PWSettingsStore.SaveSolution(data, dataDir, slnName, slnPath);
            RefreshEffectiveSettings();
        }

        // Include every project except the given ones, stored as an explicit solution override.
        private void IncludeAllProjectsExcept(List<string> excludedGuids)
        {
            if (!TryGetPwSolutionIdentity(out string slnName, out string slnPath, out string dataDir))
            {
                return;
            }
            var data = PWSettingsStore.LoadSolution(dataDir, slnName, slnPath) ?? new PWSettings();
            data.Projects.Overridden = true;
            // A null list is stored as empty, which is the same as including everything.
            data.Projects.ExcludedProjectGuids = excludedGuids ?? new List<string>();
            PWSettingsStore.SaveSolution(data, dataDir, slnName, slnPath);
            RefreshEffectiveSettings();
        }

        // While the startup answer is still pending, revert the stored override if it still matches the
        // "everything excluded" baseline written before asking.
        private void ClearInitialIncludeBaseline()
        {
            // Reads and clears the pending-answer flag, so it must run on the same thread as the
            // prompt callbacks.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ClearInitialIncludeBaseline));
            if (!_awaitingInitialIncludeAnswer)
            {
                return;
            }
            // The flag is cleared before the identity and storage checks, so even an early return
            // ends the pending state.
            _awaitingInitialIncludeAnswer = false;

            if (!TryGetPwSolutionIdentity(out string slnName, out string slnPath, out string dataDir))
            {
                return;
            }

            var data = PWSettingsStore.LoadSolution(dataDir, slnName, slnPath);
            if (data == null || !data.Projects.Overridden)
            {
                return;
            }

            // The baseline is rebuilt from the current project GUIDs, ignoring empty ones and
            // case, the same way ExcludeAllProjects wrote it.
            var initial = new HashSet<string>(
                GetSolutionProjects()
                    .Select(p => p.Item1)
                    .Where(g => !string.IsNullOrEmpty(g)),
                StringComparer.OrdinalIgnoreCase);
            var stored = new HashSet<string>(
                data.Projects.ExcludedProjectGuids ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            // The override is reverted only if it still equals that baseline. For example, stored
            // {A,B} with projects {A,B} is reverted, but stored {A} after the user included B is
            // kept.
            if (!stored.SetEquals(initial))
            {
                return;
            }

            // The saved data goes back to "no override". _effective is not refreshed here.
            data.Projects.Overridden = false;
            data.Projects.ExcludedProjectGuids = new List<string>();
            PWSettingsStore.SaveSolution(data, dataDir, slnName, slnPath);
        }

        private bool OpenProjectPickerForInitialChoice()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenProjectPickerForInitialChoice));
            if (!TryGetPwSolutionIdentity(out string slnName, out string slnPath, out string dataDir))
            {
                // Returns true when no solution identity is available. The only false result comes
                // from the picker being dismissed.
                return true;
            }

            var data = PWSettingsStore.LoadSolution(dataDir, slnName, slnPath) ?? new PWSettings();
            var excluded = new HashSet<string>(
                data.Projects.ExcludedProjectGuids ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            // Only GUIDs not already in the stored exclusion list are passed to the picker. The
            // set ignores case, matching the other GUID comparisons.
            var repliable = GetSolutionProjects().Select(p => p.Item1).Where(g => !excluded.Contains(g));
            if (!PWProjectPickerDialog.ShowModal(repliable, out bool enabled, out List<string> excludedChoices, true))
            {
                return false;
            }

            // Once the picker returns a result, the startup question counts as answered, even if
            // the user then disables processing.
            _awaitingInitialIncludeAnswer = false;
            if (!enabled)
            {
                // With processing disabled nothing is saved, so the all-excluded baseline written
                // before the prompt stays in storage.
                return true;
            }

            data.Projects.Overridden = true;
            data.Projects.ExcludedProjectGuids = excludedChoices ?? new List<string>();
            PWSettingsStore.SaveSolution(data, dataDir, slnName, slnPath);
            RefreshEffectiveSettings();
            // Storage is written and the settings are refreshed before listeners are told the
            // overrides changed, so they see the new list.
            OnPWOverridesChanged();
            PWStatusBar.ShowMessage($"Projects updated - {data.Projects.ExcludedProjectGuids.Count} excluded.");
            return true;
        }

        // Apply the global initial-include policy to a solution that has no explicit project override yet.
        private void ApplyInitialIncludePolicy()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ApplyInitialIncludePolicy));
            // Both prompt flags are cleared at the start, so every early return leaves no question
            // pending.
            _pendingInitialIncludeAsk = false;
            _awaitingInitialIncludeAnswer = false;

            if (!TryGetPwSolutionIdentity(out string slnName, out string slnPath, out string dataDir))
            {
                return;
            }

            // A solution that already carries an explicit override is never auto-filtered or asked.
            var existing = PWSettingsStore.LoadSolution(dataDir, slnName, slnPath);
            if (existing?.Projects.Overridden == true)
            {
                return;
            }

            var settings = PWSettingsStore.LoadGlobal();
            // The global settings are loaded directly, not from _effective, because the solution
            // has no override yet and only the global layer applies.
            PWInitialInclude mode = settings.Include.InitialInclude;
            // With mode All and no Unreal Engine projects to skip, nothing is written and the
            // solution keeps having no override.
            if (mode == PWInitialInclude.All)
            {
                // Exclude Unreal Engine projects automatically, but only when such projects actually exist.
                var ueProjects = settings.SkipUnrealEngineProject ? GetUnrealEngineProjects() : null;
                if (ueProjects != null && ueProjects.Count > 0)
                {
                    IncludeAllProjectsExcept(ueProjects.Select(p => p.Item1).ToList());
                }
                return;
            }
            if (mode == PWInitialInclude.None)
            {
                // Mode None writes an explicit all-excluded override, so the next open skips this
                // policy because Overridden is true.
                ExcludeAllProjects();
                return;
            }

            // Ask: the prompt is shown later.
            _pendingInitialIncludeAsk = true;
        }

        internal void ShowInitialIncludeAsk()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowInitialIncludeAsk));
            if (!TryGetPwSolutionIdentity(out string slnName, out string slnPath, out string dataDir))
            {
                return;
            }

            MoveOriginToCurrentTarget();

            // One project means exactly two possible results; never show an effectively binary prompt.
            if (GetSolutionProjects().Count <= 1)
            {
                _awaitingInitialIncludeAnswer = false;
                IncludeAllProjects();
                OnPWOverridesChanged();
                return;
            }

            var ueProjects = GetUnrealEngineProjects();
            // All projects are excluded before the prompt is shown. This is the baseline that "No
            // projects" leaves in place and that ClearInitialIncludeBaseline compares against.
            ExcludeAllProjects();

            // Each option callback clears _awaitingInitialIncludeAnswer itself, since the prompt
            // is answered after this method has returned.
            var allProjectsOption = new PWAskOption("All projects",
                () =>
                {
                    _awaitingInitialIncludeAnswer = false;
                    IncludeAllProjects();
                    OnPWOverridesChanged();
                });
            var options = new List<PWAskOption>();
            if (ueProjects.Count > 0)
            {
                // With one engine project its display name from Item2 is shown; with more than one
                // a general label is used.
                string engineChoiceLabel = ueProjects.Count == 1
                    ? "All projects except " + ueProjects[0].Item2
                    : "All projects except the Unreal Engine sources";
                var withoutEngineOption = new PWAskOption(engineChoiceLabel,
                    () =>
                    {
                        _awaitingInitialIncludeAnswer = false;
                        IncludeAllProjectsExcept(ueProjects.Select(p => p.Item1).ToList());
                        OnPWOverridesChanged();
                    });
                // The option that matches the SkipUnrealEngineProject setting is listed first.
                if (PWSettingsStore.Global.SkipUnrealEngineProject)
                {
                    options.Add(withoutEngineOption);
                    options.Add(allProjectsOption);
                }
                else
                {
                    options.Add(allProjectsOption);
                    options.Add(withoutEngineOption);
                }
            }
            else
            {
                options.Add(allProjectsOption);
            }
            options.Add(new PWAskOption("Choose projects…", OpenProjectPickerForInitialChoice));
            // "No projects" writes nothing; it only ends the pending state and keeps the
            // all-excluded baseline.
            options.Add(new PWAskOption("No projects", () =>
            {
                _awaitingInitialIncludeAnswer = false;
            }));

            PWAsk.Ask("Project-wide inspections",
                "Which projects to process in solution '" + slnName + "'?", options);
        }

        // A project created after the solution started behaves like the startup choice for this solution only.
        internal void HandleNewProjectAdded(IVsHierarchy hierarchy)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(HandleNewProjectAdded));
            if (hierarchy == null)
            {
                return;
            }

            // The first C++ project in a solution flagged as having none clears the flag, notifies
            // listeners and starts the server. No include handling is done for that project.
            if (_noCppProjects && IsCppHierarchy(hierarchy))
            {
                _noCppProjects = false;
                PWServerStateChanged?.Invoke(null, EventArgs.Empty);
                ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                    await InitializePWServerAsync(false));
                return;
            }

            // Arriving Unreal Engine projects are excluded right away when the settings ask for it.
            if (ShouldSkipArrivingUnrealEngineProject(hierarchy))
            {
                string ueGuid = GetProjectGuid(hierarchy);
                // An engine project whose GUID equals EmptyProjectGuid is not excluded and
                // continues through the normal checks below.
                if (ueGuid != EmptyProjectGuid)
                {
                    ExcludeProjectGuid(ueGuid);
                    EnqueueProjectChange(hierarchy);
                    return;
                }
            }

            // While the solution is still opening, projects are handled as plain changes.
            if (IsSolutionStillOpening)
            {
                EnqueueProjectChange(hierarchy);
                return;
            }

            string hierGuid = GetProjectGuid(hierarchy);

            // A project already known to PWCI is not a new project.
            if (IsProjectKnownToPWCI(hierGuid))
            {
                EnqueueProjectChange(hierarchy);
                return;
            }

            // Settings are refreshed so that a new-project policy remembered for this solution is
            // used.
            RefreshEffectiveSettings();
            PWNewProjectPolicy policy = EffectiveSettings.Include.NewProject;
            if (policy == PWNewProjectPolicy.Add)
            {
                EnqueueProjectChange(hierarchy);
                return;
            }

            Project p = HierarchyToDteProject(DTE, hierarchy);
            string kind = null;
            // Reading Kind can throw for some projects, so failures leave kind null.
            try { kind = p?.Kind; } catch { }
            // Projects that cannot be inspected are dropped without excluding or queueing them. If
            // p is null, this check is skipped and the default name "project" is used.
            if (p != null && !IsInspectableProject(p, kind))
            {
                return;
            }
            string guid = p != null ? GetProjectGuid(p) : null;
            string name = p != null ? p.Name : "project";

            if (policy == PWNewProjectPolicy.No)
            {
                // guid can be null when no DTE project was found; ExcludeProjectGuid then does
                // nothing but the change is still queued.
                ExcludeProjectGuid(guid);
                EnqueueProjectChange(hierarchy);
                return;
            }

            // When a prompt cannot be shown usefully, the project is queued as a plain change
            // instead of asking.
            if (!CanSendToPWServer || IsPWStartInFlight || _awaitingInitialIncludeAnswer)
            {
                EnqueueProjectChange(hierarchy);
                return;
            }

            // An earlier prompt for the same hierarchy is withdrawn first, so at most one question
            // stays open per project.
            WithdrawNewProjectAsk(hierarchy);
            var remember = new PWAskCheckbox(RememberForSolutionLabel);
            var options = new List<PWAskOption>
            {
                new PWAskOption("Process", () =>
                {
                    // Each callback removes its own entry from _newProjectAsks by the GUID
                    // captured above and records the policy if the remember box is ticked.
                    _newProjectAsks.Remove(hierGuid);
                    RememberNewProjectPolicyForSolution(remember, PWNewProjectPolicy.Add);
                    EnqueueProjectChange(hierarchy);
                }),
                new PWAskOption("Skip", () =>
                {
                    _newProjectAsks.Remove(hierGuid);
                    RememberNewProjectPolicyForSolution(remember, PWNewProjectPolicy.No);
                    ExcludeProjectGuid(guid);
                    EnqueueProjectChange(hierarchy);
                })
            };
            var ask = PWAsk.Ask("Project-wide inspections", "Process new project '" + name + "'?", options, remember);
            // Prompts are tracked by hierarchy GUID only when one was created and the GUID is not
            // EmptyProjectGuid, so projects without a GUID cannot share an entry.
            if (ask != null && hierGuid != EmptyProjectGuid)
            {
                _newProjectAsks[hierGuid] = ask;
            }
        }
    }
}
