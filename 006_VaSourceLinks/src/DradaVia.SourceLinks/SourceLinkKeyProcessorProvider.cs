/*
 * Exported through MEF for code views in primary documents and embedded peek views, it gives each
 * such view a key processor that is paired with that view's aggregator of LinkTag tags.
 */
namespace DradaVia.SourceLinks
{
	using Microsoft.VisualStudio.Shell;
	using Microsoft.VisualStudio.Text;
	using Microsoft.VisualStudio.Text.Editor;
	using Microsoft.VisualStudio.Text.Tagging;
	using Microsoft.VisualStudio.Utilities;
	using System.ComponentModel.Composition;

	[OrderAttribute]
	[TextViewRole("PRIMARYDOCUMENT")]
	[TextViewRole("EMBEDDED_PEEK_TEXT_VIEW")]
	[Export(typeof(IKeyProcessorProvider))]
	[Name("KeyProcessor/VisualAssistSourceLinks")]
	[ContentType("code")]
	internal sealed class SourceLinkKeyProcessorProvider : IKeyProcessorProvider
	{
		/// <summary>
		/// Filled in by MEF composition, and checked for null before it is used.
		/// </summary>
		[Import]
		internal IViewTagAggregatorFactoryService tagAggregatorFactory;

		public KeyProcessor GetAssociatedProcessor(IWpfTextView wpfTextView)
		{
			// This runs before the null checks, so it happens even when no processor is returned.
			HwPackage.EnsurePackageLoaded();
			// Returning null leaves the view without a key processor from this provider.
			if (wpfTextView == null || tagAggregatorFactory == null)
				return null;

			ITagAggregator<LinkTag> tagAggregator = tagAggregatorFactory.CreateTagAggregator<LinkTag>(wpfTextView);
			if (tagAggregator == null)
				return null;

			return new AppsKeyProcessor(wpfTextView, tagAggregator);
		}
	}
}
