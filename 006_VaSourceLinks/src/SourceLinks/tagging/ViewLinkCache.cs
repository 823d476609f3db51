/*
 * Keeps, for one text view, the link matches found by regular expressions in each formatted line,
 * keyed by the line's IdentityTag. Layout changes re-scan the new or reformatted lines. Closing
 * the view, or a layout change while the feature is off, clears everything. TrimCache drops
 * entries for lines no longer shown once the cache grows past a margin. In normal mode only the
 * parts of a line classified as comments are scanned; in on-demand mode the whole line is scanned,
 * but only while plain-text matching is enabled. A regex that exceeds the configured timeout is
 * switched off by nulling its slot in the shared SourceLinkManager arrays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;

namespace DradaVia.SourceLinks
{
    internal class ViewLinkCache
    {
        #region Fields
        private ITagAggregator<IClassificationTag> _tagAggregator;
        private readonly ITextView _view;
        /// <summary>
        /// When true, lines are scanned as plain text instead of through classification tags, and
        /// entries are produced only while SourceLinkManager.IsPlainTextEnabled() returns true.
        /// </summary>
        private bool _onDemand;
        /// <summary>
        /// Shared by ExecRegex and ExecRegexNextMatch and restarted on each call, so each reading
        /// covers only one Match or NextMatch call.
        /// </summary>
        private Stopwatch stopWatch;
        /// <summary>
        /// Key is ITextViewLine.IdentityTag. Every read and write locks on this dictionary itself.
        /// </summary>
        Dictionary<object, DocumentContext> cache = new Dictionary<object, DocumentContext>();
        #endregion
        #region Constructor
        internal ViewLinkCache(ITextView view, ITagAggregator<IClassificationTag> tagger, bool onDemand)
        {
            _view = view;
            // Both handlers are removed again in View_Closed.
            _view.LayoutChanged += View_LayoutChanged;
            _view.Closed += View_Closed;
            _onDemand = onDemand;
            _tagAggregator = tagger;
            stopWatch = new Stopwatch();
        }
        #endregion
        internal bool IsOnDemand
        {
            get { return _onDemand; }
        }

        internal bool IsActive
        {
            // Normal mode is always active; on-demand mode is active only while plain-text
            // matching is enabled.
            get { return !_onDemand || SourceLinkManager.IsPlainTextEnabled(); }
        }

        internal void SetOnDemand(bool value)
        {
            // Entries built under the other mode hold a different set of matches, so changing the
            // mode empties the cache.
            if (_onDemand != value)
            {
                _onDemand = value;
                ClearCache();
            }
        }

        // View_Closed, View_LayoutChanged
        #region React to view events
        private void View_Closed(object sender, EventArgs e)
        {
            // Always and immediately clear cached data
            // to quickly release values referencing the view and related heavy data to GC
            ClearCache();

            // Removing the handlers means the closed view no longer references this cache through
            // its events.
            _view.Closed -= View_Closed;
            _view.LayoutChanged -= View_LayoutChanged;
        }

        private void View_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            if (!SourceLinkManager.IsEnabled())
                // Do not waste time and immediately clear cached data
                // since the feature is most likely off or has been just turned off
                ClearCache();
            else
                // Update cached data
                RefreshLines(e.NewOrReformattedLines);
        }
        #endregion
        // ClearCache
        internal void ClearCache()
        {
            lock (cache)
            {
                cache.Clear();
            }
        }
        //
        /// <summary>
        /// Garbage collection
        /// </summary>
        /// <param name="max_autodiscard">Desired maximum amount of cached data
        /// more than amount of currently visible lines.
        /// If zero or a negative value is specified, all data of lines not currently shown is discarded.</param>
        //
        internal void TrimCache(int max_autodiscard = 50)
        {
            // TextViewLines should not be read while the view is laying out, so trimming waits for
            // a later call.
            if (_view == null || _view.InLayout) return;

            ITextViewLineCollection vlineCollection = _view.TextViewLines;
            if (vlineCollection == null || !vlineCollection.IsValid || vlineCollection.Count < 1)
                return;

            lock (cache)
            {
                // Assess a need in GC
                if (max_autodiscard <= 0 || cache.Count > max_autodiscard + vlineCollection.Count)
                {
                    // Keys are copied first because the dictionary cannot be changed while its own
                    // Keys are enumerated.
                    HashSet<object> vlinesTS = new HashSet<object>(cache.Keys);

                    // Keep shown text lines in cache
                    foreach (ITextViewLine tv in vlineCollection)
                        vlinesTS.Remove(tv.IdentityTag);

                    // Discard unused tags
                    foreach (object tv in vlinesTS)
                        cache.Remove(tv);
                }
            }
        }
        //
        internal bool TryGetEntry(ITextViewLine tv, bool dropData, out DocumentContext ltp)
        {

            if (tv == null)
            {
                ltp = null;
                return false;
            }

            // In on-demand mode with plain text disabled, nothing is returned and the cache is
            // left as it is.
            if (_onDemand && !SourceLinkManager.IsPlainTextEnabled())
            {
                ltp = null;
                return false;
            }

            if (!dropData)
            {
                // Return currently cached matches if exist
                lock (cache)
                {
                    if (cache.TryGetValue(tv.IdentityTag, out ltp))
                    {
                        // The same IdentityTag can arrive with a different ITextViewLine object,
                        // so the entry is pointed at the newest one.
                        if (ltp.CurrentLine != tv)
                            ltp.CurrentLine = tv;
                        return true;
                    }
                }
            }
            #region generate and cache set of matches

            // An invalid line skips the scan and goes to the removal path below.
            if (tv.IsValid)
            {
                /* TextViewLine can not be doublicated
                   Therefore key for dictionary object cache = line.IdentityTag 
                   http://msdn.microsoft.com/en-us/library/vstudio/microsoft.visualstudio.text.ivaluetrackingspan_members.aspx */
                ltp = new DocumentContext(tv, _view);

                List<LinkMarker> regexMatches = new List<LinkMarker>();

                // GetLineMatches is lazy, so the regexes actually run inside AddRange. An
                // exception therefore leaves this block after some matches have been collected.
                try
                {
                    foreach (SnapshotSpan tvspan in tv.ExtentAsMappingSpan.GetSpans(_view.TextSnapshot))
                    {
                        if (!_onDemand)
                        {
                            // The classification name is matched case-insensitively as a
                            // substring, so any classification whose name contains "comment" is
                            // scanned.
                            foreach (IMappingTagSpan<IClassificationTag> tm in _tagAggregator.GetTags(tvspan))
                                if (tm.Tag.ClassificationType.Classification.ToLower().Contains("comment"))
                                {
                                    foreach (SnapshotSpan comment in tm.Span.GetSpans(_view.TextSnapshot))
                                    {
                                        SnapshotSpan? span = tvspan.Overlap(comment);
                                        if (span.HasValue)
                                        {
                                            // Example: a line span starting at position 1000 and a
                                            // comment overlap starting at 1012 give offset 12, the
                                            // comment's start relative to the line.
                                            int offset = span.Value.Start.Position - tvspan.Start.Position;
                                            IEnumerable<LinkMarker> matches = GetLineMatches(ltp, span.Value.GetText(), offset);
                                            regexMatches.AddRange(matches);
                                        }
                                    }
                                }

                            // In normal mode the plain-text scan below is skipped.
                            continue;
                        }

                        // On-demand mode scans the whole line text, so matches are already
                        // relative to the line start.
                        IEnumerable<LinkMarker> matches2 = GetLineMatches(ltp, tvspan.GetText(), 0);
                        regexMatches.AddRange(matches2);
                        
                    }

                    return true;
                }
                finally
                {
                    // Runs even if scanning threw, so a partial result is cached. Links is null
                    // rather than empty when nothing matched, which TryGetLinks depends on.
                    ltp.Links = regexMatches.Count > 0 ? regexMatches.ToArray() : null;
                    lock (cache)
                    {
                        cache[tv.IdentityTag] = ltp;
                    }
                }
            }
            #endregion

            // When a re-scan was requested for an invalid line, any stale entry is removed.
            if (dropData)
                // Remove old match
                lock (cache)
                {
                    cache.Remove(tv.IdentityTag);
                }

            ltp = null;
            return false;
        }


        internal bool TryGetLinks(ITextViewLine tv, bool dropData, out DocumentContext ltp)
        {
            // True only when an entry exists and holds at least one link.
            return TryGetEntry(tv, dropData, out ltp) && ltp != null && ltp.Links != null;
        }


        internal void RefreshLines(IEnumerable<ITextViewLine> tvlines)
        {
            if (tvlines == null) return;

            foreach (ITextViewLine tv in tvlines)
            {
                DocumentContext ltp;
                // Passing dropData as true bypasses the cached entry, so each new or reformatted
                // line is scanned again.
                TryGetEntry(tv, true, out ltp);
            }
        }

        /// <summary>
        /// A timeout of zero or less turns timing off. Otherwise the elapsed time is checked only
        /// after Match returns, so a slow match is still returned. Example: with a 100 ms timeout,
        /// a 130 ms match comes back with timedOut set to true. An exception is swallowed and gives
        /// null, with timedOut still set in finally.
        /// </summary>
        private Match ExecRegex(Regex rx, string str, int stPos, out bool timedOut, int to = 100)
        {
            if (to <= 0)
            {
                timedOut = false;
                return rx.Match(str, 0);
            }

            try
            {
                stopWatch.Restart();
                return rx.Match(str, 0);
            }
            catch { }
            finally
            {
                stopWatch.Stop();
                timedOut = stopWatch.ElapsedMilliseconds >= to;
            }

            return null;
        }
        /// <summary>
        /// Same timing and exception rules as ExecRegex, applied to fetching the next match.
        /// </summary>
        private Match ExecRegexNextMatch(Match m, out bool timedOut, int to = 100)
        {
            if (to <= 0)
            {
                timedOut = false;
                return m.NextMatch();
            }

            try
            {
                stopWatch.Restart();
                return m.NextMatch();
            }
            catch { }
            finally
            {
                stopWatch.Stop();
                timedOut = stopWatch.ElapsedMilliseconds >= to;
            }

            return null;
        }

        /// <summary>
        /// Lazy iterator that tries each regex slot in order, skips null slots, and yields a
        /// LinkMarker for each match together with its slot index.
        /// </summary>
        private IEnumerable<LinkMarker> GetLineMatches(DocumentContext ltp, string s, int offset)
        {
            for (int i = 0; i < SourceLinkManager.LinkRegexes.Length; i++)
            {
                Regex rx = SourceLinkManager.LinkRegexes[i];
                if (rx != null)
                {
                    bool timedOut = false;
                    Match m = ExecRegex(rx, s, 0, out timedOut, SourceLinkManager.GetRegexTimeout());
                    if (timedOut)
                    {
                        HwLinkOptions hwl = SourceLinkManager.Options?.GetLinkAt(i, true);
                        SourceLinkUtil.LogError("Regex for link '" + hwl?.Name + "' has timed out and has been disabled!", new object[0]);

                        // The regex and its group-index entry are cleared together for all views,
                        // keeping both arrays aligned. The match just found is discarded, so a
                        // regex that times out on its first match yields no markers.
                        SourceLinkManager.LinkRegexes[i] = null;
                        SourceLinkManager.LinkGroupIndexes[i] = null;
                        m = null;
                    }

                    while (m != null && m.Success)
                    {
                        yield return new LinkMarker(ltp, m, offset, i);
                        
                        // A match found by a call that timed out is dropped rather than yielded,
                        // and scanning moves on to the next regex.
                        m = ExecRegexNextMatch(m, out timedOut, SourceLinkManager.GetRegexTimeout());
                        if (timedOut)
                        {
                            HwLinkOptions hwl = SourceLinkManager.Options?.GetLinkAt(i, true);
                            SourceLinkUtil.LogError("Regex for link '" + hwl?.Name + "' has timed out and has been disabled!", new object[0]);

                            SourceLinkManager.LinkRegexes[i] = null;
                            SourceLinkManager.LinkGroupIndexes[i] = null;
                            m = null;
                            break;
                        }
                    }
                }
            }
        }
    }
}
