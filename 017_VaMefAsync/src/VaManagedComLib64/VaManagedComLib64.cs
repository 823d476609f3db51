/*
 * Declares three COM interfaces, each bound by its GUID and reached through IUnknown, that managed
 * code uses to query and drive an editor text view and a package service. PreserveSig makes every
 * method return its declared value directly instead of turning a failing HRESULT into an
 * exception, so int results must be checked by the caller. TypeIdentifier marks the interfaces as
 * embedded, type-equivalent interop types.
 */
using System.Runtime.InteropServices;

namespace VaManagedComLib64
{
    [ComImport]
    [Guid("3CB1B9C4-64DA-4386-AE26-2D25B31EAA47")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IVaManagedComService
    {
        /// <summary>
        /// The view goes in and the IUnknown pointer comes out as 64-bit integers, not marshalled
        /// interfaces, so any pointer conversion is left to the caller.
        /// </summary>
        [PreserveSig] long GetVAManagedViewIUnkPtr(long ivsTextView);
        [PreserveSig] void GetIncrediBuildVersion(out int major, out int majorRevision, out int minor, out int minorRevision, out int revision);
    }

    [ComImport]
    [Guid("0AB1A0C1-AE9E-4422-BDD2-6BAF82697536")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IVaManagedComTextView
    {
        /// <summary>
        /// Coordinates come back through out parameters in top/left order, not x/y.
        /// </summary>
        [PreserveSig] void GetWindowRect(out int top, out int left, out int bottom, out int right);
        [PreserveSig] double GetViewZoomFactor();
        [PreserveSig] void CaretScreenPos(out int top, out int left);
        /// <summary>
        /// The int result is returned unconverted and has to be checked before the out values are
        /// trusted.
        /// </summary>
        [PreserveSig] int GetPointOfLineColumn(int iLine, int iCol, out int top, out int left);
        [PreserveSig] int GetCaretTextLineHeight();
        [PreserveSig] int GetVisibleLines(out int first, out int last);
        [PreserveSig] void ReserveSpace(int top, int left, int height, int width);
        [PreserveSig] void ResetZoomFactor();
        [PreserveSig] void SetViewZoomFactor(double factor);
        [PreserveSig] int DisplayLineOnTop(int line, double vertical_distance);
        [PreserveSig] int DisplayLineOnBottom(int line, double vertical_distance);
        [PreserveSig] int LineNumberFromBufferPosition(int pos);
        [PreserveSig] int ZoomToEnsureLinesVisible(int first, int last);
        [PreserveSig] int ScrollToEnsureLinesVisible(int first, int last);
        /// <summary>
        /// The margin name is marshalled as a null-terminated UTF-16 string.
        /// </summary>
        [PreserveSig] int GetMarginWidth([In] [MarshalAs(UnmanagedType.LPWStr)] string marginName);
        [PreserveSig] int MoveCaretToScreenPos(int top, int left);
        /// <summary>
        /// These queries return a plain int, not a marshalled bool.
        /// </summary>
        [PreserveSig] int IsMouseOver();
        [PreserveSig] int IsQuickInfoActive();
        [PreserveSig] int HasBlockOrMultiSelection();
        [PreserveSig] int IsKeyboardFocusWithin();
    }


    [ComImport]
    [Guid("ED5358ED-B415-4BC5-AA68-7702BB3B8918")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [TypeIdentifier]
    public interface IVaManagedPackageService
    {
        [PreserveSig] void OnShutdown();

        /// <summary>
        /// The source-file switch is passed as an int, not a bool, and nothing is returned.
        /// </summary>
        [PreserveSig] void CollectWorkspaceInfoAsync(int requestId, [In] [MarshalAs(UnmanagedType.LPWStr)] string workspaceFileOrFolder, int collectSourceFiles);
        [PreserveSig] long GetProjectContext(int requestId, [In] [MarshalAs(UnmanagedType.LPWStr)] string projectFilePath);
        [PreserveSig] void ForceJtfInit();
    }
}
