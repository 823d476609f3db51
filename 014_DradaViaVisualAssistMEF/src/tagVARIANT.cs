/*
 * Opaque 24-byte value type; the declared Size pads past its single long.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000018)]
[NativeCppClass]
internal struct tagVARIANT
{
    private long _data;
}
