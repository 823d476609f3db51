using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using DradaVia.VaDebuggerTools.SpotTheSymbol.Controls;

namespace DradaVia.VaDebuggerTools.SpotTheSymbol
{
    // The Spot The Symbol tool window, written after SymbolsExplorerToolWindow.
    [Guid("5c0b9e21-7d3a-4f6e-b8c4-2a1d9e0f7b36")]
    public class STSToolWindow : ToolWindowPane
    {
        internal STSControl sts;

        public STSToolWindow() : base(null)
        {
            this.Caption = StringResources.GetSpotTheSymbolWindowTitle();
            this.BitmapResourceID = 301;
            this.BitmapIndex = 1;
            sts = new STSControl(VaDebuggerToolsPackage.me);
            Content = sts;
        }

        protected override void Dispose(bool disposing)
        {
            (Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SVsShellDebugger)) as IVsDebugger).UnadviseDebugEventCallback(sts);
            sts = null;
            if (Content is IDisposable)
                (Content as IDisposable).Dispose();
            Content = null;
            base.Dispose(disposing);
        }

        public static void ShowAction(Package p)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowAction));
            var w = p.FindToolWindow(typeof(STSToolWindow), 0, true) as STSToolWindow;
            if (w == null || w.Frame == null)
                throw new NotSupportedException(StringResources.GetCanNotCreateWindow());
            ErrorHandler.ThrowOnFailure((w.Frame as IVsWindowFrame).Show());
        }
    }
}
