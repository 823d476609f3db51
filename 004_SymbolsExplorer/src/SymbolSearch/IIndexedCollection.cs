/*
 * Declares a minimal read-only contract: an item count plus access to items by position.
 */
namespace DradaVia.VaDebuggerTools.SpotTheSymbol;

internal interface IIndexedCollection<T>
{
    int Count { get; }

    T GetItem(int index);
}
