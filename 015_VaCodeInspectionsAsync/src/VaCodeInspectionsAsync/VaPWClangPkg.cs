using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Task = System.Threading.Tasks.Task;

using DradaVia.VisualAssist.Interop;
using System.Collections.Concurrent;

using System.Windows.Media;
using System.Text.RegularExpressions;
using System.IO;

using TelvoVan.VaCodeInspections.PW;

namespace TelvoVan.VaCodeInspections
{
    // C++ Inspections package (PW - project-wide): solution, project-document and
    // running-document-table events, and the PW server startup for the loaded solution.
    internal partial class VaPWClangPkg : IVsSolutionEvents3, IVsSolutionEvents4, IVsSolutionLoadEvents, IVsUpdateSolutionEvents3, IVsTrackProjectDocumentsEvents2, IVsRunningDocTableEvents, IVsRunningDocTableEvents4
    {
        // PW: sticky disable for this VS session - set when PW start is refused
        // because Visual Assist is unlicensed. Cleared (and PW retried) when a
        // later settings change reports Visual Assist licensed.
        private int _pwStartRefusedUnlicensed;

        // IVsSolution property: TRUE while in Open Folder mode (folder opened, no
        // solution).
        private const int VSPROPID_IsInOpenFolderMode = -8044;

        // Counts async PW starts that have been scheduled but not finished.
        private static int _pwStartInFlight;

        // PW: True once the loaded solution is known to contain no C++ projects.
        // PW covers C++ only, so the server is not started for such a solution.
        private bool _noCppProjects;

        // Set once per VS session after the protocol-mismatch prompt has been shown.
        private static bool _apiMismatchPrompted;

        // The modeless asks backing the states that raise one (protocol
        // mismatch, database folder locked by another instance).
        private PWAskRequest _apiMismatchAsk;
        private PWAskRequest _dbLockAsk;
        private System.Windows.Threading.DispatcherTimer _dbLockRetryTimer;

        // Unplanned server death raises one modeless ask.
        private PWAskRequest _crashAsk;

        // Bounded restart policy: a server that keeps dying stops being restarted.
        private const int PWCrashRestartBudget = 3;
        private static int _pwCrashRestartsUsed;
        private static DateTime _pwServerStartedUtc = DateTime.MinValue;
        private const int PWShortLivedServer_s = 60;

        private static int _pwRestartApproved;

        // The PW server instance this package registered for the restart callback.
        private string _pwRestartCallbackInstance;

        // Startup ask for a solution whose startup mode is Ask.
        private PWAskRequest _startupAsk;

        private static readonly object _pwServerLifecycleLock = new object();
        private static int _pwServerEpoch;

        // Set true on SolutionClosing; a new PW start clears it.
        private static volatile bool _solutionClosing;

        private uint _updateSlnEventsCookie;

        internal static EnvDTE.DTE DTE;

        // IVsSolution advise cookie for IVsSolutionEvents.
        private uint? solution_events_cookie;

        // The owning AsyncPackage, used for service lookups.
        private AsyncPackage package;

        // ID of the RunningDocumentTable advise. Required to unadvise (and avoid leak).
        private uint? _runningDocTableCookie;

        // The CancellationTokenSource for the in-flight PW server start; a new
        // start cancels the previous one.
        private CancellationTokenSource _pwServerInitCts;

        // IVsTrackProjectDocuments2 cookie (file add/remove/rename); null if advise failed.
        private uint? _trackProjectDocumentsCookie;

        internal volatile bool _awaitingInitialIncludeAnswer;

        private volatile bool _serverDbIsEmpty;

        private static bool _backgroundLoadBegan;

        // Startup protection: set once the PW server start has been triggered for
        // the loaded solution, so it is never started twice.
        private static bool _pwStartTriggeredForSolution;

        private static TelvoVan.VaCodeInspections.IPC.IProjectItemInspector _solutionWalkerInspector;

        private static bool _checkerConfigRebuildAttempted;
        private string _lastSentCheckersSignature;
        private bool _checkersOnOpenResolved;
        private PWAskRequest _checkersOnOpenAsk;

        // PW: identity of the loaded solution.
        internal static string _pwSolutionName;
        internal static string _pwSolutionPath;

        // PW: this run's settings-store data folder.
        internal static string _pwDataDir;

        private static PWSettings _effective;

        private static int _lastFullSendProjectCount;

        private static readonly HashSet<string> _streamedProjectGuids = new HashSet<string>();

        private static readonly Dictionary<string, PWAskRequest> _newProjectAsks = new Dictionary<string, PWAskRequest>();

        private static bool _knownProjectsSeeded;

        private const int UnrealProbeChars = 65536;

        private static readonly Regex _rootNamespaceRe = new Regex(
            @"^\s*RootNamespace\s*=\s*Unreal\s*$",
            RegexOptions.Compiled);

        private static readonly Regex _clrSupportRe = new Regex(
            @"^\s*CLRSupport\s*:\s*NoExceptions\b",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private const string RememberForSolutionLabel = "Set as the default for this solution";
        internal static string LastSolutionSendResult = "(none)";

        private static Timer _settingsChangeTimer;
        private static readonly object _settingsChangeLock = new object();

        // Manual-walk telemetry: per-pass item visit/collect counts and timings.
        private static long _walkItemsVisited;
        private static long _walkItemsCollected;
        private static long _walkItemEnum_ticks;
        private static long _walkItemProbe_ticks;

        // PW: the background walk's delayed wait dialog.
        private const int WalkDialogDelaySeconds = 5;
        private const long WalkDialogPollMs = 200;

        // The dialog's one hint line.
        private const string WalkDialogCancelHint =
            "Cancel turns off Code Inspection for this solution.";

        private static Microsoft.VisualStudio.Shell.Interop.IVsThreadedWaitDialog2 _walkDialog;
        private static bool _walkCancelled;
        private static readonly Stack<int> _walkServerEpochs = new Stack<int>();
        private static long _walkDialogNextPoll;
        private static string _walkDialogMessage;

        // Project-kind guids.
        private const string _vcProjectKind = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
        private const string _unloadedProjectKind = "{67294A52-A4F0-11D2-AA88-00C04F688DDE}";
        private const string _solutionFolderKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

        private static readonly string EmptyProjectGuid =
            VSConstants.GUID_ItemType_PhysicalFile.ToString("B").ToUpperInvariant();

        private static string _appliedTarget;

        private static string _targetSubDir;

        private static bool _targetAskPending;

        private static bool _targetRestartRunning;
        private static bool _targetRestartAgain;

        private static readonly string PwciDbFileName;

        private System.Windows.Threading.DispatcherTimer _fanoutTimer;

        private volatile bool _fanoutPollInProgress;

        // Project-wide fan-out: one live window per question request, keyed by
        // request id.
        private readonly Dictionary<int, PWAskRequest> _shownFanoutQuestions = new Dictionary<int, PWAskRequest>();

        private volatile bool _pendingInitialIncludeAsk;

        private Timer _bufferDebounceTimer;
        private long _bufferSeq;

        private const string EmptyBufferSig = "∅";
        private readonly object _bufferLock = new object();
        private string _lastSentBufferSig;

        private readonly object _saveLock = new object();
        private readonly HashSet<string> _pendingSavedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Timer _saveCoalesceTimer;
        private const int SaveCoalesceMs = 250;
        private Timer _debounceTimer;
        private const int DebounceMs = 2000;

        private readonly object _pendingLock = new object();
        private readonly HashSet<IntPtr> _pendingHierarchies = new HashSet<IntPtr>();
        internal VaPWClangPkg( AsyncPackage package )
        {
            this.package = package;
        }

        protected internal async System.Threading.Tasks.Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            Instance = this;

            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            await InitializePkgAsync();
        }

        private async Task InitializePkgAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            Trace.WriteLine("VA: InitializePkg starting");

            PWSettingsStore.PinVsVersionDirName();

            DTE = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
            if (DTE == null)
            {
                Trace.WriteLine("VA: InitializePkg DTE is null - aborting");
                return;
            }

            VsSolutionService = await package.GetServiceAsync(typeof(SVsSolution)) as IVsSolution;
            if (VsSolutionService == null)
            {
                Trace.WriteLine("VA: InitializePkg VsSolutionService is null - aborting");
                return;
            }

            // IVsSolution is an apartment threaded COM service - advised on the main thread.
            if (VsSolutionService.AdviseSolutionEvents(this, out uint cookie) == VSConstants.S_OK)
            {
                solution_events_cookie = cookie;
            }

            // IVsTrackProjectDocuments2 advise. Failure is non-fatal.
            IVsTrackProjectDocuments2 trackService = await package.GetServiceAsync(typeof(SVsTrackProjectDocuments)) as IVsTrackProjectDocuments2;
            if (trackService != null && trackService.AdviseTrackProjectDocumentsEvents(this, out cookie) == VSConstants.S_OK)
            {
                _trackProjectDocumentsCookie = cookie;
            }

            // Running document table advise. Failure is non-fatal.
            IVsRunningDocumentTable runningDocTable = await package.GetServiceAsync(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;
            if (runningDocTable != null && runningDocTable.AdviseRunningDocTableEvents(this, out cookie) == VSConstants.S_OK)
            {
                _runningDocTableCookie = cookie;
            }

            StartBufferTracking();
            PWInfoBar.Install();

            PWAsk.ActivateToolWindow = ShowResultsToolWindowForQuestion;

            PWEditorLink.Initialize();

            // Register this package's server instance for the restart-request callback.
            try
            {
                _pwRestartCallbackInstance = PWServerInstanceName();
                if (_pwRestartCallbackInstance != null)
                    vaIPCnet.InvokeOnServer.RegisterServerRestartingCallback(_pwRestartCallbackInstance, ShouldPWServerBeRestarted);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("VA: PWServer restart callback not registered: " + ex.Message);
            }

            AdviseConfigChangeEvents();

            // PW answers polling.
            StartFanoutPolling();

            // PW: react when Visual Assist becomes licensed mid-session; retries PW
            // only while PW actually refused.
            Settings.SettingsChanged += OnVaLicenseMaybeChanged;

            Trace.WriteLine("VA: InitializePkg complete");

            // If the workspace was already open before this package finished
            // initializing, start the PWServer now.
            if ( _pwStartTriggeredForSolution )
            {
                Trace.WriteLine("VA: InitializePkg workspace already open - PWServer start already triggered by a solution event");
            }
            else if (IsInOpenFolderMode || IsSolutionFullyLoaded)
            {
                Trace.WriteLine("VA: InitializePkg workspace already open - initializing PWServer now");
                _pwStartTriggeredForSolution = true;
                _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    // Do not force-enable PW here: the persisted per-solution
                    // startup mode may turn it off.
                    await InitializePWServerAsync(forceEnable: false);
                });
            }
        }

        
        private void OnVaLicenseMaybeChanged(object sender, EventArgs e)
        {
            if ( !Settings.VaLicensed )
                return;
            // Retry only when PW was refused for (lack of) a license. The flag is
            // consumed once so the retry happens a single time even though the
            // settings poll keeps firing.
            if ( Interlocked.Exchange(ref _pwStartRefusedUnlicensed, 0) == 0 )
                return;
            Trace.WriteLine("VA: Visual Assist is now licensed - starting PW inspections");
            // Task.Yield so the start never runs re-entrantly inside a
            // Settings.SettingsChanged handler.
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await Task.Yield();
                await InitializePWServerAsync(forceEnable: false);
            });
        }

        /// <summary>
        /// True only when VS reports the solution fully loaded.
        /// </summary>
        private static bool IsSolutionFullyLoaded => QuerySolutionFullyLoaded() == true;

        /// <summary>
        /// True only while a solution is loaded but VS reports it not yet fully loaded.
        /// </summary>
        private static bool IsSolutionStillOpening => QuerySolutionFullyLoaded() == false;

        /// <summary>
        /// Tri-state of IVsSolution's IsSolutionFullyLoaded property: the reported
        /// value, or null when IVsSolution is unavailable, the query does not
        /// succeed or the answer is not a bool. Main thread only.
        /// </summary>
        private static bool? QuerySolutionFullyLoaded()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(QuerySolutionFullyLoaded));
            if (VsSolutionService == null)
                return null;
            if (VsSolutionService.GetProperty((int)__VSPROPID4.VSPROPID_IsSolutionFullyLoaded, out object value) != VSConstants.S_OK)
            {
                return null;
            }

            return value is bool loaded ? loaded : (bool?)null;
        }

        /// <summary>True only while VS is in Open Folder mode (an open folder with
        /// no solution loaded). Main thread only.</summary>
        internal static bool IsInOpenFolderMode
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread(nameof(IsInOpenFolderMode));
                if (VsSolutionService == null ||
                    VsSolutionService.GetProperty(VSPROPID_IsInOpenFolderMode, out object value) != VSConstants.S_OK)
                    return false;
                return value is bool folderMode && folderMode;
            }
        }

        // =======================================================================
        // Tool Window Support
        // =======================================================================

        /// <summary>
        /// Shows the results tool window for a PW question, only when PW is enabled
        /// for the solution.
        /// </summary>
        private void ShowResultsToolWindowForQuestion()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowResultsToolWindowForQuestion));
            if (!IsPWEnabledForSolution())
                return;
            ShowResultsToolWindow();
        }

        private static void ShowResultsToolWindow()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowResultsToolWindow));
            try
            {
                var pane = (VaCodeInspectionsPackage.Instance as Microsoft.VisualStudio.Shell.Package)
                    ?.FindToolWindow(typeof(QuickFixListToolWindow), 0, true) as ToolWindowPane;
                if (pane?.Frame is IVsWindowFrame windowFrame)
                    windowFrame.Show();
            }
            catch { }
        }

        internal static bool IsPWStartInFlight => Volatile.Read(ref _pwStartInFlight) > 0;

        internal async Task InitializePWServerAsync(bool forceEnable = false)
        {
            Interlocked.Increment(ref _pwStartInFlight);
            try
            {
                await InitializePWServerBodyAsync(forceEnable);
            }
            finally
            {
                Interlocked.Decrement(ref _pwStartInFlight);
            }
        }

        private async Task InitializePWServerBodyAsync(bool forceEnable)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if ( VsSolutionService == null )
            {
                return;
            }

            _solutionClosing = false;

            // PW: refused while unlicensed; retried once the license arrives
            // (OnVaLicenseMaybeChanged).
            if ( !Settings.VaLicensed )
            {
                Volatile.Write(ref _pwStartRefusedUnlicensed, 1);
                // Re-check after latching: a license that arrived meanwhile may have
                // already consumed the flag for its own retry.
                if ( !Settings.VaLicensed || Interlocked.Exchange(ref _pwStartRefusedUnlicensed, 0) == 0 )
                {
                    Trace.WriteLine("VA: PW inspections not started - Visual Assist is not licensed");
                    PWServerStateChanged?.Invoke(null, EventArgs.Empty);
                    return;
                }
            }
            else
            {
                Volatile.Write(ref _pwStartRefusedUnlicensed, 0);
            }

            // Open Folder mode is a folder with no solution: nothing to inspect.
            if ( IsInOpenFolderMode )
            {
                Trace.WriteLine("VA: PW inspections not started - VS is in Open Folder mode (no solution projects)");
                PWServerStateChanged?.Invoke(null, EventArgs.Empty);
                return;
            }

            // Cancel any earlier start still running before claiming again. The old
            // CTS is left for its own continuations to observe and is not disposed here.
            _pwServerInitCts?.Cancel();
            _pwServerInitCts = new CancellationTokenSource();
            CancellationToken initCt = _pwServerInitCts.Token;

            VsSolutionService.GetSolutionInfo(out string solutionDir, out string solutionPath, out string _);

            string solutionName = string.IsNullOrEmpty(solutionPath) ? string.Empty : Path.GetFileNameWithoutExtension(solutionPath);

            if (string.IsNullOrEmpty(solutionName))
            {
                Trace.WriteLine("VA: InitializePWServerAsync - no solution file, skipping");
                return;
            }

            Guid solutionGuid = GuidFromPath(solutionPath);
            string dataDir = VaInteropService.GetVADir(VADirType.PackageSolution);

            _pwSolutionName = solutionName;
            _pwSolutionPath = solutionPath;
            _pwDataDir = dataDir;

            PrepareTargetForServerStart();
            PWStartupMode startupMode = forceEnable
                ? PWStartupMode.Enabled
                : ResolveStartupMode(dataDir, solutionName, solutionPath);
            if (startupMode == PWStartupMode.Enabled && IsCurrentTargetDisabled)
            {
                Trace.WriteLine("VA: PW inspections disabled for target '" + CurrentTarget + "'");
                startupMode = PWStartupMode.Disabled;
            }

            // PW covers C++ projects only.
            _noCppProjects = !SolutionHasCppProject();
            if (_noCppProjects &&
                (startupMode == PWStartupMode.Enabled || startupMode == PWStartupMode.Ask))
            {
                Trace.WriteLine("VA: PW inspections skipped - no C++ projects in this solution");
                startupMode = PWStartupMode.Disabled;
            }

            switch (startupMode)
            {
                case PWStartupMode.Enabled:
                    await StartPWServerCoreAsync(solutionName, solutionPath, solutionGuid, dataDir, initCt);
                    break;

                case PWStartupMode.Disabled:
                    Trace.WriteLine("VA: PW inspections disabled for this solution (startup mode = Disabled)");
                    DisableOldPerFileCI();
                    break;

                case PWStartupMode.DisabledUseOldCI:
                    Trace.WriteLine("VA: PW inspections disabled for this solution; using old per-file CI");
                    EnableOldPerFileCI();
                    break;

                case PWStartupMode.Ask:
                    DisableOldPerFileCI();
                    ShowStartupAsk(solutionName, solutionPath, solutionGuid, dataDir);
                    break;
            }

            if (startupMode != PWStartupMode.Enabled)
                PWServerStateChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// The effective startup mode for a solution from the settings store;
        /// Enabled if the store cannot be read.
        /// </summary>
        private static PWStartupMode ResolveStartupMode(string dataDir, string solutionName, string solutionPath)
        {
            try
            {
                return PWSettingsStore.EffectiveStartupMode(dataDir, solutionName, solutionPath);
            }
            catch
            {
                return PWStartupMode.Enabled;
            }
        }

        /// <summary>
        /// The PW startup mode currently in effect for the loaded solution, or null
        /// when there is no solution/PW state to ask about.
        /// </summary>
        internal PWStartupMode? CurrentSolutionStartupMode()
        {
            if (string.IsNullOrEmpty(_pwSolutionPath) || string.IsNullOrEmpty(_pwDataDir))
                return null;
            return ResolveStartupMode(_pwDataDir, _pwSolutionName, _pwSolutionPath);
        }

        /// <summary>
        /// True only for a loaded, identified solution with C++ projects on which PW
        /// is explicitly disabled (Disabled or DisabledUseOldCI) and no PW server is
        /// running.
        /// </summary>
        internal bool IsCurrentSolutionPWDisabled()
        {
            // A live PW server is authoritative over any persisted startup mode.
            if (IsPWServerInitialized)
                return false;
            // Open Folder mode is a folder, never a solution to inspect.
            if (IsInOpenFolderMode)
                return false;
            if (string.IsNullOrEmpty(_pwDataDir) || !PwIdentityNamesOpenSolution())
                return false;
            if (IsCurrentSolutionWithoutCppProjects)
                return false;
            PWStartupMode mode = ResolveStartupMode(_pwDataDir, _pwSolutionName, _pwSolutionPath);
            return mode == PWStartupMode.Disabled || mode == PWStartupMode.DisabledUseOldCI;
        }

        /// <summary>
        /// True once the loaded solution is known to contain no C++ projects and
        /// is no longer opening.
        /// </summary>
        internal bool IsCurrentSolutionWithoutCppProjects => _noCppProjects && !IsSolutionStillOpening;

        /// <summary>
        /// True when the loaded solution's settings say to hide the
        /// disabled-state notification.
        /// </summary>
        internal bool IsPWDisabledBarHidden()
        {
            try
            {
                if (string.IsNullOrEmpty(_pwSolutionPath) || string.IsNullOrEmpty(_pwDataDir))
                    return false;
                return PWSettingsStore.LoadSolutionCached(_pwDataDir, _pwSolutionName, _pwSolutionPath)
                    ?.Startup?.HideDisabledBar ?? false;
            }
            catch { return false; }
        }

        /// <summary>Turns off the disabled-state notification ("Don't show this
        /// again") by saving the flag in the loaded solution's settings.</summary>
        internal void HidePWDisabledBarForCurrentSolution()
        {
            try
            {
                if (string.IsNullOrEmpty(_pwSolutionPath) || string.IsNullOrEmpty(_pwDataDir))
                    return;
                PWSettings settings = PWSettingsStore.LoadSolution(_pwDataDir, _pwSolutionName, _pwSolutionPath)
                    ?? new PWSettings();
                settings.Startup.HideDisabledBar = true;
                PWSettingsStore.SaveSolution(settings, _pwDataDir, _pwSolutionName, _pwSolutionPath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("VA: HidePWDisabledBarForCurrentSolution failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Starts PW for the currently loaded solution and persists that intent.
        /// </summary>
        internal void EnablePWForCurrentSolution()
        {
            PersistPerSolutionStartupMode(PWStartupMode.Enabled);
            ClearDecisionForTarget(CurrentTarget);
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                await InitializePWServerAsync(forceEnable: true);
            });
        }

        /// <summary>
        /// Disables PW for the currently loaded solution and persists the choice.
        /// Stops the PW server if it is running; old per-file CI stays off.
        /// </summary>
        internal void DisablePWForCurrentSolution()
        {
            PersistPerSolutionStartupMode(PWStartupMode.Disabled);
            DisableOldPerFileCI();
            ShutdownPWServer();
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Turns PW off for the loaded solution and switches Visual Assist to the
        /// old per-file C++ inspections.
        /// </summary>
        internal void UseOldCIForCurrentSolution()
        {
            PersistPerSolutionStartupMode(PWStartupMode.DisabledUseOldCI);
            EnableOldPerFileCI();
            ShutdownPWServer();
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);
        }

        internal enum InspectionsMenuState { Unavailable, On, Off }

        /// <summary>
        /// Set Inspections top-level state for the solution that is loaded right now.
        /// </summary>
        internal InspectionsMenuState CurrentInspectionsMenuState()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(CurrentInspectionsMenuState));
            if (!PwIdentityNamesOpenSolution())
                return InspectionsMenuState.Unavailable;

            PWStartupMode? mode = CurrentSolutionStartupMode();
            if (IsCurrentSolutionWithoutCppProjects
                && mode != PWStartupMode.DisabledUseOldCI)
            {
                return InspectionsMenuState.Unavailable;
            }
            switch (mode)
            {
                case PWStartupMode.Enabled:
                case PWStartupMode.DisabledUseOldCI:
                    return InspectionsMenuState.On;
                case PWStartupMode.Disabled:
                    return InspectionsMenuState.Off;
                default:
                    return InspectionsMenuState.Unavailable;
            }
        }

        /// <summary>
        /// The last active startup mode saved for the loaded solution; null when
        /// there is none or it cannot be read.
        /// </summary>
        private PWStartupMode? LastActiveModeForCurrentSolution()
        {
            try
            {
                if (string.IsNullOrEmpty(_pwSolutionPath) || string.IsNullOrEmpty(_pwDataDir))
                    return null;
                return PWSettingsStore.LoadSolutionCached(_pwDataDir, _pwSolutionName, _pwSolutionPath)
                    ?.Startup?.LastActiveMode;
            }
            catch { return null; }
        }

        /// <summary>
        /// One-click toggle: On turns inspections off; Off restores the remembered
        /// old per-file CI, or PW when that is not remembered.
        /// </summary>
        internal void ToggleSolutionInspections()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ToggleSolutionInspections));
            switch (CurrentInspectionsMenuState())
            {
                case InspectionsMenuState.On:
                    DisablePWForCurrentSolution();
                    break;
                case InspectionsMenuState.Off:
                    if (LastActiveModeForCurrentSolution() == PWStartupMode.DisabledUseOldCI)
                        UseOldCIForCurrentSolution();
                    else
                        EnablePWForCurrentSolution();
                    break;
            }
        }

        /// <summary>
        /// Persists an explicit per-solution startup mode and marks it as an override.
        /// </summary>
        private void PersistPerSolutionStartupMode(PWStartupMode mode)
        {
            try
            {
                if (string.IsNullOrEmpty(_pwSolutionPath) || string.IsNullOrEmpty(_pwDataDir))
                    return;
                // Capture the pre-change effective mode, so a transition to Disabled
                // remembers it as the solution's last active mode.
                PWStartupMode prevMode = ResolveStartupMode(_pwDataDir, _pwSolutionName, _pwSolutionPath);
                PWSettings settings = PWSettingsStore.LoadSolution(_pwDataDir, _pwSolutionName, _pwSolutionPath)
                    ?? new PWSettings();
                settings.Startup.Overridden = true;
                settings.Startup.Mode = mode;
                if (mode == PWStartupMode.Enabled || mode == PWStartupMode.DisabledUseOldCI)
                    settings.Startup.LastActiveMode = mode;
                else if (mode == PWStartupMode.Disabled
                    && (prevMode == PWStartupMode.Enabled || prevMode == PWStartupMode.DisabledUseOldCI))
                    settings.Startup.LastActiveMode = prevMode;
                // Re-enabling clears the hidden disabled-state notification flag.
                if (mode == PWStartupMode.Enabled)
                    settings.Startup.HideDisabledBar = false;
                PWSettingsStore.SaveSolution(settings, _pwDataDir, _pwSolutionName, _pwSolutionPath);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("VA: PersistPerSolutionStartupMode failed: " + ex.Message);
            }
        }
        /// <summary>
        /// True when another instance holds the lock on the solution's database folder.
        /// </summary>
        internal static bool IsPWLockedByAnotherInstance { get; private set; }

        /// <summary>
        /// PW only: the server is a different build (protocol) than this package.
        /// </summary>
        internal static bool IsPWApiMismatch { get; private set; }

        /// <summary>
        /// Human-readable reason for the mismatch state; null when not in it.
        /// </summary>
        internal static string PWApiMismatchReason { get; private set; }

        /// <summary>
        /// True while the mismatch notice has not yet been dismissed; it is raised
        /// once per VS session.
        /// </summary>
        internal static bool IsPWApiMismatchNoticePending { get; private set; }

        /// <summary>
        /// True while the lock notification has not yet been dismissed.
        /// </summary>
        internal static bool IsPWLockNoticePending { get; private set; }
        /// <summary>True when the loaded solution's settings folder is locked by
        /// another instance.</summary>
        private bool IsSolutionDbLockedByAnotherInstance()
        {
            return IsSolutionDbLockedByAnotherInstance(
                PWSettingsStore.SolutionDir(_pwDataDir, _pwSolutionName, _pwSolutionPath));
        }

        /// <summary>Folder-taking form of IsSolutionDbLockedByAnotherInstance.</summary>
        private static bool IsSolutionDbLockedByAnotherInstance(string solutionSettingsDir)
        {
            return !string.IsNullOrEmpty(solutionSettingsDir)
                && PWDbFolders.IsLockedByAnotherInstance(solutionSettingsDir);
        }

        private async Task EnterPWApiMismatchStateAsync(int serverLevel, bool restoreOldCI, CancellationToken ct)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (ct.IsCancellationRequested)
                return;

            if (restoreOldCI)
                RestoreOldPerFileCI();

            string serverHas = serverLevel == 0
                ? "an older build than this package (it predates this check; the " +
                  "package is at protocol 8)"
                : "built against protocol " + serverLevel +
                  ", this package against 8";
            IsPWApiMismatch = true;
            PWApiMismatchReason = "Project-wide inspections are off: the server is " +
                serverHas +
                ". Restarting Visual Studio picks up a matching server; if it does " +
                "not, the VaCodeInspectionsPWServer build beside the package is " +
                "out of date." +
                (restoreOldCI ? " The old per-file engine has been turned back on meanwhile." : "");

            // Once per VS session, as a modeless ask with a single OK.
            bool raise = !_apiMismatchPrompted;
            _apiMismatchPrompted = true;
            if (raise)
                IsPWApiMismatchNoticePending = true;
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);
            if (raise)
            {
                _apiMismatchAsk = PWAsk.Ask(
                    "Project-wide inspections",
                    "The project-wide server is a different build, so inspections are " +
                    "off.",
                    new List<PWAskOption>
                    {
                        new PWAskOption("OK", DismissPWApiMismatchNotice)
                    },
                    null);
            }
        }

        private void DismissPWApiMismatchNotice()
        {
            if (!IsPWApiMismatchNoticePending)
                return;
            IsPWApiMismatchNoticePending = false;
            _apiMismatchAsk = null;
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);
        }

        private void ClearPWApiMismatchState()
        {
            if (!IsPWApiMismatch)
                return;
            IsPWApiMismatch = false;
            IsPWApiMismatchNoticePending = false;
            PWApiMismatchReason = null;
            PWAskRequest ask = _apiMismatchAsk;
            _apiMismatchAsk = null;
            PWAsk.Withdraw(ask);
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);
        }

        // ---- PW: server crash recovery ------------------------------

        /// <summary>True after an unplanned server death.</summary>
        internal static bool IsPWServerCrashed { get; private set; }

        /// <summary>Human-readable crash reason for the indicator.</summary>
        internal static string PWCrashedReason { get; private set; }

        /// <summary>True while the crashed-server notice has not yet been
        /// dismissed.</summary>
        internal static bool IsPWCrashNoticePending { get; private set; }
    }
}
