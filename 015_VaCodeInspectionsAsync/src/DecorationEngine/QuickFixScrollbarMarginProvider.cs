using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Editor;
using TelvoVan.VaCodeInspections.Controls;

namespace TelvoVan.VaCodeInspections {
    abstract class QuickFixScrollbarMarginProvider : IWpfTextViewMarginProvider {
        public const string MarginName = "QuickFixScrollbarMargin";

        [Import]
        internal IViewTagAggregatorFactoryService ViewTagAggregatorFactoryService;

        public abstract IWpfTextViewMargin CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer);
    }

    [Name("QuickFixScrollbarMargin2013")]
    [Export(typeof(IWpfTextViewMarginProvider))]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    [Order(Before = "OverviewErrorMargin")]
    [MarginContainer(PredefinedMarginNames.VerticalScrollBar)]
    [ContentType("C/C++")]
    [Order(Before = "OverviewSourceImageMargin")] //left of the layout box
    [Order(Before = "OverviewMarkMargin")] //left of the bookmarks
    [Order(After = "OverviewChangeTrackingMargin")] //right of the change bar
    sealed class QuickFixScrollbarMarginProvider2013 : QuickFixScrollbarMarginProvider {
        // Microsoft.VisualStudio.ErrorHandler.Assembily.GetName().Version returns the correct major version as well.
        public override IWpfTextViewMargin CreateMargin(IWpfTextViewHost textViewHost, IWpfTextViewMargin parentMargin) {
            if (typeof(ErrorHandler).Assembly.GetName().Version.Major < 12)  
                return null; //Don't patch package on old VS version (VS 2012)
            if (textViewHost?.TextView == null)
                return null; //not a real text view
            if (ViewTagAggregatorFactoryService == null)
                return null; //MEF imports failed

            VaCodeInspectionsPackage.EnsureLoaded();

            IVerticalScrollBar vsb = parentMargin as IVerticalScrollBar; //C# is somehow unable to detect that this interface exists on VS2012+.
            if (vsb == null)
                return null;

            return QuickFixScrollbarMargin.Create(new QuickFixScrollbarMarginElement(textViewHost.TextView, vsb, this));
        }
    }

    [Name("QuickFixScrollbarMargin2010")]
    [Order(After = PredefinedMarginNames.VerticalScrollBar)] //Put "to the left" of the scrollbar.
    [MarginContainer("VerticalScrollBarContainer")]
    [Export(typeof(IWpfTextViewMarginProvider))]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    [ContentType("C/C++")]
    sealed class QuickFixScrollbarMarginProvider2010 : QuickFixScrollbarMarginProvider {
        // Microsoft.VisualStudio.ErrorHandler.Assembily.GetName().Version returns the correct major version as well.
        public override IWpfTextViewMargin CreateMargin(IWpfTextViewHost textViewHost, IWpfTextViewMargin containerMargin) {
            if (typeof(ErrorHandler).Assembly.GetName().Version.Major >= 12)
                return null; //Don't patch package on new VS versions (VS 2013+)
            if (textViewHost?.TextView == null)
               return null; //not a real text view
            if (ViewTagAggregatorFactoryService == null)
               return null; //MEF imports failed

            VaCodeInspectionsPackage.EnsureLoaded();

            var vsb = containerMargin.GetTextViewMargin(PredefinedMarginNames.VerticalScrollBar) as IVerticalScrollBar;
            if (vsb == null)
               return null;

            return QuickFixScrollbarMargin.Create(new QuickFixScrollbarMarginElement(textViewHost.TextView, vsb, this));
        }
    }
}
