using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// The "use the PW server's results in the editor" link.
    ///
    /// With this link on, the editor's squiggles are drawn from the results the PW
    /// server already has (BufferListener.UsePwForEditorLink is the gate). The link is
    /// only active when the user prefers it and the PW server is initialized.
    ///
    /// It reacts two ways:
    ///  - a state CHANGE -- the link is switched on or off, or the server comes up or
    ///    goes away -- arrives as a PWServerStateChanged event and is handled on the
    ///    main thread (Sync);
    ///  - FRESH results while the link is on are detected by a timer that asks the
    ///    server, off the main thread, whether its results generation has moved on
    ///    (StartPolling / PollOnce).
    /// </summary>
    internal static class PWEditorLink
    {
        private static readonly IPWConfigStore _config = PWConfigStoreProvider.Create(ConfigScope);
        private static readonly SolutionPWConfigStore _solutionConfig = new SolutionPWConfigStore(ConfigScope);

        private const string ConfigScope = "Results";
        private const string EditorLinkKey = "EditorLink";

        private const string CheckersFacetKey = "Checkers";

        // Freshness poll interval, read from the same config scope; never below the minimum.
        private const string PollIntervalKey = "PollInterval_ms";
        private const int DefaultPollInterval_ms = 1500;
        private const int MinPollInterval_ms = 250;

        private static bool _initialized;

        // The solution the editor is currently drawing PW results for.
        private static string _linkedSolution;

        // Foreground dispatcher, captured at Initialize: the poll's results and the
        // server-state event are handled on the main thread.
        private static Dispatcher _uiDispatcher;
        private static DispatcherTimer _pollTimer;

        // The last results generation seen, and one status probe at a time: an
        // in-flight probe just means the next tick asks again.
        private static long _lastSeenGeneration;
        private static int _probeInFlight;

        /// <summary>
        /// Once the command is set up. A second call is a no-op. Call it from the
        /// Visual Studio main thread.
        /// </summary>
        public static void Initialize()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Initialize));
            if (_initialized)
                return;
            _initialized = true;
            _uiDispatcher = Dispatcher.CurrentDispatcher;

            VaPWClangPkg.PWServerStateChanged += OnPWServerStateChanged;
            Sync();
        }

        /// <summary>
        /// What the user asked for, independent of whether it can be acted on; on by
        /// default. Sync only activates the link when the PW server is initialized.
        /// </summary>
        public static bool Preferred
        {
            get { return _config.GetInt(EditorLinkKey, 1) != 0; }
        }

        /// <summary>Records what the user chose and applies it.</summary>
        public static void SetPreferred(bool on)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(SetPreferred));
            _config.SetInt(EditorLinkKey, on ? 1 : 0);
            Sync();
        }

        /// <summary>
        /// Works out whether the editor should use PW's results and for which solution,
        /// and repairs whatever is out of step with that. A switch on publishes the
        /// checker filter and starts the freshness poll; a switch off stops the poll and
        /// clears the cached results and the filter. The solution identity is compared
        /// case-insensitively. Either way every open document is re-parsed.
        /// </summary>
        public static void Sync()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(Sync));
            bool want = Preferred && VaPWClangPkg.IsPWServerInitialized;
            string solution = null;
            if (want && VaPWClangPkg.TryGetPwSolutionIdentity(out _, out var sig, out _))
                solution = sig;

            bool wasLinked = BufferListener.UsePwForEditorLink;
            bool switched = want != wasLinked;
            bool solutionChanged = want
                && !string.Equals(solution, _linkedSolution, StringComparison.OrdinalIgnoreCase);

            if (!switched && !solutionChanged)
                return;

            BufferListener.UsePwForEditorLink = want;
            if (want)
            {
                // The identity is recorded only once the filter in force is this
                // solution's, so a filter that could not be published is retried on
                // the next Sync.
                _linkedSolution = PublishCheckerFilter() ? solution : null;
                StartPolling();
            }
            else
            {
                _linkedSolution = null;
                StopPolling();
                PwParseResults.ClearCache();
                PwParseResults.SetCheckerFilter(null, null);
            }

            ApplyGate(switched);
        }

        /// <summary>
        /// Raises the settings-changed event when the link was switched, then re-parses
        /// every open document.
        /// </summary>
        private static void ApplyGate(bool raiseSettingsChanged)
        {
            if (raiseSettingsChanged)
            {
                try { Settings.RaiseSettingsChanged(); }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        "[PWEditorLink] RaiseSettingsChanged failed: " + ex.Message);
                }
            }

            try { BufferListener.ReparseAll(); }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "[PWEditorLink] ReparseAll failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes the panel's checker selection as the filter the link passes when
        /// it consults PW's results (PwParseResults.SetCheckerFilter).
        ///
        /// Returns false when the solution's config store is not available; the filter
        /// is cleared to all checkers then. Does NOT change UsePwForEditorLink.
        /// </summary>
        private static bool PublishCheckerFilter()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(PublishCheckerFilter));
            if (!_solutionConfig.IsAvailable)
            {
                PwParseResults.SetCheckerFilter(null, null);
                return false;
            }

            // "Show all" means no server-side restriction; otherwise the checked names
            // are stored one per line.
            bool showAll = _solutionConfig.GetInt("Facet.Checkers.ShowAll", 1) != 0;
            List<string> names = null;
            if (!showAll)
            {
                string joined = _solutionConfig.GetString("Facet.Checkers.Checked", "") ?? "";
                names = joined
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(s => s.Length > 0)
                    .ToList();
            }
            PwParseResults.SetCheckerFilter(names, null);
            return true;
        }

        /// <summary>
        /// Starts the freshness poll: creates the timer once, sets its interval from the
        /// config and restarts from generation 0, so the next tick re-parses.
        /// </summary>
        private static void StartPolling()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(StartPolling));
            if (_pollTimer == null)
            {
                _pollTimer = new DispatcherTimer(DispatcherPriority.Background);
                _pollTimer.Tick += OnPollTick;
            }
            _pollTimer.Interval = TimeSpan.FromMilliseconds(
                Math.Max(MinPollInterval_ms,
                    _config.GetInt(PollIntervalKey, DefaultPollInterval_ms)));
            _lastSeenGeneration = 0;
            _pollTimer.Start();
        }

        private static void StopPolling()
        {
            _pollTimer?.Stop();
            _lastSeenGeneration = 0;
        }

        /// <summary>Foreground tick: asks the server for its generation, off-thread.</summary>
        private static void OnPollTick(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnPollTick));
            try { PollOnce(); }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _probeInFlight, 0);
                System.Diagnostics.Trace.TraceWarning(
                    "[PWEditorLink] results poll failed: " + ex.Message);
            }
        }

        /// <summary>
        /// One status probe, off the main thread so the pipe round-trip cannot stall
        /// the editor. Skipped when the link is off (the poll stops), when no document
        /// is active, or while another probe is still in flight.
        /// </summary>
        private static void PollOnce()
        {
            if (!BufferListener.UsePwForEditorLink)
            {
                StopPolling();
                return;
            }
            if (string.IsNullOrEmpty(BufferListener.ActiveFilePath))
                return;
            if (Interlocked.CompareExchange(ref _probeInFlight, 1, 0) != 0)
                return;

            long known = _lastSeenGeneration;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                long gen = 0;
                List<string> changed = null;
                bool fullRefetch = false;
                try
                {
                    if (PWServer_client.IsServerRunning())
                    {
                        // The reply names the files changed since `known`, or asks for
                        // a full refetch.
                        GetFixDetails.ReturnValue status = PWServer_client.GetResultsGeneration(known);
                        if (status != null && status.ok)
                        {
                            gen = status.Generation;
                            changed = status.ChangedFilePaths;
                            fullRefetch = status.RequiresFullRefetch;
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        "[PWEditorLink] results probe failed: " + ex.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref _probeInFlight, 0);
                }

                if (gen == 0 || gen == known)
                    return;

                try
                {
                    _uiDispatcher?.BeginInvoke((Action)(() => OnResultsChanged(known, gen, changed, fullRefetch)));
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.TraceWarning(
                        "[PWEditorLink] could not post the results change: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Foreground handler for a fresh result set. Ignores anything that arrives
        /// after the link was switched off or that does not follow the generation this
        /// link last saw. A full refetch, the first probe or a missing delta re-parse
        /// the active document; otherwise the cache is advanced for the changed files
        /// and the active document is re-parsed only if it is among them.
        /// </summary>
        private static void OnResultsChanged(long known, long gen, List<string> changedFiles, bool requiresFullRefetch)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnResultsChanged));
            if (!BufferListener.UsePwForEditorLink || gen == 0 || _lastSeenGeneration != known)
                return;

            _lastSeenGeneration = gen;

            if (requiresFullRefetch || known == 0 || changedFiles == null)
            {
                if (requiresFullRefetch)
                    PwParseResults.ClearCache();
                ReparseActiveDocument();
                return;
            }

            var changedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in changedFiles)
            {
                if (!string.IsNullOrEmpty(p))
                    changedSet.Add(p);
            }
            PwParseResults.AdvanceGenerations(known, gen, changedSet);

            if (changedSet.Count == 0)
                return;

            // No active document -> nothing to squiggle.
            string active = BufferListener.ActiveFilePath;
            if (string.IsNullOrEmpty(active))
                return;

            string norm;
            try { norm = ParseResultsCT.NormalizePath(active); }
            catch { return; }
            if (changedSet.Contains(norm))
                ReparseActiveDocument();
        }

        private static void ReparseActiveDocument()
        {
            try { BufferListener.ReparseActive(); }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "[PWEditorLink] reparse after a results change failed: " + ex.Message);
            }
        }

        private static void OnPWServerStateChanged(object sender, EventArgs e)
        {
            // Hop to the main thread before calling any VS service.
            try
            {
                _uiDispatcher?.BeginInvoke((Action)(() =>
                {
                    try { Sync(); }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.TraceWarning(
                            "[PWEditorLink] Sync failed: " + ex.Message);
                    }
                }));
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceWarning(
                    "[PWEditorLink] could not post the state change: " + ex.Message);
            }
        }
    }
}
