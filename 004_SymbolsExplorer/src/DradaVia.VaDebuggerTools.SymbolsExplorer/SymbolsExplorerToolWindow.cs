/*
 * Visual Studio tool window pane that hosts an ExploreControl as its WPF content. ShowAction asks
 * the package for the pane, creating it when needed, and shows its frame. It then focuses the
 * control and refreshes it. Dispose disposes the hosted content and clears it before disposing the
 * base pane.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows;
using System.Windows.Controls;
using DradaVia.VaDebuggerTools.SymbolsExplorer;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
    [Guid("83b46a86-47e9-440a-a7be-47f8c3efda3c")]
    public class SymbolsExplorerToolWindow : ToolWindowPane
    {
        protected ExploreControl Explorer;

        public SymbolsExplorerToolWindow() : base(null)
        {
            this.Caption = StringResources.GetSymbolsWindowTitle();

            this.BitmapResourceID = 301;
            this.BitmapIndex = 1;

            Explorer = new ExploreControl();

            Content = Explorer;
        }

        protected override void Dispose(bool disposing)
        {
            Explorer = null;

            // Content is disposed only if it implements IDisposable, and it is cleared either way.
            if (Content != null)
            {
                if (Content is IDisposable)
                {
                    (Content as IDisposable).Dispose();
                }
                Content = null;
            }

            base.Dispose(disposing);
        }

        public static void ShowAction(Microsoft.VisualStudio.Shell.Package p)
        {
            // Throws when called off the UI thread.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowAction));

            // Instance id 0 with create set to true returns the existing pane or creates it, so
            // repeated calls reach the same window.
            SymbolsExplorerToolWindow toolWindow = p.FindToolWindow(
                typeof(SymbolsExplorerToolWindow),
                0,
                true) as SymbolsExplorerToolWindow;

            if ((null == toolWindow) || (null == toolWindow.Frame))
            {
                throw new NotSupportedException(StringResources.GetCanNotCreateWindow());
            }

            IVsWindowFrame windowFrame = (IVsWindowFrame)toolWindow.Frame;

            ErrorHandler.ThrowOnFailure(windowFrame.Show());
            if (toolWindow != null && toolWindow.Explorer != null)
            {
                toolWindow.Explorer.Focus();
                // Runs after the frame is shown, so the control is refreshed every time the window
                // is opened through this action.
                toolWindow.Explorer.UpdateControls();
            }
        }
    }
}
