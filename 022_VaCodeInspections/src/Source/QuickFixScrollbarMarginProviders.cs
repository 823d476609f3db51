/*
 * Adds a quick-fix marker margin to the vertical scrollbar of primary C/C++ editor views. Two
 * exported providers split the work on the major version of the assembly that holds ErrorHandler,
 * and their checks are complementary, so at most one of them builds a margin for a given host.
 * Before building anything, both need a text view and ViewTagAggregatorFactoryService, and both
 * load the package. Both hand the view, the scrollbar and themselves to the same margin element.
 */
using System;
using System.ComponentModel.Composition;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace TelvoVan.VaCodeInspections
{
    // Scrollbar margin for VS 2013 and newer: placed inside the vertical scrollbar.
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("QuickFixScrollbarMargin2013")]
    [MarginContainer("VerticalScrollBar")]
    [ContentType("C/C++")]
    [TextViewRole("PRIMARYDOCUMENT")]
    [Order(After = "OverviewChangeTrackingMargin")]
    [Order(Before = "OverviewErrorMargin")]
    [Order(Before = "OverviewMarkMargin")]
    [Order(Before = "OverviewSourceImageMargin")]
    internal sealed class QuickFixScrollbarMarginProvider2013 : QuickFixScrollbarMarginProvider
    {
        /// <summary>
        /// Declared inside the VerticalScrollBar container, so parentMargin is expected to be the
        /// scrollbar itself.
        /// </summary>
        public override IWpfTextViewMargin CreateMargin(IWpfTextViewHost textViewHost, IWpfTextViewMargin parentMargin)
        {
            // Major version 12 and above is left to this provider; the 2010 provider takes
            // everything below 12, so the two never both return a margin.
            if (typeof(ErrorHandler).Assembly.GetName().Version.Major < 12)
                return null;

            if (textViewHost?.TextView == null)
                return null;

            if (ViewTagAggregatorFactoryService == null)
                return null;

            // The package must be loaded before the margin element is built, because the element
            // is constructed right after this call.
            VaCodeInspectionsPackage.EnsureLoaded();

            // Any other parent type gives a null cast, and in that case no margin is created.
            IVerticalScrollBar scrollBar = parentMargin as IVerticalScrollBar;
            if (scrollBar == null)
                return null;

            return QuickFixScrollbarMargin.Create(new Controls.QuickFixScrollbarMarginElement(textViewHost.TextView, scrollBar, this));
        }
    }



    // Scrollbar margin for versions before VS 2013: placed next to the vertical scrollbar.
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("QuickFixScrollbarMargin2010")]
    [MarginContainer("VerticalScrollBarContainer")]
    [ContentType("C/C++")]
    [TextViewRole("PRIMARYDOCUMENT")]
    [Order(After = "VerticalScrollBar")]
    internal sealed class QuickFixScrollbarMarginProvider2010 : QuickFixScrollbarMarginProvider
    {
        /// <summary>
        /// Declared inside VerticalScrollBarContainer, so the scrollbar is a sibling margin and has
        /// to be looked up by name.
        /// </summary>
        public override IWpfTextViewMargin CreateMargin(IWpfTextViewHost textViewHost, IWpfTextViewMargin containerMargin)
        {
            // The exact mirror of the check in the 2013 provider.
            if (typeof(ErrorHandler).Assembly.GetName().Version.Major >= 12)
                return null;

            if (textViewHost?.TextView == null)
                return null;

            if (ViewTagAggregatorFactoryService == null)
                return null;

            VaCodeInspectionsPackage.EnsureLoaded();

            // Returns null when the container holds no margin named "VerticalScrollBar" or when
            // that margin is not an IVerticalScrollBar.
            IVerticalScrollBar scrollBar = containerMargin.GetTextViewMargin("VerticalScrollBar") as IVerticalScrollBar;
            if (scrollBar == null)
                return null;

            return QuickFixScrollbarMargin.Create(new Controls.QuickFixScrollbarMarginElement(textViewHost.TextView, scrollBar, this));
        }
    }
}
