/*
 * Implements a modal WPF picker for choosing one or more .pdb, .dll or .exe files from one of six
 * sources, switched by radio buttons: a typed path, a scanned directory, directories from a
 * symbol-path environment variable, the debugger's symbol settings, modules of the processes being
 * debugged, or a recent-files history. Each source is an IFeatures object, plus IFiles or
 * IFilteredFiles when it produces a list. Its Features flags decide which controls
 * _OnRadioButtonClick shows, and its UpdateButtons and GetSelectedFilenames drive the OK button
 * and the result. A refresh calls BeforeFillFiles on the UI thread to capture parameters, then
 * FillFiles on a worker thread that posts entries back through the dispatcher, with an
 * InterlockedBool as the shared cancel flag. OK_Click publishes selected, selected_files and
 * selected_take_from_debugger and records the choices as recent files; control state and window
 * placement round-trip through LoadConfig and StoreConfig.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.IO;
using System.Windows.Threading;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Media;
using EnvDTE90;
using VaWPFTheming;
using DradaVia.VaDebuggerTools;
using Thread = System.Threading.Thread;


namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
    /// <summary>
    /// Interaction logic for Browse.xaml
    /// </summary>
    public partial class Browse : GlowingWindow, Config.IConfig, IDisposable
    {
        /// <summary>
        /// Set in OnLoaded and cleared in Dispose, so it refers to the window only between loading
        /// and disposal.
        /// </summary>
        internal static Browse Instance;
        bool _initialized = false;
        /// <summary>
        /// Stays false until OnLoaded has wired every handler; selected_filter_TextChanged ignores
        /// edits until then, so text written into the filter box during setup is not treated as
        /// user input.
        /// </summary>
        public bool initialized { get { return _initialized; } private set { _initialized = value; } }
        /// <summary>
        /// Indexed by radiobutton_selection, so its order must match that enum: position 0 is File
        /// and position 5 is RecentFiles.
        /// </summary>
        RadioButton[] radiobuttons;
        IVsDebugger VSDebugger;
        IDisposable themeContext;
        DTE dte;
        /// <summary>
        /// Major version of the host IDE, parsed in OnLoaded; it is static, so it keeps the value
        /// from the most recently loaded window.
        /// </summary>
        public static int vsver { get; private set; }
        /// <summary>
        /// Chosen at construction; OnLoaded turns it into Extended or Single selection on the
        /// found-files list.
        /// </summary>
        protected readonly bool allow_multiselect;
        /// <summary>
        /// Worker thread of the current refresh, or null when none runs; _OnRadioButtonClick reads
        /// it to choose between the refresh and stop buttons.
        /// </summary>
        Thread thread_refresh;
        /// <summary>
        /// The cancel flag of the provider that started thread_refresh, kept so StopRefresh can
        /// signal that provider even after the user switches source.
        /// </summary>
        InterlockedBool thread_refresh_cancel;
        /// <summary>
        /// The provider behind the selected radio button; UpdateButtons, OK_Click, filtering and
        /// column layout all delegate to it.
        /// </summary>
        IFeatures current_files_provider;

        /// <summary>
        /// One provider object per source. The four built on static_filtered_files keep their lists
        /// in static fields, so a new dialog shows the lists an earlier one built.
        /// </summary>
        internal readonly @file fileSource = new @file();
        internal readonly dirs dirsSource = new dirs();
        internal readonly envvars envVarsSource = new envvars();
        internal readonly vssettings vsSettingsSource = new vssettings();
        internal readonly recent_files recentFilesSource = new recent_files();
        internal readonly debugger debuggerSource = new debugger();

        /// <summary>
        /// Theme setup runs before InitializeComponent so that the themed resources exist when the
        /// XAML is loaded.
        /// </summary>
        public Browse(bool allow_multiselect)
        {
            // Kept so Dispose can release the theme context when the window goes away.
            themeContext = ThemeContext.EnsureContextInitialized();
            this.allow_multiselect = allow_multiselect;
            this.ResizeGripSize = 10;
            InitializeComponent();
        }

        public System.Timers.Timer config_timer { get; set; }

        /// <summary>
        /// The message-center session is disposed when the modal window returns, including when
        /// showing it throws.
        /// </summary>
        public void ShowModal()
        {
            using (MessageCenter.BeginModalDialogSession(this, "Visual Assist"))
            {
                ThemeContext.ShowModalWindowInVS(this, true);
            }
        }

        /// <summary>
        /// Reports an exception that escaped the dispatcher, then detaches itself so later
        /// exceptions on that dispatcher are not routed here.
        /// </summary>
        static void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageCenter.ShowException(e.Exception);
            if (e.Dispatcher != null)
                e.Dispatcher.UnhandledException -= Dispatcher_UnhandledException;
            // Marking it handled keeps WPF from treating the exception as fatal.
            e.Handled = true;

            // The message-center parent is closed only when it is not the IDE main window; any
            // failure while closing is swallowed.
            if (MessageCenter.Parent != null && MessageCenter.Parent != Application.Current.MainWindow)
            {
                try { MessageCenter.Parent.Close(); } catch { }
            }
        }

        /// <summary>
        /// Gathers IDE services, restores saved settings, adapts the debugger option to the debug
        /// state, wires handlers, and finally marks the window initialized and applies the selected
        /// source with a possible auto-refresh.
        /// </summary>
        protected override void OnLoaded(RoutedEventArgs args)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnLoaded");
            base.OnLoaded(args);
            Instance = this;
            // Built before the config is restored, because SelectRadio and GetSelectedRadio index
            // into this array.
            radiobuttons = new RadioButton[] {
                fileRadio,
                dirsRadio,
                envVarsRadio,
                vsSettingsRadio,
                debuggerRadio,
                recentFilesRadio
            };
            dte = Package.GetGlobalService(typeof(SDTE)) as DTE;
            // Takes the part before the first dot, so a version string of "17.0" gives 17.
            vsver = int.Parse(dte.Version.Split('.')[0]);
            VSDebugger = Package.GetGlobalService(typeof(SVsShellDebugger)) as IVsDebugger;
            Config.RestoreConfig(this);
            try
            {
                // Design mode means no debug session. The whole block sits in a try because the
                // debugger object can throw, and any failure leaves the radio buttons as restored.
                var is_debugging = dte.Debugger.CurrentMode != dbgDebugMode.dbgDesignMode;
                if (!is_debugging)
                {
                    // A restored selection of the debugger source is moved to File, because that
                    // source has nothing to list outside a debug session.
                    if (debuggerRadio.IsChecked == true)
                        set_radiobuttons_selection(radiobuttons, (int)radiobutton_selection.File);
                }
                debuggerRadio.IsEnabled = is_debugging;
                debuggerRadio.Visibility = is_debugging ? Visibility.Visible : Visibility.Collapsed;
            }
            catch { }

            if (allow_multiselect)
                foundFilesList.SelectionMode = System.Windows.Controls.SelectionMode.Extended;
            else
                foundFilesList.SelectionMode = System.Windows.Controls.SelectionMode.Single;

            // Each visibility change posts a UI refresh without stopping any running refresh.
            this.IsVisibleChanged += (object send, DependencyPropertyChangedEventArgs e) =>
            {
                ToolUtilities.InvokeOnDispatcher(this, () => { this._OnRadioButtonClick(false); }, null);
            };

            // Checked fires only on the button that becomes checked, so a source switch produces
            // one call.
            foreach (RadioButton r in radiobuttons)
                r.Checked += OnRadioButtonClick;
            // Applies the restored source to the controls before the text handlers below exist, so
            // that setup is not saved as an edit.
            _OnRadioButtonClick(false);

            // Typing in either path box saves settings and re-evaluates the buttons, because the
            // file and dirs sources enable OK or refresh from File.Exists and Directory.Exists on
            // these texts.
            filenameTextBox.TextChanged += (object sender, TextChangedEventArgs e) => { Config.SaveConfig(this, true); UpdateButtons(); };
            dirTextBox.TextChanged += (object sender, TextChangedEventArgs e) => { Config.SaveConfig(this, true); UpdateButtons(); };
            recursiveCheckBox.Click += (object sender, RoutedEventArgs e) => { Config.SaveConfig(this, true); };
            groupByFilenameCheckBox.Click += (object sender, RoutedEventArgs e) => { Config.SaveConfig(this, true); };
            clearFilterButton.Click += (object sender, RoutedEventArgs e) => { filterTextBox.Text = ""; };
            // Hides the columns the current source does not use, before the first layout.
            UpdateExpandedColumns();

            var sv = ToolUtilities.FindChildWhere<ScrollViewer>(foundFilesList, null);
            if (sv != null)
            {
                sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            }

            // Set before the last pass so filter edits are handled from here on.
            initialized = true;
            // Passing true stops any earlier refresh and lets _OnRadioButtonClick auto-start a
            // refresh when the chosen list is empty.
            _OnRadioButtonClick(true);
        }

        /// <summary>
        /// Stops the worker thread first, then drops the IDE references and the theme context.
        /// </summary>
        public void Dispose()
        {
            try
            {
                StopRefresh();
                initialized = false;
                VSDebugger = null;
                if (themeContext != null)
                {
                    themeContext.Dispose();
                    themeContext = null;
                }
                dte = null;
            }
            finally
            {
                // Cleared in finally so the static Instance never outlives a failed cleanup.
                Instance = null;
            }
        }

        /// <summary>
        /// Restores the selected source, the path texts, the checkboxes, the recent-files list and
        /// the window rectangle from the config dictionary filled by StoreConfig.
        /// </summary>
        public void LoadConfig(Dictionary<string, object> configdb)
        {
            object radio_selected = 0;
            // A missing key leaves the out value null, so each read falls back to a default:
            // source 0 (File), empty texts, selection -1 and unchecked boxes. The casts expect the
            // types StoreConfig writes: int, string, bool and double.
            configdb.TryGetValue("select_radio", out radio_selected); if (radio_selected == null) radio_selected = 0;
            SelectRadio((int)radio_selected);

            object file_selected = null;
            configdb.TryGetValue("selected_filename", out file_selected); if (file_selected == null) file_selected = "";
            filenameTextBox.Text = (string)file_selected;

            file_selected = null;
            configdb.TryGetValue("selected_dirname", out file_selected); if (file_selected == null) file_selected = "";
            dirTextBox.Text = (string)file_selected;

            radio_selected = null;
            // The recent-files source is a fresh instance for each window, so its selection index
            // has to be restored here.
            configdb.TryGetValue("recent_files_sel", out radio_selected); if (radio_selected == null) radio_selected = -1;
            recentFilesSource.files_sel = (int)radio_selected;

            // recursive
            object recursive_selected = null;
            configdb.TryGetValue("selected_recursive", out recursive_selected); if (recursive_selected == null) recursive_selected = false;
            recursiveCheckBox.IsChecked = (bool)recursive_selected;

            // group by filename
            recursive_selected = null;
            configdb.TryGetValue("group_by_filename", out recursive_selected); if (recursive_selected == null) recursive_selected = false;
            groupByFilenameCheckBox.IsChecked = (bool)recursive_selected;

            recentFilesSource.files.Clear();
            // Recent paths whose files no longer exist are dropped from the shared list before the
            // entries are rebuilt.
            Config.RecentFiles.RemoveAll((x) => { return !System.IO.File.Exists(x); });
            foreach (var f in Config.RecentFiles)
                recentFilesSource.files.Add(new FileTreeEntry(f));

            object x = null, y = null, w = null, h = null,
                max = null;
            configdb.TryGetValue("browse_window_position_x", out x);
            configdb.TryGetValue("browse_window_position_y", out y);
            configdb.TryGetValue("browse_window_position_width", out w);
            configdb.TryGetValue("browse_window_position_height", out h);
            configdb.TryGetValue("browse_window_maximized", out max);
            // The rectangle is applied only when all five keys are present, so a partial record
            // leaves the XAML defaults in place.
            if (x != null && y != null && w != null && h != null && max != null)
            {
                Left = (double)x;
                Top = (double)y;
                Width = (double)w;
                Height = (double)h;
                // Maximizing after setting the bounds keeps those bounds as the restore size.
                if ((bool)max)
                    WindowState = WindowState.Maximized;
            }
        }

        /// <summary>
        /// Writes the state that LoadConfig reads back, using the same keys and value types.
        /// </summary>
        public void StoreConfig(Dictionary<string, object> configdb)
        {
            configdb["select_radio"] = (int)GetSelectedRadio();
            configdb["selected_filename"] = filenameTextBox.Text;
            configdb["selected_dirname"] = dirTextBox.Text;
            configdb["recent_files_sel"] = recentFilesSource.files_sel;
            configdb["selected_recursive"] = (bool)(recursiveCheckBox.IsChecked == true);
            configdb["group_by_filename"] = (bool)(groupByFilenameCheckBox.IsChecked == true);

            // While maximized, RestoreBounds holds the normal-size rectangle, so that rectangle is
            // saved with the maximized flag; Left, Top, Width and Height would describe the
            // maximized window instead.
            if (this.WindowState == System.Windows.WindowState.Maximized)
            {
                configdb["browse_window_position_x"] = this.RestoreBounds.Left;
                configdb["browse_window_position_y"] = this.RestoreBounds.Top;
                configdb["browse_window_position_width"] = this.RestoreBounds.Width;
                configdb["browse_window_position_height"] = this.RestoreBounds.Height;
                configdb["browse_window_maximized"] = true;
            }
            else
            {
                configdb["browse_window_position_x"] = Left;
                configdb["browse_window_position_y"] = Top;
                configdb["browse_window_position_width"] = Width;
                configdb["browse_window_position_height"] = Height;
                configdb["browse_window_maximized"] = false;
            }
        }

        /// <summary>
        /// Saves on close with false as the second argument, where every other call in the file
        /// passes true.
        /// </summary>
        private void Closing2(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Config.SaveConfig(this, false);
        }

        /// <summary>
        /// A null sender and null event args mark an internal call, which does not stop a running
        /// refresh; a real Checked event does.
        /// </summary>
        private void OnRadioButtonClick(object sender, RoutedEventArgs e)
        {
            _OnRadioButtonClick(sender != null || e != null);
        }

        /// <summary>
        /// Maps the checked radio button to its provider, then shows or hides every optional
        /// control from that provider's Features flags, rebinds the list and filter text, updates
        /// the buttons and saves. When stop_previous_thread is true it first stops a running
        /// refresh and may start a new one.
        /// </summary>
        void _OnRadioButtonClick(bool stop_previous_thread)
        {
            if (stop_previous_thread)
                StopRefresh();
            // With no button checked this falls back to File.
            switch (GetSelectedRadio(radiobutton_selection.File))
            {
                case radiobutton_selection.File:
                    current_files_provider = fileSource;
                    break;
                case radiobutton_selection.Dirs:
                    current_files_provider = dirsSource;
                    break;
                case radiobutton_selection.EnvVars:
                    current_files_provider = envVarsSource;
                    break;
                case radiobutton_selection.VsSettings:
                    current_files_provider = vsSettingsSource;
                    break;
                case radiobutton_selection.RecentFiles:
                    current_files_provider = recentFilesSource;
                    break;
                case radiobutton_selection.Debugger:
                    current_files_provider = debuggerSource;
                    break;
            }
            // Runs after the provider changes, because column visibility depends on the new
            // provider.
            UpdateExpandedColumns();
            filenameGrid.Visibility = current_files_provider.features.HasFlag(Features.has_filename) ? Visibility.Visible : Visibility.Collapsed;
            dirGrid.Visibility = current_files_provider.features.HasFlag(Features.has_dir) ? Visibility.Visible : Visibility.Collapsed;
            clearHistoryButton.Visibility = current_files_provider.features.HasFlag(Features.has_clear_history) ? Visibility.Visible : Visibility.Collapsed;
            // Hidden rather than Collapsed keeps the layout stable while the two buttons swap:
            // refresh while idle, stop while thread_refresh is running.
            if (current_files_provider.features.HasFlag(Features.has_refresh))
            {
                refreshButton.Visibility = thread_refresh == null ? Visibility.Visible : Visibility.Hidden;
                stopButton.Visibility = thread_refresh != null ? Visibility.Visible : Visibility.Hidden;
            }
            else
            {
                refreshButton.Visibility = Visibility.Collapsed;
                stopButton.Visibility = Visibility.Collapsed;
            }
            recursiveCheckBox.Visibility = current_files_provider.features.HasFlag(Features.has_recursive) ? Visibility.Visible : Visibility.Collapsed;
            groupByFilenameCheckBox.Visibility = current_files_provider.features.HasFlag(Features.has_group_by_filename) ? Visibility.Visible : Visibility.Collapsed;
            // Sources with has_found_files are cast to IFiles, and their saved index is reapplied
            // after the list is bound.
            if (current_files_provider.features.HasFlag(Features.has_found_files))
            {
                var ff = (current_files_provider as IFiles);
                foundFilesList.Visibility = Visibility.Visible;
                foundFilesList.ItemsSource = ff.files;
                foundFilesList.SelectedIndex = ff.files_sel;
            }
            else
            {
                foundFilesList.Visibility = Visibility.Hidden;
                foundFilesList.ItemsSource = null;
            }
            // The filter box shows the text saved with the provider, so each source keeps its own
            // filter.
            if (current_files_provider.features.HasFlag(Features.has_filter))
            {
                var ff = (current_files_provider as IFilteredFiles);
                filterLabel.Visibility = Visibility.Visible;
                filterGrid.Visibility = Visibility.Visible;
                filterTextBox.Text = ff.files_filter;
            }
            else
            {
                filterLabel.Visibility = Visibility.Collapsed;
                filterGrid.Visibility = Visibility.Collapsed;
            }
            UpdateButtons();
            Config.SaveConfig(this, true);

            // An auto-refresh starts only for a real switch when the list is visible and empty and
            // refresh is visible and enabled. For example, choosing the environment-variable
            // source for the first time starts a scan, while returning to it with results already
            // in place does not.
            if (stop_previous_thread)
            {
                if (foundFilesList.IsEnabled && foundFilesList.Visibility == Visibility.Visible && foundFilesList.Items.Count == 0 && refreshButton.IsEnabled && refreshButton.Visibility == Visibility.Visible)
                {
                    ToolUtilities.InvokeOnDispatcher(this, () => { select_refresh_Click(null, null); }, null);
                }
            }
        }

        /// <summary>
        /// Mirrors the list's selected index into the provider so the selection comes back on the
        /// next switch; for the static sources it also survives into the next dialog.
        /// </summary>
        private void found_files_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var ff = (current_files_provider as IFiles);
            if (ff == null)
                return;
            if (ff.files_sel != foundFilesList.SelectedIndex)
                ff.files_sel = foundFilesList.SelectedIndex;
            UpdateButtons();
        }

        /// <summary>
        /// Saves the new filter on the provider, clears its saved selection, then rebuilds the list
        /// through ApplyFilterAndRefreshFiles, which keeps whichever selected items still match.
        /// </summary>
        private void selected_filter_TextChanged(object sender, RoutedEventArgs e)
        {
            if (!initialized)
                return;
            var ff = (current_files_provider as IFilteredFiles);
            if (ff == null)
                return;
            ff.files_filter = filterTextBox.Text;
            ff.files_sel = -1;
            Config.SaveConfig(this, true);
            ApplyFilterAndRefreshFiles();
            UpdateButtons();
            UpdateExpandedColumns();
        }

        /// <summary>
        /// Picking a file in the dialog accepts it at once: the path goes into the text box and
        /// OK_Click closes the window.
        /// </summary>
        private void BrowseFile_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box
            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".pdb"; // Default file extension
            dlg.FileName = filenameTextBox.Text;
            dlg.Filter = Config.FileOpenFilter;

            // Show open file dialog box
            if (dlg.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
            {
                // Process open file dialog box results 
                filenameTextBox.Text = dlg.FileName;
                // Null arguments mark an internal call; OK_Click does not read them.
                OK_Click(null, null);
            }
        }

        /// <summary>
        /// The folder dialog is owned by this window through a Win32 handle wrapper, and a chosen
        /// folder starts a scan at once.
        /// </summary>
        private void BrowseDir_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.Description = Config.FolderDialogDescription;
            dlg.SelectedPath = dirTextBox.Text;
            dlg.ShowNewFolderButton = false;
            if (System.Windows.Forms.DialogResult.OK == dlg.ShowDialog(Utils.GetIWin32Window(this)))
            {
                dirTextBox.Text = dlg.SelectedPath;
                // Reached while the dirs source is shown, because the browse button belongs to the
                // dir row that only that source displays.
                select_refresh_Click(null, null);
            }
        }

        /// <summary>
        /// Asks the worker to stop, then forces it if needed, clears the thread state and refreshes
        /// the controls so that refresh replaces stop. Errors from waiting or aborting are
        /// swallowed.
        /// </summary>
        void StopRefresh()
        {
            if (thread_refresh != null)
            {
                try
                {
                    if (thread_refresh.IsAlive)
                    {
                        if (thread_refresh_cancel != null)
                        {
                            // The worker gets 500 ms to notice the flag, which FillFiles2 checks
                            // before each path, each file and each batch item.
                            thread_refresh_cancel.Value = true;
                            thread_refresh.Join(500);
                        }
                        if (thread_refresh.IsAlive)
                        {
                            // A thread still alive after the grace period is aborted, and the
                            // unbounded Join waits until it has really ended.
                            thread_refresh.Abort();
                            thread_refresh.Join();
                        }
                    }
                }
                catch (Exception) { }
                thread_refresh = null;
                thread_refresh_cancel = null;
                // Runs only when a thread existed, so the refresh and stop buttons swap back.
                _OnRadioButtonClick(false);
            }

            UpdateExpandedColumns();
        }

        /// <summary>
        /// Rebuilds the list after stopping, so the view holds the filtered and sorted subset of
        /// whatever had been collected.
        /// </summary>
        private void select_stop_Click(object sender, RoutedEventArgs e)
        {
            StopRefresh();
            ToolUtilities.InvokeOnDispatcher(this, ApplyFilterAndRefreshFiles, null);
        }

        /// <summary>
        /// Starts a new scan for the current source: the old worker stops, the list empties,
        /// BeforeFillFiles captures parameters from the controls on the UI thread, and a new thread
        /// runs FillFiles with them. A false result from BeforeFillFiles plays a warning sound and
        /// starts nothing.
        /// </summary>
        private void select_refresh_Click(object sender, RoutedEventArgs e)
        {
            StopRefresh();
            var current_files_provider = (this.current_files_provider as IFiles);
            // The cast expects the current source to implement IFiles, which holds for every
            // source that shows a refresh button.
            current_files_provider.files.Clear();
            current_files_provider.files_sel = -1;
            var @params = new Dictionary<string, object>();
            if (!current_files_provider.BeforeFillFiles(this, @params))
            {
                SystemSounds.Exclamation.Play();
                return;
            }
            // The flag is reset before the thread starts, so a cancel left over from an earlier
            // stop does not end the new scan at once.
            if (current_files_provider.cancel_refresh != null)
                current_files_provider.cancel_refresh.Value = false;
            thread_refresh_cancel = current_files_provider.cancel_refresh;
            // The lambda captures the local provider and params, so a later source switch does not
            // redirect this scan.
            thread_refresh = new Thread(() =>
                {
                    current_files_provider.FillFiles(this, @params);

                    // On completion the list is filtered and sorted once more on the UI thread,
                    // and StopRefresh clears the thread fields.
                    ToolUtilities.InvokeOnDispatcher(this, () => { ApplyFilterAndRefreshFiles(); StopRefresh(); }, null);
                }
            );
            // Called after thread_refresh is assigned and before it starts, so the stop button is
            // already showing when work begins.
            _OnRadioButtonClick(false);
            thread_refresh.Start();
        }

        /// <summary>
        /// Grouping changes both the match key (file name or full path) and the visible columns, so
        /// the list and the column layout are rebuilt.
        /// </summary>
        private void group_by_filename_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilterAndRefreshFiles();
            UpdateExpandedColumns();
        }

        /// <summary>
        /// Horizontal scrolling is ignored; other scroll changes re-fit the column widths.
        /// </summary>
        private void found_files_ScrollBar_ValueChanged(object sender, RoutedEventArgs e)
        {
            if (e != null && e.OriginalSource != null && (e.OriginalSource is ScrollBar) && ((e.OriginalSource as ScrollBar).Orientation == Orientation.Horizontal))
                return;
            UpdateExpandedColumns();
        }

        /// <summary>
        /// Hides each column the provider reports as collapsed and re-fits the rest, then shows the
        /// header row only when more than one column remains. Sources without IExpandColumn show
        /// every column.
        /// </summary>
        void UpdateExpandedColumns()
        {
            var visible_columns = 0;
            foreach (GridViewColumn c in (foundFilesList.View as GridView).Columns)
            {
                bool is_visible = true;
                if (current_files_provider is IExpandColumn)
                    is_visible = (current_files_provider as IExpandColumn).IsColumnExpanded(this, c);
                if (!is_visible)
                {
                    // a GridViewColumn can only be hidden by setting its width to zero
                    c.Width = 0;
                    continue;
                }

                // Writing the actual width and then NaN makes WPF auto-size the column again from
                // its current content.
                c.Width = c.ActualWidth;
                c.Width = double.NaN;
                visible_columns++;
            }

            try
            {
                // If grouping is off, only the path and date columns stay, so 2 columns show the
                // header; a single visible column hides it.
                var gvhp = ToolUtilities.FindChildWhere<GridViewHeaderRowPresenter>(foundFilesList, null);
                if (gvhp != null)
                    gvhp.Visibility = visible_columns > 1 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception) { /* Bad visual tree */ }
        }

        /// <summary>
        /// Rebuilds the visible list from the provider's full list, then reselects the earlier
        /// selection where it survived and scrolls to it.
        /// </summary>
        void ApplyFilterAndRefreshFiles()
        {
            // The selection is copied first because clearing the bound collection in
            // ApplySortAndFilter drops it.
            var is_currently_selected = new object[foundFilesList.SelectedItems.Count];
            if (foundFilesList.SelectedItems.Count > 0)
                foundFilesList.SelectedItems.CopyTo(is_currently_selected, 0);
            (current_files_provider as IFilteredFiles)?.ApplySortAndFilter(this);

            // Track the lowest and highest surviving index, seeded with the extremes so a value
            // left unchanged means nothing survived.
            var indexes = new int[] { int.MaxValue, int.MinValue };
            var ofInterest = new object[2];
            foreach (var ii in is_currently_selected)
            {
                var fte = ii as FileTreeEntry;
                if (fte != null)
                {
                    var i = (foundFilesList.Items.IndexOf(fte));
                    if (i >= 0)
                    {
                        indexes[0] = Math.Min(indexes[0], i);
                        indexes[1] = Math.Max(indexes[1], i);
                        var item = foundFilesList.Items[i];
                        if (indexes[0] == i)
                            ofInterest[0] = item;
                        if (indexes[1] == i)
                            ofInterest[1] = item;
                        foundFilesList.SelectedItems.Add(item);
                    }
                }
            }
            // The first pass scrolls to and focuses the lowest item and the second does the same
            // for the highest, so the selection's end ends up in view. Example: survivors at 3 and
            // 7 scroll to 3 and then 7; a single survivor at 4 scrolls once.
            for (var i = 0; i < indexes.Length; i++)
            {
                if (indexes[i] == (i == 0 ? int.MaxValue : int.MinValue))
                    continue;
                // if the first and the last are the same, then skip the last one, so it doesn't scroll down
                if (i == 1 && indexes[0] == indexes[1])
                    break;
                var ii = ofInterest[i];
                if (ii != null)
                {
                    try
                    {
                        foundFilesList.ScrollIntoView(ii);
                        var container = foundFilesList.ItemContainerGenerator.ContainerFromItem(ii) as ListViewItem;
                        container?.Focus();
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// A double-click accepts only when OK is enabled, so it cannot bypass the provider's rule
        /// in UpdateButtons.
        /// </summary>
        private void found_files_DoubleClicked(object sender, RoutedEventArgs e)
        {
            if (okButton.IsEnabled == false)
                return;
            OK_Click(sender, e);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The result of the dialog: callers read these after the window closes. selected_files is
        /// an empty array unless OK found something.
        /// </summary>
        public bool selected { get; private set; }
        public String[] selected_files { get; private set; } = new string[0];
        public bool selected_take_from_debugger { get; private set; }

        /// <summary>
        /// Asks the provider for its chosen paths; any at all marks the dialog as accepted and
        /// records each path as recent. An empty result closes with selected false.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (this.current_files_provider == null)
                return;
            // For the file source this is the text box content; for the list sources it is the
            // full path of every selected entry.
            var sel = this.current_files_provider.GetSelectedFilenames(this);
            if (sel.Length != 0)
            {
                selected = true;
                selected_files = sel;
                this.selected_take_from_debugger = this.current_files_provider.ShouldTakeFromDebugger();
                // Walking backwards pushes the first selected file last.
                for (int i = selected_files.Length - 1; i >= 0; i--)
                    add_to_recent_files(sel[i]);
            }
            else
            {
                selected = false;
                selected_files = new string[0];
            }
            Close();
        }

        /// <summary>
        /// Enter runs OK and Escape cancels, with no modifiers and no key repeat. Inside the filter
        /// box Escape first clears the text and, once it is empty, moves focus to Cancel; those
        /// steps leave the key unhandled.
        /// </summary>
        private void DialogWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.None)
            {
                // If OK button is enabled, execute it.
                if (!e.IsRepeat && okButton.IsEnabled)
                {
                    OK_Click(null, null);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (filterTextBox.IsKeyboardFocusWithin)
                {
                    if (string.IsNullOrEmpty(filterTextBox.Text))
                        Keyboard.Focus(cancelButton);
                    else
                        filterTextBox.Text = string.Empty;
                }
                else if (!e.IsRepeat && cancelButton.IsEnabled)
                {
                    Cancel_Click(null, null);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Lets the provider decide OK and refresh availability, then sets the clear-filter button
        /// from the filter text.
        /// </summary>
        void UpdateButtons()
        {
            bool? enable_select = null, enable_refresh = null;
            current_files_provider.UpdateButtons(this, ref enable_select, ref enable_refresh);
            // A null result leaves OK as it is, so a provider that does not set it keeps the
            // earlier state.
            if (enable_select != null)
                okButton.IsEnabled = enable_select.Value;
            // Refresh stays disabled unless the provider sets true; recent_files never sets it.
            refreshButton.IsEnabled = enable_refresh == true;
            clearFilterButton.IsEnabled = filterTextBox.Text.Length > 0;
        }

        /// <summary>
        /// Stores the path in the shared Config list and in this window's recent list, then points
        /// the recent selection at index 0.
        /// </summary>
        void add_to_recent_files(string filename)
        {
            Config.AddRecentFile(filename);
            Config.PushRecent<FileTreeEntry>(filename, recentFilesSource.files, (x) => x.full_path, (s) => new FileTreeEntry(s));
            recentFilesSource.files_sel = 0;
            Config.SaveConfig(this, true);
        }

        /// <summary>
        /// Clears both the displayed recent list and the stored Config list, then saves so the
        /// empty history persists.
        /// </summary>
        private void select_clear_history_Click(object sender, RoutedEventArgs e)
        {
            recentFilesSource.files.Clear();
            recentFilesSource.files_sel = -1;
            Config.RecentFiles.Clear();
            Config.SaveConfig(this, true);
        }

        /// <summary>
        /// Returns the index of the first checked button as the enum, or the default when none is
        /// checked.
        /// </summary>
        static radiobutton_selection get_radiobuttons_selection(RadioButton[] buttons, radiobutton_selection default_value = radiobutton_selection.File)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i].IsChecked == true)
                    return (radiobutton_selection)i;
            }
            return default_value;
        }

        internal radiobutton_selection GetSelectedRadio(radiobutton_selection default_value = radiobutton_selection.File)
        {
            return get_radiobuttons_selection(radiobuttons, default_value);
        }

        /// <summary>
        /// Only buttons whose state differs are changed. An index outside the array unchecks every
        /// button, and the source then falls back to File.
        /// </summary>
        static void set_radiobuttons_selection(RadioButton[] buttons, int index)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                if ((buttons[i].IsChecked == true) != (i == index))
                    buttons[i].IsChecked = i == index;
            }
        }

        /// <summary>
        /// Takes the raw index saved under select_radio, so 1 selects the dirs source.
        /// </summary>
        internal void SelectRadio(int index)
        {
            set_radiobuttons_selection(radiobuttons, index);
        }

        /// <summary>
        /// Runs on the refresh thread: enumerates .pdb, .dll and .exe files under each path, builds
        /// entries in batches of 100 and hands each batch to the UI thread. There every entry joins
        /// files_complete, while only entries matching the current filter join the visible files.
        /// The files and files_complete arguments are dynamic, so their methods are bound at run
        /// time.
        /// </summary>
        public static void FillFiles2(Browse form, InterlockedBool cancel_pending, Dictionary<string, object> @params, List<string> paths, dynamic files, dynamic files_complete)
        {
            // files_complete is cleared on the UI thread so the next full pass starts empty; the
            // visible list was already cleared by select_refresh_Click.
            ToolUtilities.InvokeOnDispatcher(form, () =>
            {
                files_complete.Clear();
            }, null);

            // Holds the entries found since the last hand-off; with more than 100 found, a batch
            // goes to the UI at each hundredth entry.
            var pending = new List<FileTreeEntry>(100);
            var invoke_add_files = new Action(() =>
            {
                // The batch is copied before pending is cleared, because the posted lambda may run
                // after the worker has reused the list.
                var batch = new List<FileTreeEntry>(pending);
                pending.Clear();
                ToolUtilities.InvokeOnDispatcher(form, () =>
                {
                    files_complete.AddRange(batch);
                    foreach (var f in batch)
                    {
                        // Checked per item, so a cancel during a long batch leaves the rest of
                        // that batch out of the visible list; files_complete already holds them.
                        if (cancel_pending)
                            return;
                        var matches = true;
                        if (form.filterTextBox.Text.Length > 0)
                        {
                            var group_by_filename = form.groupByFilenameCheckBox.IsChecked == true;
                            // Filters on the same key as ApplySortAndFilter, the file name when
                            // grouping and the full path otherwise, so the growing view agrees
                            // with the final rebuild.
                            matches = FilterByText(form.filterTextBox.Text, new[] { f }, x => group_by_filename ? x.filename : x.full_path, false).Count > 0;
                        }
                        if (matches)
                            files.Add(f);
                    }
                }, null);
            });

            // "recursive" must have been set by BeforeFillFiles; true walks all subdirectories.
            foreach (var p in paths)
            {
                if (cancel_pending)
                    return;
                var extensions = new[] { ".pdb", ".dll", ".exe" };
                foreach (string f in Utils.EnumerateFiles(p, extensions, (bool)@params["recursive"] ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                {
                    if (cancel_pending)
                        return;
                    pending.Add(new FileTreeEntry(f));
                    if (pending.Count >= 100)
                        invoke_add_files();
                }
            }
            // Sends the last partial batch, for example the final 37 entries of a 237-entry scan.
            if (pending.Count > 0)
                invoke_add_files();
        }

        /// <summary>
        /// Filter syntax: commas separate alternatives and spaces separate terms that must all
        /// appear, matched as case-insensitive substrings in the current culture. "foo bar, baz"
        /// keeps items containing both "foo" and "bar", or containing "baz".
        /// </summary>
        internal static List<T> FilterByText<T>(string text, IEnumerable<T> items, Func<T, string> get_string, bool remove_non_matching = false)
        {
            text = text.Trim();
            var r = new List<T>();
            var pflag = new List<string[]>();
            foreach (var p in text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                pflag.Add(p.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            // An empty or blank filter keeps every item, or with remove_non_matching only the
            // items whose string is not null.
            if (pflag.Count == 0)
            {
                if (!remove_non_matching)
                    r.AddRange(items);
                else
                {
                    foreach (var ite in items)
                    {
                        if (get_string(ite) != null)
                            r.Add(ite);
                    }
                }
            }
            else
            {
                // A single term takes the direct path, without the per-group loop.
                if (pflag.Count == 1 && pflag[0].Length == 1)
                {
                    var search_parm = pflag[0][0];
                    foreach (var ite in items)
                    {
                        var itemText = get_string(ite);
                        if (itemText != null)
                        {
                            if (itemText.IndexOf(search_parm, StringComparison.CurrentCultureIgnoreCase) != -1)
                                r.Add(ite);
                        }
                    }
                }
                else
                {
                    // When the filter has terms, items whose string is null are dropped, and an
                    // item is added at most once because the loop breaks after the first matching
                    // group.
                    foreach (var ite in items)
                    {
                        var itemText = get_string(ite);
                        if (itemText != null)
                        {
                            // j counts the consecutive terms found; it reaches the group length
                            // only when every term matched.
                            foreach (var p in pflag)
                            {
                                var j = 0;
                                foreach (var pp in p)
                                {
                                    if (itemText.IndexOf(pp, StringComparison.CurrentCultureIgnoreCase) == -1)
                                        break;
                                    j++;
                                }
                                if (j == p.Length)
                                {
                                    r.Add(ite);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Builds one semicolon-separated search path: entries of the environment variable, then
        /// the debugger's symbol cache, then the debugger's symbol path entries. With the variable
        /// "a;b", cache "c" and symbol path "d;e" the result is "a;b;c;d;e". Any exception gives
        /// "".
        /// </summary>
        internal static string GetSymbolPaths(IVsDebugger vsDebugger)
        {
            try
            {
                var paths = new List<string>();
                paths.AddRange((Environment.GetEnvironmentVariable(Config.SymbolPathVariable) ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                string symbolCachePath = null;
                string symbolPath = null;
                var package = VaDebuggerToolsPackage.me;
                // The debugger query switches to the main thread inside JoinableTaskFactory.Run,
                // so it can be called from any thread; without the package only the environment
                // entries are used.
                if (package != null)
                {
                    package.JoinableTaskFactory.Run(async () =>
                    {
                        await package.JoinableTaskFactory.SwitchToMainThreadAsync();
                        var debugger2 = vsDebugger as IVsDebugger2;
                        if (debugger2 != null)
                            debugger2.GetSymbolPath(out symbolPath, out symbolCachePath);
                    });
                }
                if (!stringutils.IsNullOrEmpty(symbolCachePath))
                    paths.Add(symbolCachePath);
                if (!stringutils.IsNullOrEmpty(symbolPath))
                    paths.AddRange(symbolPath.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                // A case-insensitive match on the configured public symbol server is replaced by
                // the formatted server entry built from the cache path, or from "" when there is
                // none.
                var index = paths.FindIndex(s => string.Compare(s, Config.MicrosoftSymbolServer, true) == 0);
                if (index != -1)
                    paths[index] = string.Format(Config.SymbolServerFormat, symbolCachePath ?? "");
                return string.Join(";", paths);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// A list row for one file path. The path is normalized to its on-disk casing when set, and
        /// file name, directory and date are cached until the path changes.
        /// </summary>
        [Serializable]
        public class FileTreeEntry : IEquatable<FileTreeEntry>
        {
            [XmlIgnore]
            private string _full_path;

            /// <summary>
            /// Rebuilds the path from the disk's own names: starting at the file, each level
            /// enumerates its parent for that name and records the match, and the root is
            /// upper-cased. Combining the parts in reverse turns c:\foo\bar.pdb into C:\ plus the
            /// stored casing of foo and bar.pdb. Missing files and any failure return the input
            /// unchanged.
            /// </summary>
            public static string GetExactPath(string full_path)
            {
                try
                {
                    if (!File.Exists(full_path))
                        return full_path;

                    var r = new List<string>();
                    var di = new DirectoryInfo(full_path);
                    while (di != null)
                    {
                        if (di.Parent != null)
                        {
                            // The name lookup is not case-sensitive on Windows, so the found entry
                            // carries the casing stored on disk.
                            var found = di.Parent.EnumerateFileSystemInfos(di.Name).FirstOrDefault();
                            if (found != null)
                            {
                                r.Add(found.Name);
                                di = di.Parent;
                            }
                            else
                                throw new Exception("Invalid path");
                        }
                        else
                        {
                            r.Add(di.FullName.ToUpper());
                            break;
                        }
                    }
                    if (r.Count == 0)
                        return full_path;
                    // Parts were collected from leaf to root, so they are reversed before
                    // combining.
                    r.Reverse();
                    return Path.Combine(r.ToArray());
                }
                catch (ThreadAbortException) { }
                catch (Exception) { }
                return full_path;
            }

            /// <summary>
            /// Paths are compared without regard to case, so two entries for the same file under
            /// different casing are equal.
            /// </summary>
            public bool Equals(FileTreeEntry other)
            {
                return string.Equals(full_path, other.full_path, StringComparison.InvariantCultureIgnoreCase);
            }

            /// <summary>
            /// The public parameterless constructor is what XML serialization needs to create
            /// instances.
            /// </summary>
            public FileTreeEntry()
            {
            }

            public FileTreeEntry(string full_path)
            {
                this.full_path = full_path;
            }

            /// <summary>
            /// Every assignment normalizes the path and clears all three caches so they are rebuilt
            /// from the new path.
            /// </summary>
            public string full_path
            {
                get { return _full_path; }
                set
                {
                    _full_path = GetExactPath(value);
                    filename_cache = null;
                    dir_cache = null;
                    date_cache = null;
                }
            }

            [XmlIgnore]
            private string filename_cache;

            /// <summary>
            /// The cache is null until the first read; Path.GetFileName then fills it.
            /// </summary>
            [XmlIgnore]
            public string filename
            {
                get
                {
                    if (filename_cache == null)
                        filename_cache = Path.GetFileName(full_path);
                    return filename_cache;
                }
            }

            [XmlIgnore]
            private string dir_cache;

            [XmlIgnore]
            public string dir
            {
                get
                {
                    if (dir_cache == null)
                        dir_cache = Path.GetDirectoryName(full_path);
                    return dir_cache;
                }
            }

            [XmlIgnore]
            private string date_cache;

            /// <summary>
            /// Formats the last write time as short date and short time. A failure leaves the cache
            /// null, so the next read tries again.
            /// </summary>
            [XmlIgnore]
            public string date
            {
                get
                {
                    try
                    {
                        if (date_cache == null)
                        {
                            var t = File.GetLastWriteTime(full_path);
                            date_cache = t.ToShortDateString() + " " + t.ToShortTimeString();
                        }
                    }
                    catch (Exception) { }
                    return date_cache;
                }
            }
        }

        /// <summary>
        /// Base for the filterable list sources. Every field is static, and statics are separate
        /// for each closed generic type, so T only gives each subclass its own lists, selection,
        /// filter and cancel flag. That storage is shared by all instances of the same subclass and
        /// outlives any one dialog.
        /// </summary>
        internal abstract class static_filtered_files<T> : IFilteredFiles, IFiles, IFeatures, IExpandColumn
        {
            /// <summary>
            /// files is the bound, filtered view; files_complete is the full result that filtering
            /// starts from.
            /// </summary>
            static readonly ObservableCollection<FileTreeEntry> _files_s = new ObservableCollection<FileTreeEntry>();
            static readonly List<FileTreeEntry> _files_complete_s = new List<FileTreeEntry>();
            static int _files_sel_s = -1;
            static string _files_filter_s = "";
            static InterlockedBool _cancel_refresh_s = new InterlockedBool(false);

            public virtual Features features { get { return Features.has_found_files | Features.has_filter; } }
            public abstract bool BeforeFillFiles(Browse form, Dictionary<string, object> @params);
            public abstract void FillFiles(Browse form, Dictionary<string, object> @params);
            public ObservableCollection<FileTreeEntry> files { get { return _files_s; } }
            public List<FileTreeEntry> files_complete { get { return _files_complete_s; } }
            public int files_sel { get { return _files_sel_s; } set { _files_sel_s = value; } }
            public string files_filter { get { return _files_filter_s; } set { _files_filter_s = value; } }
            public InterlockedBool cancel_refresh { get { return _cancel_refresh_s; } }

            /// <summary>
            /// Grouped by file name, every column except the path column shows; otherwise only the
            /// path and date columns show.
            /// </summary>
            public bool IsColumnExpanded(Browse form, GridViewColumn c)
            {
                if (form.groupByFilenameCheckBox.IsChecked == true)
                    return c != form.pathColumn;
                else
                    return c == form.pathColumn || c == form.dateColumn;
            }

            /// <summary>
            /// Filters files_complete with the current filter, sorts case-insensitively by file
            /// name when grouping and by full path otherwise, then replaces the visible list with
            /// the result.
            /// </summary>
            public void ApplySortAndFilter(Browse form)
            {
                var order_by_filename = form.groupByFilenameCheckBox.IsChecked == true;
                var ff = FilterByText(form.filterTextBox.Text, files_complete, x => order_by_filename ? x.filename : x.full_path, false);
                if (order_by_filename)
                    ff.Sort((FileTreeEntry x, FileTreeEntry y) => string.Compare(x.filename, y.filename, true));
                else
                    ff.Sort((FileTreeEntry x, FileTreeEntry y) => string.Compare(x.full_path, y.full_path, true));
                files.Clear();
                foreach (var f in ff)
                    files.Add(f);
            }

            /// <summary>
            /// OK needs at least one selected row; refresh availability is left to subclasses.
            /// </summary>
            public virtual void UpdateButtons(Browse form, ref bool? enable_select, ref bool? select_refresh)
            {
                enable_select = form.foundFilesList.SelectedItems.Count >= 1;
            }

            /// <summary>
            /// Items that are not FileTreeEntry are skipped, so the result can be empty even with a
            /// selection.
            /// </summary>
            public string[] GetSelectedFilenames(Browse form)
            {
                var l = new List<string>();
                foreach (var o in form.foundFilesList.SelectedItems)
                {
                    var fte = o as FileTreeEntry;
                    if (fte != null)
                        l.Add(fte.full_path);
                }
                return l.ToArray();
            }

            public abstract bool ShouldTakeFromDebugger();
        }

        /// <summary>
        /// Like static_filtered_files without filtering, but the list, selection and cancel flag
        /// are instance fields, so each provider object has its own.
        /// </summary>
        internal abstract class non_static_files : IFiles, IFeatures
        {
            public virtual Features features { get { return Features.has_found_files; } }
            public abstract bool BeforeFillFiles(Browse form, Dictionary<string, object> @params);
            public abstract void FillFiles(Browse form, Dictionary<string, object> @params);
            public ObservableCollection<FileTreeEntry> files { get { return _files; } }
            public int files_sel { get { return _files_sel; } set { _files_sel = value; } }
            public InterlockedBool cancel_refresh { get { return _cancel_refresh; } }

            public virtual void UpdateButtons(Browse form, ref bool? enable_select, ref bool? select_refresh)
            {
                enable_select = form.foundFilesList.SelectedItems.Count >= 1;
            }

            public string[] GetSelectedFilenames(Browse form)
            {
                var l = new List<string>();
                foreach (var o in form.foundFilesList.SelectedItems)
                {
                    var fte = o as FileTreeEntry;
                    if (fte != null)
                        l.Add(fte.full_path);
                }
                return l.ToArray();
            }

            public abstract bool ShouldTakeFromDebugger();

            private readonly ObservableCollection<FileTreeEntry> _files = new ObservableCollection<FileTreeEntry>();
            private int _files_sel = -1;
            private InterlockedBool _cancel_refresh = new InterlockedBool(false);
        }

        /// <summary>
        /// The typed-path source has no list: OK is enabled when the text names an existing file,
        /// and that text is the single result.
        /// </summary>
        internal class @file : IFeatures
        {
            public Features features { get { return Features.has_filename; } }

            public void UpdateButtons(Browse form, ref bool? enable_select, ref bool? select_refresh)
            {
                // Checked on every edit of the text box, through UpdateButtons.
                enable_select = File.Exists(form.filenameTextBox.Text);
            }

            public string[] GetSelectedFilenames(Browse form)
            {
                return new string[] { form.filenameTextBox.Text };
            }

            public bool ShouldTakeFromDebugger()
            {
                return false;
            }
        }

        /// <summary>
        /// Scans the one directory typed in the dir box, optionally recursively.
        /// </summary>
        internal class dirs : static_filtered_files<DirsTag>
        {
            public override Features features { get { return Features.has_dir | Features.has_refresh | Features.has_recursive | Features.has_group_by_filename | Features.scrollbar_always_visible | base.features; } }

            public override bool BeforeFillFiles(Browse form, Dictionary<string, object> @params)
            {
                // The directory is stored before the existence check; a missing directory returns
                // false, so the refresh beeps and no thread starts.
                @params["dir"] = form.dirTextBox.Text;
                if (!Directory.Exists(form.dirTextBox.Text))
                    return false;
                @params["recursive"] = form.recursiveCheckBox.IsChecked == true;
                return true;
            }

            public override void FillFiles(Browse form, Dictionary<string, object> @params)
            {
                var pathes = new List<string>();
                pathes.Add((string)@params["dir"]);
                Browse.FillFiles2(form, cancel_refresh, @params, pathes, files, files_complete);
            }

            public override void UpdateButtons(Browse form, ref bool? enable_select, ref bool? select_refresh)
            {
                base.UpdateButtons(form, ref enable_select, ref select_refresh);
                select_refresh = Directory.Exists(form.dirTextBox.Text);
            }

            public override bool ShouldTakeFromDebugger()
            {
                return false;
            }
        }

        /// <summary>
        /// Type argument that gives dirs its own static storage.
        /// </summary>
        internal class DirsTag
        {
        }

        /// <summary>
        /// Scans the directories named in the symbol-path environment variable given by
        /// Config.SymbolPathVariable.
        /// </summary>
        internal class envvars : static_filtered_files<EnvVarsTag>
        {
            public override Features features { get { return Features.has_refresh | Features.has_recursive | Features.has_group_by_filename | Features.scrollbar_always_visible | base.features; } }

            /// <summary>
            /// Turns a symbol-path string into the list of existing local directories under "dirs",
            /// plus the recursive flag. Returns false when no directory qualifies.
            /// </summary>
            public static bool TryCollectEnvDirs(Browse form, Dictionary<string, object> @params, string pathList)
            {
                var dirs = new HashSet<string>();
                try
                {
                    // Splitting on both ';' and '*' breaks symbol-server entries into their parts,
                    // so a local cache directory inside such an entry is found too.
                    var entries = pathList.Split(new char[] { ';', '*' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var entry in entries)
                    {
                        var dir = entry.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

                        // Lower-casing makes the HashSet treat different casings of the same
                        // directory as one.
                        dir = dir.ToLower();

                        // skip URLs
                        if (dir.IndexOf("http") == 0)
                            continue;

                        // Every entry gets exactly one trailing separator, so "c:\sym" and
                        // "c:\sym\" count as the same directory.
                        dir = dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                        try
                        {
                            if (!dirs.Contains(dir) && Directory.Exists(dir))
                                dirs.Add(dir);
                        }
                        catch (Exception) { /* skip dirs that are not accessible */ }
                    };
                    // If nothing qualifies the refresh is refused, and the user hears a warning
                    // sound.
                    if (dirs.Count == 0)
                        return false;
                }
                catch (Exception) { }
                @params["dirs"] = dirs.ToList();
                @params["recursive"] = (form.recursiveCheckBox.IsChecked == true);
                return true;
            }

            /// <summary>
            /// Any exception, including from reading the variable, counts as nothing to scan.
            /// </summary>
            public override bool BeforeFillFiles(Browse form, Dictionary<string, object> @params)
            {
                try
                {
                    return TryCollectEnvDirs(form, @params, Environment.GetEnvironmentVariable(Config.SymbolPathVariable));
                }
                catch (Exception) { }
                return false;
            }

            public override void FillFiles(Browse form, Dictionary<string, object> @params)
            {
                FillFiles2(form, cancel_refresh, @params, (List<string>)@params["dirs"], files, files_complete);
            }

            public override void UpdateButtons(Browse form, ref bool? enable_select, ref bool? select_refresh)
            {
                base.UpdateButtons(form, ref enable_select, ref select_refresh);
                select_refresh = true;
            }

            public override bool ShouldTakeFromDebugger()
            {
                return false;
            }
        }

        internal class EnvVarsTag
        {
        }

        /// <summary>
        /// Scans the directories from GetSymbolPaths: the environment variable and the debugger's
        /// symbol settings combined.
        /// </summary>
        internal class vssettings : static_filtered_files<VsSettingsTag>
        {
            public override Features features { get { return Features.has_refresh | Features.has_recursive | Features.has_group_by_filename | Features.scrollbar_always_visible | base.features; } }

            public override bool BeforeFillFiles(Browse form, Dictionary<string, object> @params)
            {
                try
                {
                    // The combined string passes through the same parsing as the environment
                    // source.
                    return envvars.TryCollectEnvDirs(form, @params, GetSymbolPaths(form.VSDebugger));
                }
                catch (Exception) { }
                return true;
            }

            public override void FillFiles(Browse form, Dictionary<string, object> @params)
            {
                FillFiles2(form, cancel_refresh, @params, (List<string>)@params["dirs"], files, files_complete);
            }

            public override void UpdateButtons(Browse form, ref bool? enable_select, ref bool? select_refresh)
            {
                base.UpdateButtons(form, ref enable_select, ref select_refresh);
                select_refresh = true;
            }

            public override bool ShouldTakeFromDebugger()
            {
                return false;
            }
        }

        internal class VsSettingsTag
        {
        }

        /// <summary>
        /// Lists the symbol files and module images loaded in the processes being debugged; it
        /// gathers no directories, and its results are marked to be taken from the debugger.
        /// </summary>
        internal class debugger : static_filtered_files<DebuggerTag>
        {
            public override Features features { get { return Features.has_refresh | Features.has_group_by_filename | Features.scrollbar_always_visible | base.features; } }

            /// <summary>
            /// Must run on the UI thread, because it walks the debugger's process and module
            /// objects.
            /// </summary>
            public override bool BeforeFillFiles(Browse form, Dictionary<string, object> @params)
            {
                ThreadHelper.ThrowIfNotOnUIThread("BeforeFillFiles");
                var l = new List<string>();
                try
                {
                    // A failing process is skipped, while a failure to enumerate the processes
                    // plays a warning sound. Each module adds its symbol file when it has one and
                    // its image path when that file exists.
                    foreach (Process3 p in form.dte.Debugger.DebuggedProcesses)
                    {
                        try
                        {
                            foreach (EnvDTE90.Module m in p.Modules)
                            {
                                if (m.SymbolFile != null && m.SymbolFile.Length > 0)
                                    l.Add(m.SymbolFile);
                                if (File.Exists(m.Path))
                                    l.Add(m.Path);
                            }
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception) { SystemSounds.Exclamation.Play(); }
                if (l.Count > 0)
                {
                    @params["pdbs"] = l;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Runs on the refresh thread but only posts work: each path becomes a visible entry,
            /// and the last post copies the visible list into files_complete so later filtering has
            /// the full set.
            /// </summary>
            public override void FillFiles(Browse form, Dictionary<string, object> @params)
            {
                foreach (string f in (IEnumerable)@params["pdbs"])
                {
                    var ff = f;

                    // ff copies the loop variable so each posted lambda captures its own path.
                    ToolUtilities.InvokeOnDispatcher(form, () => { this.files.Add(new FileTreeEntry(ff)); }, null);
                }

                // Posted after the additions, so the copy runs after the posted additions if the
                // dispatcher runs posts in order.
                ToolUtilities.InvokeOnDispatcher(form, () =>
                {
                    this.files_complete.Clear();
                    this.files_complete.AddRange(this.files);
                }, null);
            }

            public override void UpdateButtons(Browse form, ref bool? enable_select, ref bool? select_refresh)
            {
                base.UpdateButtons(form, ref enable_select, ref select_refresh);
                select_refresh = true;
            }

            public override bool ShouldTakeFromDebugger()
            {
                return true;
            }
        }

        internal class DebuggerTag
        {
        }

        /// <summary>
        /// The history source: its list comes from Config.RecentFiles in LoadConfig and from
        /// add_to_recent_files, never from a scan.
        /// </summary>
        internal class recent_files : non_static_files, IExpandColumn
        {
            public override Features features { get { return Features.has_clear_history | Features.has_group_by_filename | base.features; } }

            public bool IsColumnExpanded(Browse form, GridViewColumn c)
            {
                if (form.groupByFilenameCheckBox.IsChecked == true)
                    return c != form.pathColumn;
                else
                    return c == form.pathColumn || c == form.dateColumn;
            }

            /// <summary>
            /// Returning false means a refresh request on this source only beeps.
            /// </summary>
            public override bool BeforeFillFiles(Browse form, Dictionary<string, object> @params)
            {
                return false;
            }

            public override void FillFiles(Browse form, Dictionary<string, object> @params)
            {
            }

            public override bool ShouldTakeFromDebugger()
            {
                return false;
            }
        }

        /// <summary>
        /// A bool shared between the UI thread and a refresh thread, stored as an int so writes can
        /// use Interlocked.Exchange.
        /// </summary>
        public class InterlockedBool
        {
            private int _flag;

            public InterlockedBool(bool initialValue = false)
            {
                _flag = initialValue ? 1 : 0;
            }

            public bool Value
            {
                get => _flag != 0;
                // The exchange makes each write a full memory fence, so the worker sees a cancel
                // request promptly.
                set => Interlocked.Exchange(ref _flag, value ? 1 : 0);
            }

            /// <summary>
            /// A null instance converts to false, so FillFiles2 treats a missing cancel flag as not
            /// cancelled.
            /// </summary>
            public static implicit operator bool(InterlockedBool instance)
            {
                return instance?.Value ?? false;
            }
        }

        /// <summary>
        /// Capability bits a source reports; _OnRadioButtonClick maps each tested bit to one
        /// control or group of controls.
        /// </summary>
        [Flags]
        public enum Features : uint
        {
            has_filename = 0x1,
            has_dir = 0x2,
            has_clear_history = 0x4,
            has_refresh = 0x8,
            has_recursive = 0x20,
            has_group_by_filename = 0x40,
            has_found_files = 0x80,
            has_filter = 0x100,
            scrollbar_always_visible = 0x200,
            no_headerline = 0x400
        }

        /// <summary>
        /// Sources that hide some list columns; UpdateExpandedColumns sets a hidden column's width
        /// to zero.
        /// </summary>
        public interface IExpandColumn
        {
            bool IsColumnExpanded(Browse form, GridViewColumn c);
        }

        /// <summary>
        /// The minimal source contract: features, button state, the chosen paths and whether the
        /// result should come from the debugger.
        /// </summary>
        public interface IFeatures
        {
            Features features { get; }
            void UpdateButtons(Browse form, ref bool? enable_select, ref bool? select_refresh);
            string[] GetSelectedFilenames(Browse form);
            bool ShouldTakeFromDebugger();
        }

        /// <summary>
        /// Adds a refreshable list: BeforeFillFiles runs on the UI thread and returns false to
        /// refuse, FillFiles runs on the worker thread, and cancel_refresh is the flag StopRefresh
        /// sets.
        /// </summary>
        public interface IFiles : IFeatures
        {
            ObservableCollection<FileTreeEntry> files { get; }
            InterlockedBool cancel_refresh { get; }
            int files_sel { get; set; }
            bool BeforeFillFiles(Browse form, Dictionary<string, object> @params);
            void FillFiles(Browse form, Dictionary<string, object> @params);
        }

        /// <summary>
        /// Adds the full unfiltered list and the saved filter text that ApplySortAndFilter uses to
        /// rebuild files.
        /// </summary>
        public interface IFilteredFiles : IFiles, IFeatures
        {
            List<FileTreeEntry> files_complete { get; }
            string files_filter { get; set; }
            void ApplySortAndFilter(Browse form);
        }

        /// <summary>
        /// Member order must match the radiobuttons array, because the selected index is cast
        /// straight to this enum and saved as an int.
        /// </summary>
        internal enum radiobutton_selection
        {
            File,
            Dirs,
            EnvVars,
            VsSettings,
            Debugger,
            RecentFiles
        }
    }
}
