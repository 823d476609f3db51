/*
 * Opaque 64-byte value type marked as a native C++ class; only its size is visible.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000040)]
[NativeCppClass]
internal struct EHExceptionRecord
{
    private long _data;
}
