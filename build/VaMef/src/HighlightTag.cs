using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;

namespace DradaVia.VisualAssist.Classification
{
    // The classification tag of VA's highlights (defined nowhere in the tree); BackgroundColorAdorner reads its type
    // on projection buffers.
    internal sealed class HighlightTag : ClassificationTag
    {
        public HighlightTag(IClassificationType type) : base(type) { }
    }
}
