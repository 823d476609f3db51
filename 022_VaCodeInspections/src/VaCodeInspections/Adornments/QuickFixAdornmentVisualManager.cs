/*
 * Draws quick-fix adornments on a WPF text view's adornment layer from QuickFixAdornmentTag tags
 * gathered through a view tag aggregator. Tag changes, format-map changes and scroll layouts add
 * spans to a shared pending list. When that list goes from empty to non-empty, one dispatcher pass
 * is queued; it translates the spans to the current snapshot, finds the view lines they touch and
 * redraws them. Other layouts redraw the new or reformatted lines at once and keep only the
 * pending spans those lines did not cover. On each line, tags are grouped by display attributes,
 * clipped to the visible text, and drawn in ascending level order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;

namespace TelvoVan.VaCodeInspections.Adornments
{
    internal class QuickFixAdornmentVisualManager
    {
        private readonly IWpfTextView _textView;
        private readonly IEditorFormatMap _editorFormatMap;

        private IAdornmentLayer _adornmentLayer;
        private ITagAggregator<QuickFixAdornmentTag> _tagAggregator;
        private QuickFixAdornmentGraphicsCache _graphicsCache;
        /// <summary>
        /// Start of the first visible line after the last layout; LayoutCausedByScroll compares
        /// against it to tell scrolling from edits.
        /// </summary>
        private SnapshotPoint _firstVisiblePoint;
        /// <summary>
        /// Spans waiting for a redraw, possibly from older snapshots. The lock guards it because it
        /// is read and written from several handlers, and while it is non-empty a dispatcher pass
        /// is already queued.
        /// </summary>
        private readonly List<SnapshotSpan> _invalidatedSpans = new List<SnapshotSpan>();

        public QuickFixAdornmentVisualManager(IWpfTextView textView, IEditorFormatMap editorFormatMap, IViewTagAggregatorFactoryService tagAggregatorFactoryService)
        {
            _textView = textView;
            _editorFormatMap = editorFormatMap;

            _textView.LayoutChanged += OnLayoutChanged;
            _tagAggregator = tagAggregatorFactoryService.CreateTagAggregator<QuickFixAdornmentTag>(textView, (TagAggregatorOptions)TagAggregatorOptions2.NoProjection);
            _tagAggregator.TagsChanged += OnTagsChanged;

            // Closing the view unhooks the handlers and disposes the aggregator; a queued pass
            // then returns early because of the IsClosed check.
            _textView.Closed += (sender, args) =>
            {
                // The format-map handler is attached only in InitializeGraphics, which is exactly
                // when _graphicsCache becomes non-null.
                if (_graphicsCache != null)
                    _editorFormatMap.FormatMappingChanged -= OnFormatMappingChanged;
                _tagAggregator.TagsChanged -= OnTagsChanged;
                _tagAggregator.Dispose();
                _tagAggregator = null;
            };
        }

        private void OnFormatMappingChanged(object sender, FormatItemsEventArgs e)
        {
            // The cache is cleared and the whole current snapshot is invalidated, so every visible
            // line is drawn again with the new format settings.
            _graphicsCache.Clear();
            InvalidateSpans(new List<SnapshotSpan>
                {new SnapshotSpan(_textView.TextBuffer.CurrentSnapshot, 0, _textView.TextBuffer.CurrentSnapshot.Length)});
        }

        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            // Lines brought into view by scrolling are redrawn at ApplicationIdle priority instead
            // of Render, so drawing them waits until the scroll is done.
            if (LayoutCausedByScroll(e))
            {
                InvalidateSpans(e.NewOrReformattedSpans, DispatcherPriority.ApplicationIdle);
            }
            else
            {
                // Non-scroll layouts draw the new or reformatted lines straight away, without
                // first removing adornments.
                UpdateVisualsOn(e.NewOrReformattedLines, false);
                var invalidateEmptySpans = false;
                lock (_invalidatedSpans)
                {
                    // Pending spans are moved to the current snapshot, and the lines just drawn
                    // are taken out. For example, pending 10..20 minus a reformatted 10..15 leaves
                    // 15..20.
                    var invalidSpanCollection = NormalizedSnapshotSpanCollection.Difference(TranslateAndNormalize(_invalidatedSpans, _textView.TextSnapshot), e.NewOrReformattedSpans);
                    _invalidatedSpans.Clear();
                    invalidateEmptySpans = invalidSpanCollection.Count != 0;
                    _invalidatedSpans.AddRange(invalidSpanCollection);
                }

                // What is left is redrawn now; any pass already queued later finds the list empty.
                if (invalidateEmptySpans)
                    UpdateAdornmentsOnInvalidatedSpans();
            }

            _firstVisiblePoint = _textView.TextViewLines.FirstVisibleLine.Start;
        }

        private void OnTagsChanged(object sender, TagsChangedEventArgs args)
        {
            InvalidateSpans(args.Span.GetSpans(_textView.TextSnapshot));
        }

        private void InitializeGraphics()
        {
            if (_graphicsCache != null)
                return;

            _graphicsCache = new QuickFixAdornmentGraphicsCache(_editorFormatMap);
            _adornmentLayer = _textView.GetAdornmentLayer("QuickFixAdornmentLayer");
            _editorFormatMap.FormatMappingChanged += OnFormatMappingChanged;
        }

        private bool LayoutCausedByScroll(TextViewLayoutChangedEventArgs e)
        {
            // A scroll is a layout where the visual snapshot is unchanged but the first visible
            // line starts somewhere else.
            return e.NewViewState.VisualSnapshot == e.OldViewState.VisualSnapshot &&
                _textView.TextViewLines.FirstVisibleLine.Start != _firstVisiblePoint;
        }

        private void InvalidateSpans(IEnumerable<SnapshotSpan> spans, DispatcherPriority priority = DispatcherPriority.Render)
        {
            bool emptySpans;
            lock (_invalidatedSpans)
            {
                // emptySpans ends up true only when the list was empty before and has something
                // after, so only the first addition queues a dispatcher call. For example, two tag
                // changes before the pass runs queue a single callback that handles both.
                emptySpans = _invalidatedSpans.Count == 0;
                _invalidatedSpans.AddRange(spans);
                if (_invalidatedSpans.Count == 0)
                    emptySpans = false;
            }

            if (!emptySpans)
                return;

            _textView.VisualElement.Dispatcher.BeginInvoke(new Action(UpdateAdornmentsOnInvalidatedSpans), priority);
        }

        private void UpdateAdornmentsOnInvalidatedSpans()
        {
            // The callback is queued and may run after the view has closed.
            if (_textView.IsClosed)
                return;

            NormalizedSnapshotSpanCollection spansToInvalidate;
            lock (_invalidatedSpans)
            {
                // Translating and normalizing merges overlapping spans from different snapshots
                // before the lines are looked up.
                spansToInvalidate = TranslateAndNormalize(_invalidatedSpans, _textView.TextSnapshot);
                _invalidatedSpans.Clear();
            }

            UpdateVisualsOn(GetLines(spansToInvalidate, _textView), true);
        }

        private static NormalizedSnapshotSpanCollection TranslateAndNormalize(IEnumerable<SnapshotSpan> spans, ITextSnapshot targetSnapshot)
        {
            return new NormalizedSnapshotSpanCollection(
                spans.Select(span => span.TranslateTo(targetSnapshot, SpanTrackingMode.EdgeInclusive)));
        }

        private static IEnumerable<ITextViewLine> GetLines(IEnumerable<SnapshotSpan> spans, ITextView view)
        {
            // Lines are keyed by IdentityTag, so a line touched by several spans is redrawn once;
            // the loop variable named span holds a view line.
            var lineDictionary = new Dictionary<object, ITextViewLine>();
            // While the view is in layout or its lines are invalid, no lines are returned and this
            // pass draws nothing.
            if (view != null && !view.InLayout && view.TextViewLines != null && view.TextViewLines.IsValid)
            {
                foreach (var span in from span in spans
                                     let lines = view.TextViewLines.GetTextViewLinesIntersectingSpan(span)
                                     from line in lines
                                     select line)
                {
                    lineDictionary[span.IdentityTag] = span;
                }
            }
            return lineDictionary.Values;
        }

        private void UpdateVisualsOn(IEnumerable<ITextViewLine> lines, bool removeOldAdornments)
        {
            foreach (var line in lines)
            {
                // Removal uses the line's IdentityTag, so a redraw replaces what was drawn for
                // that line instead of stacking on it.
                if (removeOldAdornments && _adornmentLayer != null)
                    _adornmentLayer.RemoveAdornmentsByTag(line.IdentityTag);

                var normalizedAdornmentSpanCollections = GetNormalizedAdornmentSpanCollections(line);
                if (normalizedAdornmentSpanCollections.Count <= 0)
                    continue;

                // Called only once a line has adornments, so the cache, the layer and the
                // format-map handler are created lazily.
                InitializeGraphics();
                var adornmentRenderer = new QuickFixAdornmentRenderer(_adornmentLayer, line);

                foreach (var adornmentSpans in normalizedAdornmentSpanCollections)
                {
                    var adornment = new List<TextBounds>();
                    foreach (var span in adornmentSpans.AdornmentSpans)
                    {
                        // Each span can give several rectangles on this line, and all of them go
                        // to the renderer as one adornment.
                        adornment.AddRange(line.GetNormalizedTextBounds(span));
                    }
                    Brush brush;
                    Style style;
                    _graphicsCache.GetBrushAndStyle(adornmentSpans.DisplayAttributes, out brush, out style);
                    adornmentRenderer.RenderAdornmentBounds(adornmentSpans.DisplayAttributes,
                                                            adornmentSpans.ShouldDrawEndOfLineAdornment, adornment, brush, style);
                }
            }
        }

        private List<NormalizedAdornmentSpanCollection> GetNormalizedAdornmentSpanCollections(ITextViewLine line)
        {
            var extent = line.ExtentAsMappingSpan;
            var visibleTextSpans = extent.GetSpans(_textView.TextSnapshot);

            var tagsByDisplayAttributes = new Dictionary<QuickFixDisplayAttributes, IList<IMappingTagSpan<QuickFixAdornmentTag>>>();

            // Tags are looked up over the line's mapping extent and then grouped by the fix's
            // display attributes.
            var adornmentTagsOnLine = new List<IMappingTagSpan<QuickFixAdornmentTag>>(_tagAggregator.GetTags(extent));
            foreach (var tag in adornmentTagsOnLine)
            {
                var displayAttributes = tag.Tag.Fix.GetDisplayAttributes();

                IList<IMappingTagSpan<QuickFixAdornmentTag>> spans;
                if (!tagsByDisplayAttributes.TryGetValue(displayAttributes, out spans))
                {
                    spans = new List<IMappingTagSpan<QuickFixAdornmentTag>>();
                    tagsByDisplayAttributes[displayAttributes] = spans;
                }

                // ShortUnderline narrows the tag to the first two characters of its first snapshot
                // span. For example, 10..18 becomes 10..12; spans of two characters or fewer, or
                // tags that map to nothing, keep the original tag.
                if (displayAttributes.VisualStyle == QuickFixVisualStyle.ShortUnderline)
                {
                    var newTag = tag;
                    var tagSpan = tag.Span;
                    var adornmentTagSpans = tagSpan.GetSpans(_textView.TextSnapshot);

                    if (adornmentTagSpans.Count > 0)
                    {
                        var span = adornmentTagSpans[0];
                        if (span.Length > 2)
                        {
                            span = new SnapshotSpan(span.Snapshot, new Span(span.Start, 2));
                            newTag = new MappingTagSpan<QuickFixAdornmentTag>(tagSpan.BufferGraph.CreateMappingSpan(span, SpanTrackingMode.EdgeInclusive), tag.Tag);
                        }
                    }

                    spans.Add(newTag);
                }
                else
                {
                    spans.Add(tag);
                }
            }

            var normalizedCollections = new List<NormalizedAdornmentSpanCollection>();
            if (tagsByDisplayAttributes.Count > 0)
            {
                foreach (var pair in tagsByDisplayAttributes)
                {
                    var displayAttributes = pair.Key;
                    normalizedCollections.Add(new NormalizedAdornmentSpanCollection(line, visibleTextSpans, pair.Value, displayAttributes, _textView));
                }
                // Groups are drawn in ascending Level order, so the highest level is drawn last.
                // List.Sort gives no fixed order between groups of equal level.
                normalizedCollections.Sort((left, right) =>
                    {
                        var displayAttributes = left.DisplayAttributes;
                        var errorLevel = displayAttributes.Level;
                        return errorLevel.CompareTo(right.DisplayAttributes.Level);
                    });
            }
            return normalizedCollections;
        }

        /// <summary>
        /// Gathers one display group's tag spans on a line, clipped to the line's visible text,
        /// together with whether an end-of-line marker is needed.
        /// </summary>
        private sealed class NormalizedAdornmentSpanCollection
        {
            public NormalizedAdornmentSpanCollection(ITextViewLine line, NormalizedSnapshotSpanCollection visibleTextSpans,
                IEnumerable<IMappingTagSpan<QuickFixAdornmentTag>> adornmentTagSpans,
                QuickFixDisplayAttributes displayAttributes, IWpfTextView wpfTextView)
            {
                DisplayAttributes = displayAttributes;

                var normalizedSnapshotSpans = new List<SnapshotSpan>();
                foreach (var tagSpan in adornmentTagSpans)
                {
                    // track when we are dealing with zero length tagSpans so that we can
                    // do special rules for handling trailing zero length tagSpans (ie caret
                    // at the end of the line)
                    var tagSnapshotSpans = tagSpan.Span.GetSpans(wpfTextView.TextSnapshot);
                    // Intersecting with the line's visible spans drops the parts of a tag that lie
                    // on other lines or in hidden text.
                    var visualSpans = NormalizedSnapshotSpanCollection.Intersection(tagSnapshotSpans, visibleTextSpans);
                    foreach (var visualSpan in visualSpans)
                    {
                        if (visualSpan.Length == 0)
                        {
                            // if this is a zero-length visualSpan, we need to check whether
                            // it is at the end of the line
                            var visualSpanStart = (int)visualSpan.Start;
                            // A zero-length span at the end of the line has no character to cover,
                            // so it sets the end-of-line flag instead of adding a span.
                            if (visualSpanStart == line.Extent.End)
                            {
                                ShouldDrawEndOfLineAdornment = true;
                            }
                            else
                            {
                                foreach (var tagSpanForOffset in tagSnapshotSpans)
                                {
                                    var span = (Span)tagSpanForOffset;
                                    // A zero-length span inside the line is widened to one
                                    // character only when the tag span containing it is itself
                                    // empty. For example, a tag at 5..5 becomes 5..6; an empty
                                    // intersection where a non-empty tag only touches the visible
                                    // text is skipped.
                                    if (span.Start <= visualSpanStart && visualSpanStart <= span.End)
                                    {
                                        // widen a zero-length tag span to highlight 1 character
                                        if (span.Length != 0)
                                            break;
                                        normalizedSnapshotSpans.Add(new SnapshotSpan(visualSpan.Start, 1));
                                        break;
                                    }
                                }
                            }
                            continue;
                        }
                        normalizedSnapshotSpans.Add(visualSpan);
                    }
                }

                // Normalizing merges spans that overlap or touch, so shared ranges from several
                // tags are measured once.
                AdornmentSpans = new NormalizedSnapshotSpanCollection(normalizedSnapshotSpans);
            }

            public bool ShouldDrawEndOfLineAdornment { get; private set; }
            public NormalizedSnapshotSpanCollection AdornmentSpans { get; private set; }
            public QuickFixDisplayAttributes DisplayAttributes { get; private set; }
        }
    }
}
