/*
 * Opaque 16-byte value type marked as a native C++ class; only its size is visible.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000010)]
[NativeCppClass]
internal struct _EXCEPTION_POINTERS
{
    private long _data;
}
