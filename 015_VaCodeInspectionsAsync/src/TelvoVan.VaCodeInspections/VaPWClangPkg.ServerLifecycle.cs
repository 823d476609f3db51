using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using TelvoVan.VaCodeInspections.PW;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using vaIPCnet;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace TelvoVan.VaCodeInspections
{
    // Sends solution information to the PW (project-wide) engine and listens for VS
    // solution lifecycle events so the PW server stays in sync with the loaded solution.
    //
    // Lifecycle:
    //   - OnAfterOpenSolution -> start PWServer with the loaded solution.
    //   - OnBeforeCloseSolution / OnAfterCloseSolution -> shut PWServer down.
    //   - Project add / remove / load / unload / rename -> forwarded to the project handlers.
    internal partial class VaPWClangPkg :
        IVsSolutionEvents3,
        IVsSolutionEvents4,
        IVsSolutionLoadEvents,
        IVsUpdateSolutionEvents3,
        IVsTrackProjectDocumentsEvents2,
        IVsRunningDocTableEvents,
        IVsRunningDocTableEvents4
    {
        // Returns the running PWServer instance name, or null if the query fails.
        // Used for cache-adoption matching after VS restart.
        private static string PWServerInstanceName()
        {
            try { return vaIPCnet.InvokeOnServer.get_instance_name<Quit>(null); } // any PWServer message, e.g. Quit
            catch (Exception e) { Trace.WriteLine("VA: PWServer instance name failed: " + e.Message); return null; }
        }

        // The single policy for cross-process re-launch requests.
        //   - null failHistory (no event) -> true.
        //   - non-empty failHistory       -> true ONLY if a start of ours has approved it
        //                                    (the approval is consumed by this call).
        private bool ShouldPWServerBeRestarted(DateTime[] failsHistory)
        {
            if (failsHistory == null)
                return true;
            return Interlocked.Exchange(ref _pwRestartApproved, 0) == 1;
        }

        // PWServer exited (either its process died or it was quit in a way that isn't a
        // client-initiated shutdown). Runs on the UI thread.
        private void HandlePWServerCrash()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(HandlePWServerCrash));

            // Ignore crashes while not running, closing, starting or already crashed.
            if (!IsPWServerInitialized || _solutionClosing || IsPWStartInFlight || IsPWServerCrashed)
                return;

            double aliveSeconds = (DateTime.UtcNow - _pwServerStartedUtc).TotalSeconds;
            _pwCrashRestartsUsed += aliveSeconds < 60.0 ? 2 : 1;
            Trace.WriteLine(string.Format("VA: PWServer process is gone after {0:F0}s", aliveSeconds) +
                string.Format(" (restart budget {0}/{1})", _pwCrashRestartsUsed, 3));

            if (_pwCrashRestartsUsed <= 3)
                RestartCrashedPWServer();
            else
                EnterPWCrashedState();
        }

        // Shut down the crashed instance and start a fresh one (restart budget already counted).
        private void RestartCrashedPWServer()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RestartCrashedPWServer));

            // Clears the crashed flags and stops the old instance.
            ShutdownPWServer();
            // Start again asynchronously on the main thread.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                await InitializePWServerAsync();
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (!IsPWServerInitialized && !IsPWServerCrashed && !IsPWLockedByAnotherInstance
                    && !IsPWApiMismatch && !_solutionClosing && !IsCurrentSolutionPWDisabled())
                    EnterPWCrashedState(); // the restart did not bring the server up
            });
        }

        // Enter the "offline until you decide" state.
        // startFailed = the server could not be started (distinct popup wording).
        private void EnterPWCrashedState(bool startFailed = false)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(EnterPWCrashedState));

            if (!PwIdentityNamesOpenSolution())
                return;

            ShutdownPWServer();

            IsPWServerCrashed = true;
            PWCrashedReason = startFailed
                ? "Project-wide inspections are off: the server could not be started."
                : "Project-wide inspections are off: the server kept stopping unexpectedly.";
            IsPWCrashNoticePending = true;
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);

            _crashAsk = PWAsk.Ask("Project-wide inspections",
                startFailed
                    ? "The project-wide server could not be started, so inspections are off."
                    : "The project-wide server keeps stopping unexpectedly, so inspections are off.",
                new List<PWAskOption>
                {
                    new PWAskOption("Not now", () => DismissPWCrashNotice()),
                    new PWAskOption("Restart", () => RestartPWServerAfterCrash())
                });
        }

        // "Not now": hide the notice and stay offline.
        private void DismissPWCrashNotice()
        {
            if (!IsPWCrashNoticePending)
                return;
            IsPWCrashNoticePending = false;
            _crashAsk = null;
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);
        }

        // User chose "Restart" in the crash notice.
        // Uses up the restart budget, so one more crash leads straight back to the crashed state.
        internal void RestartPWServerAfterCrash()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RestartPWServerAfterCrash));

            _pwCrashRestartsUsed = 3;
            RestartCrashedPWServer();
        }

        // Leave the crashed state.
        private void ClearPWCrashedState()
        {
            if (!IsPWServerCrashed)
                return;
            IsPWServerCrashed = false;
            PWCrashedReason = null;
            IsPWCrashNoticePending = false;
            PWAskRequest ask = _crashAsk;
            _crashAsk = null;
            PWAsk.Withdraw(ask);
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);
        }

        private void EnterDbLockedState(bool stopServer)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(EnterDbLockedState));

            if (stopServer)
                ShutdownPWServer();

            bool firstTime = !IsPWLockedByAnotherInstance;
            IsPWLockedByAnotherInstance = true;
            if (firstTime)
                IsPWLockNoticePending = true;
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);

            if (firstTime)
                _dbLockAsk = PWAsk.Ask("Project-wide inspections",
                    "Another Visual Studio instance is using this solution's database.",
                    new List<PWAskOption> { new PWAskOption("OK", () => DismissDbLockNotice()) });

            // Retry periodically - another VS exiting gets us back into PW without a solution reopen
            if (_dbLockRetryTimer == null)
            {
                _dbLockRetryTimer = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromSeconds(10)
                };
                _dbLockRetryTimer.Tick += OnDbLockRetryTick;
            }
            _dbLockRetryTimer.Start();
        }

        private void DismissDbLockNotice()
        {
            if (!IsPWLockNoticePending)
                return;
            IsPWLockNoticePending = false;
            _dbLockAsk = null;
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);
        }

        private void ClearDbLockedState()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ClearDbLockedState));

            _dbLockRetryTimer?.Stop();
            if (!IsPWLockedByAnotherInstance)
                return;
            IsPWLockedByAnotherInstance = false;
            IsPWLockNoticePending = false;
            PWAskRequest ask = _dbLockAsk;
            _dbLockAsk = null;
            PWAsk.Withdraw(ask);
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);
        }

        private void OnDbLockRetryTick(object sender, EventArgs e)
        {
            if (!IsPWLockedByAnotherInstance || IsPWServerInitialized)
            {
                _dbLockRetryTimer?.Stop();
                return;
            }
            if (IsSolutionDbLockedByAnotherInstance())
                return; // still held

            // Lock freed: resume PW for the open solution
            ClearDbLockedState();
            ThreadHelper.JoinableTaskFactory.RunAsync(
                async () => { await InitializePWServerAsync(); });
        }

        // Runs the start body while counting it as an in-flight start.
        private async Task StartPWServerCoreAsync(string solutionName, string solutionFile, Guid solutionGuid, string dataDir, CancellationToken ct)
        {
            Interlocked.Increment(ref _pwStartInFlight);
            try
            {
                await StartPWServerBodyAsync(solutionName, solutionFile, solutionGuid, dataDir, ct);
            }
            finally
            {
                Interlocked.Decrement(ref _pwStartInFlight);
            }
        }

        private async Task StartPWServerBodyAsync(string solutionName, string solutionFile, Guid solutionGuid, string dataDir, CancellationToken ct)
        {
            bool suppressedOldCI = DisableOldPerFileCI();

            try { CheckerConfigurationPage.EnsureProjectWideSet(); }
            catch (Exception e) { Trace.WriteLine("VA: EnsureProjectWideSet failed: " + e.Message); }

            ApplyInitialIncludePolicy();

            string targetSubDir = TargetSubDirForServer;
            string targetName = CurrentTarget; // e.g. "Win32" / "x64" -> predefines in the target DB
            string dbTargetName = DbTarget;    // toolset-qualified per-target folder key
            string solutionSettingsDir = PWSettingsStore.SolutionDir(dataDir, solutionName, solutionFile);
            bool dbLockedByAnother = false;
            int? apiMismatch = null;
            bool startFailed = false;

            await Task.Run(() =>
            {
                int myEpoch = 0;
                try
                {
                    if (ct.IsCancellationRequested)
                        return;

                    // Write the markers BEFORE the server is initialized.
                    PWDbFolders.WriteSolutionMarker(dataDir, solutionName, solutionFile); // breadcrumb for manual recovery
                    PWDbFolders.WriteTargetMarker(PWSettingsStore.TargetDbDir(dataDir, solutionName, solutionFile, targetSubDir), dbTargetName);

                    // Serialize all server-lifecycle messaging (launch steps + shutdown Quit).
                    lock (_pwServerLifecycleLock)
                    {
                        myEpoch = ++_pwServerEpoch; // invalidates this worker's previous round for shutdown
                        StopPWServerInstance();
                        if (ct.IsCancellationRequested)
                            return;
                        if (IsSolutionDbLockedByAnotherInstance(solutionSettingsDir))
                        {
                            // Another VS instance owns this solution's DB - leave PW off for this solution.
                            Trace.WriteLine("VA: PW database owned by another VS instance - not starting the server");
                            dbLockedByAnother = true;
                            return;
                        }

                        // Approve restart requests while the launch is running.
                        Interlocked.Exchange(ref _pwRestartApproved, 1);
                        Initialize.ReturnValue ret;
                        try
                        {
                            ret = PWServer_client.Initialize(solutionName, solutionFile, solutionGuid, dataDir,
                                PWDebugTools.StartQueuePaused, PWSettingsStore.VsVersionDirName, targetSubDir, targetName);
                        }
                        finally
                        {
                            Interlocked.Exchange(ref _pwRestartApproved, 0);
                        }
                        // Null ret = IPC failure (timeout / transport dead), not an old server.
                        if (ret != null && ret.ServerApiLevel != 8)
                        {
                            apiMismatch = ret.ServerApiLevel;
                            Trace.WriteLine(
                                string.Format("VA: PWServer protocol mismatch - server {0}", ret.ServerApiLevel) +
                                string.Format(" (0 = older than this check), package {0}.", 8) +
                                " Project-wide inspections disabled. Rebuild VaCodeInspectionsPWServer and restart.");
                            StopPWServerInstance(); // incompatible server still answers Quit
                            return;
                        }
                        if (ret == null || !ret.ok)
                        {
                            Trace.WriteLine("VA: PWServer initialization failed: " +
                                (string.IsNullOrEmpty(ret != null ? ret.error : null) ? "no reply from server (IPC call failed)" : ret.error));
                            if (IsPWServerInitialized)
                            {
                                IsPWServerInitialized = false;
                                PWServerStateChanged?.Invoke(null, EventArgs.Empty);
                            }
                            startFailed = true;
                            return;
                        }
                        Trace.WriteLine("VA: PWServer initialized");
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine("VA: PWServer initialization failed: " + e.Message);
                    startFailed = true;
                    return;
                }
                if (ct.IsCancellationRequested)
                {
                    // cancelled after Initialize succeeded - don't leak the instance
                    lock (_pwServerLifecycleLock)
                    {
                        if (myEpoch == _pwServerEpoch)
                            StopPWServerInstance();
                    }
                    return;
                }
                _pwServerStartedUtc = DateTime.UtcNow;
                IsPWServerInitialized = true;
                PWServerStateChanged?.Invoke(null, EventArgs.Empty);
            }).ConfigureAwait(false);

            // Protocol mismatch: enter the API-mismatch state.
            if (apiMismatch.HasValue && !ct.IsCancellationRequested)
            {
                await EnterPWApiMismatchStateAsync(apiMismatch.Value, suppressedOldCI, ct);
                return;
            }

            if (dbLockedByAnother && !ct.IsCancellationRequested)
            {
                // UI state on the main thread.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (ct.IsCancellationRequested)
                    return;
                EnterDbLockedState(stopServer: false);
                return;
            }

            if (startFailed && !ct.IsCancellationRequested)
            {
                // Main thread: ShutdownPWServer (inside EnterPWCrashedState) requires it
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                if (ct.IsCancellationRequested)
                    return;
                EnterPWCrashedState(startFailed: true);
                return;
            }

            // Back on the main thread: the calls below assume it
            if (IsPWServerInitialized && !ct.IsCancellationRequested)
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                ClearDbLockedState();
                ClearPWCrashedState();
                ResetBufferSyncSignature();
                _lastSentCheckersSignature = null;
                _checkersOnOpenResolved = false;

                // While the startup include-policy ask is unanswered, don't send the solution yet.
                if (!_pendingInitialIncludeAsk)
                    SendSolutionToPWServer();
            }
        }

        // Turn the old per-file engine on.
        private static void EnableOldPerFileCI()
        {
            if (!Settings.EnableCodeInspections)
            {
                Settings.EnableCodeInspections = true;
                Settings.Save();
                Settings.RaiseSettingsChanged();
            }
        }

        // PW on => old engine off (PW covers the whole solution anyway).
        // Returns whether this call changed the setting: true only for the transition
        // "setting was on -> now off" (used on the API-mismatch path to warn that this happened).
        private static bool DisableOldPerFileCI()
        {
            if (!Settings.EnableCodeInspections)
                return false; // already off
            Settings.EnableCodeInspections = false;
            Settings.Save();
            Settings.RaiseSettingsChanged();
            return true;
        }

        // Turn the old per-file engine back on if it is off.
        private static void RestoreOldPerFileCI()
        {
            if (Settings.EnableCodeInspections)
                return;
            Settings.EnableCodeInspections = true;
            Settings.Save();
            Settings.RaiseSettingsChanged();
        }

        // Ask what to do with a newly discovered solution; remembering the choice is optional.
        private void ShowStartupAsk(string solutionName, string solutionFile, Guid solutionGuid, string dataDir)
        {
            if (_startupAsk != null && !_startupAsk.Answered)
            {
                Trace.WriteLine("VA: startup question already pending - not asking again");
                return;
            }
            CancellationToken ct = _pwServerInitCts.Token;
            // Empty caption - generic pane label
            PWAskCheckbox remember = new PWAskCheckbox("Set as default for new solutions");
            List<PWAskOption> options = new List<PWAskOption>
            {
                new PWAskOption("Enable", () =>
                {
                    RememberStartupDefault(remember, PWStartupMode.Enabled);
                    EnablePWForCurrentSolution();
                    if (PWSettingsStore.Global.ShowToolWindowOnQuestion)
                        ShowResultsToolWindowForQuestion();
                }),
                new PWAskOption("Disable", () =>
                {
                    RememberStartupDefault(remember, PWStartupMode.Disabled);
                    DisablePWForCurrentSolution();
                    Trace.WriteLine("VA: PW disabled by user (ask)");
                }),
                new PWAskOption("Use old per-file engine", () =>
                {
                    RememberStartupDefault(remember, PWStartupMode.DisabledUseOldCI);
                    UseOldCIForCurrentSolution();
                })
            };
            _startupAsk = PWAsk.Ask("", "Run project-wide code inspections for solution '" + solutionName + "'?", options, remember);
        }

        private static void RememberStartupDefault(PWAskCheckbox remember, PWStartupMode mode)
        {
            if (remember == null || !remember.Checked)
                return;
            try
            {
                PWSettings p = PWSettingsStore.LoadGlobal();
                p.Startup.Mode = mode;
                PWSettingsStore.SaveGlobal(p);
            }
            catch (Exception e) { Trace.WriteLine("VA: RememberStartupDefault failed: " + e.Message); }
        }

        // Modal picker for another solution's database.
        // Picked .db -> clone it and start; cancelled -> nothing happens.
        private void PickAndCloneThenStart(string solutionName, string solutionFile, Guid solutionGuid, string dataDir, CancellationToken ct)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select a solution's " + PwciDbFileName + " to clone",
                Filter = "PWCI database (" + PwciDbFileName + ")|" + PwciDbFileName + "|PWCI database (*.db)|*.db"
            };
            if (dialog.ShowDialog() != true)
                return;

            string source = dialog.FileName;
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                // The files are copied off-thread.
                Quit.ReturnValue q = null;
                await Task.Run(() =>
                {
                    StopPWServerInstance();

                    // Clone-from-another always carries its target folder; legacy picks fall back
                    // to the current target's key.
                    string cloneTargetSubDir = PWDbFolders.TargetSubDirFromDbPath(source) ?? TargetSubDirForServer;
                    PWDbFolders.CloneDatabase(source, dataDir, solutionName, solutionFile, cloneTargetSubDir);
                    PWDbFolders.AdoptKnownSolution(dataDir, solutionName, solutionFile);
                    PWDbFolders.GetDefaultDataDir(); // re-point the Current link at the adopted hash

                    // The cloned db has no solution/target marker of this solution: close the
                    // running load so a fresh one starts.
                    q = PWServer_client.Close();
                });
                ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    if (q != null && !q.was_idle)
                        RestartLoadAndSave();
                    EnablePWForCurrentSolution(); // picker = definite answer
                    await InitializePWServerAsync();
                });
            });
        }

        // Quit the running PW server instance and reset the per-session state.
        private void ShutdownPWServer()
        {
            int epoch;

            // Cancel an in-flight start first.
            _pwServerInitCts?.Cancel();
            _pwServerInitCts = null;
            ClearDbLockedState();     // drop the lock banner/retry timer (main thread, before any early return)
            ClearPWApiMismatchState();
            ClearPWCrashedState();  // drop the crash notice too

            // Cancel a pending project-file-changes flush so it cannot send to the server after
            // this shutdown.
            CancelPendingProjectChanges();
            _pendingInitialIncludeAsk = false;  // any unanswered include ask dies with the session
            _serverDbIsEmpty = false;
            _noCppProjects = false;

            // project lists / fan-out questions of the closed solution must not leak into the next one
            _streamedProjectGuids.Clear();
            List<PWAskRequest> staleQuestions = new List<PWAskRequest>(_newProjectAsks.Values);
            _newProjectAsks.Clear();
            staleQuestions.AddRange(_shownFanoutQuestions.Values);
            _shownFanoutQuestions.Clear();
            foreach (PWAskRequest ask in staleQuestions)
                PWAsk.Withdraw(ask);
            _knownProjectsSeeded = false;

            // The next session must re-push its checkers unconditionally.
            _lastSentCheckersSignature = null;
            _checkersOnOpenResolved = false;
            PWAsk.Withdraw(_checkersOnOpenAsk);
            _checkersOnOpenAsk = null;

            if (!IsPWServerInitialized)
                return;
            IsPWServerInitialized = false;
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);

            // Remember the CURRENT epoch so a newer start is not stopped by this shutdown.
            // The Quit/Exit wait runs on the worker, not on this thread.
            lock (_pwServerLifecycleLock)
            {
                epoch = _pwServerEpoch;
            }
            Task.Run(() =>
            {
                try
                {
                    lock (_pwServerLifecycleLock)
                    {
                        if (epoch != _pwServerEpoch)
                            return; // a newer start happened - it owns the instance now
                        StopPWServerInstance();
                    }
                }
                catch { }
            });
        }

        private static void StopPWServerInstance()
        {
            // Clean Quit via per-instance named IPC channel
            try
            {
                if (PWServer_client.IsServerRunning())
                {
                    PWServer_client.Quit();
                    // Wait for the instance to actually exit (Quit itself returns immediately).
                    var sw = Stopwatch.StartNew();
                    while (PWServer_client.IsServerRunning() && sw.Elapsed < TimeSpan.FromSeconds(10))
                        Thread.Sleep(50);
                    if (PWServer_client.IsServerRunning())
                        Trace.WriteLine("VA: previous PWServer did not exit in time; continuing anyway");
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("VA: PWServer quit failed: " + e.Message);
            }

            // Clean up the server instance; also done after a Quit failure
            try { Client.StopServerInstance(vaIPCnet.InvokeOnServer.get_instance_name<Quit>(null), false); }
            catch (Exception e)
            {
                Trace.WriteLine("VA: PWServer instance cleanup failed: " + e.Message);
            }
        }

        internal void Shutdown()
        {
            Settings.SettingsChanged -= OnVaLicenseMaybeChanged;
            StopBufferTracking();
            UnadviseConfigChangeEvents();
            StopFanoutPolling();
            ShutdownPWServer();

            if (_pwRestartCallbackInstance != null)
            {
                try { InvokeOnServer.UnregisterServerRestartingCallback(_pwRestartCallbackInstance); }
                catch (Exception e) { Trace.WriteLine("VA: PWServer restart callback not unregistered: " + e.Message); }
                _pwRestartCallbackInstance = null;
            }

            if (_trackProjectDocumentsCookie.HasValue)
            {
                if (Package.GetGlobalService(typeof(SVsTrackProjectDocuments)) is IVsTrackProjectDocuments2 documents)
                    documents.UnadviseTrackProjectDocumentsEvents(_trackProjectDocumentsCookie.Value);
                _trackProjectDocumentsCookie = null;
            }

            if (_runningDocTableCookie.HasValue)
            {
                if (Package.GetGlobalService(typeof(SVsRunningDocumentTable)) is IVsRunningDocumentTable documents4)
                    documents4.UnadviseRunningDocTableEvents(_runningDocTableCookie.Value);
                _runningDocTableCookie = null;
            }

            if (solution_events_cookie.HasValue && VsSolutionService != null)
            {
                VsSolutionService.UnadviseSolutionEvents(solution_events_cookie.Value);
                solution_events_cookie = null;
            }

            DTE = null;
            Instance = null;
            package = null;
            VsSolutionService = null;
        }

        // Deterministic Guid from a path (used as the per-solution identity in the PW database).
        private static Guid GuidFromPath(string path)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(path.ToLowerInvariant())));
        }

        // VA plugin service wrapper
        internal static DradaVia.VisualAssist.Interop.VaManagedService VaInteropService
            => DradaVia.VisualAssist.Interop.VaManagedService.Get();

        internal static bool IsPWServerInitialized { get; private set; }
        internal static event EventHandler PWServerStateChanged;
        // Server running and solution not closing = the only valid condition for IPC from this process
        private static bool CanSendToPWServer => IsPWServerInitialized && !_solutionClosing;
        internal static VaPWClangPkg Instance { get; private set; }
        internal static IVsSolution VsSolutionService { get; private set; }

        #region IVsSolutionEvents3
        public int OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            Trace.WriteLine($"VA: OnAfterOpenProject fAdded={fAdded}");

            if (IsInOpenFolderMode)
            {
                // Open folder mode has no solution-open event: start PW whenever something opens.
                ThreadHelper.JoinableTaskFactory.RunAsync(
                    async () => { await Instance?.InitializePWServerAsync(); });
                return VSConstants.S_OK;
            }

            // A freshly added project needs its own include-path decision.
            if (fAdded != 0)
                Instance?.HandleNewProjectAdded(pHierarchy);

            return VSConstants.S_OK;
        }

        public int OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            Trace.WriteLine($"VA: OnQueryCloseProject fRemoving={fRemoving}");
            return VSConstants.S_OK;
        }

        public int OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            Trace.WriteLine($"VA: OnBeforeCloseProject fRemoved={fRemoved}");

            // Hierarchy is still fully alive here - safe to query its real GUID
            if (fRemoved != 0) // only real removal matters
                Instance?.HandleProjectRemoved(pHierarchy);

            return VSConstants.S_OK;
        }

        public int OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            Trace.WriteLine("VA: OnAfterLoadProject");

            // Stub -> real loaded project.
            Instance?.HandleProjectReloaded(pRealHierarchy);

            return VSConstants.S_OK;
        }

        public int OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            Trace.WriteLine("VA: OnQueryUnloadProject");
            return VSConstants.S_OK;
        }

        public int OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            Trace.WriteLine("VA: OnBeforeUnloadProject");

            // Real hierarchy still alive here
            Instance?.HandleProjectUnloaded(pRealHierarchy);

            return VSConstants.S_OK;
        }

        public int OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            Trace.WriteLine($"VA: OnAfterOpenSolution fNewSolution={fNewSolution}");
            // Suppress the duplicate OnAfterOpenSolution that some VS versions fire for a normal .sln.
            _pwStartTriggeredForSolution = true;
            ThreadHelper.JoinableTaskFactory.RunAsync(
                async () => { await Instance?.InitializePWServerAsync(); });
            return VSConstants.S_OK;
        }

        public int OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            Trace.WriteLine("VA: OnQueryCloseSolution");
            return VSConstants.S_OK;
        }

        public int OnBeforeCloseSolution(object pUnkReserved)
        {
            Trace.WriteLine("VA: OnBeforeCloseSolution - suppressing further PW messages");
            // No IPC to the server after this point
            _solutionClosing = true;
            Instance?.CancelPendingProjectChanges();
            // Withdraw questions of the closing solution first, so no stale answer callback
            // can start while or after the solution closes.
            PWAsk.WithdrawAll();
            // Session flags of the closing solution must not leak into the next one opened.
            Instance?.ClearInitialIncludeBaseline();
            return VSConstants.S_OK;
        }

        public int OnAfterCloseSolution(object pUnkReserved)
        {
            Trace.WriteLine("VA: OnAfterCloseSolution - shutting down PWServer");
            ResetTargetStateForSolutionClose();

            // Allow another OnAfterOpenSolution trigger for the next session.
            _pwStartTriggeredForSolution = false;
            _pwCrashRestartsUsed = 0;
            Instance?.ShutdownPWServer();
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);

            return VSConstants.S_OK;
        }

        public int OnAfterMergeSolution(object pUnkReserved)
        {
            Trace.WriteLine("VA: OnAfterMergeSolution");
            return VSConstants.S_OK;
        }

        public int OnBeforeOpeningChildren(IVsHierarchy pHierarchy)
        {
            Trace.WriteLine("VA: OnBeforeOpeningChildren");
            return VSConstants.S_OK;
        }

        public int OnAfterOpeningChildren(IVsHierarchy pHierarchy)
        {
            Trace.WriteLine("VA: OnAfterOpeningChildren");
            return VSConstants.S_OK;
        }

        public int OnBeforeClosingChildren(IVsHierarchy pHierarchy)
        {
            Trace.WriteLine("VA: OnBeforeClosingChildren");
            return VSConstants.S_OK;
        }

        public int OnAfterClosingChildren(IVsHierarchy pHierarchy)
        {
            Trace.WriteLine("VA: OnAfterClosingChildren");
            return VSConstants.S_OK;
        }
        #endregion IVsSolutionEvents3
        #region IVsSolutionEvents4
        public int OnAfterRenameProject(IVsHierarchy pHierarchy)
        {
            Trace.WriteLine("VA: OnAfterRenameProject");

            // Queue the renamed project's new name and paths.
            Instance?.EnqueueProjectChange(pHierarchy);
            return VSConstants.S_OK;
        }

        public int OnQueryChangeProjectParent(IVsHierarchy pHierarchy, IVsHierarchy pNewParentHier, ref int pfCancel)
        {
            Trace.WriteLine("VA: OnQueryChangeProjectParent");
            return VSConstants.S_OK;
        }

        public int OnAfterChangeProjectParent(IVsHierarchy pHierarchy)
        {
            Trace.WriteLine("VA: OnAfterChangeProjectParent");
            return VSConstants.S_OK;
        }
        #endregion IVsSolutionEvents4
    }
}
