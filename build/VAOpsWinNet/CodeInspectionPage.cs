using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using VAOpsWinNet.CodeInspections;

namespace VAOpsWinNet
{
    /// <summary>Shows a VaOpsPage of another part (its page window) inside a page of the options dialog.</summary>
    public class VaOpsPageHost : HwndHost
    {
        public VaOpsPageHost(VaOpsPageBase page)
        {
            Page = page;
        }

        public VaOpsPageBase Page { get; private set; }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            var size = RenderSize;
            Page.CreateWindow(hwndParent.Handle, Math.Max(1, (int)size.Width), Math.Max(1, (int)size.Height));
            return new HandleRef(this, Page.Handle);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(this);
            Page?.SetSize((int)(sizeInfo.NewSize.Width * dpi.DpiScaleX), (int)(sizeInfo.NewSize.Height * dpi.DpiScaleY));
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            Page?.OnPageCleanup(this, EventArgs.Empty);
            Page = null;
        }
    }

    /// <summary>The "Code Inspection" page: the page the Code Inspections package exports (ICodeInspectionsPageService).</summary>
    [PageClass(PageNames.CodeInspection, PageClassKind.GUI)]
    public class CodeInspectionPage : PageControl
    {
        private VaOpsPageHost _host;

        internal override void PageSetup(OptionsDataContext odc)
        {
            base.PageSetup(odc);
            var service = Utils.ImportService<ICodeInspectionsPageService>();
            VaOpsPageBase page = null;
            if (service != null && service.EnsurePackageLoaded())
                page = service.CreatePage();
            if (page == null)
            {
                Content = new System.Windows.Controls.TextBlock { Text = "Code Inspections package failed to load." };
                return;
            }
            Width = 600;
            Height = 480;
            Content = _host = new VaOpsPageHost(page);
        }

        protected override void OnActiveChanged(bool newValue)
        {
            base.OnActiveChanged(newValue);
            if (_host?.Page is VaOpsPageBase page)
            {
                if (newValue)
                    page.OnPageActivated(this, EventArgs.Empty);
                else
                    page.OnPageDeactivated(this, EventArgs.Empty);
            }
        }

        internal override void DialogClosed(bool result)
        {
            base.DialogClosed(result);
            if (result)
                Apply();
        }

        internal void Apply()
        {
            _host?.Page?.OnPageApply(this, EventArgs.Empty);
        }

        internal override void PageCleanup()
        {
            _host?.Dispose();
            _host = null;
            base.PageCleanup();
        }
    }
}
