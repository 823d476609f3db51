/*
 * Change arguments that report their change and can be downcast with TryCast to a more specific
 * argument class implementing this interface.
 */
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.Interop
{
    public interface IVsChangeArgs
    {
        VsChange GetChange();

        [return: MarshalAs(UnmanagedType.U1)]
        bool TryCast<TObj>(out TObj result) where TObj : class, IVsChangeArgs;
    }
}
