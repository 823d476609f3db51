/*
 * Opaque 36-byte value type, a native C++ class, flagged UnsafeValueType for overrun checks.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000024)]
[NativeCppClass]
[UnsafeValueType]
internal struct _s__RTTIBaseClassDescriptor
{
    private int _data;
}
