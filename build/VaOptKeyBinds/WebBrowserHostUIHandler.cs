using System;
using System.Reflection;
using System.Windows.Navigation;
using mshtml;

namespace VaOptKeyBinds.COMInterop
{
  // Hosts the help pages of a WPF WebBrowser: script errors, context menu and DPI awareness as set.
  internal class WebBrowserHostUIHandler : IDocHostUIHandler
  {
    private const int S_OK = 0, S_FALSE = 1, E_NOTIMPL = unchecked((int)0x80004001);
    private const uint DOCHOSTUIFLAG_NO3DBORDER = 0x4, DOCHOSTUIFLAG_DPI_AWARE = 0x40000000;
    private System.Windows.Controls.WebBrowser webBrowser;

    public bool ScriptErrorsSuppressed { get; set; }
    public bool IsWebBrowserContextMenuEnabled { get; set; }
    public bool DPIAware { get; set; }

    public WebBrowserHostUIHandler (System.Windows.Controls.WebBrowser wb)
    {
      webBrowser = wb;
      webBrowser.Navigating += WebBrowser_Navigating;
      webBrowser.LoadCompleted += WebBrowser_LoadCompleted;
    }

    private void WebBrowser_Navigating (object sender, NavigatingCancelEventArgs e)
    {
      // IWebBrowser2.Silent keeps script error dialogs away
      object ax = typeof(System.Windows.Controls.WebBrowser).GetProperty("AxIWebBrowser2", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(webBrowser);
      ax?.GetType().InvokeMember("Silent", BindingFlags.SetProperty, null, ax, new object[] { ScriptErrorsSuppressed });
    }

    private void WebBrowser_LoadCompleted (object sender, NavigationEventArgs e)
    {
      (webBrowser.Document as ICustomDoc)?.SetUIHandler(this);
    }

    public int ShowContextMenu (uint dwID, IntPtr ppt, object pcmdtReserved, object pdispReserved) { return IsWebBrowserContextMenuEnabled ? S_FALSE : S_OK; }
    public int GetHostInfo (ref DOCHOSTUIINFO pInfo)
    {
      pInfo.dwFlags |= DOCHOSTUIFLAG_NO3DBORDER | (DPIAware ? DOCHOSTUIFLAG_DPI_AWARE : 0);
      return S_OK;
    }
    public int ShowUI (uint dwID, IntPtr pActiveObject, IntPtr pCommandTarget, IntPtr pFrame, IntPtr pDoc) { return S_FALSE; }
    public int HideUI () { return S_OK; }
    public int UpdateUI () { return S_OK; }
    public int EnableModeless (int fEnable) { return S_OK; }
    public int OnDocWindowActivate (int fActivate) { return S_OK; }
    public int OnFrameWindowActivate (int fActivate) { return S_OK; }
    public int ResizeBorder (IntPtr prcBorder, IntPtr pUIWindow, int fRameWindow) { return S_OK; }
    public int TranslateAccelerator (IntPtr lpMsg, ref Guid pguidCmdGroup, uint nCmdID) { return S_FALSE; }
    public int GetOptionKeyPath (out string pchKey, uint dw) { pchKey = null; return S_FALSE; }
    public int GetDropTarget (IntPtr pDropTarget, out IntPtr ppDropTarget) { ppDropTarget = IntPtr.Zero; return E_NOTIMPL; }
    public int GetExternal (out object ppDispatch) { ppDispatch = null; return S_FALSE; }
    public int TranslateUrl (uint dwTranslate, IntPtr pchURLIn, out IntPtr ppchURLOut) { ppchURLOut = IntPtr.Zero; return S_FALSE; }
    public int FilterDataObject (IntPtr pDO, out IntPtr ppDORet) { ppDORet = IntPtr.Zero; return S_FALSE; }
  }
}
