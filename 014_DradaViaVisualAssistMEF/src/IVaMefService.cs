/*
 * IUnknown-based COM interface fixed by its GUID; with PreserveSig both methods return an HRESULT
 * instead of throwing, and GetEditorColor passes text as null-terminated UTF-16.
 */
using System;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.MEF
{
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0A96D396-D366-4C26-A55B-6803D5FC7226")]
    public interface IVaMefService
    {
        [PreserveSig] int GetEditorColor([MarshalAs(UnmanagedType.LPWStr)] string text, out uint pColor);
        [PreserveSig] int OpenWPFOptionsDialog(IntPtr arg);
    }
}
