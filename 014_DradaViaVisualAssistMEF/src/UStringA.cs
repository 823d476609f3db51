/*
 * Opaque 16-byte value type in the Interop namespace, marked as a native C++ class.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.Interop
{
    [StructLayout(LayoutKind.Sequential, Size = 0x00000010)]
    [NativeCppClass]
    internal struct UStringA
    {
        private long _data;
    }
}
