using System;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using DradaVia.VaDebuggerTools;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer {
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    [Guid("296bd023-d8b9-443a-9941-5413f485cc98")]
    public class DebugTextAnalysisToolWindow : ToolWindowPane {
        protected DebugTextAnalysisControl textAnalysisControl;
        /// <summary>
        /// Standard constructor for the tool window.
        /// </summary>
        public DebugTextAnalysisToolWindow() :
            base(null) {

            this.Caption = ToolWindowResources.GetDebugTextAnalysisWindowTitle();

            this.BitmapResourceID = 301;
            this.BitmapIndex = 1;
            this.textAnalysisControl = new DebugTextAnalysisControl();

            this.Content = this.textAnalysisControl;
        }

        /// <summary>
        /// This function is called when the user closes the window or the hosting frame is destroyed.
        /// </summary>
        protected override void Dispose(bool disposing) {
            this.textAnalysisControl = null;
            if (this.Content != null) {
                var disposable = this.Content as IDisposable;

                if (disposable != null)
                    disposable.Dispose();

                this.Content = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Helper function to display this tool window.
        /// </summary>
        public static void ShowAction(Package p) {
            ThreadHelper.ThrowIfNotOnUIThread("ShowAction");

            var window = p.FindToolWindow(
                typeof(DebugTextAnalysisToolWindow), 0, true) as DebugTextAnalysisToolWindow;
            if (window == null || window.Frame == null) {
                throw new System.NotSupportedException(ToolWindowResources.GetCanNotCreateWindowMessage());
            }
            ErrorHandler.ThrowOnFailure(
                ((Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame)window.Frame).Show());

            if (window != null) {
                var dtaControl = window.textAnalysisControl;
                if (dtaControl != null) {
                    dtaControl.Focus();
                    dtaControl.UpdateAnalysisGui();
                }
            }
        }
    }
}
