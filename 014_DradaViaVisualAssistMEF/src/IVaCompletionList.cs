/*
 * Enumerable completion list exposing its item count, lookup by text and indexed access.
 */
using System.Collections;

namespace DradaVia.VisualAssist.MEF
{
    public interface IVaCompletionList : IEnumerable
    {
        int Count { get; }
        int FindItem(string text);
        object GetItem(int index);
    }
}
