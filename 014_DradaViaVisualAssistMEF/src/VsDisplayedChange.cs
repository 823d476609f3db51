/*
 * Opaque 32-byte value type marked as a native C++ class; only its size is visible.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000020)]
[NativeCppClass]
internal struct VsDisplayedChange
{
    private long _data;
}
