/*
 * Opaque 96-byte value type; the declared Size pads past its single 8-byte field.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ATL
{
    [StructLayout(LayoutKind.Sequential, Size = 0x00000060)]
    [NativeCppClass]
    internal struct CAtlBaseModule
    {
        private long _data;
    }
}
