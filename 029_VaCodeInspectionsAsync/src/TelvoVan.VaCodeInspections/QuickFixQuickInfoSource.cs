/*
 * Supplies hover tooltips for quick-fix tags in a text buffer. GetQuickInfoItemAsync switches to
 * the main thread and passes a copy of the session's content to AugmentQuickInfoSession. That
 * method asks a tag aggregator for QuickFixTag spans at the mouse position and appends one styled
 * row per tag, along with the union of the tag spans. Only the appended rows are then wrapped in a
 * stacked container, which is returned with the first span. The aggregator is created lazily for
 * the first text view and reused after that. Dispose releases it and clears every reference, and
 * augmenting after that throws.
 */
namespace TelvoVan.VaCodeInspections;

using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

internal class QuickFixQuickInfoSource : IAsyncQuickInfoSource
{
    /// <summary>
    /// Source of the tag aggregator factory and the classification format map service, and cleared
    /// by Dispose.
    /// </summary>
    private QuickFixQuickInfoSourceProvider _factory;
    private ITextBuffer _buffer;
    private bool _disposed = false;
    /// <summary>
    /// The view the aggregator was built for, which GetTagAggregator uses to refuse a second view.
    /// </summary>
    private ITextView _tagAggregatorTextView = null;
    private ITagAggregator<QuickFixTag> _tagAggregator = null;

    public QuickFixQuickInfoSource(ITextBuffer buffer, QuickFixQuickInfoSourceProvider factory)
    {
        if (factory == null)
            throw new ArgumentNullException(nameof (factory));
        if (buffer == null)
            throw new ArgumentNullException(nameof (buffer));
        this._factory = factory;
        this._buffer = buffer;
    }

    public void AugmentQuickInfoSession(
      IAsyncQuickInfoSession quickInfoSession,
      IList<object> quickInfoContent,
      out ITrackingSpan applicableToSpan)
    {
        if (this._disposed)
            throw new ObjectDisposedException(nameof (QuickFixQuickInfoSource));
        // This is assigned before any early return, so every exit sets the out parameter, and null
        // means no span applies.
        applicableToSpan = null;
        // If any of these three switches is off, the session gets no rows.
        if (!Settings.VaEnabled || (!Settings.EnableCodeInspections && !BufferListener.UsePwForEditorLink) || !DebuggerEvents.EnableTool)
            return;
        // Sessions whose view shows another buffer are ignored.
        if (quickInfoSession.TextView.TextBuffer == this._buffer)
        {
            // Only mouse-hover sessions are handled.
            if (!quickInfoSession.Options.HasFlag(QuickInfoSessionOptions.TrackMouse))
                return;
            SnapshotPoint? triggerPoint = quickInfoSession.GetTriggerPoint(this._buffer.CurrentSnapshot);
            if (!triggerPoint.HasValue)
                return;
            ITextSnapshot snapshot = triggerPoint.Value.Snapshot;
            // A zero-length span at the hover point, so only tags at that position are returned.
            SnapshotSpan snapshotSpan = new SnapshotSpan(triggerPoint.Value, 0);
            NormalizedSpanCollection spanCollection = new NormalizedSpanCollection();
            // ToList materialises the tags before the loop. Each tag adds its own row, so two
            // fixes at one point give two rows.
            foreach (IMappingTagSpan<QuickFixTag> tag in this.GetTagAggregator(quickInfoSession.TextView).GetTags(snapshotSpan).ToList())
            {
                // Union keeps the spans normalised, so overlapping ones merge and they stay sorted
                // by start. For example, tags covering 10–15 and 12–20 become one span, 10–20.
                spanCollection = NormalizedSpanCollection.Union(spanCollection, tag.Span.GetSpans(this._buffer));
                quickInfoContent.Add(this.CreateContent(tag.Tag.Fix.Tooltip, tag.Tag.Fix.CheckName));
            }
            if (spanCollection.Count <= 0)
                return;
            // Only the first normalised span, the one with the lowest start, is tracked. With
            // EdgeInclusive, the span grows when text is typed at either edge.
            applicableToSpan = snapshot.CreateTrackingSpan(spanCollection.First().Start, spanCollection.First().Length, SpanTrackingMode.EdgeInclusive);
        }
    }

    public async Task<QuickInfoItem> GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
    {
        // Everything after this line runs on the UI thread, where the WPF rows in CreateContent
        // must be built.
        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
        if (!Settings.VaEnabled || cancellationToken.IsCancellationRequested)
            return null;

        // Copying the existing content and recording its count lets the code find what
        // AugmentQuickInfoSession appended. For example, if the session has 2 entries and one tag
        // is found, the count becomes 3 and one row is copied out.
        List<object> quickInfoContent = new List<object>(session.Content);
        int countBefore = quickInfoContent.Count;
        ITrackingSpan applicableToSpan;
        this.AugmentQuickInfoSession(session, quickInfoContent, out applicableToSpan);
        bool cancelled = cancellationToken.IsCancellationRequested;
        // The flag is written on every call that gets past the first check, so code holding the
        // session can tell whether this source contributed.
        session.Properties["VA_QI_QuickFix"] = quickInfoContent.Count > countBefore && !cancelled;

        if (quickInfoContent.Count > countBefore && !cancelled)
        {
            object[] objArray = new object[quickInfoContent.Count - countBefore];
            // Only the entries from countBefore onward are copied, so the session's own content is
            // not repeated.
            quickInfoContent.CopyTo(countBefore, objArray, 0, objArray.Length);
            ContainerElement container = new ContainerElement(ContainerElementStyle.Stacked, objArray);
            return new QuickInfoItem(applicableToSpan, container);
        }
        return null;
    }

    /// <summary>
    /// The aggregator is created on first use and bound to that view. A later call with a different
    /// view throws ArgumentException.
    /// </summary>
    private ITagAggregator<QuickFixTag> GetTagAggregator(ITextView textView)
    {
        if (this._tagAggregator == null)
        {
            this._tagAggregatorTextView = textView;
            this._tagAggregator = this._factory.TagAggregatorFactoryService.CreateTagAggregator<QuickFixTag>(textView);
        }
        else if (this._tagAggregatorTextView != textView)
            throw new ArgumentException("The SquiggleQuickInfoSource cannot be shared between TextViews.");
        return this._tagAggregator;
    }

    public void Dispose()
    {
        // A repeated Dispose does nothing.
        if (this._disposed)
            return;
        this._disposed = true;
        if (this._tagAggregator != null)
        {
            this._tagAggregator.Dispose();
            this._tagAggregator = null;
        }
        this._tagAggregatorTextView = null;
        this._factory = null;
        this._buffer = null;
    }

    /// <summary>
    /// Copies the font family, size, italic, bold and the brushes onto a WPF element, so the row
    /// matches the editor's tooltip text style.
    /// </summary>
    private void SetTextProperties(DependencyObject dependencyObject, TextFormattingRunProperties textProperties)
    {
        dependencyObject.SetValue(TextElement.FontFamilyProperty, textProperties.Typeface.FontFamily);
        dependencyObject.SetValue(TextElement.FontSizeProperty, textProperties.FontRenderingEmSize);
        dependencyObject.SetValue(TextElement.FontStyleProperty, textProperties.Italic ? FontStyles.Italic : FontStyles.Normal);
        dependencyObject.SetValue(TextElement.FontWeightProperty, textProperties.Bold ? FontWeights.Bold : FontWeights.Normal);
        dependencyObject.SetValue(TextElement.BackgroundProperty, textProperties.BackgroundBrush);
        dependencyObject.SetValue(TextElement.ForegroundProperty, textProperties.ForegroundBrush);
    }

    /// <summary>
    /// Builds one horizontal row: an optional 16-pixel icon, then the tooltip text, followed by the
    /// check name when enabled. For example, tooltip "X" and check "Y" give "X  [Y]", with "[Y]" in
    /// bold.
    /// </summary>
    private FrameworkElement CreateContent(string toolTip, string checkName)
    {
        StackPanel stackPanel = new StackPanel()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (Settings.UseTomatoes)
        {
            Image element = new Image()
            {
                Height = 16.0,
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/VaCodeInspectionsAsync;component/Resources/Tomato.png"))
            };
            stackPanel.Children.Add(element);
            VaWPFTheming.MonikerImageBehavior.SetVaImageIndex(element, 123);
        }
        TextBlock textBlock = new TextBlock()
        {
            Margin = new Thickness(6.0, 0.0, 0.0, 0.0)
        };
        // The formatting is taken from the "tooltip" classification format map.
        this.SetTextProperties(textBlock, this._factory.ClassificationFormatMapService.GetClassificationFormatMap("tooltip").DefaultTextProperties);
        Run run = new Run(toolTip);
        textBlock.Inlines.Add(run);
        if (Settings.ShowCheckNameInTooltip)
        {
            Run inline = new Run("  [" + checkName + "]");
            inline.FontWeight = FontWeights.Bold;
            textBlock.Inlines.Add(inline);
        }
        stackPanel.Children.Add(textBlock);
        return stackPanel;
    }
}
