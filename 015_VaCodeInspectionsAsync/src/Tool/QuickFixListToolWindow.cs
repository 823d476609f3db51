/*
 * Hosts the quick-fix tool window and routes its toolbar and shell commands to one of two back
 * ends: the p/w results pane when the p/w server is initialized, or the quick-fix list control
 * otherwise. The window subscribes to VaPWClangPkg.PWServerStateChanged, and on each change it
 * moves to the main thread to recompute the caption and hide or show the shell toolbar.
 * QueryStatus and Exec implement IOleCommandTarget: they first map the standard next/previous
 * location commands onto the package's own ids, then read PwResults once and pick the matching
 * back end for status or execution. Static helpers locate the already-created window, so code
 * outside the window can trigger the same toggles and fix actions. OnClose sets a closed flag,
 * unsubscribes and cleans up the toolbar handler and the control.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using VSConstants = Microsoft.VisualStudio.VSConstants;
using Microsoft.VisualStudio.OLE.Interop;
using EnvDTE;
using System.Windows.Controls;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// The shell identifies this tool window type by this GUID, so changing it makes it a different
    /// window as far as the shell is concerned.
    /// </summary>
    [Guid("7596d730-9cee-4469-82fe-7b050d3477e5")]
    public class QuickFixListToolWindow : ToolWindowPane, IOleCommandTarget
    {
        /// <summary>
        /// Holds both the list view and pwResultsControl; it is internal so the static helpers and
        /// the viewModel property can reach it through GetToolWindow.
        /// </summary>
        internal readonly Controls.QuickFixListControl _quickFixListControl;
        private readonly ToolbarButtonsHandler _buttonsHandler;
        /// <summary>
        /// Null means the toolbar state is not known yet, so the first ShowShellToolbar call never
        /// stops at its no-change check (null == true is false).
        /// </summary>
        private bool? _toolbarShown;
        /// <summary>
        /// Set in OnClose; a rescan queued on the dispatcher checks it and does nothing once the
        /// window has closed.
        /// </summary>
        private bool _closed;
        internal const string AttentionPrefix = "❗";
        /// <summary>
        /// Kept so ApplyPWMode can rebuild the caption with the attention prefix when the title
        /// changes between p/w and normal text.
        /// </summary>
        private bool _attention;

        public QuickFixListToolWindow() : base(null)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            Caption = CurrentTitle;
            BitmapResourceID = 301;
            BitmapIndex = 1;

            // The same control instance is the window content and the target of every non-p/w
            // command below.
            _quickFixListControl = new Controls.QuickFixListControl();
            Content = _quickFixListControl;

            _quickFixListControl.quickFixListView.SelectionChanged +=
                (sender, e) => UpdateUI();

            // The handler is given SetButtonTooltip as a callback; it is cleaned up in OnClose and
            // rescanned whenever the toolbar is shown again.
            _buttonsHandler = new ToolbarButtonsHandler(this, SetButtonTooltip, false);
            // Asks the shell to create the package's toolbar for this window; OnToolBarAdded runs
            // once that toolbar exists.
            ToolBar = new CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, (int)PkgCmdIDList.toolbarVA);
            ToolBarLocation = (int)VSTWT_LOCATION.VSTWT_TOP;

            // Unsubscribed in OnClose, so a closed window no longer reacts to server state
            // changes.
            VaPWClangPkg.PWServerStateChanged += OnPWServerStateChanged;
        }

        // --- VA|Clang P/W -----------------------------------------------------

        private void OnPWServerStateChanged(object sender, EventArgs e)
        {
            // The event may be raised off the UI thread, while ApplyPWMode throws unless it runs
            // on the UI thread, so the work is switched to the main thread first; the task is not
            // awaited.
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    ApplyPWMode();
                });
        }

        /// <summary>
        /// Called after server state changes, when the window is created and when its toolbar is
        /// added; the toolbar is hidden whenever PWOwnsWindow is true.
        /// </summary>
        internal void ApplyPWMode()
        {
            // Main-thread only
            ThreadHelper.ThrowIfNotOnUIThread();
            Caption = (_attention ? AttentionPrefix : "") + CurrentTitle;
            ShowShellToolbar(!PWOwnsWindow);
        }

        private void ShowShellToolbar(bool show)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (_toolbarShown == show)
                return; // no change

            // Before the window has a frame there is nothing to act on; _toolbarShown is left as
            // is, so a later call from OnToolWindowCreated or OnToolBarAdded tries again.
            if (!(Frame is IVsWindowFrame frame))
                return;

            try
            {
                // The recorded state changes only when the host was obtained and the call went
                // through; if an exception is thrown it is logged and _toolbarShown keeps its old
                // value, so the next call retries.
                if (!ErrorHandler.Failed(frame.GetProperty((int)__VSFPROPID2.VSFPROPID_ToolbarHost, out var obj))
                        && obj is IVsToolWindowToolbarHost host)
                {
                    var guid = PkgGuids.guidVaCodeInspectionsCmdSet;
                    host.ShowHideToolbar(ref guid, (uint)PkgCmdIDList.toolbarVA, show ? 1 : 0);
                    _toolbarShown = show;

                    // If we re-enabled the toolbar, re-publish our command statuses so
                    // shell icons and availability (e.g. "Disabled") are correct.
                    if (show)
                        RescanToolbarButtons();
                }
            }
            catch(Exception ex)
            {
                Logger.Log(ex);
            }
        }

        // Re-evaluate the shell toolbar buttons once the toolbar has been created.
        private void RescanToolbarButtons()
        {
            // BeginInvoke returns at once and the rescan runs later at Background priority, so
            // _closed is checked again inside in case the window closed in between; exceptions are
            // logged instead of escaping the dispatcher.
            var ctrl = _quickFixListControl;
            if (ctrl == null || _buttonsHandler == null)
                return;

            ctrl.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                if (_closed)
                    return;
                try { _buttonsHandler.Rescan(); }
                catch (Exception ex) { Logger.Log(ex); }
            }));
        }

        /// <summary>
        /// True when any of five package states holds, including the failure states (target
        /// disabled, locked elsewhere, API mismatch, crashed), not only a running server; PwResults
        /// requires initialization alone, so in a failure state the toolbar is hidden but commands
        /// still use the list control.
        /// </summary>
        private static bool PWOwnsWindow
            => VaPWClangPkg.IsPWServerInitialized
            || VaPWClangPkg.IsCurrentTargetDisabled
            || VaPWClangPkg.IsPWLockedByAnotherInstance
            || VaPWClangPkg.IsPWApiMismatch
            || VaPWClangPkg.IsPWServerCrashed;

        /// <summary>
        /// Static so callers can read the title that fits the current server state without a window
        /// instance.
        /// </summary>
        internal static string CurrentTitle
            => PWOwnsWindow
            ? Resources.ToolWindowTitlePW : Resources.ToolWindowTitle;

        internal static string CurrentCommandText
            => PWOwnsWindow
            ? Resources.ToolWindowCommandTextPW : Resources.ToolWindowCommandText;

        /// <summary>
        /// Rebuilds a Next/Prev button tooltip with the current key binding. For example, "Next
        /// Issue (X)" is cut back to "Next Issue", mapped to Edit.GoToNextLocation, and a first
        /// binding "Global::F8" yields "Next Issue (F8)". Cutting at the first '(' keeps repeated
        /// calls from piling up shortcuts.
        /// </summary>
        private void SetButtonTooltip(Button btn)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (!(btn.ToolTip is string tooltip))
                return;
            var bracketIndex = tooltip.IndexOf('(');
            if (bracketIndex >= 0)
                tooltip = tooltip.Substring(0, bracketIndex).TrimEnd();

            string commandName = null;
            // Any other tooltip returns here and keeps its original text, because the trimmed text
            // is written back only when a binding is found.
            if (tooltip.Contains("Next"))
                commandName = "Edit.GoToNextLocation";
            else if (tooltip.Contains("Prev"))
                commandName = "Edit.GoToPrevLocation";
            else
                return;

            var dte = Package.GetGlobalService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE)) as DTE;
            var command = dte?.Commands.Item(commandName);
            // Only the first binding of the command is used; a null DTE or command leaves the
            // tooltip unchanged.
            if (command?.Bindings is object[] bindings && bindings.Length > 0)
            {
                var binding = bindings[0] as string;
                if (!string.IsNullOrWhiteSpace(binding))
                {
                    // The text after "::" is the key chord; a binding without "::" leaves the
                    // tooltip unchanged.
                    var startIndex = binding.IndexOf("::");
                    if (startIndex >= 0)
                    {
                        binding = binding.Substring(startIndex + 2);
                        btn.ToolTip = $"{tooltip} ({binding})";
                    }
                }
            }
       }
        // ----------------------------------------------------------------------

        public override void OnToolWindowCreated()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            base.OnToolWindowCreated();
            (GetService(typeof(IVsTrackSelectionEx)) as IVsTrackSelectionEx)?.OnElementValueChange(6 /* SEID_ResultList */, 0, this);
            // Runs after the frame exists, so ShowShellToolbar can now reach the toolbar host.
            ApplyPWMode();
            UpdateUI();
        }

        /// <summary>
        /// If the p/w side owns the window, ApplyPWMode then sees false differ from true and hides
        /// the toolbar; otherwise true equals true and nothing is done.
        /// </summary>
        public override void OnToolBarAdded()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            base.OnToolBarAdded();
            _toolbarShown = true;   // the shell toolbar now exists and is visible
            ApplyPWMode();          // our toolbar-hiding decision has a toolbar to act on now
        }

        protected override void OnClose()
        {
            // Indicate that the toolbar visibility and button statuses cannot longer be managed
            _closed = true;

            // Unsubscribing and cleaning up after setting _closed leaves any queued rescan or
            // later state change with nothing left to act on.
            VaPWClangPkg.PWServerStateChanged -= OnPWServerStateChanged;
            _buttonsHandler?.Cleanup();
            _quickFixListControl?.Cleanup();
            base.OnClose();
        }

        public void UpdateUI()
        {
            _quickFixListControl?.UpdateUI();
        }

        // --- VA|Clang P/W routing ---------------------------------------------

        // The p/w results pane while the p/w process is up; null in legacy mode.
        private PW.IPWResultsCommands PwResults
        {
            get
            {
                // Null also when the control has no results pane; QueryStatus and Exec read this
                // once per call so every check in that call uses the same back end.
                if (!VaPWClangPkg.IsPWServerInitialized)
                    return null;
                return _quickFixListControl?.pwResultsControl;
            }
        }

        /// <summary>
        /// Inspections count as available when VA is enabled and either built-in inspections are on
        /// or the p/w server is initialized.
        /// </summary>
        private static bool InspectionsAvailable
            => Settings.VaEnabled
            && (Settings.EnableCodeInspections || VaPWClangPkg.IsPWServerInitialized);

        /// <summary>
        /// Only the first command in prgCmds is examined and updated; each handled case sets
        /// SUPPORTED and then may add ENABLED, LATCHED or INVISIBLE.
        /// </summary>
        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            // Copied to a local so standard ids can be remapped without altering prgCmds.
            uint cmdID = prgCmds[0].cmdID;
            // Treat the standard next/previous location commands as equivalent to the custom VA commands
            if (pguidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
            {
                switch ((VSConstants.VSStd97CmdID)cmdID)
                {
                    case VSConstants.VSStd97CmdID.NextLocation: cmdID = PkgCmdIDList.gotoNextLocation; break;
                    case VSConstants.VSStd97CmdID.PreviousLocation: cmdID = PkgCmdIDList.gotoPrevLocation; break;
                    // Other standard commands are reported unsupported so the shell asks other
                    // targets.
                    default: return VSConstants.OLECMDERR_E_NOTSUPPORTED;
                }
            }
            else if (pguidCmdGroup != PkgGuids.guidVaCodeInspectionsCmdSet)
                return VSConstants.OLECMDERR_E_UNKNOWNGROUP;

            var pw = PwResults;
            switch (cmdID)
            {
                case PkgCmdIDList.gotoNextLocation:
                case PkgCmdIDList.gotoPrevLocation:
                    prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                    // In list mode the null-conditional count comparison is false when the
                    // control, view or items are missing, so the command stays disabled.
                    if (InspectionsAvailable && (pw != null ? pw.HasVisibleItems
                            : _quickFixListControl?.quickFixListView?.Items?.Count > 0))
                        prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                    break;
                case PkgCmdIDList.reparseCurrentFile:
                    prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                    // With p/w only VA must be enabled; otherwise reparse is offered only when
                    // automatic reparsing will not happen, e.g. AutoReparse on,
                    // AutoReparseOnBattery off and running on battery gives enabled.
                    if (pw != null ? Settings.VaEnabled
                        : (Settings.VaEnabled && Settings.EnableCodeInspections &&
                            (!Settings.AutoReparse || (!Settings.AutoReparseOnBattery && SystemPower.OnBattery))))
                        prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                    break;
                case PkgCmdIDList.trackItemFile:
                    prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                    if (InspectionsAvailable)
                        prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                    // LATCHED makes the shell show the toggle as checked.
                    if (pw != null ? pw.TrackFile : _quickFixListControl.TrackCaret)
                        prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_LATCHED;
                    break;

                case PkgCmdIDList.showCurrentFileOnly:
                    // With p/w the filter is always enabled; without it the result depends on the
                    // issues-in-headers feature flag and setting.
                    if (pw != null)
                    {
                        prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED | (uint)OLECMDF.OLECMDF_ENABLED;
                        if (pw.OnlyCurrentFile)
                            prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_LATCHED;
                    }
                    else if (Settings.EnableIssuesInHeadersFeature)
                    {
                        if (Settings.EnableIssuesInHeaders)
                        {
                            prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                            if (Settings.VaEnabled && Settings.EnableCodeInspections)
                                prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                            if (_quickFixListControl.ShowCurrentFileOnly)
                                prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_LATCHED;
                        }
                        else
                        {
                            // Feature present but setting off: the button is shown but stays
                            // disabled.
                            prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                        }
                    }
                    else
                    {
                        // With the feature flag off the button is hidden altogether.
                        prgCmds[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
                    }
                    break;
                // This command has no p/w branch; its state always comes from the list control.
                case PkgCmdIDList.scopeToChecker:
                    if (Settings.EnableIssuesInHeadersFeature)
                    {
                        if (Settings.EnableIssuesInHeaders)
                        {
                            prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                            if (_quickFixListControl.QuickFixScopeToChecker)
                                prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_LATCHED;
                            if (_quickFixListControl.QuickFixScopeToCheckerCanEnable)
                                prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                        }
                        else
                        {
                            prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                        }
                    }
                    else
                    {
                        prgCmds[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
                    }
                    break;
                case PkgCmdIDList.quickFixApplySelected:
                    prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                    if (pw != null ? pw.CanApplySelected : _quickFixListControl.QuickFixApplySelectedCanEnable)
                        prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                    break;
                case PkgCmdIDList.quickFixApplyAll:
                    prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                    if (pw != null ? pw.CanApplyAll : _quickFixListControl.QuickFixApplyAllCanEnable)
                        prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                    break;
                // Both checker-set commands are enabled by settings alone, with no p/w branch.
                case PkgCmdIDList.quickFixSetCurrentSet:
                case PkgCmdIDList.quickFixSetListAvailableSets:
                    prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                    if (Settings.VaEnabled && Settings.EnableCodeInspections)
                        prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                    break;

                default:
                    return VSConstants.OLECMDERR_E_NOTSUPPORTED;
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Repeats QueryStatus's mapping of standard ids, then runs the command on the back end
        /// that PwResults selects.
        /// </summary>
        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Treat the standard next/previous location commands as equivalent to the custom VA commands
            if (pguidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
            {
                switch ((VSConstants.VSStd97CmdID)nCmdID)
                {
                    case VSConstants.VSStd97CmdID.NextLocation: nCmdID = PkgCmdIDList.gotoNextLocation; break;
                    case VSConstants.VSStd97CmdID.PreviousLocation: nCmdID = PkgCmdIDList.gotoPrevLocation; break;
                    default: return VSConstants.OLECMDERR_E_NOTSUPPORTED;
                }
            }
            else if (pguidCmdGroup != PkgGuids.guidVaCodeInspectionsCmdSet)
                return VSConstants.OLECMDERR_E_UNKNOWNGROUP;

            var pw = PwResults;
            switch (nCmdID)
            {
                case PkgCmdIDList.gotoNextLocation:
                    // The list-control path calls the control without a null check.
                    if (pw != null) pw.GotoNextItem(); else _quickFixListControl.GotoNextItem();
                    break;
                case PkgCmdIDList.gotoPrevLocation:
                    if (pw != null) pw.GotoPrevItem(); else _quickFixListControl.GotoPrevItem();
                    break;
                case PkgCmdIDList.reparseCurrentFile:
                    if (pw != null) pw.ReparseCurrentFile();
                    else OnQuickFixReparseClick();
                    break;
                case PkgCmdIDList.trackItemFile:
                    if (pw != null) pw.TrackFile = !pw.TrackFile;
                    else _quickFixListControl.TrackCaret = !_quickFixListControl.TrackCaret;
                    break;

                case PkgCmdIDList.showCurrentFileOnly:
                    if (pw != null) pw.OnlyCurrentFile = !pw.OnlyCurrentFile;
                    else if (Settings.EnableCodeInspections)
                        OnQuickFixShowCurrentFileOnlyClick();
                    break;
                case PkgCmdIDList.scopeToChecker:
                    if (Settings.EnableCodeInspections)
                        OnQuickFixScopeToCheckerClick();
                    break;
                case PkgCmdIDList.quickFixApplySelected:
                    if (pw != null) pw.ApplySelectedFixes();
                    else if (Settings.EnableCodeInspections)
                        OnQuickFixApplySelectedClick();
                    break;
                case PkgCmdIDList.quickFixApplyAll:
                    if (pw != null) pw.ApplyAllFixes();
                    else if (Settings.EnableCodeInspections)
                        OnQuickFixApplyAllClick();
                    break;

                // One command serves both directions: with pvaOut it returns the current set name
                // as a VARIANT, otherwise a non-empty string in pvaIn selects a new set; when both
                // are given, only the query runs.
                case PkgCmdIDList.quickFixSetCurrentSet:
                    if (pvaOut != IntPtr.Zero)
                    {
                        Marshal.GetNativeVariantForObject(QuickFixCatalog.GetCurrentlySelectedCheckersSet(), pvaOut);
                    }
                    else if (pvaIn != IntPtr.Zero)
                    {
                        if (Marshal.GetObjectForNativeVariant(pvaIn) is string newSetName && !string.IsNullOrEmpty(newSetName))
                        {
                            QuickFixCatalog.SetCurrentlySelectedCheckersSet(newSetName);
                        }
                    }
                    break;
                // Only answers queries; pvaIn is ignored.
                case PkgCmdIDList.quickFixSetListAvailableSets:
                    if (pvaOut != IntPtr.Zero)
                    {
                        Marshal.GetNativeVariantForObject(QuickFixCatalog.GetAvailableCheckerSets(), pvaOut);
                    }
                    break;

                default:
                    return VSConstants.OLECMDERR_E_NOTSUPPORTED;
            }

            return VSConstants.S_OK;
        }

        internal void SetAttentionCaption(bool attention)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Stored so a later ApplyPWMode keeps the prefix on its recomputed caption.
            _attention = attention;
            Caption = attention ? AttentionPrefix + CurrentTitle : CurrentTitle;
        }
        // Gets the tool window if it has been created
        public static QuickFixListToolWindow GetToolWindow()
        {
            var package = VaCodeInspectionsPackage.Instance as Package;
            // Passing false means the window is never created here; the result is null until the
            // shell has created it, and id 0 selects the single instance.
            return package?.FindToolWindow(typeof(QuickFixListToolWindow), 0, false) as QuickFixListToolWindow;
        }

        /// <summary>
        /// Null when the window or its control does not exist, so callers must expect null.
        /// </summary>
        internal static ViewModels.QuickFixControlViewModel viewModel
            => GetToolWindow()?._quickFixListControl?._viewModel;

        // Updates the debug tabs of the view model on its UI thread.
        public static void DebugTabsUpdate(string @params, string yaml, string stdout, string stderr)
        {
            var vm = viewModel;
            // Marshals the update to the view model's UI thread, so callers on any thread can pass
            // results in; nothing happens without a window.
            vm?.RunOnUIThread(() => vm?.DebugTabsUpdate(@params, yaml, stdout, stderr));
        }

        // ----- UI commands exposed as static ---

        private static PW.IPWResultsCommands PwResultsOf(QuickFixListToolWindow wnd)
        {
            // Static counterpart of PwResults for callers that hold no window instance; a null
            // window also yields null.
            if (!VaPWClangPkg.IsPWServerInitialized || wnd == null)
                return null;
            return wnd._quickFixListControl?.pwResultsControl;
        }

        public static void OnQuickFixShowCurrentFileOnlyClick(object sender = null, EventArgs e = null)
        {
            var wnd = GetToolWindow();
            var pw = PwResultsOf(wnd);
            // Toggles the p/w filter when that pane is active; otherwise toggles the control's
            // filter, and does nothing if no window exists.
            if (pw != null) { pw.OnlyCurrentFile = !pw.OnlyCurrentFile; return; }
            var ctrl = wnd?._quickFixListControl;
            if (ctrl != null)
                ctrl.ShowCurrentFileOnly = !ctrl.ShowCurrentFileOnly;
        }

        public static void OnQuickFixReparseClick(object sender = null, EventArgs e = null)
        {
            var pw = PwResultsOf(GetToolWindow());
            if (pw != null) { pw.ReparseCurrentFile(); return; }
            // Unlike the other helpers, reparse still runs through BufferListener when the window
            // has not been created.
            BufferListener.ReparseCommand(sender, e);
        }

        public static void OnQuickFixScopeToCheckerClick(object sender = null, EventArgs e = null)
        {
            var ctrl = GetToolWindow()?._quickFixListControl;
            if (ctrl != null)
                ctrl.QuickFixScopeToChecker = !ctrl.QuickFixScopeToChecker;
        }

        public static void OnQuickFixApplySelectedClick(object sender = null, EventArgs e = null)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var wnd = GetToolWindow();
            var pw = PwResultsOf(wnd);
            if (pw != null) { pw.ApplySelectedFixes(); return; }
            // Reuses the control's menu click handler with null arguments; without a window
            // nothing happens.
            if (wnd != null) wnd._quickFixListControl?.MenuItemApply_OnClick(null, null);
        }

        public static void OnQuickFixApplyAllClick(object sender = null, EventArgs e = null)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var wnd = GetToolWindow();
            var pw = PwResultsOf(wnd);
            if (pw != null) { pw.ApplyAllFixes(); return; }
            // Same routing as apply-selected, but applies every fix.
            if (wnd != null) wnd._quickFixListControl?.MenuItemApplyAll_OnClick(null, null);
        }
    }
}
