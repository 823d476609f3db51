/*
 * Tags a misspelled span, passing its marker id and text to VaErrorTag with a fixed label and
 * tooltip.
 */
namespace DradaVia.VisualAssist
{
	internal sealed class VaSpellingErrorTag : VaErrorTag
    {
		internal VaSpellingErrorTag(int nMarkerId, string strErrorText) 
			: base(nMarkerId, strErrorText, "VA Spelling Error", "Right-click for spelling suggestions from Visual Assist.")
        {
        }

		public string MisspelledText { get { return sourceText; } }
    }
}
