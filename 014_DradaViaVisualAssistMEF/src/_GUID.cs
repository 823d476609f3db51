/*
 * Opaque 16-byte value type, native C++ class, flagged UnsafeValueType for overrun checks.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000010)]
[NativeCppClass]
[UnsafeValueType]
internal struct _GUID
{
    private int _data;
}
