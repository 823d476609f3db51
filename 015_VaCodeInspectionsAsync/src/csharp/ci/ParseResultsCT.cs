/*
 * Runs a CI parse for a file and caches the fix sketches per parsed source file, then builds
 * IQuickFix lists for the open file. A cpp's CacheEntry holds all its fixes plus a header entry
 * for each other file they touch. CachedHeaders maps each such header back to its cpp, so a header
 * finds its fixes in the cpp's entry. Parse picks the cpp, parses with the modified buffers, and
 * then fills the cache through UpdateCache and reads it back through ConstructFromCache. Both
 * dictionaries are guarded by locking FixesCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using TelvoVan.VaCodeInspections.IPC;
using Microsoft.VisualStudio.Text;
using DradaVia.VisualAssist.Interop;

namespace TelvoVan.VaCodeInspections
{
    public class ParseResultsCT : IParseResults
    {
        /// <summary>
        /// Thrown by the parsing constructor when the cache has no entry after UpdateCache; Parse
        /// catches it and returns null with skipped set to its name.
        /// </summary>
        public class NoMoreFixesException : Exception { public NoMoreFixesException() : base() {} }
        /// <summary>
        /// Thrown by FromCache when neither the file nor its cpp is cached; FromCache lets it
        /// propagate.
        /// </summary>
        public class FixesNotInCacheException : Exception { public FixesNotInCacheException() : base() {} }

        /// <summary>
        /// For a cached cpp, returns it and all its headers. For a cached header, returns its cpp
        /// and that cpp's headers, leaving out the header itself when include_given is false.
        /// Returns false only when the path is in neither map.
        /// </summary>
        public static bool GetAllRelatedFilenamesFromCache(string path, out HashSet<string> filenames, bool include_given = true)
        {
            filenames = new HashSet<string>();
            if (string.IsNullOrEmpty(path)) return false;
            path = NormalizePath(path);
            lock (FixesCache)
            {
                if (FixesCache.TryGetValue(path, out CacheEntry ce))
                {
                    if (include_given) filenames.Add(path);
                    foreach (var kv in ce.headers) filenames.Add(kv.Value.filename);
                }
                else if (CachedHeaders.TryGetValue(path, out CachedHeaderEntry che))
                {
                    filenames.Add(che.cpp);
                    if (FixesCache.TryGetValue(che.cpp, out CacheEntry gp))
                    {
                        foreach (var kv in gp.headers)
                            if (include_given || path != kv.Value.filename)
                                filenames.Add(kv.Value.filename);
                    }
                }
                else return false;
            }
            return true;
        }

        /// <summary>
        /// Result of one parse of a cpp. It keeps all fix sketches, the parse info and the other
        /// files its fixes refer to, keyed by lowercased full path. md5 is computed from disk when
        /// the entry is created.
        /// </summary>
        class CacheEntry
        {
            public readonly string filename;
            public readonly string md5;
            public ParseResultsInfo info;
            public readonly List<QuickFixSketch> AllFixes = new List<QuickFixSketch>();
            public readonly Dictionary<string, CachedHeaderEntry> headers = new Dictionary<string, CachedHeaderEntry>();
            public CacheEntry(string filename) {
                this.filename = filename;
                this.md5 = CalculateMD5FileHash(filename);
            }
        }

        /// <summary>
        /// Links a header back to the cpp whose parse reported fixes in it; only the cpp's filename
        /// is kept.
        /// </summary>
        class CachedHeaderEntry
        {
            public readonly string filename;
            public readonly string md5;
            public readonly string cpp;
            public CachedHeaderEntry(string filename, CacheEntry cpp) {
                this.filename = filename;
                this.md5 = CalculateMD5FileHash(filename);
                this.cpp = cpp.filename;
            }
        }

        /// <summary>
        /// When true, UpdateCache leaves earlier header-to-cpp links in place, so a header whose
        /// fixes disappeared still resolves to its cpp.
        /// </summary>
        static readonly bool HoldEmptyHeaderInGroup = true;

        static readonly Dictionary<string, CacheEntry> FixesCache = new Dictionary<string, CacheEntry>();
        static readonly Dictionary<string, CachedHeaderEntry> CachedHeaders = new Dictionary<string, CachedHeaderEntry>();
        
        public virtual Microsoft.VisualStudio.Text.ITextSnapshot Snapshot { get; set; }
        public virtual List<IQuickFix> CurrentFileFixes { get; private set; } = new List<IQuickFix>();
        public virtual List<IQuickFix> AllFixes { get; private set; } = new List<IQuickFix>();

        public virtual ParseResultsInfo info { get; internal set; }

        public ParseResultsCT() {
            Snapshot = null;
        }

        /// <summary>
        /// The cache is refreshed first and this instance is then filled from it, so parsed and
        /// cache-loaded results take the same path.
        /// </summary>
        ParseResultsCT(ParseResultsSketch prs, ITextSnapshot snapshot, string current_filename, string parsed_filename) {
            Snapshot = snapshot;
            UpdateCache(prs, parsed_filename);
            if (!ConstructFromCache(snapshot, current_filename)) throw new NoMoreFixesException();
        }
        ParseResultsCT(ITextSnapshot snapshot, string current_filename) {
            Snapshot = snapshot;
            if (!ConstructFromCache(snapshot, current_filename)) throw new FixesNotInCacheException();
        }

        /// <summary>
        /// Maps each normalized path to its text for every listener with a modified buffer. When
        /// alwaysReturnMine is set, filepath's own listener is also included. Duplicate paths are
        /// logged and the later text dropped. The UTF-8 autodetect flag comes from filepath's
        /// listener, or the default if there is none.
        /// </summary>
        public static Dictionary<string, string> GetModifiedBuffers(string filepath, out bool autodetectutf8, bool alwaysReturnMine = false)
        {
            Dictionary<string, string> modified_buffers = new Dictionary<string, string>();
            BufferListener mine = null;
            lock (BufferListener.sAllBufferListeners) // during lists enumeration
            {
                foreach (var bufferListener in BufferListener.sAllBufferListeners)
                {
                    if (bufferListener.GetFilePath(out string curfilepath) && !string.IsNullOrWhiteSpace(curfilepath))
                    {
                        if (string.Compare(curfilepath, filepath, true) == 0) mine = bufferListener;
                        if ((!alwaysReturnMine || mine != bufferListener) && !bufferListener.IsFileModified().GetValueOrDefault()) continue;
                        if (bufferListener.GetText(out string buffer))
                        {
                            string path = BufferListener.NormalizeFilePath(curfilepath);
                            if (modified_buffers.ContainsKey(path)) Logger.Log("ERROR: CI bufferListeners duplicate file");
                            else modified_buffers.Add(path, buffer);
                        }
                    }
                }
            }
            autodetectutf8 = mine?.GetAutoDetectUtf8Setting() ?? BufferListener.autodetectutf8_default;
            return modified_buffers;
        }

        public static ParseResultsCT FromCache(ITextSnapshot snapshot, string current_filename)
        {
            return new ParseResultsCT(snapshot, current_filename);
        }

        public static ParseResultsCT Parse(TelvoVan.VaCodeInspections.IPC.IFileParser2 fileParser, Microsoft.VisualStudio.Text.ITextSnapshot curSnapshot, out string skipped)
        {
            // True when the extension appears in the ExtHeader list (split on semicolons and
            // newlines, case-insensitive), or when there is no extension and
            // ExtensionlessFileIsHeader is set. Any failure counts as not a header.
            bool IsHeaderFile(string filename)
            {
                try {
                    string ext = Path.GetExtension(filename);
                    if (string.IsNullOrEmpty(ext)) return fileParser.compilationOptions.ExtensionlessFileIsHeader;
                    foreach (var h in fileParser.compilationOptions.ExtHeader.Split(new char[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        if (string.Compare(ext, h, true) == 0) return true;
                }
                catch { }
                return false;
            }
            skipped = null;
            string filepath = NormalizePath(fileParser.filePath);
            string cpppath = null;
            lock(FixesCache) {
                // A header already linked to a cpp by earlier fixes is parsed through that cpp
                // instead.
                if (CachedHeaders.TryGetValue(filepath, out var cent)) cpppath = cent?.cpp;
            }
            // The UTF-8 autodetect setting comes from the cpp's listener when a cpp is known.
            var modified_buffers = GetModifiedBuffers(string.IsNullOrEmpty(cpppath)?filepath:cpppath, out bool autodetectutf8);
            if (modified_buffers == null) return null;
            ParseResultsSketch prs = null;
            TelvoVan.VaCodeInspections.IPC.ParseFlags parseFlags = (TelvoVan.VaCodeInspections.IPC.ParseFlags)
                ((Settings.EnableIssuesInHeaders ? 0 : TelvoVan.VaCodeInspections.IPC.ParseFlags.DontReportIssuesInHeaderFiles) | (Settings.ExcludeSystemDirectories ? TelvoVan.VaCodeInspections.IPC.ParseFlags.ExcludeSystemDirectories : 0) | (autodetectutf8 ? TelvoVan.VaCodeInspections.IPC.ParseFlags.AutodetectUtf8 : 0) );
            bool? isHeader = null;

            // With no known cpp, a header may be replaced by a match from GetBestFileMatch. The
            // first existing path wins; when TryToGuessMatchingCpp is 1, only the first candidate
            // is tried.
            if(string.IsNullOrEmpty(cpppath) && Settings.EnableIssuesInHeaders && Settings.TryToGuessMatchingCpp>0) {
                isHeader = IsHeaderFile(filepath);
                if(isHeader == true) {
                    try {
                        string[] paths = DradaVia.VisualAssist.Interop.VaManagedService.Get().GetBestFileMatch(filepath);
                        if (paths != null && paths.Length > 0)
                        {
                            foreach(string path in paths)
                            {
                                if (File.Exists(path))
                                {
                                    cpppath = path;
                                    isHeader = false;
                                    break;
                                }
                                else if (Settings.TryToGuessMatchingCpp == 1) break;
                            }
                        }
                    } catch {}
                }
            }

            if (string.IsNullOrEmpty(cpppath))
            {
                if (!isHeader.HasValue) isHeader = IsHeaderFile(filepath);
                // A header parsed on its own is forced to parse as C++.
                prs = fileParser.Parse(parseFlags | (isHeader.Value ? TelvoVan.VaCodeInspections.IPC.ParseFlags.ForceParseAsCpp : 0), modified_buffers, out skipped, null);
            }
            else {
                // Captured before parsing; if the setting is switched off during the parse, the
                // results are discarded because their flags were built with headers enabled.
                bool oldEnableIssuesInHeaders = Settings.EnableIssuesInHeaders;
                try {
                    using(var fileParser2 = TelvoVan.VaCodeInspections.IPC.FileParser_client.Create(cpppath, fileParser.compilationOptions)) {
                        prs = fileParser2.Parse(parseFlags, modified_buffers, out skipped, null);
                    }
                    if(!Settings.EnableIssuesInHeaders && oldEnableIssuesInHeaders) {
                        skipped = "EnableIssuesInHeaders setting changed while parsing";
                        return null;
                    }
                }
                catch {
                    // Any failure creating or running the cpp's parser yields null.
                    return null;
                }
            }
            if (prs == null) return null;

            // Turns each fix's buffer index into that buffer's text; an out-of-range index gives
            // an empty string.
            foreach (var fix in prs.Fixes)
            {
                if (fix.TextBuffer_id >= 0 && fix.TextBuffer_id < prs.vsbuffers.Count)
                    fix.TextBuffer = prs.vsbuffers[(int)fix.TextBuffer_id];
                else
                    fix.TextBuffer = "";
            }

            try
            {
                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();
                // The cache key is the file actually parsed (the cpp if one was used), while fixes
                // are built for the open file.
                var res = new ParseResultsCT(prs, curSnapshot, fileParser.filePath, string.IsNullOrEmpty(cpppath)?fileParser.filePath:cpppath);
                if (res != null) {
                    sw.Stop();
                    // Fills the post-processing placeholder in the debug output with the
                    // milliseconds spent caching and building fixes.
                    res.info.debug_stdout = res.info.debug_stdout.Replace("$$postprocess_diag_placeholder$$", sw.ElapsedMilliseconds.ToString());
                }
                return res;
            }
            catch (NoMoreFixesException) {
                skipped = "NoMoreFixesException";
                return null;
            }
        }

        /// <summary>
        /// A header is resolved through its cpp's entry. Every cached fix is created, but only
        /// fixes in the current file get the snapshot and go into CurrentFileFixes. Fixes that
        /// QuickFixCT.Create rejects are skipped.
        /// </summary>
        bool ConstructFromCache(ITextSnapshot snapshot, string current_filename) {
            current_filename = NormalizePath(current_filename);
            CacheEntry cpp=null;
            lock (FixesCache)
            {
                if (CachedHeaders.TryGetValue(current_filename, out var che))
                {
                    FixesCache.TryGetValue(che.cpp, out cpp);
                }
                else
                {
                    FixesCache.TryGetValue(current_filename, out cpp);
                }
                if (cpp == null) return false; // file not found, but do not display a warning
            }
            foreach (var fix in cpp.AllFixes)
            {
                bool is_current_file = string.Compare(NormalizePath(fix.Filename), current_filename) == 0;
                var qf = QuickFixCT.Create(fix, is_current_file ? snapshot : null);
                if (qf != null)
                {
                    AllFixes.Add(qf);
                    if(is_current_file) CurrentFileFixes.Add(qf);
                }
            }
            this.info = cpp.info;
            return true;
        }
        
        /// <summary>
        /// The old entry is removed before the null check, so a null sketch just clears it. Header
        /// links are then re-added from the new fixes, with paths lowercased like NormalizePath.
        /// </summary>
        public void UpdateCache(ParseResultsSketch prs, string current_filename)
        {
            current_filename = NormalizePath(current_filename);
            lock (FixesCache)
            {
                FixesCache.Remove(current_filename);
                if (!HoldEmptyHeaderInGroup)
                {
                    foreach (var cpp_fc in CachedHeaders.Where(kv => kv.Key == current_filename || kv.Value.cpp == current_filename).ToList())
                        CachedHeaders.Remove(cpp_fc.Key);
                }
            }

            if (prs == null) return;

            // Built outside the lock; creating entries hashes each file from disk.
            var c = new CacheEntry(current_filename);
            foreach (var fix in prs.Fixes)
            {
                string p = Path.GetFullPath(fix.Filename).ToLower();
                c.AllFixes.Add(fix);
                // Example: fixes in a.cpp, b.h and b.h again, parsed as a.cpp, add one header
                // entry, for b.h.
                if (string.Compare(p, current_filename) != 0 && !c.headers.TryGetValue(p, out _))
                    c.headers[p] = new CachedHeaderEntry(p, c);
            }
            c.info = prs.info;

            ParseResultsInfo2.AppendDebugHistory(string.Format("{0} - parse #{1} {2}, {3} fixes : {4}", c.info.start_time.ToLongTimeString(), c.info.parse_no, c.info.success.has_succeeded() ? "succeeded" : "failed", c.AllFixes.Count, c.filename));

            lock (FixesCache)
            {
                FixesCache[current_filename] = c;
                foreach (var kv in c.headers) CachedHeaders[kv.Key] = kv.Value;
            }
        }

        public static void ClearCaches()
        {
            lock (FixesCache)
            {
                FixesCache.Clear();
                CachedHeaders.Clear();
                // The source-manager client's caches are cleared under the same lock.
                TelvoVan.VaCodeInspections.IPC.SourceManager_client.ClearCaches();
            }
        }

        /// <summary>
        /// Full path in lower case. Cache keys use this form, so lookups ignore case by folding.
        /// </summary>
        public static string NormalizePath(string path) {
            return Path.GetFullPath(path).ToLower();
        }
        /// <summary>
        /// Hex MD5 of the path's UTF-16 bytes followed by the file's contents. If the file can't be
        /// read, only the path is hashed.
        /// </summary>
        public static string CalculateMD5FileHash(string filename)
        {
            byte[] test;
            byte[] bom = System.Text.Encoding.Unicode.GetBytes(filename);
            var md5 = System.Security.Cryptography.MD5.Create();
            try { 
                test=File.ReadAllBytes(filename);
                test = bom.Concat(test).ToArray();
            }
            catch { 
                test = bom;
            }
            byte[] hash = md5.ComputeHash(test);

            var sb = new System.Text.StringBuilder();
            foreach (var t in hash) sb.Append(t.ToString("X2"));
            return sb.ToString();
        }
    }
}
