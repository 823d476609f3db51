/*
 * Opaque 72-byte value type; the declared Size pads past its single long.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000048)]
[NativeCppClass]
internal struct tagWNDCLASSW
{
    private long _data;
}
