using System;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using DradaVia.VaDebuggerTools.SpotTheSymbol;
using DradaVia.VaDebuggerTools.SymbolsExplorer;
using VaManagedComLib;
using Task = System.Threading.Tasks.Task;

namespace DradaVia.VaDebuggerTools
{
    // The VA Debugger Tools package: its tool windows, their commands (0x101-0x103 of CommandIds), the native
    // IVaDebuggerToolService, the current debug context (kw) and the config folder.
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(PackageGuidString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(SymbolsExplorerToolWindow))]
    [ProvideToolWindow(typeof(DebugTextAnalysisToolWindow))]
    [ProvideToolWindow(typeof(STSToolWindow))]
    public sealed class VaDebuggerToolsPackage : AsyncPackage
    {
        public const string PackageGuidString = "6f0e1c5a-3b7d-4c8e-9a21-5d4b7e8f0a13";
        public static readonly Guid CommandSet = new Guid("a4c1d2e3-5f60-4b7a-8c9d-0e1f2a3b4c5d");

        internal static VaDebuggerToolsPackage me;

        // The debug context Spot The Symbol reads from: b = program, c = thread, lk = process; a() releases them.
        internal class DebugContext
        {
            internal IDebugProgram2 b;
            internal IDebugThread2 c;
            internal IDebugProcess2 lk;

            internal void a()
            {
                foreach (object o in new object[] { c, b, lk })
                    if (o != null && Marshal.IsComObject(o))
                        Marshal.ReleaseComObject(o);
                b = null;
                c = null;
                lk = null;
            }
        }

        internal DebugContext kw;
        internal MenuCommand ld;
        private IVaDebuggerToolService tool_service;

        internal string global_config_folder
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VisualAssist");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // Tracks the debug context of the last stopping event.
        internal void a6(IDebugProgram2 program, IDebugProcess2 process, IDebugThread2 thread)
        {
            if (kw != null)
                kw.a();
            kw = new DebugContext { b = program, c = thread, lk = process };
        }

        // The native VA core's debugger tool service; null when VA is not there.
        internal IVaDebuggerToolService a(bool query)
        {
            if (tool_service == null && query)
                tool_service = GetService(typeof(IVaDebuggerToolService)) as IVaDebuggerToolService;
            return tool_service;
        }

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            me = this;
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            var mcs = await GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (mcs == null)
                return;
            mcs.AddCommand(new MenuCommand((s, e) => SymbolsExplorerToolWindow.ShowAction(this), new CommandID(CommandSet, (int)CommandIds.CommandIdOne)));
            mcs.AddCommand(new MenuCommand((s, e) => DebugTextAnalysisToolWindow.ShowAction(this), new CommandID(CommandSet, (int)CommandIds.CommandIdTwo)));
            ld = new MenuCommand((s, e) => STSToolWindow.ShowAction(this), new CommandID(CommandSet, (int)CommandIds.CommandIdThree));
            mcs.AddCommand(ld);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                SymbolsExplorer.SymbolsExplorer.instance.Exit();
                if (kw != null)
                    kw.a();
                kw = null;
                me = null;
            }
            base.Dispose(disposing);
        }
    }
}
