/*
 * Opaque 12-byte value type; the declared Size pads past its single int.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x0000000C)]
[NativeCppClass]
internal struct NativeBuffer12
{
    private int _data;
}
