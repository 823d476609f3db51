/*
 * Opaque 47-byte value type, native C++ class, flagged UnsafeValueType for overrun checks.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x0000002F)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeBuffer47
{
    private long _data;
}
