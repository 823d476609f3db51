using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

using Microsoft.VisualStudio.Shell;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using EnvDTE;
using EnvDTE80;

namespace TelvoVan.VaCodeInspections.PW
{
    //
    // PW_IDE v2.0 - settings stores (PWconfig.json):
    //   PWCIdbs/PWconfig.json                   global settings
    //   PWCIdbs/<sol>_<hash>/PWconfig.json      solution settings
    // Enums persist BY NAME (StringEnumConverter).
    //

    // ---- unsaved editor buffers ------------------------------------------------------------
    internal sealed class PWBuffersGroup : PWSettingsGroup
    {
        public bool SendUnsaved { get; set; } = true;

        public int DebounceMs { get; set; } = 3000; // ms
    } // class PWBuffersGroup

    // ---- APPLY batch prompt ------------------------------------------------------------------
    internal sealed class PWApplyGroup : PWSettingsGroup
    {
        public bool ConfirmApplyAll { get; set; } = true; // "Ask before APPLY ALL"
    }

    // ---- project-database retention ----------------------------------------------------------
    internal sealed class PWDatabaseGroup : PWSettingsGroup
    {
        public int MaxBackups { get; set; } = 5;

        public int MaxLogSizeMB { get; set; } = 32; // MB
    } // class PWDatabaseGroup

    // ---- Results view row cap ----------------------------------------------------------------
    // MaxResults is the cap on the rows the Results view shows; LoadMoreCount is one page per
    // "Load more" click.
    internal sealed class PWResultsGroup : PWSettingsGroup
    {
        public int MaxResults { get; set; } = 20000; // results-view row cap

        public int LoadMoreCount { get; set; } = 1000; // rows revealed per "Load more" click
    } // class PWResultsGroup

    // ---- projects state ----------------------------------------------------------------------
    internal sealed class PWProjectsGroup : PWSettingsGroup
    {
        public List<string> ExcludedProjectGuids { get; set; } = new List<string>();
    } // class PWProjectsGroup

    // ---- developer-only tooling: every switch is honoured only while the debug tab is shown ----
    internal static class PWDebugTools
    {
        public static bool Available => Settings.ShowDebugTabs;

        public static bool Enabled => Available && PWSettingsStore.Global.ShowDebugTools;

        public static bool StartQueuePaused => Available && (PWSettingsStore.Global?.StartQueuePaused ?? false);

        public static bool ConfirmEachParse => Available && (PWSettingsStore.Global?.ConfirmEachParse ?? false);

        public static bool ConfirmEachCIParse => Available && (PWSettingsStore.Global?.ConfirmEachCIParse ?? false);

        public static bool ConcurrentBufferUpdates => Available && (PWSettingsStore.Global?.ConcurrentBufferUpdates ?? false);
    } // class PWDebugTools

    /// <summary>
    /// In-memory image of a PWconfig.json settings file (global or solution scope). Unknown
    /// JSON fields are ignored on read; enums persist by name.
    /// </summary>
    internal sealed class PWSettings
    {
        internal const bool DefaultShowDebugTools = false;

        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() },
        };

        /// <summary>
        /// Global-scope export settings: <see cref="JsonSettings"/> PLUS the resolver that
        /// withholds the <c>Overridden</c> markers - they exist only in solution files.
        /// </summary>
        internal static readonly JsonSerializerSettings GlobalJsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new StringEnumConverter() },
            ContractResolver = OmitOverriddenResolver.Instance,
        };

        private sealed class OmitOverriddenResolver : Newtonsoft.Json.Serialization.DefaultContractResolver
        {
            internal static readonly OmitOverriddenResolver Instance = new OmitOverriddenResolver();

            protected override Newtonsoft.Json.Serialization.JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                var jp = base.CreateProperty(member, memberSerialization);

                if (member.Name == "Overridden")
                    jp.ShouldSerialize = _ => false; // never written to the global file

                return jp;
            } // method CreateProperty
        } // class OmitOverriddenResolver

        public int Version { get; set; } = 1;

        // Settings
        public bool ShowToolWindowOnQuestion { get; set; } = true;
        /// Unreal Engine project-skip checkbox.
        public bool SkipUnrealEngineProject { get; set; } = true;
        public int QuestionSurface { get; set; }
        public bool ShowStatsTab { get; set; }
        public bool ResultsToolbarIcons { get; set; }

        // Developer-only tooling (read through PWDebugTools)
        public bool ShowDebugTools { get; set; }
        public bool StartQueuePaused { get; set; }
        public bool ConfirmEachParse { get; set; }
        public bool ConfirmEachCIParse { get; set; }
        public bool ConcurrentBufferUpdates { get; set; }

        // Groups
        public PWStartupGroup Startup { get; set; } = new PWStartupGroup();
        public PWIncludeGroup Include { get; set; } = new PWIncludeGroup();
        public PWTargetChangeGroup TargetChange { get; set; } = new PWTargetChangeGroup();
        public PWTargetStateGroup TargetState { get; set; } = new PWTargetStateGroup();
        public PWCheckersGroup Checkers { get; set; } = new PWCheckersGroup();
        public PWCheckersStateGroup CheckersState { get; set; } = new PWCheckersStateGroup();
        public PWFanoutGroup Fanout { get; set; } = new PWFanoutGroup();
        public PWConcurrencyGroup Concurrency { get; set; } = new PWConcurrencyGroup();
        public PWBuffersGroup Buffers { get; set; } = new PWBuffersGroup();
        public PWApplyGroup Apply { get; set; } = new PWApplyGroup();
        public PWDatabaseGroup Database { get; set; } = new PWDatabaseGroup();
        public PWResultsGroup Results { get; set; } = new PWResultsGroup();
        public PWProjectsGroup Projects { get; set; } = new PWProjectsGroup();

        /// <summary>
        /// Carries the legacy flat scalars SendUnsavedBuffersToPW / UnsavedBuffersDebounceMs
        /// of files without a Buffers group into the group AFTER Newtonsoft has populated everything.
        /// </summary>
        [OnDeserialized]
        void MigrateLegacyBufferScalars(StreamingContext ctx) {
            if (this.Buffers is null)
                this.Buffers = new PWBuffersGroup();

            if (this._legacySendUnsavedBuffers.HasValue)
                this.Buffers.SendUnsaved = this._legacySendUnsavedBuffers.Value;

            if (this._legacyUnsavedBuffersDebounceMs.HasValue)
                this.Buffers.DebounceMs = this._legacyUnsavedBuffersDebounceMs.Value;

            // Consumed - so neither a re-serialize of THIS instance nor any reuse re-applies it.
            this._legacySendUnsavedBuffers = null;
            this._legacyUnsavedBuffersDebounceMs = null;
        } // method MigrateLegacyBufferScalars

        // Legacy JSON read aliases: the former flat scalar property names. Fields, not
        // properties, so they never flow into the model; MigrateLegacyBufferScalars copies them
        // into the Buffers group after deserialization, then drops them.
        [JsonProperty("SendUnsavedBuffersToPW")]
        bool? _legacySendUnsavedBuffers;
        [JsonProperty("UnsavedBuffersDebounceMs")]
        int? _legacyUnsavedBuffersDebounceMs;

        /// <summary>Deep copy through the JSON (de)serialization pair.</summary>
        public PWSettings Clone()
            => FromJson(ToJson());

        public string ToJson()
            => JsonConvert.SerializeObject(this, JsonSettings);

        /// <summary>
        /// Global-file export: <see cref="ToJson"/> with the <c>Overridden</c> markers withheld.
        /// </summary>
        public string ToJsonGlobal()
            => JsonConvert.SerializeObject(this, GlobalJsonSettings);

        /// <summary>
        /// Deserializes one settings file's JSON; a blank input or a null result yields fresh
        /// default settings.
        /// </summary>
        public static PWSettings FromJson(string json)
            => string.IsNullOrWhiteSpace(json)
                ? new PWSettings()
                : JsonConvert.DeserializeObject<PWSettings>(json, JsonSettings) ?? new PWSettings();
    } // class PWSettings

    /// <summary>
    /// Resolves and reads/writes the per-scope settings stores (PWconfig.json): the global file
    /// in the CI directory, the solution file in its <c>&lt;name&gt;_&lt;hash&gt;</c> folder under
    /// the databases directory.
    /// </summary>
    internal static class PWSettingsStore
    {
        /// <summary>Settings file name.</summary>
        public const string FileName = "PWconfig.json";

        /// <summary>
        /// Per-VS-version databases folder name, resolved ONCE per session (see
        /// <see cref="PinVsVersionDirName"/>) and returned unchanged afterwards, so a toggle flip
        /// takes effect at the next VS start.
        /// </summary>
        static volatile string _vsVersionDirName;
        static volatile bool _vsVersionDirNamePinned;

        public static string GlobalPath => Path.Combine(CheckerConfigurationPage.CIDir, FileName);

        public static PWSettings LoadGlobal() => LoadFrom(GlobalPath);

        public static void SaveGlobal(PWSettings s) {
            SaveTo(GlobalPath, (s ?? new PWSettings()).ToJsonGlobal()); // no Overridden markers
            InvalidateGlobalCache();                                    // the next Get re-reads
        } // method SaveGlobal

        static readonly CachedLayer _globalLayer = new CachedLayer();
        static readonly CachedLayer _solutionLayer = new CachedLayer();
        static readonly Func<string, PWSettings> s_readGlobal = LoadFrom;
        static readonly Func<string, PWSettings> s_readSolution = p => File.Exists(p) ? LoadFrom(p) : null;

        /// <summary>
        /// The global settings, stat-cached (path, last-write time, length) so that repeated reads
        /// do not re-parse the file.
        /// </summary>
        public static PWSettings Global
            => _globalLayer.Get(GlobalPath, s_readGlobal) ?? new PWSettings();

        /// <summary>Called after a successful global write.</summary>
        public static void InvalidateGlobalCache()
            => _globalLayer.Invalidate();

        /// <summary>The databases root of a data directory (null for a blank one).</summary>
        public static string DatabasesRootDir(string dataDir)
            => string.IsNullOrWhiteSpace(dataDir)
                ? null
                : Path.Combine(Path.GetFullPath(dataDir), "PWCIdbs");

        /// <summary>
        /// The databases folder of a data directory: <c>PWCIdbs\vs&lt;n&gt;</c> while per-VS-version
        /// databases are on, else the shared root (null for a blank data dir).
        /// </summary>
        public static string DatabasesDir(string dataDir) {
            var root = DatabasesRootDir(dataDir);
            if (root is null) return null;

            var vs = VsVersionDirName;
            return string.IsNullOrEmpty(vs) ? root : Path.Combine(root, vs);
        } // method DatabasesDir

        /// <summary>
        /// The per-VS-version folder name (<c>vs&lt;n&gt;</c>) in force this session, or null when
        /// per-VS-version databases are off.
        /// </summary>
        public static string VsVersionDirName {
            get {
                if (!_vsVersionDirNamePinned) return PinVsVersionDirName();
                return _vsVersionDirName;
            }
        } // property VsVersionDirName

        public static string PinVsVersionDirName() {
            if (!_vsVersionDirNamePinned) {
                _vsVersionDirName = Settings.PWDbPerVsVersion ? $"vs{VaCodeInspectionsPackage.VsVersion}" : null;
                _vsVersionDirNamePinned = true;
            }
            return _vsVersionDirName;
        } // method PinVsVersionDirName

        /// <summary>True for a folder name written by the version separation.</summary>
        public static bool IsVsVersionDirName(string name)
            => name != null && name.Length > 2 && name.StartsWith("vs", StringComparison.OrdinalIgnoreCase)
                && name.Skip(2).All(char.IsDigit); // "vs" + digits only

        /// <summary>The solution folder: <c>&lt;name&gt;_&lt;hash&gt;</c> under the databases folder.</summary>
        public static string SolutionDir(string dataDir, string solutionName, string solutionPath) {
            if (string.IsNullOrWhiteSpace(dataDir) || string.IsNullOrWhiteSpace(solutionPath)) return null;

            var folder = MakeValidFileName(solutionName) + "_" + ComputeHalfSha256Hex(Path.GetFullPath(solutionPath).ToLowerInvariant());
            return Path.Combine(DatabasesDir(dataDir), folder);
        } // method SolutionDir

        public static string SolutionConfigPath(string dataDir, string solutionName, string solutionPath) {
            var dir = SolutionDir(dataDir, solutionName, solutionPath);
            return dir is null ? null : Path.Combine(dir, FileName);
        } // method SolutionConfigPath

        /// <summary>
        /// A target's folder inside the solution folder. With a null/blank target the solution
        /// folder itself is returned.
        /// </summary>
        public static string TargetDbDir(string dataDir, string solutionName, string solutionPath, string targetSubDir) {
            var sol = SolutionDir(dataDir, solutionName, solutionPath);
            return sol != null && !string.IsNullOrEmpty(targetSubDir) ? Path.Combine(sol, targetSubDir) : sol;
        } // method TargetDbDir

        public static PWSettings LoadSolution(string dataDir, string solutionName, string solutionPath) {
            var p = SolutionConfigPath(dataDir, solutionName, solutionPath);
            return p is null || !File.Exists(p) ? null : LoadFrom(p);
        } // method LoadSolution

        /// <summary>
        /// <see cref="LoadSolution"/> behind the one-slot stat cache (see <see cref="CachedLayer"/>);
        /// null when the file is absent.
        /// </summary>
        public static PWSettings LoadSolutionCached(string dataDir, string solutionName, string solutionPath)
            => _solutionLayer.Get(SolutionConfigPath(dataDir, solutionName, solutionPath), s_readSolution);

        /// <summary>
        /// Writes the solution file, creating its folder first.
        /// </summary>
        public static void SaveSolution(PWSettings s, string dataDir, string solutionName, string solutionPath) {
            var p = SolutionConfigPath(dataDir, solutionName, solutionPath);
            if (p is null) return; // no resolvable solution folder

            try { Directory.CreateDirectory(Path.GetDirectoryName(p)); } catch { } // best effort

            SaveTo(p, s);
            _solutionLayer.Invalidate(); // own write
        } // method SaveSolution

        /// <summary>
        /// Merges the global settings with a solution's: each group whose
        /// <see cref="PWSettingsGroup.Overridden"/> flag is set in the solution file is adopted
        /// whole; Projects, TargetState and CheckersState are adopted whenever present. Without a
        /// solution a copy of the global settings is returned.
        /// </summary>
        public static PWSettings Effective(PWSettings global, PWSettings solution) {
            var g = global ?? new PWSettings();
            if (solution == null) return g.Clone(); // copy - consumers may retain the instance

            var eff = g.Clone();
            if (solution.Startup?.Overridden == true) eff.Startup = solution.Startup;
            if (solution.Include?.Overridden == true) eff.Include = solution.Include;
            if (solution.TargetChange?.Overridden == true) eff.TargetChange = solution.TargetChange;
            if (solution.Checkers?.Overridden == true) eff.Checkers = solution.Checkers;
            if (solution.Fanout?.Overridden == true) eff.Fanout = solution.Fanout;
            if (solution.Concurrency?.Overridden == true) eff.Concurrency = solution.Concurrency;
            if (solution.Buffers?.Overridden == true) eff.Buffers = solution.Buffers;
            if (solution.Apply?.Overridden == true) eff.Apply = solution.Apply;
            if (solution.Database?.Overridden == true) eff.Database = solution.Database;
            if (solution.Results?.Overridden == true) eff.Results = solution.Results;
            // These flow through whole whenever present.
            if (solution.Projects != null) eff.Projects = solution.Projects;
            if (solution.TargetState != null) eff.TargetState = solution.TargetState;
            if (solution.CheckersState != null) eff.CheckersState = solution.CheckersState;

            return eff;
        } // method Effective

        /// <summary>
        /// The effective startup mode only: the solution's when its Startup group is overridden,
        /// else the global one, else the group's default.
        /// </summary>
        public static PWStartupMode EffectiveStartupMode(string dataDir, string solutionName, string solutionPath) {
            var sol = LoadSolutionCached(dataDir, solutionName, solutionPath);
            return sol?.Startup?.Overridden == true ? sol.Startup.Mode : (Global.Startup?.Mode ?? new PWStartupGroup().Mode);
        } // method EffectiveStartupMode

        /// <summary>
        /// The currently effective settings (global + the current solution's overrides). No
        /// solution → the global settings.
        /// </summary>
        public static PWSettings EffectiveForCurrentSolution() {
            PWSettings sol = null;
            try {
                if (VaPWClangPkg.TryGetPwSolutionIdentity(out var name, out var path, out var dataDir))
                    sol = LoadSolution(dataDir, name, path);
            } catch (Exception ex) {
                System.Diagnostics.Trace.TraceWarning($"[PWSettingsStore] effective-settings read failed: {ex.Message}");
            } // solution identity unavailable - global only

            return Effective(LoadGlobal(), sol);
        } // method EffectiveForCurrentSolution

        /// <summary>
        /// Writes the APPLY batch-prompt flag: with a current solution into its own file, with the
        /// Apply group marked overridden; without a solution into the global file.
        /// </summary>
        public static void SetConfirmApplyAll(bool confirm) {
            if (VaPWClangPkg.TryGetPwSolutionIdentity(out var name, out var path, out var dataDir)) {
                // Merge on the current file (null => fresh), so the file's other settings are kept.
                var cur = LoadSolution(dataDir, name, path) ?? new PWSettings();
                cur.Apply.Overridden = true;
                cur.Apply.ConfirmApplyAll = confirm;
                SaveSolution(cur, dataDir, name, path);
                VaPWClangPkg.NotifyPWOverridesReloaded();
            } else {
                var g = LoadGlobal(); // no solution - global only
                g.Apply.ConfirmApplyAll = confirm;
                SaveGlobal(g);
            }
        } // method SetConfirmApplyAll

        static PWSettings LoadFrom(string path) {
            try {
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) {
                    var s = PWSettings.FromJson(File.ReadAllText(path, System.Text.Encoding.UTF8));

                    // Explicit core counts out of range for this machine are clamped at the read.
                    if (s.Concurrency != null && s.Concurrency.ClampToMachine(Environment.ProcessorCount))
                        System.Diagnostics.Trace.TraceWarning($"[PWSettingsStore] '{path}': explicit core counts were out of range for {Environment.ProcessorCount} logical cores - clamped to {s.Concurrency.ExplicitCores}/{s.Concurrency.LowPriorityCores}.");

                    return s;
                }
            } catch (Exception ex) {
                System.Diagnostics.Trace.TraceWarning($"[PWSettingsStore] load '{path}' failed: {ex.Message}");
            }
            return new PWSettings(); // missing/corrupt, never throws
        } // method LoadFrom

        static void SaveTo(string path, PWSettings s) => SaveTo(path, (s ?? new PWSettings()).ToJson());

        static void SaveTo(string path, string json) {
            try { File.WriteAllText(path, json, System.Text.Encoding.UTF8); } catch (Exception ex) { System.Diagnostics.Trace.TraceWarning($"[PWSettingsStore] save '{path}' failed: {ex.Message}"); }
        } // method SaveTo

        // ---- folder/hash helpers ----

        /// <summary>
        /// Turns each char that <see cref="Path.GetInvalidFileNameChars"/> says is invalid into
        /// the replacement and trims the result; blank input → the replacement alone.
        /// </summary>
        static readonly Lazy<HashSet<char>> s_invalid
            = new Lazy<HashSet<char>>(() => new HashSet<char>(Path.GetInvalidFileNameChars()));

        internal static string MakeValidFileName(string name, char replacement = '_') {
            if (string.IsNullOrWhiteSpace(name)) return replacement.ToString();

            var valid = new string(name.Select(c => s_invalid.Value.Contains(c) ? replacement : c).ToArray()).Trim();
            return string.IsNullOrEmpty(valid) ? replacement.ToString() : valid;
        } // method MakeValidFileName

        /// <summary>32 lowercase hex chars: the SHA-256 of the UTF-8 input, its two halves XOR-folded.</summary>
        internal static string ComputeHalfSha256Hex(string input) {
            if (input == null) throw new ArgumentNullException(nameof(input));

            var hash = System.Security.Cryptography.SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(input));
            var chars = new char[32];
            for (int i = 0; i < 16; i++) {
                var b = (byte)(hash[i] ^ hash[i + 16]);
                chars[i * 2] = HexChar(b >> 4);
                chars[i * 2 + 1] = HexChar(b & 0xF);
            }
            return new string(chars);
        } // method ComputeHalfSha256Hex

        static char HexChar(int value) => (char)(value < 10 ? '0' + value : 'a' + value - 10);

        /// <summary>
        /// One stat-cached settings file value. A cached parse is reused while the file's
        /// LastWriteTimeUtc AND Length match the recorded values; writers invalidate the cache
        /// after their own saves.
        /// </summary>
        sealed class CachedLayer
        {
            readonly object _lock = new object();
            string _path;
            DateTime _write;
            long _length = -2; // -2 = empty entry (-1 = file missing)
            PWSettings _value;

            public PWSettings Get(string path, Func<string, PWSettings> read) {
                if (string.IsNullOrEmpty(path))
                    return null;

                DateTime write = default; long length = -1;

                try {
                    var fi = new FileInfo(path);
                    if (fi.Exists) { write = fi.LastWriteTimeUtc; length = fi.Length; }
                } catch { return read(path); } // unreadable stat: read uncached

                lock (_lock) {
                    if (_length == length && _write == write && string.Equals(_path, path, StringComparison.OrdinalIgnoreCase))
                        return _value;
                }

                var s = read(path);
                lock (_lock) { _path = path; _write = write; _length = length; _value = s; }

                return s;
            }

            public void Invalidate() { lock (_lock) { _path = null; _length = -2; _value = null; } }
        } // class CachedLayer
    } // class PWSettingsStore
} // namespace TelvoVan.VaCodeInspections.PW
