/*
 * Opaque 80-byte value type, native C++ class, flagged UnsafeValueType for overrun checks.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000050)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeBuffer80
{
    private long _data;
}
