using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// <see cref="IPWConfigStore"/> backed by one file per solution (PWuiState.json), a map of
    /// name/value pairs.
    ///
    /// Every value is carried as a string, so GetString and GetInt stay the same call, and a
    /// value that does not convert back reads as the default.
    ///
    /// The file is rewritten as a whole under a cross-process guard, so a setting is there on
    /// the next open. Keys carry the store's scope, so two scopes in the same file cannot see
    /// each other. With no solution open nothing is read or written.
    /// </summary>
    internal sealed class SolutionPWConfigStore : IPWConfigStore
    {
        public const string FileName = "PWuiState.json";
        public const int CurrentVersion = 1;

        private const string VersionKey = "Version";   // no "." in it: Key() puts the scope between a "." of its own

        private readonly string _scope;
        private Dictionary<string, string> _values;
        private string _loadedFrom;                          // the path _values was read from
        // A file rewritten in place keeps its path: the stamp tells the cached content from what
        // another process wrote since.
        private DateTime _stampWrite;
        private long _stampLength = LengthUnknown;
        private readonly HashSet<string> _dirty = new HashSet<string>(StringComparer.Ordinal);
        private static readonly string TempSuffix = $".{CurrentProcessId()}.tmp";
        // Past it the save is written through anyway, a crashed writer that left its guard held
        // must not block saving.
        private const int GuardTimeoutMs = 250;
        private const long LengthUnknown = -2;               // -1 is the stamp of a missing file

        public SolutionPWConfigStore(string scope) => _scope = scope ?? "";

        /// <summary>
        /// The path of this solution's state file, null with no solution open.
        /// </summary>
        private static string ResolvePath()
        {
            if (!VaPWClangPkg.TryGetPwSolutionIdentity(out string key, out string sln, out string dir))
                return null;
            string folder = PWSettingsStore.SolutionDir(dir, key, sln);
            return folder != null ? Path.Combine(folder, FileName) : null;
        }

        public bool IsAvailable => ResolvePath() != null;

        private string Key(string key) => _scope.Length > 0 ? _scope + "." + key : key;

        // Reads the file the first time, or again when its path or stamp changed; keys this
        // store has not saved yet are set over what was read.
        private Dictionary<string, string> Values()
        {
            string path = ResolvePath();
            if (path == null)
            {
                // No solution, nothing to load: forget whatever would otherwise stay forever.
                _values = null;
                _loadedFrom = null;
                _dirty.Clear();
                _stampLength = LengthUnknown;
                return null;
            }
            bool stampOk = TryStamp(path, out var stampWrite, out var stampLength);
            if (_values != null && _loadedFrom == path && stampOk &&
                _stampLength == stampLength && _stampWrite == stampWrite)
                return _values;
            TryReadFile(path, out var files);
            files = files ?? new Dictionary<string, string>();
            if (_loadedFrom == path && _values != null)
            {
                foreach (var key in _dirty)
                    if (_values.TryGetValue(key, out var mine))
                        files[key] = mine;
            }
            else
            {
                _dirty.Clear();
            }
            _values = files;
            _loadedFrom = path;
            _stampWrite = stampWrite;
            _stampLength = stampOk ? stampLength : LengthUnknown;
            return _values;
        }

        // Reads what is there, sets this store's changes over it under the guard, and writes
        // the result back.
        private void Save()
        {
            string path = _loadedFrom;
            if (path == null || _values == null || _dirty.Count == 0)
                return;
            var guard = TryTakeGuard(path, out bool held);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Read here, under the guard: another process may have rewritten the file since
                // this store last saw it, and what is written back is the file that was read plus
                // this store's changed keys.
                // A file there that does not read is not written over: that would throw away
                // what it carried.
                if (!TryReadFile(path, out var files))
                {
                    Trace.TraceWarning(
                        $"[SolutionPWConfigStore] save '{path}' deferred: the file is there but could not be read");
                    return;
                }
                files = files ?? new Dictionary<string, string>();
                foreach (var key in _dirty)
                    files[key] = _values[key];
                files[VersionKey] = CurrentVersion.ToString(CultureInfo.InvariantCulture);
                WriteAtomic(path, JsonConvert.SerializeObject(files, Formatting.Indented));
                _values = files;
                _dirty.Clear();
                _stampLength = LengthUnknown;     // the next read misses the cache
            }
            catch (Exception ex)
            {
                // Kept in _values and _dirty: the next save retries.
                Trace.TraceWarning($"[SolutionPWConfigStore] save '{path}' failed: {ex.Message}");
            }
            finally
            {
                ReleaseGuard(guard, held);
            }
        }

        /// <summary>
        /// Reads the whole file, false with a warning for anything but a missing file (normal for
        /// a solution with no state yet). A value is a string and nothing else.
        /// </summary>
        private static bool TryReadFile(string path, out Dictionary<string, string> values)
        {
            values = null;
            try
            {
                // Read sharing, the writer always replaces whole, so a read caught mid-rewrite cannot tear.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    values = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                return true;
            }
            catch (FileNotFoundException) { return true; }   // no state, expected
            catch (DirectoryNotFoundException) { return true; }
            catch (Exception ex)
            {
                Trace.TraceWarning($"[SolutionPWConfigStore] load '{path}' failed: {ex.Message}");
                return false;
            }
        }

        private static int CurrentProcessId()
        {
            using (var process = Process.GetCurrentProcess())
                return process.Id;
        }

        // A write into the same folder, one File.Replace to the real name, File.Move where there
        // is nothing there yet: a reader sees the old file or the new one, never a cut off one.
        private static void WriteAtomic(string path, string json)
        {
            var tmp = path + TempSuffix;
            File.WriteAllText(tmp, json, Encoding.UTF8);
            if (File.Exists(path))
                File.Replace(tmp, path, null, true);
            else
                File.Move(tmp, path);
        }

        // LastWriteTimeUtc alone is not a content stamp: the clock ties two saves close together,
        // a length change makes different content a different stamp.
        private static bool TryStamp(string path, out DateTime write, out long length)
        {
            write = default(DateTime);
            length = -1;                                  // no file
            try
            {
                var info = new FileInfo(path);
                if (info.Exists)
                {
                    write = info.LastWriteTimeUtc;
                    length = info.Length;
                }
                return true;
            }
            catch { return false; }                       // false, not a guess the cache could keep
        }

        /// <summary>
        /// The cross-process mutex of this file, held for the save: another process writing the
        /// same file would otherwise interleave with this read-modify-replace and lose half its
        /// changes. A guard that cannot be taken does not fail the save; the save goes on unguarded.
        /// </summary>
        private static Mutex TryTakeGuard(string path, out bool held)
        {
            held = false;
            try
            {
                var guard = new Mutex(false, "Global\\VaPWCIui_" + PWSettingsStore.ComputeHalfSha256Hex(path.ToLowerInvariant()));
                try { held = guard.WaitOne(GuardTimeoutMs); }
                catch (AbandonedMutexException) { held = true; }   // taken by a holder that is gone: ours now
                return guard;
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(
                    $"[SolutionPWConfigStore] guard for '{path}' unavailable ({ex.Message}); saving unserialized");
                return null;
            }
        }

        private static void ReleaseGuard(Mutex guard, bool held)
        {
            if (guard == null)
                return;
            try
            {
                if (held)
                    guard.ReleaseMutex();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning(
                    $"[SolutionPWConfigStore] releasing the save guard failed: {ex.Message}");
            }
            guard.Dispose();
        }

        public string GetString(string key, string defaultValue = null)
        {
            var values = Values();
            return values != null && values.TryGetValue(Key(key), out var value) ? value : defaultValue;
        }

        public void SetString(string key, string value)
        {
            var values = Values();
            if (values == null)
                return;   // no solution, nothing to write a setting to
            var k = Key(key);
            var v = value ?? "";
            // An unchanged value with nothing pending is not rewritten.
            if (_dirty.Count == 0 && values.TryGetValue(k, out var current)
                && string.Equals(current, v, StringComparison.Ordinal))
                return;
            values[k] = v;
            _dirty.Add(k);
            Save();
        }

        public int GetInt(string key, int defaultValue = 0) =>
            int.TryParse(GetString(key), out var result) ? result : defaultValue;

        public void SetInt(string key, int value) =>
            SetString(key, value.ToString(CultureInfo.InvariantCulture));
    }
}
