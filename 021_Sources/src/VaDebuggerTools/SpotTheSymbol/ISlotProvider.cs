namespace DradaVia.VaDebuggerTools.SpotTheSymbol
{
    internal interface ISlotProvider<T>
    {
        [System.Runtime.CompilerServices.SpecialName]
        int SlotCount();
        T GetSlot(int index);
    }
}
