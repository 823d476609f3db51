using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

#pragma warning disable CA1502 // Avoid excessive complexity - Need it bigger due to uncertainty of VS API

namespace DradaVia.VisualAssist
{
    /// <summary>
    /// Export a <see cref="IMouseProcessorProvider"/>, which returns an instance of the 
    /// <see cref="VaMouseProcessor"/> class for spell checking 
    /// </summary>
    /// <remarks>
    /// This mouse processor implements the standard WPF interface: <see cref="IMouseProcessor"/>
    /// </remarks>
    [Export(typeof(IMouseProcessorProvider))]
    [ContentType("any")]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    [TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
    [Name("vax_mouseprocessor")]
    [Order(Before = "VisualStudioMouseProcessor")]
    internal sealed class VaMouseProcessorProvider : IMouseProcessorProvider
    {
        #region IViewTaggerProvider

        /// <summary>
        /// Import the view tag aggregator factory service so that we can create buffer tag aggregators.
        /// </summary>
        [Import]
        internal IViewTagAggregatorFactoryService tagAggregatorFactory = null;

        #endregion

        public IMouseProcessor GetAssociatedProcessor(IWpfTextView textView)
        {
            if (null != textView && null != tagAggregatorFactory)
            {
                var viewTagger = tagAggregatorFactory.CreateTagAggregator<VaErrorTag>(textView);
                if (null != viewTagger)
                {
                    return new VaMouseProcessor(textView, viewTagger);
                }
            }

            return null;
        }
    }
}
