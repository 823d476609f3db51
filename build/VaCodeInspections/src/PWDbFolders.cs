// PWDbFolders / PWDbFolderRow: the PW database folders on disk, in no file of the tree (callers: PWSettingsControl,
// PWDbCleanupDialog, VaPWClangPkg). Layout (PWSettingsStore): <dataDir>/PWCIdbs[/vs<n>]/<solution>_<hash>[/<target>]/pwci.db,
// with Backups/ beside each pwci.db. A running server holds <solution folder>/pwci.lock, which names its process id.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using TelvoVan.VaCodeInspections.IPC.Messages;

namespace TelvoVan.VaCodeInspections.PW
{
    internal static class PWDbFolders
    {
        internal const string LockFileName = "pwci.lock";
        internal const string SolutionMarkerName = "solution.txt";
        internal const string TargetMarkerName = "target.txt";

        /// <summary>Every solution folder under the data directory, and the other target folders of the current one.</summary>
        public static List<PWDbFolderRow> Scan(string dataDir, string currentDir, string currentDb)
        {
            var rows = new List<PWDbFolderRow>();
            string root = PWSettingsStore.DatabasesRootDir(dataDir);
            if (root == null || !Directory.Exists(root))
                return rows;
            var parents = new List<string> { root };
            parents.AddRange(Directory.GetDirectories(root).Where(d => PWSettingsStore.IsVsVersionDirName(Path.GetFileName(d))));
            foreach (string dir in parents.SelectMany(Directory.GetDirectories).Where(d => !PWSettingsStore.IsVsVersionDirName(Path.GetFileName(d))))
            {
                bool current = SamePath(dir, currentDir);
                string solutionFile = ReadMarker(dir, SolutionMarkerName);
                bool inUse = IsHeldByAServer(dir);
                rows.Add(new PWDbFolderRow(current || SamePath(dir, currentDb))
                {
                    Dir = dir,
                    DisplayName = (solutionFile != null ? Path.GetFileNameWithoutExtension(solutionFile) : Path.GetFileName(dir)) + (current ? " (current)" : ""),
                    SizeBytes = SizeOf(dir),
                    IsSolutionMissing = solutionFile == null || !File.Exists(solutionFile),
                    LockDir = dir,
                    IsInUse = inUse
                });
                if (!current)
                    continue;
                foreach (string target in Directory.GetDirectories(dir).Where(t => File.Exists(Path.Combine(t, PWServer.DbFileName))))
                    rows.Add(new PWDbFolderRow(SamePath(target, currentDb))
                    {
                        Dir = target,
                        DisplayName = "    " + (ReadMarker(target, TargetMarkerName) ?? Path.GetFileName(target)),
                        SizeBytes = SizeOf(target),
                        LockDir = dir,
                        IsInUse = inUse
                    });
            }
            return rows;
        }

        static bool SamePath(string a, string b)
            => a != null && b != null && string.Equals(Path.GetFullPath(a).TrimEnd('/', '\\'), Path.GetFullPath(b).TrimEnd('/', '\\'), StringComparison.OrdinalIgnoreCase);

        static long SizeOf(string dir)
        {
            try { return new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
            catch (Exception) { return 0; }
        }

        static string ReadMarker(string dir, string name)
        {
            try { string p = Path.Combine(dir, name); return File.Exists(p) ? File.ReadAllText(p).Trim() : null; }
            catch (Exception) { return null; }
        }

        /// <summary>The backups of a database folder, newest first.</summary>
        public static List<string> GetBackups(string dbDir)
        {
            string dir = Path.Combine(dbDir, "Backups");
            return Directory.Exists(dir)
                ? new DirectoryInfo(dir).GetFiles("*.db").OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).ToList()
                : new List<string>();
        }

        /// <summary>Deletes all but the <paramref name="keep"/> newest backups; the number deleted, -1 on a failure.</summary>
        public static int DeleteSurplusBackups(string dbDir, int keep)
        {
            int deleted = 0;
            try
            {
                foreach (string f in GetBackups(dbDir).Skip(Math.Max(0, keep)))
                {
                    File.Delete(f);
                    deleted++;
                }
                return deleted;
            }
            catch (Exception e)
            {
                Trace.WriteLine("VA: deleting PW backups failed: " + e.Message);
                return -1;
            }
        }

        /// <summary>True while a live server process holds the lock of this solution folder.</summary>
        public static bool IsHeldByAServer(string lockDir)
        {
            try
            {
                string p = Path.Combine(lockDir, LockFileName);
                if (!File.Exists(p) || !int.TryParse(File.ReadAllText(p).Trim(), out int pid))
                    return false;
                return !Process.GetProcessById(pid).HasExited;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Called after this instance's own server was stopped: a holder left is another instance's.</summary>
        public static bool IsLockedByAnotherInstance(string solutionSettingsDir) => IsHeldByAServer(solutionSettingsDir);

        public static void WriteSolutionMarker(string dataDir, string solutionName, string solutionFile)
            => WriteMarker(PWSettingsStore.SolutionDir(dataDir, solutionName, solutionFile), SolutionMarkerName, Path.GetFullPath(solutionFile));

        public static void WriteTargetMarker(string targetDbDir, string targetName) => WriteMarker(targetDbDir, TargetMarkerName, targetName);

        static void WriteMarker(string dir, string name, string text)
        {
            if (dir == null || text == null)
                return;
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), text);
        }

        /// <summary>The target folder of a database file picked from another solution's folder (null when it lies in the solution folder itself).</summary>
        public static string TargetSubDirFromDbPath(string dbPath)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(dbPath));
            return File.Exists(Path.Combine(dir, TargetMarkerName)) && File.Exists(Path.Combine(Path.GetDirectoryName(dir), SolutionMarkerName))
                ? Path.GetFileName(dir) : null;
        }

        public static void CloneDatabase(string source, string dataDir, string solutionName, string solutionFile, string targetSubDir)
        {
            string dir = PWSettingsStore.TargetDbDir(dataDir, solutionName, solutionFile, targetSubDir);
            Directory.CreateDirectory(dir);
            string db = Path.Combine(dir, PWServer.DbFileName);
            foreach (string suffix in new[] { "-wal", "-shm", "-journal" })
                File.Delete(db + suffix);
            File.Copy(source, db, true);
        }

        /// <summary>Makes the solution folder this solution's own (its marker names this solution file).</summary>
        public static void AdoptKnownSolution(string dataDir, string solutionName, string solutionFile) => WriteSolutionMarker(dataDir, solutionName, solutionFile);

        /// <summary>The data directory of the open solution (VA's solution folder, see VaPWClangPkg).</summary>
        public static string GetDefaultDataDir() => VaPWClangPkg._pwDataDir;

        /// <summary>Deletes a database folder; null when done, else the error.</summary>
        public static string Delete(string dir)
        {
            try
            {
                Directory.Delete(dir, true);
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        public static string FormatSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int u = 0;
            for (; v >= 1024 && u < units.Length - 1; u++)
                v /= 1024;
            return u == 0 ? bytes + " B" : v.ToString("0.0") + " " + units[u];
        }
    }

    /// <summary>One row of the clean-up dialog.</summary>
    internal sealed class PWDbFolderRow : INotifyPropertyChanged
    {
        private readonly bool _isCurrent;
        private bool _isChecked, _isInUse;

        public PWDbFolderRow(bool isCurrent) { _isCurrent = isCurrent; }

        public string Dir { get; set; }
        public string DisplayName { get; set; }
        public long SizeBytes { get; set; }
        public bool IsSolutionMissing { get; set; }
        public string LockDir { get; set; }
        public bool CanDelete => !_isCurrent && !_isInUse;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                CheckedChanged?.Invoke();
            }
        }

        public bool IsInUse
        {
            get => _isInUse;
            set
            {
                if (_isInUse == value) return;
                _isInUse = value;
                if (value) IsChecked = false;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInUse)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanDelete)));
            }
        }

        public event Action CheckedChanged;
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
