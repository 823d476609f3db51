/*
 * Opaque 8-byte value type marked as a native C++ class, one long wide.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000008)]
[NativeCppClass]
internal struct NativeBuffer8
{
    private long _data;
}
