// Stands in for the Microsoft.mshtml interop assembly (not served): the few MSHTML COM declarations VA's code uses.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace mshtml
{
  // the document's default dispinterface (DispHTMLDocument)
  [ComImport, Guid("3050F55F-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface HTMLDocument
  {
    [DispId(1087)] IHTMLElementCollection getElementsByTagName (string v);
  }

  [ComImport, Guid("3050F21F-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface IHTMLElementCollection : IEnumerable
  {
    [DispId(-4)] new IEnumerator GetEnumerator ();
  }

  [ComImport, Guid("3050F1FF-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface IHTMLElement
  {
    [DispId(-2147417610)] object getAttribute (string strAttributeName, int lFlags);
  }

  [ComImport, Guid("3050F3F0-98B5-11CF-BB82-00AA00BDCE0B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface ICustomDoc
  {
    void SetUIHandler (IDocHostUIHandler pUIHandler);
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct DOCHOSTUIINFO
  {
    public uint cbSize, dwFlags, dwDoubleClick;
    public IntPtr pchHostCss, pchHostNS;
  }

  [ComImport, Guid("BD3F23C0-D43E-11CF-893B-00AA00BDCE1A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IDocHostUIHandler
  {
    [PreserveSig] int ShowContextMenu (uint dwID, IntPtr ppt, [MarshalAs(UnmanagedType.IUnknown)] object pcmdtReserved, [MarshalAs(UnmanagedType.IDispatch)] object pdispReserved);
    [PreserveSig] int GetHostInfo (ref DOCHOSTUIINFO pInfo);
    [PreserveSig] int ShowUI (uint dwID, IntPtr pActiveObject, IntPtr pCommandTarget, IntPtr pFrame, IntPtr pDoc);
    [PreserveSig] int HideUI ();
    [PreserveSig] int UpdateUI ();
    [PreserveSig] int EnableModeless (int fEnable);
    [PreserveSig] int OnDocWindowActivate (int fActivate);
    [PreserveSig] int OnFrameWindowActivate (int fActivate);
    [PreserveSig] int ResizeBorder (IntPtr prcBorder, IntPtr pUIWindow, int fRameWindow);
    [PreserveSig] int TranslateAccelerator (IntPtr lpMsg, ref Guid pguidCmdGroup, uint nCmdID);
    [PreserveSig] int GetOptionKeyPath ([MarshalAs(UnmanagedType.LPWStr)] out string pchKey, uint dw);
    [PreserveSig] int GetDropTarget (IntPtr pDropTarget, out IntPtr ppDropTarget);
    [PreserveSig] int GetExternal ([MarshalAs(UnmanagedType.IDispatch)] out object ppDispatch);
    [PreserveSig] int TranslateUrl (uint dwTranslate, IntPtr pchURLIn, out IntPtr ppchURLOut);
    [PreserveSig] int FilterDataObject (IntPtr pDO, out IntPtr ppDORet);
  }
}
