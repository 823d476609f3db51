/*
 * Supplies a mouse processor for primary document and embedded peek views, ordered ahead of the
 * standard Visual Studio one. For each view it loads the package, aggregates LinkTag tags over the
 * view, and passes them to SourceLinkMouseProcessor with an adapter through which it shows tooltip
 * content over a tracking span.
 */
namespace DradaVia.SourceLinks
{
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Adornments;
    using Microsoft.VisualStudio.Text.Editor;
    using Microsoft.VisualStudio.Text.Tagging;
    using Microsoft.VisualStudio.Utilities;

    [Export(typeof(IMouseProcessorProvider))]
    [Name("MouseProcessor/VisualAssistSourceLinks")]
    [ContentType("any")]
    [Order(Before = "VisualStudioMouseProcessor")]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    [TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
    internal sealed class SourceLinkMouseProcessorProvider : IMouseProcessorProvider
    {
        [Import]
        internal IViewTagAggregatorFactoryService tagAggregatorFactory = null;

        [Import]
        internal IToolTipService toolTipService = null;

        public IMouseProcessor GetAssociatedProcessor(IWpfTextView textView)
        {
            HwPackage.EnsurePackageLoaded();     // Required to avoid errors due to lazy loading.
            ITagAggregator<LinkTag> hwTagAggregator = tagAggregatorFactory.CreateTagAggregator<LinkTag>(textView);
            // If the tooltip service was not imported, the adapter wraps null and shows nothing.
            return new SourceLinkMouseProcessor(textView, hwTagAggregator, new ToolTipPresenter(toolTipService?.CreatePresenter(textView, new ToolTipParameters(true))));
        }

        private class ToolTipPresenter : SourceLinkMouseProcessor.ILinkPresenter
        {            
            private IToolTipPresenter m_tooltipProvider;
            public ToolTipPresenter(IToolTipPresenter provider)
            {
                m_tooltipProvider = provider;
            }

            public void Show(ITrackingSpan tSpan, object content)
            {
                // StartOrUpdate takes a list of content items, so the single object is wrapped in
                // an array.
                m_tooltipProvider?.StartOrUpdate(tSpan, new[] { content });
            }            
        }
                
    }
}
