/*
 * Tags an unrecognized symbol by marker id only, so its error text is always empty.
 */
namespace DradaVia.VisualAssist
{
    internal sealed class VaSyntaxErrorTag : VaErrorTag
    {
		internal VaSyntaxErrorTag(int nMarkerId) : base(nMarkerId, "", "VA Syntax Error", "Unrecognized symbol. Alt+G to jump to a guess, see a list of several, or let IntelliSense try.")
        {
        }
    }
}
