using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer.GetFixDetails;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer.GetResults;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// An <see cref="IParseResults"/> whose quick fixes are materialized client-side from the
    /// PW-server's published results rather than from a live CI parse. Each stored
    /// fix's serialized QuickFixSketch is deserialized, given a mock <see cref="ParseResultsSketch"/>
    /// parent and run through <see cref="QuickFixCT.Create"/>.
    /// Returns null if the PW server isn't reachable
    /// (or has nothing stored for this file), letting the caller fall back to a live parse.
    /// </summary>
    public class PwParseResults : IParseResults
    {
        /// <summary>When true, fixes are fetched per file (get_fix_details_by_file); when false,
        /// via get_results → get_fix_details.</summary>
        public static bool UseDirectByFileFetch = true;

        // checker-group filters pushed down to the shared server. Changing the filter invalidates
        // the per-file cache.
        static readonly object _checkerFilterLock = new object();

        public Microsoft.VisualStudio.Text.ITextSnapshot Snapshot { get; private set; }
        public List<IQuickFix> CurrentFileFixes { get; private set; } = new List<IQuickFix>();
        public List<IQuickFix> AllFixes { get; private set; } = new List<IQuickFix>();

        public ParseResultsInfo info { get; private set; }

        /// <summary>
        /// Loads the PW-server's stored fixes for <paramref name="currentFilePath"/> (the open file)
        /// and materializes them at <paramref name="snapshot"/>. Returns null if the server is
        /// unreachable or has nothing for the file (caller should re-parse locally). When
        /// UseDirectByFileFetch, uses the per-file get_fix_details_by_file call (generation-conditional,
        /// so an unchanged file re-materializes from cache); otherwise falls back to the two-step
        /// get_results (list) → get_fix_details (bodies for that id list).
        /// </summary>
        public static PwParseResults Fetch(string currentFilePath, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
        {
            // the server calls block, so this must not run on the UI thread
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfOnUIThread(nameof(Fetch));
            if (string.IsNullOrEmpty(currentFilePath) || snapshot == null) return null;
            string norm = ParseResultsCT.NormalizePath(currentFilePath);
            var fixDetails = UseDirectByFileFetch ? FetchDetailsDirect(norm) : FetchDetailsViaList(norm);
            if (fixDetails == null) { Logger.Log("[PwParseResults] no reply from the PW server for " + norm + "; falling back to live parse."); return null; }
            if (fixDetails.Count == 0) { Logger.Log("[PwParseResults] PW server has no stored fixes for " + norm + " (not a project item, unparsed, or a header); falling back to live parse."); return null; }

            var result = new PwParseResults { Snapshot = snapshot, info = new ParseResultsInfo { success = SuccessType.Success } };
            string bufferText = snapshot.GetText();
            int matched = 0, kept = 0;
            foreach (var d in fixDetails)
            {
                QuickFixSketch qfs;
                try { qfs = Newtonsoft.Json.JsonConvert.DeserializeObject<QuickFixSketch>(d.QuickFixSketchJson); }
                catch { continue; }
                if (qfs == null) continue;
                if (string.Compare(ParseResultsCT.NormalizePath(qfs.Filename), norm, true) != 0) continue;
                matched++;
                qfs.parent = MakeParent(d.CheckerOptionsJson);
                if (qfs.TextBuffer == null) qfs.TextBuffer = bufferText;
                QuickFixCT.BuildingFromStoredResults = true;
                QuickFixCT qf;
                try { qf = QuickFixCT.Create(qfs, snapshot); }
                finally { QuickFixCT.BuildingFromStoredResults = false; }
                if (qf != null)
                {
                    kept++;
                    result.AllFixes.Add(qf);
                    result.CurrentFileFixes.Add(qf);
                }
            }
            if (kept == 0)
            {
                Logger.Log(string.Format("[PwParseResults] none of the {0} stored fix(es) for {1} yielded a quick fix ({2} matched the path); falling back to live parse.", fixDetails.Count, norm, matched));
                return null;
            }
            return result;
        }

        /// <summary>
        /// Pushes the CI's include/exclude checker-group filters to the shared PW server, so its fetches
        /// return only fixes whose checker group matches. The change also invalidates the per-file cache.
        /// </summary>
        public static void SetCheckerFilter(List<string> include, List<string> exclude)
        {
            lock (_checkerFilterLock)
            {
                _includeCheckers = (include != null && include.Count > 0) ? new List<string>(include) : null;
                _excludeCheckers = (exclude != null && exclude.Count > 0) ? new List<string>(exclude) : null;
            }
            ClearCache();
        }
        // null = no filter. Each list is otherwise forwarded as-is to the PW server.
        static List<string> _includeCheckers, _excludeCheckers;
        static void GetCheckerFilter(out List<string> include, out List<string> exclude)
        {
            lock (_checkerFilterLock)
            {
                include = _includeCheckers == null ? null : new List<string>(_includeCheckers);
                exclude = _excludeCheckers == null ? null : new List<string>(_excludeCheckers);
            }
        }

        /// <summary>
        /// Moves every cached entry whose generation is in [from, to) to `to`, except entries whose
        /// path is in <paramref name="changedPaths"/>; a null set advances every such entry.
        /// </summary>
        public static void AdvanceGenerations(long from, long to, HashSet<string> changedPaths)
        {
            if (from <= 0 || to <= from) return;
            lock (_cacheLock)
            {
                foreach (var kv in _cache)
                {
                    if (kv.Value.Generation >= from && kv.Value.Generation < to && (changedPaths == null || !changedPaths.Contains(kv.Key))) kv.Value.Generation = to;
                }
            }
        }

        /// <summary>Drops all cached entries.</summary>
        public static void ClearCache()
        {
            lock (_cacheLock) { _cache.Clear(); _cacheOrder.Clear(); }
        }

        static void StoreInCache(string norm, long generation, List<FixDetailDto> fixes)
        {
            lock (_cacheLock)
            {
                if (!_cache.ContainsKey(norm))
                {
                    if (_cacheOrder.Count >= MaxCachedFiles) _cache.Remove(_cacheOrder.Dequeue());
                    _cacheOrder.Enqueue(norm);
                }
                _cache[norm] = new CachedFixes { Generation = generation, Fixes = fixes };
            }
        }

        // -- file-structured fetch: one get_fix_details_by_file call, generation-conditional --
        static List<FixDetailDto> FetchDetailsDirect(string norm)
        {
            CachedFixes cached;
            long cachedGen;
            lock (_cacheLock) { _cache.TryGetValue(norm, out cached); cachedGen = cached != null ? cached.Generation : 0; }

            GetCheckerFilter(out List<string> include, out List<string> exclude);
            var reply = PWServer_client.GetFixDetailsByFile(norm, cachedGen, include, exclude);
            if (reply == null || !reply.ok) return null;                                // server unreachable / error
            if (reply.Unchanged && cached != null) return cached.Fixes;
            if (reply.Fixes == null) return null;

            StoreInCache(norm, reply.Generation, reply.Fixes);
            return reply.Fixes;
        }

        // -- fallback: get_results (list of ids) → get_fix_details (bodies for those ids) --
        static List<FixDetailDto> FetchDetailsViaList(string norm)
        {
            // the file's fix ids, paged by the server
            var ids = new List<int>();
            int afterId = 0;
            GetCheckerFilter(out List<string> include, out List<string> exclude);
            for (; ; )
            {
                var page = PWServer_client.GetResults(afterId, 500, include, exclude, null, null, null, null,
                                                         new List<string> { norm }, null, 0, false);
                if (page == null || !page.ok || page.Rows == null) break;
                foreach (var row in page.Rows) ids.Add(row.Id);
                if (!page.HasMore || page.LastId <= afterId) break;
                afterId = page.LastId;
            }
            if (ids.Count == 0) return new List<FixDetailDto>();
            var reply = PWServer_client.GetFixDetails(ids);
            if (reply == null || !reply.ok || reply.Fixes == null) return null;
            return reply.Fixes;
        }
        // per-file cache, keyed by normalized source path, holding the server generation its fixes
        // were fetched at; the oldest entry is evicted once MaxCachedFiles is reached.
        const int MaxCachedFiles = 64;
        static readonly object _cacheLock = new object();
        static readonly Dictionary<string, CachedFixes> _cache = new Dictionary<string, CachedFixes>(StringComparer.OrdinalIgnoreCase);
        static readonly Queue<string> _cacheOrder = new Queue<string>();
        sealed class CachedFixes { public long Generation; public List<FixDetailDto> Fixes; }

        /// <summary>
        /// Builds the minimal mock ParseResultsSketch used as a fix's parent (checker options only).
        /// </summary>
        internal static ParseResultsSketch MakeParent(string checkerOptionsJson)
        {
            Dictionary<string, string> options = null;
            if (!string.IsNullOrEmpty(checkerOptionsJson))
            {
                try { options = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(checkerOptionsJson); }
                catch { }
            }
            return new ParseResultsSketch { data = new ParseData { checker_options = options ?? new Dictionary<string, string>() } };
        }
    }
}
