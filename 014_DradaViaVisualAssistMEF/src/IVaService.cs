/*
 * Public opaque 8-byte value type marked as a native C++ class, one long wide.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000008)]
[NativeCppClass]
public struct IVaService
{
    private long _data;
}
