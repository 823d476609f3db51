/*
 * Opaque 44-byte value type in the Interop namespace, marked as a native C++ class and flagged
 * UnsafeValueType for overrun checks.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.Interop
{
    [StructLayout(LayoutKind.Sequential, Size = 0x0000002C)]
    [NativeCppClass]
    [UnsafeValueType]
    internal struct tagEditColors
    {
        private int _data;
    }
}
