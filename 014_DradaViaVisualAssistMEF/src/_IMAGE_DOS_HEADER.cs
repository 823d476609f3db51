/*
 * Opaque 64-byte value type, native C++ class, flagged UnsafeValueType for overrun checks.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000040)]
[NativeCppClass]
[UnsafeValueType]
internal struct _IMAGE_DOS_HEADER
{
    private short _data;
}
