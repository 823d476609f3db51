/*
 * Hosts the quick-fix list control as a shell tool window and routes the window's toolbar and
 * standard navigation commands to it. The constructor sets caption, icon, content and toolbar, and
 * hooks list selection to UpdateUI. The shell then calls OnToolBarAdded and OnToolWindowCreated,
 * which apply the Pair Workflow mode to caption and toolbar visibility. QueryStatus and Exec share
 * one mapping: Next/Previous Location from the standard group become the package's next/previous
 * commands. Each command is then answered by a Pair Workflow results object when PwResults yields
 * one, or else by the list control. Static helpers find the open window so menu handlers can act
 * on it, and OnClose marks it closed so deferred toolbar work stops.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio;
using System.Windows.Controls;
using TelvoVan.VaCodeInspections.Controls;
using ComDesign = System.ComponentModel.Design;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// The shell identifies this tool window type by this GUID.
    /// </summary>
    [Guid("7596d730-9cee-4469-82fe-7b050d3477e5")]
    public class QuickFixListToolWindow : ToolWindowPane, IOleCommandTarget  // VSIP SDK
    {
        internal readonly QuickFixListControl              _quickFixListControl;
        /// <summary>
        /// Keeps toolbar buttons in sync; it is given SetButtonTooltip so button tooltips can be
        /// rewritten with key bindings.
        /// </summary>
        private readonly  ToolbarButtonsHandler?           _buttonsHandler;
        /// <summary>
        /// Null until the toolbar state is first known; ShowShellToolbar compares against it to
        /// skip redundant show or hide calls.
        /// </summary>
        private           bool?                            _toolbarShown;
        /// <summary>
        /// Set in OnClose so background toolbar rescans queued earlier do nothing.
        /// </summary>
        private           bool                             _closed;
        /// <summary>
        /// Put in front of the caption while the window asks for attention.
        /// </summary>
        internal const    string                           AttentionPrefix = "❗";
        private           bool                             _attention;
        /// <summary>
        /// Frame property id used to fetch the toolbar host from the window frame.
        /// </summary>
        private const     int                              ToolbarHostPropertyId = -5008;

        public QuickFixListToolWindow() : base(null)  // VSIP SDK
        {
            Caption = CurrentTitle;  // VSIP SDK

            BitmapResourceID   = 301;  // VSIP SDK
            BitmapIndex        = 1;   // VSIP SDK

            // Our tool window content
            _quickFixListControl = new QuickFixListControl();
            Content              = _quickFixListControl; // VSIP SDK

            // Any selection change re-evaluates the list control's UI state.
            _quickFixListControl.quickFixListView.SelectionChanged += (sender, e) => UpdateUI();

            // Shared sync logic handling the button icons changes
            _buttonsHandler = new ToolbarButtonsHandler(this, SetButtonTooltip, false);

            // Toolbar menu id 0x1012 in the package command set; ShowShellToolbar uses the same id
            // to show or hide it.
            ToolBar = new ComDesign.CommandID(PkgGuids.guidVaCodeInspectionsCmdSet, (int)0x1012);

            ToolBarLocation = (int)VSTWT_LOCATION.VSTWT_TOP;
        }

        // Applies the current Pair Workflow state: changes window title and caption, shows/hides toolbar.
        internal void ApplyPWMode()
        {
            // Rebuilds the caption from the attention flag, so a mode switch keeps a pending
            // attention prefix.
            Caption = (_attention ? AttentionPrefix : "") +  CurrentTitle;
            ShowShellToolbar(!PWOwnsWindow);
        }

        private void ShowShellToolbar(bool show)
        {
            // A null never equals a bool here, so the first call always proceeds; later calls with
            // an unchanged value return early.
            if (_toolbarShown == show)
                return;

            // Without a frame, e.g. before the shell sites the window, nothing happens and
            // _toolbarShown stays as it was, so a later call tries again.
            if (!(Frame is IVsWindowFrame frame))
                return;

            try
            {
                // Returns silently if the property fetch fails or does not yield a toolbar host.
                if (ErrorHandler.Failed(frame.GetProperty(ToolbarHostPropertyId, out var toolbarHost)) || !(toolbarHost is IVsToolWindowToolbarHost toolbarHost3))
                    return;

                // Copied to a local because ShowHideToolbar takes the GUID by ref.
                Guid guid = PkgGuids.guidVaCodeInspectionsCmdSet;
                toolbarHost3.ShowHideToolbar(ref guid, 0x1012, show ? 1 : 0);  // 0x1012: ID of the tool window's toolbar
                // Recorded only after the shell call returns; an exception leaves the old state so
                // the next call retries.
                _toolbarShown = show;
                if (show)
                    RescanToolbarButtons();
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }

        // After the toolbar is shown, the buttons are rescanned in the background.
        private void RescanToolbarButtons()
        {
            var dispatcher = _quickFixListControl?.Dispatcher;
            if (dispatcher == null || _buttonsHandler == null)
                return;

            // Queued at background priority, so the rescan waits for higher-priority dispatcher
            // work after the toolbar appears; failures are logged, not thrown.
            dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // The window may have closed between queuing and running.
                if (_closed)
                    return;
                try
                {
                    _buttonsHandler.Rescan();
                }
                catch (Exception ex)
                {
                    Logger.Log(ex);
                }
            }));
        }

        // Whether the open Quick Fix window was adopted by Pair Workflow.
        private static bool PWOwnsWindow => false;

        /// <summary>
        /// Title and command text switch to the Pair Workflow resources when PWOwnsWindow is true.
        /// </summary>
        internal static string CurrentTitle         => PWOwnsWindow ? Resources.ToolWindowTitlePW       : Resources.ToolWindowTitle;
        internal static string CurrentCommandText   => PWOwnsWindow ? Resources.ToolWindowCommandTextPW : Resources.ToolWindowCommandText;

        // Look up command db for correct tooltip (with shortcut)
        private void SetButtonTooltip(Button btn)
        {
            // Only string tooltips are rewritten.
            if (!(btn.ToolTip is string toolTip))
                return;
            // Strips any earlier shortcut suffix from the local text before a new one is appended,
            // so repeated calls don't stack them; e.g. "Next Issue (F8)" becomes "Next Issue".
            int i = toolTip.IndexOf('(');
            if (i >= 0)
                toolTip = toolTip.Substring(0, i).TrimEnd();
            string? cmdName = null;
            // Buttons are matched by the words Next or Prev in their tooltip; any other button
            // keeps its tooltip.
            if (toolTip.Contains("Next"))
                cmdName = "Edit.GoToNextLocation";
            else if (toolTip.Contains("Prev"))
                cmdName = "Edit.GoToPrevLocation";
            else
                return;
            // If the DTE, the command, a binding or the "::" separator is missing, the button's
            // tooltip is left exactly as it was.
            var commands = (Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE)?.Commands;
            var command = commands?.Item(cmdName, -1);
            // Only the first binding is used; bindings are "scope::keys" strings, so "Text
            // Editor::Ctrl+F8" turns the tooltip into "Next Issue (Ctrl+F8)".
            if (command?.Bindings is object[] bindings)
            {
                if (bindings.Length > 0 && bindings[0] is string binding && !string.IsNullOrWhiteSpace(binding))
                {
                    int j = binding.IndexOf("::");
                    if (j >= 0)
                    {
                        binding = binding.Substring(j + 2);
                        btn.ToolTip = $"{toolTip} ({binding})";
                    }
                }
            }
        }

        /// <summary>
        /// Registers the window with selection tracking as the result list element, which the
        /// shell's Next/Previous Location commands use. It then applies mode and UI state once the
        /// frame exists.
        /// </summary>
        public override void OnToolWindowCreated()  // VSIP SDK
        {
            base.OnToolWindowCreated();     // VSIP SDK

            var trackSelection = GetService(typeof(IVsTrackSelectionEx)) as IVsTrackSelectionEx;  // VSIP SDK
            trackSelection?.OnElementValueChange((uint)VSConstants.VSSELELEMID.SEID_ResultList, 0, this);

            ApplyPWMode();
            UpdateUI();
        }

        public override void OnToolBarAdded()   // VSIP SDK
        {
            base.OnToolBarAdded();
            // Set before ApplyPWMode so that ShowShellToolbar(true) becomes a no-op and only a
            // hide goes through to the shell.
            _toolbarShown = true;  // The shell just created the toolbar with the window
            ApplyPWMode();
        }

        protected override void OnClose()
        {
            // Set first so background rescans queued before cleanup exit early.
            _closed = true;
            _buttonsHandler?.Cleanup();
            _quickFixListControl?.Cleanup();
            base.OnClose();
        }

        // IOleCommandTarget Interface -------------------------------------------

        // Update UI items according to avaliability of buttons
        public void UpdateUI()
        {
            _quickFixListControl?.UpdateUI();
        }

        // Pair Workflow results that commands would be routed to; none in this build.
        private TelvoVan.VaCodeInspections.PW.IPWResultsCommands? PwResults =>
            null;

        /// <summary>
        /// Shared gate for commands that need both VA and code inspections on.
        /// </summary>
        private static bool InspectionsAvailable => Settings.VaEnabled && Settings.EnableCodeInspections;

        /// <summary>
        /// Answers only for the first entry of prgCmds, setting OLECMDF flags: 1 supported, 2
        /// enabled, 4 latched, 16 invisible.
        /// </summary>
        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            var cmdID = prgCmds[0].cmdID;
            // Standard Next/Previous Location are mapped to the package ids so they share the same
            // status rules; other standard commands are not claimed.
            if (pguidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
            {
                // Standard command (usually from menu bar)
                switch ((VSConstants.VSStd97CmdID)cmdID)
                {
                    case VSConstants.VSStd97CmdID.NextLocation: cmdID = PkgCmdIDList.cmdidVaQuickFixNext; break;
                    case VSConstants.VSStd97CmdID.PreviousLocation: cmdID = PkgCmdIDList.cmdidVaQuickFixPrev; break;
                    default: return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
                }
            }
            else if (pguidCmdGroup != PkgGuids.guidVaCodeInspectionsCmdSet)
                return (int)Constants.OLECMDERR_E_UNKNOWNGROUP;

            var pw = PwResults;
            switch (cmdID)
            {
                case PkgCmdIDList.cmdidVaQuickFixPrev:
                case PkgCmdIDList.cmdidVaQuickFixNext:
                    prgCmds[0].cmdf = 1;  // 1: supported
                    if (InspectionsAvailable)
                    {
                        // Enabled only with at least one item; a null list or items collection
                        // makes the lifted comparison false.
                        bool hasItems = pw != null ? pw.HasVisibleItems
                                                   : _quickFixListControl?.quickFixListView?.Items?.Count > 0;
                        if (hasItems)
                            prgCmds[0].cmdf |= 2;  // 2: enabled
                    }
                    break;

                case PkgCmdIDList.cmdidVaReparseCurrentFile:
                    prgCmds[0].cmdf = 1;
                    // With Pair Workflow results, reparse needs only VA enabled. Otherwise it also
                    // needs inspections, and either automatic reparse off or battery-skipping on
                    // while on battery. E.g. AutoReparse on, AutoReparseOnBattery off and on
                    // battery gives enabled.
                    if (pw != null
                        ? Settings.VaEnabled
                        : Settings.VaEnabled && Settings.EnableCodeInspections && (!Settings.AutoReparse || (!Settings.AutoReparseOnBattery && SystemPower.OnBattery)))
                    {
                        prgCmds[0].cmdf |= 2;
                    }
                    break;

                case PkgCmdIDList.cmdidVaQuickFixTrackCaret:
                    prgCmds[0].cmdf = 1;
                    if (InspectionsAvailable)
                        prgCmds[0].cmdf |= 2;
                    // The latched state mirrors the current track setting whether or not the
                    // command is enabled.
                    if (pw != null ? pw.TrackFile : _quickFixListControl.TrackCaret)
                        prgCmds[0].cmdf |= 4;
                    break;

                case PkgCmdIDList.cmdidVaQuickFixShowCurrentFileOnly:
                    if (pw != null)
                    {
                        prgCmds[0].cmdf = 1 | 2;
                        if (pw.OnlyCurrentFile)
                            prgCmds[0].cmdf |= 4;  // 4: latched (checked)
                    }
                    else if (Settings.EnableIssuesInHeadersFeature)
                    {
                        if (Settings.EnableIssuesInHeaders)
                        {
                            prgCmds[0].cmdf = 1;
                            if (Settings.VaEnabled && Settings.EnableCodeInspections)
                                prgCmds[0].cmdf |= 2;
                            if (_quickFixListControl.ShowCurrentFileOnly)
                                prgCmds[0].cmdf |= 4;
                        }
                        else
                            prgCmds[0].cmdf = 1;
                    }
                    else
                        prgCmds[0].cmdf = 1 | 16;  // supported, but invisible
                    break;

                // Same visibility rule as show-current-file-only, but the enabled state comes from
                // the list control instead of global settings.
                case PkgCmdIDList.cmdidVaQuickFixScopeToChecker:
                    if (Settings.EnableIssuesInHeadersFeature)
                    {
                        if (Settings.EnableIssuesInHeaders)
                        {
                            prgCmds[0].cmdf = 1;
                            if (_quickFixListControl.QuickFixScopeToChecker)
                                prgCmds[0].cmdf |= 4;
                            if (_quickFixListControl.QuickFixScopeToCheckerCanEnable)
                                prgCmds[0].cmdf |= 2;
                        }
                        else
                            prgCmds[0].cmdf = 1;
                    }
                    else
                        prgCmds[0].cmdf = 1 | 16;  // supported, but invisible
                    break;

                case PkgCmdIDList.cmdidVaQuickFixApplySelected:
                    prgCmds[0].cmdf = 1;
                    if (pw != null ? pw.CanApplySelected : _quickFixListControl.QuickFixApplySelectedCanEnable)
                        prgCmds[0].cmdf |= 2;
                    break;

                case PkgCmdIDList.cmdidVaQuickFixApplyAll:
                    prgCmds[0].cmdf = 1;
                    if (pw != null ? pw.CanApplyAll : _quickFixListControl.QuickFixApplyAllCanEnable)
                        prgCmds[0].cmdf |= 2;
                    break;

                case PkgCmdIDList.cmdidVaQuickFixCheckerSet:
                case PkgCmdIDList.cmdidVaQuickFixCheckerSetList:
                    prgCmds[0].cmdf = 1;  // always visible
                    if (Settings.VaEnabled && Settings.EnableCodeInspections)
                        prgCmds[0].cmdf |= 2;
                    break;

                default:
                    return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
            }
            // Reached for every handled command; unhandled ids have already returned NOTSUPPORTED.
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Applies the same command mapping as QueryStatus, then runs the command on the Pair
        /// Workflow results when present, else on the list control or the shared handlers.
        /// </summary>
        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (pguidCmdGroup == typeof(VSConstants.VSStd97CmdID).GUID)
            {
                // Standard command (usually from menu bar)
                switch ((VSConstants.VSStd97CmdID)nCmdID)
                {
                    case VSConstants.VSStd97CmdID.NextLocation: nCmdID = PkgCmdIDList.cmdidVaQuickFixNext; break;
                    case VSConstants.VSStd97CmdID.PreviousLocation: nCmdID = PkgCmdIDList.cmdidVaQuickFixPrev; break;
                    default: return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
                }
            }
            else if (pguidCmdGroup != PkgGuids.guidVaCodeInspectionsCmdSet)
                return (int)Constants.OLECMDERR_E_UNKNOWNGROUP;

            var pw = PwResults;
            switch (nCmdID)
            {
                case PkgCmdIDList.cmdidVaQuickFixNext:
                    if (pw != null)
                        pw.GotoNextItem();
                    else
                        _quickFixListControl.GotoNextItem();
                    break;

                case PkgCmdIDList.cmdidVaQuickFixPrev:
                    if (pw != null)
                        pw.GotoPrevItem();
                    else
                        _quickFixListControl.GotoPrevItem();
                    break;

                case PkgCmdIDList.cmdidVaReparseCurrentFile:
                    if (pw != null)
                        pw.ReparseCurrentFile();
                    else
                        BufferListener.ReparseCommand(null, null);
                    break;

                case PkgCmdIDList.cmdidVaQuickFixTrackCaret:
                    // Each toggle flips the current value, so repeated Exec calls alternate the
                    // setting.
                    if (pw != null)
                        pw.TrackFile = !pw.TrackFile;
                    else
                        _quickFixListControl.TrackCaret = !_quickFixListControl.TrackCaret;
                    break;

                case PkgCmdIDList.cmdidVaQuickFixShowCurrentFileOnly:
                    if (pw != null)
                        pw.OnlyCurrentFile = !pw.OnlyCurrentFile;
                    else if (Settings.EnableCodeInspections)
                        OnQuickFixShowCurrentFileOnlyClick();
                    break;

                case PkgCmdIDList.cmdidVaQuickFixScopeToChecker:
                    if (Settings.EnableCodeInspections)
                        OnQuickFixScopeToCheckerClick();
                    break;

                case PkgCmdIDList.cmdidVaQuickFixApplySelected:
                    if (pw != null)
                        pw.ApplySelectedFixes();
                    else if (Settings.EnableCodeInspections)
                        OnQuickFixApplySelectedClick();
                    break;

                case PkgCmdIDList.cmdidVaQuickFixApplyAll:
                    if (pw != null)
                        pw.ApplyAllFixes();
                    else if (Settings.EnableCodeInspections)
                        OnQuickFixApplyAllClick();
                    break;

                case PkgCmdIDList.cmdidVaQuickFixCheckerSet:
                    // Combo-box exchange: a non-null out pointer asks for the current set.
                    // Otherwise a non-null in pointer carries the chosen set name, and an empty or
                    // non-string choice is ignored.
                    if (pvaOut != IntPtr.Zero)
                        Marshal.GetNativeVariantForObject(QuickFixCatalog.GetCurrentlySelectedCheckersSet(), pvaOut);
                    else if (pvaIn != IntPtr.Zero)
                    {
                        string? set = Marshal.GetObjectForNativeVariant(pvaIn) as string;
                        if (!string.IsNullOrEmpty(set))
                            QuickFixCatalog.SetCurrentlySelectedCheckersSet(set);
                    }
                    break;

                case PkgCmdIDList.cmdidVaQuickFixCheckerSetList:
                    // Supplies the names for the combo's drop-down list.
                    if (pvaOut != IntPtr.Zero)
                        Marshal.GetNativeVariantForObject(QuickFixCatalog.GetAvailableCheckerSets(), pvaOut);
                    break;

                default:
                    return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
            }
            return VSConstants.S_OK;
        }

        // Sets or clears the attention prefix of the window caption.
        internal void SetAttentionCaption(bool attention)
        {
            // Stored so ApplyPWMode keeps the prefix when it rebuilds the caption.
            _attention = attention;
            Caption = (attention ? AttentionPrefix : "") + CurrentTitle;
        }

        /// <summary>
        /// Return the instance of <see cref="QuickFixListToolWindow"/>
        /// </summary>
        public static QuickFixListToolWindow? GetToolWindow()
        {
            // Does not create the window; returns null if it is not open or the package instance
            // is absent.
            return VaCodeInspectionsPackage.Instance?.FindToolWindow(typeof(QuickFixListToolWindow), 0, false) as QuickFixListToolWindow;
        }

        /// <summary>
        /// Null when the window or its control is absent.
        /// </summary>
        internal static ViewModels.QuickFixControlViewModel? viewModel => GetToolWindow()?._quickFixListControl?._viewModel;

        public static void DebugTabsUpdate(string @params, string yaml, string stdout, string stderr)
        {
            var vm = viewModel;
            // The view model runs the update on the UI thread; nothing happens if the window is
            // not open.
            vm?.RunOnUIThread(() => vm?.DebugTabsUpdate(@params, yaml, stdout, stderr));
        }

        private static TelvoVan.VaCodeInspections.PW.IPWResultsCommands? PwResultsOf(QuickFixListToolWindow? wnd)
            => null;

        /// <summary>
        /// Static entry points for menu commands: each finds the open window, prefers its Pair
        /// Workflow results, and otherwise acts on the list control; with no window open they do
        /// nothing.
        /// </summary>
        public static void OnQuickFixShowCurrentFileOnlyClick(object? sender = null, EventArgs? e = null)
        {
            var wnd = GetToolWindow();
            var pw = PwResultsOf(wnd);
            if (pw != null)
                pw.OnlyCurrentFile = !pw.OnlyCurrentFile;
            else if (wnd?._quickFixListControl is { } quickFixListControl)
                quickFixListControl.ShowCurrentFileOnly = !quickFixListControl.ShowCurrentFileOnly;
        }

        public static void OnQuickFixReparseClick(object? sender = null, EventArgs? e = null)
        {
            // Unlike the other handlers, reparse still runs through BufferListener when no window
            // is open.
            var pw = PwResultsOf(GetToolWindow());
            if (pw != null)
                pw.ReparseCurrentFile();
            else
                BufferListener.ReparseCommand(sender, e);
        }

        public static void OnQuickFixScopeToCheckerClick(object? sender = null, EventArgs? e = null)
        {
            // Scope-to-checker has no Pair Workflow path.
            if (GetToolWindow()?._quickFixListControl is { } quickFixListControl)
                quickFixListControl.QuickFixScopeToChecker = !quickFixListControl.QuickFixScopeToChecker;
        }

        public static void OnQuickFixApplySelectedClick(object? sender = null, EventArgs? e = null)
        {
            var wnd = GetToolWindow();
            var pw = PwResultsOf(wnd);
            if (pw != null)
                pw.ApplySelectedFixes();
            else
                wnd?._quickFixListControl?.MenuItemApply_OnClick(null, null);
        }

        public static void OnQuickFixApplyAllClick(object? sender = null, EventArgs? e = null)
        {
            var wnd = GetToolWindow();
            var pw = PwResultsOf(wnd);
            if (pw != null)
                pw.ApplyAllFixes();
            else
                wnd?._quickFixListControl?.MenuItemApplyAll_OnClick(null, null);
        }
    }
}
