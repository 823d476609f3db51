/*
 * Keeps a background inspection server in step with the IDE. It resets or replaces the server's
 * database file by stopping the server, changing files off the calling thread, and then
 * reinitializing the server. A 1.5 s dispatcher timer polls the server for fan-out questions and
 * raises them as prompts. Unsaved editor text and saved-file notices are batched behind one-shot
 * timers. Project add, remove and rename events are collected as COM identities and sent as one
 * incremental update after a quiet period. Thread-pool threads do the IPC, and the main thread
 * does the IDE and DTE work. Shared state is guarded by _bufferLock, _saveLock and _pendingLock.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using TelvoVan.VaCodeInspections.IPC;
using TelvoVan.VaCodeInspections.IPC.Messages;
using TelvoVan.VaCodeInspections.PW;
using BufferEntry = TelvoVan.VaCodeInspections.IPC.Messages.PWServer.BufferEntry;
using FanoutQuestionDto = TelvoVan.VaCodeInspections.IPC.Messages.PWServer.FanoutQuestionDto;
using GetFanoutQuestions = TelvoVan.VaCodeInspections.IPC.Messages.PWServer.GetFanoutQuestions;
using DTETextPoint = EnvDTE.TextPoint;

namespace TelvoVan.VaCodeInspections
{
    internal partial class VaPWClangPkg : IVsSolutionEvents3, IVsSolutionEvents2, IVsSolutionEvents, IVsSolutionEvents4, IVsSolutionLoadEvents, IVsUpdateSolutionEvents3, IVsTrackProjectDocumentsEvents2, IVsRunningDocTableEvents, IVsRunningDocTableEvents4
    {
        #region PW Server client (#pw-clang)

        /// <summary>
        /// Runs in this order: stop the server, delete the database and its companion files,
        /// reclaim the database for the target, forget parse results, reinitialize. Failure is
        /// judged only by whether the main file still exists afterwards, because TryDelete swallows
        /// its errors.
        /// </summary>
        private async Task ClearDbAsync() {
            string? db = CurrentSolutionDbPath();
            if (db == null) { ReportDbOp("Reset: no solution.", true); return;
            }
            ReportDbOp("Clearing database…");
            // A stop that times out does not abort the reset. If the server still holds the file,
            // the deletion fails quietly and is reported through cleared below.
            bool stopped = await StopServerForFileOpAsync();
            if (!stopped) { ReportDbOp("Reset: server did not stop in time; trying anyway…", true);
            }
            // File work runs on the thread pool. The lambda returns true only when the main
            // database file is gone, so a locked file becomes "Reset may have failed" rather than
            // an exception.
            bool cleared = await Task.Run(() => {
                DeleteDbFiles(db, includeMainFile: true);
                return !File.Exists(db);
            });
            // The fresh DB holds no target claim — reclaim it for the current target.
            ClaimClearedDatabaseForCurrentTarget();
            // Drop recorded parse results so init re-inspects against the cleared database.
            ForgetParsedCheckers();
            // Reinitialization runs even when deletion failed, so the server is restarted in
            // either case.
            await InitializePWServerAsync(forceEnable: true);
            ReportDbOp(cleared ? "Database cleared." : "Reset may have failed (file still locked).", !cleared);
        }

        /// <summary>
        /// isClone only changes the word used in messages ("Clone" or "Import"). Both modes copy
        /// sourceFile over the current solution's database path.
        /// </summary>
        private async Task ReplaceDbAsync(string? sourceFile, bool isClone) {
            string what = isClone ? "Clone" : "Import";
            if (string.IsNullOrEmpty(sourceFile) || !File.Exists(sourceFile)) { ReportDbOp(what + ": source file not found.", true);
                return;
            }
            string? db = CurrentSolutionDbPath();
            if (db == null) { ReportDbOp(what + ": no solution.", true);
                return;
            }
            // Full paths are compared case-insensitively, so a relative or differently cased path
            // to the current database is rejected before its companion files are deleted and it is
            // copied onto itself.
            if (string.Equals(Path.GetFullPath(sourceFile), Path.GetFullPath(db), StringComparison.OrdinalIgnoreCase)) {
                ReportDbOp(what + ": source is the current database.", true);
                return;
            }
            ReportDbOp(what + ": replacing database…");
            bool stopped = await StopServerForFileOpAsync();
            if (!stopped) { ReportDbOp(what + ": server did not stop in time; trying anyway…", true);
            }
            // Any exception is returned as a value instead of being thrown. This lets the reclaim
            // and reinitialization below still run, and the failure is reported only after the
            // server is back.
            Exception? copyEx = await Task.Run<Exception?>(() => {
                try { Directory.CreateDirectory(Path.GetDirectoryName(db)!);
                    // Only the -wal, -shm and -journal companions are removed here. The main file
                    // is overwritten by the copy, so no leftover companion of the old database
                    // stays beside the new one.
                    DeleteDbFiles(db, includeMainFile: false);
                    // Clone/import is always into the current solution's DB path; paths are rebased on init.
                    File.Copy(sourceFile, db, overwrite: true);
                    return null;
                }
                catch (Exception ex) { return ex; }
            });
            // Reclaim the replaced DB for the current target and forget its recorded
            // parse results, so init re-inspects everything.
            ClaimClearedDatabaseForCurrentTarget();
            // Forgetting parse results and reinitializing happen even when the copy failed, so the
            // server always restarts on whatever file is now at db.
            ForgetParsedCheckers();
            await InitializePWServerAsync(forceEnable: true);
            if (copyEx != null) {
                ReportDbOp(what + " failed: " + copyEx.Message, true);
            } else {
                ReportDbOp(what + " complete. Paths are rebased on init; any remaining differences reparse.");
            }
        }

        /// <summary>Reclaim a cleared or replaced database for the current target
        /// (only when no target sub-directory is used for the server).</summary>
        private void ClaimClearedDatabaseForCurrentTarget()
        {
            // When the server uses a target sub-directory, no claim is written. Otherwise the
            // fresh or copied database is claimed for CurrentTarget.
            if (TargetSubDirForServer == null)
                ClaimDatabaseForTarget(CurrentTarget);
        }

        /// <summary>Shut the server down and wait until it stops running.</summary>
        private async Task<bool> StopServerForFileOpAsync()
        {
            // Waits at most 30 polls of 150 ms (4.5 s), then 200 ms more, so the worst case is
            // about 4.7 s. Returns false only if the final check still sees the server running; an
            // exception on that check counts as stopped.
            ShutdownPWServer();
            for (int i = 0; i < 30 && PWServer_client.IsServerRunning(); i++)
                await Task.Delay(150);
            await Task.Delay(200); // settle time
            try { return !PWServer_client.IsServerRunning(); } catch { return true; }
        }

        /// <summary>
        /// The companion files are always deleted, and the main file only when includeMainFile is
        /// true. Each deletion is independent, so one locked file does not stop the others.
        /// </summary>
        private static void DeleteDbFiles(string dbPath, bool includeMainFile)
        {
            foreach (string suffix in new[] { "-wal", "-shm", "-journal" })
                TryDelete(dbPath + suffix);
            if (includeMainFile)
                TryDelete(dbPath);
        }

        /// <summary>
        /// Errors are only traced, never thrown. Callers that need to know the outcome must check
        /// File.Exists themselves, as ClearDbAsync does.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"VA: delete '{path}' failed: {ex.Message}"); }
        }

        /// <summary>Poll the server for fan-out questions while the PW server is initialized.
        /// The IPC call itself runs off the UI thread.</summary>
        private void StartFanoutPolling()
        {
            // A DispatcherTimer raises Tick on the dispatcher of the thread that created it, at
            // Background priority. OnFanoutPollTick therefore starts on that thread and moves the
            // IPC call to the pool.
            _fanoutTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(1500)
            };
            _fanoutTimer.Tick += OnFanoutPollTick;
            _fanoutTimer.Start();
        }

        private void StopFanoutPolling()
        {
            // Dropping the timer reference lets StartFanoutPolling create a new one later.
            _fanoutTimer?.Stop();
            _fanoutTimer = null;
            // Quitting mid-ask must abandon the ask.
            _pendingInitialIncludeAsk = false;
            _awaitingInitialIncludeAnswer = false;
        }

        private void OnFanoutPollTick(object? sender, EventArgs e)
        {
            // _fanoutPollInProgress stops polls from overlapping. A tick is skipped while the
            // previous IPC call is still out. The flag is cleared in finally right after that
            // call, before its result is acted on.
            if (!IsPWServerInitialized || _fanoutPollInProgress) return;
            _fanoutPollInProgress = true;
            // The epoch is captured before the IPC call. Questions are shown only if it is
            // unchanged when the main thread handles them, so answers from a server that was
            // restarted meanwhile are dropped.
            int epoch = Volatile.Read(ref _pwServerEpoch);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                GetFanoutQuestions.ReturnValue? result = null;
                bool serverDead = false;
                try
                {
                    // A server that is no longer running is treated as a crash and handled on the
                    // main thread. An IPC exception is only traced, leaves result null, and ends
                    // the tick quietly.
                    if (PWServer_client.IsServerRunning())
                        result = PWServer_client.GetFanoutQuestions();
                    else
                        serverDead = true;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine($"VA: [fanoutPoll] GetFanoutQuestions failed: {ex.Message}");
                }
                finally { _fanoutPollInProgress = false; }
                if (serverDead)
                {
                    _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(CancellationToken.None);
                        HandlePWServerCrash();
                    });
                    return;
                }

                if (result == null) return;
                // Written from the pool thread on every successful poll, whatever else the poll
                // contains.
                _serverDbIsEmpty = result.SolutionIsFirstEver;
                bool dbLocked = result.DbLockedByAnother;
                bool hasQuestions = result.Questions != null && result.Questions.Count > 0;
                // The initial ask is due only while it is pending and the server reports bootstrap
                // complete. It is then split: a first-ever solution shows the include prompt, and
                // a reopened solution takes the driftSend path.
                bool initialAskDue = _pendingInitialIncludeAsk && result.BootstrapComplete;
                bool showInitialAsk = initialAskDue && result.SolutionIsFirstEver;
                // Reopened solution: re-send the solution, or apply/ask for a changed target.
                bool driftSend = initialAskDue && !result.SolutionIsFirstEver;
                // When there is nothing to act on, no main-thread hop is scheduled. Most ticks end
                // here.
                if (!dbLocked && !hasQuestions && !showInitialAsk && !driftSend) return;
                _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    try
                    {
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(CancellationToken.None);
                        // A database locked by another instance takes precedence: the locked state
                        // is entered, and any questions from this poll are not shown.
                        if (dbLocked)
                        {
                            if (!IsPWServerInitialized) return;
                            EnterDbLockedState(stopServer: true);
                            return;
                        }
                        // The pending flag is checked again on the main thread because it may have
                        // been cleared since the pool thread read it. While the solution is still
                        // opening, nothing is cleared, so the next tick retries the ask.
                        bool solutionOpening = IsSolutionStillOpening;
                        if (showInitialAsk && _pendingInitialIncludeAsk && !solutionOpening)
                        {
                            _pendingInitialIncludeAsk = false;
                            _awaitingInitialIncludeAnswer = true;
                            ShowInitialIncludeAsk();
                        }
                        else if (driftSend && _pendingInitialIncludeAsk && !solutionOpening)
                        {
                            _pendingInitialIncludeAsk = false;
                            // If the current target is non-empty and differs from _appliedTarget,
                            // it is applied or asked about. Otherwise the solution is simply sent
                            // again with reparse allowed.
                            string latch = PWTarget.Current();
                            if (!string.IsNullOrEmpty(latch) && !PWTarget.IsSame(latch, _appliedTarget))
                                ApplyOrAskForTarget(latch, afterReset: false);
                            else
                                SendSolutionToPWServer(suppressReparse: false);
                        }
                        // Questions are shown after any ask or target handling, and only while the
                        // server is initialized and the epoch still matches the one captured
                        // before the call.
                        if (hasQuestions && IsPWServerInitialized && epoch == Volatile.Read(ref _pwServerEpoch))
                        {
                            foreach (var q in result.Questions!) ShowFanoutQuestion(q);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine($"VA: [fanoutPoll] surface failed: {ex.Message}");
                    }
                });
            }, null);
        }

        /// <summary>
        /// Questions are deduplicated by Id through _shownFanoutQuestions, which stores the handle
        /// returned by PWAsk.Ask. The same question returned by later polls is therefore shown
        /// once. The options map to actions 0 (now), 1 (on save) and 2 (ignore).
        /// </summary>
        private void ShowFanoutQuestion(FanoutQuestionDto q)
        {
            if (q == null || _shownFanoutQuestions.ContainsKey(q.Id)) return;
            int qid = q.Id;
            var options = new List<PWAskOption>
            { new PWAskOption("Reparse now",   () => AnswerFanout(qid, 0)),
              new PWAskOption("Reparse on save", () => AnswerFanout(qid, 1)),
              new PWAskOption("Ignore",        () => AnswerFanout(qid, 2)) };
            _shownFanoutQuestions[qid] = PWAsk.Ask(
                "Project-wide inspections",
                q.Description ?? "A header change affects many files.",
                options, null);
        }

        /// <summary>
        /// The answer is sent on the thread pool so the prompt callback does not block on IPC. It
        /// is silently dropped if the server cannot take messages.
        /// </summary>
        private static void AnswerFanout(int id, int action)
        {
            if (!CanSendToPWServer) return;
            ThreadPool.QueueUserWorkItem(_ => {
                try { PWServer_client.AnswerFanoutQuestion(id, action); }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"VA: [fanoutPoll] AnswerFanoutQuestion failed: {ex.Message}"); }
            }, null);
        }

        // ============ buffer channel ============
        // Only unsaved (dirty) text editors are streamed to the server.

        /// <summary>Enable buffer tracking.</summary>
        internal void StartBufferTracking()
        {
            // The signature starts as the empty-set value, so an initial empty batch is skipped as
            // unchanged. Removing each handler before adding it keeps exactly one subscription
            // when this is called repeatedly.
            lock (_bufferLock) _lastSentBufferSig = "∅";
            BufferListener.AnyBufferContentChanged -= OnAnyBufferContentChanged;
            BufferListener.AnyBufferContentChanged += OnAnyBufferContentChanged;
            Settings.SettingsChanged -= OnSettingsChangedForBuffers;
            Settings.SettingsChanged += OnSettingsChangedForBuffers;
        }

        /// <summary>Disable: clear tracking and the coalesce timers.</summary>
        internal void StopBufferTracking()
        {
            BufferListener.AnyBufferContentChanged -= OnAnyBufferContentChanged;
            Settings.SettingsChanged -= OnSettingsChangedForBuffers;
            // Setting the signature to null, not the empty-set value, means the first batch after
            // restarting tracking is never taken for a duplicate.
            lock (_bufferLock) { _bufferDebounceTimer?.Dispose(); _bufferDebounceTimer = null; _lastSentBufferSig = null; }
            lock (_saveLock) { _saveCoalesceTimer?.Dispose(); _saveCoalesceTimer = null; _pendingSavedPaths.Clear(); }
        }

        /// <summary>Reset the last sent signature to the empty set.</summary>
        internal void ResetBufferSyncSignature()
        {
            lock (_bufferLock) { _lastSentBufferSig = "∅"; }
        }

        /// <summary>
        /// Falls back to a default PWBuffersGroup when no Buffers settings are configured.
        /// </summary>
        private static PWBuffersGroup BufferSettings => EffectiveSettings.Buffers ?? new PWBuffersGroup();

        /// <summary>Coalesce the typing volley into one sync after <see cref="PWBuffersGroup.DebounceMs"/> of quiet.</summary>
        private void OnAnyBufferContentChanged()
        {
            ScheduleBufferResync(BufferSettings.DebounceMs);
        }

        /// <summary>
        /// Each call disposes the pending one-shot timer and arms a new one, so a burst of edits
        /// produces one send delayMs after the last edit. The delay never drops below 50 ms; a
        /// DebounceMs of 0 gives 50.
        /// </summary>
        private void ScheduleBufferResync(int delayMs)
        {
            if (!CanSendToPWServer || !BufferSettings.SendUnsaved) return;
            lock (_bufferLock)
            {
                _bufferDebounceTimer?.Dispose();
                _bufferDebounceTimer = new Timer(OnBufferDebounceElapsed, null, Math.Max(50, delayMs), Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a timer thread. The timer is cleared before SendBuffers, which moves to the main
        /// thread itself.
        /// </summary>
        private void OnBufferDebounceElapsed(object? _)
        {
            try { lock (_bufferLock) { _bufferDebounceTimer?.Dispose(); _bufferDebounceTimer = null; } SendBuffers(); }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"VA: [bufferTracker] debounce tick failed: {ex.Message}"); }
        }

        private void OnSettingsChangedForBuffers(object? sender, EventArgs e)
        {
            ReconcileBufferTrackingToSettings();
        }

        /// <summary>Applies a "Push unsaved buffers" change immediately from Options UI.</summary>
        internal static void OnUnsavedBufferSettingsChanged()
        {
            // Settings are refreshed first, so the reconcile below reads the new SendUnsaved value
            // rather than the old one.
            RefreshEffectiveSettings();
            Instance?.ReconcileBufferTrackingToSettings();
        }

        private void ReconcileBufferTrackingToSettings()
        {
            // When sending unsaved text is enabled, the current set is flushed at once. When it is
            // disabled, an empty set is sent so the server drops its snapshots.
            if (!IsPWServerInitialized) return;
            if (BufferSettings.SendUnsaved)
                FlushBuffersNow();
            else
                ClearBuffers();
        }

        /// <summary>Cancel the pending debounce and send the buffers now.</summary>
        internal void FlushBuffersNow()
        {
            // Cancelling the pending timer keeps it from sending the same set again a moment
            // later, though the signature check would also skip that.
            lock (_bufferLock) { _bufferDebounceTimer?.Dispose(); _bufferDebounceTimer = null; }
            SendBuffers();
        }

        /// <summary>Push an explicitly EMPTY batch so the server drops every snapshot and reverts to saved disk text.</summary>
        internal void ClearBuffers()
        {
            lock (_bufferLock) { _bufferDebounceTimer?.Dispose(); _bufferDebounceTimer = null; }
            // Unlike SendBuffers, this does not check SendUnsaved, because it is the path used
            // when that setting is turned off.
            if (!CanSendToPWServer) return;
            SendBufferSet(new List<BufferEntry>());
        }

        private void SendBufferSet(List<BufferEntry> buffers)
        {
            long seq;
            string sig = BufferSetSignature(buffers);
            // The check, the signature update and the sequence increment happen in one lock. An
            // identical consecutive set is skipped, and each sent set gets a strictly increasing
            // seq. The signature is recorded before the send succeeds.
            lock (_bufferLock) { if (sig == _lastSentBufferSig) return; _lastSentBufferSig = sig; seq = ++_bufferSeq; }
            _ = Task.Run(() => {
                // On failure the signature is reset to null, so the next attempt, even with the
                // same set, is sent rather than skipped as a duplicate.
                try { PWServer_client.UpdateBuffers(buffers, seq); }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"VA: UpdateBuffers failed: {ex.Message}"); lock (_bufferLock) { _lastSentBufferSig = null; } }
            });
        }

        /// <summary>
        /// Sorting by path (ignoring case) makes the signature independent of listener order.
        /// Length prefixes keep fields apart. For one buffer "a.h" with content "xy", the signature
        /// is "3:a.h|2|" + hash + "|" + sha + ";". Content is represented only by its length and
        /// string hash.
        /// </summary>
        private static string BufferSetSignature(List<BufferEntry>? buffers)
        {
            if (buffers == null || buffers.Count == 0) return "∅";
            var sb = new System.Text.StringBuilder();
            foreach (var b in buffers.OrderBy(b => b.FilePath, StringComparer.OrdinalIgnoreCase))
                sb.Append(b.FilePath?.Length ?? 0).Append(':').Append(b.FilePath).Append('|')
                  .Append(b.Content?.Length ?? 0).Append('|').Append((b.Content ?? string.Empty).GetHashCode()).Append('|')
                  .Append(b.ExpectedDiskSha ?? string.Empty).Append(';');
            return sb.ToString();
        }

        /// <summary>Collect the unsaved open editors on the main thread and send them.</summary>
        private void SendBuffers()
        {
            if (!CanSendToPWServer || !BufferSettings.SendUnsaved) return;
            _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () => {
                try {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(CancellationToken.None);
                if (!CanSendToPWServer || !BufferSettings.SendUnsaved) return;
                    var buffers = CollectDirtyBuffers();
                    SendBufferSet(buffers);
                }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"VA: SendBuffers failed: {ex.Message}"); }
            });
        }

        /// <summary>
        /// Must run on the UI thread and holds the shared listener list's lock while reading it.
        /// Editors are skipped if they are unmodified, have no path, or give no text. When two
        /// listeners report the same path (case-insensitively), only the first is kept.
        /// </summary>
        private static System.Collections.Generic.List<BufferEntry> CollectDirtyBuffers()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var list = new System.Collections.Generic.List<BufferEntry>();
            var seenPaths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (BufferListener.sAllBufferListeners)
            {
                foreach (var l in BufferListener.sAllBufferListeners)
                {
                    if (l == null) continue;
                    if (!l.IsFileModified().GetValueOrDefault()) continue;   // not dirty: deliberately excluded
                    if (!l.GetFilePath(out var fp) || string.IsNullOrWhiteSpace(fp)) continue;
                    if (!l.GetText(out var content) || content == null) continue;
                    if (!seenPaths.Add(fp)) continue;                        // a file at most once
                    list.Add(new BufferEntry { FilePath = fp, Content = content, ExpectedDiskSha = l.GetExpectedDiskSha(content) });
                }
            }
            return list;
        }

        // ============ saved-file change channel (per-file, coalesced) ============

        /// <summary>Queue a saved file; one coalesced NotifyFilesSaved covering all queued paths goes out
        /// <see cref="SaveCoalesceMs"/> after the last save (a new save extends the window).</summary>
        internal void NotifyFileSavedCoalesced(string filePath)
        {
            // Each save re-arms the one-shot timer, so the batch goes out SaveCoalesceMs after the
            // last save. Saves made while the server cannot take messages are not queued.
            if (!CanSendToPWServer || string.IsNullOrEmpty(filePath)) return;
            lock (_saveLock)
            {
                _pendingSavedPaths.Add(filePath);
                _saveCoalesceTimer?.Dispose();
                _saveCoalesceTimer = new Timer(OnSaveCoalesceElapsed, null, SaveCoalesceMs, Timeout.Infinite);
            }
        }

        private void OnSaveCoalesceElapsed(object? _)
        {
            try { FlushPendingSavesNow(); }
            catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"VA: [bufferTracker] save-coalesce tick failed: {ex.Message}"); }
        }

        /// <summary>Flush the coalesced save batch now: re-push the unsaved buffers, then tell the server
        /// which files were saved.</summary>
        internal void FlushPendingSavesNow()
        {
            List<string> paths;
            lock (_saveLock)
            {
                // The queue is taken out and cleared under the lock, so saves arriving during the
                // send start a new batch.
                _saveCoalesceTimer?.Dispose(); _saveCoalesceTimer = null;
                if (_pendingSavedPaths.Count == 0) return;
                paths = new List<string>(_pendingSavedPaths);
                _pendingSavedPaths.Clear();
            }
            // The drained paths are dropped, not re-queued, if the server cannot take messages at
            // this point.
            if (!CanSendToPWServer) return;
            // The buffer resync is started before the saved paths are queued. It runs through its
            // own main-thread hop, so the two messages go out independently.
            FlushBuffersNow();
            _ = Task.Run(() => {
                try { PWServer_client.NotifyFilesSaved(paths); }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine($"VA: NotifyFilesSaved failed: {ex.Message}"); }
            });
        }

        /// <summary>A tracked document closed with its changes discarded: re-sync the buffer set so its
        /// snapshot is dropped. The signature check makes an unchanged set a no-op.</summary>
        internal void NotifyTrackedDocClosedDiscarded()
        {
            // Uses the save window as the delay instead of the typing debounce. If the set matches
            // the last one sent, the signature check makes this a no-op.
            ScheduleBufferResync(SaveCoalesceMs);
        }

        #endregion

        #region Project-change management

        /// <summary>Throw away any queued project changes WITHOUT sending them.</summary>
        internal void CancelPendingProjectChanges()
        {
            // Each stored pointer owns one reference from GetIUnknownForObject. Draining without
            // Release would leak those COM references, so they are released outside the lock.
            List<IntPtr>? drained = null;
            lock (_pendingLock)
            {
                _debounceTimer?.Dispose();
                _debounceTimer = null;
                if (_pendingHierarchies.Count > 0)
                {
                    drained = new List<IntPtr>(_pendingHierarchies);
                    _pendingHierarchies.Clear();
                }
            }
            if (drained != null)
                foreach (IntPtr iu in drained) { try { Marshal.Release(iu); } catch { } }
        }

        /// <summary>Record one hierarchy-change event and (re)arm the debounce timer.</summary>
        internal void EnqueueProjectChange(IVsHierarchy hierarchy)
        {
            // Events are swallowed while the initial include ask is pending or awaiting an answer.
            // The project changes it causes are not queued as fan-out.
            if (!CanSendToPWServer || hierarchy == null) return;
            if (_awaitingInitialIncludeAnswer || _pendingInitialIncludeAsk) return; // answer-first launch: swallow the fan-out it caused
            lock (_pendingLock)
            {
                // AddRef a stable COM identity for this hierarchy.
                IntPtr identity = Marshal.GetIUnknownForObject(hierarchy);
                if (!_pendingHierarchies.Add(identity))
                    Marshal.Release(identity); // duplicate; drop the extra ref
                _debounceTimer?.Dispose();
                // Every event restarts the DebounceMs window, so a run of add, remove or rename
                // events becomes a single update.
                _debounceTimer = new Timer(OnDebounceElapsed, null, DebounceMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Ownership of the references moves from the set to ptrs under the lock. Every path
        /// afterwards releases each pointer once: all at once if sending is off, or one by one in
        /// finally after resolving.
        /// </summary>
        private void OnDebounceElapsed(object _)
        {
            try
            {
                List<IntPtr> ptrs;
                lock (_pendingLock)
                {
                    if (_pendingHierarchies.Count == 0) return;
                    ptrs = new List<IntPtr>(_pendingHierarchies);
                    _pendingHierarchies.Clear();
                    _debounceTimer?.Dispose();
                    _debounceTimer = null;
                }

                // Must dispatch to UI thread for DTE access & SendIncrementalProjectUpdate.
                _ = ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(CancellationToken.None);
                    if (!CanSendToPWServer)
                    {
                        foreach (IntPtr iu in ptrs) { try { Marshal.Release(iu); } catch { } }
                        return;
                    }

                    var projects = new List<EnvDTE.Project>();
                    foreach (IntPtr iu in ptrs)
                    {
                        try
                        {
                            // GetObjectForIUnknown gives a runtime wrapper. A pointer whose object
                            // is not an IVsHierarchy is skipped, and finally still releases it.
                            IVsHierarchy h = Marshal.GetObjectForIUnknown(iu) as IVsHierarchy;
                            if (h == null) continue;
                            EnvDTE.Project p = HierarchyToDteProject(DTE, h);
                            if (p != null) projects.Add(p);
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Trace.WriteLine($"VA: OnDebounceElapsed - failed to resolve hierarchy: {ex.Message}");
                        }
                        finally { Marshal.Release(iu); }
                    }
                    // Only hierarchies that resolve to a DTE Project are sent. If none resolve,
                    // nothing is sent.
                    if (projects.Count > 0) SendIncrementalProjectUpdate(projects);
                });
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"VA: [changeTracker] debounce tick failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the DTE extensibility object at the root item. Returns null when GetProperty
        /// throws or the object is not an EnvDTE.Project.
        /// </summary>
        private static EnvDTE.Project HierarchyToDteProject(EnvDTE.DTE dte, IVsHierarchy hierarchy)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                object extObj;
                // ExtObject lives at VSITEMID_ROOT.
                hierarchy.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out extObj);
                return extObj as EnvDTE.Project;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The query callbacks accept every operation by returning S_OK without inspecting the
        /// request.
        /// </summary>
        public int OnQueryAddFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYADDFILEFLAGS[] rgFlags, VSQUERYADDFILERESULTS[] pSummaryResult, VSQUERYADDFILERESULTS[] rgResults)
        {
            // allow
            return (int)VSConstants.S_OK;
        }
        /// <summary>
        /// pProject as IVsHierarchy may be null, which EnqueueProjectChange ignores.
        /// </summary>
        public int OnAfterAddFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments)
        {
            System.Diagnostics.Trace.WriteLine($"VA: OnAfterAddFiles count={cFiles}");
            EnqueueProjectChange(pProject as IVsHierarchy);
            return (int)VSConstants.S_OK;
        }
        /// <summary>
        /// The event's project array and count are passed on unchanged. cFiles is only traced.
        /// </summary>
        public int OnAfterAddFilesEx(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDFILEFLAGS[] rgFlags)
        {
            System.Diagnostics.Trace.WriteLine($"VA: OnAfterAddFilesEx cFiles={cFiles}");
            EnqueueUniqueProjects(rgpProjects, cProjects);
            return (int)VSConstants.S_OK;
        }

        public int OnQueryAddDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYADDDIRECTORYFLAGS[] rgFlags, VSQUERYADDDIRECTORYRESULTS[] pSummaryResult, VSQUERYADDDIRECTORYRESULTS[] rgResults)
        {
            // allow
            return (int)VSConstants.S_OK;
        }
        /// <summary>
        /// Directory add events are acknowledged without queuing a project change. Only file events
        /// reach EnqueueProjectChange.
        /// </summary>
        public int OnAfterAddDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments)
        {
            return (int)VSConstants.S_OK;
        }
        public int OnAfterAddDirectoriesEx(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSADDDIRECTORYFLAGS[] rgFlags)
        {
            return (int)VSConstants.S_OK;
        }

        public int OnQueryRemoveFiles(IVsProject pProject, int cFiles, string[] rgpszMkDocuments, VSQUERYREMOVEFILEFLAGS[] rgFlags, VSQUERYREMOVEFILERESULTS[] pSummaryResult, VSQUERYREMOVEFILERESULTS[] rgResults)
        {
            // allow
            return (int)VSConstants.S_OK;
        }
        /// <summary>
        /// Removals are queued exactly like additions, so the next debounced update reflects the
        /// smaller file set.
        /// </summary>
        public int OnAfterRemoveFiles(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEFILEFLAGS[] rgFlags)
        {
            System.Diagnostics.Trace.WriteLine($"VA: OnAfterRemoveFiles cFiles={cFiles}");
            EnqueueUniqueProjects(rgpProjects, cProjects);
            return (int)VSConstants.S_OK;
        }

        public int OnQueryRemoveDirectories(IVsProject pProject, int cDirectories, string[] rgpszMkDocuments, VSQUERYREMOVEDIRECTORYFLAGS[] rgFlags, VSQUERYREMOVEDIRECTORYRESULTS[] pSummaryResult, VSQUERYREMOVEDIRECTORYRESULTS[] rgResults)
        {
            // allow
            return (int)VSConstants.S_OK;
        }

        /// <summary>
        /// Directory removals, like directory additions, queue nothing.
        /// </summary>
        public int OnAfterRemoveDirectories(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgpszMkDocuments, VSREMOVEDIRECTORYFLAGS[] rgFlags)
        {
            return (int)VSConstants.S_OK;
        }

        public int OnQueryRenameFiles(IVsProject pProject, int cFiles, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEFILEFLAGS[] rgFlags, VSQUERYRENAMEFILERESULTS[] pSummaryResult, VSQUERYRENAMEFILERESULTS[] rgResults)
        {
            // allow
            return (int)VSConstants.S_OK;
        }

        /// <summary>
        /// Renames queue the affected projects the same way as additions and removals. The old and
        /// new names are not used here.
        /// </summary>
        public int OnAfterRenameFiles(int cProjects, int cFiles, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEFILEFLAGS[] rgFlags)
        {
            System.Diagnostics.Trace.WriteLine($"VA: OnAfterRenameFiles cFiles={cFiles}");
            EnqueueUniqueProjects(rgpProjects, cProjects);
            return (int)VSConstants.S_OK;
        }

        public int OnQueryRenameDirectories(IVsProject pProject, int cDirectories, string[] rgszMkOldNames, string[] rgszMkNewNames, VSQUERYRENAMEDIRECTORYFLAGS[] rgFlags, VSQUERYRENAMEDIRECTORYRESULTS[] pSummaryResult, VSQUERYRENAMEDIRECTORYRESULTS[] rgResults)
        {
            // allow
            return (int)VSConstants.S_OK;
        }

        /// <summary>
        /// Directory renames are acknowledged and otherwise ignored.
        /// </summary>
        public int OnAfterRenameDirectories(int cProjects, int cDirectories, IVsProject[] rgpProjects, int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, VSRENAMEDIRECTORYFLAGS[] rgFlags)
        {
            return (int)VSConstants.S_OK;
        }

        #endregion
    }
}
