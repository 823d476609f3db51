/*
 * Supplies Quick Info hover content for quick-fix tags in C/C++ buffers. MEF creates the provider
 * and imports the editor services. TryCreateQuickInfoSource then builds one
 * QuickFixQuickInfoSource per buffer, passing itself so the source can reach those services later.
 * When a mouse-triggered session hovers a point, AugmentQuickInfoSession asks a lazily created tag
 * aggregator for QuickFixTag tags there, adds one WPF panel per tag built by CreateContent, and
 * reports the hovered span. The aggregator is bound to the first text view seen and released in
 * Dispose, after which the source refuses further sessions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Language.Intellisense;


namespace TelvoVan.VaCodeInspections
{
    // Based on the "dotNet Underline Quick Info Sample"
    // from https://github.com/microsoft/VSSDK-Extensibility-Samples/tree/master/UnderlineQuickInfo_CSharp

    [Name("QuickFixQuickInfoSourceProvider")]
    [Export(typeof(IQuickInfoSourceProvider))]
    [Order(Before = "default")]
    [ContentType("C/C++")]
    internal class QuickFixQuickInfoSourceProvider : IQuickInfoSourceProvider
    {
        [Import]
        internal ITextStructureNavigatorSelectorService NavigatorService;

        /// <summary>
        /// Each source uses this to build its tag aggregator over a view; a null import makes
        /// TryCreateQuickInfoSource return no source.
        /// </summary>
        [Import]
        internal IViewTagAggregatorFactoryService TagAggregatorFactoryService;

        /// <summary>
        /// Supplies the tooltip classification format whose default text properties style every
        /// content block.
        /// </summary>
        [Import]
        internal IClassificationFormatMapService ClassificationFormatMapService;

        /// <summary>
        /// Returns null rather than throwing when an import or the buffer is missing, so the editor
        /// just gets no source for that buffer.
        /// </summary>
        public IQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
        {
            // The package load call comes before the null checks, so it runs on every request,
            // even one that is refused.
            VaCodeInspectionsPackage.EnsureLoaded();
            if (TagAggregatorFactoryService == null) return null;
            if (ClassificationFormatMapService == null) return null;
            if (textBuffer == null) return null;
            return new QuickFixQuickInfoSource(textBuffer, this);
        }
    }

    internal class QuickFixQuickInfoSource : IQuickInfoSource
    {
        /// <summary>
        /// Kept to reach the provider's imported services; it is cleared on Dispose.
        /// </summary>
        private QuickFixQuickInfoSourceProvider _factory;
        private ITextBuffer _buffer;
        private bool _disposed;

        /// <summary>
        /// The view the aggregator was created for; a later request with a different view throws in
        /// GetTagAggregator.
        /// </summary>
        private ITextView _tagAggregatorTextView;
        private ITagAggregator<QuickFixTag> _tagAggregator;

        public QuickFixQuickInfoSource(ITextBuffer buffer, QuickFixQuickInfoSourceProvider factory)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            _factory = factory;
            _buffer = buffer;
        }

        /// <summary>
        /// Leaves applicableToSpan null and adds nothing unless the global enable flags hold, the
        /// session's view shows this source's buffer, and the session tracks the mouse.
        /// </summary>
        public void AugmentQuickInfoSession(IQuickInfoSession quickInfoSession, IList<object> quickInfoContent, out ITrackingSpan applicableToSpan)
        {
            if (_disposed)
                throw new ObjectDisposedException("QuickFixQuickInfoSource");

            applicableToSpan = null;

            // All three gates must pass: VA enabled, either inspections or the editor link on, and
            // the tool enabled.
            if (Settings.VaEnabled && (Settings.EnableCodeInspections || BufferListener.UsePwForEditorLink) && DebuggerEvents.EnableTool)
            if (quickInfoSession.TextView.TextBuffer == _buffer)
            {
                if (!quickInfoSession.TrackMouse)
                    return;

                // Maps the trigger into the buffer's current snapshot; no value means the trigger
                // has no position in this buffer, so nothing is shown.
                var triggerPoint = quickInfoSession.GetTriggerPoint(_buffer.CurrentSnapshot);
                if (!triggerPoint.HasValue)
                    return;

                ITextSnapshot currentSnapshot = triggerPoint.Value.Snapshot;
                // A zero-length span at the hover point, so only tags touching that position are
                // returned.
                SnapshotSpan querySpan = new SnapshotSpan(triggerPoint.Value, 0);

                NormalizedSpanCollection allSpans = new NormalizedSpanCollection();
                // ToList takes the tags in one pass before content is built; each tag adds its own
                // panel, so overlapping fixes at one point show as several entries.
                foreach (var tag in GetTagAggregator(quickInfoSession.TextView).GetTags(querySpan).ToList())
                {
                    // Tag spans are mapped to this buffer and merged; e.g. spans [5,10) and [8,12)
                    // normalize to the single span [5,12).
                    allSpans = NormalizedSpanCollection.Union(allSpans, tag.Span.GetSpans(_buffer));
                    quickInfoContent.Add(CreateContent(tag.Tag.Fix.Tooltip, tag.Tag.Fix.CheckName));
                }

                // Only the first merged span, the one with the lowest start, becomes the
                // applicable span; EdgeInclusive lets it grow when text is typed at either edge.
                if (allSpans.Count > 0)
                    applicableToSpan = currentSnapshot.CreateTrackingSpan(allSpans.First().Start, allSpans.First().Length, SpanTrackingMode.EdgeInclusive);
            }
        }

        /// <summary>
        /// Creates the aggregator on first use and reuses it afterwards; it is tied to one view
        /// because it was built for that view.
        /// </summary>
        private ITagAggregator<QuickFixTag> GetTagAggregator(ITextView textView)
        {
            if (_tagAggregator == null)
            {
                _tagAggregatorTextView = textView;
                _tagAggregator = _factory.TagAggregatorFactoryService.CreateTagAggregator<QuickFixTag>(textView);
            }
            else if (_tagAggregatorTextView != textView)
                throw new ArgumentException("The SquiggleQuickInfoSource cannot be shared between TextViews.");

            return _tagAggregator;
        }

        /// <summary>
        /// Safe to call more than once; the flag is set first, so AugmentQuickInfoSession throws
        /// ObjectDisposedException afterwards.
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
        /// Copies font family, size, style, weight and brushes from editor text properties onto a
        /// WPF element as TextElement attached properties, so child runs inherit them.
        /// </summary>
        private void SetTextProperties(DependencyObject dependencyObject, TextFormattingRunProperties textProperties)
        {
            dependencyObject.SetValue(TextElement.FontFamilyProperty,   textProperties.Typeface.FontFamily);
            dependencyObject.SetValue(TextElement.FontSizeProperty,     textProperties.FontRenderingEmSize);
            dependencyObject.SetValue(TextElement.FontStyleProperty,    textProperties.Italic ? FontStyles.Italic : FontStyles.Normal);
            dependencyObject.SetValue(TextElement.FontWeightProperty,   textProperties.Bold ? FontWeights.Bold : FontWeights.Normal);
            dependencyObject.SetValue(TextElement.BackgroundProperty,   textProperties.BackgroundBrush);
            dependencyObject.SetValue(TextElement.ForegroundProperty,   textProperties.ForegroundBrush);
        }

        /// <summary>
        /// Builds one horizontal row: an optional 16-pixel tomato image, then a text block styled
        /// like editor tooltips that holds the fix text and, if enabled, the check name in bold
        /// brackets.
        /// </summary>
        private FrameworkElement CreateContent(string toolTip, string checkName)
        {
            var panel = new StackPanel() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            if (Settings.UseTomatoes)
            {
                var img = new Image() { Height = 16, Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/VaCodeInspections;component/Resources/Tomato.png")) };
                panel.Children.Add(img);
            }

            var textblock = new TextBlock() { Margin = new Thickness(6,0,0,0)};
            // Looked up on each call, so a change to the tooltip format applies from the next
            // hover.
            SetTextProperties(textblock, _factory.ClassificationFormatMapService.GetClassificationFormatMap("tooltip").DefaultTextProperties);

            Run run = new Run(toolTip);
            textblock.Inlines.Add(run);

            if (Settings.ShowCheckNameInTooltip)
            {
                // E.g. a check name of X yields the bold suffix "  [X]" after the tooltip text.
                Run info = new Run("  [" + checkName + "]");
                info.FontWeight = FontWeights.Bold;
                textblock.Inlines.Add(info);
            }

            panel.Children.Add(textblock);
            return panel;
        }
    }
}
