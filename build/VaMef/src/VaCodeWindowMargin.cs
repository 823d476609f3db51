// VA's navigation bar container (the bar itself is drawn by the native core, not in the tree), in its plainest form:
// VaTextViewMargin makes one per view on focus. It makes a child window at the view's top in the window hosting the
// view and hands it with the view's IVsTextView to the core (VaManagedService.SetMiniHelpContainer); the core draws
// its bar into it. Cleanup hands 0 and destroys the window.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;

namespace DradaVia.VisualAssist.NavBar
{
    internal sealed class VaCodeWindowMargin
    {
        private const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000, WS_CLIPSIBLINGS = 0x04000000;
        private const int SW_HIDE = 0, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;

        private IWpfTextViewHost host;
        private IVsTextView view;
        private IntPtr hwnd;

        private VaCodeWindowMargin(IWpfTextViewHost host, IVsTextView view, IntPtr parent)
        {
            this.host = host;
            this.view = view;
            this.hwnd = CreateWindowEx(0, "Static", null, WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS, 0, 0, 0, 0, parent, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }

        // align 0: the core shows no bar for this view; the margin sits in the Top container, so the bar goes on top.
        internal static VaCodeWindowMargin Create(IWpfTextViewHost host, int align)
        {
            if (align == 0)
                return null;
            HwndSource source = PresentationSource.FromVisual(host.HostControl) as HwndSource;
            IVsEditorAdaptersFactoryService adapters = (ServiceProvider.GlobalProvider.GetService(typeof(SComponentModel)) as IComponentModel)?.GetService<IVsEditorAdaptersFactoryService>();
            IVsTextView view = adapters?.GetViewAdapter(host.TextView);
            if (source == null || view == null)
                return null;
            VaCodeWindowMargin margin = new VaCodeWindowMargin(host, view, source.Handle);
            margin.Place(null, EventArgs.Empty);
            host.HostControl.LayoutUpdated += margin.Place;
            VaManagedService.Get()?.SetMiniHelpContainer(view, margin.hwnd);
            return margin;
        }

        // One text line high across the view's top; hidden while the view is not shown (another document tab).
        private void Place(object sender, EventArgs e)
        {
            System.Windows.Controls.Control ctl = host.HostControl;
            HwndSource source = PresentationSource.FromVisual(ctl) as HwndSource;
            if (source == null || !ctl.IsVisible)
            {
                ShowWindow(hwnd, SW_HIDE);
                return;
            }
            if (GetParent(hwnd) != source.Handle)
                SetParent(hwnd, source.Handle);
            Point topLeft = ctl.PointToScreen(new Point(0, 0));
            Point bottomRight = ctl.PointToScreen(new Point(ctl.ActualWidth, host.TextView.LineHeight));
            POINT p = new POINT { x = (int)topLeft.X, y = (int)topLeft.Y };
            ScreenToClient(source.Handle, ref p);
            SetWindowPos(hwnd, IntPtr.Zero, p.x, p.y, (int)(bottomRight.X - topLeft.X), (int)(bottomRight.Y - topLeft.Y), SWP_NOZORDER | SWP_NOACTIVATE | SWP_SHOWWINDOW);
        }

        internal void Focus()
        {
            host?.TextView.VisualElement.Focus();
        }

        internal void Cleanup(IWpfTextViewHost host)
        {
            if (this.host != null)
                this.host.HostControl.LayoutUpdated -= Place;
            VaManagedService.Get()?.SetMiniHelpContainer(view, IntPtr.Zero);
            DestroyWindow(hwnd);
            this.host = null;
            hwnd = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int x, y; }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int width, int height, int flags);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hwnd, int cmd);

        [DllImport("user32.dll")]
        private static extern IntPtr GetParent(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr hwnd, IntPtr parent);

        [DllImport("user32.dll")]
        private static extern bool ScreenToClient(IntPtr hwnd, ref POINT point);
    }
}
