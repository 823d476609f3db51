/*
 * Hosts a DebugTextAnalysisControl in a Visual Studio tool window pane. The constructor sets the
 * caption and icon and installs the control as content, and Dispose releases that content.
 * ShowAction finds or creates instance 0, shows its frame, then focuses the control and refreshes
 * its buttons.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
    [Guid("296bd023-d8b9-443a-9941-5413f485cc98")]
    public class DebugTextAnalysisToolWindow:ToolWindowPane
    {
        #region Window
        protected DebugTextAnalysisControl dta;
        public DebugTextAnalysisToolWindow():base(null)
        {
            base.Caption = StringResources.GetDebugTextWindowTitle();
            base.BitmapResourceID = 301;
            base.BitmapIndex = 1;
            dta = new DebugTextAnalysisControl();
            base.Content = dta;
        }
        protected override void Dispose(bool disposing)
        {
            // Clearing dta first makes ShowAction skip a control that is being disposed.
            dta = null;
            if (Content != null)
            {
                // Content is disposed only when it implements IDisposable.
                if (Content is IDisposable)
                    (Content as IDisposable).Dispose();
                Content = null;
            }
            base.Dispose(disposing);
        }
        #endregion
        public static void ShowAction(Package p)
        {
            ThreadHelper.ThrowIfNotOnUIThread("ShowAction");
            // Passing true creates the window if instance 0 does not exist yet.
            var w = p.FindToolWindow(typeof(DebugTextAnalysisToolWindow), 0, true) as DebugTextAnalysisToolWindow;
            if (w == null || w.Frame == null)
                throw new NotSupportedException(StringResources.GetCanNotCreateWindow());
            // A failing HRESULT from Show becomes an exception, so the focus and refresh steps are
            // skipped.
            ErrorHandler.ThrowOnFailure((w.Frame as IVsWindowFrame).Show());
            if (w != null && w.dta != null)
            {
                w.dta.Focus();
                w.dta.RefreshButtonStates();
            }
        }
    }
}
