/*
 * Public opaque 8-byte value type marked as a native C++ class and exempt from CLS compliance
 * checks.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.Interop
{
    [StructLayout(LayoutKind.Sequential, Size = 0x00000008)]
    [CLSCompliant(false)]
    [NativeCppClass]
    public struct VaInteropService
    {
        private long _data;
    }
}
