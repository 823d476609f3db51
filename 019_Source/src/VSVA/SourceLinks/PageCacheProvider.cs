namespace DradaVia.SourceLinks
{
  using Microsoft.VisualStudio.Text;
  using Microsoft.VisualStudio.Text.Classification;
  using Microsoft.VisualStudio.Text.Editor;
  using Microsoft.VisualStudio.Text.Outlining;
  using Microsoft.VisualStudio.Text.Tagging;
  using Microsoft.VisualStudio.Utilities;
  using System.ComponentModel.Composition;


  /// <summary>
  /// Class to handle associating the link tagger with a text view.
  /// </summary>
  /// <remarks>
  /// This class implements the <see cref="IViewTaggerProvider"/> interface.
  /// </remarks>
  [TagType(typeof(LinkTag))]
  [Export(typeof(IViewTaggerProvider))]
  [ContentType("any")]
  internal sealed class PageCacheProvider : IViewTaggerProvider
  {
    /// <summary>
    /// Holds the <see cref="IViewTagAggregatorFactoryService"/>.
    /// </summary>
    [Import]
    internal IViewTagAggregatorFactoryService viewTagAggregatorFactory;

    /// <summary>
    /// Holds the <see cref="IBufferTagAggregatorFactoryService"/>. 
    /// </summary>
    [Import]
    internal IBufferTagAggregatorFactoryService bufferTagAggregatorFactory;

    /// <summary>
    /// Holds the <see cref="IEditorFormatMap"/> service.
    /// </summary>
    [Import]
    internal IEditorFormatMapService editorFormatMapService;

    /// <summary>
    /// Holds the <see cref="IOutliningManager"/>.
    /// </summary>
    [Import]
    internal IOutliningManagerService outliningManagerService;

    /// <summary>
    /// Holds the VA_SourceLinks_Ardornment <see cref="AdornmentLayerDefinition"/>.
    /// </summary>
    [Export(typeof(AdornmentLayerDefinition))]
    [Name("VA_SourceLinks_Ardornment")]
    [Order(After="TextMarker")]
    [TextViewRole("DOCUMENT")]
    internal AdornmentLayerDefinition adornmentLayer;

    /// <summary>
    /// Method to create a <see cref="ITagger{T}"/>.
    /// </summary>
    /// <typeparam name="T">
    /// The <see cref="Object"/>
    /// </typeparam>
    /// <param name="textView">
    /// The <see cref="ITextView"/>
    /// </param>
    /// <param name="textBuffer">
    /// The <see cref="ITextBuffer"/>
    /// </param>
    /// <returns>
    /// The <see cref="ITagger{T}"/>
    /// </returns>
    public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer textBuffer) where T: ITag
    {
      if (((this.outliningManagerService == null) || (this.bufferTagAggregatorFactory == null) || (this.viewTagAggregatorFactory == null)) || (textView.TextBuffer != textBuffer))
      {
        return null;
      }
      if (!textView.Roles.Contains("PRIMARYDOCUMENT") && !textView.Roles.Contains("EMBEDDED_PEEK_TEXT_VIEW"))
      {
        return null;
      }
      return (textView.Properties.GetOrCreateSingletonProperty<PageCache>(() => new PageCache(textView, textBuffer, this.bufferTagAggregatorFactory.CreateTagAggregator<IClassificationTag>(textBuffer), this.editorFormatMapService.GetEditorFormatMap(textView), this.outliningManagerService.GetOutliningManager(textView)))) as ITagger<T>;
    }
  }
}
