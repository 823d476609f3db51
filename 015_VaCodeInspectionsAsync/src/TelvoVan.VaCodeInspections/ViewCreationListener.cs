/*
 * Through MEF, reacts to each new primary document view of text content. It first makes sure the
 * package is loaded, then, unless the view is null, creates a ViewListener that attaches itself to
 * that view.
 */
using System.ComponentModel.Composition;

using TelvoVan.VaCodeInspections;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace TelvoVan.VaCodeInspections {

    [Export(typeof(IWpfTextViewCreationListener))]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    [ContentType("text")]
    class ViewCreationListener : IWpfTextViewCreationListener {

        public void TextViewCreated(IWpfTextView textView) {
            // Throws when called off the UI thread, before the package load is attempted.
            ThreadHelper.ThrowIfNotOnUIThread();
            // Ensure the package is loaded.
            VaCodeInspectionsPackage.EnsureLoaded();
            if (textView == null) {
                return;
            }

            // The ViewListener registers itself in the view's Properties bag.
            new ViewListener(textView, this);
        }
    }
}
