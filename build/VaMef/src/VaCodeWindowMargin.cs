// Stand-in for VA's navigation bar above the editor (drawn by the native core, not in the tree): the plainest form
// VaTextViewMargin needs, holding the view host and the alignment the core asked for.
using Microsoft.VisualStudio.Text.Editor;

namespace DradaVia.VisualAssist.NavBar
{
    internal sealed class VaCodeWindowMargin
    {
        private IWpfTextViewHost host;

        private VaCodeWindowMargin(IWpfTextViewHost host)
        {
            this.host = host;
        }

        internal static VaCodeWindowMargin Create(IWpfTextViewHost host, int align)
        {
            return align == 0 ? null : new VaCodeWindowMargin(host);
        }

        internal void Focus()
        {
            host?.TextView.VisualElement.Focus();
        }

        internal void Cleanup(IWpfTextViewHost host)
        {
            if (ReferenceEquals(this.host, host))
                this.host = null;
        }
    }
}
