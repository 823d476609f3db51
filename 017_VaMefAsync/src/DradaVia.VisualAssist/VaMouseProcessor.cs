/*
 * Editor mouse processor that, when the right button is released, looks for a spelling-error tag
 * under the cursor and opens a SpellingContextMenu for it. The hit test converts the mouse
 * position into text-view coordinates, finds the line and the buffer position, then scans that
 * line's tags from the aggregator. When the view closes, the processor unhooks its Closed handler
 * and disposes the aggregator.
 */
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DradaVia.VisualAssist
{
    /// <summary>
    /// VaMouseProcessor handles mouse input.
    /// </summary>
    /// <remarks>
    /// The mouse processor is a relatively simple way to handle mouse input.
    ///
    /// Derive your mouse processor from <see cref="MouseProcessorBase"/> and override any event handlers
    /// that you need to implement.
    /// </remarks>
    internal sealed class VaMouseProcessor : MouseProcessorBase
    {
        IWpfTextView wpfTextView;
        ITagAggregator<VaErrorTag> tagAggregator;

        public VaMouseProcessor(IWpfTextView wpfTextView, ITagAggregator<VaErrorTag> tagAggregator)
        {
            this.wpfTextView = wpfTextView;
            this.tagAggregator = tagAggregator;
            this.wpfTextView.Closed += this.OnClosed;
        }

        /// <summary>
        /// Processes Right Mouse Button's Up event by delegating it to the displayed SpellingContextMenu
        /// </summary>
        public override void PreprocessMouseRightButtonUp(MouseButtonEventArgs e)
        {
            var tag = GetMatchingTag();
            if (tag != null)
            {
                // GetMatchingTag returns only tags whose Tag is a VaSpellingErrorTag, so this cast
                // does not produce null.
                var menu = new SpellingContextMenu((tag.Tag as VaSpellingErrorTag).MisspelledText, tag);
                menu.IsOpen = true;
                // Marking the event handled stops later handlers from also processing this click.
                e.Handled = true;
            }
            else
            {
                base.PreprocessMouseLeftButtonDown(e);
            }
        }

        /// <summary>
        /// Mouse.GetPosition is relative to the visual element, and adding the viewport offsets
        /// turns it into view coordinates; for example, x = 10 with ViewportLeft = 200 becomes 210.
        /// </summary>
        private Point GetMousePosition(Point point)
        {
            return new Point(point.X + wpfTextView.ViewportLeft, point.Y + wpfTextView.ViewportTop);
        }

        private IMappingTagSpan<VaErrorTag> GetMatchingTag()
        {
            // Gives up when the view is closed, has no laid-out lines, or is not visible, because
            // the line lookup needs a rendered view.
            if ((this.wpfTextView.IsClosed) ||
                (this.wpfTextView.TextViewLines == null) ||
                (!this.wpfTextView.VisualElement.IsVisible))
            {
                return null;
            }

            if (this.tagAggregator == null)
            {
                return null;
            }

            Point pos = this.GetMousePosition(Mouse.GetPosition(this.wpfTextView.VisualElement));
            Microsoft.VisualStudio.Text.Formatting.ITextViewLine tbl = this.wpfTextView.TextViewLines.GetTextViewLineContainingYCoordinate(pos.Y);
            if (tbl == null)
            {
                return null;
            }

            // Null when the X coordinate does not fall on a character position of the line.
            var mPos = tbl.GetBufferPositionFromXCoordinate(pos.X);
            if (mPos == null)
            {
                return null;
            }

            // Only tags on the line under the cursor are requested, which keeps the scan small.
            IEnumerable<IMappingTagSpan<VaErrorTag>> tags = this.tagAggregator.GetTags(tbl.ExtentAsMappingSpan);
            foreach (IMappingTagSpan<VaErrorTag> tag in tags)
            {
                var vaTag = tag.Tag as VaSpellingErrorTag;
                if (vaTag != null)
                {
                    // Maps the tag into the current snapshot. Only the first mapped span is
                    // tested, and SnapshotSpan.Contains excludes the end position.
                    var spans = tag.Span.GetSpans(this.wpfTextView.TextSnapshot);
                    if (spans.Count > 0)
                    {
                        if (spans[0].Contains(mPos.Value))
                        {
                            return tag;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Nulls both fields after releasing them, so a repeated Closed call does nothing.
        /// </summary>
        private void OnClosed(object sender, System.EventArgs e)
        {
            if (wpfTextView != null)
            {
                wpfTextView.Closed -= this.OnClosed;
                wpfTextView = null;
            }
            if (tagAggregator != null)
            {
                tagAggregator.Dispose();
                tagAggregator = null;
            }
        }
    }
}
