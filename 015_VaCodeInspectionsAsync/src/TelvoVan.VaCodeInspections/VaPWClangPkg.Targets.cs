using EnvDTE;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using TelvoVan.VaCodeInspections.IPC;
using TelvoVan.VaCodeInspections.IPC.Messages;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;
using TelvoVan.VaCodeInspections.PW;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Manages the VA Clang PW Server lifecycle: automatic startup/shutdown, per-solution database directories.
    /// </summary>
    internal partial class VaPWClangPkg :
        IVsSolutionEvents3,
        IVsSolutionEvents2,
        IVsSolutionEvents,
        IVsSolutionEvents4,
        IVsSolutionLoadEvents,
        IVsUpdateSolutionEvents3,
        IVsTrackProjectDocumentsEvents2,
        IVsRunningDocTableEvents,
        IVsRunningDocTableEvents4
    {
        // CurrentTarget follows the active solution configuration's target; DbTarget is the target the
        // open database really holds.
        internal static string CurrentTarget { get; private set; }
        internal static bool IsTargetLocked { get; private set; }
        internal static string OriginTarget { get; private set; }
        internal static string DbTarget { get; private set; }
        /// <summary>True when the "Target Change = Disable" policy applies to the current target.</summary>
        internal static bool IsCurrentTargetDisabled { get; private set; }

        internal void AdviseConfigChangeEvents()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AdviseConfigChangeEvents));
            if (Package.GetGlobalService(typeof(SVsSolutionBuildManager)) is IVsSolutionBuildManager3 buildManager)
            {
                buildManager.AdviseUpdateSolutionEvents3(this, out _updateSlnEventsCookie);
            }
        }

        internal void UnadviseConfigChangeEvents()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(UnadviseConfigChangeEvents));
            if (_updateSlnEventsCookie == 0)
            {
                return;
            }
            if (Package.GetGlobalService(typeof(SVsSolutionBuildManager)) is IVsSolutionBuildManager3 buildManager)
            {
                buildManager.UnadviseUpdateSolutionEvents3(_updateSlnEventsCookie);
            }
            _updateSlnEventsCookie = 0;
        }

        // IVsUpdateSolutionEvents3: fires when the active solution configuration or platform changes.
        public int OnBeforeActiveSolutionCfgChange(IVsCfg pOldActiveSlnCfg, IVsCfg pNewActiveSlnCfg)
        {
            return VSConstants.S_OK;
        }

        public int OnAfterActiveSolutionCfgChange(IVsCfg pOldActiveSlnCfg, IVsCfg pNewActiveSlnCfg)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OnAfterActiveSolutionCfgChange));
            HandleTargetChange(PWTarget.Current());
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Builds an <see cref="IpcConfiguration"/> from the effective compilation options.
        /// </summary>
        private static IpcConfiguration CompilationOptionsToIpcConfiguration(CompilationOptions opts, string configName)
        {
            return new IpcConfiguration
            {
                Name = configName,
                SystemIncludeDirs = opts.SystemIncludeDirs,
                UserIncludeDirs = opts.UserIncludeDirs,
                ForcedIncludes = opts.ForcedIncludes,
                Defines = opts.Defines,
                SourceDirs = opts.SourceDirs,
                PlatformToolset = opts.PlatformToolset,
                VSVer = opts.VSVer,
                SuppressErrors = opts.SuppressErrors,
                EnableWarnings = opts.EnableWarnings,
                EnableProfiling = opts.EnableProfiling,
                Is64Bit = opts.Is64Bit,
                IsManaged = opts.IsManaged,
                CompileAsC = opts.CompileAsC,
                CppStd = opts.CppStd == 0 ? (int?)null : opts.CppStd,
                Target = ExtractTarget(opts.Flags),
                NoStdInc = opts.Flags != null && opts.Flags.Contains("-nostdinc"),
                StdafxH = opts.stdafx_h,
                UTF8IfNoBom = opts.UTF8IfNoBom,
                ExtensionlessFileIsHeader = opts.ExtensionlessFileIsHeader,
                ExtHeader = string.IsNullOrEmpty(opts.ExtHeader) ? null : opts.ExtHeader,
            };
        }

        /// <summary>
        /// Stable string key covering the content-relevant fields of an already-converted wire configuration.
        /// </summary>
        private static string GetConfigurationContentKey(IpcConfiguration c)
        {
            return string.Join("\0",
                c.SystemIncludeDirs, c.UserIncludeDirs, c.ForcedIncludes, c.Defines,
                c.SourceDirs, c.PlatformToolset, c.VSVer,
                c.SuppressErrors, c.EnableWarnings, c.EnableProfiling, c.Is64Bit, c.IsManaged,
                c.CompileAsC, c.CppStd, c.Target, c.NoStdInc, c.StdafxH,
                c.UTF8IfNoBom, c.ExtensionlessFileIsHeader, c.ExtHeader);
        }

        /// <summary>
        /// Extracts the value of a "-target" flag from a ';'-joined options string, if present.
        /// </summary>
        private static string ExtractTarget(string flags)
        {
            if (string.IsNullOrEmpty(flags))
            {
                return null;
            }
            string[] tokens = flags.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < tokens.Length - 1; i++)
            {
                if (tokens[i] == "-target")
                {
                    return tokens[i + 1];
                }
            }
            return null;
        }

        private static bool IsSourceExtension(string ext)
        {
            return ext == ".cpp" || ext == ".cxx" || ext == ".cc" || ext == ".c" || ext == ".ixx";
        }

        private static bool IsHeaderExtension(string ext)
        {
            return ext == ".h" || ext == ".hpp" || ext == ".hxx" || ext == ".hh" || ext == ".inl";
        }

        #region Build target tracking

        private bool IsPWEnabledForSolution()
        {
            return CurrentSolutionStartupMode() == PWStartupMode.Enabled;
        }

        /// <summary>
        /// Reads the target-change state of the current solution.
        /// </summary>
        private static PWTargetStateGroup LoadTargetState()
        {
            try
            {
                if (string.IsNullOrEmpty(_pwSolutionPath) || string.IsNullOrEmpty(_pwDataDir))
                {
                    return new PWTargetStateGroup();
                }
                PWSettings sol = PWSettingsStore.LoadSolution(_pwDataDir, _pwSolutionName, _pwSolutionPath);
                return sol?.TargetState ?? new PWTargetStateGroup();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("VA: LoadTargetState failed: " + ex.Message);
                return new PWTargetStateGroup();
            }
        }

        /// <summary>
        /// Applies a change to the solution's target-change state and writes it back.
        /// </summary>
        private static void UpdateTargetState(Action<PWTargetStateGroup> mutate)
        {
            try
            {
                if (string.IsNullOrEmpty(_pwSolutionPath) || string.IsNullOrEmpty(_pwDataDir))
                {
                    return;
                }
                PWSettings sol = PWSettingsStore.LoadSolution(_pwDataDir, _pwSolutionName, _pwSolutionPath);
                if (sol == null)
                {
                    sol = new PWSettings();
                }
                if (sol.TargetState == null)
                {
                    sol.TargetState = new PWTargetStateGroup();
                }
                mutate(sol.TargetState);
                PWSettingsStore.SaveSolution(sol, _pwDataDir, _pwSolutionName, _pwSolutionPath);
                NotifyPWOverridesReloaded();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("VA: UpdateTargetState failed: " + ex.Message);
            }
        }

        /// <summary>
        /// What to do when the current target has no immediate answer: the solution's remembered
        /// decision for that target, its own database when it is the origin target, or the stored default.
        /// </summary>
        private static PWTargetChangePolicy ResolveTargetPolicy(string target)
        {
            PWTargetStateGroup state = LoadTargetState();
            var stored = state.DecisionFor(target);
            if (stored.HasValue)
            {
                return stored.Value;
            }
            if (PWTarget.IsSame(target, state.OriginTarget))
            {
                // The database was built for this target: open it without asking or rebuilding.
                return PWTargetChangePolicy.SeparateDb;
            }
            try
            {
                return PWSettingsStore.EffectiveForCurrentSolution().TargetChange.Policy;
            }
            catch
            {
                return PWTargetChangePolicy.Ask;
            }
        }

        /// <summary>
        /// A new solution starts with no target state; reset the in-memory tracking so the previous
        /// solution's target cannot leak into it.
        /// </summary>
        internal static void ResetTargetStateForSolutionClose()
        {
            CurrentTarget = string.Empty;
            _appliedTarget = string.Empty;
            OriginTarget = string.Empty;
            DbTarget = string.Empty;
            _targetSubDir = null;
            IsTargetLocked = false;
            IsCurrentTargetDisabled = false;
            _targetAskPending = false;
            _targetRestartAgain = false;
        }

        /// <summary>
        /// Drops the remembered decision for one build target.
        /// </summary>
        internal static void ClearDecisionForTarget(string target)
        {
            if (string.IsNullOrEmpty(target))
            {
                return;
            }
            UpdateTargetState(s => s.ClearDecision(target));
            if (PWTarget.IsSame(target, CurrentTarget))
            {
                IsCurrentTargetDisabled = false;
            }
        }

        /// <summary>
        /// Synchronous, main-thread preparation just before the server is started: picks up the target
        /// the active solution configuration actually holds, establishes this solution's origin target on
        /// first contact and resolves which sub-folder the database goes into.
        /// </summary>
        internal void PrepareTargetForServerStart()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(PrepareTargetForServerStart));
            CurrentTarget = PWTarget.Current();
            _appliedTarget = CurrentTarget;
            _targetAskPending = false;
            PWTargetStateGroup state = LoadTargetState();
            OriginTarget = state.OriginTarget ?? string.Empty;
            if (string.IsNullOrEmpty(OriginTarget) && !string.IsNullOrEmpty(CurrentTarget))
            {
                OriginTarget = CurrentTarget;
                string origin = OriginTarget;
                UpdateTargetState(s => { s.OriginTarget = origin; });
            }
            PWTargetChangePolicy policy = state.DecisionFor(CurrentTarget).GetValueOrDefault(PWTargetChangePolicy.Ask);
            _targetSubDir = WantedSubDirFor(CurrentTarget, policy);
            DbTarget = _targetSubDir == null ? OriginTarget : CurrentTarget;
            IsCurrentTargetDisabled = (policy == PWTargetChangePolicy.Disable);
            IsTargetLocked = (policy == PWTargetChangePolicy.LockCurrent) && !PWTarget.IsSame(CurrentTarget, DbTarget);
        }

        /// <summary>
        /// The sub-folder a target's database lives in: its own folder when the target gets a separate
        /// database, none otherwise.
        /// </summary>
        private static string WantedSubDirFor(string target, PWTargetChangePolicy policy)
        {
            if (policy != PWTargetChangePolicy.SeparateDb)
            {
                return null;
            }
            return PWTarget.SubDir(target, OriginTarget);
        }

        private static bool SameSubDir(string a, string b)
        {
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        internal static string TargetSubDirForServer
        {
            get { return _targetSubDir; }
        }

        /// <summary>
        /// The directory of the database the current target's files go to right now.
        /// </summary>
        internal static string CurrentTargetDbDir()
        {
            if (!IsPWServerInitialized ||
                !TryGetPwSolutionIdentity(out string slnName, out string slnPath, out string dataDir))
            {
                return null;
            }
            return PWSettingsStore.TargetDbDir(dataDir, slnName, slnPath, _targetSubDir);
        }

        /// <summary>
        /// The active configuration's target changed: resync on the already-applied target, or apply
        /// or ask the target policy for the new one.
        /// </summary>
        private void HandleTargetChange(string newTarget)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(HandleTargetChange));
            if (_solutionClosing ||
                string.IsNullOrEmpty(_pwSolutionPath) || string.IsNullOrEmpty(_pwDataDir))
            {
                return;
            }
            if (string.IsNullOrEmpty(newTarget))
            {
                return;
            }
            if (PWTarget.IsSame(newTarget, _appliedTarget))
            {
                // Back on the already-applied target: resync in case anything changed underneath.
                if (CanSendToPWServer)
                {
                    SendSolutionToPWServer(false);
                }
                return;
            }
            CurrentTarget = newTarget;
            if (!IsPWEnabledForSolution())
            {
                return;   // the solution may still become enabled, and then must use this target
            }
            if (_targetSubDir == null && IsPWServerInitialized)
            {
                if (_awaitingInitialIncludeAnswer)
                {
                    // The first parsing pass is being set up: re-home it to the target the build
                    // actually registered instead of asking the user.
                    MoveOriginToCurrentTarget();
                    return;
                }
                if (_pendingInitialIncludeAsk)
                {
                    // That question has not even been asked yet.
                    return;
                }
            }
            ApplyOrAskForTarget(newTarget, false);
        }

        /// <summary>
        /// Asks the user for the target's policy, or applies the resolved decision right away.
        /// </summary>
        private void ApplyOrAskForTarget(string target, bool afterReset)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ApplyOrAskForTarget));
            PWTargetChangePolicy policy = afterReset ? PWTargetChangePolicy.Ask : ResolveTargetPolicy(target);
            if (policy == PWTargetChangePolicy.Ask)
            {
                if (!afterReset && _serverDbIsEmpty && _targetSubDir == null && IsPWServerInitialized)
                {
                    // Nothing is parsed yet: treat the new target as the database's target and do not
                    // bother the user.
                    MoveOriginToCurrentTarget();
                    return;
                }
                if (!_targetAskPending)
                {
                    _targetAskPending = true;
                    AskTargetPolicy(target, afterReset);
                }
                return;
            }
            ApplyTargetPolicy(policy, target);
        }

        /// <summary>
        /// Applies a policy for the current (already set) target: opens the target's own database,
        /// freezes the current one, parses everything for the current target, or turns the plug-in
        /// off for it.
        /// </summary>
        private void ApplyTargetPolicy(PWTargetChangePolicy policy, string newTarget)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ApplyTargetPolicy));
            _appliedTarget = newTarget;
            CurrentTarget = newTarget;
            if (!string.IsNullOrEmpty(newTarget) && policy != PWTargetChangePolicy.ReparseAll)
            {
                PWTargetChangePolicy? stored = LoadTargetState().DecisionFor(newTarget);
                if (!(stored == policy))
                {
                    UpdateTargetState(s => s.SetDecision(newTarget, policy));
                }
            }
            IsCurrentTargetDisabled = (policy == PWTargetChangePolicy.Disable);
            bool wasLocked = IsTargetLocked;
            IsTargetLocked = false;
            Trace.WriteLine(string.Format(
                "VA: target changed to '{0}' (open database is '{1}', origin '{2}'), policy {3}",
                newTarget, DbTarget, OriginTarget, policy));
            if (!IsPWEnabledForSolution())
            {
                return;
            }
            if (policy == PWTargetChangePolicy.Disable)
            {
                ShutdownPWServerForTarget();
                return;
            }
            if (policy == PWTargetChangePolicy.ReparseAll)
            {
                ClaimDatabaseForTarget(newTarget);
            }
            bool subDirChanged = !SameSubDir(WantedSubDirFor(newTarget, policy), _targetSubDir);
            if (subDirChanged || !IsPWServerInitialized)
            {
                RestartServerForTarget(subDirChanged ? newTarget : null);
                return;
            }
            if (policy == PWTargetChangePolicy.LockCurrent)
            {
                IsTargetLocked = !PWTarget.IsSame(newTarget, DbTarget);
                if (!IsTargetLocked)
                {
                    if (wasLocked)
                        System.Diagnostics.Trace.WriteLine("VA: back on the database's own target - unfreezing and resyncing");
                    SendSolutionToPWServer(false);   // back to the database's own target: refresh just in case
                }
            }
            else
            {
                SendSolutionToPWServer(false);
            }
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Records that the solution's main database now holds this target's analysis.
        /// </summary>
        private void ClaimDatabaseForTarget(string newTarget)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ClaimDatabaseForTarget));
            if (string.IsNullOrEmpty(newTarget) || PWTarget.IsSame(newTarget, OriginTarget))
            {
                return;
            }
            System.Diagnostics.Trace.WriteLine("VA: the solution's database now holds '" + newTarget + "' (was '" + OriginTarget + "')");
            OriginTarget = newTarget;
            DbTarget = newTarget;
            UpdateTargetState(s => { s.OriginTarget = newTarget; });
            if (TryGetPwSolutionIdentity(out string slnName, out string slnPath, out string dataDir))
            {
                PWDbFolders.WriteTargetMarker(PWSettingsStore.TargetDbDir(dataDir, slnName, slnPath, null), newTarget);
            }
        }

        /// <summary>
        /// First contact with a target: the current target the build registered becomes this
        /// solution's origin target — its database resides in the solution folder.
        /// </summary>
        internal void MoveOriginToCurrentTarget()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(MoveOriginToCurrentTarget));
            string current = PWTarget.Current();
            if (string.IsNullOrEmpty(current))
            {
                return;
            }
            if (_targetSubDir != null)
            {
                return;   // already on a target sub-folder
            }
            CurrentTarget = current;
            _appliedTarget = current;
            IsTargetLocked = false;
            ClaimDatabaseForTarget(current);
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Stops the server for a disabled target.
        /// </summary>
        private void ShutdownPWServerForTarget()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShutdownPWServerForTarget));
            DisableOldPerFileCI();
            ShutdownPWServer();
            PWServerStateChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Stops the database-holding server and starts another one - in the current target's own
        /// database sub-folder for a separate database, in the original database otherwise - then resyncs.
        /// </summary>
        private void RestartServerForTarget(string switchingTo)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(RestartServerForTarget));
            if (switchingTo != null)
            {
                PWStatusBar.ShowMessage("Switching to the database for " +
                    PWTarget.Display(switchingTo) + "…", false);
            }
            if (_targetRestartRunning)
            {
                _targetRestartAgain = true;
                return;
            }
            _targetRestartRunning = true;
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    _targetRestartAgain = false;
                    string solution = _pwSolutionPath;
                    if (IsPWServerInitialized && !(await StopServerForFileOpAsync()))
                    {
                        System.Diagnostics.Trace.WriteLine("VA: target switch - server did not stop in time; starting anyway");
                    }
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    if (!string.Equals(solution, _pwSolutionPath, StringComparison.OrdinalIgnoreCase) ||
                        !PwIdentityNamesOpenSolution())
                    {
                        System.Diagnostics.Trace.WriteLine("VA: target switch - the solution changed while the server stopped; not starting");
                        return;
                    }
                    await InitializePWServerAsync(true);
                }
                finally
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    _targetRestartRunning = false;
                    if (_targetRestartAgain)
                    {
                        RestartServerForTarget(null);
                    }
                }
            });
        }

        /// <summary>
        /// The "Build target changed" / "Build target" question with per-target options:
        /// separate database, freeze results, reparse everything, disable for this target.
        /// </summary>
        private void AskTargetPolicy(string newTarget, bool afterReset)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AskTargetPolicy));
            string dbNow = PWTarget.Display(DbTarget);
            string newDisplay = PWTarget.Display(newTarget);
            var remember = new PWAskCheckbox("Set as the default for this solution's other targets");
            var options = new List<PWAskOption>
            {
                new PWAskOption("Separate database", () =>
                    AnswerTargetPolicy(PWTargetChangePolicy.SeparateDb, newTarget, remember)),
                new PWAskOption("Freeze results", () =>
                    AnswerTargetPolicy(PWTargetChangePolicy.LockCurrent, newTarget, remember)),
                new PWAskOption("Reparse everything", () =>
                    AnswerTargetPolicy(PWTargetChangePolicy.ReparseAll, newTarget, remember)),
                new PWAskOption("Turn off here", () =>
                    AnswerTargetPolicy(PWTargetChangePolicy.Disable, newTarget, remember)),
            };
            PWAsk.Ask(afterReset ? "Build target" : "Build target changed",
                "Project-wide inspection results were built for " + dbNow +
                ". What should " + newDisplay + " use?",
                options, remember);
        }

        private void AnswerTargetPolicy(PWTargetChangePolicy policy, string newTarget, PWAskCheckbox remember)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(AnswerTargetPolicy));
            _targetAskPending = false;
            if (_solutionClosing || string.IsNullOrEmpty(_pwSolutionPath))
            {
                System.Diagnostics.Trace.WriteLine("VA: target policy answered after the solution went away - discarded");
                return;
            }
            string current = PWTarget.Current();
            if (string.IsNullOrEmpty(current))
            {
                current = newTarget;
            }
            if (remember != null && remember.Checked)
            {
                RememberForSolution(delegate (PWSettings solution, PWSettings base_) {
                    solution.TargetChange.Overridden = true;
                    solution.TargetChange.Policy = policy;
                });
            }
            ApplyTargetPolicy(policy, current);
        }

        /// <summary>
        /// Re-resolves the target-change decision for the current target — drops the remembered
        /// decision, unfreezes and asks again.
        /// </summary>
        internal void ResetCurrentTarget()
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ResetCurrentTarget));
            string target = CurrentTarget;
            if (string.IsNullOrEmpty(target))
            {
                return;
            }
            UpdateTargetState(s => s.ClearDecision(target));
            IsTargetLocked = false;
            IsCurrentTargetDisabled = false;
            _targetAskPending = false;
            System.Diagnostics.Trace.WriteLine("VA: target '" + target + "' reset");
            ApplyOrAskForTarget(target, true);
        }

        #endregion

        #region Database operations: export / backup / reset / replace

        internal static event Action<string, bool> DbOpStatus;

        private static void ReportDbOp(string message, bool isError = false)
        {
            Trace.WriteLine("VA: DbOp: " + message);
            try
            {
                DbOpStatus?.Invoke(message, isError);
            }
            catch { }
        }

        /// <summary>
        /// Path of the currently open database file.
        /// </summary>
        private string CurrentSolutionDbPath()
        {
            string dbDir = CurrentTargetDbDir();
            return string.IsNullOrEmpty(dbDir) ? null : Path.Combine(dbDir, PwciDbFileName);
        }

        /// <summary>
        /// Fire-and-forget: export the open solution's database to targetPath.
        /// </summary>
        internal void BeginExportDb(string targetPath)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () => await ExportDbAsync(targetPath));
        }

        /// <summary>
        /// Fire-and-forget: back up the solution database.
        /// </summary>
        internal void BeginBackupDb()
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () => await BackupDbAsync());
        }

        /// <summary>
        /// Fire-and-forget: optionally back up, then clear the database.
        /// </summary>
        internal void BeginResetDb(bool backUpFirst)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () => await ResetDbAsync(backUpFirst));
        }

        /// <summary>
        /// Fire-and-forget: replace the database from a source file.
        /// </summary>
        internal void BeginReplaceDb(string sourceFile, bool isClone)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () => await ReplaceDbAsync(sourceFile, isClone));
        }

        /// <summary>
        /// Export the solution database over IPC.
        /// </summary>
        private async Task ExportDbAsync(string targetPath)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (!CanSendToPWServer)
            {
                ReportDbOp("Export: server not running.", isError: true);
                return;
            }
            ReportDbOp("Exporting database…");
            ExportDb.ReturnValue result = await Task.Run(() =>
            {
                try
                {
                    return PWServer_client.ExportDb(targetPath);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("VA: ExportDb failed: " + ex.Message);
                    return null;
                }
            });
            if (result != null && result.ok)
            {
                ReportDbOp("Exported to " + targetPath);
            }
            else
            {
                ReportDbOp("Export failed: " + (result?.error ?? "no response"), isError: true);
            }
        }

        /// <summary>
        /// Back up the open solution database over IPC; returns whether the backup was written.
        /// </summary>
        private async Task<bool> BackupDbAsync()
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            if (!CanSendToPWServer)
            {
                ReportDbOp("Backup: server not running.", isError: true);
                return false;
            }
            ReportDbOp("Backing up database…");
            BackupDb.ReturnValue result = await Task.Run(() =>
            {
                try
                {
                    return PWServer_client.BackupDb();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("VA: BackupDb failed: " + ex.Message);
                    return null;
                }
            });
            bool ok = result != null && result.ok;
            ReportDbOp(ok ? "Backed up to " + Path.GetFileName(result.BackupPath) : "Backup failed: " + (result?.error ?? "no response"),
                       isError: !ok);
            return ok;
        }

        /// <summary>
        /// Reset the solution database over IPC.
        /// </summary>
        private async Task ResetDbAsync(bool backUpFirst)
        {
            if (backUpFirst)
            {
                if (!(await BackupDbAsync()))
                {
                    ReportDbOp("Reset cancelled: the backup failed. Reset again without the backup to go ahead.", isError: true);
                    return;
                }
            }
            await ClearDbAsync();
        }

        #endregion
    }
}
