/*
 * Opaque 8-byte value type in namespace b, marked as a native C++ class.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace b
{
    [StructLayout(LayoutKind.Sequential, Size = 0x00000008)]
    [NativeCppClass]
    internal struct LanguageSupport
    {
        private long _data;
    }
}
