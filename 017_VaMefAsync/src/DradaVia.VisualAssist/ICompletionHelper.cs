/*
 * Declares how a display string is obtained for a completion item of any type.
 */
using System.Windows.Forms;

namespace DradaVia.VisualAssist
{
    public interface ICompletionHelper<TCompletion>
    {
        string GetDisplayText(TCompletion item);
    }
}
