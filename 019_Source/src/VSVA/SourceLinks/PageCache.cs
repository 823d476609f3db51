namespace DradaVia.SourceLinks
{
  using Microsoft.VisualStudio.Language.Intellisense;
  using Microsoft.VisualStudio.Text;
  using Microsoft.VisualStudio.Text.Classification;
  using Microsoft.VisualStudio.Text.Editor;
  using Microsoft.VisualStudio.Text.Formatting;
  using Microsoft.VisualStudio.Text.Outlining;
  using Microsoft.VisualStudio.Text.Tagging;
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Class to handle creation of link tags.
  /// </summary>
  /// <remarks>
  /// This class implements <see cref="Microsoft.VisualStudio.Text.Tagging.ITagger{T}"/>.
  /// </remarks>
  internal sealed class PageCache : ITagger<LinkTag>
  {
        /// <summary>
    /// Holds the text view.
    /// </summary>
    private readonly ITextView textView;

        /// <summary>
    /// Holds the text buffer.
    /// </summary>
    private readonly ITextBuffer textBuffer;

        /// <summary>
    /// Holds the tag aggregator.
    /// </summary>
    private ITagAggregator<IClassificationTag> tagAggregator;

        /// <summary>
    /// Holds the instance whose view has the focus.
    /// </summary>
    private static PageCache current;

    /// <summary>
    /// Holds the CSharp indicator.
    /// </summary>
    private bool isCSharp;

    /// <summary>
    /// Holds the link tagger.
    /// </summary>
    private readonly LinkTagger linkTagger;

    /// <summary>
    /// Holds the adornment manager.
    /// </summary>
    /// <see cref="SourceLinkAdornmentManager"/>
        private readonly SourceLinkAdornmentManager adornmentManager;
      
        /// <summary>
        /// Holds the event to handle tag changes.
        /// </summary>
        public event EventHandler<Microsoft.VisualStudio.Text.SnapshotSpanEventArgs> TagsChanged;

    /// <summary>
    /// Initializes a new instance of the <see cref="PageCache"/> class.
    /// </summary>
    /// <param name="textView">
    /// The text view.
    /// </param>
    /// <param name="textBuffer">
    /// The text buffer.
    /// </param>
    /// <param name="tagAggregator">
    /// The tag aggregator.
    /// </param>
    /// <param name="formatMap">
    /// The format map.
    /// </param>
    /// <param name="outliningManager">
    /// The out lining manager.
    /// </param>
    internal PageCache(ITextView textView, ITextBuffer textBuffer, ITagAggregator<IClassificationTag> tagAggregator, IEditorFormatMap formatMap, IOutliningManager outliningManager)
    {
      AstHost.t();
      this.textBuffer = textBuffer;
      this.textView = textView;
      this.tagAggregator = tagAggregator;
      this.isCSharp = AstHost.aa(this.textBuffer.ContentType);
      this.linkTagger = new LinkTagger(this.textView, this.tagAggregator, this.isCSharp);
      this.adornmentManager = new SourceLinkAdornmentManager(this.textView as IWpfTextView, this.linkTagger, formatMap, outliningManager);
            this.textBuffer.ContentTypeChanged += this.OnContentTypeChanged;
            this.textView.Closed += this.OnClosed;
            this.textView.GotAggregateFocus += this.OnGotFocus;
            this.textView.LostAggregateFocus += this.OnLostFocus;
            this.textView.LayoutChanged += this.OnLayoutChanged;
            AstHost.b(new EventHandler(this.OnConfigurationChanged));
        }

        private void OnContentTypeChanged(Object sender, ContentTypeChangedEventArgs e)
    {
      this.isCSharp = AstHost.aa(this.textBuffer.ContentType);
      this.linkTagger.SetEnabled(this.isCSharp);
      this.adornmentManager.ClearAdornments();
      this.adornmentManager.RequestRefresh(true, true);
      this.InvalidateAll();
    }

    private void OnLayoutChanged(Object sender, TextViewLayoutChangedEventArgs e)
    {
      if (AstHost.s())
      {
        this.InvalidateLines(e.NewOrReformattedLines);
      }
    }

        private void OnLostFocus(Object sender, EventArgs e)
    {
      current = null;
    }

        private void OnGotFocus(Object sender, EventArgs e)
    {
      current = this;
    }

    /// <summary>
    /// Returns the instance whose view has the focus.
    /// </summary>
    /// <returns>
    /// The <see cref="PageCache"/>.
    /// </returns>
    internal static PageCache GetCurrentInstance() { return current; }

    /// <summary>
    /// Returns the adornment manager.
    /// </summary>
    /// <returns>
    /// The <see cref="SourceLinkAdornmentManager"/>.
    /// </returns>
    internal SourceLinkAdornmentManager GetAdornmentManager() { return  this.adornmentManager; }

        /// <summary>
    /// Returns the link tagger.
    /// </summary>
    /// <returns>
    /// The <see cref="LinkTagger"/>.
    /// </returns>
    internal LinkTagger GetPageStore() { return  this.linkTagger; }

        /// <summary>
    /// Returns the text view.
    /// </summary>
    /// <returns>
    /// The <see cref="ITextView"/>.
    /// </returns>
    internal ITextView GetTextView() { return this.textView; }

        /// <summary>
    /// Returns the text buffer.
    /// </summary>
    /// <returns>
    /// The <see cref="ITextBuffer"/>.
    /// </returns>
    internal ITextBuffer GetTextBuffer() { return this.textBuffer; }

        /// <summary>
    /// Method that handles when the tags change.
    /// </summary>
    /// <param name="span">
    /// The <see cref="SnapshotSpan"/>.
    /// </param>
    private void RaiseTagsChanged(SnapshotSpan span)
    {
            EventHandler<SnapshotSpanEventArgs> handler = this.TagsChanged;
      if (handler != null)
      {
        handler(this, new Microsoft.VisualStudio.Text.SnapshotSpanEventArgs(span));
      }
 }
      
        /// <summary>
    /// Method to handle layout changes on a text view line.
    /// </summary>
    /// <param name="line">
    /// The <see cref="ITextViewLine"/>.
    /// </param>
    private void InvalidateLine(ITextViewLine line)
    {
      if ((line == null) || (this.textBuffer == null))
      {
        return;
      }
      foreach (SnapshotSpan lineSpan in line.ExtentAsMappingSpan.GetSpans(this.textBuffer))
      {
        this.RaiseTagsChanged(lineSpan);
      }
    }

        /// <summary>
    /// Method to handle layout changes on a text view lines.
    /// </summary>
    /// <param name="lines">
    /// The <see cref="IEnumerable"/>.
    /// </param>
    private void InvalidateLines(IEnumerable<ITextViewLine> lines)
    {
      if (lines != null)
      {
        foreach (ITextViewLine line in lines)
        {
          this.InvalidateLine(line);
        }
      }
    }
  
        /// <summary>
    /// Method to handle tag changes.
    /// </summary>
    private void InvalidateAll()
    {
      if (this.textBuffer != null)
      {
        this.RaiseTagsChanged(new Microsoft.VisualStudio.Text.SnapshotSpan(this.textBuffer.CurrentSnapshot, 0, this.textBuffer.CurrentSnapshot.Length));
      }
    }

        /// <summary>
    /// Method to handle configuration changed event.
    /// </summary>
    /// <param name="sender">
    /// The <see cref="System.Object"/>.
    /// </param>
    /// <param name="e">
    /// The <see cref="EventArgs"/>.
    /// </param>
    /// <see cref="SourceLinkAdornmentManager"/>
    private void OnConfigurationChanged(Object sender, EventArgs e)
    {
      this.linkTagger.ClearCache();
      this.adornmentManager.ClearAdornments();
      this.adornmentManager.RequestRefresh(true, true);
      this.InvalidateAll();
    }

    /// <summary>
    /// Method to pass the <see cref="ITagSpan{T}"/> of the whole buffer to a callback.
    /// </summary>
    /// <param name="onCompletion">
    /// The callback.
    /// </param>
    internal void GetTagsForAll(Action<IEnumerable<ITagSpan<LinkTag>>> onCompletion)
    {
        if (onCompletion != null && textBuffer != null)
        {
            var span = new SnapshotSpan(textBuffer.CurrentSnapshot, 0, textBuffer.CurrentSnapshot.Length);
            onCompletion(GetTags(new NormalizedSnapshotSpanCollection(span)));

        }
    }

    /// <summary>
    /// Method to get the <see cref="ITagSpan{T}"/> for a collections of <see cref="SnapshotSpan"/>.
    /// </summary>
    /// <param name="spans">
    /// The <see cref="NormalizedSnapshotSpanCollection"/>
    /// </param>
    /// <returns>
    /// <see cref="IEnumerable{T}"/>
    /// </returns>
    public IEnumerable<ITagSpan<LinkTag>> GetTags(NormalizedSnapshotSpanCollection spans)
    {
      return this.GetTagsCore(spans);
    }

        /// <summary>
    /// Method to handle the closed event.
    /// </summary>
    /// <param name="sender">
    /// The <see cref="System.Object"/>
    /// </param>
    /// <param name="e">
    /// The <see cref="EventArgs"/>
    /// </param>
    private void OnClosed(Object sender, EventArgs e)
    {
            if (current == this)
            {
                current = null;
            }
      if (this.textView != null)
      {
        this.textView.Closed -= this.OnClosed;
        this.textView.GotAggregateFocus -= this.OnGotFocus;
        this.textView.LostAggregateFocus -= this.OnLostFocus;
        this.textView.LayoutChanged -= this.OnLayoutChanged;
      }
            AstHost.a(new EventHandler(this.OnConfigurationChanged));
            if (this.tagAggregator != null)
      {
        this.tagAggregator.Dispose();
        this.tagAggregator = null;
      }
            if(this.textBuffer != null)
            {
                this.textBuffer.ContentTypeChanged -= this.OnContentTypeChanged;
            }
      }

        private IEnumerable<ITagSpan<LinkTag>> GetTagsCore(NormalizedSnapshotSpanCollection spans)
        {
            if (!AstHost.s())
            {
                this.linkTagger.ClearCache();
                this.adornmentManager.ClearAdornments();
                yield break;
            }
            if ((spans == null) || (spans.Count == 0))
            {
                yield break;
            }
            if (this.isCSharp && !AstHost.p())
            {
                yield break;
            }
            SnapshotSpan spanSnapshot = spans[0];
            ITextSnapshot snapshot = spanSnapshot.Snapshot;
            if (snapshot == null)
            {
                yield break;
            }
            if (snapshot.TextBuffer == null)
            {
                yield break;
            }
            if (((this.textView == null) || this.textView.InLayout) || this.textView.IsClosed)
            {
                yield break;
            }
            ITextViewLineCollection lines = this.textView.TextViewLines;
            if (((lines == null) || !lines.IsValid) || (lines.Count == 0))
            {
                yield break;
            }
            foreach (ITextViewLine line in lines)
            {
                LineContext lineContext;
                if (!this.linkTagger.TryGetLinks(line, false, out lineContext))
                {
                    continue;
                }
                foreach (MarkerLink marker in lineContext.Markers)
                {
                    Nullable<SnapshotSpan> tagSpan = marker.GetSnapshotSpan(snapshot);
                    if (tagSpan.HasValue)
                    {
                        LinkTag tagData = new LinkTag(marker, line);
                        yield return new Microsoft.VisualStudio.Text.Tagging.TagSpan<LinkTag>(tagSpan.Value, tagData);
                    }
                }
            }
        }
    }
}
