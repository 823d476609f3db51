/*
 * Abstract base for MEF margin providers that share the margin name and an imported tag aggregator
 * factory; subclasses build the margin in CreateMargin.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;

namespace TelvoVan.VaCodeInspections
{
    internal abstract class QuickFixScrollbarMarginProvider : IWpfTextViewMarginProvider
    {
        /// <summary>
        /// The same name that QuickFixScrollbarMargin.GetTextViewMargin answers to.
        /// </summary>
        public const string MarginName = "QuickFixScrollbarMargin";
        [Import]
        internal IViewTagAggregatorFactoryService ViewTagAggregatorFactoryService;

        public abstract IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer);
    }
}
