/*
 * Hosts the quick-fix list control as a Visual Studio tool window and acts as the command target
 * for its toolbar. When the PW server is initialised, commands go through IPWResultsCommands to
 * the control's pwResultsControl. Otherwise they go to QuickFixListControl and the Settings flags.
 * A static weak reference to the current instance lets the static click handlers and GetToolWindow
 * find the window without keeping it alive, and OnClose clears it. Server state changes are
 * marshalled to the UI thread to refresh the caption and decide whether the toolbar is visible.
 * QueryStatus and Exec first map the standard next/previous location commands onto the window's
 * own ids.
 */
namespace TelvoVan.VaCodeInspections;

using Controls;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PW;
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using ViewModels;
using Constants = Microsoft.VisualStudio.OLE.Interop.Constants;

[Guid("7596d730-9cee-4469-82fe-7b050d3477e5")]
public class QuickFixListToolWindow : ToolWindowPane, IOleCommandTarget
{
    /// <summary>
    /// Set in the constructor and in OnToolWindowCreated, and cleared in OnClose. Because the
    /// reference is weak, this static field does not keep a closed window from being collected.
    /// </summary>
    private static readonly System.WeakReference<QuickFixListToolWindow> _s_weakRef
        = new System.WeakReference<QuickFixListToolWindow> (null);
    internal readonly QuickFixListControl _quickFixListControl;
    private readonly ToolbarButtonsHandler _buttonsHandler;
    /// <summary>
    /// Null means the toolbar state is not yet known. Null never equals true or false, so the first
    /// ShowShellToolbar call always acts.
    /// </summary>
    private bool? _toolbarShown;
    /// <summary>
    /// Set first thing in OnClose. Background rescans queued earlier check it and do nothing after
    /// cleanup.
    /// </summary>
    private bool _closed;
    internal const string AttentionPrefix = "❗";
    /// <summary>
    /// Remembered so that ApplyPWMode keeps the prefix when it rebuilds the caption for a new mode.
    /// </summary>
    private bool _attention;

    /// <summary>
    /// Toolbar and command ids within guidVaCodeInspectionsCmdSet, used by QueryStatus and Exec.
    /// </summary>
    private const int PWCommandsToolbarId = 4114;
    private const uint QuickFixCommandsPrev = 513;
    private const uint QuickFixCommandsNext = 514;
    private const uint QuickFixCommandsParseCurFile = 515;
    private const uint QuickFixCommandsTrackFile = 516;
    private const uint QuickFixCommandsShowCurFile = 517;
    private const uint QuickFixCommandsScopeChecker = 518;
    private const uint QuickFixCommandsApplySelected = 519;
    private const uint QuickFixCommandsApplyAll = 520;
    private const uint QuickFixCommandsQuickFixChecker = 521;
    private const uint QuickFixCommandsQuickFixChecker2 = 522;

    /// <summary>
    /// Must be created on the UI thread. It subscribes to a static event that OnClose unsubscribes
    /// from; otherwise the event would keep the window referenced.
    /// </summary>
    public QuickFixListToolWindow ()
        : base (null)
    {
        ThreadHelper.ThrowIfNotOnUIThread ();

        _s_weakRef.SetTarget (this);

        this.Caption = CurrentTitle;

        this.BitmapResourceID = 301;
        this.BitmapIndex = 1;

        _quickFixListControl = new QuickFixListControl ();
        Content = _quickFixListControl;
        // Any change of selection in the list refreshes the control's state.
        _quickFixListControl.quickFixListView.SelectionChanged += (sender, e) => UpdateUI ();

        // The handler receives SetButtonTooltip as a callback for the toolbar's buttons.
        _buttonsHandler = new ToolbarButtonsHandler (this, SetButtonTooltip, false);

        ToolBar = new CommandID (PkgGuids.guidVaCodeInspectionsCmdSet, PWCommandsToolbarId);
        ToolBarLocation = (int)VSTWT_LOCATION.VSTWT_TOP;

        VaPWClangPkg.PWServerStateChanged += OnPWServerStateChanged;
    }

    /// <summary>
    /// Happens after the TargetServer starts (or stops, is locked, or crashes) — so this window can
    /// switch to Parsing Engine mode. Marshals the UI switch to the main thread.
    /// </summary>
    private void OnPWServerStateChanged (object sender, EventArgs e)
    {
        // The event may arrive on any thread. RunAsync returns without waiting, and the body hops
        // to the main thread before touching the UI.
        ThreadHelper.JoinableTaskFactory.RunAsync (async () =>
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync ();
            ApplyPWMode ();
        });
    }

    /// <summary>
    /// Switches the window chrome (title + toolbar) to Parsing Engine mode when the TargetServer
    /// owns it, and back to the regular quick-fix window otherwise. Must run on the UI thread.
    /// </summary>
    internal void ApplyPWMode ()
    {
        ThreadHelper.ThrowIfNotOnUIThread (nameof (ApplyPWMode));
        // The caption is rebuilt with the attention prefix, so a mode switch does not drop the
        // marker.
        this.Caption = (_attention ? AttentionPrefix : "") + CurrentTitle;
        // The toolbar is shown only when the PW state does not own the window.
        ShowShellToolbar (!PWOwnsWindow);
    }

    /// <summary>
    /// Shows/hides the shell toolbar through the tool-window toolbar-host service.
    /// </summary>
    private void ShowShellToolbar (bool show)
    {
        ThreadHelper.ThrowIfNotOnUIThread (nameof (ShowShellToolbar));

        // Does nothing when the toolbar is already in the requested state.
        if (_toolbarShown == show)
            return;
        // No frame yet. _toolbarShown stays unchanged, so a later ApplyPWMode call from
        // OnToolWindowCreated or OnToolBarAdded can try again.
        if (!(Frame is IVsWindowFrame frame))
            return;

        try
        {
            // On failure the method returns before recording any state, so the next call tries
            // again.
            if (ErrorHandler.Failed (frame.GetProperty ((int)__VSFPROPID.VSFPROPID_ToolbarHost, out var hostObj)))
                return;
            if (!(hostObj is IVsToolWindowToolbarHost host))
                return;

            var guid = PkgGuids.guidVaCodeInspectionsCmdSet;
            host.ShowHideToolbar (ref guid, (uint)PWCommandsToolbarId, show ? 1 : 0);
            // Recorded only after the host accepted the call.
            _toolbarShown = show;
            if (show)
                RescanToolbarButtons ();
        }
        catch (Exception ex)
        {
            // Errors are logged, not rethrown. If the throw comes before the assignment above, the
            // state stays unrecorded.
            Logger.Log (ex);
        }
    }

    /// <summary>
    /// Rescans the toolbar buttons in the background once the toolbar has been shown.
    /// </summary>
    private void RescanToolbarButtons ()
    {
        var ctrl = _quickFixListControl;
        if (ctrl == null || _buttonsHandler == null)
            return;

        // Runs at Background priority, after the dispatcher's higher-priority work such as layout
        // and rendering of the toolbar just shown.
        ctrl.Dispatcher.BeginInvoke (System.Windows.Threading.DispatcherPriority.Background, (System.Action)(() =>
        {
            // The window may have closed between queueing and running this action.
            if (_closed)
                return;
            try
            {
                _buttonsHandler.Rescan ();
            }
            catch (Exception ex)
            {
                Logger.Log (ex);
            }
        }));
    }

    /// <summary> True when the Parsing Engine (or some other PW-related state) owns this window. </summary>
    private static bool PWOwnsWindow =>
        VaPWClangPkg.IsPWServerInitialized || VaPWClangPkg.IsCurrentTargetDisabled ||
        VaPWClangPkg.IsPWLockedByAnotherInstance || VaPWClangPkg.IsPWApiMismatch ||
        VaPWClangPkg.IsPWServerCrashed;

    /// <summary> Tool window title in the current mode (PW mode when the TargetServer owns this window). </summary>
    internal static string CurrentTitle => PWOwnsWindow ? Resources.ToolWindowTitlePW : Resources.ToolWindowTitle;

    /// <summary> Command text in the current mode (distinct text in PW mode). </summary>
    internal static string CurrentCommandText => PWOwnsWindow ? Resources.ToolWindowCommandTextPW : Resources.ToolWindowCommandText;

    /// <summary>
    /// Strips any "(...)" suffix already on the tooltip, then appends the first key binding of the
    /// next-location or previous-location command. Example: "Next Issue (F7)" with a binding of
    /// "Global::F8" becomes "Next Issue (F8)". Stripping first keeps repeated calls from stacking
    /// suffixes. If no usable binding is found, the button's tooltip is left as it was.
    /// </summary>
    private void SetButtonTooltip (System.Windows.Controls.Button btn)
    {
        ThreadHelper.ThrowIfNotOnUIThread (nameof (SetButtonTooltip));

        const string commandNextLocation = "Edit.GoToNextLocation";
        const string commandPrevLocation = "Edit.GoToPrevLocation";

        // Buttons whose tooltip is not a string are left alone.
        if (!(btn.ToolTip is string toolTip))
            return;

        int openBrace = toolTip.IndexOf ('(');
        if (openBrace >= 0)
            toolTip = toolTip.Substring (0, openBrace).TrimEnd ();

        string commandName;
        // "Next" is tested first, so a tooltip containing both words maps to the next-location
        // command.
        if (toolTip.Contains ("Next"))
            commandName = commandNextLocation;
        else if (toolTip.Contains ("Prev"))
            commandName = commandPrevLocation;
        else
            return;

        EnvDTE.DTE dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService (typeof (SDTE)) as EnvDTE.DTE;
        // Only the first binding is used.
        if (dte?.Commands.Item (commandName)?.Bindings is object[] bindings && bindings.Length > 0)
        {
            string bindingInfo = bindings[0] as string;
            if (!string.IsNullOrWhiteSpace (bindingInfo))
            {
                // Bindings are in the form of {FirstScope}::{Binding}.
                int indexOfScopeSeparator = bindingInfo.IndexOf ("::");
                if (indexOfScopeSeparator >= 0)
                {
                    // Drops the scope part, keeping only the keys.
                    bindingInfo = bindingInfo.Substring (indexOfScopeSeparator + 2);
                    btn.ToolTip = string.Format ("{0} ({1})", toolTip, bindingInfo);
                }
            }
        }
    }

    public override void OnToolWindowCreated ()
    {
        ThreadHelper.ThrowIfNotOnUIThread (nameof (OnToolWindowCreated));

        _s_weakRef.SetTarget (this);

        base.OnToolWindowCreated ();

        // Registers the window as the selection's result list, so the shell sends its
        // next/previous location commands here. QueryStatus and Exec then map them from
        // VSStd97CmdID.
        if (GetService (typeof (IVsTrackSelectionEx)) is IVsTrackSelectionEx trackSelection)
            trackSelection.OnElementValueChange ((uint)VSConstants.VSSELELEMID.SEID_ResultList, 0, this);

        ApplyPWMode ();

        UpdateUI ();
    }

    public override void OnToolBarAdded ()
    {
        ThreadHelper.ThrowIfNotOnUIThread (nameof (OnToolBarAdded));

        base.OnToolBarAdded ();

        // A toolbar the shell has just added is visible. Recording that first makes ApplyPWMode
        // hide it when PW owns the window, or skip the call otherwise.
        _toolbarShown = true;
        ApplyPWMode ();
    }

    protected override void OnClose ()
    {
        // Set before cleanup, so queued rescans stop. The static reference is cleared last.
        _closed = true;

        VaPWClangPkg.PWServerStateChanged -= OnPWServerStateChanged;
        _buttonsHandler?.Cleanup ();
        _quickFixListControl?.Cleanup ();
        base.OnClose ();

        _s_weakRef.SetTarget (null);
    }

    public void UpdateUI ()
    {
        _quickFixListControl?.UpdateUI ();
    }

    /// <summary>
    /// Null unless the PW server is initialised; null routes commands to the regular list control.
    /// </summary>
    private IPWResultsCommands PwResults =>
        VaPWClangPkg.IsPWServerInitialized ? _quickFixListControl?.pwResultsControl : null;

    /// <summary>
    /// Enables navigation and tracking when VA is on and either code inspections or the PW server
    /// is active.
    /// </summary>
    private static bool InspectionsAvailable =>
        Settings.VaEnabled && (Settings.EnableCodeInspections || VaPWClangPkg.IsPWServerInitialized);

    /// <summary> Handle controls state (enabled / disabled). </summary>
    public int QueryStatus (ref System.Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, System.IntPtr pCmdText)
    {
        // Only a single command is being queried simultaneously
        uint cmd = prgCmds[0].cmdID;

        // Map standard commands (used by the internal editor buttons)
        if (pguidCmdGroup == typeof (VSConstants.VSStd97CmdID).GUID)
        {
            // Only next and previous location are accepted from the standard group; every other
            // standard command is reported as unsupported.
            switch ((VSConstants.VSStd97CmdID)cmd)
            {
                case VSConstants.VSStd97CmdID.NextLocation:
                    cmd = QuickFixCommandsNext;
                    break;
                case VSConstants.VSStd97CmdID.PreviousLocation:
                    cmd = QuickFixCommandsPrev;
                    break;
                default:
                    return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
            }
        }
        else if (pguidCmdGroup != PkgGuids.guidVaCodeInspectionsCmdSet)
            return (int)Constants.OLECMDERR_E_UNKNOWNGROUP;

        var results = PwResults;

        switch (cmd)
        {
            case QuickFixCommandsPrev:
            case QuickFixCommandsNext:
                prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                // Navigation is enabled only when there is something to move to: visible items in
                // PW results, or at least one row in the list view.
                if (InspectionsAvailable &&
                    (results != null ? results.HasVisibleItems : _quickFixListControl?.quickFixListView?.Items?.Count > 0))
                    prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                break;

            case QuickFixCommandsParseCurFile:
                prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                // In PW mode, reparse is enabled whenever VA is on. Otherwise it also needs code
                // inspections, and automatic reparsing must be off or be held back on battery
                // power.
                if (Settings.VaEnabled &&
                    (results != null ||
                     (Settings.EnableCodeInspections && (!Settings.AutoReparse ||
                      (!Settings.AutoReparseOnBattery && SystemPower.OnBattery)))))
                    prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                break;

            case QuickFixCommandsTrackFile:
                prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                if (InspectionsAvailable)
                    prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                // Latched marks the toggle as on. The toggle shows TrackFile in PW mode and
                // TrackCaret otherwise.
                if (results != null ? results.TrackFile : _quickFixListControl.TrackCaret)
                    prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_LATCHED;
                break;

            case QuickFixCommandsShowCurFile:
                // This command has three non-PW states: invisible when the headers feature is off,
                // supported but disabled when the setting is off, and enabled, latched by the
                // show-current-file-only state, when both are on.
                if (results != null)
                {
                    prgCmds[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED);
                    if (results.OnlyCurrentFile)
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
                        prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                }
                else
                    prgCmds[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
                break;

            case QuickFixCommandsScopeChecker:
                // Uses the same headers feature and setting gating as the command above, but has
                // no PW branch.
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
                        prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                }
                else
                    prgCmds[0].cmdf = (uint)(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_INVISIBLE);
                break;

            case QuickFixCommandsApplySelected:
                prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                if (results != null ? results.CanApplySelected : _quickFixListControl.QuickFixApplySelectedCanEnable)
                    prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                break;

            case QuickFixCommandsApplyAll:
                prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                if (results != null ? results.CanApplyAll : _quickFixListControl.QuickFixApplyAllCanEnable)
                    prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                break;

            case QuickFixCommandsQuickFixChecker:
            // Both checker ids share one rule: enabled when VA and code inspections are on.
            case QuickFixCommandsQuickFixChecker2:
                prgCmds[0].cmdf = (uint)OLECMDF.OLECMDF_SUPPORTED;
                if (Settings.VaEnabled && Settings.EnableCodeInspections)
                    prgCmds[0].cmdf |= (uint)OLECMDF.OLECMDF_ENABLED;
                break;

            default:
                return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
        }

        return VSConstants.S_OK;
    }

    /// <summary> Performes actual commands. </summary>
    public int Exec (ref System.Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, System.IntPtr pvaIn, System.IntPtr pvaOut)
    {
        ThreadHelper.ThrowIfNotOnUIThread (nameof (Exec));

        // Only a single command is being handled
        uint cmd = nCmdID;

        // Map standard commands (used by the internal editor buttons)
        if (pguidCmdGroup == typeof (VSConstants.VSStd97CmdID).GUID)
        {
            switch ((VSConstants.VSStd97CmdID)cmd)
            {
                case VSConstants.VSStd97CmdID.NextLocation:
                    cmd = QuickFixCommandsNext;
                    break;
                case VSConstants.VSStd97CmdID.PreviousLocation:
                    cmd = QuickFixCommandsPrev;
                    break;
                default:
                    return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
            }
        }
        else if (pguidCmdGroup != PkgGuids.guidVaCodeInspectionsCmdSet)
            return (int)Constants.OLECMDERR_E_UNKNOWNGROUP;

        // Looked up once, so every case below takes the same route, either PW results or the
        // regular control.
        var results = PwResults;

        switch (cmd)
        {
            case QuickFixCommandsNext:
            {
                if (results != null)
                    results.GotoNextItem ();
                else
                    _quickFixListControl.GotoNextItem ();
                break;
            }
            case QuickFixCommandsPrev:
            {
                if (results != null)
                    results.GotoPrevItem ();
                else
                    _quickFixListControl.GotoPrevItem ();
                break;
            }
            case QuickFixCommandsParseCurFile:
            {
                // Outside PW mode, reparse runs only when code inspections are enabled. The static
                // handler looks up the window again.
                if (results != null)
                    results.ReparseCurrentFile ();
                else if (Settings.EnableCodeInspections)
                    OnQuickFixReparseClick ();
                break;
            }
            case QuickFixCommandsTrackFile:
            {
                if (results != null)
                    results.TrackFile = !results.TrackFile;
                else
                    _quickFixListControl.TrackCaret = !_quickFixListControl.TrackCaret;
                break;
            }
            case QuickFixCommandsShowCurFile:
            {
                if (results != null)
                    results.OnlyCurrentFile = !results.OnlyCurrentFile;
                else if (Settings.EnableCodeInspections)
                    OnQuickFixShowCurrentFileOnlyClick ();
                break;
            }
            case QuickFixCommandsScopeChecker:
            {
                // Scope to checker has no PW route, so it only acts when code inspections are
                // enabled.
                if (Settings.EnableCodeInspections)
                    OnQuickFixScopeToCheckerClick ();
                break;
            }
            case QuickFixCommandsApplySelected:
            {
                if (results != null)
                    results.ApplySelectedFixes ();
                else if (Settings.EnableCodeInspections)
                    OnQuickFixApplySelectedClick ();
                break;
            }
            case QuickFixCommandsApplyAll:
            {
                if (results != null)
                    results.ApplyAllFixes ();
                else if (Settings.EnableCodeInspections)
                    OnQuickFixApplyAllClick ();
                break;
            }
            case QuickFixCommandsQuickFixChecker:
            {
                // Exchanges the value through VARIANT pointers. A non-null pvaOut asks for the
                // current checker set and wins when both pointers are given. A non-null pvaIn sets
                // it, and an empty or non-string value is ignored.
                if (pvaOut != System.IntPtr.Zero) // Get
                {
                    string currentlySelectedSet = QuickFixCatalog.GetCurrentlySelectedCheckersSet ();
                    Marshal.GetNativeVariantForObject (currentlySelectedSet, pvaOut);
                }
                else if (pvaIn != System.IntPtr.Zero) // Set
                {
                    if (Marshal.GetObjectForNativeVariant (pvaIn) is string setName && !string.IsNullOrEmpty (setName))
                        QuickFixCatalog.SetCurrentlySelectedCheckersSet (setName);
                }
                break;
            }
            case QuickFixCommandsQuickFixChecker2:
            {
                // This id only supports reading: it returns every available checker set name as a
                // string array in a VARIANT. A call that passes only pvaIn does nothing.
                if (pvaOut != System.IntPtr.Zero) // Get
                {
                    string[] availableSets = QuickFixCatalog.GetAvailableCheckerSets ();
                    Marshal.GetNativeVariantForObject (availableSets, pvaOut);
                }
                break;
            }
            default:
            {
                return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
            }
        }

        return VSConstants.S_OK;
    }

    /// <summary>
    /// Toggles a leading "❗" on the tool window caption. Must run on the UI thread.
    /// </summary>
    internal void SetAttentionCaption (bool attention)
    {
        // The flag is stored as well, so a later ApplyPWMode keeps the prefix.
        ThreadHelper.ThrowIfNotOnUIThread (nameof (SetAttentionCaption));
        _attention = attention;
        this.Caption = (attention ? AttentionPrefix : "") + CurrentTitle;
    }

    /// <summary>
    /// Tries the weak reference first. The fallback calls FindToolWindow with create set to false,
    /// so it never creates a window and returns null when none exists or the package is not loaded.
    /// </summary>
    public static QuickFixListToolWindow GetToolWindow ()
    {
        if (_s_weakRef.TryGetTarget (out var target))
            return target;

        var package = VaCodeInspectionsPackage.Instance;
        return package?.FindToolWindow (typeof (QuickFixListToolWindow), 0, false) as QuickFixListToolWindow;
    }

    /// <summary>
    /// Null when there is no window or no control.
    /// </summary>
    internal static QuickFixControlViewModel viewModel => GetToolWindow ()?._quickFixListControl?._viewModel;

    public static void DebugTabsUpdate (string @params, string yaml, string stdout, string stderr)
    {
        var vm = viewModel;
        // The view model is captured once, and the update is queued on its UI thread.
        vm?.RunOnUIThread (() => vm?.DebugTabsUpdate (@params, yaml, stdout, stderr));
    }

    /// <summary>
    /// Static counterpart of PwResults for a given window; a null window gives null.
    /// </summary>
    private static IPWResultsCommands PwResultsOf (QuickFixListToolWindow wnd) =>
        VaPWClangPkg.IsPWServerInitialized ? wnd?._quickFixListControl?.pwResultsControl : null;

    /// <summary>
    /// Flips show-current-file-only on the PW results when present, otherwise on the list control.
    /// It does nothing when no window is found.
    /// </summary>
    public static void OnQuickFixShowCurrentFileOnlyClick (object sender = null, System.EventArgs e = null)
    {
        var wnd = GetToolWindow ();
        var results = PwResultsOf (wnd);
        if (results != null)
        {
            results.OnlyCurrentFile = !results.OnlyCurrentFile;
            return;
        }
        if (wnd?._quickFixListControl is QuickFixListControl ctrl)
            ctrl.ShowCurrentFileOnly = !ctrl.ShowCurrentFileOnly;
    }

    public static void OnQuickFixReparseClick (object sender = null, System.EventArgs e = null)
    {
        var results = PwResultsOf (GetToolWindow ());
        if (results != null)
        {
            results.ReparseCurrentFile ();
            return;
        }
        // Without PW results, the reparse goes to BufferListener, even when no tool window is
        // open.
        BufferListener.ReparseCommand (sender, e);
    }

    public static void OnQuickFixScopeToCheckerClick (object sender = null, System.EventArgs e = null)
    {
        // Acts only on the regular control; there is no PW route.
        if (GetToolWindow () is QuickFixListToolWindow wnd && wnd._quickFixListControl is QuickFixListControl ctrl)
            ctrl.QuickFixScopeToChecker = !ctrl.QuickFixScopeToChecker;
    }

    public static void OnQuickFixApplySelectedClick (object sender = null, System.EventArgs e = null)
    {
        // Applying fixes changes documents, so the call must come on the UI thread. With no window
        // this does nothing.
        ThreadHelper.ThrowIfNotOnUIThread (nameof (OnQuickFixApplySelectedClick));

        var wnd = GetToolWindow ();
        var results = PwResultsOf (wnd);
        if (results != null)
        {
            results.ApplySelectedFixes ();
            return;
        }
        wnd?._quickFixListControl?.MenuItemApply_OnClick (null, null);
    }

    public static void OnQuickFixApplyAllClick (object sender = null, System.EventArgs e = null)
    {
        ThreadHelper.ThrowIfNotOnUIThread (nameof (OnQuickFixApplyAllClick));

        var wnd = GetToolWindow ();
        var results = PwResultsOf (wnd);
        if (results != null)
        {
            results.ApplyAllFixes ();
            return;
        }
        // Passes null sender and args to the control's menu handler, the same path as its
        // context-menu item.
        wnd?._quickFixListControl?.MenuItemApplyAll_OnClick (null, null);
    }
}
