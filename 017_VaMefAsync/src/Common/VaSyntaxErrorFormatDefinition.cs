/*
 * Exports through MEF a user-visible editor format named "VA Syntax Error" with red text, built
 * the same way as the spelling format.
 */
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;

namespace DradaVia.VisualAssist
{
    [UserVisible(true)]
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Syntax Error")]
    internal class VaSyntaxErrorFormatDefinition : EditorFormatDefinition
    {
		public VaSyntaxErrorFormatDefinition()
        {
            this.ForegroundColor = Colors.Red;
            // Users can change the foreground only; the background stays out of their settings.
            this.BackgroundCustomizable = false;
            this.DisplayName = "VA Syntax Error";
        }
    }
}
