using System;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>Follows the debugger's mode: while debugging, inspections run only if Settings.EnableWhileDebugging.</summary>
    internal static class DebuggerEvents
    {
        private static EnvDTE.DebuggerEvents _events; // kept referenced, or DTE drops the handlers
        private static bool _debugging;

        /// <summary>Raised when the debugger enters or leaves design mode.</summary>
        public static event EventHandler ModeChanged;

        public static bool EnableTool => !_debugging || Settings.EnableWhileDebugging;

        public static void Initialize(AsyncPackage package)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (!(Package.GetGlobalService(typeof(DTE)) is DTE dte))
                return;
            _debugging = dte.Debugger?.CurrentMode != dbgDebugMode.dbgDesignMode && dte.Debugger != null;
            _events = dte.Events.DebuggerEvents;
            _events.OnEnterDesignMode += OnEnterDesignMode;
            _events.OnEnterRunMode += OnEnterRunOrBreakMode;
            _events.OnEnterBreakMode += OnEnterRunOrBreakMode;
        }

        public static void Shutdown()
        {
            if (_events == null)
                return;
            _events.OnEnterDesignMode -= OnEnterDesignMode;
            _events.OnEnterRunMode -= OnEnterRunOrBreakMode;
            _events.OnEnterBreakMode -= OnEnterRunOrBreakMode;
            _events = null;
        }

        private static void OnEnterDesignMode(dbgEventReason reason) => SetDebugging(false);

        private static void OnEnterRunOrBreakMode(dbgEventReason reason, ref dbgExecutionAction executionAction) => SetDebugging(true);

        internal static void SetDebugging(bool debugging)
        {
            if (_debugging == debugging)
                return;
            _debugging = debugging;
            ModeChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
