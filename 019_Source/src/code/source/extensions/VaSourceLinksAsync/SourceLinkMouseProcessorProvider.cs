/*
 * Supplies Visual Studio with a mouse processor for primary documents and embedded peek views of
 * any content type, placed ahead of the editor's own mouse handling. Each view gets a
 * SourceLinkMouseProcessor fed by an aggregator of LinkTag tags for that view, plus an adapter
 * that shows delivered results as tooltips.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using VaSourceLinksPluginApi;

namespace DradaVia.SourceLinks
{
	[TextViewRole("EMBEDDED_PEEK_TEXT_VIEW")]
	[TextViewRole("PRIMARYDOCUMENT")]
	[Name("MouseProcessor/VisualAssistSourceLinks")]
	[Export(typeof(IMouseProcessorProvider))]
	[Order(Before = "VisualStudioMouseProcessor")]
	[ContentType("any")]
	internal sealed class SourceLinkMouseProcessorProvider : IMouseProcessorProvider
	{
		[global::System.ComponentModel.Composition.Import]
		internal IViewTagAggregatorFactoryService viewTagAggregatorFactory;
		[global::System.ComponentModel.Composition.Import]
		internal IToolTipProviderFactory toolTipProviderFactory;
		public IMouseProcessor GetAssociatedProcessor(IWpfTextView textView)
		{
			// Creating the aggregator and processor must happen on the UI thread, so this throws
			// otherwise.
			ThreadHelper.ThrowIfNotOnUIThread("GetAssociatedProcessor");
			HwPackage.EnsureInitialized();
			ITagAggregator<LinkTag> tagAggregator = viewTagAggregatorFactory.CreateTagAggregator<LinkTag>(textView);
			// If no tooltip factory was imported, the adapter holds a null provider, and Deliver
			// then does nothing.
			return new SourceLinkMouseProcessor(textView, tagAggregator, new SourceLinkMouseProcessorProvider.ToolTipDisplayAdapter(toolTipProviderFactory?.GetToolTipProvider(textView))
		  );
		}
		private class ToolTipDisplayAdapter : SourceLinkMouseProcessor.IResultSink
		{
			private IToolTipProvider toolTipProvider;
			public ToolTipDisplayAdapter(IToolTipProvider provider)
			{
				toolTipProvider = provider;
			}

			public void Deliver(ITrackingSpan span, object content)
			{
        var provider = toolTipProvider;
        if (provider != null)
        {
          // The tooltip closes once the mouse leaves both the span's text and the tooltip content.
          provider.ShowToolTip(span, content, PopupStyles.DismissOnMouseLeaveTextOrContent);
        }
        return;
      }
		}
	}
}
