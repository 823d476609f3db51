/*
 * Registers a user-visible marker format for source links, listed under its display name in the
 * editor's font and color settings, with a green foreground and no background colour.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.SourceLinks
{
    [Export(typeof(EditorFormatDefinition))]
    [UserVisible(true)]
    [Name("MarkerFormatDefinition/VASourceLinks")]
    internal sealed class SourceLinkMarkerFormat : MarkerFormatDefinition
    {
        public SourceLinkMarkerFormat()
        {
            this.DisplayName = "VA Source Links Marker";
            this.ZOrder = 5;
            this.BackgroundColor = null;
            this.ForegroundColor = Colors.Green;
        }
    }
}
