/*
 * Wraps each request to the Code Inspections server as a typed message and sends it through
 * InvokeOnServer2. Calls that expect a reply pass the message by value and receive a typed
 * ReturnValue through an out parameter. Calls that expect no reply use the single-type overload
 * with a null string argument. After most sends, the serialized request and any debug_reply text
 * go to PW.PWCommDebugCollector on a Queue, Stats or Results channel. The class keeps no state of
 * its own, so callers decide call order, such as the begin, per-project and end steps of a
 * solution update.
 */
using vaIPCnet;
using vaIPC = vaIPCnet;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace TelvoVan.VaCodeInspections.IPC
{
    /// <summary>
    /// Client-side calls to the Code Inspections server. Each method builds the
    /// request message, sends it and records the exchange with the debug collector.
    /// </summary>
    public static class PWServer_client
    {
        /// <summary>Serializes a message to JSON for the debug collector. Falls back to the
        /// message-type name on any error.</summary>
        private static string SerializeMsg<M>(M msg) where M : vaIPCnet.InvokeMessage
        {
            // Any exception from serialization is swallowed here so that debug logging can never
            // break the request path; the caller then sees only the type name, e.g. "Quit" for a
            // Quit message.
            try
            {
                // The serializer is built from the generic argument M, which is the compile-time
                // type at the call site and not the runtime type of msg, so only members known to
                // M's data contract are written.
                var ser = new DataContractJsonSerializer(typeof(M));
                // The MemoryStream is disposed by the using block even when the method returns
                // from inside it.
                using (var ms = new MemoryStream())
                {
                    ser.WriteObject(ms, msg);
                    // ToArray copies the whole written buffer, and UTF-8 decoding yields the JSON
                    // text that DataContractJsonSerializer produced.
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch { return typeof(M).Name; }
        }

        /// <summary>True when a Code Inspections server instance is running.</summary>
        public static bool IsServerRunning()
            => InvokeOnServer2.is_server_running<Messages.PWServer.Quit>(null);

        // ---- Initialize ----

        public static Messages.PWServer.Initialize.ReturnValue Initialize(
            string solutionName, string solutionPath, Guid solutionGuid, string dataDir, bool startPaused,
            string dbRootSubDir = null, string targetSubDir = null, string targetName = null)
        {
            // ClientApiLevel is sent as a fixed value on every Initialize; the Guid becomes a
            // string through its default ToString format, e.g. 32 hex digits in hyphenated groups.
            var msg = new Messages.PWServer.Initialize()
            {
                SolutionName  = solutionName,
                SolutionPath  = solutionPath,
                SolutionGuid  = solutionGuid.ToString(),
                DataDir       = dataDir,
                StartPaused   = startPaused,
                DbRootSubDir  = dbRootSubDir,
                TargetSubDir  = targetSubDir,
                TargetName    = targetName,
                ClientApiLevel = 8
            };
            // ret stays whatever invoke assigns; a null here flows through to the collector call
            // and to the caller unchanged.
            Messages.PWServer.Initialize.ReturnValue ret;
            // The reply type comes first in the generic argument list and the request type second,
            // the same pattern every reply-bearing method here follows.
            InvokeOnServer2.invoke<Messages.PWServer.Initialize.ReturnValue, Messages.PWServer.Initialize>(msg, out ret, true);
            // The null-conditional access lets the exchange be recorded even when no reply object
            // came back, in which case null is passed as the reply text.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Queue, SerializeMsg(msg), ret?.debug_reply);
            // The reply object is handed back unchanged, so callers must handle a null result
            // themselves.
            return ret;
        }


        // ---- ControlQueue ----

        public static Messages.PWServer.ControlQueue.ReturnValue ControlQueue(string command)
        {
            // The command string is passed through as is; this method neither checks nor maps its
            // value.
            var msg = new Messages.PWServer.ControlQueue() { Command = command };
            Messages.PWServer.ControlQueue.ReturnValue ret;
            // The call blocks on the reply as far as the out parameter shows, since ret is only
            // read after invoke returns.
            InvokeOnServer2.invoke<Messages.PWServer.ControlQueue.ReturnValue, Messages.PWServer.ControlQueue>(msg, out ret, true);
            // Queue-control traffic is logged on the Queue channel together with initialization,
            // run state and database actions.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Queue, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }


        // ---- Quit : shut the server down ----

        public static void Quit()
        {
            // Quit sends the same message type that IsServerRunning uses as its generic argument.
            var msg = new Messages.PWServer.Quit();
            // The (string)null cast picks the overload that takes no out parameter, so no reply
            // object is read and nothing is sent to the debug collector.
            InvokeOnServer2.invoke<Messages.PWServer.Quit>(msg, (string)null, true);
        }

        // ---- Close : Quit, waiting for the reply (was the server idle?) ----

        public static Messages.PWServer.Quit.ReturnValue Close()
        {
            // Close sends the identical Quit message but, unlike Quit, reads a Quit.ReturnValue
            // and logs the exchange.
            var msg = new Messages.PWServer.Quit();
            Messages.PWServer.Quit.ReturnValue ret;
            // Because ret is read, the caller gets whatever the server reports back in
            // Quit.ReturnValue rather than a void result.
            InvokeOnServer2.invoke<Messages.PWServer.Quit.ReturnValue, Messages.PWServer.Quit>(msg, out ret, true);
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Queue, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }


        // ---- GetStats ----

        public static Messages.PWServer.GetStats.ReturnValue GetStats()
        {
            // GetStats and ResetStatsSession are the only two methods that log on the Stats
            // channel.
            var msg = new Messages.PWServer.GetStats();
            Messages.PWServer.GetStats.ReturnValue ret;
            InvokeOnServer2.invoke<Messages.PWServer.GetStats.ReturnValue, Messages.PWServer.GetStats>(msg, out ret, true);
            // The request JSON for a parameterless message is mainly useful to pair with the reply
            // in the debug collector.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Stats, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }


        // ---- ResetStatsSession : reset the session stats counters ----

        public static Messages.PWServer.ResetStatsSession.ReturnValue ResetStatsSession()
        {
            // The request carries no fields; only its type tells the server what to do.
            var msg = new Messages.PWServer.ResetStatsSession();
            Messages.PWServer.ResetStatsSession.ReturnValue ret;
            InvokeOnServer2.invoke<Messages.PWServer.ResetStatsSession.ReturnValue, Messages.PWServer.ResetStatsSession>(msg, out ret, true);
            // Logged on the Stats channel so the reset appears next to the statistics reads it
            // affects.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Stats, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }


        // ---- GetQueueState / GetRunState ----

        public static Messages.PWServer.GetQueueState.ReturnValue GetQueueState()
        {
            // No parameters are sent; the state comes entirely from the server's reply.
            var msg = new Messages.PWServer.GetQueueState();
            Messages.PWServer.GetQueueState.ReturnValue ret;
            InvokeOnServer2.invoke<Messages.PWServer.GetQueueState.ReturnValue, Messages.PWServer.GetQueueState>(msg, out ret, true);
            // Queue-state polls are logged on the Queue channel, alongside the run-state and
            // queue-control calls.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Queue, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }

        /// <summary>
        /// Mirrors GetQueueState exactly except for the message and reply types; both log on the
        /// Queue channel.
        /// </summary>
        public static Messages.PWServer.GetRunState.ReturnValue GetRunState()
        {
            var msg = new Messages.PWServer.GetRunState();
            Messages.PWServer.GetRunState.ReturnValue ret;
            // Same send-and-wait pattern as GetQueueState; the shape of the returned state is
            // defined by the reply type.
            InvokeOnServer2.invoke<Messages.PWServer.GetRunState.ReturnValue, Messages.PWServer.GetRunState>(msg, out ret, true);
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Queue, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }

        // ---- ExecuteTaskActions : runs an action for the given task ids ----

        public static Messages.PWServer.ExecuteTaskActions.ReturnValue ExecuteTaskActions(
            string action, IEnumerable<Guid> taskIds, string[] args = null)
        {
            // The task ids are converted to strings in enumeration order, so two Guids give a
            // two-item list; taskIds itself must be non-null because LINQ Select rejects a null
            // source.
            var msg = new Messages.PWServer.ExecuteTaskActions()
            {
                Action  = action,
                TaskIds = new List<string>(taskIds.Select(id => id.ToString())),
                Args    = args != null ? new List<string>(args) : null
            };
            Messages.PWServer.ExecuteTaskActions.ReturnValue ret;
            InvokeOnServer2.invoke<Messages.PWServer.ExecuteTaskActions.ReturnValue, Messages.PWServer.ExecuteTaskActions>(msg, out ret, true);
            // Task actions are logged on the Results channel, not the Queue channel.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Results, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }

        /// <summary>One page of server log rows (pass minLevel/textFilter = null for none).</summary>
        public static Messages.PWServer.GetLogs.ReturnValue GetLogs(
            int pageIndex, int pageSize, string minLevel = null, string textFilter = null)
        {
            // The message is built inline and the reply is declared with an out variable; this is
            // one of the reply-bearing calls that does not record the exchange with the debug
            // collector.
            InvokeOnServer2.invoke<Messages.PWServer.GetLogs.ReturnValue, Messages.PWServer.GetLogs>(
                new Messages.PWServer.GetLogs() { PageIndex = pageIndex, PageSize = pageSize,
                    MinLevel = minLevel, TextFilter = textFilter },
                out Messages.PWServer.GetLogs.ReturnValue ret, true);
            // pageIndex, pageSize and both filters reach the server unchanged; no range check is
            // made on the client.
            return ret;
        }
        

        // ---- GetResults : incremental query of result rows by id ----
        // afterLastId = resume cursor (ids the caller already has); maxCount bounds the reply.
        public static Messages.PWServer.GetResults.ReturnValue GetResults(
            int afterLastId, int maxCount,
            List<string> includeCheckers = null, List<string> excludeCheckers = null,
            List<string> includeProjectNames = null, List<string> excludeProjectNames = null,
            List<string> includeProjectGuids = null, List<string> excludeProjectGuids = null,
            List<string> includeFilePaths = null, List<string> excludeFilePaths = null,
            long sinceGeneration = 0, bool includeSuppressed = false)
        {
            // Every filter list is passed by reference as given, so null means the filter is
            // simply absent from the request and later changes to a caller's list before
            // serialization would be visible.
            var msg = new Messages.PWServer.GetResults()
            {
                AfterLastId = afterLastId, MaxCount = maxCount, SinceGeneration = sinceGeneration,
                IncludeSuppressed = includeSuppressed,
                IncludeCheckers = includeCheckers, ExcludeCheckers = excludeCheckers,
                IncludeProjectNames = includeProjectNames, ExcludeProjectNames = excludeProjectNames,
                IncludeProjectGuids = includeProjectGuids, ExcludeProjectGuids = excludeProjectGuids,
                IncludeFilePaths = includeFilePaths, ExcludeFilePaths = excludeFilePaths
            };
            Messages.PWServer.GetResults.ReturnValue ret;
            // The reply shape, including how many rows come back relative to maxCount, is decided
            // by the server; the client only forwards the numbers.
            InvokeOnServer2.invoke<Messages.PWServer.GetResults.ReturnValue, Messages.PWServer.GetResults>(msg, out ret, true);
            // Result queries are logged on the Results channel together with fix details, facets,
            // suppressions and database browsing.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Results, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }


        // ---- GetFixDetails : fix details for a batch of fix ids ----
        public static Messages.PWServer.GetFixDetails.ReturnValue GetFixDetails(IEnumerable<int> ids)
        {
            // Only FixIds is set, so file scope and generation stay at their defaults; a null ids
            // argument is sent as a null list rather than an empty one.
            var msg = new Messages.PWServer.GetFixDetails()
            {
                FixIds = ids != null ? new List<int>(ids) : null
            };
            Messages.PWServer.GetFixDetails.ReturnValue ret;
            // The same GetFixDetails message type is shared with GetFixDetailsByFile and
            // GetResultsGeneration, which differ only in which fields they fill.
            InvokeOnServer2.invoke<Messages.PWServer.GetFixDetails.ReturnValue, Messages.PWServer.GetFixDetails>(msg, out ret, true);
            // The logged JSON shows which of the three GetFixDetails variants produced the
            // request.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Results, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }


        // ---- GetFixDetailsByFile : fix details scoped to one file path ----
        public static Messages.PWServer.GetFixDetails.ReturnValue GetFixDetailsByFile(
            string normalizedFilePath, long knownGeneration = 0,
            List<string> includeCheckers = null,
            List<string> excludeCheckers = null)
        {
            // This variant fills FilePathScope and the checker filters and leaves FixIds unset,
            // which distinguishes it from the id-based request built by GetFixDetails.
            var msg = new Messages.PWServer.GetFixDetails()
            {
                FilePathScope = normalizedFilePath,
                KnownGeneration = knownGeneration,
                IncludeCheckers = includeCheckers,
                ExcludeCheckers = excludeCheckers
            };
            Messages.PWServer.GetFixDetails.ReturnValue ret;
            // The reply is the same GetFixDetails.ReturnValue type as the id-based request.
            InvokeOnServer2.invoke<Messages.PWServer.GetFixDetails.ReturnValue, Messages.PWServer.GetFixDetails>(msg, out ret, true);
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Results, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }


        // ---- GetResultsGeneration : lightweight change probe ----
        public static Messages.PWServer.GetFixDetails.ReturnValue GetResultsGeneration(long knownGeneration)
        {
            // FixIds is an empty list here, not null, and WantChangedFiles is set, so the request
            // differs from both other GetFixDetails variants.
            var msg = new Messages.PWServer.GetFixDetails()
            {
                FixIds = new List<int>(),
                KnownGeneration = knownGeneration,
                WantChangedFiles = true
            };
            Messages.PWServer.GetFixDetails.ReturnValue ret;
            // The method is named for generations but returns a full GetFixDetails.ReturnValue, so
            // callers read the generation fields from that object.
            InvokeOnServer2.invoke<Messages.PWServer.GetFixDetails.ReturnValue, Messages.PWServer.GetFixDetails>(msg, out ret, true);
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Results, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }


        // ---- GetResultFacets ----
        public static Messages.PWServer.GetResultFacets.ReturnValue GetResultFacets(
            bool includeSuppressed = false)
        {
            // Only the suppressed-results flag is sent; it defaults to false.
            var msg = new Messages.PWServer.GetResultFacets { IncludeSuppressed = includeSuppressed };
            Messages.PWServer.GetResultFacets.ReturnValue ret;
            InvokeOnServer2.invoke<Messages.PWServer.GetResultFacets.ReturnValue, Messages.PWServer.GetResultFacets>(msg, out ret, true);
            // Facet requests are logged on the Results channel like the result queries they
            // summarize.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Results, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }



        // ---- GetSuppressions / AddSuppressions / RemoveSuppressions ----

        /// <summary>All suppression rules.</summary>
        public static Messages.PWServer.GetSuppressions.ReturnValue GetSuppressions()
        {
            // The request has no fields; the full rule set comes back in the reply.
            var msg = new Messages.PWServer.GetSuppressions();
            Messages.PWServer.GetSuppressions.ReturnValue ret;
            InvokeOnServer2.invoke<Messages.PWServer.GetSuppressions.ReturnValue, Messages.PWServer.GetSuppressions>(msg, out ret, true);
            // Suppression reads and writes all log on the Results channel.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Results, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }

        /// <summary>Adds suppression rules.</summary>
        public static Messages.PWServer.AddSuppressions.ReturnValue AddSuppressions(
            List<Messages.PWServer.SuppressionDto> rules)
        {
            // The rules list is sent by reference; a null list is passed through as null.
            var msg = new Messages.PWServer.AddSuppressions() { Rules = rules };
            Messages.PWServer.AddSuppressions.ReturnValue ret;
            InvokeOnServer2.invoke<Messages.PWServer.AddSuppressions.ReturnValue, Messages.PWServer.AddSuppressions>(msg, out ret, true);
            // The serialized request in the debug collector contains the full rule DTOs being
            // added.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Results, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }

        /// <summary>Removes suppression rules by key.</summary>
        public static Messages.PWServer.RemoveSuppressions.ReturnValue RemoveSuppressions(List<string> keys)
        {
            // Keys are sent as given; nothing is deduplicated or validated on the client.
            var msg = new Messages.PWServer.RemoveSuppressions() { Keys = keys };
            Messages.PWServer.RemoveSuppressions.ReturnValue ret;
            InvokeOnServer2.invoke<Messages.PWServer.RemoveSuppressions.ReturnValue, Messages.PWServer.RemoveSuppressions>(msg, out ret, true);
            // The same channel as the add and get calls, so suppression changes appear in one
            // stream.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Results, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }

        // ---- BrowseDb : query against the server's databases ----

        /// <summary>
        /// Runs a query on the server's databases. Optional id/path params scope
        /// per-project / per-file browses.
        /// </summary>
        public static Messages.PWServer.BrowseDb.ReturnValue BrowseDb(
            string query, int projectId = 0, int fileId = 0,
            int projectItemId = 0, string filePathFilter = null, int maxCount = 0)
        {
            // The numeric ids and maxCount default to 0 and the path filter to null, and all are
            // forwarded unchanged; the server decides what 0 or null means for scoping.
            var msg = new Messages.PWServer.BrowseDb()
            {
                Query          = query,
                ProjectId      = projectId,
                FileId         = fileId,
                ProjectItemId  = projectItemId,
                FilePathFilter = filePathFilter,
                MaxCount       = maxCount
            };
            Messages.PWServer.BrowseDb.ReturnValue ret;
            // The query string is passed verbatim to the server.
            InvokeOnServer2.invoke<Messages.PWServer.BrowseDb.ReturnValue, Messages.PWServer.BrowseDb>(msg, out ret, true);
            // Database browsing is logged on the Results channel.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Results, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }


        /// <summary>
        /// Tells the server which files were saved. Fire-and-forget.
        /// </summary>
        public static void NotifyFilesSaved(List<string> filePaths)
        {
            // A null or empty list returns before any message is built, so nothing is sent.
            if (filePaths == null || filePaths.Count == 0)
                return;
            var msg = new Messages.PWServer.NotifyFilesSaved() { FilePaths = filePaths };
            // No reply is read and, unlike RequestReparse, nothing is recorded in the debug
            // collector.
            InvokeOnServer2.invoke<Messages.PWServer.NotifyFilesSaved>(msg, (string)null, true);
        }

        /// <summary>
        /// Asks the server to reparse the given files. Fire-and-forget.
        /// </summary>
        public static void RequestReparse(List<string> filePaths)
        {
            // The same null-or-empty guard as NotifyFilesSaved: an empty request never reaches the
            // server.
            if (filePaths == null || filePaths.Count == 0)
                return;
            var msg = new Messages.PWServer.RequestReparse() { FilePaths = filePaths };
            // Sent without waiting for a reply object.
            InvokeOnServer2.invoke<Messages.PWServer.RequestReparse>(msg, (string)null, true);
            // Recorded with a null reply because the no-reply overload gives none.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Queue, SerializeMsg(msg), null);
        }

        /// <summary>
        /// Reports applied fixes to the server. Fire-and-forget. <paramref name="count"/> is the
        /// number of findings applied, grouped per checker as <paramref name="checkers"/>;
        /// <paramref name="fileCount"/> = files touched, with <paramref name="sampleFiles"/> a sample.
        /// </summary>
        public static void NotifyFixesApplied(int count, List<Messages.PWServer.AppliedFixGroup> checkers = null,
            int fileCount = 0, List<string> sampleFiles = null)
        {
            // A zero or negative count drops the whole report, even when checkers or sampleFiles
            // carry data; for example count 0 with three checker groups sends nothing.
            if (count <= 0)
                return;
            // fileCount and the sample list are sent exactly as given; the client does not check
            // that the sample size matches fileCount.
            var msg = new Messages.PWServer.NotifyFixesApplied()
            {
                Count    = count,
                Checkers = checkers,
                FileCount = fileCount,
                Files    = sampleFiles
            };
            // This notification is neither awaited nor recorded in the debug collector.
            InvokeOnServer2.invoke<Messages.PWServer.NotifyFixesApplied>(msg, (string)null, true);
        }

        /// <summary>
        /// IDE buffer snapshot sync. Fire-and-forget; <paramref name="buffers"/> ==
        /// null is sent as an empty list.
        /// </summary>
        public static void UpdateBuffers(List<Messages.PWServer.BufferEntry> buffers, long seq)
        {
            // Unlike the notify calls above, an empty or null buffer list is still sent, because
            // an empty snapshot is itself a valid update.
            var msg = new Messages.PWServer.UpdateBuffers()
            {
                Buffers = buffers ?? new List<Messages.PWServer.BufferEntry>(),
                Seq = seq
            };
            InvokeOnServer2.invoke<Messages.PWServer.UpdateBuffers>(msg, (string)null, true);
            // Logged with a null reply, so the debug collector shows the full buffer payload.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Queue, SerializeMsg(msg), null);
        }


        /// <summary>Pushes the check/warning filters and checker options to the server.</summary>
        public static void SetCheckersConfig(string checkFilter, string warningFilter, IReadOnlyDictionary<string, string> options)
        {
            // Each dictionary pair becomes one CheckerOptionEntry in the dictionary's enumeration
            // order; a null dictionary becomes an empty list, so Options is never null in the
            // message.
            var msg = new Messages.PWServer.SetCheckersConfig()
            {
                CheckFilter = checkFilter,
                WarningFilter = warningFilter,
                Options = options != null
                    ? options.Select(kv => new Messages.PWServer.CheckerOptionEntry { Key = kv.Key, Value = kv.Value }).ToList()
                    : new List<Messages.PWServer.CheckerOptionEntry>()
            };
            // The filter strings are forwarded unchanged, including null.
            InvokeOnServer2.invoke<Messages.PWServer.SetCheckersConfig>(msg, (string)null, true);
            // Logged on the Queue channel with no reply.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Queue, SerializeMsg(msg), null);
        }

        /// <summary>Pushes the effective concurrency, fan-out, database and debug settings to
        /// the server.</summary>
        internal static void SetPWSettings(PW.PWSettings eff)
        {
            // A null argument is replaced by a newly constructed PWSettings, so the server
            // receives that object's values instead of failing here.
            eff = eff ?? new PW.PWSettings();
            // The concurrency and fan-out modes are enum values cast to int for the message; the
            // meaning of each int is the enum's.
            var msg = new Messages.PWServer.SetPWSettings()
            {
                CoresMode = (int)eff.Concurrency.CoresMode,
                ExplicitCores = eff.Concurrency.ExplicitCores,
                LowPriMode = (int)eff.Concurrency.LowPriMode,
                LowPriorityCores = eff.Concurrency.LowPriorityCores,
                FanoutThreshold = eff.Fanout.Threshold,
                FanoutPolicy = (int)eff.Fanout.Policy,
                MaxBackups = eff.Database.MaxBackups,
                MaxLogSizeMB = eff.Database.MaxLogSizeMB,
                ConfirmEachParse = PW.PWDebugTools.ConfirmEachParse,
                ConfirmEachCIParse = PW.PWDebugTools.ConfirmEachCIParse,
                ConcurrentBufferUpdates = PW.PWDebugTools.ConcurrentBufferUpdates,
                StoreDebugOutput = Settings.LoadPWStoreDebugOutput()
            };
            // Sent without waiting for a reply; the logged JSON shows every value actually pushed.
            InvokeOnServer2.invoke<Messages.PWServer.SetPWSettings>(msg, (string)null, true);
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Queue, SerializeMsg(msg), null);
        }

        /// <summary>Asks the server to export its databases to <paramref name="targetPath"/>.</summary>
        internal static Messages.PWServer.ExportDb.ReturnValue ExportDb(string targetPath)
        {
            // The target path is forwarded as given; the client does not check that it exists.
            var msg = new Messages.PWServer.ExportDb() { TargetPath = targetPath };
            Messages.PWServer.ExportDb.ReturnValue ret;
            InvokeOnServer2.invoke<Messages.PWServer.ExportDb.ReturnValue, Messages.PWServer.ExportDb>(msg, out ret, true);
            // Export results are logged on the Queue channel with the server's debug reply.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Queue, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }


        // ---- CollectSupportInfo : support trace for one file or project ----
        internal static Messages.PWServer.CollectSupportInfo.ReturnValue CollectFileSupportInfo(string filePath)
            => CollectSupportInfo(new Messages.PWServer.CollectSupportInfo() { FilePath = filePath });

        /// <summary>
        /// Sets only ProjectName; FilePath stays at its default, the reverse of
        /// CollectFileSupportInfo.
        /// </summary>
        internal static Messages.PWServer.CollectSupportInfo.ReturnValue CollectProjectSupportInfo(string projectName)
            => CollectSupportInfo(new Messages.PWServer.CollectSupportInfo() { ProjectName = projectName });

        /// <summary>
        /// Shared sender for both support-info wrappers, so each request carries exactly one of the
        /// two scope fields.
        /// </summary>
        private static Messages.PWServer.CollectSupportInfo.ReturnValue CollectSupportInfo(Messages.PWServer.CollectSupportInfo msg)
        {
            Messages.PWServer.CollectSupportInfo.ReturnValue ret;
            // Waits for the reply, whose content is the support information the caller asked for.
            InvokeOnServer2.invoke<Messages.PWServer.CollectSupportInfo.ReturnValue, Messages.PWServer.CollectSupportInfo>(msg, out ret, true);
            // Both file and project requests are logged on the Queue channel.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Queue, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }

        /// <summary>
        /// Asks the server to back up its databases; the reply means done.
        /// </summary>
        internal static Messages.PWServer.BackupDb.ReturnValue BackupDb()
        {
            // The message carries no fields; the reply is what tells the caller the backup has
            // finished.
            var msg = new Messages.PWServer.BackupDb();
            Messages.PWServer.BackupDb.ReturnValue ret;
            InvokeOnServer2.invoke<Messages.PWServer.BackupDb.ReturnValue, Messages.PWServer.BackupDb>(msg, out ret, true);
            // Logged with the server's debug reply like the other database actions.
            PW.PWCommDebugCollector.Collect(PW.DebugChannel.Queue, SerializeMsg(msg), ret?.debug_reply);
            return ret;
        }


        // ---- Fan-out questions ----

        internal static Messages.PWServer.GetFanoutQuestions.ReturnValue GetFanoutQuestions()
        {
            // No debug collection is done for this call, unlike most reply-bearing calls here.
            Messages.PWServer.GetFanoutQuestions.ReturnValue ret;
            // The empty request is built inline; pending questions come back in the reply.
            InvokeOnServer2.invoke<Messages.PWServer.GetFanoutQuestions.ReturnValue, Messages.PWServer.GetFanoutQuestions>(
                new Messages.PWServer.GetFanoutQuestions(), out ret, true);
            return ret;
        }

        /// <summary>
        /// id and action are plain ints forwarded unchanged; the client does not check that id came
        /// from GetFanoutQuestions.
        /// </summary>
        internal static void AnswerFanoutQuestion(int id, int action)
        {
            var msg = new Messages.PWServer.AnswerFanoutQuestion() { Id = id, Action = action };
            // Fire-and-forget: no reply is read and nothing is logged.
            InvokeOnServer2.invoke<Messages.PWServer.AnswerFanoutQuestion>(msg, (string)null, true);
        }


        // ---- Solution update : begin / per project / end ----

        public static void InitiateSolutionUpdate(bool suppressReparse = false)
        {
            // suppressReparse defaults to false when omitted.
            var msg = new Messages.PWServer.InitiateSolutionUpdate() { SuppressReparse = suppressReparse };
            // No reply is read; the client does not track whether an update is already in
            // progress.
            InvokeOnServer2.invoke<Messages.PWServer.InitiateSolutionUpdate>(msg, (string)null, true);
        }

        /// <summary>
        /// The caller builds the whole message, so this method only forwards it without reading a
        /// reply.
        /// </summary>
        public static void UpdateSolutionProject(Messages.PWServer.UpdateSolutionProject msg)
        {
            InvokeOnServer2.invoke<Messages.PWServer.UpdateSolutionProject>(msg, (string)null, true);
        }

        /// <summary>
        /// Every timing and counter argument defaults to 0, so a bare call reports a
        /// non-incremental update with all zeros.
        /// </summary>
        public static void UpdateSolutionEnd(bool isIncrementalUpdate = false, long sendSolution_ms = 0,
            long collectFiles_ms = 0, long buildConfigurations_ms = 0, ConfigCounters cfg = null,
            long itemsVisited = 0, long itemsCollected = 0, long itemEnum_ms = 0, long itemProbe_ms = 0)
        {
            // When cfg is null every configuration counter becomes 0; when given, its fields are
            // copied one to one, e.g. cfg.Calls 12 and cfg.CacheHits 9 are sent as CfgCalls 12 and
            // CfgCacheHits 9.
            var msg = new Messages.PWServer.UpdateSolutionEnd()
            {
                IsIncrementalUpdate    = isIncrementalUpdate,
                SendSolution_ms        = sendSolution_ms,
                CollectFiles_ms        = collectFiles_ms,
                BuildConfigurations_ms = buildConfigurations_ms,
                CfgCalls               = cfg != null ? cfg.Calls : 0,
                CfgCacheHits           = cfg != null ? cfg.CacheHits : 0,
                ProjectCfg_ms          = cfg != null ? cfg.ProjectCfg_ms : 0,
                FileCfg_ms             = cfg != null ? cfg.FileCfg_ms : 0,
                FileProps_ms           = cfg != null ? cfg.FileProps_ms : 0,
                SanitizeCalls          = cfg != null ? cfg.SanitizeCalls : 0,
                SanitizeCacheHits      = cfg != null ? cfg.SanitizeCacheHits : 0,
                Sanitize_ms            = cfg != null ? cfg.Sanitize_ms : 0,
                DirStats               = cfg != null ? cfg.DirStats : 0,
                DirStatsSkipped        = cfg != null ? cfg.DirStatsSkipped : 0,
                MakefileLoad_ms        = cfg != null ? cfg.MakefileLoad_ms : 0,
                MakefileSettings_ms    = cfg != null ? cfg.MakefileSettings_ms : 0,
                AppendIncludes_ms      = cfg != null ? cfg.AppendIncludes_ms : 0,
                ItemsVisited           = itemsVisited,
                ItemsCollected         = itemsCollected,
                ItemEnum_ms            = itemEnum_ms,
                ItemProbe_ms           = itemProbe_ms
            };
            // Like the begin and per-project calls, the end message is neither awaited nor logged
            // in the debug collector.
            InvokeOnServer2.invoke<Messages.PWServer.UpdateSolutionEnd>(msg, (string)null, true);
        }
    }
} // namespace
