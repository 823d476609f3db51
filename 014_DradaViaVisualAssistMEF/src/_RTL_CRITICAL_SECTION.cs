/*
 * Opaque 40-byte value type whose only field is a long.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 0x00000028)]
[NativeCppClass]
internal struct _RTL_CRITICAL_SECTION
{
    private long _data;
}
