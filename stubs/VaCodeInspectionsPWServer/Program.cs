// Stands in for VaCodeInspectionsPWServer.exe, the project-wide inspections server (its engine is not in the tree).
// It answers every message of the PW contract (022 PWServer.cs, ApiLevel 8) over vaIPCnet's server side, as the CI
// server does. It runs no analysis: it holds what the client sends (projects, files, suppressions)
// in <DataDir>/PWCIdbs[/<DbRootSubDir>]/<solution>_<hash>[/<TargetSubDir>]/pwci.db (JSON), so its results are none.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using TelvoVan.VaCodeInspections.IPC.Messages;
using vaIPCnet;

namespace TelvoVan.VaCodeInspections.PWServerStandIn
{
    [DataContract]
    public class ProjectRow
    {
        [DataMember] public int Id;
        [DataMember] public string Name, Guid, Path;
        [DataMember] public bool IsUnloaded, IsExcluded;
        [DataMember] public List<PWServer.IpcConfiguration> Configurations = new List<PWServer.IpcConfiguration>();
        [DataMember] public List<PWServer.IpcProjectItem> Items = new List<PWServer.IpcProjectItem>();
    }

    [DataContract]
    public class Db
    {
        [DataMember] public int NextProjectId = 1;
        [DataMember] public List<ProjectRow> Projects = new List<ProjectRow>();
        [DataMember] public List<PWServer.SuppressionDto> Suppressions = new List<PWServer.SuppressionDto>();
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            foreach (var m in typeof(Handlers).GetMethods().Where(m => m.IsStatic && m.GetParameters().Length == 1 && typeof(InvokeMessage).IsAssignableFrom(m.GetParameters()[0].ParameterType)))
                typeof(Program).GetMethod(nameof(Register)).MakeGenericMethod(m.GetParameters()[0].ParameterType).Invoke(null, null);
            Server.RunServer<PWServerProcess>("PWServer", args);
        }

        public static void Register<M>() where M : InvokeMessage
        {
            Target t = InvokeOnServer.GetTarget<M>();
            Dispatcher.AddInvokeHandler<M, Handlers>(t._class, t.method);
        }

        class PWServerProcess : Server.IIpcServerProcessCallback, IDisposable
        {
            public void OnEndProcess() { Handlers.Close(); }
            public void OnError(string msg) { Handlers.Log("Error", msg); }
            public Server.IIpcServerConnectionCallback CreateCallbackInstance() { return new Connection(); }
            public void ReleaseConnection(Server.IIpcServerConnectionCallback conn) { }
            public void Dispose() { }
        }

        class Connection : Server.IIpcServerConnectionCallback
        {
            Server.IIpcServerConnectionThread ct;
            public void OnThreadStart(Server.IIpcServerConnectionThread ct) { this.ct = ct; }
            public void OnThreadEnd() { }
            public void OnError(string msg) { Handlers.Log("Error", msg); }
            public void OnRequest(byte[] data) { ct.WriteToClient(Encoding.UTF8.GetBytes(Dispatcher.Dispatch("VaCodeInspectionsPWServer.exe", "PWServer", Encoding.UTF8.GetString(data), false)), true); }
            public void OnNotify(byte[] data) { Dispatcher.Dispatch("VaCodeInspectionsPWServer.exe", "PWServer", Encoding.UTF8.GetString(data), true); }
            public void OnCancelResponse() { }
        }
    }

    public sealed class Handlers
    {
        static readonly object sync = new object();
        static Db db = new Db();
        static string dbDir, dbPath, lockPath;
        static bool firstEver, updateSeen;
        static long generation = 1;
        static PWQueueRunState runState;
        static readonly HashSet<string> sentThisUpdate = new HashSet<string>();
        static readonly List<PWServer.GetLogs.LogEntryDto> log = new List<PWServer.GetLogs.LogEntryDto>();
        static readonly string[] levels = { "Debug", "Info", "Warning", "Error" };
        static DateTime sessionStart = DateTime.Now, totalsSince = DateTime.Now;
        static readonly Dictionary<string, long> session = new Dictionary<string, long>(), totals = new Dictionary<string, long>();

        internal static void Log(string level, string message)
        {
            lock (log)
                log.Add(new PWServer.GetLogs.LogEntryDto { Id = log.Count + 1, TimeTicks = DateTime.Now.Ticks, Component = "PWServer", Level = level, Message = message });
        }

        static void Count(string name, long by = 1)
        {
            session.TryGetValue(name, out long s); session[name] = s + by;
            totals.TryGetValue(name, out long t); totals[name] = t + by;
        }

        static long Session(string name) { session.TryGetValue(name, out long v); return v; }
        static long Total(string name) { totals.TryGetValue(name, out long v); return v; }

        // the folder naming of the client's PWSettingsStore (SolutionDir / TargetDbDir)
        static string HalfSha256(string s)
        {
            byte[] h = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(s));
            return string.Concat(Enumerable.Range(0, 16).Select(i => ((byte)(h[i] ^ h[i + 16])).ToString("x2")));
        }

        static string ValidName(string name)
        {
            string v = new string((name ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            return v.Length == 0 ? "_" : v;
        }

        static void Save()
        {
            if (dbPath != null)
                File.WriteAllText(dbPath, JSON.Serialize(db));
        }

        internal static void Close()
        {
            lock (sync)
            {
                Save();
                if (lockPath != null)
                    File.Delete(lockPath);
            }
        }

        public static Reply Initialize(PWServer.Initialize m)
        {
            if (m.ClientApiLevel != PWServer.ApiLevel)
                return new PWServer.Initialize.ReturnValue { ServerApiLevel = PWServer.ApiLevel, error = "client API level " + m.ClientApiLevel + ", server " + PWServer.ApiLevel };
            if (string.IsNullOrWhiteSpace(m.DataDir) || string.IsNullOrWhiteSpace(m.SolutionPath))
                return new PWServer.Initialize.ReturnValue { ServerApiLevel = PWServer.ApiLevel, error = "no data dir or solution path" };
            lock (sync)
            {
                string root = Path.Combine(Path.GetFullPath(m.DataDir), "PWCIdbs");
                if (!string.IsNullOrEmpty(m.DbRootSubDir))
                    root = Path.Combine(root, m.DbRootSubDir);
                string solutionDir = Path.Combine(root, ValidName(m.SolutionName) + "_" + HalfSha256(Path.GetFullPath(m.SolutionPath).ToLowerInvariant()));
                string lockFile = Path.Combine(solutionDir, "pwci.lock");
                int pid;
                if (File.Exists(lockFile) && int.TryParse(File.ReadAllText(lockFile).Trim(), out pid) && pid != Process.GetCurrentProcess().Id && IsAlive(pid))
                    return new PWServer.Initialize.ReturnValue { ServerApiLevel = PWServer.ApiLevel, error = "the database is in use by process " + pid };
                dbDir = string.IsNullOrEmpty(m.TargetSubDir) ? solutionDir : Path.Combine(solutionDir, m.TargetSubDir);
                Directory.CreateDirectory(dbDir);
                File.WriteAllText(lockFile, Process.GetCurrentProcess().Id.ToString());
                lockPath = lockFile;
                dbPath = Path.Combine(dbDir, PWServer.DbFileName);
                firstEver = !File.Exists(dbPath);
                db = firstEver ? new Db() : JSON.Deserialize<Db>(File.ReadAllText(dbPath));
                runState = m.StartPaused ? PWQueueRunState.Paused : PWQueueRunState.Running;
                Save();
            }
            Log("Info", "Initialized for " + m.SolutionPath + " (target " + (m.TargetName ?? "-") + ")");
            return new PWServer.Initialize.ReturnValue { ok = true, ServerApiLevel = PWServer.ApiLevel };
        }

        internal static bool IsAlive(int pid)
        {
            try { return !Process.GetProcessById(pid).HasExited; }
            catch (ArgumentException) { return false; }
        }

        public static Reply Quit(PWServer.Quit m)
        {
            Log("Info", "Quit");
            Close(); // frees the lock before vaIPCnet drops the port file, so the client's lock probe never sees a quitting server
            Server.RequestStop();
            return new PWServer.Quit.ReturnValue { was_idle = true }; // no task ever runs here
        }

        public static Reply ResetStatsSession(PWServer.ResetStatsSession m)
        {
            lock (sync)
            {
                session.Clear();
                sessionStart = DateTime.Now;
                return new PWServer.ResetStatsSession.ReturnValue { ok = true, SessionStart = sessionStart };
            }
        }

        public static Reply GetStats(PWServer.GetStats m)
        {
            lock (sync)
                return new PWServer.GetStats.ReturnValue
                {
                    SessionStart = sessionStart, TotalsSince = totalsSince,
                    SolutionUpdateCnt = Session("SolutionUpdate"), TotalSolutionUpdateCnt = Total("SolutionUpdate"),
                    FileSaveTriggerCnt = Session("FileSave"), TotalFileSaveTriggerCnt = Total("FileSave"),
                    ManualReparseCnt = Session("Reparse"), TotalManualReparseCnt = Total("Reparse"),
                    ManualReparseFilesCnt = Session("ReparseFiles"), TotalManualReparseFilesCnt = Total("ReparseFiles"),
                    BufferUpdateCnt = Session("BufferUpdate"), TotalBufferUpdateCnt = Total("BufferUpdate"),
                    ApplyFixesCnt = Session("ApplyFixes"), TotalApplyFixesCnt = Total("ApplyFixes"),
                    AppliedFixesCnt = Session("AppliedFixes"), TotalAppliedFixesCnt = Total("AppliedFixes"),
                    StartupScanHasResult = false
                };
        }

        public static Reply GetQueueState(PWServer.GetQueueState m)
        {
            return new PWServer.GetQueueState.ReturnValue { ok = true, IsEmpty = true, RunningTaskNames = new List<string>(), TasksJson = "[]", LateTasksJson = "[]", QueueRunState = runState };
        }

        public static Reply GetRunState(PWServer.GetRunState m)
        {
            return new PWServer.GetRunState.ReturnValue { ok = true, IsEmpty = true, RunningTaskNames = new List<string>(), QueueRunState = runState };
        }

        public static Reply ControlQueue(PWServer.ControlQueue m)
        {
            switch (m.Command)
            {
                case "pause": runState = PWQueueRunState.Paused; break;
                case "resume": runState = PWQueueRunState.Running; break;
                case "step": break; // nothing is queued
                default: return new PWServer.ControlQueue.ReturnValue { error = "unknown command '" + m.Command + "'", QueueRunState = runState };
            }
            Log("Info", "Queue " + m.Command);
            return new PWServer.ControlQueue.ReturnValue { ok = true, QueueRunState = runState };
        }

        public static Reply ExecuteTaskActions(PWServer.ExecuteTaskActions m)
        {
            var errors = (m.TaskIds ?? new List<string>()).Select(id => "no task " + id).ToList();
            return new PWServer.ExecuteTaskActions.ReturnValue { ok = errors.Count == 0, errors = errors };
        }

        public static Reply InitiateSolutionUpdate(PWServer.InitiateSolutionUpdate m)
        {
            lock (sync)
                sentThisUpdate.Clear();
            return null;
        }

        public static Reply UpdateSolutionProject(PWServer.UpdateSolutionProject m)
        {
            lock (sync)
            {
                ProjectRow p = db.Projects.FirstOrDefault(r => string.Equals(r.Guid, m.Guid, StringComparison.OrdinalIgnoreCase));
                if (p == null)
                    db.Projects.Add(p = new ProjectRow { Id = db.NextProjectId++, Guid = m.Guid });
                sentThisUpdate.Add(m.Guid);
                p.Name = m.Name;
                p.Path = m.Path;
                p.IsUnloaded = m.IsUnloaded;
                p.IsExcluded = m.IsExcluded;
                if (m.IsUnloaded || m.IsExcluded)
                    return null; // parked: its rows stay as they are
                if (m.Part == 0)
                {
                    p.Items.Clear();
                    p.Configurations = m.Configurations ?? new List<PWServer.IpcConfiguration>();
                }
                p.Items.AddRange(m.ProjectItems ?? new List<PWServer.IpcProjectItem>());
            }
            return null;
        }

        public static Reply UpdateSolutionEnd(PWServer.UpdateSolutionEnd m)
        {
            lock (sync)
            {
                if (!m.IsIncrementalUpdate)
                    db.Projects.RemoveAll(p => !sentThisUpdate.Contains(p.Guid));
                updateSeen = true;
                generation++;
                Count("SolutionUpdate");
                Save();
            }
            Log("Info", "Solution update: " + db.Projects.Count + " project(s)");
            return null;
        }

        public static Reply NotifyFilesSaved(PWServer.NotifyFilesSaved m)
        {
            lock (sync)
                Count("FileSave");
            return null;
        }

        public static Reply RequestReparse(PWServer.RequestReparse m)
        {
            lock (sync)
            {
                Count("Reparse");
                Count("ReparseFiles", m.FilePaths?.Count ?? 0);
            }
            Log("Info", "Reparse requested for " + (m.FilePaths?.Count ?? 0) + " file(s); this stand-in does not parse");
            return null;
        }

        public static Reply NotifyFixesApplied(PWServer.NotifyFixesApplied m)
        {
            lock (sync)
            {
                Count("ApplyFixes");
                Count("AppliedFixes", m.Count);
            }
            return null;
        }

        public static Reply UpdateBuffers(PWServer.UpdateBuffers m)
        {
            lock (sync)
                Count("BufferUpdate"); // no parse reads unsaved buffers here
            return null;
        }

        public static Reply SetCheckersConfig(PWServer.SetCheckersConfig m)
        {
            Log("Info", "Checkers: " + m.CheckFilter);
            return null;
        }

        public static Reply SetPWSettings(PWServer.SetPWSettings m)
        {
            Log("Info", "Settings: cores mode " + m.CoresMode + ", max backups " + m.MaxBackups);
            return null;
        }

        static string CopyDb(string target)
        {
            lock (sync)
            {
                if (dbPath == null)
                    return "not initialized";
                Save();
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                File.Copy(dbPath, target, true);
                return null;
            }
        }

        public static Reply ExportDb(PWServer.ExportDb m)
        {
            string error = CopyDb(m.TargetPath);
            return new PWServer.ExportDb.ReturnValue { ok = error == null, error = error };
        }

        public static Reply BackupDb(PWServer.BackupDb m)
        {
            string path = dbDir == null ? null : Path.Combine(dbDir, "Backups", "pwci_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".db");
            string error = path == null ? "not initialized" : CopyDb(path);
            return new PWServer.BackupDb.ReturnValue { ok = error == null, error = error, BackupPath = path };
        }

        public static Reply CollectSupportInfo(PWServer.CollectSupportInfo m)
        {
            string zip = Path.Combine(Path.GetTempPath(), "PWSupport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
            string error = CopyDb(Path.Combine(Path.GetTempPath(), "pwci_support.db"));
            if (error != null)
                return new PWServer.CollectSupportInfo.ReturnValue { error = error };
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                z.CreateEntryFromFile(Path.Combine(Path.GetTempPath(), "pwci_support.db"), PWServer.DbFileName);
                using (var w = new StreamWriter(z.CreateEntry("log.txt").Open()))
                    lock (log)
                        foreach (var e in log)
                            w.WriteLine(new DateTime(e.TimeTicks).ToString("s") + " " + e.Level + " " + e.Message);
            }
            return new PWServer.CollectSupportInfo.ReturnValue { ok = true, ZipPath = zip, ZipBytes = new FileInfo(zip).Length };
        }

        public static Reply GetFanoutQuestions(PWServer.GetFanoutQuestions m)
        {
            return new PWServer.GetFanoutQuestions.ReturnValue { ok = true, Questions = new List<PWServer.FanoutQuestionDto>(), BootstrapComplete = updateSeen, SolutionIsFirstEver = firstEver };
        }

        public static Reply AnswerFanoutQuestion(PWServer.AnswerFanoutQuestion m)
        {
            Log("Warning", "No fan-out question " + m.Id);
            return null;
        }

        public static Reply GetLogs(PWServer.GetLogs m)
        {
            int min = Math.Max(0, Array.IndexOf(levels, m.MinLevel ?? "Debug"));
            List<PWServer.GetLogs.LogEntryDto> rows;
            lock (log)
                rows = log.Where(e => Array.IndexOf(levels, e.Level) >= min
                    && (string.IsNullOrEmpty(m.TextFilter) || e.Message.IndexOf(m.TextFilter, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
            int size = m.PageSize > 0 ? m.PageSize : rows.Count;
            return new PWServer.GetLogs.ReturnValue { ok = true, TotalCount = rows.Count, PageIndex = m.PageIndex, Entries = rows.Skip(m.PageIndex * size).Take(size).ToList() };
        }

        public static Reply GetResults(PWServer.GetResults m)
        {
            // no analysis runs here: there are no result rows
            return new PWServer.GetResults.ReturnValue { ok = true, Rows = new List<PWServer.GetResults.ResultRowDto>(), LastId = m.AfterLastId, Generation = generation,
                Reparses = new List<PWServer.GetResults.ReparseDto>(), ProjectRenames = new List<PWServer.GetResults.ProjectRenameDto>(),
                QueuedItemIds = new List<int>(), ProcessingItemIds = new List<int>(), FailedItemIds = new List<int>() };
        }

        public static Reply GetFixDetails(PWServer.GetFixDetails m)
        {
            return new PWServer.GetFixDetails.ReturnValue { ok = true, Fixes = new List<PWServer.GetFixDetails.FixDetailDto>(), Generation = generation,
                Unchanged = m.KnownGeneration == generation, ChangedFilePaths = new List<string>() };
        }

        public static Reply GetResultFacets(PWServer.GetResultFacets m)
        {
            lock (sync)
                return new PWServer.GetResultFacets.ReturnValue { ok = true, Checkers = new List<PWServer.GetResultFacets.CheckerDto>(),
                    Projects = db.Projects.Select(p => new PWServer.GetResultFacets.ProjectDto { Name = p.Name, Guid = p.Guid }).ToList(),
                    FilePaths = AllFiles() };
        }

        static List<string> AllFiles() => db.Projects.SelectMany(p => p.Items).Select(i => i.FilePath).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f).ToList();

        static string KeyOf(PWServer.SuppressionDto s) => s.Key ?? s.Scope + "|" + s.Target + "|" + s.Checker;

        public static Reply GetSuppressions(PWServer.GetSuppressions m)
        {
            lock (sync)
                return new PWServer.GetSuppressions.ReturnValue { ok = true, Rules = db.Suppressions.ToList() };
        }

        public static Reply AddSuppressions(PWServer.AddSuppressions m)
        {
            int added = 0;
            lock (sync)
            {
                foreach (var r in m.Rules ?? new List<PWServer.SuppressionDto>())
                {
                    r.Key = KeyOf(r);
                    if (db.Suppressions.Any(s => s.Key == r.Key))
                        continue;
                    r.Added = r.Added ?? DateTime.Now.ToString("s");
                    r.ResolvedTarget = r.ResolvedTarget ?? r.Target;
                    db.Suppressions.Add(r);
                    added++;
                }
                generation++;
                Save();
            }
            return new PWServer.AddSuppressions.ReturnValue { ok = true, Added = added };
        }

        public static Reply RemoveSuppressions(PWServer.RemoveSuppressions m)
        {
            int removed;
            lock (sync)
            {
                removed = db.Suppressions.RemoveAll(s => m.Keys != null && m.Keys.Contains(s.Key));
                generation++;
                Save();
            }
            return new PWServer.RemoveSuppressions.ReturnValue { ok = true, Removed = removed };
        }

        static PWServer.BrowseDb.DbRow Row(params string[] kv)
        {
            return new PWServer.BrowseDb.DbRow { Keys = kv.Where((s, i) => i % 2 == 0).ToList(), Values = kv.Where((s, i) => i % 2 == 1).ToList() };
        }

        public static Reply BrowseDb(PWServer.BrowseDb m)
        {
            lock (sync)
            {
                // files are numbered by their place in the sorted list of all project files
                List<string> files = AllFiles();
                Func<string, string> fileId = f => (files.FindIndex(x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase)) + 1).ToString();
                IEnumerable<PWServer.BrowseDb.DbRow> rows;
                switch ((m.Query ?? "").ToLowerInvariant())
                {
                    case "projects":
                        rows = db.Projects.Select(p => Row("Id", p.Id.ToString(), "Name", p.Name, "Guid", p.Guid, "Path", p.Path, "Items", p.Items.Count.ToString(),
                            "State", p.IsUnloaded ? "unloaded" : p.IsExcluded ? "excluded" : "loaded"));
                        break;
                    case "configurations":
                        rows = db.Projects.SelectMany(p => p.Configurations.Select(c => Row("Id", c.Id.ToString(), "Name", c.Name, "Project", p.Name, "Defines", c.Defines)));
                        break;
                    case "files":
                        rows = files.Select(f => Row("Id", fileId(f), "Path", f));
                        break;
                    case "projectfiles":
                        rows = db.Projects.Where(p => p.Id == m.ProjectId).SelectMany(p => p.Items).Select(i => Row("Id", fileId(i.FilePath), "Path", i.FilePath, "ConfigurationId", i.ConfigurationId.ToString()));
                        break;
                    case "fileprojectitems":
                        rows = db.Projects.SelectMany(p => p.Items.Where(i => fileId(i.FilePath) == m.FileId.ToString()).Select(i => Row("Id", fileId(i.FilePath), "Name", i.Name, "Project", p.Name)));
                        break;
                    case "filedependson": case "filedependents": case "projectitemdependencies": case "projectitemparsesketch": case "projectitemfixes":
                        rows = Enumerable.Empty<PWServer.BrowseDb.DbRow>(); // nothing is parsed here
                        break;
                    default:
                        return new PWServer.BrowseDb.ReturnValue { error = "unknown query '" + m.Query + "'" };
                }
                if (!string.IsNullOrEmpty(m.FilePathFilter))
                    rows = rows.Where(r => r.Values.Any(v => v != null && v.IndexOf(m.FilePathFilter, StringComparison.OrdinalIgnoreCase) >= 0));
                if (m.MaxCount > 0)
                    rows = rows.Take(m.MaxCount);
                return new PWServer.BrowseDb.ReturnValue { ok = true, Rows = rows.ToList() };
            }
        }
    }
}
