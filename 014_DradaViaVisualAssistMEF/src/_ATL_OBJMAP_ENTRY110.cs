/*
 * Opaque 64-byte value type in the ATL namespace, marked as a native C++ class.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ATL
{
    [StructLayout(LayoutKind.Sequential, Size = 0x00000040)]
    [NativeCppClass]
    internal struct _ATL_OBJMAP_ENTRY110
    {
        private long _data;
    }
}
