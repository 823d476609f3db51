/*
 * Opaque 72-byte value type in the ATL namespace, marked as a native C++ class.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ATL
{
    [StructLayout(LayoutKind.Sequential, Size = 0x00000048)]
    [NativeCppClass]
    internal struct CAtlComModule
    {
        private long _data;
    }
}
