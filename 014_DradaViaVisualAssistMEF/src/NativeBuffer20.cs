/*
 * Opaque 20-byte value type; the declared Size pads past its single int.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000014)]
[NativeCppClass]
internal struct NativeBuffer20
{
    private int _data;
}
