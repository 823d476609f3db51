/*
 * Draws coloured overview marks in a vertical scroll bar margin for text spans tagged with quick
 * fixes, grouped and painted per user level. A tag aggregator supplies the tags. While the element
 * is visible, tag, layout, scroll-map and colour events either queue a background rebuild of the
 * marks or request a repaint. Hiding the element unhooks these events and clears the marks.
 * OnRender merges nearby marks of each group into rectangles. Mouse movement records which marks
 * lie under the pointer, and these feed both the tooltip text and the click that selects and
 * reveals the first tagged span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;


namespace TelvoVan.VaCodeInspections.Controls
{
    /// <summary>
    /// Implements a vertical scroll bar margin that displays lines as overview marks for each line tagged with a
    /// QuickFixTag.
    /// </summary>
    internal class QuickFixScrollbarMarginElement : FrameworkElement
    {
        /// <summary>
        /// Cap on scrollbar-visible tags counted in one UpdateMarks pass; the tag that pushes the
        /// count past it is still added before the loop stops, so at most 5001 tags are drawn.
        /// </summary>
        private const int MaxTags = 5000;

        /// <summary>
        /// MarkOffset insets each rectangle from the left edge only, since the width passed to
        /// DrawMarkGroup is Width minus the same offset; MarkHeight is the pixel height of one mark
        /// and also sizes the mouse hit band in OnMouseMove.
        /// </summary>
        private const double MarkOffset = 1.0;
        private const double MarkHeight = 2.0;

        // Important ignore a gap that is smaller than this number of pixels,
        // because this will lead to two tags overlapping
        private const double MinGap = 1.0;

        private readonly IWpfTextView _textView;
        private readonly ITagAggregator<QuickFixTag> _aggregator;
        private readonly IVerticalScrollBar _scrollBar;

        /// <summary>
        /// True while an UpdateMarks call waits on the dispatcher, so a burst of invalidations
        /// collapses into one rebuild.
        /// </summary>
        private bool _updateQueued;
        /// <summary>
        /// Marks keyed by user level; the sorted keys fix the draw order, so a later level paints
        /// over an earlier one where they overlap. UpdateMarks replaces the whole dictionary, while
        /// ClearMarks empties it in place.
        /// </summary>
        private SortedDictionary<QuickFixLevel, List<MarkInfo>> _markGroups = new SortedDictionary<QuickFixLevel, List<MarkInfo>>();
        /// <summary>
        /// Tags under the pointer at the last mouse move, read by the tooltip and click handlers;
        /// null after ClearMarks.
        /// </summary>
        private List<QuickFixTag> _toolTipTags;


        /// <summary>
        /// Creates its own tag aggregator from the provider's factory, which Dispose releases;
        /// handlers that cause mark work are attached only while visible, the rest here.
        /// </summary>
        public QuickFixScrollbarMarginElement(
            IWpfTextView textView,
            IVerticalScrollBar scrollbar,
            QuickFixScrollbarMarginProvider provider)
        {
            _textView = textView;
            _scrollBar = scrollbar;
            _aggregator = provider.ViewTagAggregatorFactoryService.CreateTagAggregator<QuickFixTag>(textView);
            ToolTip = string.Empty;
            IsHitTestVisible = true;
            Focusable = false;
            
            // Binding these subscriptions to visibility keeps a hidden margin from rebuilding
            // marks; becoming visible queues a fresh rebuild because the marks were cleared when
            // it was hidden.
            IsVisibleChanged += (sender, e) =>
                {
                    if ((bool) e.NewValue)
                    {
                        _scrollBar.Map.MappingChanged += OnMappingChanged;
                        EditorFormatMapCache.Instance.CacheInvalidated += OnColorsChanged;
                        _textView.LayoutChanged += OnLayoutChanged;
                        _aggregator.BatchedTagsChanged += OnBatchedTagsChanged;
                        InvalidateMarks();
                    }
                    else
                    {
                        _scrollBar.Map.MappingChanged -= OnMappingChanged;
                        EditorFormatMapCache.Instance.CacheInvalidated -= OnColorsChanged;
                        _textView.LayoutChanged -= OnLayoutChanged;
                        _aggregator.BatchedTagsChanged -= OnBatchedTagsChanged;
                        ClearMarks();
                    }
                };

            MouseMove += OnMouseMove;
            MouseDown += OnMouseDown;
            ToolTipOpening += OnToolTipOpening;
            Settings.SettingsChanged += OnSettingsChanged;
            DebuggerEvents.ModeChanged += OnSettingsChanged;
            _textView.Options.OptionChanged += OnOptionChanged;
            // Called once directly to set the initial width and visibility before any option
            // actually changes.
            OnOptionChanged(null, null);
        }

        /// <summary>
        /// Releases the constructor-time handlers and the aggregator; the handlers tied to
        /// visibility are removed by the visibility handler when the element is hidden.
        /// </summary>
        public void Dispose()
        {
            MouseMove -= OnMouseMove;
            MouseDown -= OnMouseDown;
            ToolTipOpening -= OnToolTipOpening;
            _aggregator.Dispose();
            _textView.Options.OptionChanged -= OnOptionChanged;
            Settings.SettingsChanged -= OnSettingsChanged;
            DebuggerEvents.ModeChanged -= OnSettingsChanged;
        }

        internal bool Enabled
        {
            // Shown only when the plugin is on, either code inspections or the editor-link option
            // is on, the debugger mode allows the tool, and the scrollbar margin setting is on.
            get { return Settings.VaEnabled && (Settings.EnableCodeInspections || BufferListener.UsePwForEditorLink) && DebuggerEvents.EnableTool && Settings.ShowScrollbarMargin; }
        }

        /// <summary>
        /// Jumps to the first tag under the pointer: its trigger span is mapped to the current
        /// snapshot, the caret moves to its start, the span is selected and scrolled into view;
        /// with no hovered tag a click does nothing.
        /// </summary>
        void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_toolTipTags != null && _toolTipTags.Any())
            {
                var span = _toolTipTags[0].Fix.TriggerSpan.GetSpan(_textView.TextSnapshot);
                _textView.Caret.MoveTo(span.Start);
                _textView.Selection.Select(span, false);
                _textView.ViewScroller.EnsureSpanVisible(span);
            }
        }

        /// <summary>
        /// Tooltip content is a horizontal row: a 16-pixel icon when the tomato setting is on, then
        /// the text with a 6-pixel left margin.
        /// </summary>
        FrameworkElement CreateTooltipElement(string toolTip)
        {
            var panel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center
                };

            if (Settings.UseTomatoes)
            {
                var image = new Image()
                    {
                        Height = 16,
                        Source = new BitmapImage(new Uri("pack://application:,,,/VaCodeInspections;component/Resources/Tomato.png"))
                    };
                panel.Children.Add(image);
            }
            var textBlock = new TextBlock {Margin = new Thickness(6,0,0,0)};
            var cell = new Run(toolTip);
            textBlock.Inlines.Add(cell);
            panel.Children.Add(textBlock);
            return panel;
        }

        /// <summary>
        /// Built from the hovered tags just before the tooltip opens; the HashSet drops repeated
        /// texts, so two fixes with the same tooltip show one line, and distinct texts are joined
        /// with newlines.
        /// </summary>
        void OnToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (_toolTipTags != null && _toolTipTags.Any())
            {
                var descriptions = new HashSet<string>();
                foreach (var tag in _toolTipTags)
                {
                    descriptions.Add(tag.Fix.Tooltip);
                }
                var tooltip = string.Empty;
                foreach (var description in descriptions)
                {
                    if (!string.IsNullOrEmpty(tooltip))
                        tooltip += "\n";
                    tooltip += description;
                }
                ToolTip = CreateTooltipElement(tooltip);
            }
            else
            ToolTip = string.Empty;
        }

        void OnMouseMove(object sender, MouseEventArgs e)
        {
            var point = e.GetPosition(this);
            List<QuickFixTag> tags = new List<QuickFixTag>();
            // Every mark in every level group is tested, so overlapping tags from several levels
            // can all be collected.
            foreach (var kvp in _markGroups)
            {
                foreach (MarkInfo mark in kvp.Value)
                {
                    // A mark is hit from MarkHeight above its position to twice MarkHeight below
                    // it; for example, a mark at Position 50 is hit for Y from 48 up to but not
                    // including 54.
                    if (((mark.Position - MarkHeight) <= point.Y) && (((mark.Position + MarkHeight) + MarkHeight) > point.Y))
                    {
                        tags.Add(mark.Tag);
                    }
                }
            }

            _toolTipTags = tags;

            // The hand cursor signals that a click here will jump to a tag.
            if (_toolTipTags.Any())
            {
                Cursor = Cursors.Hand;
            }
            else
            {
                Cursor = Cursors.Arrow;
            }
        }

        void OnSettingsChanged(object sender, EventArgs e)
        {
            Visibility = Enabled ? Visibility.Visible : Visibility.Collapsed;
        }

        void OnColorsChanged(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// After an edit moves the view to a new snapshot, the existing marks are translated right
        /// away, so hit tests, clicks and drawing use current spans until the next UpdateMarks. The
        /// first mark's snapshot stands for all of them, because UpdateMarks builds every mark from
        /// one snapshot.
        /// </summary>
        void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            var markGroups = _markGroups;
            if (markGroups == null || markGroups.Count == 0)
                return;

            var marksValue = markGroups.Values.FirstOrDefault();
            if (marksValue == null || marksValue.Count == 0)
                return;

            var previousVisualSnapshot = marksValue[0].Span.Snapshot;
            var currentVisualSnapshot = _textView.TextSnapshot;
            if (previousVisualSnapshot == currentVisualSnapshot)
                return;

            // Update the existing tags to the correct spans in the current snapshot as opposed to
            // waiting for a foreground tagging pass.
            foreach (var kvp in _markGroups)
            {
                foreach (var tag in kvp.Value)
                {
                    // EdgeExclusive keeps text inserted at either edge of the span outside it.
                    tag.Span = tag.Span.TranslateTo(currentVisualSnapshot, SpanTrackingMode.EdgeExclusive);
                }
            }
        }

        private void OnMappingChanged(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Matches the view's error margin width when that option is defined, and otherwise falls
        /// back to 10 pixels.
        /// </summary>
        private void OnOptionChanged(object sender, EditorOptionChangedEventArgs e)
        {
            if (_textView.Options.IsOptionDefined(DefaultTextViewHostOptions.ErrorMarginWidthOptionId, false))
            {
                Width = _textView.Options.GetOptionValue(DefaultTextViewHostOptions.ErrorMarginWidthOptionId);
            }
            else
            {
                Width = 10.0;
            }
            Visibility = Enabled ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnBatchedTagsChanged(object sender, BatchedTagsChangedEventArgs e)
        {
            InvalidateMarks();
        }

        /// <summary>
        /// One drawn mark: its span, which OnLayoutChanged retranslates, its tag, and the Y pixel
        /// position last computed for it.
        /// </summary>
        class MarkInfo
        {
            public SnapshotSpan Span;
            public readonly QuickFixTag Tag;
            public double Position;

            public MarkInfo(SnapshotSpan span, QuickFixTag tag)
            {
                Span = span;
                Tag = tag;
            }
        }

        #region FrameworkElement overrides

        /// <summary>
        /// Each level group is drawn in sorted key order with that level's foreground brush.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            var markGroups = _markGroups;
            if (markGroups == null || markGroups.Count <= 0)
                return;

            foreach (var kvp in markGroups)
            {
                DrawMarkGroup(drawingContext, MarkOffset, Width - MarkOffset, kvp.Key.GetForegroundBrush(), kvp.Value);
            }
        }

        /// <summary>
        /// Extends the given span to cover the whole lines it touches.
        /// </summary>
        /// <param name="snapshot"></param>
        /// <param name="span"></param>
        /// <returns></returns>
        private static Microsoft.VisualStudio.Text.Span Extend(ITextSnapshot snapshot, Microsoft.VisualStudio.Text.Span span)
        {
            // A span that ends on or before the end of its first line, including the line break,
            // gives that whole line. Otherwise the result runs from the first line's start to the
            // end of the line holding span.End, or only to that line's start when span.End sits
            // exactly there. For example, a span ending at position 0 of a later line stops at
            // that line's start.
            var oldStart = snapshot.GetLineFromPosition(span.Start);
            if (span.End <= oldStart.EndIncludingLineBreak.Position)
                return oldStart.ExtentIncludingLineBreak;

            var oldEnd = snapshot.GetLineFromPosition(span.End);
            return Microsoft.VisualStudio.Text.Span.FromBounds(oldStart.Start, oldEnd.Start.Position == span.End ? oldEnd.Start : oldEnd.EndIncludingLineBreak);
        }

        private void ClearMarks()
        {
            // Emptying the groups makes OnRender draw nothing until the next UpdateMarks.
            _markGroups.Clear();

            // Also clear tooltips to avoid telling the user about errors that are no longer there
            _toolTipTags = null;
        }

        private void InvalidateMarks()
        {
            // While a rebuild is queued, further calls return at once; UpdateMarks resets the flag
            // first, so changes arriving after that queue a new pass.
            if (_updateQueued)
                return;

            _updateQueued = true;

            // Marks are updated at background priority so that several tag changes are handled in one pass
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)UpdateMarks);
        }

        /// <summary>
        /// Maps the span's start, translated to the given snapshot, to a scroll bar Y coordinate,
        /// rounded to whole pixels and raised one pixel; for example, 120.4 gives 119.
        /// </summary>
        private double CalculatePosition(ITextSnapshot snapshot, SnapshotSpan snapshotSpan)
        {
            var snapshotController = _scrollBar.GetYCoordinateOfBufferPosition(snapshotSpan.TranslateTo(snapshot, SpanTrackingMode.EdgeExclusive).Start);
            var position = Math.Round(snapshotController) - 1;

            return position;
        }


        /// <summary>
        /// Rebuilds all marks from the aggregator over the whole current snapshot and swaps in the
        /// new dictionary; when the element is hidden, the result is empty, which clears the
        /// margin.
        /// </summary>
        private void UpdateMarks()
        {
            _updateQueued = false;
            var markGroups = new SortedDictionary<QuickFixLevel, List<MarkInfo>>();
            
            const int maxTags = MaxTags;

            if (IsVisible)
            {
                var snapshot = _textView.TextSnapshot;
                int tagCount = 0;
                foreach (IMappingTagSpan<QuickFixTag> tagSpan in _aggregator.GetTags(new SnapshotSpan(snapshot, 0, snapshot.Length)))
                {
                    // Only tags whose level configuration allows the scroll bar are kept, grouped
                    // by the checker's user level; a tag that maps to several spans yields one
                    // mark per span.
                    if (tagSpan.Tag.Fix.GetLevelConfiguration().ShowInScrollbar)
                    {
                        var markGroup = markGroups.GetOrCreateValue(tagSpan.Tag.Fix.GetCheckerConfiguration().UserLevel);
                        foreach (var spanSnap in tagSpan.Span.GetSpans(snapshot))
                        {
                            var span = new MarkInfo(spanSnap, tagSpan.Tag);
                            span.Position = CalculatePosition(snapshot, spanSnap);
                            markGroup.Add(span);
                        }

                        // This counts tags rather than marks, and only scrollbar-visible ones.
                        if (++tagCount > maxTags)
                            break;
                    }
                }

                foreach (var kvp in markGroups)
                {
                    // DrawMarkGroup merges only neighbouring marks, so each group must be in
                    // position order.
                    kvp.Value.Sort((a, b) => a.Position.CompareTo(b.Position));
                }
            }

            // Replaces the groups and requests a repaint so OnRender draws the new marks.
            _markGroups = markGroups;
            InvalidateVisual();
        }

        /// <summary>
        /// Recomputes each mark's position from the current snapshot, then merges runs of marks
        /// into blocks. A mark starting within MinGap of the block's end extends the block;
        /// otherwise the block is drawn and a new one begins. For example, marks at 10, 11 and 20
        /// give [10,12], which grows to [10,13] since 11 ≤ 13; then 20 &gt; 13 draws 10–13 and
        /// starts [20,22], which is drawn after the loop. A level with no brush draws nothing.
        /// </summary>
        private void DrawMarkGroup(DrawingContext drawingContext, double left, double width, Brush brush, List<MarkInfo> marks)
        {
            if (brush == null)
                return;

            var start = double.MaxValue;
            var end = double.MinValue;

            foreach (var mark in marks)
            {
                mark.Position = CalculatePosition(_textView.TextSnapshot, mark.Span);
                var thisStart = mark.Position;
                var thisEnd = thisStart + MarkHeight;
                if (thisStart <= end + MinGap)
                {
                    // Grow the existing block
                    end = thisEnd;
                    continue;
                }

                // end starts at double.MinValue, so the first mark only opens a block and nothing
                // is drawn yet.
                if (end != double.MinValue && end > start)
                {
                    // Output a block
                    drawingContext.DrawRectangle(brush, null, new Rect(left, start, width, end - start));
                }

                // Start a new block
                start = thisStart;
                end = thisEnd;
            }

            // An empty mark list leaves end at its initial value, so nothing is drawn.
            if (end == double.MinValue)
                return;

            if (end > start)
            {
                // Output a rectangle
                drawingContext.DrawRectangle(brush, null, new Rect(left, start, width, end - start));
            }
        }
        #endregion
    }

}
