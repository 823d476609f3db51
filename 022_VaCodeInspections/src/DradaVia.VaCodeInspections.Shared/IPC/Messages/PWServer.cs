/*
 * Defines the request and reply shapes sent over vaIPCnet to a separate server process, plus
 * constants that name its database file and its API level. Each request is a class nested in
 * PWServer that derives from InvokeMessage. A request that expects data back nests its own
 * ReturnValue deriving from Reply, and every such class is marked DataContract with DataMember
 * fields. Shared shapes such as BufferEntry, IpcConfiguration and SuppressionDto sit beside the
 * requests that carry them in lists. Apart from DbFileNameForEpoch these types hold only data, so
 * any rule about order, paging or meaning is up to the code that fills and reads the fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using vaIPCnet;

namespace TelvoVan.VaCodeInspections.IPC.Messages
{
    /// <summary>
    /// The four class attributes come from vaIPCnet and give a class name, a service name and a
    /// server executable name as string literals. No C# code here refers to those strings, so a
    /// rename compiles cleanly yet changes what the library is handed.
    /// </summary>
    [QuickCall, Class("PWServer"), Service("PWServer"), vaIPCnet.Server("VaCodeInspectionsPWServer.exe")]
    public class PWServer
    {
        /// <summary>
        /// Feeds DbFileName below, so raising it to 2 would move the database name from "pwci.db"
        /// to "pwci.v2.db". As a const it is copied into each assembly that reads it at compile
        /// time, so two assemblies built at different times can hold different values until both
        /// are rebuilt.
        /// </summary>
        public const int SchemaEpoch = 1;

        /// <summary>
        /// Builds the database file name for a schema epoch. Any epoch above 1 gets its number
        /// spliced in, so 3 gives "pwci.v3.db". Epoch 1, 0 and every negative value all fall back
        /// to the plain "pwci.db", so they share one file name.
        /// </summary>
        public static string DbFileNameForEpoch(int epoch)
        {
            // The test is strictly greater than 1, so 2 is the first epoch that yields a versioned
            // name, and only positive numbers ever reach the concatenation.
            return epoch > 1 ? "pwci.v" + epoch + ".db" : "pwci.db";
        }

        /// <summary>
        /// Computed once when the type is initialized, from SchemaEpoch 1, so it holds "pwci.db".
        /// Unlike the const, it is read at run time from this assembly rather than copied into
        /// callers.
        /// </summary>
        public static readonly string DbFileName = DbFileNameForEpoch(SchemaEpoch);

        /// <summary>
        /// Initialize has an int field for the client's level and its reply one for the server's
        /// level, so the two numbers can be compared after that exchange. Being const, each built
        /// assembly keeps the value it was compiled with.
        /// </summary>
        public const int ApiLevel = 8;

        /// <summary>
        /// The only request here that carries an API level. Its fields describe the solution and
        /// where its data goes, and its reply holds an ok flag, an error text and the server's
        /// level.
        /// </summary>
        [Serializable, DataContract]
        public class Initialize : InvokeMessage
        {
            [DataMember] public string SolutionName;
            [DataMember] public string SolutionPath;
            [DataMember] public string SolutionGuid;     // .sln GUID
            [DataMember] public string DataDir;          // base dir for all solution DBs
            /// <summary>
            /// Unset bools arrive as false, so a sender that leaves this out gets the not-paused
            /// case.
            /// </summary>
            [DataMember] public bool   StartPaused;
            [DataMember] public string DbRootSubDir;
            [DataMember] public string TargetSubDir;
            [DataMember] public string TargetName;
            [DataMember] public int    ClientApiLevel;   // client's PWServer.ApiLevel

            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                /// <summary>
                /// The type does not tie ok to error; it is up to the filling side what error holds
                /// when ok is true.
                /// </summary>
                [DataMember] public bool ok;
                [DataMember] public string error; // server error message on failure
                [DataMember] public int ServerApiLevel; // server's PWServer.ApiLevel
            }
        }

        /// <summary>
        /// Takes no arguments, and its reply carries only the single was_idle flag.
        /// </summary>
        [Serializable, DataContract]
        public class Quit : InvokeMessage
        {
            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool was_idle; // the server had no run going when told to quit
            }
        }

        /// <summary>
        /// One of five requests here marked LengthyCall, along with UpdateBuffers,
        /// CollectSupportInfo, BackupDb and BrowseDb. Its reply returns a SessionStart of the same
        /// DateTime type that GetStats reports, so the two values can be compared directly.
        /// </summary>
        [Serializable, DataContract, LengthyCall]
        public class ResetStatsSession : InvokeMessage
        {
            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;          // server error message on failure
                [DataMember] public DateTime SessionStart;
            }
        }

        /// <summary>
        /// Takes no arguments; its reply is a flat snapshot of long counters, a few strings and
        /// bools, queue sizes as ints and two DateTime markers.
        /// </summary>
        [Serializable, DataContract]
        public class GetStats : InvokeMessage
        {
            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                /// <summary>
                /// Pairs with the session counters that follow. TotalsSince further down is the
                /// matching marker for the Total-prefixed block.
                /// </summary>
                [DataMember] public DateTime SessionStart;

                /// <summary>
                /// Every field from here through EditorLinkFetchesUnchangedCnt has a Total-prefixed
                /// twin in the same order below, 112 pairs in all. Adding a counter to one block
                /// without the other breaks that one-to-one layout. All of these are long, whether
                /// the name ends in _ms, Cnt or a plain noun.
                /// </summary>
                [DataMember] public long AddedTasksCnt;
                [DataMember] public long RunTasksCnt;
                [DataMember] public long RunTasks_ms;
                [DataMember] public long RunTasksNormalPri_ms;
                [DataMember] public long RunTasksLowPri_ms;
                [DataMember] public long RunTasksLowToNormalPriCnt;
                [DataMember] public long RunTasksExceptionsCnt;
                /// <summary>
                /// This Busy and Cap pair recurs as StartupScanSlotsBusy_ms with
                /// StartupScanSlotsCap_ms and FirstScanSlotsBusy_ms with FirstScanSlotsCap_ms, each
                /// as two separate longs with no derived field beside them.
                /// </summary>
                [DataMember] public long QueueSlotsBusy_ms;
                [DataMember] public long QueueSlotsCap_ms;

                /// <summary>
                /// The SolutionWalk fields in this block have names that parallel the timing fields
                /// a client sends in UpdateSolutionEnd, such as CfgCalls and SolutionWalkCfgCalls.
                /// They are separate fields, so changing one list does not change the other.
                /// </summary>
                [DataMember] public long SolutionUpdateCnt;
                [DataMember] public long SolutionUpdate_ms;
                [DataMember] public long SolutionUpdateQueueDirty_ms;
                [DataMember] public long SolutionUpdateLockWait_ms;
                [DataMember] public long SolutionUpdateLoad_ms;
                [DataMember] public long SolutionUpdateImport_ms;
                [DataMember] public long SolutionUpdateSave_ms;
                [DataMember] public long SolutionUpdateDepCheck_ms;
                [DataMember] public long SolutionUpdateDepFileChecks;
                [DataMember] public long SolutionUpdateDepPropagations;
                [DataMember] public long GetOrAddFileCnt;
                [DataMember] public long GetOrAddFileCached;
                [DataMember] public long GetOrAddFileQueried;
                [DataMember] public long GetOrAddFile_ms;
                [DataMember] public long SolutionWalkCnt;
                [DataMember] public long SolutionWalk_ms;
                [DataMember] public long SolutionWalkCollectFiles_ms;
                [DataMember] public long SolutionWalkBuildConfigs_ms;
                [DataMember] public long SolutionWalkCfgCalls;
                [DataMember] public long SolutionWalkCfgCacheHits;
                [DataMember] public long SolutionWalkProjectCfg_ms;
                [DataMember] public long SolutionWalkFileCfg_ms;
                [DataMember] public long SolutionWalkFileProps_ms;
                [DataMember] public long SolutionWalkSanitizeCalls;
                [DataMember] public long SolutionWalkSanitizeCacheHits;
                [DataMember] public long SolutionWalkSanitize_ms;
                [DataMember] public long SolutionWalkDirStats;
                [DataMember] public long SolutionWalkDirStatsSkipped;
                [DataMember] public long SolutionWalkMakefileLoad_ms;
                [DataMember] public long SolutionWalkMakefileSettings_ms;
                [DataMember] public long SolutionWalkAppendIncludes_ms;
                [DataMember] public long SolutionWalkItemsVisited;
                [DataMember] public long SolutionWalkItemsCollected;
                [DataMember] public long SolutionWalkItemEnum_ms;
                [DataMember] public long SolutionWalkItemProbe_ms;
                /// <summary>
                /// The ClangTidy counters are split into many phases, each a separate long; no
                /// field here holds their sum.
                /// </summary>
                [DataMember] public long ClangTidyParseCnt;
                [DataMember] public long ClangTidyParse_ms;
                [DataMember] public long ClangTidyChildStart_ms;
                [DataMember] public long ClangTidyChildSetup_ms;
                [DataMember] public long ClangTidyChildParse_ms;
                [DataMember] public long ClangTidyChildStop_ms;
                [DataMember] public long ClangTidyChildSpawn_ms;
                [DataMember] public long ClangTidyChildAcquire_ms;
                [DataMember] public long ClangTidyParserDestroy_ms;
                [DataMember] public long ClangTidyClaimCleanup_ms;
                [DataMember] public long ClangTidyStopInstance_ms;
                [DataMember] public long ClangTidyWaitExit_ms;
                [DataMember] public long ClangTidyDeleteTemp_ms;
                [DataMember] public long ClangTidyResultStoreCnt;
                [DataMember] public long ClangTidyResultStore_ms;
                [DataMember] public long DebugCompressCnt;
                [DataMember] public long DebugCompress_ms;
                /// <summary>
                /// Bytes in and out are kept apart, so a ratio has to be derived by the reader:
                /// 1000 in and 250 out gives one quarter, and no field carries that figure.
                /// </summary>
                [DataMember] public long DebugCompressBytesIn;
                [DataMember] public long DebugCompressBytesOut;
                [DataMember] public long ClangTidyParseExceptionsCnt;
                [DataMember] public long ParseTaskOverheadCnt;
                [DataMember] public long ParseTaskOverhead_ms;
                [DataMember] public long IncludeDepsUpdateCnt;
                [DataMember] public long IncludeDepsUpdate_ms;
                [DataMember] public long IncludeDepsHold_ms;
                [DataMember] public long IncludeDepsLoad_ms;
                [DataMember] public long IncludeDepsScan_ms;
                [DataMember] public long IncludeDepsSave_ms;
                [DataMember] public long IncludeDepsScanStatCnt;
                [DataMember] public long IncludeDepsScanSkipCnt;
                [DataMember] public long DbWriteLockWaitCnt;
                [DataMember] public long DbWriteLockWait_ms;
                [DataMember] public long DbWriteLockHeld_ms;
                [DataMember] public long ClangTidyStoreHold_ms;
                [DataMember] public long ClangTidyStoreDelete_ms;
                [DataMember] public long ClangTidyStoreSave_ms;
                [DataMember] public long BufferProvenanceHold_ms;
                [DataMember] public long ParseTaskOverheadHold_ms;
                [DataMember] public long PrewarmCnt;
                [DataMember] public long PrewarmFilesCnt;
                [DataMember] public long Prewarm_ms;
                [DataMember] public long DatabaseUpdateCnt;
                [DataMember] public long DatabaseUpdate_ms;
                [DataMember] public long DatabaseCleanupCnt;
                [DataMember] public long DatabaseCleanup_ms;
                [DataMember] public long FileSaveTriggerCnt;
                [DataMember] public long FileSaveTrigger_ms;
                [DataMember] public long FileSaveTriggerDependentFilesCnt;
                [DataMember] public long FileSaveTriggerDependencyPassesCnt;
                [DataMember] public long ManualReparseCnt;
                [DataMember] public long ManualReparse_ms;
                [DataMember] public long ManualReparseFilesCnt;
                [DataMember] public long ManualReparseQueuedItemsCnt;
                [DataMember] public long BufferUpdateCnt;
                [DataMember] public long BufferUpdate_ms;
                [DataMember] public long BufferUpdateDependentFilesCnt;
                [DataMember] public long BufferUpdateDependencyPassesCnt;
                [DataMember] public long FanoutRaisedCnt;
                [DataMember] public long FanoutAnswerCnt;
                [DataMember] public long FanoutAnswer_ms;
                [DataMember] public long FanoutQueuedItemsCnt;
                [DataMember] public long AppliedFixesCnt;
                [DataMember] public long ApplyFixesCnt;
                [DataMember] public long EditorLinkProbesCnt;
                [DataMember] public long EditorLinkProbesUnchangedCnt;
                [DataMember] public long EditorLinkFullRefetchCnt;
                [DataMember] public long EditorLinkFetchesCnt;
                [DataMember] public long EditorLinkFetchesUnchangedCnt;
                /// <summary>
                /// The StartupScan and FirstScan fields have no Total twin. The kind is free text,
                /// and the three bools are independent fields, so a combination such as in progress
                /// together with has result can be sent.
                /// </summary>
                [DataMember] public string StartupScanKind;
                [DataMember] public long StartupScanItems;
                [DataMember] public long StartupScan_ms;
                [DataMember] public bool StartupScanInProgress;
                [DataMember] public bool StartupScanHasResult;
                [DataMember] public bool StartupScanPartial;
                [DataMember] public long StartupScanSlotsBusy_ms;
                [DataMember] public long StartupScanSlotsCap_ms;
                [DataMember] public long FirstScanItems;
                [DataMember] public long FirstScan_ms;
                /// <summary>
                /// A string, not a DateTime like SessionStart and TotalsSince, so its format is
                /// whatever the writing side chooses.
                /// </summary>
                [DataMember] public string FirstScanAt;
                [DataMember] public long FirstScanSlotsBusy_ms;
                [DataMember] public long FirstScanSlotsCap_ms;

                /// <summary>
                /// Queue sizes here are int, unlike the long counters. GetQueueState and
                /// GetRunState carry a similar set under PendingTasks names.
                /// </summary>
                [DataMember] public int QueueRunning;
                [DataMember] public int QueuePendingControl;
                [DataMember] public int QueuePendingTop;
                [DataMember] public int QueuePendingHigh;
                [DataMember] public int QueuePendingNormal;
                [DataMember] public int QueuePendingLow;

                /// <summary>
                /// Marks the start of the Total-prefixed block, much as SessionStart does for the
                /// session block.
                /// </summary>
                [DataMember] public DateTime TotalsSince;

                [DataMember] public long TotalAddedTasksCnt;
                [DataMember] public long TotalRunTasksCnt;
                [DataMember] public long TotalRunTasks_ms;
                [DataMember] public long TotalRunTasksNormalPri_ms;
                [DataMember] public long TotalRunTasksLowPri_ms;
                [DataMember] public long TotalRunTasksLowToNormalPriCnt;
                [DataMember] public long TotalRunTasksExceptionsCnt;
                [DataMember] public long TotalQueueSlotsBusy_ms;
                [DataMember] public long TotalQueueSlotsCap_ms;
                [DataMember] public long TotalSolutionUpdateCnt;
                [DataMember] public long TotalSolutionUpdate_ms;
                [DataMember] public long TotalSolutionUpdateQueueDirty_ms;
                [DataMember] public long TotalSolutionUpdateLockWait_ms;
                [DataMember] public long TotalSolutionUpdateLoad_ms;
                [DataMember] public long TotalSolutionUpdateImport_ms;
                [DataMember] public long TotalSolutionUpdateSave_ms;
                [DataMember] public long TotalSolutionUpdateDepCheck_ms;
                [DataMember] public long TotalSolutionUpdateDepFileChecks;
                [DataMember] public long TotalSolutionUpdateDepPropagations;
                [DataMember] public long TotalGetOrAddFileCnt;
                [DataMember] public long TotalGetOrAddFileCached;
                [DataMember] public long TotalGetOrAddFileQueried;
                [DataMember] public long TotalGetOrAddFile_ms;
                [DataMember] public long TotalSolutionWalkCnt;
                [DataMember] public long TotalSolutionWalk_ms;
                [DataMember] public long TotalSolutionWalkCollectFiles_ms;
                [DataMember] public long TotalSolutionWalkBuildConfigs_ms;
                [DataMember] public long TotalSolutionWalkCfgCalls;
                [DataMember] public long TotalSolutionWalkCfgCacheHits;
                [DataMember] public long TotalSolutionWalkProjectCfg_ms;
                [DataMember] public long TotalSolutionWalkFileCfg_ms;
                [DataMember] public long TotalSolutionWalkFileProps_ms;
                [DataMember] public long TotalSolutionWalkSanitizeCalls;
                [DataMember] public long TotalSolutionWalkSanitizeCacheHits;
                [DataMember] public long TotalSolutionWalkSanitize_ms;
                [DataMember] public long TotalSolutionWalkDirStats;
                [DataMember] public long TotalSolutionWalkDirStatsSkipped;
                [DataMember] public long TotalSolutionWalkMakefileLoad_ms;
                [DataMember] public long TotalSolutionWalkMakefileSettings_ms;
                [DataMember] public long TotalSolutionWalkAppendIncludes_ms;
                [DataMember] public long TotalSolutionWalkItemsVisited;
                [DataMember] public long TotalSolutionWalkItemsCollected;
                [DataMember] public long TotalSolutionWalkItemEnum_ms;
                [DataMember] public long TotalSolutionWalkItemProbe_ms;
                [DataMember] public long TotalClangTidyParseCnt;
                [DataMember] public long TotalClangTidyParse_ms;
                [DataMember] public long TotalClangTidyChildStart_ms;
                [DataMember] public long TotalClangTidyChildSetup_ms;
                [DataMember] public long TotalClangTidyChildParse_ms;
                [DataMember] public long TotalClangTidyChildStop_ms;
                [DataMember] public long TotalClangTidyChildSpawn_ms;
                [DataMember] public long TotalClangTidyChildAcquire_ms;
                [DataMember] public long TotalClangTidyParserDestroy_ms;
                [DataMember] public long TotalClangTidyClaimCleanup_ms;
                [DataMember] public long TotalClangTidyStopInstance_ms;
                [DataMember] public long TotalClangTidyWaitExit_ms;
                [DataMember] public long TotalClangTidyDeleteTemp_ms;
                [DataMember] public long TotalClangTidyResultStoreCnt;
                [DataMember] public long TotalClangTidyResultStore_ms;
                [DataMember] public long TotalDebugCompressCnt;
                [DataMember] public long TotalDebugCompress_ms;
                [DataMember] public long TotalDebugCompressBytesIn;
                [DataMember] public long TotalDebugCompressBytesOut;
                [DataMember] public long TotalClangTidyParseExceptionsCnt;
                [DataMember] public long TotalParseTaskOverheadCnt;
                [DataMember] public long TotalParseTaskOverhead_ms;
                [DataMember] public long TotalIncludeDepsUpdateCnt;
                [DataMember] public long TotalIncludeDepsUpdate_ms;
                [DataMember] public long TotalIncludeDepsHold_ms;
                [DataMember] public long TotalIncludeDepsLoad_ms;
                [DataMember] public long TotalIncludeDepsScan_ms;
                [DataMember] public long TotalIncludeDepsSave_ms;
                [DataMember] public long TotalIncludeDepsScanStatCnt;
                [DataMember] public long TotalIncludeDepsScanSkipCnt;
                [DataMember] public long TotalDbWriteLockWaitCnt;
                [DataMember] public long TotalDbWriteLockWait_ms;
                [DataMember] public long TotalDbWriteLockHeld_ms;
                [DataMember] public long TotalClangTidyStoreHold_ms;
                [DataMember] public long TotalClangTidyStoreDelete_ms;
                [DataMember] public long TotalClangTidyStoreSave_ms;
                [DataMember] public long TotalBufferProvenanceHold_ms;
                [DataMember] public long TotalParseTaskOverheadHold_ms;
                [DataMember] public long TotalPrewarmCnt;
                [DataMember] public long TotalPrewarmFilesCnt;
                [DataMember] public long TotalPrewarm_ms;
                [DataMember] public long TotalDatabaseUpdateCnt;
                [DataMember] public long TotalDatabaseUpdate_ms;
                [DataMember] public long TotalDatabaseCleanupCnt;
                [DataMember] public long TotalDatabaseCleanup_ms;
                [DataMember] public long TotalFileSaveTriggerCnt;
                [DataMember] public long TotalFileSaveTrigger_ms;
                [DataMember] public long TotalFileSaveTriggerDependentFilesCnt;
                [DataMember] public long TotalFileSaveTriggerDependencyPassesCnt;
                [DataMember] public long TotalManualReparseCnt;
                [DataMember] public long TotalManualReparse_ms;
                [DataMember] public long TotalManualReparseFilesCnt;
                [DataMember] public long TotalManualReparseQueuedItemsCnt;
                [DataMember] public long TotalBufferUpdateCnt;
                [DataMember] public long TotalBufferUpdate_ms;
                [DataMember] public long TotalBufferUpdateDependentFilesCnt;
                [DataMember] public long TotalBufferUpdateDependencyPassesCnt;
                [DataMember] public long TotalFanoutRaisedCnt;
                [DataMember] public long TotalFanoutAnswerCnt;
                [DataMember] public long TotalFanoutAnswer_ms;
                [DataMember] public long TotalFanoutQueuedItemsCnt;
                [DataMember] public long TotalAppliedFixesCnt;
                [DataMember] public long TotalApplyFixesCnt;
                [DataMember] public long TotalEditorLinkProbesCnt;
                [DataMember] public long TotalEditorLinkProbesUnchangedCnt;
                [DataMember] public long TotalEditorLinkFullRefetchCnt;
                [DataMember] public long TotalEditorLinkFetchesCnt;
                [DataMember] public long TotalEditorLinkFetchesUnchangedCnt;
            }
        }

        /// <summary>
        /// Detailed queue snapshot. GetRunState below repeats RunningTasksCount, PendingTasksTotal,
        /// IsEmpty, QueueRunState and RunningTaskNames without the per-priority counts and JSON,
        /// and adds SupportDumpProgress.
        /// </summary>
        [Serializable, DataContract]
        public class GetQueueState : InvokeMessage
        {
            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;

                [DataMember] public int RunningTasksCount;
                /// <summary>
                /// The total and IsEmpty are sent next to the per-priority counts rather than
                /// worked out by the reader, so the type alone does not guarantee they agree.
                /// </summary>
                [DataMember] public int PendingTasksTotal;
                [DataMember] public int PendingTasksControl;
                [DataMember] public int PendingTasksTop;
                [DataMember] public int PendingTasksHigh;
                [DataMember] public int PendingTasksNormal;
                [DataMember] public int PendingTasksLow;
                [DataMember] public bool IsEmpty;

                [DataMember] public List<string> RunningTaskNames;
                /// <summary>
                /// Task details travel as JSON text in plain strings, so their layout is checked
                /// only by the code that parses them.
                /// </summary>
                [DataMember] public string TasksJson;
                [DataMember] public string LateTasksJson;
                [DataMember] public PWQueueRunState QueueRunState;
            }
        }

        /// <summary>
        /// A lighter reply than GetQueueState, with the same field types for the fields the two
        /// share.
        /// </summary>
        [Serializable, DataContract]
        public class GetRunState : InvokeMessage
        {
            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public int RunningTasksCount;
                [DataMember] public int PendingTasksTotal;
                [DataMember] public bool IsEmpty;
                [DataMember] public PWQueueRunState QueueRunState;
                [DataMember] public List<string> RunningTaskNames;
                /// <summary>
                /// Progress is plain text, so any number or stage inside it is formatted by the
                /// sender.
                /// </summary>
                [DataMember] public string SupportDumpProgress;
            }
        }

        /// <summary>
        /// Its reply returns the queue's run state next to ok and error, so a caller sees the state
        /// after the command without a separate GetRunState call.
        /// </summary>
        [Serializable, DataContract]
        public class ControlQueue : InvokeMessage
        {
            /// <summary>
            /// The command is free text rather than an enum, so the compiler does not restrict
            /// which commands can be sent.
            /// </summary>
            [DataMember] public string Command;

            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;
                [DataMember] public PWQueueRunState QueueRunState;
            }
        }

        /// <summary>
        /// Applies one Action to a list of TaskIds with optional Args, all strings. The reply
        /// returns a list of error strings next to one ok flag.
        /// </summary>
        [Serializable, DataContract]
        public class ExecuteTaskActions : InvokeMessage
        {
            [DataMember] public string Action;
            [DataMember] public List<string> TaskIds;
            [DataMember] public List<string> Args;

            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public List<string> errors;
            }
        }

        /// <summary>
        /// One of ten requests here with no nested ReturnValue. The others are NotifyFilesSaved,
        /// RequestReparse, NotifyFixesApplied, UpdateBuffers, SetCheckersConfig, SetPWSettings,
        /// AnswerFanoutQuestion, UpdateSolutionProject and UpdateSolutionEnd.
        /// </summary>
        [Serializable, DataContract]
        public class InitiateSolutionUpdate : InvokeMessage
        {
            /// <summary>
            /// Defaults to false when a sender leaves it unset.
            /// </summary>
            [DataMember] public bool SuppressReparse;
        }

        /// <summary>
        /// Has the same shape as RequestReparse, a single FilePaths list; the two differ only by
        /// type, so the type itself is what tells the requests apart.
        /// </summary>
        [Serializable, DataContract]
        public class NotifyFilesSaved : InvokeMessage
        {
            [DataMember] public List<string> FilePaths;
        }

        [Serializable, DataContract]
        public class RequestReparse : InvokeMessage
        {
            [DataMember] public List<string> FilePaths;
        }

        /// <summary>
        /// One checker name with a count, used as a list element inside NotifyFixesApplied.
        /// </summary>
        [Serializable, DataContract]
        public class AppliedFixGroup
        {
            [DataMember] public string Checker;
            [DataMember] public int Count;
        }

        /// <summary>
        /// Count and FileCount are sent next to the Checkers and Files lists. The type does not
        /// force Count to equal the sum of group counts or FileCount to equal Files.Count, so
        /// consistency, such as groups of 3 and 4 with a Count of 7, is left to the sender.
        /// </summary>
        [Serializable, DataContract]
        public class NotifyFixesApplied : InvokeMessage
        {
            [DataMember] public int Count;
            [DataMember] public List<AppliedFixGroup> Checkers;
            [DataMember] public int FileCount;
            [DataMember] public List<string> Files;
        }

        /// <summary>
        /// Carries one file's whole text as a single string together with ExpectedDiskSha, also
        /// text, so large files travel in full in each entry.
        /// </summary>
        [Serializable, DataContract]
        public class BufferEntry
        {
            [DataMember] public string FilePath;
            [DataMember] public string Content;
            [DataMember] public string ExpectedDiskSha;
        }

        /// <summary>
        /// Sends a batch of BufferEntry items under one Seq number for the whole batch, not one per
        /// entry. Seq is long, so it does not wrap in any realistic run.
        /// </summary>
        [Serializable, DataContract, LengthyCall]
        public class UpdateBuffers : InvokeMessage
        {
            [DataMember] public List<BufferEntry> Buffers;
            [DataMember] public long Seq;
        }

        /// <summary>
        /// A key and value pair used as a list element instead of a dictionary, so duplicate keys
        /// can be sent and their handling is up to the receiver.
        /// </summary>
        [Serializable, DataContract]
        public class CheckerOptionEntry
        {
            [DataMember] public string Key;
            [DataMember] public string Value;
        }

        [Serializable, DataContract]
        public class SetCheckersConfig : InvokeMessage
        {
            /// <summary>
            /// Both filters are single strings, so any list structure inside them is a text format
            /// set by the sender.
            /// </summary>
            [DataMember] public string CheckFilter;
            [DataMember] public string WarningFilter;
            [DataMember] public List<CheckerOptionEntry> Options;
        }

        /// <summary>
        /// Mode and policy settings are plain ints with no enum here, so their allowed values are
        /// not expressed in this type. All twelve settings travel together in one message.
        /// </summary>
        [Serializable, DataContract]
        public class SetPWSettings : InvokeMessage
        {
            [DataMember] public int CoresMode;
            [DataMember] public int ExplicitCores;
            [DataMember] public int LowPriMode;
            [DataMember] public int LowPriorityCores;
            [DataMember] public int FanoutThreshold;
            [DataMember] public int FanoutPolicy;
            [DataMember] public int MaxBackups;
            [DataMember] public int MaxLogSizeMB;
            [DataMember] public bool ConfirmEachParse;
            [DataMember] public bool ConfirmEachCIParse;
            [DataMember] public bool ConcurrentBufferUpdates;
            [DataMember] public bool StoreDebugOutput;
        }

        /// <summary>
        /// The caller supplies TargetPath; the reply only reports ok and error.
        /// </summary>
        [Serializable, DataContract]
        public class ExportDb : InvokeMessage
        {
            [DataMember] public string TargetPath;

            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;
            }
        }

        /// <summary>
        /// The LengthyCall attribute on its own line applies the same as inside one attribute list.
        /// The reply gives the zip's path and its size as a long.
        /// </summary>
        [Serializable, DataContract]
        [LengthyCall]
        public class CollectSupportInfo : InvokeMessage
        {
            [DataMember] public string FilePath;
            [DataMember] public string ProjectName;

            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;
                [DataMember] public string ZipPath;
                [DataMember] public long ZipBytes;
            }
        }

        /// <summary>
        /// Takes no arguments; the reply returns the path of the backup it made, next to ok and
        /// error.
        /// </summary>
        [Serializable, DataContract, LengthyCall]
        public class BackupDb : InvokeMessage
        {
            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;
                [DataMember] public string BackupPath;
            }
        }

        /// <summary>
        /// Its int Id has the same type as AnswerFanoutQuestion.Id below.
        /// </summary>
        [Serializable, DataContract]
        public class FanoutQuestionDto
        {
            [DataMember] public int Id;
            [DataMember] public int AffectedCount;
            [DataMember] public string Description;
        }

        /// <summary>
        /// Besides the questions, the reply carries three bools that are independent of the list,
        /// so an empty list can come with any mix of them.
        /// </summary>
        [Serializable, DataContract]
        public class GetFanoutQuestions : InvokeMessage
        {
            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public List<FanoutQuestionDto> Questions;
                [DataMember] public bool DbLockedByAnother;
                [DataMember] public bool BootstrapComplete;
                [DataMember] public bool SolutionIsFirstEver;
            }
        }

        [Serializable, DataContract]
        public class AnswerFanoutQuestion : InvokeMessage
        {
            [DataMember] public int Id;
            /// <summary>
            /// The answer is an int with no enum here, so its allowed values are not stated in this
            /// type.
            /// </summary>
            [DataMember] public int Action;
        }

        /// <summary>
        /// Nullable bools and ints let each setting be absent, which is a value distinct from false
        /// or 0. The include, define and directory fields are single strings, so any list inside
        /// them is a text format chosen by the sender.
        /// </summary>
        [Serializable, DataContract]
        public class IpcConfiguration
        {
            /// <summary>
            /// IpcProjectItem.ConfigurationId and UpdateSolutionProject.CurrentConfigurationId are
            /// ints of the same type as this Id.
            /// </summary>
            [DataMember] public int Id;
            [DataMember] public string Name;
            [DataMember] public string SystemIncludeDirs;
            [DataMember] public string UserIncludeDirs;
            [DataMember] public string ForcedIncludes;
            [DataMember] public string Defines;
            [DataMember] public string SourceDirs;
            [DataMember] public string PlatformToolset;
            [DataMember] public string VSVer;
            [DataMember] public bool? SuppressErrors;
            [DataMember] public bool? EnableWarnings;
            [DataMember] public bool? EnableProfiling;
            [DataMember] public bool? Is64Bit;
            [DataMember] public bool? IsManaged;
            [DataMember] public bool? CompileAsC;
            [DataMember] public int? CppStd;
            [DataMember] public string Target;
            [DataMember] public bool? NoStdInc;
            [DataMember] public string StdafxH;
            [DataMember] public bool? UTF8IfNoBom;
            [DataMember] public bool? ExtensionlessFileIsHeader;
            [DataMember] public string ExtHeader;
        }

        /// <summary>
        /// Used for both ProjectItems and OpenedFiles in UpdateSolutionProject, so the two lists
        /// share one shape.
        /// </summary>
        [Serializable, DataContract]
        public class IpcProjectItem
        {
            [DataMember] public string Name;
            [DataMember] public string FilePath;
            [DataMember] public int ConfigurationId;
        }

        /// <summary>
        /// Each message carries one project's name, guid and path with its configurations, items
        /// and opened files, plus independent bool flags.
        /// </summary>
        [Serializable, DataContract]
        public class UpdateSolutionProject : InvokeMessage
        {
            [DataMember] public string Name;
            [DataMember] public string Guid;              // project guid
            [DataMember] public string Path;              // full path
            [DataMember] public int Part;
            [DataMember] public int CurrentConfigurationId;
            [DataMember] public bool IsStartupProject;
            [DataMember] public bool IsUnloaded;
            [DataMember] public bool PreserveWhenAbsent;
            [DataMember] public bool IsExcluded;
            /// <summary>
            /// UpdateSolutionEnd has a field of the same name, so each message of an update can
            /// state this flag.
            /// </summary>
            [DataMember] public bool IsIncrementalUpdate;
            [DataMember] public List<IpcConfiguration> Configurations;
            [DataMember] public List<IpcProjectItem> ProjectItems;
            [DataMember] public List<IpcProjectItem> OpenedFiles;
        }

        /// <summary>
        /// Ends an update with a set of timings and counts, all long; apart from SendSolution_ms,
        /// each name matches a SolutionWalk field in GetStats without that prefix or with a short
        /// form such as BuildConfigurations_ms for SolutionWalkBuildConfigs_ms.
        /// </summary>
        [Serializable, DataContract]
        public class UpdateSolutionEnd : InvokeMessage
        {
            [DataMember] public bool IsIncrementalUpdate;

            [DataMember] public long SendSolution_ms;
            [DataMember] public long CollectFiles_ms;
            [DataMember] public long BuildConfigurations_ms;

            [DataMember] public long CfgCalls;
            [DataMember] public long CfgCacheHits;
            [DataMember] public long ProjectCfg_ms;
            [DataMember] public long FileCfg_ms;
            [DataMember] public long FileProps_ms;
            [DataMember] public long SanitizeCalls;
            [DataMember] public long SanitizeCacheHits;
            [DataMember] public long Sanitize_ms;

            [DataMember] public long DirStats;
            [DataMember] public long DirStatsSkipped;
            [DataMember] public long MakefileLoad_ms;
            [DataMember] public long MakefileSettings_ms;
            [DataMember] public long AppendIncludes_ms;

            [DataMember] public long ItemsVisited;
            [DataMember] public long ItemsCollected;
            [DataMember] public long ItemEnum_ms;
            [DataMember] public long ItemProbe_ms;
        }

        /// <summary>
        /// Paged log query. The reply echoes PageIndex and adds TotalCount, so the page count is a
        /// ceiling division the reader does: 250 entries at PageSize 100 give 3 pages.
        /// </summary>
        [Serializable, DataContract]
        public class GetLogs : InvokeMessage
        {
            [Serializable, DataContract]
            public class LogEntryDto
            {
                [DataMember] public int Id;
                /// <summary>
                /// A time kept as a long rather than a DateTime, so the reader converts it.
                /// </summary>
                [DataMember] public long TimeTicks;
                [DataMember] public string Component;
                [DataMember] public string Level;
                [DataMember] public string Message;
            }

            [DataMember] public int PageIndex;
            [DataMember] public int PageSize;
            /// <summary>
            /// MinLevel is a string, as is each entry's Level, so any ordering of levels is applied
            /// by the receiving side.
            /// </summary>
            [DataMember] public string MinLevel;
            [DataMember] public string TextFilter;

            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;
                [DataMember] public List<LogEntryDto> Entries;
                [DataMember] public int PageIndex;
                [DataMember] public int TotalCount;
            }
        }

        /// <summary>
        /// Filters come in include and exclude pairs for checkers, project names, project guids and
        /// file paths. An unset list arrives as null.
        /// </summary>
        [Serializable, DataContract]
        public class GetResults : InvokeMessage
        {
            [DataMember] public List<string> IncludeCheckers;
            [DataMember] public List<string> ExcludeCheckers;
            [DataMember] public List<string> IncludeProjectNames;
            [DataMember] public List<string> ExcludeProjectNames;
            [DataMember] public List<string> IncludeProjectGuids;
            [DataMember] public List<string> ExcludeProjectGuids;
            [DataMember] public List<string> IncludeFilePaths;
            [DataMember] public List<string> ExcludeFilePaths;
            /// <summary>
            /// AfterLastId and the reply's LastId are both int, and MaxCount sits next to the
            /// reply's HasMore flag, so a result can be read in pages.
            /// </summary>
            [DataMember] public int AfterLastId;
            [DataMember] public int MaxCount;
            [DataMember] public bool IncludeSuppressed;
            /// <summary>
            /// A long that matches the reply's Generation, along with RequiresFullRefetch in the
            /// reply.
            /// </summary>
            [DataMember] public long SinceGeneration;

            [Serializable, DataContract]
            public class ResultRowDto
            {
                [DataMember] public int Id;
                [DataMember] public int ProjectItemId;
                [DataMember] public string CheckName;
                [DataMember] public string FilePath;
                [DataMember] public int TriggerLine;
                /// <summary>
                /// The span fields are nullable while TriggerLine is not, so a row always carries a
                /// line number, 0 if unset, but may lack a span.
                /// </summary>
                [DataMember] public int? TriggerSpanStart;
                [DataMember] public int? TriggerSpanLength;
                [DataMember] public int? TriggerSpanMode;
                [DataMember] public string Tooltip;
                [DataMember] public bool Valid;
                [DataMember] public bool HasFix;
                [DataMember] public string ProjectName;
                [DataMember] public string SuppressedBy;
            }

            /// <summary>
            /// Pairs a project item id with a fix id, both int like ResultRowDto.ProjectItemId and
            /// ResultRowDto.Id.
            /// </summary>
            [Serializable, DataContract]
            public class ReparseDto
            {
                [DataMember] public int ProjectItemId;
                [DataMember] public int FirstNewFixId;
            }

            /// <summary>
            /// Holds an old and a new project name as plain strings, matching the string
            /// ProjectName on each result row.
            /// </summary>
            [Serializable, DataContract]
            public class ProjectRenameDto
            {
                [DataMember] public string OldName;
                [DataMember] public string NewName;
            }

            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;
                [DataMember] public List<ResultRowDto> Rows;
                /// <summary>
                /// LastId and HasMore come back next to Generation and RequiresFullRefetch, so one
                /// reply can hold a page of rows along with generation data.
                /// </summary>
                [DataMember] public int LastId;
                [DataMember] public bool HasMore;
                [DataMember] public long Generation;
                [DataMember] public bool RequiresFullRefetch;
                [DataMember] public List<ReparseDto> Reparses;
                [DataMember] public List<ProjectRenameDto> ProjectRenames;
                /// <summary>
                /// Three separate lists of item ids; the type does not stop one id from appearing
                /// in more than one list.
                /// </summary>
                [DataMember] public List<int> QueuedItemIds;
                [DataMember] public List<int> ProcessingItemIds;
                [DataMember] public List<int> FailedItemIds;
            }
        }

        /// <summary>
        /// FixIds are int, like ResultRowDto.Id. KnownGeneration is long, like the reply's
        /// Generation, and the reply also has Unchanged and RequiresFullRefetch flags.
        /// </summary>
        [Serializable, DataContract]
        public class GetFixDetails : InvokeMessage
        {
            [Serializable, DataContract]
            public class FixDetailDto
            {
                [DataMember] public int Id;
                /// <summary>
                /// Both details travel as JSON text, so their layout is checked only by the code
                /// that parses them.
                /// </summary>
                [DataMember] public string QuickFixSketchJson;
                [DataMember] public string CheckerOptionsJson;
            }

            [DataMember] public List<int> FixIds;
            [DataMember] public string FilePathScope;
            [DataMember] public List<string> IncludeCheckers;
            [DataMember] public List<string> ExcludeCheckers;
            [DataMember] public long KnownGeneration;
            [DataMember] public bool WantChangedFiles;

            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;
                [DataMember] public List<FixDetailDto> Fixes;
                [DataMember] public long Generation;
                [DataMember] public bool Unchanged;
                [DataMember] public List<string> ChangedFilePaths;
                [DataMember] public bool RequiresFullRefetch;
            }
        }

        /// <summary>
        /// Returns the distinct checkers with counts, the projects and the file paths, plus a
        /// SuppressedCount, with IncludeSuppressed as the only argument.
        /// </summary>
        [Serializable, DataContract]
        public class GetResultFacets : InvokeMessage
        {
            [DataMember] public bool IncludeSuppressed;

            [Serializable, DataContract]
            public class ProjectDto
            {
                [DataMember] public string Name;
                [DataMember] public string Guid;
            }

            [Serializable, DataContract]
            public class CheckerDto
            {
                [DataMember] public string Name;
                [DataMember] public int Count;
            }

            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;
                [DataMember] public List<CheckerDto> Checkers;
                [DataMember] public List<ProjectDto> Projects;
                [DataMember] public List<string> FilePaths;
                [DataMember] public int SuppressedCount;
            }
        }

        /// <summary>
        /// Every field, including Added, is a string, so dates or scopes inside them are text
        /// formats set by the writer.
        /// </summary>
        [Serializable, DataContract]
        public class SuppressionDto
        {
            [DataMember] public string Key;
            [DataMember] public string Scope;
            [DataMember] public string Target;
            [DataMember] public string Checker;
            [DataMember] public string Added;
            [DataMember] public string ResolvedTarget;
        }

        [Serializable, DataContract]
        public class GetSuppressions : InvokeMessage
        {
            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;
                [DataMember] public List<SuppressionDto> Rules;
            }
        }

        /// <summary>
        /// The reply's Added is an int count, a different field from the string Added on
        /// SuppressionDto.
        /// </summary>
        [Serializable, DataContract]
        public class AddSuppressions : InvokeMessage
        {
            [DataMember] public List<SuppressionDto> Rules;

            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;
                [DataMember] public int Added;
            }
        }

        /// <summary>
        /// Removes by Keys, strings of the same type as SuppressionDto.Key, and reports how many
        /// were removed as an int.
        /// </summary>
        [Serializable, DataContract]
        public class RemoveSuppressions : InvokeMessage
        {
            [DataMember] public List<string> Keys;

            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;
                [DataMember] public int Removed;
            }
        }

        /// <summary>
        /// Takes a Query string, three int ids, a path filter and MaxCount; the reply returns rows
        /// of string keys and values.
        /// </summary>
        [Serializable, DataContract, LengthyCall]
        public class BrowseDb : InvokeMessage
        {
            [Serializable, DataContract]
            public class DbRow
            {
                /// <summary>
                /// Keys and Values are two separate lists; nothing in the type ties their lengths
                /// together, so any pairing by position is up to the sender and the reader.
                /// </summary>
                [DataMember] public List<string> Keys;
                [DataMember] public List<string> Values;
            }

            [DataMember] public string Query;
            [DataMember] public int ProjectId;
            [DataMember] public int FileId;
            [DataMember] public int ProjectItemId;
            [DataMember] public string FilePathFilter;
            [DataMember] public int MaxCount;

            [Serializable, DataContract]
            public class ReturnValue : Reply
            {
                [DataMember] public bool ok;
                [DataMember] public string error;
                [DataMember] public List<DbRow> Rows;
            }
        }
    }
}
