/*
 * Two MEF-exported margin providers for C/C++ primary document views share an abstract base
 * holding the margin name and the imported view tag aggregator factory. Each checks the major
 * version of the assembly containing ErrorHandler, so at most one of them builds a margin. Below
 * 12 the 2010 provider applies and sits after the scroll bar in the scroll bar container; at 12 or
 * above the 2013 provider applies and sits inside the scroll bar among the overview margins. Both
 * return null when the view, the import or the scroll bar is missing. Otherwise they ensure the
 * package is loaded and wrap a new element in a QuickFixScrollbarMargin.
 */
using System.ComponentModel.Composition;

namespace TelvoVan.VaCodeInspections
{
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Language.Intellisense;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Editor;
    using Microsoft.VisualStudio.Text.Tagging;
    using Microsoft.VisualStudio.Utilities;
    using TelvoVan.VaCodeInspections.Controls;

    /// <summary>
    /// Export a <see cref="IWpfTextViewMarginProvider"/>, which returns an instance of the margin for the editor
    /// to use.
    /// </summary>
    abstract class QuickFixScrollbarMarginProvider : IWpfTextViewMarginProvider
    {
        /// <summary>
        /// QuickFixScrollbarMargin.GetTextViewMargin matches this name, ignoring case.
        /// </summary>
        public const string MarginName = "QuickFixScrollbarMargin";

        /// <summary>
        /// Import the view tag aggregator factory service so we can get a tag aggregator for each text view.
        /// </summary>
        [Import]
        internal IViewTagAggregatorFactoryService ViewTagAggregatorFactoryService = null;

        /// <summary>
        /// Both implementations pass the provider itself to the margin element, along with the view
        /// and the scroll bar.
        /// </summary>
        public abstract IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer);
    }

    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("QuickFixScrollbarMargin2010")]
    [ContentType("C/C++")]
    [MarginContainer(PredefinedMarginNames.VerticalScrollBarContainer)]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    [Order(After = PredefinedMarginNames.VerticalScrollBar)]
    sealed class QuickFixScrollbarMarginProvider2010 : QuickFixScrollbarMarginProvider
    {
        public override IWpfTextViewMargin CreateMargin(IWpfTextViewHost textViewHost, IWpfTextViewMargin containerMargin)
        {
            // Version 12 and above belongs to the 2013 provider: a major version of 11 continues
            // here, while 12 returns null.
            if (typeof(ErrorHandler).Assembly.GetName().Version.Major >= 12)
                return null;

            if (textViewHost == null || textViewHost.TextView == null)
                return null;

            if (ViewTagAggregatorFactoryService == null)
                return null;

            // Reached only after the version, view and import checks pass, and before the element
            // is built.
            VaCodeInspectionsPackage.EnsureLoaded();

            // Here the margin lives in the scroll bar container, so the scroll bar is looked up by
            // name as a sibling. The result is null if it is absent or not an IVerticalScrollBar.
            var scrollBar = containerMargin.GetTextViewMargin(PredefinedMarginNames.VerticalScrollBar) as IVerticalScrollBar;
            if (scrollBar == null)
                return null;

            var marginElement = new QuickFixScrollbarMarginElement(textViewHost.TextView, scrollBar, this);
            return QuickFixScrollbarMargin.Create(marginElement);
        }
    }

    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("QuickFixScrollbarMargin2013")]
    [ContentType("C/C++")]
    [MarginContainer(PredefinedMarginNames.VerticalScrollBar)]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]

    // Common placement
    [Order(After = "OverviewChangeTrackingMargin")]
    [Order(Before = "OverviewMarkMargin")]
    [Order(Before = "OverviewErrorMargin")]
    [Order(Before = "OverviewSourceImageMargin")]
    sealed class QuickFixScrollbarMarginProvider2013 : QuickFixScrollbarMarginProvider
    {
        public override IWpfTextViewMargin CreateMargin(IWpfTextViewHost textViewHost, IWpfTextViewMargin parentMargin)
        {
            // This is the mirror of the 2010 check: a major version of 12 continues here, while 11
            // returns null.
            if (typeof(ErrorHandler).Assembly.GetName().Version.Major < 12)
                return null;

            if (textViewHost == null || textViewHost.TextView == null)
                return null;

            if (ViewTagAggregatorFactoryService == null)
                return null;

            VaCodeInspectionsPackage.EnsureLoaded();

            // Here the container is the vertical scroll bar itself, so the parent margin is cast
            // directly instead of being looked up by name.
            var verticalScrollBar = parentMargin as IVerticalScrollBar;
            if (verticalScrollBar == null)
                return null;

            var marginElement = new QuickFixScrollbarMarginElement(textViewHost.TextView, verticalScrollBar, this);
            return QuickFixScrollbarMargin.Create(marginElement);
        }
    }
}
