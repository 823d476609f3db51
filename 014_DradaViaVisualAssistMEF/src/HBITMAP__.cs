/*
 * Opaque 4-byte value type marked as a native C++ class, one int wide.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000004)]
[NativeCppClass]
internal struct HBITMAP__
{
    private int _data;
}
