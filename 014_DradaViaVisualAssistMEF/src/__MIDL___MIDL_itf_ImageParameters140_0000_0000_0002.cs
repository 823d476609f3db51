/*
 * Opaque 20-byte value type marked as a native C++ class and as UnsafeValueType for overrun
 * checks.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000014)]
[NativeCppClass]
[UnsafeValueType]
internal struct __MIDL___MIDL_itf_ImageParameters140_0000_0000_0002
{
    private int _data;
}
