/*
 * Highlights each occurrence of a search string in an editor view by creating highlight tags on
 * the underlying text buffer. Derived classes store the text and options with SetSearch or drop
 * them with ClearSearch. Buffer edits, scrolling and resizing restart a 100 ms dispatcher timer,
 * and its tick runs HighlightVisibleMatches. That method maps the visible lines between the view's
 * visual snapshot and the buffer, removes stale tags, and walks the matches with the text search
 * service over a RangeSnapshot that ends after the line holding the last visible position. Closing
 * the view unhooks the events through Disconnect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// Subclasses decide when to call SetSearch, ClearSearch and HighlightVisibleMatches, and can
    /// clear isEnabled so the event handlers and the highlight pass return without work.
    /// </summary>
    internal abstract class SearchHighlightTagger : TextBufferTagger<HighlightTag>
    {
        private DispatcherTimer m_DispatcherTimer;
        private ITextView m_TextView;
        private ITextBuffer m_TextBuffer;
        /// <summary>
        /// Start positions of the first and last visible lines at the last layout that counted; -1
        /// makes the first layout event always count as a change.
        /// </summary>
        private int m_lastFirstVisibleLineStart = -1;
        private int m_lastLastVisibleLineStart = -1;
        /// <summary>
        /// Null or empty means no search, and HighlightVisibleMatches returns at once.
        /// </summary>
        private string m_searchText = "";
        private FindOptions m_findOptions;
        private IClassificationType m_classificationType;
        private ITextSearchService m_textSearchService;
        /// <summary>
        /// Buffer range covered by the last highlight pass; the default, empty value means nothing
        /// is classified, and TextView_LayoutChanged only compares against it when it is non-empty.
        /// </summary>
        private SnapshotSpan m_LastClassifiedSpan;
        /// <summary>
        /// When false, the buffer and layout handlers and the highlight pass do nothing.
        /// </summary>
        protected bool isEnabled;

        protected SearchHighlightTagger(ITextView textView, ITextBuffer textBuffer,
                               IClassificationType classType,
                               ITextSearchService textSearchService)
            : base(textBuffer)
        {
            // Events are hooked before the timer exists, but the timer is only started by those
            // handlers, so no tick can come before setup ends.
            TextView = textView;
            TextBuffer2 = textBuffer;
            m_textSearchService = textSearchService;
            m_classificationType = classType;
            isEnabled = true;

            TextBuffer2.Changed += TextBufferChanged;

            TextView.Closed += TextView_Closed;

            TextView.LayoutChanged += TextView_LayoutChanged;

            // Invoke the colorer only after the CPU has been idler for a (small) constant amount of time
            RefreshTimer = new DispatcherTimer();
            // Each event stops and restarts the timer, so the pass runs once events have paused
            // for 100 ms.
            RefreshTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            RefreshTimer.Tick += UpdateTimer_Tick;
        }

        //---------------------------------------------------------------------
        protected virtual void Disconnect()
        {
            // The timer is stopped before it is dropped so no further tick reaches
            // HighlightVisibleMatches; overrides should call this to release the events and
            // references.
            RefreshTimer.Stop();
            RefreshTimer = null;

            // The guards skip unhooking for references that are already cleared.
            if (TextBuffer2 != null)
            {
                TextBuffer2.Changed -= TextBufferChanged;
                TextBuffer2 = null;
            }

            if (TextView != null)
            {
                // No need to listen for these events once an active ITextView has been disposed.
                TextView.Closed -= TextView_Closed;
                TextView.LayoutChanged -= TextView_LayoutChanged;
                TextView = null;
            }

            m_textSearchService = null;
            m_classificationType = null;
        }

        //-----------------------------------------------------------------
        protected void HighlightVisibleMatches()
        {
            // Null is possible here after ClearSearch.
            if (string.IsNullOrEmpty(m_searchText))
                return;

            if (!isEnabled)
                return;
            // No pass runs during layout; the LayoutChanged event that follows restarts the timer,
            // so the pass is retried then.
            if (TextView.InLayout)
                return;

            // Visible bounds come from the formatted view lines and are mapped up to the visual
            // snapshot, with the top leaning back (Negative, Predecessor) and the bottom leaning
            // forward (Positive, Successor) so the mapped range covers the whole visible area.
            SnapshotPoint topOfViewSP = TextView.TextViewLines.FirstVisibleLine.Start;
            SnapshotPoint bottomOfViewSP = TextView.TextViewLines.LastVisibleLine.End;

            SnapshotPoint? topOfView =
                TextView.BufferGraph.MapUpToSnapshot(topOfViewSP,
                                                       PointTrackingMode.Negative,
                                                       PositionAffinity.Predecessor,
                                                       TextView.VisualSnapshot);

            SnapshotPoint? bottomOfView =
                TextView.BufferGraph.MapUpToSnapshot(bottomOfViewSP,
                                                       PointTrackingMode.Positive,
                                                       PositionAffinity.Successor,
                                                       TextView.VisualSnapshot);

            // If either edge has no position in the visual snapshot, the pass stops and the
            // existing tags stay as they are.
            if (!topOfView.HasValue || !bottomOfView.HasValue)
                return;

            SnapshotPoint? newClassifySP;
            SnapshotPoint? newClassifyEP;

            // If the buffer is big then only do the lines around the visible area, otherwise
            // do the whole thing.
            if (BufferLength > 200)
            {
                int topOfViewLine = topOfView.Value.GetContainingLine().LineNumber;
                int bottomOfViewLine = bottomOfView.Value.GetContainingLine().LineNumber;
                int linesOnScreen = bottomOfViewLine - topOfViewLine + 1;
                int linesNeeded = linesOnScreen * 2;

                topOfViewLine = Math.Max(0, topOfViewLine - linesNeeded);
                bottomOfViewLine = Math.Min(TextView.VisualSnapshot.LineCount - 1, bottomOfViewLine + linesNeeded);

                // Convert back from view lines to buffer lines.
                SnapshotPoint startPoint = TextView.VisualSnapshot.GetLineFromLineNumber(topOfViewLine).Start;
                SnapshotPoint endPoint = TextView.VisualSnapshot.GetLineFromLineNumber(bottomOfViewLine).End;

                // Both ends map down with Negative tracking and Predecessor affinity; if either
                // has no buffer position, the pass stops without touching tags.
                newClassifySP = TextView.BufferGraph.MapDownToBuffer(startPoint,
                                                                 PointTrackingMode.Negative,
                                                                 TextBuffer2,
                                                                 PositionAffinity.Predecessor);
                newClassifyEP = TextView.BufferGraph.MapDownToBuffer(endPoint,
                                                                 PointTrackingMode.Negative,
                                                                 TextBuffer2,
                                                                 PositionAffinity.Predecessor);
                if (!newClassifySP.HasValue || !newClassifyEP.HasValue)
                    return;
            }
            else
            {
                // For a small buffer the range is the whole current buffer snapshot, from 0 to its
                // length.
                newClassifySP = new SnapshotPoint(TextBuffer2.CurrentSnapshot, 0);
                newClassifyEP = new SnapshotPoint(TextBuffer2.CurrentSnapshot, TextBuffer2.CurrentSnapshot.Length);
            }

            // Find only the occurances up to the last visible line.
            RangeSnapshot findSnap = new RangeSnapshot(TextView.VisualSnapshot, bottomOfView.Value);
            // findSnap ends after the line containing bottomOfView, and FindNext is called with
            // wraparound false, so matches are found only from the top of the view to the end of
            // the last visible line.
            FindData findData = new FindData(m_searchText, findSnap);
            findData.FindOptions = m_findOptions;

            // Tags are removed and created under the base tagger's Lock; an exception inside is
            // swallowed, and m_LastClassifiedSpan is still set below.
            using (Lock())
            {
                try
                {
                    // Built from the unmapped view-line points and compared as plain positions
                    // against tag spans on the buffer's current snapshot.
                    var visibleSpan = new Span(topOfViewSP, bottomOfViewSP - topOfViewSP);
                    var buffer = TextBuffer2.CurrentSnapshot;

                    // Removes tags lying wholly before newClassifySP or after newClassifyEP, plus
                    // any tag touching the visible span; visible matches are then recreated by the
                    // loop, while tags in the padded rows off screen are kept.
                    RemoveTagSpans(
                        (tagSpan) =>
                        {
                            SnapshotSpan tagSnapshotSpan = tagSpan.Span.GetSpan(buffer);
                            return (tagSnapshotSpan.End.Position < newClassifySP.Value.Position) ||
                                   (tagSnapshotSpan.Start.Position > newClassifyEP.Value.Position) ||
                                   tagSnapshotSpan.Span.IntersectsWith(visibleSpan); // outside range or visible
                        });

                    // The search starts at the top of the view, in visual-snapshot positions.
                    int searchPosition = (int)topOfView.Value;
                    for (; ; )
                    {
                        SnapshotSpan? result = m_textSearchService.FindNext(searchPosition, false, findData);
                        if (!result.HasValue)
                            break;

                        SnapshotSpan foundSpanMapped = result.Value;
                        // The match is rebuilt on TextView.VisualSnapshot with the same positions
                        // so the buffer graph can map it, since the search ran on the
                        // RangeSnapshot wrapper.
                        SnapshotSpan foundSpan = new SnapshotSpan(TextView.VisualSnapshot, foundSpanMapped.Span);

                        // One visual span can map to several buffer spans, and each non-empty
                        // piece gets its own tag.
                        foreach (var span in TextView.BufferGraph.MapDownToBuffer(foundSpan, SpanTrackingMode.EdgeExclusive, TextBuffer2))
                        {
                            if (span.Length > 0)
                            {
                                try
                                {
                                    // EdgeExclusive tracking keeps text typed at either edge of a
                                    // match out of its highlight; a failure here is logged and the
                                    // loop moves on to the next piece.
                                    ITrackingSpan trackingSpan = TextBuffer2.CurrentSnapshot.CreateTrackingSpan(span, SpanTrackingMode.EdgeExclusive);
                                    CreateTag(trackingSpan, new HighlightTag(m_classificationType,
                                                                             9,
                                                                             -1));
                                }
                                catch (Exception ex)
                                {
                                    // The log entry carries the exception's message and stack
                                    // trace.
                                    string msg = "ERROR: VaMef Exception Caught (TVL):\n" + ex.Message + "\nCallstack:\n" + ex.StackTrace + "\n";
                                    VaManagedService.Get().WriteToLog(msg);
                                }
                            }
                        }

                        // The next search starts at the end of this match, so overlapping matches
                        // are skipped: "aa" in "aaa" yields only the match at 0.
                        SnapshotPoint endOfResult = foundSpan.Start + foundSpan.Length;
                        // A match that ends where the search began would repeat forever, so the
                        // loop stops.
                        if (endOfResult == searchPosition)
                            break;

                        searchPosition = endOfResult;
                    }

                    // Listeners are notified once, after all matches are tagged, rather than per
                    // tag.
                    RaiseTagsChanged(1000);
                }
                catch (Exception)
                {
                }
            }

            // Records the buffer range this pass covered, for the layout handler to test later
            // layouts against.
            m_LastClassifiedSpan = new SnapshotSpan(newClassifySP.Value, newClassifyEP.Value);
        }

        //-----------------------------------------------------------------
        protected void ClearSearch()
        {
            // Null is accepted because HighlightVisibleMatches checks with IsNullOrEmpty; all tags
            // are removed at once.
            m_searchText = null;
            m_findOptions = 0;

            InvalidateClassification();
        }

        //-----------------------------------------------------------------
        protected void SetSearch(string searchText, FindOptions options)
        {
            // Only stores the values; highlights change on the next HighlightVisibleMatches call.
            m_searchText = searchText;
            m_findOptions = options;
        }

        //---------------------------------------------------------------------
        protected DispatcherTimer RefreshTimer
        {
            // Subclasses can read the timer to stop or restart it; it is null after Disconnect.
            get { return m_DispatcherTimer; }
            private set { m_DispatcherTimer = value; }
        }

        //---------------------------------------------------------------------
        protected ITextView TextView
        {
            get { return m_TextView; }
            private set { m_TextView = value; }
        }

        //---------------------------------------------------------------------
        protected ITextBuffer TextBuffer2
        {
            // Null after Disconnect.
            get { return m_TextBuffer; }
            private set { m_TextBuffer = value; }
        }

        //---------------------------------------------------------------------
        private void InvalidateClassification()
        {
            // A default SnapshotSpan is empty, which marks nothing as classified, and the
            // predicate removes every tag.
            m_LastClassifiedSpan = new SnapshotSpan();
            RemoveTagSpans(tagSpan => true);
        }

        //---------------------------------------------------------------------
        private void TextBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            // If a text change occurs, set a timer and when the timer is up, fire a changed event over
            // the whole length of the text buffer to cause an update.
            if (!isEnabled)
                return;

            // The timer is stopped before the tags are removed and restarted after, so a burst of
            // edits leads to one pass 100 ms after the last edit.
            RefreshTimer.Stop();

            using (Lock())
            {
                foreach (ITextChange change in e.Changes)
                {
                    Span oldSpan = change.OldSpan;
                    ITextSnapshot oldBuffer = e.Before;

                    // Removes a tag when, in the pre-change snapshot, the change starts inside it
                    // and reaches past its start; for a tag at 10..15, an edit at 12..13 or an
                    // insertion at 12 removes it, while an edit at 8..11 or an insertion at 10
                    // keeps it.
                    RemoveTagSpans(tagSpan =>
                    {
                        SnapshotSpan tagSnapshotSpan = tagSpan.Span.GetSpan(oldBuffer);
                        return (oldSpan.Start >= tagSnapshotSpan.Start.Position) &&
                               (oldSpan.Start < tagSnapshotSpan.End.Position) &&
                               (oldSpan.End > tagSnapshotSpan.Start.Position); // overlap
                    });
                }
            }

            RefreshTimer.Start();
        }

        //---------------------------------------------------------------------
        private void UpdateTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer one-shot, so each burst of events gives one pass.
            RefreshTimer.Stop();
            HighlightVisibleMatches();
        }

        //-----------------------------------------------------------------
        private void TextView_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            if (!isEnabled)
                return;

            // Only worry about when the scroll position changes or the window size changes.
            int firstStart = TextView.TextViewLines.FirstVisibleLine.Start.Position;
            int lastStart = TextView.TextViewLines.LastVisibleLine.Start.Position;
            if (firstStart == m_lastFirstVisibleLineStart && lastStart == m_lastLastVisibleLineStart)
                return;
            m_lastFirstVisibleLineStart = firstStart;
            m_lastLastVisibleLineStart = lastStart;

            // If the new layout lies outside the last classified span, invalidate it.
            if (!m_LastClassifiedSpan.IsEmpty &&
                e.NewSnapshot.TextBuffer == m_LastClassifiedSpan.Snapshot.TextBuffer)
            {
                // The last classified range is carried into the new snapshot; if there are new or
                // reformatted spans and none of them meet it, all tags are dropped before the
                // refresh. The same-buffer check keeps TranslateTo within one buffer.
                SnapshotSpan validSpan =
                    m_LastClassifiedSpan.TranslateTo(e.NewSnapshot, SpanTrackingMode.EdgeInclusive);
                if (e.NewOrReformattedSpans.Any() &&
                    !e.NewOrReformattedSpans.IntersectsWith(new NormalizedSnapshotSpanCollection(validSpan)))
                    InvalidateClassification();
            }

            // Stop then Start restarts the 100 ms wait from now.
            RefreshTimer.Stop();
            RefreshTimer.Start();
        }

        //---------------------------------------------------------------------
        private void TextView_Closed(object sender, EventArgs e)
        {
            // Closing the view releases the events and references through Disconnect.
            Disconnect();
        }

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        private class RangeSnapshot : ITextSnapshot
        {
            /// <summary>
            /// RangeSnapshot shows the source snapshot cut after a given line: Length, LineCount
            /// and line lookups are limited to the cut, while text reads, Version and TextBuffer
            /// pass through to the full source, and every tracking method throws
            /// NotSupportedException.
            /// </summary>
            private readonly ITextSnapshot m_source;
            private readonly int m_length;
            private readonly int m_lineCount;

            //---------------------------------------------------------------------
            public RangeSnapshot(ITextSnapshot source, SnapshotPoint offset)
            {
                m_source = source;
                ITextSnapshotLine containingLine = offset.GetContainingLine();
                m_lineCount = containingLine.LineNumber + 1;
                m_length = containingLine.EndIncludingLineBreak.Position;
            }

            public IContentType ContentType
            {
                get { return m_source.ContentType; }
            }

            public void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count)
            {
                m_source.CopyTo(sourceIndex, destination, destinationIndex, count);
            }

            /// <summary>
            /// Code handed a RangeSnapshot must not need tracking points or spans from it.
            /// </summary>
            public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode,
                                                      TrackingFidelityMode trackingFidelity)
            {
                throw new NotSupportedException();
            }

            public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode)
            {
                throw new NotSupportedException();
            }

            public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity)
            {
                throw new NotSupportedException();
            }

            public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode)
            {
                throw new NotSupportedException();
            }

            public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity)
            {
                throw new NotSupportedException();
            }

            public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode)
            {
                throw new NotSupportedException();
            }

            public ITextSnapshotLine GetLineFromLineNumber(int lineNumber)
            {
                // Only lines up to and including the cut line are allowed.
                if (lineNumber < 0 || lineNumber >= m_lineCount)
                    throw new ArgumentOutOfRangeException("lineNumber");

                ITextSnapshotLine line = m_source.GetLineFromLineNumber(lineNumber);
                return new WrappedLine(this, line);
            }

            public ITextSnapshotLine GetLineFromPosition(int position)
            {
                if (position < 0 || position > m_length)
                    throw new ArgumentOutOfRangeException("position");

                if (position == m_length) position--;

                ITextSnapshotLine line = m_source.GetLineFromPosition(position);
                return new WrappedLine(this, line);
            }

            public int GetLineNumberFromPosition(int position)
            {
                // Passes through to the source without checking the cut.
                return m_source.GetLineNumberFromPosition(position);
            }

            public string GetText()
            {
                // Returns the full source text, not only the part before the cut.
                return m_source.GetText();
            }

            public string GetText(int startIndex, int length)
            {
                return m_source.GetText(startIndex, length);
            }

            public string GetText(Span span)
            {
                return m_source.GetText(span);
            }

            public int Length
            {
                get { return m_length; }
            }

            public int LineCount
            {
                get { return m_lineCount; }
            }

            public IEnumerable<ITextSnapshotLine> Lines
            {
                get
                {
                    // Stops after m_lineCount lines, so enumeration ends at the cut line.
                    int i = 0;
                    foreach (ITextSnapshotLine line in m_source.Lines)
                    {
                        if (i == m_lineCount)
                            yield break;
                        yield return new WrappedLine(this, line);
                        ++i;
                    }
                }
            }

            public ITextBuffer TextBuffer
            {
                get { return m_source.TextBuffer; }
            }

            public char[] ToCharArray(int startIndex, int length)
            {
                return m_source.ToCharArray(startIndex, length);
            }

            public ITextVersion Version
            {
                get { return m_source.Version; }
            }

            public void Write(System.IO.TextWriter writer)
            {
                m_source.Write(writer);
            }

            public void Write(System.IO.TextWriter writer, Span span)
            {
                m_source.Write(writer, span);
            }

            public char this[int position]
            {
                get { return m_source[position]; }
            }
        }

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        private class WrappedLine : ITextSnapshotLine
        {
            /// <summary>
            /// WrappedLine puts the source line's points and spans onto the RangeSnapshot so their
            /// Snapshot is the wrapper; numbers and text pass straight through.
            /// </summary>
            private readonly ITextSnapshotLine m_source;
            private readonly RangeSnapshot m_snapshot;

            public WrappedLine(RangeSnapshot snapshot, ITextSnapshotLine source)
            {
                m_snapshot = snapshot;
                m_source = source;
            }

            /// <summary>
            /// Positions are kept unchanged, which works because the wrapper shares the source's
            /// coordinates from 0.
            /// </summary>
            private SnapshotSpan Map(SnapshotSpan span) =>
                new SnapshotSpan(m_snapshot, span);

            private SnapshotPoint Map(SnapshotPoint point) =>
                new SnapshotPoint(m_snapshot, point.Position);

            public SnapshotPoint End => Map(m_source.End);
            
            public SnapshotPoint EndIncludingLineBreak => Map(m_source.EndIncludingLineBreak);

            public SnapshotSpan Extent => Map(m_source.Extent);

            public SnapshotSpan ExtentIncludingLineBreak =>
                Map(m_source.ExtentIncludingLineBreak);

            public string GetLineBreakText() => m_source.GetLineBreakText();

            public string GetText() => m_source.GetText();

            public string GetTextIncludingLineBreak() => m_source.GetTextIncludingLineBreak();

            public int Length => m_source.Length;

            public int LengthIncludingLineBreak => m_source.LengthIncludingLineBreak;

            public int LineBreakLength => m_source.LineBreakLength;

            public int LineNumber => m_source.LineNumber;

            /// <summary>
            /// Returns the wrapper, not the source line's snapshot.
            /// </summary>
            public ITextSnapshot Snapshot => m_snapshot;

            public SnapshotPoint Start => Map(m_source.Start);
        }
    }
}
