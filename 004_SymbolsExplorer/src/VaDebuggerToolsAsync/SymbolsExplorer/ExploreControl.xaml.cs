/*
 * Loads every symbol of a chosen PDB or binary on a background thread, then lists them in a tool
 * window where they can be filtered by unit, by symbol type and by text, sorted, and rebased onto
 * a load address. A load runs from explore_refresh_Click to a worker thread that calls
 * SymbolsExplorer.instance.GetAllSymbols, and from there back on the dispatcher to
 * GetAllSymbols_Finished_helper, which computes display names and calls DisplaySymbols_Helper to
 * rebuild the unit checklist and the visible list. The static explore_symbols_all array is the
 * shared source that unit, filter and strip changes re-run DisplaySymbols over. Settings
 * round-trip through Config via LoadConfig and StoreConfig. The control registers for debugger
 * events in OnInitialized and unregisters in Dispose; the static baseAddress parsed from the
 * base-address box offsets symbol addresses for disassembly navigation.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using DradaVia.PdbSymbolServer;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer {
    using System.Text;
    using System.Text.RegularExpressions;
    using TelvoVan.VaCodeInspections.Controls;
    using DradaVia.VaDebuggerTools.SpotTheSymbol.Controls;
    using File = System.IO.File;

    public partial class ExploreControl : UserControl, IVsDebuggerEvents, Config.IConfig, IDisposable {
        /// <summary>
        /// Obtained in the constructor and released and nulled in Dispose, so a second Dispose
        /// skips it.
        /// </summary>
        IDisposable theme_context = null;

        //
        // Members
        //
        IVsDebugger debugger = null;
        /// <summary>
        /// Cookie returned by AdviseDebuggerEvents; zero means not registered, which Dispose checks
        /// before calling UnadviseDebuggerEvents.
        /// </summary>
        uint debugger_events_cookie = 0;

        // Used for surpressing event handling
        int suppress_unit_events = 0;

        /// <summary>
        /// Mirrors stripCheckBox; updated on each click and once after settings are restored, and
        /// read through explore_strip_is_checked2.
        /// </summary>
        internal bool stripChecked = false;
        /// <summary>
        /// Set in OnInitialized and cleared in Dispose's finally block, so static accessors that
        /// read through it are meaningful only while a control is live.
        /// </summary>
        internal static ExploreControl Instance;
        /// <summary>
        /// Becomes true only at the end of OnInitialized; the filter and base-address TextChanged
        /// handlers return early while it is false, so restoring those boxes from settings neither
        /// filters nor saves.
        /// </summary>
        private bool _initialized = false;
        public bool initialized {
            get { return _initialized; }
            private set { _initialized = value; }
        }
        /// <summary>
        /// The strip setting counts only while its checkbox is visible; UpdateControls hides it for
        /// a non-PDB file read without its PDB, and this then reports false whatever stripChecked
        /// holds.
        /// </summary>
        public static bool explore_strip_is_checked2 {
            get {
                if (Instance.stripCheckBox.Visibility != Visibility.Visible) return false;
                return Instance.stripChecked;
            }
        }

        /// <summary>
        /// Automation object used for the version string, the current debugger mode, debugged
        /// processes and running commands.
        /// </summary>
        private EnvDTE.DTE dte;
        /// <summary>
        /// Major version number, taken from the text before the first dot of dte.Version; for
        /// example "17.0" gives 17.
        /// </summary>
        private static int _vsver = 0;
        public static int vsver {
            get { return _vsver; }
            private set { _vsver = value; }
        }
        private bool fxSplittersInitialized = false;
        /// <summary>
        /// Non-null while a symbol load is running or until CancelExploreRefresh clears it;
        /// UpdateControls swaps the refresh and stop buttons on this.
        /// </summary>
        private Thread explore_worker = null;
        /// <summary>
        /// Static, so the filter text outlives a control instance and is put back into filterBox
        /// when the next one initializes.
        /// </summary>
        private static string explore_filter_string;
        /// <summary>
        /// Debounce timer for filter typing: created on the first change and stopped and restarted
        /// on each later one, so filtering runs only after a pause.
        /// </summary>
        private DispatcherTimer asyncsearch_timer = null;
        /// <summary>
        /// Parsed value of the base-address box, or 0 when it does not parse; symbol addresses are
        /// offset by it when jumping to disassembly.
        /// </summary>
        internal static ulong baseAddress = 0;
        /// <summary>
        /// Image base reported by the last completed load; null before any load or when the loader
        /// gives none.
        /// </summary>
        private static ulong? image_base_address = null;
        /// <summary>
        /// Managed flag reported by the last load; null before any load. AutoSizeGridView shows the
        /// unit column only when this is true.
        /// </summary>
        internal static bool? isManaged = null;

        public ExploreControl() {
            // The theme context is ensured before InitializeComponent builds the XAML tree.
            theme_context = VaWPFTheming.ThemeContext.EnsureContextInitialized();
            InitializeComponent();
        }

        /// <summary>
        /// Must run on the UI thread. Order matters: services are fetched, saved settings restored,
        /// handlers wired, stored column widths applied, and only then is initialized set, the base
        /// address parsed and the buttons and status boxes brought into step.
        /// </summary>
        protected override void OnInitialized(EventArgs _e) {
            ThreadHelper.ThrowIfNotOnUIThread("OnInitialized");
            base.OnInitialized(_e);

            Instance = this;

            dte = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;

            {
                // Only the first dot-separated part of the version string is parsed; int.Parse
                // throws if it is not a number.
                string[] x = dte.Version.Split('.');
                vsver = int.Parse(x[0]);
            }

            debugger = Package.GetGlobalService(typeof(SVsShellDebugger)) as IVsDebugger;

            // Registers this control as IVsDebuggerEvents so OnModeChange is called on debugger
            // mode changes; the cookie is kept for Dispose.
            debugger.AdviseDebuggerEvents(this, out debugger_events_cookie);

            // Settings are restored before the handlers below are attached, so values pushed into
            // the controls here do not fire those handlers.
            Config.RestoreConfig(this);

            //
            // Event wireups
            //
            unitsExpander.Expanded += new RoutedEventHandler(OnExpanderClick);
            unitsExpander.Collapsed += new RoutedEventHandler(OnExpanderClick);
            // Runs the expander logic once on load so row heights and splitter visibility match
            // the restored expander state.
            this.Loaded += (sender, e) => OnExpanderClick(unitsExpander, null);

            symbolsList.AllowUserDefinedSort();
            symbolsList.SortChanged += new SortableListView.SortChangedHandler(explore_symbols_ColumnHeaderClicked);
            // sortColumn and sortAscending hold the values restored from settings, or Address
            // ascending by default.
            symbolsList.SetSort((int)sortColumn, sortAscending);

            clearFilterButton.Click += delegate (object sender, RoutedEventArgs e) {
                filterBox.Text = "";
            };

            // Still before initialized is set, so explore_filter_TextChanged returns at once and
            // no filter timer starts.
            filterBox.Text = explore_filter_string;

            stripCheckBox.Click += delegate (object sender, RoutedEventArgs e) {
                // An indeterminate checkbox counts as checked; the setting is saved and the list
                // redrawn from the full symbol set.
                stripChecked = stripCheckBox.IsChecked.GetValueOrDefault(true);
                Config.SaveConfig(this, true);

                // Passing false rebuilds the unit checklist, but DisplaySymbols_Helper carries
                // over the check state of units that still exist.
                DisplaySymbols(explore_symbols_all, false);
            };
            // Initial sync of stripChecked with the restored checkbox state.
            stripChecked = stripCheckBox.IsChecked.GetValueOrDefault(true);

            // Jumps to the first selected symbol; with the flag false, nothing happens in run mode
            // rather than asking to break.
            disassemblyButton.Click += delegate (object sender, RoutedEventArgs e) {
                if (symbolsList.SelectedItems.Count > 0) {
                    explore_Symbol_DoubleClicked(symbolsList.SelectedItems[0] as Symbol, false);
                }
            };

            usePdbCheckBox.Click += delegate (object sender, RoutedEventArgs e) {
                Config.SaveConfig(this, true);
            };

            // Saves the new row heights only when the units pane is open and the ratio between the
            // rows changed; for example 200/300 and 400/600 give the same ratio and nothing is
            // saved. Any exception is swallowed.
            unitsSplitter.DragCompleted += delegate (object sender, DragCompletedEventArgs e) {
                try {
                    if (!unitsExpander.IsExpanded) return;
                    if (splitter_p1 != unitsRow.ActualHeight || splitter_p2 != symbolsRow.ActualHeight) {
                        if ((splitter_p1 / splitter_p2) != (unitsRow.ActualHeight / symbolsRow.ActualHeight)) {
                            splitter_p1 = unitsRow.ActualHeight;
                            splitter_p2 = symbolsRow.ActualHeight;
                            Config.SaveConfig(this, true);
                        }
                    }
                } catch(Exception) {
                }
            };

            // LayoutUpdated fires very often, so fxSplittersInitialized gates the splitter setup
            // to one queued call per expansion, made once both panes have a real height;
            // OnExpanderClick clears the flag each time the pane expands.
            unitsExpander.LayoutUpdated += delegate (object sender, EventArgs e) {
                if (!unitsExpander.IsExpanded) return;
                if (!fxSplittersInitialized && unitsExpander.ActualHeight > 0 && symbolsList.ActualHeight > 0) {
                    fxSplittersInitialized = true;
                    ToolUtilities.InvokeOnDispatcher(this, fxInitializeSplittersDelegate, null);
                }
            };

            // Each column gets a width-change handler that stores its width under its header text
            // and saves, and then receives any stored width; applying that width fires the
            // handler, which finds the same value and returns.
            foreach (var col in (symbolsList.View as GridView).Columns) {
                ((INotifyPropertyChanged)col).PropertyChanged += (sender, eventArgs) => {
                    if (eventArgs.PropertyName == "Width") {
                        try {
                            // The dictionary indexer throws for a header not seen before; the
                            // catch falls through so the new width is recorded.
                            if (column_widths[col.Header.ToString()] == col.Width) return;
                        } catch(Exception) {
                        }
                        column_widths[col.Header.ToString()] = col.Width;
                        Config.SaveConfig(this, true);
                    }
                };
                double? width = null;
                try {
                    // A missing key throws and is swallowed, leaving width null so the column
                    // keeps its XAML width.
                    width = column_widths[col.Header.ToString()];
                } catch(Exception) {
                }
                if (width.HasValue && width.Value != col.Width) {
                    col.Width = width.Value;
                }
            }

            initialized = true;
            explore_baseaddress_update();
            UpdateControls();
            // No worker exists yet, so this only clears and hides the status and symbol-count
            // boxes.
            CancelExploreRefresh();
        }
        /// <summary>
        /// Must run on the UI thread. Stops any running load, saves settings, marks the control
        /// uninitialized and unregisters from debugger events; Instance is cleared in finally even
        /// if an earlier step throws.
        /// </summary>
        public void Dispose() {
            ThreadHelper.ThrowIfNotOnUIThread("Dispose");
            try {
                if (theme_context != null) {
                    theme_context.Dispose();
                    theme_context = null;
                }

                CancelExploreRefresh();
                Config.SaveConfig(this, false);

                this.initialized = false;

                if (debugger != null) {
                    if (debugger_events_cookie != 0) {
                        debugger.UnadviseDebuggerEvents(debugger_events_cookie);
                        debugger_events_cookie = 0;
                    }
                    debugger = null;
                }
                dte = null;
            } finally {
                Instance = null;
            }
        }
        /// <summary>
        /// Called by the debugger; the real work in OnModeChange_Delayed is pushed through the
        /// dispatcher and S_OK is returned at once.
        /// </summary>
        public int OnModeChange(DBGMODE dbgmodeNew) {
            ThreadHelper.ThrowIfNotOnUIThread("OnModeChange");
            ToolUtilities.InvokeOnDispatcher(this, OnModeChange_Delayed, null);
            return VSConstants.S_OK;
        }

        private System.Timers.Timer _config_timer;
        public System.Timers.Timer config_timer {
            get { return _config_timer; }
            set { _config_timer = value; }
        }
        //
        // Config.IConfig
        //
        public void LoadConfig(Dictionary<string, object> configdb) {
            // Each key falls back to a default when absent: expander open, empty file name, sort
            // column 0 (Address) ascending, strip off, empty base address, PDB use off. The casts
            // expect the stored types to be the ones StoreConfig writes.
            object value = null; int sortColumnIndex = 0;
            value = null;
            configdb.TryGetValue("expander_filter", out value); if (value == null) { value = true; } unitsExpander.IsExpanded = (bool)value;
            value = null;
            configdb.TryGetValue("explore_filename", out value); if (value == null) { value = ""; } fileNameBox.Text = (string)value;
            value = null;
            configdb.TryGetValue("explore_symbol_sort_column", out value); if (value == null) { value = 0; }
            sortColumnIndex = (int)value;
            try {
                sortColumn = (symbols_sort_column)sortColumnIndex;
            } catch(Exception) {
                sortColumn = symbols_sort_column.Address;
            }
            //
            value = null;
            configdb.TryGetValue("explore_symbol_sort_ascending", out value); if (value == null) { value = true; } sortAscending = (bool)value;
            value = null;
            configdb.TryGetValue("explore_strip", out value); if (value == null) { value = false; } stripCheckBox.IsChecked = (bool)value;
            value = null;
            configdb.TryGetValue("explore_baseaddress", out value); if (value == null) { value = ""; } baseAddressBox.Text = (string)value;
            value = null;
            configdb.TryGetValue("explore_usepdb", out value); if (value == null) { value = false; } usePdbCheckBox.IsChecked = (bool)value;
            //
            value = null;
            // Splitter proportions keep their field defaults of 2 and 3 when no saved value
            // exists.
            configdb.TryGetValue("explore_splitter_p1", out value);
            if (value != null) splitter_p1 = (double)value;
            value = null;
            configdb.TryGetValue("explore_splitter_p2", out value);
            if (value != null) splitter_p2 = (double)value;
            value = "";
            configdb.TryGetValue("explore_symbol_column_widths", out value);
            // When deserialization yields null the current widths stay; otherwise they are
            // replaced wholesale by the saved ones.
            var cwDict = ToolUtilities.DeserializeFromXml<Dictionary<string, double>>((string)value);
            if (cwDict != null) {
                column_widths.Clear();
                foreach (var kvp in cwDict) {
                    column_widths[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Writes the same keys LoadConfig reads; indeterminate checkboxes are stored as false and
        /// column widths as an XML string.
        /// </summary>
        public void StoreConfig(Dictionary<string, object> configdb) {
            configdb["expander_filter"] = this.unitsExpander.IsExpanded;
            configdb["explore_filename"] = this.fileNameBox.Text;
            configdb["explore_symbol_sort_column"] = (int)sortColumn;
            configdb["explore_symbol_sort_ascending"] = sortAscending;
            configdb["explore_strip"] = stripCheckBox.IsChecked.GetValueOrDefault();
            configdb["explore_baseaddress"] = this.baseAddressBox.Text;
            configdb["explore_usepdb"] = usePdbCheckBox.IsChecked.GetValueOrDefault();
            configdb["explore_splitter_p1"] = splitter_p1;
            configdb["explore_splitter_p2"] = splitter_p2;
            configdb["explore_symbol_column_widths"] = ToolUtilities.SerializeToXml<Dictionary<string, double>>(column_widths);
        }

        //
        // Helpers
        //

        private void CancelExploreRefresh(bool hidestatusonly = false) {
            // With hidestatusonly true the symbol count stays visible, which the successful-load
            // path relies on. A live worker is aborted and joined for up to ServerTimeoutMs; if it
            // is still alive the symbol server channel is killed. Controls are refreshed only when
            // a worker existed.
            ThreadHelper.ThrowIfNotOnUIThread("CancelExploreRefresh");

            statusBox.Text = "";
            statusBox.Visibility = Visibility.Collapsed;
            if (!hidestatusonly) {
                symbolCountBox.Text = "";
                symbolCountBox.Visibility = Visibility.Collapsed;
            }

            if (explore_worker != null) {
                try {
                    if (explore_worker.IsAlive) {
                        explore_worker.Abort();
                        // Join returns false when the thread has not ended within the timeout.
                        if (!explore_worker.Join(Config.ServerTimeoutMs)) {
                            SymbolsExplorer.instance.KillChannel();
                        }
                    }
                } catch(Exception) {
                }
                explore_worker = null;
                UpdateControls();
            }
        }

        internal void UpdateControls() {
            ThreadHelper.ThrowIfNotOnUIThread("UpdateExploreGUI");

            // Refresh button
            refreshButton.IsEnabled = File.Exists(fileNameBox.Text);
            // Hidden rather than Collapsed keeps the layout slot, so the refresh and stop buttons
            // swap in place without shifting the toolbar.
            refreshButton.Visibility = explore_worker == null ? Visibility.Visible : Visibility.Hidden;

            // Cancel button
            stopButton.Visibility = explore_worker != null ? Visibility.Visible : Visibility.Hidden;

            clearFilterButton.IsEnabled = filterBox.Text.Length > 0;
            // Select All is enabled while at least one unit is unchecked; Select None while at
            // least one is checked.
            selectAllButton.IsEnabled = explore_units.Count > 0 && explore_units.Any(x => !x.unit_checked);
            selectNoneButton.IsEnabled = explore_units.Count > 0 && explore_units.Any(x => x.unit_checked);

            // Fetch Addr button
            takeFromDebuggerButton.Visibility = (dte.Debugger.CurrentMode == EnvDTE.dbgDebugMode.dbgDesignMode ? Visibility.Collapsed : Visibility.Visible);

            // Go To button
            disassemblyButton.IsEnabled = symbolsList.SelectedItems.Count > 0 && dte.Debugger.CurrentMode == EnvDTE.dbgDebugMode.dbgBreakMode;
            // The address-taking and Go To buttons are hidden outside a debug session; Go To is
            // further enabled only in break mode with a selection.
            disassemblyButton.Visibility = (dte.Debugger.CurrentMode == EnvDTE.dbgDebugMode.dbgDesignMode ? Visibility.Collapsed : Visibility.Visible);

            // The PDB option is offered only for a non-empty path whose extension is not .pdb in
            // any case; for example "app.dll" shows it and "app.PDB" hides it.
            usePdbCheckBox.Visibility = fileNameBox.Text.Length > 0 && System.IO.Path.GetExtension(fileNameBox.Text).ToLower() != ".pdb" ? Visibility.Visible : Visibility.Collapsed;

            // The strip option is hidden only when the PDB option is showing and unchecked, that
            // is, when a non-PDB file would be read without its PDB.
            stripCheckBox.Visibility = (usePdbCheckBox.Visibility != Visibility.Collapsed && !usePdbCheckBox.IsChecked.GetValueOrDefault()) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void explore_stop_Click(object sender, RoutedEventArgs e) {
            ThreadHelper.ThrowIfNotOnUIThread("explore_stop_Click");
            CancelExploreRefresh();
        }

        /// <summary>
        /// The file name and PDB choice are read here on the UI thread, because the worker thread
        /// cannot touch the controls. usePdb is true whenever its checkbox is hidden, such as for a
        /// .pdb path.
        /// </summary>
        private void explore_refresh_Click(object sender, RoutedEventArgs e) {
            ThreadHelper.ThrowIfNotOnUIThread("explore_refresh_Click");
            CancelExploreRefresh();

            string filename = this.fileNameBox.Text;
            bool usePdb = (usePdbCheckBox.Visibility != Visibility.Visible || usePdbCheckBox.IsChecked.GetValueOrDefault());
            explore_worker = new Thread(
                delegate () {
                    try {
                        // Clears the visible list first by displaying a null symbol set.
                        ToolUtilities.InvokeOnDispatcher(this, () => DisplaySymbols_Helper(null, false), null);
                        Symbols symbols = SymbolsExplorer.instance.GetAllSymbols(filename, usePdb, debugger);
                        if (symbols != null && symbols.symbols != null) {
                            ToolUtilities.InvokeOnDispatcher(this, () => GetAllSymbols_Finished_helper(symbols), null);
                        } else {
                            // A null result is sent down the same failure path as an exception
                            // from the loader.
                            throw new Exception("GetAllSymbols failed!");
                        }
                    } catch(Exception) {
                        // Failure handling runs on the dispatcher: a warning sound, the status
                        // text, then CancelExploreRefresh resets the status box and the worker
                        // field.
                        ToolUtilities.InvokeOnDispatcher(this, () => {
                            SystemSounds.Exclamation.Play();
                            statusBox.Text = "Failed!";
                            statusBox.Visibility = Visibility.Visible;
                            CancelExploreRefresh(false);
                        }, null);
                    }
                });
            // Controls are updated before the thread starts so the stop button is already showing.
            UpdateControls();
            explore_worker.Start();
        }

        /// <summary>
        /// Runs on the UI thread once a load completes. Display names are computed in parallel;
        /// each call writes only to its own symbol.
        /// </summary>
        private void GetAllSymbols_Finished_helper(Symbols symbols) {
            Parallel.ForEach(symbols.symbols, (symbol) => {
                ExploreControl.ComputeDisplayName(symbol);
            });

            ExploreControl.image_base_address = symbols.image_base_address;
            if (symbols.image_base_address.HasValue) {
                // Formats at least eight hex digits; for example 0x400000 becomes "0x00400000".
                // Setting the box fires its TextChanged handler, which reparses baseAddress.
                baseAddressBox.Text = string.Format("0x{0:x8}", symbols.image_base_address.Value);
            }

            ExploreControl.isManaged = symbols.is_managed;

            DisplaySymbols_Helper(symbols.symbols, false);

            // Passing true hides only the status box, keeping the count that DisplaySymbols_Helper
            // just set.
            CancelExploreRefresh(true);
        }

        /// <summary>
        /// Saves the new path and re-checks whether the refresh button can be enabled for it.
        /// </summary>
        private void explore_filename_TextChanged(object sender, RoutedEventArgs e) {
            ThreadHelper.ThrowIfNotOnUIThread("explore_filename_TextChanged");
            Config.SaveConfig(this, true);
            UpdateControls();
        }

        /// <summary>
        /// Picks a file with the common open dialog; a missing file only beeps. The choice is added
        /// to the recent list and loaded at once when LoadSymbolsOnDemand is set.
        /// </summary>
        private void BrowseFile_Explore_Click(object sender, RoutedEventArgs e) {
            ThreadHelper.ThrowIfNotOnUIThread("BrowseFile_Explore_Click");
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".pdb";
            dlg.FileName = fileNameBox.Text;
            dlg.Filter = Config.FileOpenFilter;
            if (dlg.ShowDialog(Window.GetWindow(this)).GetValueOrDefault()) {
                if (dlg.FileName == null || !File.Exists(dlg.FileName)) {
                    System.Media.SystemSounds.Exclamation.Play();
                    return;
                }
                fileNameBox.Text = dlg.FileName;
                Config.AddRecentFile(dlg.FileName);
                if (Config.LoadSymbolsOnDemand) {
                    explore_refresh_Click(null, null);
                }
            }
        }

        /// <summary>
        /// The Browse dialog must return exactly one existing file, or the method beeps and stops.
        /// A load may start, and the base address may then be taken from the debugger if the dialog
        /// asked for it.
        /// </summary>
        private void BrowseFile_Load_Click(object sender, RoutedEventArgs e) {
            ThreadHelper.ThrowIfNotOnUIThread("BrowseFile_Load_Click");
            using (Browse dlg = new Browse(false)) {
                dlg.Owner = Window.GetWindow(this);
                dlg.ShowModal();
                if (dlg.selected) {
                    if (dlg.selected_files == null || dlg.selected_files.Length != 1 || !File.Exists(dlg.selected_files[0])) {
                        System.Media.SystemSounds.Exclamation.Play();
                        return;
                    }
                    fileNameBox.Text = dlg.selected_files[0];
                    Config.AddRecentFile(dlg.selected_files[0]);
                    if (Config.LoadSymbolsOnDemand) {
                        explore_refresh_Click(null, null);
                    }
                    if (dlg.selected_take_from_debugger) {
                        explore_TakeFromDebugger_Click(null, null);
                    }
                }
            }
        }
        private void explore_symbols_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            ThreadHelper.ThrowIfNotOnUIThread("explore_symbols_SelectionChanged");
            UpdateControls();
        }

        /// <summary>
        /// Finds the ListViewItem under the double-click by walking up the tree from the original
        /// source. A Run is a text element, so the walk starts from its parent's parent. Any
        /// exception is swallowed.
        /// </summary>
        private void explore_symbols_DoubleClicked(object sender, RoutedEventArgs e) {
            ThreadHelper.ThrowIfNotOnUIThread("explore_symbols_DoubleClicked");
            if (sender != this.symbolsList) return;
            try {
                DependencyObject src;
                if (e.OriginalSource is System.Windows.Documents.Run) {
                    src = ((dynamic)e.OriginalSource).Parent.Parent;
                } else {
                    src = (DependencyObject)e.OriginalSource;
                }

                while (src != null && src != this.symbolsList) {
                    // The exact type is compared, so only a plain ListViewItem ends the walk; the
                    // walk stops at symbolsList itself.
                    if (src.GetType() == typeof(ListViewItem)) {
                        Symbol symbol = this.symbolsList.ItemContainerGenerator.ItemFromContainer(src as ListViewItem) as Symbol;
                        if (symbol != null) {
                            explore_Symbol_DoubleClicked(symbol, false);
                        }
                        return;
                    }
                    src = ToolUtilities.GetParent(src, true, false);
                }
            } catch(Exception) {
            }
        }

        /// <summary>
        /// Ctrl+C copies the selected symbols; key repeats are ignored so a held key copies once.
        /// </summary>
        private void explore_symbols_OnKeyDown(object sender, KeyEventArgs e) {
            if (sender != this.symbolsList) return;
            if (e.IsRepeat) return;
            if (e.Key == Key.C && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control) {
                if (this.symbolsList.SelectedItems.Count > 0) {
                    explore_symbols_copytoclipboard_selected(this.symbolsList.SelectedItems);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Setting Width to ActualWidth and then NaN makes WPF re-measure an auto-sized column to
        /// its content. The unit column is squeezed to zero width unless the last load was managed.
        /// </summary>
        private void AutoSizeGridView() {
            foreach (GridViewColumn column in (this.symbolsList.View as GridView).Columns) {
                if (column == unitColumn && !isManaged.GetValueOrDefault()) {
                    column.Width = 0;
                } else {
                    column.Width = column.ActualWidth;
                    column.Width = double.NaN;
                }
            }
        }

        /// <summary>
        /// Expanded: splitter shown, units row given star height, and the splitter-setup flag
        /// cleared so LayoutUpdated runs it again. Collapsed: splitter hidden and the row shrunk to
        /// its content.
        /// </summary>
        private void OnExpanderClick(object sender, RoutedEventArgs e) {
            if (unitsExpander.IsExpanded) {
                fxSplittersInitialized = false;
                unitsSplitter.Visibility = Visibility.Visible;
                unitsRow.Height = new GridLength(1, GridUnitType.Star);
            } else {
                unitsSplitter.Visibility = Visibility.Collapsed;
                unitsRow.Height = GridLength.Auto;
            }
            update_GridView_columns();
            Config.SaveConfig(this, true);
        }

        /// <summary>
        /// Turns off hit testing on the header gripper and gives it a plain arrow cursor, so the
        /// column edge cannot be dragged through it.
        /// </summary>
        private void GridViewColumnHeader_Loaded(object sender, RoutedEventArgs e) {
            GridViewColumnHeader column = sender as GridViewColumnHeader;
            var gripper = column.Template.FindName("PART_HeaderGripper", column) as System.Windows.Controls.Primitives.Thumb;

            if (gripper != null) {
                gripper.Background = gripper.Background;
                gripper.Cursor = System.Windows.Input.Cursors.Arrow;
                gripper.IsHitTestVisible = false;
            }
        }

        //
        // Event handlers
        //
        private void explore_units_onPreviewKeyDown(object sender, KeyEventArgs e) {
            // Space sets every selected unit to the opposite of the first selected unit's state.
            // For example, first checked and second unchecked: the target is unchecked, only the
            // first is collected, and both end unchecked. Ctrl+A selects every unit, adding only
            // those not yet selected.
            ThreadHelper.ThrowIfNotOnUIThread("explore_units_onPreviewKeyDown");
            if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None) {
                if (!e.IsRepeat) {
                    List<UnitListBoxItem> selectedItems = new List<UnitListBoxItem>();
                    bool? required_unit_check_value = null;
                    foreach (Object item in this.unitsList.SelectedItems) {
                        UnitListBoxItem ulbi = item as UnitListBoxItem;

                        if (ulbi != null) {
                            if (!required_unit_check_value.HasValue) {
                                required_unit_check_value = !ulbi.unit_checked;
                            }
                            if (required_unit_check_value != ulbi.unit_checked) {
                                selectedItems.Add(ulbi);
                            }
                        }
                    }
                    if (required_unit_check_value.HasValue) {
                        foreach (var UnitListBoxItem in selectedItems) {
                            UnitListBoxItem.unit_checked = required_unit_check_value.Value;
                        }
                        try {
                            suppress_unit_events++;
                            foreach (var UnitListBoxItem in selectedItems) {
                                UnitListBoxItem.unit_checked = required_unit_check_value.Value;
                            }
                        } finally {
                            suppress_unit_events--;
                        }
                    }

                    // Give the focus change a slight delay. That way things feel more responsive to the user
                    ToolUtilities.InvokeDelayed(this, 100, explore_units_PreviewKeyDown_Delayed, null);

                    // Passing true keeps the unit checklist as is and only re-filters the symbol
                    // list against the current check states.
                    DisplaySymbols(explore_symbols_all, true);

                    e.Handled = true;
                }
            }
            if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control) {
                foreach (UnitListBoxItem item in explore_units) {
                    if (!unitsList.SelectedItems.Contains(item)) {
                        unitsList.SelectedItems.Add(item);
                    }
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ignored while suppress_unit_events is above zero, so bulk changes made in code do not
        /// re-enter here. If the clicked unit is not selected it becomes the sole selection; with
        /// several units selected, the clicked box's new value is copied to all of them. The list
        /// is redrawn either way.
        /// </summary>
        private void explore_unit_CheckBox_Changed(object sender, RoutedEventArgs e) {
            ThreadHelper.ThrowIfNotOnUIThread("explore_unit_CheckBox_Changed");
            if (suppress_unit_events > 0) {
                return;
            }

            var checkBox = sender as CheckBox;
            if (checkBox != null) {
                UnitListBoxItem sender_unit = checkBox.DataContext as UnitListBoxItem;
                if (sender_unit != null) {
                    // Check to see if the list item is currently selected. If not, select it so that changes above 
                    // aren't made to vhat is considered selected below.
                    if (!unitsList.SelectedItems.Contains(sender_unit)) {
                        unitsList.SelectedItems.Clear();
                        unitsList.SelectedItems.Add(sender_unit);
                    }
                }

                if (unitsList.SelectedItems.Count > 1) {
                    try {
                        suppress_unit_events++;

                        // An indeterminate checkbox counts as checked.
                        bool newvalue = checkBox.IsChecked.GetValueOrDefault(true);
                        foreach (var selectedItem in unitsList.SelectedItems) {
                            var UnitListBoxItem = selectedItem as UnitListBoxItem;
                            if (UnitListBoxItem != null) {
                                UnitListBoxItem.unit_checked = newvalue;
                            }
                        }
                    } finally {
                        suppress_unit_events--;
                    }
                }

                // Give the focus change a slight delay. That way things feel more responsive to the user
                ToolUtilities.InvokeDelayed(this, 100, explore_units_filter_Delayed, null);
            }
            // Runs even when the sender is not a CheckBox.
            DisplaySymbols(explore_symbols_all, true);
        }

        /// <summary>
        /// Checks every unit except those whose names start with "*", which keep their state;
        /// events are suppressed during the loop and the list is redrawn once at the end.
        /// </summary>
        private void Units_SelectAll_Click(object sender, RoutedEventArgs e) {
            ThreadHelper.ThrowIfNotOnUIThread("Units_SelectAll_Click");
            try {
                suppress_unit_events++;

                foreach (var UnitListBoxItem in explore_units) {
                    if (!UnitListBoxItem.unitname.StartsWith("*"))
                        UnitListBoxItem.unit_checked = true;
                }
            } finally {
                suppress_unit_events--;
            }
            DisplaySymbols(explore_symbols_all, true);
        }

        /// <summary>
        /// The same as Select All but unchecks; names starting with "*" are left alone.
        /// </summary>
        private void Units_SelectNone_Click(object sender, RoutedEventArgs e) {
            ThreadHelper.ThrowIfNotOnUIThread("Units_SelectNone_Click");
            try {
                suppress_unit_events++;

                foreach (var UnitListBoxItem in explore_units) {
                    if (!UnitListBoxItem.unitname.StartsWith("*"))
                        UnitListBoxItem.unit_checked = false;
                }
            } finally {
                suppress_unit_events--;
            }
            DisplaySymbols(explore_symbols_all, true);
        }

        //
        // Members
        //
        private volatile bool asyncsearch_abort = false;
        /// <summary>
        /// Rows of the units checklist: unit names, type rows and the two address options, in the
        /// order of the sorted dictionary they are built from.
        /// </summary>
        private readonly ObservableCollection<UnitListBoxItem> explore_units = new ObservableCollection<UnitListBoxItem>();
        /// <summary>
        /// Saved heights of the units and symbols rows; only their ratio decides whether a drag is
        /// saved, and they default to 2:3.
        /// </summary>
        protected double splitter_p1 = 2;
        protected double splitter_p2 = 3;
        /// <summary>
        /// Saved column widths keyed by header text; filled from settings and updated whenever a
        /// column's width changes.
        /// </summary>
        protected readonly Dictionary<string, double> column_widths = new Dictionary<string, double>();

        private void explore_filter_TextChanged(object sender, TextChangedEventArgs e) {
            if (!initialized) return;

            explore_filter_string = filterBox.Text;

            // The delay grows with the system keyboard delay clamped to 0–3: (clamp + 1) × 250 +
            // 50, so 300 ms to 1050 ms; for example a keyboard delay of 1 gives 550 ms.
            int delayms = (Math.Min(3, Math.Max(0, SystemParameters.KeyboardDelay)) + 1) * 250 + 50;

            if (asyncsearch_timer == null) {
                asyncsearch_timer = new DispatcherTimer(TimeSpan.FromMilliseconds(delayms), DispatcherPriority.Background, explore_filter_TextChangedDelayed, this.Dispatcher);
                asyncsearch_timer.Start();
            } else {
                asyncsearch_timer.Stop();
                asyncsearch_timer.Interval = TimeSpan.FromMilliseconds(delayms);
                asyncsearch_timer.Start();
            }
        }

        /// <summary>
        /// Stops the timer so it fires once per pause, then re-filters keeping the unit checks and
        /// refreshes the buttons.
        /// </summary>
        private void explore_filter_TextChangedDelayed(Object sender, EventArgs e) {
            ThreadHelper.ThrowIfNotOnUIThread("explore_filter_TextChangedDelayed");
            (sender as DispatcherTimer).Stop();
            DisplaySymbols(explore_symbols_all, true);
            UpdateControls();
        }

        /// <summary>
        /// Escape clears the filter only while focus is inside the filter box; the text change then
        /// schedules a re-filter.
        /// </summary>
        private void explore_filter_PreviewKeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None && filterBox.IsKeyboardFocusWithin) {
                filterBox.Text = string.Empty;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Saves, reparses baseAddress, and refreshes the list's default collection view so its
        /// rows are rebuilt after baseAddress changed.
        /// </summary>
        private void explore_baseaddress_TextChanged(object sender, TextChangedEventArgs e) {
            if (!initialized) return;
            Config.SaveConfig(this, true);
            explore_baseaddress_update();
            CollectionViewSource.GetDefaultView(explore_symbols_sequence).Refresh();
        }

        /// <summary>
        /// Falls back to 0 when the text does not parse.
        /// </summary>
        private void explore_baseaddress_update() {
            var result = ParseBaseAddress(baseAddressBox.Text);
            if (result != null) {
                baseAddress = result.Value;
            } else {
                baseAddress = 0;
            }
        }
        /// <summary>
        /// Reads hexadecimal with an optional "0x" prefix and "h" suffix, case-insensitive. For
        /// example "0x7FF6A000" gives 0x7ff6a000, "400000h" gives 0x400000, an empty or "0x"-only
        /// string gives 0, and "zz" or null input throws inside the try and gives null.
        /// </summary>
        internal static ulong? ParseBaseAddress(string baseaddress) {
            try {
                string val = baseaddress.Trim().ToLower();
                if (val.StartsWith("0x")) {
                    val = val.Substring(2);
                }
                if (val.EndsWith("h")) {
                    val = val.Substring(0, val.Length - 1);
                }
                if (val.Length == 0) val = "0";
                return ulong.Parse(val, NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            } catch(Exception) {
                return null;
            }
        }

        /// <summary>
        /// Does nothing outside a debug session. In run mode it proceeds only when the flag is true
        /// and the user answers Yes; it then runs Debug.BreakAll and sleeps for SymbolTimeoutMs.
        /// The symbol's address, offset by baseAddress, is then opened in the disassembly view.
        /// </summary>
        private void explore_Symbol_DoubleClicked(Symbol symbol, bool breakallMsgBoxDefaultToYes = false) {
            ThreadHelper.ThrowIfNotOnUIThread("explore_Symbol_DoubleClicked");
            if (symbol == null) return;

            if (dte.Debugger.CurrentMode == EnvDTE.dbgDebugMode.dbgDesignMode) return;
            if (dte.Debugger.CurrentMode == EnvDTE.dbgDebugMode.dbgRunMode) {
                if (!breakallMsgBoxDefaultToYes) return;
                if (MessageBoxResult.No == MessageBox.Show(Window.GetWindow(this), "To show a symbol in the Disassembly View, the debugged process needs to be paused.\n\nDo you want to break?", "Visual Assist", MessageBoxButton.YesNo)) {
                    return;
                }
                ToolUtilities.InvokeOnDispatcher(this, () => {
                    ThreadHelper.ThrowIfNotOnUIThread("explore_Symbol_DoubleClicked");
                    dte.ExecuteCommand("Debug.BreakAll", "");
                    System.Threading.Thread.Sleep((int)Config.SymbolTimeoutMs);
                }, null);
            }

            string hexAddress = symbol.address.offset_address_string(baseAddress);

            STSControl.GotoDisassemblyAddress(dte, this, hexAddress);
        }

        /// <summary>
        /// Writes one line per item as absolute address, a tab, then the name; each item must be a
        /// Symbol. Nothing is written for an empty list, and a clipboard failure is reported in a
        /// message box.
        /// </summary>
        private void explore_symbols_copytoclipboard_selected(IList items) {
            StringBuilder sb = new StringBuilder();
            foreach (var symbol in items) {
                sb.AppendLine(((Symbol)symbol).address.absolute_address_string + "\t" + ((Symbol)symbol).name);
            }
            try {
                if (sb.Length > 0)
                    System.Windows.Forms.Clipboard.SetText(sb.ToString());
            } catch(Exception) {
                MessageBox.Show(Window.GetWindow(this), "An error occurred while attempting to update the system clipboard.", "Visual Assist", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Fills the base-address box with the load address of the module matching the current
        /// file, leaving it untouched when no match is found.
        /// </summary>
        private void explore_TakeFromDebugger_Click(object sender, RoutedEventArgs e) {
            ThreadHelper.ThrowIfNotOnUIThread("explore_TakeFromDebugger_Click");
            ulong? addr = GetModuleLoadAddress(dte, fileNameBox.Text, false);
            if (addr != null) {
                baseAddressBox.Text = string.Format("0x{0:x8}", addr.Value);
            }
        }
        /// <summary>
        /// Compares the search name without its extension, case-insensitively, with each module's
        /// symbol file name and then its path, across every debugged process. For example
        /// "C:\x\app.pdb" matches a module at "D:\bin\app.dll". The first match wins. Empty input
        /// returns null silently; design mode beeps whatever quiet says.
        /// </summary>
        internal static ulong? GetModuleLoadAddress(EnvDTE.DTE dte, string searchfilename, bool quiet) {
            ThreadHelper.ThrowIfNotOnUIThread("TakeFromDebugger");

            if (searchfilename == null || searchfilename == "") {
                return null;
            }
            if (dte.Debugger.CurrentMode == EnvDTE.dbgDebugMode.dbgDesignMode) {
                SystemSounds.Exclamation.Play();
                return null;
            }

            // Quite often, the pass in isn't what we want, so attempt to sanitize it before any compares.
            searchfilename = System.IO.Path.GetFileNameWithoutExtension(searchfilename);

            try {
                foreach (EnvDTE90.Process3 p in dte.Debugger.DebuggedProcesses) {
                    // A failure while reading one process's modules is swallowed so the search
                    // goes on with the next process.
                    try {
                        foreach (EnvDTE90.Module module in p.Modules) {

                            string filename;
                            if (module.SymbolFile != null && module.SymbolFile.Length > 0) {
                                filename = module.SymbolFile;
                                filename = System.IO.Path.GetFileNameWithoutExtension(filename);
                                if (0 == string.Compare(searchfilename, filename, true)) {
                                    return module.LoadAddress;
                                }
                            }

                            filename = module.Path;
                            filename = System.IO.Path.GetFileNameWithoutExtension(filename);
                            if (0 == string.Compare(searchfilename, filename, true)) {
                                return module.LoadAddress;
                            }
                        }
                    } catch(Exception) {
                    }
                }
            } catch(Exception) {
            }

            if (!quiet) SystemSounds.Exclamation.Play();
            return null;
        }

        /// <summary>
        /// Horizontal scrolling is ignored; vertical scrolling or a call with no event args re-runs
        /// column auto-sizing for the units list.
        /// </summary>
        private void explore_units_ScrollBar_ValueChanged(object sender, RoutedEventArgs e) {
            if (e != null && e.OriginalSource != null && e.OriginalSource is ScrollBar && (e.OriginalSource as ScrollBar).Orientation == Orientation.Horizontal) {
                return;
            }
            update_GridView_columns();
        }

        /// <summary>
        /// Setting Width to ActualWidth and then NaN makes each auto-sized units column re-measure
        /// to its current content.
        /// </summary>
        private void update_GridView_columns() {
            foreach (GridViewColumn column in (this.unitsList.View as GridView).Columns) {
                column.Width = column.ActualWidth;
                column.Width = double.NaN;
            }
        }
        /// <summary>
        /// Queues DisplaySymbols_Helper at Background priority and keeps the operation. A
        /// still-queued earlier operation is aborted; if it cannot be aborted because it has
        /// started and the caller is off the UI thread, asyncsearch_abort is raised and the call
        /// waits for it before queuing the new one.
        /// </summary>
        private void DisplaySymbols(Symbol[] symbols, bool preservecheckstate = false) {
            if (displaysymbols_task != null && !displaysymbols_task.Abort() && this.Dispatcher.Thread != Thread.CurrentThread) {
                try {
                    asyncsearch_abort = true;
                    displaysymbols_task.Wait();
                } finally {
                    displaysymbols_task = null;
                    asyncsearch_abort = false;
                }
            }

            this.displaysymbols_task = this.Dispatcher.BeginInvoke(
                new Action(() => {
                    ThreadHelper.ThrowIfNotOnUIThread("DisplaySymbolsAsyncPkg");
                    DisplaySymbols_Helper(symbols, preservecheckstate);
                }),
                DispatcherPriority.Background);
        }
        /// <summary>
        /// Rebuilds the visible list from a symbol set. Without preservecheckstate it first
        /// rebuilds the unit checklist; then it filters by address options, type, unit and filter
        /// text, sorts, fills the bound collection and updates the count. asyncsearch_abort is
        /// checked throughout and ends the run early; any exception is swallowed.
        /// </summary>
        private void DisplaySymbols_Helper(Symbol[] symbols, bool preservecheckstate = false) {
            ThreadHelper.ThrowIfNotOnUIThread("DisplaySymbols");
            try {
                asyncsearch_abort = false;

                // The given set becomes the shared full set; null clears the list and later shows
                // no count.
                explore_symbols_all = symbols;

                // Update explore_units
                if (symbols == null) {
                    this.explore_symbols_sequence.Clear();
                } else {
                    // Case-insensitive sorted dictionary, so units appear alphabetically whatever
                    // the symbol order.
                    var unitsDict = new SortedDictionary<string, bool>(StringComparer.CurrentCultureIgnoreCase);
                    var symbolTypes = new HashSet<string>();

                    if (!preservecheckstate) {
                        // Symbol type names and unit names are collected at the same time over the
                        // full set; units under the imports label start unchecked.
                        Parallel.Invoke(
                            () => {
                                // store a list of all symbol types
                                foreach (var x in explore_symbols_all) {
                                    if (asyncsearch_abort) return;
                                    symbolTypes.Add(x.GetType().Name);
                                }
                            },
                            () => {
                                foreach (var symbol in explore_symbols_all) {
                                    if (asyncsearch_abort) return;
                                    bool enabled = true;
                                    if (symbol.unitname.StartsWith(SymbolsServerConstants.imports_label, StringComparison.CurrentCultureIgnoreCase)) {
                                        enabled = false;
                                    }
                                    unitsDict[symbol.unitname] = enabled;
                                }
                            });

                        if (asyncsearch_abort) return;

                        foreach (var typename in symbolTypes) {
                            if (asyncsearch_abort) return;
                            bool enabled = true;
                            // Thunk symbols start hidden through their type row; every other type
                            // starts checked.
                            if (typename == typeof(Thunk).Name) {
                                enabled = false;
                            }
                            // Type rows share the checklist with units, told apart by the
                            // TypeLabel prefix.
                            unitsDict[Config.TypeLabel + typename] = enabled;
                        }

                        if (asyncsearch_abort) return;

                        // Store some general symbol filters
                        unitsDict[Config.AllowDuplicateAddressesOption] = false;
                        unitsDict[Config.AllowAddressZeroOption] = false;

                        // Bring in existing states
                        foreach (var unitkvp in explore_units) {
                            if (asyncsearch_abort) return;
                            if (unitsDict.ContainsKey(unitkvp.unitname)) {
                                unitsDict[unitkvp.unitname] = unitkvp.unit_checked;
                            }
                        }

                        explore_units.Clear();

                        foreach (var unitkvp in unitsDict) {
                            if (asyncsearch_abort) return;
                            explore_units.Add(new UnitListBoxItem(unitkvp));
                        }
                        if (asyncsearch_abort) return;
                        // Clearing ItemsSource before setting it again forces the checklist to
                        // rebind to the refilled collection.
                        unitsList.ItemsSource = null;
                        unitsList.ItemsSource = explore_units;
                        update_GridView_columns();
                    }

                    // Copies the current checks into unitsDict; when the checklist was kept,
                    // unitsDict starts empty and is filled only from here.
                    foreach (var unitkvp in explore_units) {
                        if (asyncsearch_abort) return;
                        unitsDict[unitkvp.unitname] = unitkvp.unit_checked;
                    }
                    // Both option rows must be in the checklist, since the indexer throws on a
                    // missing key.
                    var allowDuplicates = unitsDict[Config.AllowDuplicateAddressesOption];
                    // Seen-address set for hiding duplicates; null when duplicates are allowed,
                    // which skips that check.
                    var ignoreAddr = !allowDuplicates ? (new HashSet<ulong>()) : null;

                    var allowZeroAddress = unitsDict[Config.AllowAddressZeroOption];

                    // symbolTypes is reused to hold only the type names whose rows are checked,
                    // with the prefix stripped.
                    symbolTypes.Clear();
                    foreach (var unitkvp in unitsDict) {
                        if (asyncsearch_abort) return;
                        if (unitkvp.Value && unitkvp.Key.StartsWith(Config.TypeLabel))
                            symbolTypes.Add(unitkvp.Key.Substring(Config.TypeLabel.Length));
                    }

                    List<Symbol> secondaryentries = new List<Symbol>();
                    // Returns null to drop a symbol, otherwise its sort_name as the text matched
                    // against the filter. A symbol at an address already seen is dropped, but is
                    // kept aside in secondaryentries when it has a real unit name.
                    Func<Symbol, string> makefilter = (symbol) => {
                        if (!allowZeroAddress && symbol.address.absolute_address == 0)
                            return null;

                        if (asyncsearch_abort) return null;

                        if (ignoreAddr != null) {
                            if (ignoreAddr.Contains(symbol.address.absolute_address)) {
                                if (symbol.unitname != null && symbol.unitname != "" && symbol.unitname != SymbolsServerConstants.unit_none) {
                                    secondaryentries.Add(symbol);
                                }
                                return null;
                            }
                            ignoreAddr.Add(symbol.address.absolute_address);
                        }

                        if (!symbolTypes.Contains(symbol.GetType().Name))
                            return null;

                        if (!unitsDict[symbol.unitname])
                            return null;

                        return symbol.sort_name;
                    };

                    // The result is used as a List below, since FindIndex and item assignment are
                    // applied to it.
                    var displaysymbols = Browse.FilterByText<Symbol>(filterBox.Text, explore_symbols_all, makefilter, true);

                    if (asyncsearch_abort) return;

                    // Merge any secondaryentries new data into the main search results
                    foreach (var secondaryentry in secondaryentries) {
                        if (asyncsearch_abort) return;
                        var idx = displaysymbols.FindIndex(val => val.address.absolute_address == secondaryentry.address.absolute_address);
                        if (idx != -1) {
                            displaysymbols[idx] = secondaryentry;
                        }
                    }

                    if (asyncsearch_abort) return;

                    // Address and Name are ordered with PLINQ; Name ignores leading colons, so
                    // "::main" sorts as "main". Size, Type and Unit use the comparison methods.
                    switch (sortColumn) {
                        case symbols_sort_column.Address:
                            if (sortAscending) displaysymbols = displaysymbols.AsParallel().OrderBy(x => x.address.absolute_address).ToList();
                            else displaysymbols = displaysymbols.AsParallel().OrderByDescending(x => x.address.absolute_address).ToList();
                            break;
                        case symbols_sort_column.Name:
                            if (sortAscending) displaysymbols = displaysymbols.AsParallel().OrderBy(x => x.sort_name.TrimStart(':')).ToList();
                            else displaysymbols = displaysymbols.AsParallel().OrderByDescending(x => x.sort_name.TrimStart(':')).ToList();
                            break;
                        case symbols_sort_column.Size:
                            displaysymbols.Sort(symbols_sort_by_mixeddata_size);
                            break;
                        case symbols_sort_column.Type:
                            displaysymbols.Sort(symbols_sort_by_mixeddata_type);
                            break;
                        case symbols_sort_column.Unit:
                            displaysymbols.Sort(symbols_sort_by_mixeddata_unit);
                            break;
                    }

                    symbols = displaysymbols.ToArray();

                    // A fresh collection is made each time, so the old one bound to the list is
                    // not changed while it is replaced.
                    this.explore_symbols_sequence = new ObservableCollection<Symbol>();
                }
                symbolsList.ItemsSource = this.explore_symbols_sequence;
                symbolsList.SelectedIndex = -1;

                if (symbols != null) {
                    int counter = 0;
                    foreach (var item in symbols) {
                        // Every 100 items dispatcher events are pumped so input and queued work
                        // can run; if asyncsearch_abort is set meanwhile, the list is unbound and
                        // filling stops.
                        if ((++counter % 100) == 0) VaWPFTheming.WindowHelp.DoWPFEvents(symbolsList.Dispatcher);
                        if (asyncsearch_abort) {
                            symbolsList.ItemsSource = null;
                            symbolsList.SelectedIndex = -1;
                            return;
                        }
                        explore_symbols_sequence.Add(item);
                    }
                }

                var scrollViewer = ToolUtilities.FindChildWhere<ScrollViewer>(symbolsList, null);
                if (scrollViewer != null) {
                    scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                    scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                }

                // For example, 120 of 3400 shown gives "120 of 3400 symbols"; all of one shown
                // gives "1 symbol".
                int totalPresent = explore_symbols_sequence.Count;
                int totalAvailable = explore_symbols_all != null ? explore_symbols_all.Length : 0;

                if (totalAvailable > 0) {
                    string status;
                    if (totalPresent != totalAvailable) {
                        status = string.Format("{0} of {1} symbol{2}", totalPresent, totalAvailable, totalAvailable != 1 ? "s" : "");
                    } else {
                        status = string.Format("{0} symbol{1}", totalAvailable, totalAvailable != 1 ? "s" : "");
                    }
                    symbolCountBox.Text = status;
                    symbolCountBox.Visibility = Visibility.Visible;
                } else {
                    symbolCountBox.Text = "";
                    symbolCountBox.Visibility = Visibility.Collapsed;
                }

                UpdateControls();
            } catch(Exception) {
            }
        }

        /// <summary>
        /// Current sort column, restored from settings as an int and stored the same way.
        /// </summary>
        internal symbols_sort_column sortColumn;
        internal bool sortAscending = true; // True if ascending, false for descending.
        /// <summary>
        /// The collection bound to symbolsList; DisplaySymbols_Helper replaces or clears it.
        /// </summary>
        private ObservableCollection<Symbol> explore_symbols_sequence = new ObservableCollection<Symbol>();

        /// <summary>
        /// Static full symbol set from the last load, shared by every re-filter.
        /// </summary>
        private static Symbol[] explore_symbols_all = null;

        /// <summary>
        /// Last display operation queued by DisplaySymbols, kept so the next call can abort or wait
        /// for it.
        /// </summary>
        private System.Windows.Threading.DispatcherOperation displaysymbols_task = null;

        /// <summary>
        /// Fills display_name_cache and sort_name. It uses the undecorated name when there is one,
        /// otherwise the raw name: empty becomes "-", thunks are kept whole, export and import
        /// names are split at " @ ". Other names have their template arguments swapped for
        /// placeholders, are split by basic_name_split into prefix, name and suffix, then restored.
        /// The finally block stores the cache and, if sort_name is still empty, uses the working
        /// text.
        /// </summary>
        internal static void ComputeDisplayName(Symbol symbol) {
            string[] display_name = null;
            string r = "";
            try {
                {
                    UndecoratedSymbol x = symbol as UndecoratedSymbol;
                    if (x != null && x.undecorated_name.Length > 0) {
                        r = x.undecorated_name;
                    } else {
                        r = symbol.name;
                    }
                }

                if (r == null || r.Length == 0) {
                    display_name = new string[] { "-" };
                    return;
                }

                if (symbol is Thunk) {
                    display_name = new string[] { r };
                    return;
                }

                if (symbol is ExportSymbol || symbol is ImportSymbol) {
                    int at = r.IndexOf(" @ ");
                    if (at != -1) {
                        // For example "foo @ 12" becomes {"", "foo", " @ 12"}, so the name sits in
                        // the same middle slot as the regex split below.
                        display_name = new string[] { "", r.Substring(0, at), r.Substring(at) };
                    } else {
                        display_name = new string[] { r };
                    }
                    return;
                }

                Dictionary<string, string> unicodes = new Dictionary<string, string>();
                // The search resumes one past each replacement, whose text starts with '~', so
                // nested arguments stay inside their outer placeholder. For example
                // "std::vector<int>::push_back" becomes "std::vector~$~a$~$::push_back" with
                // "~$~a$~$" mapped to "<int>"; later spans use b, c and so on.
                for (int i = r.IndexOf('<'); i != -1 && i < r.Length; i = r.IndexOf('<', i + 1)) {
                    int? n = find_closing(r, i, r.Length, 1, '<', '>');
                    if (n.HasValue) {
                        var replace = "~$~" + ((char)('a' + unicodes.Count)).ToString() + "$~$";
                        unicodes[replace] = r.Substring(i, n.Value - i + 1);
                        r = r.Substring(0, i) + replace + r.Substring(n.Value + 1);
                    }
                }

                if (r.Contains('`')) {
                    // When the name contains a backtick and exactly three apostrophes, the first
                    // two become double quotes; for example "`a'b'c'" becomes "`a\"b\"c'".
                    if (r.Count(c => c == '\'') == 3) {
                        int i = r.IndexOf('\'');
                        r = r.Substring(0, i) + "\"" + r.Substring(i + 1);
                        i = r.IndexOf('\'');
                        r = r.Substring(0, i) + "\"" + r.Substring(i + 1);
                    }
                }

                Match m = basic_name_split.Match(r);
                // Needs three capture groups: group 2 is the sort name, groups 1 and 3 the text
                // before and after it, each with placeholders restored.
                if (m.Success && m.Groups.Count == 4) {
                    Func<string, string> replace_unicodes = (p) => {
                        foreach (var x in unicodes) {
                            p = p.Replace(x.Key, x.Value);
                        }
                        return p;
                    };
                    symbol.sort_name = replace_unicodes(m.Groups[2].Value);

                    display_name = new string[] {
                        m.Groups[1].Value.Length > 0 ? replace_unicodes(m.Groups[1].Value) : "",
                        symbol.sort_name,
                        m.Groups[3].Value.Length > 0 ? replace_unicodes(m.Groups[3].Value) : ""
                    };
                } else {
                    display_name = new string[] { r };
                }
            } catch(Exception) {
                display_name = new string[] { r };
            } finally {
                symbol.display_name_cache = display_name;
                if (symbol.sort_name == null || symbol.sort_name.Length == 0) symbol.sort_name = r;
            }
        }

        /// <summary>
        /// The numeric values are what settings store and what SetSort receives, so existing values
        /// must not be renumbered.
        /// </summary>
        internal enum symbols_sort_column {
            Address = 0,
            Name = 1,
            Size = 2,
            Type = 3,
            Unit = 4,
        };

        /// <summary>
        /// Row of the units checklist; each setter raises PropertyChanged only when the value
        /// really changes, so bound checkboxes stay in step without extra notifications.
        /// </summary>
        public class UnitListBoxItem : INotifyPropertyChanged {
            private string _unitname;
            private bool _unit_checked;

            public UnitListBoxItem(string unitname, bool unit_checked) {
                this.unitname = unitname;
                this.unit_checked = unit_checked;
            }
            public UnitListBoxItem(KeyValuePair<string, bool> p) {
                unitname = p.Key;
                unit_checked = p.Value;
            }

            /// <summary>
            /// For display only: forward slashes become backslashes and doubled backslashes are
            /// collapsed, so "src//a/b.cpp" shows as "src\a\b.cpp".
            /// </summary>
            public string unitname_display {
                get { return unitname.Replace('/', '\\').Replace("\\\\", "\\"); }
            }

            public string unitname {
                get { return _unitname; }
                set {
                    // string.Equals handles null on either side, so a null name can be set and
                    // compared.
                    if (!string.Equals(_unitname, value)) {
                        _unitname = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("unitname"));
                    }
                }
            }

            public bool unit_checked {
                get { return _unit_checked; }
                set {
                    if (_unit_checked != value) {
                        _unit_checked = value;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("unit_checked"));
                    }
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
