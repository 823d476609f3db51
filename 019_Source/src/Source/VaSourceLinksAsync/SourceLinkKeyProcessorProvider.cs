/*
 * A MEF-exported key processor provider for code views in the primary document and embedded peek
 * roles, ordered after the named command chain node. For each view it creates a tag aggregator of
 * LinkTag and wraps it in a ContextMenuKeyProcessor.
 */
#region Using Directives

using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

#endregion

namespace DradaVia.SourceLinks
{
  [Order(After = "CommandChainNode2VA")]
  [ContentType("code")]
  [TextViewRole("EMBEDDED_PEEK_TEXT_VIEW")]
  [TextViewRole("PRIMARYDOCUMENT")]
  [Export(typeof(IKeyProcessorProvider))]
  [Name("KeyProcessor/VisualAssistSourceLinks")]
  internal sealed class SourceLinkKeyProcessorProvider : IKeyProcessorProvider
  {
    [Import]
    internal IViewTagAggregatorFactoryService TagAggregatorFactory = null;

    public KeyProcessor GetAssociatedProcessor(IWpfTextView wpfTextView)
    {
        // Throws when called off the UI thread, and the package is initialized before any
        // aggregator is created.
        Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("GetAssociatedProcessor");
        HwPackage.EnsureInitialized();
        // Returning null means the view gets no key processor, which happens when the view or the
        // imported factory is missing, or no aggregator is created.
        if (wpfTextView == null || TagAggregatorFactory == null) return null;
        ITagAggregator<LinkTag> aggregator = TagAggregatorFactory.CreateTagAggregator<LinkTag>(wpfTextView);
        if (aggregator == null) return null;
        return new ContextMenuKeyProcessor(wpfTextView, aggregator);
    }
  }
}
