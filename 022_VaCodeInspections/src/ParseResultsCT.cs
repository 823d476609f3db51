/*
 * Runs a parse for the file behind an editor view and keeps the quick-fix results in two
 * process-wide maps. One map goes from a parsed source path to its fixes, and the other goes from
 * each other file those fixes touch to the source that produced them. Parse first checks whether
 * the requested file is a cached header of some source, or can be matched to a source file. It
 * then collects unsaved buffer text and parses. The private constructor stores the raw results
 * through UpdateCache and then rebuilds editor-bound fixes with ConstructFromCache. FromCache does
 * only the second step, so it succeeds only after an earlier parse has covered the file. All map
 * access happens under the lock on FixesCache, and all keys are full paths lower-cased by
 * NormalizePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Shell;

using DradaVia.VisualAssist.Interop;
using TelvoVan.VaCodeInspections.IPC;
using System.Diagnostics;
using System.Security.Cryptography;

namespace TelvoVan.VaCodeInspections
{
    public class ParseResultsCT : IParseResults
    {
        /// <summary>
        /// With this set, UpdateCache leaves earlier header-to-source mappings in place, so a
        /// header still resolves to its source after a later parse of that source reports no fixes
        /// in it.
        /// </summary>
        private static readonly bool HoldEmptyHeaderInGroup = true;
        /// <summary>
        /// Keyed by the normalized path of the file that was actually parsed. Its lock also guards
        /// CachedHeaders, so both maps are read and changed together.
        /// </summary>
        private static readonly Dictionary<string, CacheEntry> FixesCache = new Dictionary<string, CacheEntry>();
        /// <summary>
        /// Maps the normalized path of every other file that received a fix to an entry naming the
        /// parsed source, so opening such a header later finds the results of its source.
        /// </summary>
        private static readonly Dictionary<string, CachedHeaderEntry> CachedHeaders = new Dictionary<string, CachedHeaderEntry>();

        /// <summary>
        /// Parse attempt was discarded while executing to favour a newer attempt.
        /// </summary>
        public class NoMoreFixesException : Exception
        {
            public NoMoreFixesException() : base() { }
        }

        /// <summary>
        /// This issues occured when requested filename was not found in cache and ciResults wasn't constructed.
        /// </summary>
        public class FixesNotInCacheException : Exception
        {
            public FixesNotInCacheException() : base() { }
        }

        /// <summary>
        /// Holds the raw results of one parse: the fix sketches for every file, plus one header
        /// entry for each other file that the fixes touch.
        /// </summary>
        private class CacheEntry
        {
            public readonly string filename;
            public readonly string md5;
            public ParseResultsInfo info;
            public readonly List<QuickFixSketch> AllFixes = new List<QuickFixSketch>();
            public readonly Dictionary<string, CachedHeaderEntry> headers = new Dictionary<string, CachedHeaderEntry>();
            /// <summary>
            /// The hash is taken from the file on disk at the moment the entry is built, so it
            /// reflects saved content and not unsaved buffer text.
            /// </summary>
            public CacheEntry(string filename)
            {
                this.filename = filename;
                this.md5 = CalculateMD5FileHash(filename);
            }
        }

        /// <summary>
        /// Only the source path is kept, not the source entry, so a lookup through this record must
        /// go back through FixesCache and can find nothing there.
        /// </summary>
        private class CachedHeaderEntry
        {
            public readonly string filename;
            public readonly string md5;
            public readonly string cpp;

            public CachedHeaderEntry(string filename, CacheEntry cpp)
            {
                this.filename = filename;
                this.md5 = CalculateMD5FileHash(filename);
                this.cpp = cpp.filename;
            }
        }

        /// <summary>
        /// Holds the subset of AllFixes whose file is the requested one; only these are bound to
        /// Snapshot.
        /// </summary>
        public virtual List<IQuickFix> CurrentFileFixes { get; private set; } = new List<IQuickFix>();
        public virtual List<IQuickFix> AllFixes { get; private set; } = new List<IQuickFix>();
        public virtual ITextSnapshot Snapshot { get; set; }
        public virtual ParseResultsInfo info { get; internal set; }

        /// <summary>
        /// Creates default empty records.
        /// </summary>
        public ParseResultsCT()
        {
            this.Snapshot = null;
        }

        /// <summary>
        /// UpdateCache must run first, because ConstructFromCache reads what it just stored.
        /// parsed_filename differs from current_filename when a header was parsed through its
        /// matching source.
        /// </summary>
        private ParseResultsCT(ParseResultsSketch prs, ITextSnapshot snapshot, string current_filename, string parsed_filename)
        {
            this.Snapshot = snapshot;

            this.UpdateCache(prs, parsed_filename);

            if (!this.ConstructFromCache(snapshot, current_filename))
            {
                // this shouldn't happen, because the cache has just been updated and contains given filename
                throw new NoMoreFixesException();
            }
        }

        /// <summary>
        /// Throws when no cached parse covers current_filename, either directly or as a header of a
        /// cached source.
        /// </summary>
        private ParseResultsCT(ITextSnapshot snapshot, string current_filename)
        {
            this.Snapshot = snapshot;
            if (!this.ConstructFromCache(snapshot, current_filename))
            {
                throw new FixesNotInCacheException();
            }
        }

        /// <summary>
        /// Collects the text of open buffers with unsaved changes, keyed by normalized path, so the
        /// parser sees editor content instead of disk content. With alwaysReturnMine set, the
        /// buffer for filepath is included even when it is unmodified. The autodetect flag comes
        /// from the buffer matching filepath, or from the default when no open buffer matches.
        /// </summary>
        public static Dictionary<string, string> GetModifiedBuffers(string filepath, out bool autodetectutf8, bool alwaysReturnMine = false)
        {
            var ret = new Dictionary<string, string>();
            BufferListener mylistener = null;
            // The listener list is read under its own lock, so listeners cannot be added or
            // removed while it is walked.
            lock (BufferListener.sAllBufferListeners)
            {
                foreach (var bufferListener in BufferListener.sAllBufferListeners)
                {
                    string buffer_filepath;
                    if (!bufferListener.GetFilePath(out buffer_filepath) || string.IsNullOrWhiteSpace(buffer_filepath))
                        continue;

                    // The match ignores case. If several listeners match, the last one seen wins.
                    if (string.Compare(buffer_filepath, filepath, true /*ignoreCase*/) == 0)
                        mylistener = bufferListener;

                    if (!alwaysReturnMine || mylistener != bufferListener)
                    {
                        // A listener that does not report true for modification contributes
                        // nothing.
                        if (bufferListener.IsFileModified() != true)
                            continue;
                    }

                    string content;
                    if (bufferListener.GetText(out content))
                    {
                        var path = BufferListener.NormalizeFilePath(buffer_filepath);

                        // For two listeners on the same normalized path, the first text is kept
                        // and the second is only logged.
                        if (ret.ContainsKey(path))
                            Logger.Log("ERROR: CI bufferListeners duplicate file");
                        else
                            ret.Add(path, content);
                    }
                }
            }

            autodetectutf8 = mylistener?.GetAutoDetectUtf8Setting() ?? BufferListener.autodetectutf8_default;
            return ret;
        }

        public static ParseResultsCT FromCache(ITextSnapshot snapshot, string current_filename)
        {
            return new ParseResultsCT(snapshot, current_filename);
        }

        public static ParseResultsCT Parse(IFileParser2 fileParser, ITextSnapshot curSnapshot, out string skipped)
        {
            // Files without an extension follow the ExtensionlessFileIsHeader option. Otherwise
            // the extension is compared, ignoring case, against the ExtHeader list split on
            // semicolons and line breaks. Path.GetExtension includes the dot, so ".H" matches a
            // list ".h;.hpp", but an entry written without a dot never matches. Any exception
            // counts as not a header.
            bool IsHeaderFile(string filename)
            {
                try
                {
                    var ext = Path.GetExtension(filename);
                    if (String.IsNullOrEmpty(ext))
                        return fileParser.compilationOptions.ExtensionlessFileIsHeader;
                    var exts = fileParser.compilationOptions.ExtHeader.Split(";\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                    foreach (var h in exts)
                        if (String.Compare(ext, h, true) == 0)
                            return true;
                }
                catch { }
                return false;
            }

            skipped = null;
            var file_path = NormalizePath(fileParser.filePath);
            var use_path = (string)null;

            lock (FixesCache)
            {
                CachedHeaderEntry header;
                // A file already known as a header of a cached source is parsed through that
                // source instead of on its own.
                if (CachedHeaders.TryGetValue(file_path, out header))
                    use_path = header?.cpp;
            }

            bool autodetectutf8;
            var modified_buffers = GetModifiedBuffers(String.IsNullOrEmpty(use_path) ? file_path : use_path, out autodetectutf8); // pass mypath instead of parser.filepath in case parser.filepath refers to different non-renamed file
            if (modified_buffers == null)
            {
                return null;
            }

            ParseResultsSketch prs = null;
            // For example, with headers disabled, system directories excluded and UTF-8 detection
            // on, the flags are NO_HEADERS | NO_SYSDIRS | DETECT_UTF8.
            var flags = (ParseFlags)(
                (Settings.EnableIssuesInHeaders ? 0 : ParseFlags.NO_HEADERS)
                | (Settings.ExcludeSystemDirectories ? ParseFlags.NO_SYSDIRS : 0)
                | (autodetectutf8 ? ParseFlags.DETECT_UTF8 : 0)
                );

            // Find a matching cpp instead of this header (not usually for a vanilla cpp).
            // TryToGuessMatchingCpp is a 3 way switch: <0 - don't bother, 0 - use cpp (.hpp, .cc etc) filetypes directly, >0 - also try guessing from others (no extension, but also .h etc)
            bool? filepathIsHeader = null;
            // Guessing happens only when there is no cached mapping, header issues are enabled and
            // the guess setting is above zero.
            if (String.IsNullOrEmpty(use_path) && Settings.EnableIssuesInHeaders && Settings.TryToGuessMatchingCpp > 0)
            {
                filepathIsHeader = IsHeaderFile(file_path);
                if (filepathIsHeader.Value)
                {
                    try
                    {
                        string[] cpp_paths;
                        cpp_paths = VaManagedService.Get().GetBestFileMatch(file_path);
                        if (cpp_paths != null && cpp_paths.Length > 0)
                        {
                            // With the setting at 1, only the first candidate is tried. Higher
                            // values walk the list until an existing file is found. For candidates
                            // [a.cpp missing, b.cpp present], a setting of 1 picks nothing and a
                            // setting of 2 picks b.cpp.
                            foreach (var c in cpp_paths)
                            {
                                if (File.Exists(c))
                                {
                                    use_path = c;
                                    filepathIsHeader = false;
                                    break;
                                }
                                if (Settings.TryToGuessMatchingCpp == 1)
                                    break;
                            }
                        }
                    }
                    catch {  }
                }
            }
            // No source was found, so the file is parsed directly and flagged IS_HEADER when it is
            // itself a header.
            if (String.IsNullOrEmpty(use_path))
            {
                if (!filepathIsHeader.HasValue)
                    filepathIsHeader = IsHeaderFile(file_path);
                prs = fileParser.Parse(flags | (filepathIsHeader.Value ? ParseFlags.IS_HEADER : 0), modified_buffers, out skipped, null);
            }
            else
            {
                var curSettingsEnableIssuesInHeaders = Settings.EnableIssuesInHeaders; // keep in mind parsing may take a long time and user could have changed settings
                try
                {
                    // A separate parser is created for the source path with the same compilation
                    // options and is disposed right after parsing.
                    using (var parser = FileParser_client.Create(use_path, fileParser.compilationOptions))
                    {
                        prs = parser.Parse(flags, modified_buffers, out skipped, null);
                    }
                    // If header issues were turned off during the parse, the result is dropped,
                    // since it was produced with headers included.
                    if (!Settings.EnableIssuesInHeaders && curSettingsEnableIssuesInHeaders)
                    {
                        skipped = "EnableIssuesInHeaders setting changed while parsing";
                        return null;
                    }
                }
                catch (Exception)
                {
                    return null;
                }
            }

            if (prs == null)
                return null;

            // Each fix's buffer index is resolved to a buffer name. An index past the end of
            // vsbuffers gives an empty name.
            foreach (var fix in prs.Fixes)
            {
                if (fix.TextBuffer_id < prs.vsbuffers.Count)
                    fix.TextBuffer = prs.vsbuffers[(int)fix.TextBuffer_id];
                else
                    fix.TextBuffer = "";
            }

            try
            {
                var debug_sw = new Stopwatch();
                debug_sw.Start();

                // The requested path selects which fixes bind to curSnapshot, while the parsed
                // path keys the cache. The timing covers the cache update and the rebuild.
                var ret = new ParseResultsCT(prs, curSnapshot, fileParser.filePath, String.IsNullOrEmpty(use_path) ? file_path : use_path);
                if (ret != null)
                {
                    debug_sw.Stop();
                    // The placeholder in the debug output is replaced with the elapsed
                    // milliseconds of this post-processing.
                    ret.info.debug_stdout = ret.info.debug_stdout.Replace("$$postprocess_diag_placeholder$$", debug_sw.ElapsedMilliseconds.ToString());
                }
                return ret;
            }
            catch (NoMoreFixesException)
            {
                skipped = "NoMoreFixesException";
                return null;
            }
        }

        /// <summary>
        /// A header path is redirected to its source's entry. Fixes are then split into all fixes
        /// and those in the requested file. Returns false only when no entry is found.
        /// </summary>
        private bool ConstructFromCache(ITextSnapshot snapshot, string current_filename)
        {
            current_filename = NormalizePath(current_filename);
            CacheEntry cache_entry;
            lock (FixesCache)
            {
                CachedHeaderEntry cpp_entry;
                if (CachedHeaders.TryGetValue(current_filename, out cpp_entry))
                    FixesCache.TryGetValue(cpp_entry.cpp, out cache_entry);
                else
                    FixesCache.TryGetValue(current_filename, out cache_entry);
                if (cache_entry == null)
                    return false;
            }

            foreach (var fixSketch in cache_entry.AllFixes)
            {
                // The comparison is ordinal, which works because both sides went through
                // NormalizePath.
                var same = string.Compare(NormalizePath(fixSketch.Filename), current_filename) == 0;
                // Fixes for other files are created without a snapshot. A null result from Create
                // is dropped from both lists.
                var fixCT = QuickFixCT.Create(fixSketch, same ? snapshot : null);
                if (fixCT != null)
                {
                    AllFixes.Add(fixCT);
                    if (same)
                        CurrentFileFixes.Add(fixCT);
                }
            }

            // The info object is shared with the cache entry, not copied.
            this.info = cache_entry.info;
            return true;
        }

        /// <summary>
        /// Removes the old entry under the lock, then builds the new one outside it, because
        /// hashing reads files from disk. It then publishes the entry under the lock. A null prs
        /// leaves the file with no entry.
        /// </summary>
        public void UpdateCache(ParseResultsSketch prs, string current_filename)
        {
            lock (FixesCache)
            {
                current_filename = NormalizePath(current_filename);
                FixesCache.Remove(current_filename);
                if (!HoldEmptyHeaderInGroup)
                {
                    // delete related as well, hopefully they were updated with this current result
                    foreach (var kv in CachedHeaders.Where(kv => kv.Key == current_filename || kv.Value.cpp == current_filename).ToList())
                        CachedHeaders.Remove(kv.Key);
                }
            }

            if (prs == null)
                return;

            var cache = new CacheEntry(current_filename);
            foreach (var fix in prs.Fixes)
            {
                // This normalizes the same way NormalizePath does, so it can be compared with
                // current_filename and with CachedHeaders keys.
                var fixpath = Path.GetFullPath(fix.Filename).ToLower();
                cache.AllFixes.Add(fix);

                CachedHeaderEntry header;
                // Each distinct file other than the parsed one gets one header entry. The file is
                // hashed only the first time it is seen.
                if (string.Compare(fixpath, current_filename) != 0 && !cache.headers.TryGetValue(fixpath, out header))
                    cache.headers[fixpath] = header = new CachedHeaderEntry(fixpath, cache);
            }
            cache.info = prs.info;

            // Appends one line to the debug history: the start time, parse number, outcome, fix
            // count and parsed file.
            ParseResultsInfo2.AppendDebugHistory(string.Format("{0} - parse #{1} {2}, {3} fixes : {4}", cache.info.start_time.ToLongTimeString(), cache.info.parse_no, cache.info.success.has_succeeded() ? "succeeded" : "failed", cache.AllFixes.Count, cache.filename));

            lock (FixesCache)
            {
                FixesCache[current_filename] = cache;
                // Header mappings overwrite earlier ones, so a header touched by two sources
                // points to whichever source was parsed last.
                foreach (var kv in cache.headers)
                    CachedHeaders[kv.Key] = kv.Value;
            }
        }

        public static void ClearCaches()
        {
            lock (FixesCache)
            {
                // Both maps and the source manager caches are cleared under the same lock, so no
                // lookup sees one map cleared and the other not.
                FixesCache.Clear();
                CachedHeaders.Clear();
                SourceManager_client.ClearCaches();
            }
        }

        /// <summary>
        /// Warning, this does not acquire read lock to be used in DuringScan. Use from idle only.
        /// Acts on last parse only, not everything SourceManager remembers.
        /// </summary>
        public static bool GetAllRelatedFilenamesFromCache(string path, out HashSet<string> filenames, bool include_given = true)
        {
            // For a parsed source, returns that source plus every file its fixes touched. For a
            // known header, returns its source plus the source's other related files. Returns
            // false for an empty path or an unknown file. A header whose source entry is gone
            // still returns true, with only the source path.
            filenames = new HashSet<string>();
            if (string.IsNullOrEmpty(path))
                return false;
            path = NormalizePath(path);
            lock (FixesCache)
            {
                CacheEntry cache_entry;
                if (FixesCache.TryGetValue(path, out cache_entry))
                {
                    if (include_given)
                        filenames.Add(path);
                    foreach (var kv0 in cache_entry.headers)
                        filenames.Add(kv0.Value.filename);
                    return true;
                }

                CachedHeaderEntry cpp_entry;
                if (CachedHeaders.TryGetValue(path, out cpp_entry))
                {
                    filenames.Add(cpp_entry.cpp);
                    if (FixesCache.TryGetValue(cpp_entry.cpp, out cache_entry))
                    {
                        foreach (var kv0 in cache_entry.headers)
                            if (include_given || path != kv0.Value.filename)
                                filenames.Add(kv0.Value.filename);
                    }
                    return true;
                }
            }
            return false;
        }

        public static string NormalizePath(string path)
        {
            // Relative paths resolve against the current directory. Lower-casing makes map keys
            // compare without regard to case.
            return Path.GetFullPath(path).ToLower();
        }

        public static string CalculateMD5FileHash(string filename)
        {
            byte[] content;
            // The file name is encoded as UTF-16 bytes.
            byte[] namehash = Encoding.Unicode.GetBytes(filename); // prepend filename to file contents to make the hash different if file is blank or missing
            try
            {
                content = File.ReadAllBytes(filename);
                content = namehash.Concat(content).ToArray();
            }
            catch
            {
                // An unreadable or missing file hashes to the name bytes alone, so the result is
                // still distinct per path.
                content = namehash;
            }

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            var sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data
            // and format each one as a hexadecimal string.
            foreach (var b in MD5.Create().ComputeHash(content))
                sBuilder.Append(b.ToString("X2"));

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

    }
}
