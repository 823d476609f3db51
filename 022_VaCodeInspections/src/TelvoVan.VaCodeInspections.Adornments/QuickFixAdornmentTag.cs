/*
 * Editor tag that carries one quick fix, so a tagged text span can hand its fix to consumers.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;

namespace TelvoVan.VaCodeInspections.Adornments
{
    internal class QuickFixAdornmentTag : ITag
    {
        public QuickFixAdornmentTag(IQuickFix fix)
        {
            Fix = fix;
        }

        public IQuickFix Fix { get; private set; }
    }
}
