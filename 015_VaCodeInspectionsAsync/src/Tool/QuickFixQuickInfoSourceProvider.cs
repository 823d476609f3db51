/*
 * Adds quick-fix text to hover tooltips in C/C++ editors. The MEF-exported provider creates one
 * source per text buffer; on each mouse-hover session the source collects QuickFixTag tags at the
 * trigger point through a tag aggregator tied to the first text view it serves, adds one panel per
 * tag and marks the first merged tag span as the region the tooltip applies to. Each panel holds
 * the fix tooltip, optionally an icon and the check name, in the editor's tooltip font taken from
 * the provider's format map service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Order places this source before the one named "default" in the quick info sources for C/C++
    /// content.
    /// </summary>
    [Export(typeof(IQuickInfoSourceProvider))]
    [Name("QuickFixQuickInfoSourceProvider")]
    [Order(Before = "default")]
    [ContentType("C/C++")]
    internal class QuickFixQuickInfoSourceProvider : IQuickInfoSourceProvider
    {
        [Import]
        internal ITextStructureNavigatorSelectorService NavigatorService;
        [Import]
        internal IViewTagAggregatorFactoryService TagAggregatorFactoryService;
        [Import]
        internal IClassificationFormatMapService ClassificationFormatMapService;

        public IQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
        {
            // The package is loaded before any checks; if a needed import is missing or the buffer
            // is null, no source is created for this buffer.
            VaCodeInspectionsPackage.EnsureLoaded();
            if (TagAggregatorFactoryService == null)
                return null;
            if (ClassificationFormatMapService == null)
                return null;
            if (textBuffer == null)
                return null;

            return new QuickFixQuickInfoSource(textBuffer, this);
        }
    }

    internal class QuickFixQuickInfoSource : IQuickInfoSource
    {
        private QuickFixQuickInfoSourceProvider _factory;
        private ITextBuffer _buffer;
        private bool _disposed = false;
        /// <summary>
        /// Created lazily on the first session and tied to that session's view; released in
        /// Dispose.
        /// </summary>
        private ITagAggregator<QuickFixTag> _tagAggregator;
        private ITextView _tagAggregatorTextView;

        public QuickFixQuickInfoSource(ITextBuffer buffer, QuickFixQuickInfoSourceProvider factory)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            _factory = factory;
            _buffer = buffer;
        }

        public void AugmentQuickInfoSession(IQuickInfoSession quickInfoSession, IList<object> quickInfoContent, out ITrackingSpan applicableToSpan)
        {
            if (_disposed)
                throw new ObjectDisposedException("QuickFixQuickInfoSource");

            applicableToSpan = null;
            // Stops without content when VA is disabled, when neither built-in inspections nor the
            // p/w editor link is on, or when DebuggerEvents.EnableTool is false.
            if (!Settings.VaEnabled
                || (!Settings.EnableCodeInspections && !BufferListener.UsePwForEditorLink)
                || !DebuggerEvents.EnableTool)
                return;

            ITextView activeView = quickInfoSession.TextView;
            // Serves only the buffer it was created for; a session whose view has a different top
            // buffer gets nothing.
            if (activeView.TextBuffer != _buffer)
                return;

            // Only mouse-triggered sessions are handled.
            if (!quickInfoSession.TrackMouse)
                return;

            var triggerPoint = quickInfoSession.GetTriggerPoint(_buffer.CurrentSnapshot);
            if (!triggerPoint.HasValue)
                return;

            ITextSnapshot snapshot = triggerPoint.Value.Snapshot;
            // A zero-length span at the trigger point, so GetTags returns the tags whose spans
            // cover that point.
            SnapshotSpan pointSpan = new SnapshotSpan(triggerPoint.Value, 0);

            var tagAggregator = GetTagAggregator(quickInfoSession.TextView);
            NormalizedSpanCollection availableSpans = new NormalizedSpanCollection();

            var squiggleTags = tagAggregator.GetTags(pointSpan).ToList();
            foreach (var squiggle in squiggleTags)
            {
                // The union merges overlapping spans, while every tag still adds its own content
                // entry, so two fixes on one spot give two panels.
                availableSpans = NormalizedSpanCollection.Union(availableSpans, squiggle.Span.GetSpans(_buffer));
                quickInfoContent.Add(CreateContent(squiggle.Tag.Fix.Tooltip, squiggle.Tag.Fix.CheckName));
            }
            if (availableSpans.Count > 0)
            {
                // Only the first normalized span becomes the applicable span; for example, tags on
                // [10,20) and [15,30) merge into [10,30) and that whole range is used.
                applicableToSpan = snapshot.CreateTrackingSpan(availableSpans.First().Start, availableSpans.First().Length, SpanTrackingMode.EdgeInclusive);
            }
        }

        private ITagAggregator<QuickFixTag> GetTagAggregator(ITextView textView)
        {
            if (_tagAggregator == null)
            {
                _tagAggregatorTextView = textView;
                _tagAggregator = _factory.TagAggregatorFactoryService.CreateTagAggregator<QuickFixTag>(textView as ITextView);
                return _tagAggregator;
            }

            // A source serves only one view; a second view gets an exception instead of tags from
            // the wrong view.
            if (_tagAggregatorTextView != textView)
                throw new ArgumentException("The SquiggleQuickInfoSource cannot be shared between TextViews.");

            return _tagAggregator;
        }

        /// <summary>
        /// Repeat calls do nothing; after disposal AugmentQuickInfoSession throws
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _disposed = true;
                if (_tagAggregator != null)
                {
                    _tagAggregator.Dispose();
                    _tagAggregator = null;
                }
                _tagAggregatorTextView = null;
                _factory = null;
                _buffer = null;
            }
        }

        /// <summary>
        /// Copies the editor's font family, size, style, weight and brushes onto a WPF element so
        /// the tooltip text matches the editor.
        /// </summary>
        private void SetTextProperties(DependencyObject dependencyObject, Microsoft.VisualStudio.Text.Formatting.TextFormattingRunProperties textProperties)
        {
            dependencyObject.SetValue(TextElement.FontFamilyProperty, textProperties.Typeface.FontFamily);
            dependencyObject.SetValue(TextElement.FontSizeProperty, textProperties.FontRenderingEmSize);
            dependencyObject.SetValue(TextElement.FontStyleProperty, textProperties.Italic ? FontStyles.Italic : FontStyles.Normal);
            dependencyObject.SetValue(TextElement.FontWeightProperty, textProperties.Bold ? FontWeights.Bold : FontWeights.Normal);
            dependencyObject.SetValue(TextElement.BackgroundProperty, textProperties.BackgroundBrush);
            dependencyObject.SetValue(TextElement.ForegroundProperty, textProperties.ForegroundBrush);
        }

        /// <summary>
        /// Builds one horizontal row: an optional 16-pixel icon, then text set 6 pixels to the
        /// right. For example, tooltip "T" with check "C" shows "T  [C]" with the bracketed part in
        /// bold when the check-name setting is on.
        /// </summary>
        private FrameworkElement CreateContent(string toolTip, string checkName)
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (Settings.UseTomatoes)
            {
                var check = new Image { Height = 16, Source = new BitmapImage(new Uri("pack://application:,,,/VaCodeInspectionsAsync;component/Resources/Tomato.png")) };
                panel.Children.Add(check);
            }
            TextBlock textBlock = new TextBlock { Margin = new Thickness(6, 0, 0, 0) };
            // Uses the "tooltip" classification format map's default properties, so these runs
            // follow the user's editor tooltip font settings.
            SetTextProperties(textBlock, _factory.ClassificationFormatMapService.GetClassificationFormatMap("tooltip").DefaultTextProperties);
            // In this block we add the runs that form the tooltip
            Run span = new Run(toolTip);
            textBlock.Inlines.Add(span);
            if (Settings.ShowCheckNameInTooltip)
            {
                Run ruleId = new Run("  [" + checkName + "]");
                ruleId.FontWeight = FontWeights.Bold;
                textBlock.Inlines.Add(ruleId);
            }
            panel.Children.Add(textBlock);
            return panel;
        }
    }
}
