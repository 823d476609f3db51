/*
 * Builds a WPF dialog where the user ticks keyboard bindings read from the registry, and
 * translates key names between English and the IDE's display language. Bindings reads the registry
 * bindings and compares them with the shortcuts already active in the DTE. It splits them into
 * rows shown in the dialog and hidden ones, and after the dialog UpdateRegistry folds the check
 * marks back into the registry entries and writes them. The dialog class applies each checkbox or
 * Space change to every selected row and keeps the OK button in step. KeyNames holds a static key
 * table whose localized names are loaded once from shell package strings, and it splits shortcuts
 * into chords and chords into keys to map each name. The Bindings constructor and every KeyNames
 * method throw unless called on the UI thread.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using VaWPFTheming;

namespace VaOptKeyBinds
{
    /// <summary>
    /// Interaction logic for OptKeyBindsDlg.xaml
    /// </summary>
    public partial class OptKeyBindsDlg : GlowingWindow
    {
        /// <summary>
        /// Set on the first content render so focusing, selecting row 0 and sizing the columns
        /// happen only once.
        /// </summary>
        private bool shown;
        private HtmlHelp htmlHelp;
        private ListViewUtils.AutoSizeColumns autoColumns;
        /// <summary>
        /// Placement is stored under the RecommendedKeyboardShortcuts key, loaded in OnLoaded and
        /// saved in OnClosing unless the close was cancelled.
        /// </summary>
        private VAWindowPlacement wp;

        /// <summary>
        /// Set to OK or Cancel by the two button handlers just before Close; if the window is
        /// closed any other way it keeps its default, MessageBoxResult.None.
        /// </summary>
        internal MessageBoxResult ResultButton { get; set; }

        /// <summary>
        /// True when hidden bindings exist; UpdateOKButtonState then enables OK without looking at
        /// the rows.
        /// </summary>
        private bool enable_OK;

        /// <summary>
        /// Carries the binding arrays from before the dialog opens to after it closes, when
        /// UpdateRegistry turns the rows' Checked flags into registry writes.
        /// </summary>
        public class Bindings
        {
            /// <summary>
            /// Sorted by Command in the constructor, and the only array whose entries
            /// UpdateRegistry writes back.
            /// </summary>
            internal VACmdBinding[] reg;    // all bindings in the registry
            internal VACmdBinding[] dte;    // bindings now active in DTE

            /// <summary>
            /// Holds new objects built from the reg entries, and only those with scopes left after
            /// DTE's existing scopes are removed; they become the ListView rows, so checking a row
            /// changes dlg and not reg.
            /// </summary>
            internal VACmdBinding[] dlg;    // all bindings, but only preset states (all unchecked, unless matching in dte)
            internal VACmdBinding[] hdn;    // bindings in the registry not assigned to any command in the IDE
                                            //  (not shown in the dialog)

            public Bindings ()
            {
                // The DTE lookups below must run on the UI thread.
                ThreadHelper.ThrowIfNotOnUIThread ();

                reg = VACmdBinding.GetBindingsFromRegistry ();
                // Sorting here fixes the order of dlg and hdn, which are filled in this order, so
                // the dialog lists rows by command.
                Array.Sort (reg, (a, b) => a.Command.CompareTo (b.Command));

                // FindByCommandAndShortcut searches this array below and again in UpdateRegistry.
                dte = VACmdBinding.GetDTEBingingsFor (reg, true);

                var lscopes = new List<VACmdBinding>();
                var lhidden = new List<VACmdBinding>();
                foreach (var b in reg)
                {
                    // Works on a copy so the reg entry keeps its full scope mask for
                    // UpdateRegistry's comparison with DTE.
                    var dlgb = new VACmdBinding(b);
                    var found = VACmdBinding.FindByCommandAndShortcut (dte, dlgb);

                    // Takes off the copy the scopes that DTE already binds for the same command
                    // and shortcut.
                    dlgb.RemoveExistingScopes (found);

                    // A copy with no scope left goes to hdn and is not shown; every other copy
                    // becomes a dialog row.
                    if (dlgb.IsScoped)
                        lscopes.Add (dlgb);
                    else
                        lhidden.Add (dlgb);
                }

                dlg = lscopes.ToArray ();
                hdn = lhidden.ToArray ();
            }

            /// <summary>
            /// Call after the user has set the rows' Checked flags; every reg entry is written,
            /// whether or not its flag changed here.
            /// </summary>
            internal void UpdateRegistry ()
            {
                foreach (var b in reg)
                {
                    // look in lscopes which contain entries checked by user
                    var found = VACmdBinding.FindByCommandAndShortcut (dlg, b);
                    // A matching dialog row decides the result: its Checked is copied onto the
                    // registry object.
                    if (found != null)
                        b.Checked = found.Checked;
                    else
                    {
                        // not visible in dialog. Set to Checked if Shortcut and Scope are found in DTE
                        var foundDte = VACmdBinding.FindByCommandAndShortcut (dte, b);
                        // Every scope bit of the registry entry must be active in DTE: with b mask
                        // 3 and DTE mask 1 the AND gives 1, not 3, so Checked is left unchanged;
                        // with DTE mask 3 it becomes true.
                        if (foundDte != null && (b.ScopeMask & foundDte.ScopeMask) == b.ScopeMask)
                            b.Checked = true;
                    }
                    b.EnsureStateDefined ();

                    b.WriteStatusToRegistry ();
                }
            }
        }

        /// <summary>
        /// The rows are the arrays.dlg objects themselves, so Checked changes made through the list
        /// are what UpdateRegistry later reads.
        /// </summary>
        public OptKeyBindsDlg (Bindings arrays)
        {
            InitializeComponent ();

            base.AttachOKCancel (btnOK, btnCancel);

            // The collection is new, but it holds the dlg objects, not copies.
            var def = new ObservableCollection<VACmdBinding>();
            foreach (var kb in arrays.dlg)
                def.Add (kb);
            this.lvCommands.ItemsSource = def;

            this.autoColumns = new ListViewUtils.AutoSizeColumns (lvCommands, 0, "Global", "Text Editor");
            this.htmlHelp = new HtmlHelp (this, this.webBrowser, this.lvCommands, null);

            this.wp = new VAWindowPlacement ("RecommendedKeyboardShortcuts");

            // With hidden bindings present OK is enabled from the start; otherwise it waits for a
            // row with a defined state.
            enable_OK = arrays.hdn.Length != 0;
            UpdateOKButtonState ();
        }

        protected override void OnLoaded (RoutedEventArgs e)
        {
            base.OnLoaded (e);
            this.wp.LoadPlacement (this);
        }

        /// <summary>
        /// Base handlers run first, so placement is saved only when none of them cancelled the
        /// close.
        /// </summary>
        protected override void OnClosing (System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing (e);
            if (!e.Cancel)
            {
                this.wp.SavePlacement (this);
            }
        }

        /// <summary>
        /// Returns early after OnClosed, when lvCommands and autoColumns are null.
        /// </summary>
        protected override void OnContentRendered (EventArgs e)
        {
            if (closed)
                return;

            if (!shown)
            {
                this.shown = true;
                // Moves keyboard focus to the first focusable element, then selects the first row.
                this.MoveFocus (new TraversalRequest (FocusNavigationDirection.First));
                this.lvCommands.SelectedIndex = 0;
                // Column widths are computed after the first render, when the rows exist.
                autoColumns.Update ();
            }
            base.OnContentRendered (e);
        }

        // need to remove references to WebBrowser control explicitly,
        // otherwise the Dialog is not deleted and all code remains bound
        bool closed = false;
        /// <summary>
        /// closed is set first so UpdateOKButtonState, CheckBox_Checked, OnContentRendered and F1
        /// handling, which may still fire during teardown, return before touching the fields nulled
        /// below.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            this.closed = true;

            if (this.htmlHelp != null)
            {
                this.htmlHelp.Cleanup ();
                this.htmlHelp = null;
            }
            if (this.webBrowser != null)
            {
                this.webBrowser.Source = null;
                this.webBrowser.Dispose();
                this.webBrowser = null;
            }
            if (this.autoColumns != null)
            {
                this.autoColumns.Cleanup ();
                this.autoColumns = null;
            }
            if (this.lvCommands != null)
            {
                // Handlers are detached before the fields are nulled, because afterwards no
                // reference is left to remove them through.
                this.lvCommands.PreviewKeyDown -= lvCommands_KeyDown;
                this.lvCommands.ItemsSource = null;
                this.lvCommands = null;
            }
            if (this.btnOK != null)
            {
                this.btnOK.Click -= OK_Button_Click;
                this.btnOK = null;
            }
            if (this.btnCancel != null)
            {
                this.btnCancel.Click -= Cancel_Button_Click;
                this.btnCancel = null;
            }
            base.OnClosed(e);
        }


        /// <summary>
        /// Space sets every selected row to the opposite of the primary selected row's state: with
        /// one checked primary row and two unchecked rows selected, all three become unchecked.
        /// </summary>
        private void lvCommands_KeyDown (object sender, KeyEventArgs e)
        {
            var lv = sender as ListView;
            if (lv != null && e.Key == Key.Space)
            {
                try
                {
                    // While this counter is above zero CheckBox_Checked returns at once, so any
                    // checkbox events raised by these changes do not start the multi-row update
                    // again.
                    ignore_check_events++;

                    var sel = lv.SelectedItem as VACmdBinding;
                    if (sel != null)
                    {
                        var set = !sel.Checked;
                        foreach (object obj in lv.SelectedItems)
                        {
                            var data = obj as VACmdBinding;
                            if (data != null)
                                data.Checked = set;
                        }
                    }
                    // Marked handled even with no selection, so Space never reaches the ListView's
                    // own handling.
                    e.Handled = true;
                }
                finally
                {
                    // The finally restores the counter even if a setter throws, and re-evaluates
                    // OK.
                    ignore_check_events--;
                    UpdateOKButtonState();
                }
            }
        }

        /// <summary>
        /// OK is enabled if enable_OK is set or at least one row has a defined state, and disabled
        /// otherwise; IsEnabled is written only when its value would change.
        /// </summary>
        private void UpdateOKButtonState()
        {
            // After OnClosed btnOK and lvCommands are null.
            if (closed)
                return;

            if (enable_OK)
            {
                if (!btnOK.IsEnabled)
                    btnOK.IsEnabled = true;
                return;
            }

            foreach (var obj in lvCommands.Items)
            {
                var data = obj as VACmdBinding;
                if (data != null && data.HasStateDefined)
                {
                    if (!btnOK.IsEnabled)
                        btnOK.IsEnabled = true;
                    return;
                }
            }

            if (btnOK.IsEnabled)
                btnOK.IsEnabled = false;
        }

        /// <summary>
        /// A counter rather than a flag, so suppressions that nest, such as the Space handler and
        /// this handler, unwind correctly.
        /// </summary>
        int ignore_check_events = 0;
        /// <summary>
        /// Handles both Checked and Unchecked of a row checkbox and copies its new value onto every
        /// selected row.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            if (ignore_check_events > 0 || closed)
                return;

            try
            {
                var lv = this.lvCommands;
                var cb = sender as CheckBox;

                // a selected does not seem to be selected when []-button is clicked
                // need to set to clicked item
                if (lvCommands.SelectedIndex != -1)
                {
                    // When rows are selected and the clicked checkbox belongs to another row, that
                    // row alone becomes the selection and gets focus, and the handler returns
                    // without copying the value to other rows; the finally still updates OK.
                    var item = WindowHelp.GetParentOfType<ListViewItem>(cb, int.MaxValue, false);
                    if (item != null && !item.IsSelected)
                    {
                        // manually set focus to it
                        this.lvCommands.SelectedIndex = -1;
                        this.lvCommands.SelectedItem = item.Content;
                        item.Focus();

                        return;
                    }
                }

                // An IsChecked without a value, the indeterminate state, is not copied.
                if (lv != null && cb != null && cb.IsChecked.HasValue)
                {
                    try
                    {
                        ignore_check_events++;
                        // With no row selected this loop changes nothing.
                        foreach (object item in lv.SelectedItems)
                        {
                            var data = item as VACmdBinding;
                            if (data != null)
                                data.Checked = cb.IsChecked.Value;
                        }
                    }
                    finally
                    {
                        ignore_check_events--;
                    }
                }
            }
            finally
            {
                // Runs on every path, including the early return above.
                UpdateOKButtonState();
            }
        }

        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            this.ResultButton = MessageBoxResult.Cancel;
            this.Close ();
        }

        private void OK_Button_Click(object sender, RoutedEventArgs e)
        {
            this.ResultButton = MessageBoxResult.OK;
            this.Close ();
        }

        /// <summary>
        /// Only plain F1, with no modifier, opens help; the event is marked handled only when
        /// ShowF1Help returns true, and base handling runs either way.
        /// </summary>
        protected override void OnPreviewKeyDown (KeyEventArgs e)
        {
            if (e.Key == Key.F1 && e.KeyboardDevice.Modifiers == 0 && !closed)
            {
                e.Handled = this.htmlHelp.ShowF1Help ();
            }
            base.OnPreviewKeyDown (e);
        }

        /// <summary>
        /// Checkbox containers can be removed from the ListView while the dialog stays open;
        /// detaching here leaves a removed checkbox with no handler pointing at the dialog.
        /// </summary>
        private void CheckBox_Unloaded (object sender, RoutedEventArgs e)
        {
            // element can be unloaded by removing from listview!
            (sender as CheckBox).Checked -= CheckBox_Checked;
            (sender as CheckBox).Unchecked -= CheckBox_Checked;
            (sender as CheckBox).Unloaded -= CheckBox_Unloaded;
        }
    }

    /// <summary>
    /// Shared values for key-name lookup: the shell package GUID passed to LoadPackageString, the
    /// resource ids loaded with it, and the IDE culture.
    /// </summary>
    static class Constants
    {
        // {DA9FB551-C724-11D0-AE1F-00A0C90FFFC3}
        public static readonly Guid Guid_ShellPkg = new Guid(0xda9fb551, 0xc724, 0x11d0, 0xae, 0x1f, 0x00, 0xa0, 0xc9, 0x0f, 0xff, 0xc3);
        /// <summary>
        /// Read once from DTE.LocaleID and cached in this static; it is never reset.
        /// </summary>
        static CultureInfo _culture = null;
        /// <summary>
        /// Most key ids are offsets from this base; the scope ids are given directly.
        /// </summary>
        const uint ID_INTL_BASE = 13000;
        public enum RscId : uint
        {
            SCOPE_Global = 13018,
            /// <summary>
            /// Defined relative to SCOPE_Global, so it equals 13022.
            /// </summary>
            SCOPE_TextEditor = SCOPE_Global + 4,

            KEY_AccelControl = ID_INTL_BASE + 358,
            KEY_AccelAlt = ID_INTL_BASE + 359,
            KEY_AccelShift = ID_INTL_BASE + 360,

            KEY_VK_Back = ID_INTL_BASE + 361,
            KEY_VK_Tab = ID_INTL_BASE + 362,
            KEY_VK_Cancel = ID_INTL_BASE + 363,
            KEY_VK_Pause = ID_INTL_BASE + 364,
            KEY_VK_Spacebar = ID_INTL_BASE + 365,
            KEY_VK_Prior = ID_INTL_BASE + 366,
            KEY_VK_Next = ID_INTL_BASE + 367,
            KEY_VK_Home = ID_INTL_BASE + 368,
            KEY_VK_Insert = ID_INTL_BASE + 369,
            KEY_VK_Delete = ID_INTL_BASE + 370,
            KEY_VK_F1 = ID_INTL_BASE + 371,
            KEY_VK_F2 = ID_INTL_BASE + 372,
            KEY_VK_F3 = ID_INTL_BASE + 373,
            KEY_VK_F4 = ID_INTL_BASE + 374,
            KEY_VK_F5 = ID_INTL_BASE + 375,
            KEY_VK_F6 = ID_INTL_BASE + 376,
            KEY_VK_F7 = ID_INTL_BASE + 377,
            KEY_VK_F8 = ID_INTL_BASE + 378,
            KEY_VK_F9 = ID_INTL_BASE + 379,
            KEY_VK_F10 = ID_INTL_BASE + 380,
            KEY_VK_F11 = ID_INTL_BASE + 381,
            KEY_VK_F12 = ID_INTL_BASE + 382,
            KEY_VK_F13 = ID_INTL_BASE + 383,
            KEY_VK_F14 = ID_INTL_BASE + 384,
            KEY_VK_F15 = ID_INTL_BASE + 385,
            KEY_VK_F16 = ID_INTL_BASE + 386,

            /// <summary>
            /// F17 to F24 do not follow F16: they sit at base+2231 to base+2238 while F16 is
            /// base+386, so an id cannot be computed from the key number.
            /// </summary>
            KEY_VK_F17 = ID_INTL_BASE + 2231,
            KEY_VK_F18 = ID_INTL_BASE + 2232,
            KEY_VK_F19 = ID_INTL_BASE + 2233,
            KEY_VK_F20 = ID_INTL_BASE + 2234,
            KEY_VK_F21 = ID_INTL_BASE + 2235,
            KEY_VK_F22 = ID_INTL_BASE + 2236,
            KEY_VK_F23 = ID_INTL_BASE + 2237,
            KEY_VK_F24 = ID_INTL_BASE + 2238,

            KEY_VK_Left = ID_INTL_BASE + 387,
            KEY_VK_Right = ID_INTL_BASE + 388,
            KEY_VK_Up = ID_INTL_BASE + 389,
            KEY_VK_Down = ID_INTL_BASE + 390,
            KEY_VK_End = ID_INTL_BASE + 391,
            KEY_VK_Return = ID_INTL_BASE + 392,
            KEY_VK_Escape = ID_INTL_BASE + 393,
            KEY_VK_CLEAR = ID_INTL_BASE + 394,

            KEY_VK_LWin = ID_INTL_BASE + 875,
            KEY_VK_RWin = ID_INTL_BASE + 876,

            KEY_VK_NUMPAD0 = ID_INTL_BASE + 1143,
            KEY_VK_NUMPAD1 = ID_INTL_BASE + 1144,
            KEY_VK_NUMPAD2 = ID_INTL_BASE + 1145,
            KEY_VK_NUMPAD3 = ID_INTL_BASE + 1146,
            KEY_VK_NUMPAD4 = ID_INTL_BASE + 1147,
            KEY_VK_NUMPAD5 = ID_INTL_BASE + 1148,
            KEY_VK_NUMPAD6 = ID_INTL_BASE + 1149,
            KEY_VK_NUMPAD7 = ID_INTL_BASE + 1150,
            KEY_VK_NUMPAD8 = ID_INTL_BASE + 1151,
            KEY_VK_NUMPAD9 = ID_INTL_BASE + 1152,
            KEY_VK_MULTIPLY = ID_INTL_BASE + 1153,
            KEY_VK_ADD = ID_INTL_BASE + 1154,
            KEY_VK_SUBTRACT = ID_INTL_BASE + 1155,
            KEY_VK_DECIMAL = ID_INTL_BASE + 1156,
            KEY_VK_DIVIDE = ID_INTL_BASE + 1157,
        }

        /// <summary>
        /// checks if the IDE is an localized version
        /// </summary>
        public static bool IsLocalizedIDE
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread ();
                // 1033 is the LCID of English (United States); any other IDE locale counts as
                // localized, including other English ones such as 2057.
                return Culture.LCID != 1033;
            }
        }

        public static CultureInfo Culture
        {
            get
            {
                ThreadHelper.ThrowIfNotOnUIThread ();
                // The first call reads DTE.LocaleID on the UI thread; later calls return the
                // cached object.
                if (_culture == null)
                    _culture = CultureInfo.GetCultureInfo(ThemeContext.DTE.LocaleID);
                return _culture;
            }
        }
    }

    /// <summary>
    /// A static, process-wide table whose localized names are filled in place the first time a
    /// localized IDE needs them.
    /// </summary>
    class KeyNames
    {
        class KeyData
        {
            public System.Windows.Forms.Keys  vk;
            public Constants.RscId  id;
            public string name;         // english name of key
            /// <summary>
            /// Stays null when the loaded string equals the English name or could not be loaded.
            /// </summary>
            public string localized_name;   // key name as stored in shortcut gesture
        }
        /// <summary>
        /// Cancel and Pause share the English name Break, and LocalizeKey stops at the first match,
        /// so Break maps through the Cancel entry; letters, digits and modifiers have no entry and
        /// pass through every lookup unchanged.
        /// </summary>
        static KeyData[] data = new KeyData[]
        {
            new KeyData () { vk = System.Windows.Forms.Keys.F1, id = Constants.RscId.KEY_VK_F1, name = "F1" },
            new KeyData () { vk = System.Windows.Forms.Keys.F2, id = Constants.RscId.KEY_VK_F2, name = "F2" },
            new KeyData () { vk = System.Windows.Forms.Keys.F3, id = Constants.RscId.KEY_VK_F3, name = "F3" },
            new KeyData () { vk = System.Windows.Forms.Keys.F4, id = Constants.RscId.KEY_VK_F4, name = "F4" },
            new KeyData () { vk = System.Windows.Forms.Keys.F5, id = Constants.RscId.KEY_VK_F5, name = "F5" },
            new KeyData () { vk = System.Windows.Forms.Keys.F6, id = Constants.RscId.KEY_VK_F6, name = "F6" },
            new KeyData () { vk = System.Windows.Forms.Keys.F7, id = Constants.RscId.KEY_VK_F7, name = "F7" },
            new KeyData () { vk = System.Windows.Forms.Keys.F8, id = Constants.RscId.KEY_VK_F8, name = "F8" },
            new KeyData () { vk = System.Windows.Forms.Keys.F9, id = Constants.RscId.KEY_VK_F9, name = "F9" },
            new KeyData () { vk = System.Windows.Forms.Keys.F10, id = Constants.RscId.KEY_VK_F10, name = "F10" },
            new KeyData () { vk = System.Windows.Forms.Keys.F11, id = Constants.RscId.KEY_VK_F11, name = "F11" },
            new KeyData () { vk = System.Windows.Forms.Keys.F12, id = Constants.RscId.KEY_VK_F12, name = "F12" },
            new KeyData () { vk = System.Windows.Forms.Keys.F13, id = Constants.RscId.KEY_VK_F13, name = "F13" },
            new KeyData () { vk = System.Windows.Forms.Keys.F14, id = Constants.RscId.KEY_VK_F14, name = "F14" },
            new KeyData () { vk = System.Windows.Forms.Keys.F15, id = Constants.RscId.KEY_VK_F15, name = "F15" },
            new KeyData () { vk = System.Windows.Forms.Keys.F16, id = Constants.RscId.KEY_VK_F16, name = "F16" },
            new KeyData () { vk = System.Windows.Forms.Keys.F17, id = Constants.RscId.KEY_VK_F17, name = "F17" },
            new KeyData () { vk = System.Windows.Forms.Keys.F18, id = Constants.RscId.KEY_VK_F18, name = "F18" },
            new KeyData () { vk = System.Windows.Forms.Keys.F19, id = Constants.RscId.KEY_VK_F19, name = "F19" },
            new KeyData () { vk = System.Windows.Forms.Keys.F20, id = Constants.RscId.KEY_VK_F20, name = "F20" },
            new KeyData () { vk = System.Windows.Forms.Keys.F21, id = Constants.RscId.KEY_VK_F21, name = "F21" },
            new KeyData () { vk = System.Windows.Forms.Keys.F22, id = Constants.RscId.KEY_VK_F22, name = "F22" },
            new KeyData () { vk = System.Windows.Forms.Keys.F23, id = Constants.RscId.KEY_VK_F23, name = "F23" },
            new KeyData () { vk = System.Windows.Forms.Keys.F24, id = Constants.RscId.KEY_VK_F24, name = "F24" },
            new KeyData () { vk = System.Windows.Forms.Keys.Cancel, id = Constants.RscId.KEY_VK_Cancel, name = "Break" },
            new KeyData () { vk = System.Windows.Forms.Keys.Back, id = Constants.RscId.KEY_VK_Back, name = "Bkspce" },
            new KeyData () { vk = System.Windows.Forms.Keys.Tab, id = Constants.RscId.KEY_VK_Tab, name = "Tab" },
            new KeyData () { vk = System.Windows.Forms.Keys.Pause, id = Constants.RscId.KEY_VK_Pause, name = "Break" },
            new KeyData () { vk = System.Windows.Forms.Keys.Space, id = Constants.RscId.KEY_VK_Spacebar, name = "Space" },
            new KeyData () { vk = System.Windows.Forms.Keys.Prior, id = Constants.RscId.KEY_VK_Prior, name = "PgUp" },
            new KeyData () { vk = System.Windows.Forms.Keys.Next, id = Constants.RscId.KEY_VK_Next, name = "PgDn" },
            new KeyData () { vk = System.Windows.Forms.Keys.Home, id = Constants.RscId.KEY_VK_Home, name = "Home" },
            new KeyData () { vk = System.Windows.Forms.Keys.Insert, id = Constants.RscId.KEY_VK_Insert, name = "Ins" },
            new KeyData () { vk = System.Windows.Forms.Keys.Delete, id = Constants.RscId.KEY_VK_Delete, name = "Del" },
            new KeyData () { vk = System.Windows.Forms.Keys.Left, id = Constants.RscId.KEY_VK_Left, name = "Left Arrow" },
            new KeyData () { vk = System.Windows.Forms.Keys.Right, id = Constants.RscId.KEY_VK_Right, name = "Right Arrow" },
            new KeyData () { vk = System.Windows.Forms.Keys.Up, id = Constants.RscId.KEY_VK_Up, name = "Up Arrow" },
            new KeyData () { vk = System.Windows.Forms.Keys.Down, id = Constants.RscId.KEY_VK_Down, name = "Down Arrow" },
            new KeyData () { vk = System.Windows.Forms.Keys.Return, id = Constants.RscId.KEY_VK_Return, name = "Enter" },
            new KeyData () { vk = System.Windows.Forms.Keys.End, id = Constants.RscId.KEY_VK_End, name = "End" },
            new KeyData () { vk = System.Windows.Forms.Keys.Escape, id = Constants.RscId.KEY_VK_Escape, name = "Esc" },
            new KeyData () { vk = System.Windows.Forms.Keys.LWin, id = Constants.RscId.KEY_VK_LWin, name = "Left Windows" },
            new KeyData () { vk = System.Windows.Forms.Keys.RWin, id = Constants.RscId.KEY_VK_RWin, name = "Right Windows" },
            new KeyData () { vk = System.Windows.Forms.Keys.NumPad0, id = Constants.RscId.KEY_VK_NUMPAD0, name = "Num 0" },
            new KeyData () { vk = System.Windows.Forms.Keys.NumPad1, id = Constants.RscId.KEY_VK_NUMPAD1, name = "Num 1" },
            new KeyData () { vk = System.Windows.Forms.Keys.NumPad2, id = Constants.RscId.KEY_VK_NUMPAD2, name = "Num 2" },
            new KeyData () { vk = System.Windows.Forms.Keys.NumPad3, id = Constants.RscId.KEY_VK_NUMPAD3, name = "Num 3" },
            new KeyData () { vk = System.Windows.Forms.Keys.NumPad4, id = Constants.RscId.KEY_VK_NUMPAD4, name = "Num 4" },
            new KeyData () { vk = System.Windows.Forms.Keys.NumPad5, id = Constants.RscId.KEY_VK_NUMPAD5, name = "Num 5" },
            new KeyData () { vk = System.Windows.Forms.Keys.NumPad6, id = Constants.RscId.KEY_VK_NUMPAD6, name = "Num 6" },
            new KeyData () { vk = System.Windows.Forms.Keys.NumPad7, id = Constants.RscId.KEY_VK_NUMPAD7, name = "Num 7" },
            new KeyData () { vk = System.Windows.Forms.Keys.NumPad8, id = Constants.RscId.KEY_VK_NUMPAD8, name = "Num 8" },
            new KeyData () { vk = System.Windows.Forms.Keys.NumPad9, id = Constants.RscId.KEY_VK_NUMPAD9, name = "Num 9" },
            new KeyData () { vk = System.Windows.Forms.Keys.Multiply, id = Constants.RscId.KEY_VK_MULTIPLY, name = "Num *" },
            new KeyData () { vk = System.Windows.Forms.Keys.Add, id = Constants.RscId.KEY_VK_ADD, name = "Num +" },
            new KeyData () { vk = System.Windows.Forms.Keys.Subtract, id = Constants.RscId.KEY_VK_SUBTRACT, name = "Num -" },
            new KeyData () { vk = System.Windows.Forms.Keys.Decimal, id = Constants.RscId.KEY_VK_DECIMAL, name = "Num ." },
            new KeyData () { vk = System.Windows.Forms.Keys.Divide, id = Constants.RscId.KEY_VK_DIVIDE, name = "Num /" },
            new KeyData () { vk = System.Windows.Forms.Keys.Clear, id = Constants.RscId.KEY_VK_CLEAR, name = "Clear" },
        };

        /// <summary>
        /// Matches a plus that follows neither whitespace nor another plus, so the plus key
        /// survives the split: "Ctrl+Shift+A" gives Ctrl, Shift and A, and "Ctrl++" gives Ctrl and
        /// +.
        /// </summary>
        const string keyGestrueSplitRgx = @"(?<!\s|[+])[+]";

        /// <summary>
        /// Set once loading has been tried, even if the shell service was unavailable, so a failed
        /// load is not retried and every localized name stays null.
        /// </summary>
        static bool haveLocalized = false;
        static void initLocalized()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (!haveLocalized && Constants.IsLocalizedIDE)
            {
                var shell = ThemeContext.GetService<SVsShell>() as IVsShell;
                if (shell != null)
                {
                    var shellPkg = Constants.Guid_ShellPkg;
                    var compare = Constants.Culture.CompareInfo;
                    foreach (var kd in data)
                    {
                        string tmp;
                        // Only S_OK strings that differ from the English name under the IDE
                        // culture are stored; a string equal to the English name leaves
                        // localized_name null.
                        if (shell.LoadPackageString(ref shellPkg, (uint)kd.id, out tmp) == VSConstants.S_OK)
                            if (compare.Compare(tmp, kd.name) != 0) 
                                kd.localized_name = tmp;
                    }
                }
                haveLocalized = true;
            }
        }

        /// <summary>
        /// converts a localized key name back to English
        /// </summary>
        /// <param name="key">key of key chord</param>
        /// <returns>english version of given key</returns>
        public static string UnlocalizeKey(string key)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // On a 1033 IDE names are already English, so they return unchanged and nothing is
            // loaded.
            if (!Constants.IsLocalizedIDE)
                return key;

            initLocalized();

            var compare = Constants.Culture.CompareInfo;
            // Matches ignoring case under the IDE culture; entries whose localized_name is null
            // never match a non-null key, and an unmatched key, such as a letter, comes back as
            // given.
            foreach (var kd in data)
                if (compare.Compare(key, kd.localized_name, CompareOptions.IgnoreCase) == 0)
                    return kd.name;

            return key;
        }

        /// <summary>
        /// Matches the English name ignoring case and returns the table's spelling, so on a
        /// localized IDE "pgup" becomes the loaded name or, if none was stored, "PgUp".
        /// </summary>
        public static string LocalizeKey(string key)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (!Constants.IsLocalizedIDE)
                return key;

            initLocalized();

            foreach (var kd in data)
                if (String.Compare(key, kd.name, true) == 0)
                    return kd.localized_name != null ? kd.localized_name : kd.name;

            return key;
        }

        /// <summary>
        /// Splits one chord into keys at plus separators, unlocalizes each and rejoins them; an
        /// empty gesture splits into one empty key and returns empty.
        /// </summary>
        public static string UnlocalizeKeyGesture(string gesture)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var res = new StringBuilder();
            foreach (var key in System.Text.RegularExpressions.Regex.Split(gesture, keyGestrueSplitRgx))
            {
                // A plus goes before every key but the first, restoring the separators the split
                // removed, so on an English IDE the output equals the input.
                if (res.Length != 0) res.Append('+');
                res.Append(UnlocalizeKey(key));
            }
            return res.ToString();
        }

        /// <summary>
        /// Mirror of UnlocalizeKeyGesture using LocalizeKey: "Ctrl+PgUp" keeps Ctrl, which has no
        /// table entry, and maps only PgUp.
        /// </summary>
        public static string LocalizeKeyGesture(string gesture)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var res = new StringBuilder();
            foreach (var key in System.Text.RegularExpressions.Regex.Split(gesture, keyGestrueSplitRgx))
            {
                if (res.Length != 0) res.Append('+');
                res.Append(LocalizeKey(key));
            }
            return res.ToString();
        }

        // unlocalize chorded gesture like "Alt+F, Ctrl+C"
        public static string UnlocalizeShortcut(string gesture)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var res = new StringBuilder();
            // Chords are split only at a comma followed by one space; a comma without the space
            // stays inside a chord and reaches the key split unchanged.
            foreach (var key in gesture.Split (new string[] { ", " }, StringSplitOptions.None))
            {
                if (res.Length != 0) res.Append(", ");
                res.Append(UnlocalizeKeyGesture(key));
            }
            return res.ToString();
        }

        /// <summary>
        /// The reverse of UnlocalizeShortcut: splits at ", " into chords, localizes each chord key
        /// by key and rejoins with the same separator.
        /// </summary>
        public static string LocalizeShortcut(string shortcut)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var res = new StringBuilder();
            foreach (var key in shortcut.Split (new string[] { ", " }, StringSplitOptions.None))
            {
                if (res.Length != 0) res.Append(", ");
                res.Append(LocalizeKeyGesture(key));
            }
            return res.ToString();
        }
    }
}
