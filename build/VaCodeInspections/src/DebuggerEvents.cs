using System;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>Follows the debugger's mode: while debugging, inspections run only if Settings.EnableWhileDebugging.</summary>
    internal static class DebuggerEvents
    {
        private static object _events; // EnvDTE.DebuggerEvents, kept referenced or DTE drops the handlers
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
            EnvDTE.DebuggerEvents events = dte.Events.DebuggerEvents;
            events.OnEnterDesignMode += OnEnterDesignMode;
            events.OnEnterRunMode += OnEnterRunMode;
            events.OnEnterBreakMode += OnEnterBreakMode;
            _events = events;
        }

        public static void Shutdown()
        {
            if (!(_events is EnvDTE.DebuggerEvents events))
                return;
            events.OnEnterDesignMode -= OnEnterDesignMode;
            events.OnEnterRunMode -= OnEnterRunMode;
            events.OnEnterBreakMode -= OnEnterBreakMode;
            _events = null;
        }

        private static void OnEnterDesignMode(dbgEventReason reason) => SetDebugging(false);

        private static void OnEnterRunMode(dbgEventReason reason) => SetDebugging(true);

        private static void OnEnterBreakMode(dbgEventReason reason, ref dbgExecutionAction executionAction) => SetDebugging(true);

        internal static void SetDebugging(bool debugging)
        {
            if (_debugging == debugging)
                return;
            _debugging = debugging;
            ModeChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
