/*
 * Opaque 36-byte value type; the declared Size pads past its single int.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000024)]
[NativeCppClass]
internal struct _s__RTTICompleteObjectLocator2
{
    private int _data;
}
