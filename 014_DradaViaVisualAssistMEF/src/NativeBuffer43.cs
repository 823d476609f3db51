/*
 * Opaque 43-byte value type, native C++ class, flagged UnsafeValueType for overrun checks.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x0000002B)]
[NativeCppClass]
[UnsafeValueType]
internal struct NativeBuffer43
{
    private long _data;
}
