/*
 * Finds link markers in the lines of a text view and caches the results, keyed by each line's
 * identity tag. A line is scanned by running every regex in AstHost.pq over its text. Depending on
 * the enabled flag, the scan covers either the whole line or only its parts classified as
 * comments. Layout changes rescan new or reformatted lines, while other lookups reuse cached
 * results, and TrimCache drops entries for lines no longer shown. Each regex call is timed, and a
 * regex that reaches the limit is logged and cleared from the shared arrays so later scans skip
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Editor;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Microsoft.VisualStudio.Shell;

namespace DradaVia.SourceLinks
{
    internal class LinkTagger
    {
        private ITagAggregator<IClassificationTag> classificationAggregator;
        /// <summary>
        /// Keyed by ITextViewLine.IdentityTag rather than the line object, so an entry can be found
        /// again for a new line object with the same identity; every access takes the lock.
        /// </summary>
        private Dictionary<object, LineContext> cache = new Dictionary<object, LineContext>();
        private readonly ITextView view;
        /// <summary>
        /// When false, only comment-classified text is scanned; when true, whole lines are scanned,
        /// but lookups succeed only while AstHost.p() returns true.
        /// </summary>
        private bool enabled;
        private Stopwatch stopwatch;

        internal LinkTagger(ITextView textView, ITagAggregator<IClassificationTag> tagger, bool skipComments)
        {
            this.view = textView;
            this.view.LayoutChanged += new EventHandler<TextViewLayoutChangedEventArgs>(LayoutChanged);
            this.view.Closed += new EventHandler(ViewClosed);
            this.enabled = skipComments;
            this.classificationAggregator = tagger;
            stopwatch = new Stopwatch();
        }

        /// <summary>
        /// Always true in comment-only mode; in whole-line mode it follows AstHost.p().
        /// </summary>
        internal bool IsActive()
        {
            return (!enabled || AstHost.p());
        }

        internal bool IsEnabled()
        {
            return enabled;
        }

        internal void SetEnabled(bool skipComments)
        {
            if (enabled != skipComments)
            {
                enabled = skipComments;
                // Cached markers were found under the other scan mode, so they are all dropped.
                ClearCache();
            }
        }

        private void ViewClosed(object sender, EventArgs e)
        {
            ClearCache();
            view.Closed -= new EventHandler(ViewClosed);
            view.LayoutChanged -= new EventHandler<TextViewLayoutChangedEventArgs>(LayoutChanged);
        }

        private void LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            if (!AstHost.s())
            {
                ClearCache();
                return;
            }
            // Only new or reformatted lines are rescanned; unchanged lines keep their cached
            // markers.
            InvalidateLines(e.NewOrReformattedLines);
        }

        internal void ClearCache()
        {
            lock (cache)
            {
                cache.Clear();
            }
        }

        internal void TrimCache(int maxCache = 50)
        {
            if (view == null || view.InLayout)
                return;

            var lines = view.TextViewLines;

            if (lines == null || !lines.IsValid || lines.Count == 0)
                return;

            lock (cache)
            {
                // Trimming waits until the cache exceeds the visible line count by more than
                // maxCache, or is forced by maxCache <= 0. With 30 visible lines and maxCache 50,
                // 80 entries are kept, while 81 remove every entry not keyed by a visible line,
                // leaving at most 30.
                if (maxCache <= 0 || cache.Count > maxCache + lines.Count)
                {
                    HashSet<object> toRemove = new HashSet<object>(cache.Keys);
                    foreach (ITextViewLine lin in lines)
                        toRemove.Remove(lin.IdentityTag);
                    foreach (object l in toRemove)
                        cache.Remove(l);
                }
            }
        }

        /// <summary>
        /// v forces a rescan: the cache is bypassed, and a line that is no longer valid has its
        /// stale entry removed. Without v, a cached entry is returned and repointed at the current
        /// line object.
        /// </summary>
        internal bool TryGetLineInfo(ITextViewLine line, bool v, out LineContext lInfo)
        {
            if (line == null)
            {
                lInfo = null;
                return false;
            }
            if (enabled && !AstHost.p())
            {
                lInfo = null;
                return false;
            }
            if (!v)
            {
                lock (cache)
                {
                    if (cache.TryGetValue(line.IdentityTag, out lInfo))
                    {
                        if (lInfo.Line != line)
                            lInfo.Line = line;
                        return true;
                    }
                }
            }

            if (line.IsValid)
            {
                lInfo = new LineContext(line, view);
                List<MarkerLink> all = new List<MarkerLink>();
                try
                {
                    foreach (SnapshotSpan span in line.ExtentAsMappingSpan.GetSpans(view.TextSnapshot))
                    {
                        if (!enabled)
                        {
                            var tags = classificationAggregator.GetTags(span);
                            foreach (var tag in tags)
                            {
                                // Any classification whose name contains "comment", in any letter
                                // case, counts as a comment.
                                if (tag.Tag.ClassificationType.Classification.ToLower().Contains("comment"))
                                {
                                    foreach (var cspan in tag.Span.GetSpans(view.TextSnapshot))
                                    {
                                        var overlap = span.Overlap(cspan);
                                        if (overlap.HasValue)
                                        {
                                            // shiftPos is the overlap's offset within the line
                                            // span, so matches found in the comment text can be
                                            // placed on the line. A comment starting at 112 in a
                                            // span starting at 100 gives 12.
                                            int shiftPos = overlap.Value.Start.Position - span.Start.Position;
                                            all.AddRange(FindMatches(lInfo, overlap.Value.GetText(), shiftPos));
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            all.AddRange(FindMatches(lInfo, span.GetText(), 0));  
                        }
                    }
                    // Returns true even when no markers were found; TryGetLinks adds the check for
                    // markers.
                    return true;
                }
                finally
                {
                    // Runs even if scanning throws, so the line is cached with the markers
                    // collected before the exception propagates; an empty list is stored as null.
                    lInfo.Markers = all.Count > 0 ? all.ToArray() : null;
                    lock (cache)
                        cache[line.IdentityTag] = lInfo;
                }
            }
            if (v)
            {
                lock (cache)
                    cache.Remove(line.IdentityTag);
            }
            lInfo = null;
            return false;
        }

        internal bool TryGetLinks(ITextViewLine line, bool v, out LineContext lInfo)
        {
            return TryGetLineInfo(line, v, out lInfo) && lInfo != null && lInfo.Markers != null;
        }

        internal void InvalidateLines(IEnumerable<ITextViewLine> nRLines)
        {
            if (nRLines == null)
                return;
         
            foreach (ITextViewLine line in nRLines)
            {
                TryGetLineInfo(line, true, out _);
            }
        }

        /// <summary>
        /// Times one Match with the shared stopwatch. The timeout flag is raised when the call took
        /// at least ms milliseconds, even if it returned a match. An exception from the regex is
        /// swallowed and gives null, and with ms &lt;= 0 no timing is done.
        /// </summary>
        private Match MatchWithTimeout(Regex regex, string text, int start, out bool bTimeOut, int ms = 100)
        {
            if (ms <= 0)
            {
                bTimeOut = false;
                return regex.Match(text, start);
            }
        
            try
            {
                stopwatch.Restart();
                return regex.Match(text, start);
            }
            catch
            {

            }
            finally
            {
                stopwatch.Stop();
                bTimeOut = (stopwatch.ElapsedMilliseconds >= ms);
            }

            return null;
        }


        /// <summary>
        /// Same timing rules as MatchWithTimeout, applied to the next match of an existing result.
        /// </summary>
        private Match NextMatchWithTimeout(Match match, out bool bTimeOut, int ms = 100)
        {
            if (ms <= 0)
            {
                bTimeOut = false;
                return match.NextMatch();
            }

            try
            {
                stopwatch.Restart();
                return match.NextMatch();
            }
            catch
            {

            }
            finally
            {
                stopwatch.Stop();
                bTimeOut = (stopwatch.ElapsedMilliseconds >= ms);
            }

            return null;
        }


        /// <summary>
        /// Lazy: the regexes run as the caller enumerates. Each successful match yields a
        /// MarkerLink carrying the regex index i, which ties the marker back to its pattern.
        /// </summary>
        private IEnumerable<MarkerLink> FindMatches(LineContext lineInfo, string text, int shiftPos)
        {
            int i = 0;
            Match match = null;
            while (i < AstHost.pq.Length)
            {
                var rx = AstHost.pq[i];
                if (rx != null)
                {
                    bool bTimeOut = false;
                    match = MatchWithTimeout(rx, text, 0, out bTimeOut, AstHost.g());
                    // A timed-out regex is logged, its match is dropped, and its entries in pq and
                    // pr are cleared, so the null check above skips it in this and later scans.
                    if (bTimeOut)
                    {
                        var o = AstHost.pt?.ac(i, true);
                        LinkUtilities.LogError("Regex for link '" + o?.Name + "' has timed out and has been disabled!");
                        AstHost.pq[i] = null;
                        AstHost.pr[i] = null;
                        match = null;
                    }
                }

                while (match != null && match.Success)
                {
                    yield return new MarkerLink(lineInfo, match, shiftPos, i);
                    match = NextMatchWithTimeout(match, out bool bT, AstHost.g());
                    // On a timeout partway through, the match just returned is discarded and the
                    // remaining matches for this regex are skipped.
                    if (bT)
                    {
                        var hwlink = AstHost.pt?.ac(i, true);
                        LinkUtilities.LogError("Regex for link '" + hwlink?.Name + "' has timed out and has been disabled!");
                        AstHost.pq[i] = null;
                        AstHost.pr[i] = null;
                        break;
                    }
                }
                // Reset so that, when the regex at the next index is null, the loop below is not
                // entered again with this match.
                match = null;
                ++i;
            }
            yield break;
        }
    }
}
