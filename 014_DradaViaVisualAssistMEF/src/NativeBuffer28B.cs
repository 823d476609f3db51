/*
 * Opaque 28-byte value type; the declared Size pads past its single int.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x0000001C)]
[NativeCppClass]
internal struct NativeBuffer28B
{
    private int _data;
}
