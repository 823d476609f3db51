/*
 * Exports through MEF a user-visible editor format named "VA Spelling Error" that draws text red,
 * so it can appear among the editor's font and color settings.
 */
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows.Media;

namespace DradaVia.VisualAssist
{
    [UserVisible(true)]
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Spelling Error")]
    internal class VaSpellingErrorFormatDefinition : EditorFormatDefinition
    {
		public VaSpellingErrorFormatDefinition()
        {
            this.ForegroundColor = Colors.Red;
            // Users can change the foreground only, not the background.
            this.BackgroundCustomizable = false;
            this.DisplayName = "VA Spelling Error";
        }
    }
}
