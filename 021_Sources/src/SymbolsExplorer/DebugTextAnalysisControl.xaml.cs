/*
 * Resolves addresses typed into a playground text box into symbol names, using a user-kept list of
 * modules with base addresses, and writes the result line for line into a second text box. Refresh
 * scans the playground with AddressPattern and swaps each recognised absolute address or
 * module-plus-offset for a placeholder key. It assigns each address to the module with the highest
 * base not above it and groups the offsets by module path and pdb setting. A background thread
 * then asks SymbolsExplorer.instance.FindAddresses for symbols and swaps the keys for descriptions
 * before posting the text back on the UI thread. The module list, both texts and the splitter
 * proportions persist through StoreConfig/LoadConfig and can be exported or imported as XML
 * session files, while scroll offset, scrollbar visibility and caret line are kept in step between
 * the two boxes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
    public partial class DebugTextAnalysisControl : UserControl, IVsDebuggerEvents, Config.IConfig, IDisposable
    {
        /// <summary>
        /// Matches one of two forms. The first is a module name (dll), an optional '!' plus
        /// function name (func), then '+' and a hex offset, which may sit inside parentheses; the
        /// conditional (?(braced)...) demands a closing ')' only when an opening '(' was matched.
        /// The second is a bare hex number of 6 to 16 digits (addr) with optional 0x prefix or h
        /// suffix. For example "foo!Bar+0x10" yields dll=foo, func=Bar, offset=0x10, and
        /// "0x7ff612340000" yields addr. ExplicitCapture keeps only the named groups, so Refresh
        /// can map group indices to names with GetGroupNames.
        /// </summary>
        private static readonly Regex AddressPattern = new Regex("((?<dll>[0-9a-z_$~\\-@.]+)([!](?<func>[0-9a-z_$~\\-@{}]+))?(?<braced>(\\s)*[(])?(\\s)*[+](\\s)*(?<offset>(0x)?[0-9a-f]{1,16}(h)?)(?(braced)[)]|))|(?<addr>(0x)?[0-9a-f]{6,16}(h)?)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        /// <summary>
        /// Set in OnInitialized and cleared in the finally block of Dispose, so it is null once the
        /// control is disposed, even if a disposal step throws.
        /// </summary>
        internal static DebugTextAnalysisControl Current;

        private IDisposable themeContext;
        private IVsDebugger debugger;
        /// <summary>
        /// Cookie from AdviseDebuggerEvents; zero means no registration is held, which Dispose
        /// checks before unadvising.
        /// </summary>
        private uint debuggerEventsCookie;
        private EnvDTE.DTE dte;
        /// <summary>
        /// Latches so the stored splitter ratios are applied once after layout produces real sizes;
        /// the horizontal one is reset whenever the expander opens.
        /// </summary>
        private bool horizontalSplitApplied;
        private bool verticalSplitApplied;
        /// <summary>
        /// Non-null while a refresh is running; it decides whether the Refresh or the Cancel button
        /// shows, and CancelAnalysisRefresh sets it back to null.
        /// </summary>
        private Thread refreshThread;
        /// <summary>
        /// Bound to the modules list; FindModule walks it in order and the first match wins, so
        /// order affects which duplicate is used.
        /// </summary>
        private readonly ObservableCollection<Module> modules = new ObservableCollection<Module>();

        /// <summary>
        /// Pixel sizes recorded from the splitters; only their ratio matters, since
        /// ApplyHorizontalSplit/ApplyVerticalSplit turn them into star fractions. Defaults give 2:3
        /// rows and 1:1 columns.
        /// </summary>
        protected double hsplitter_p1 = 2d;
        protected double hsplitter_p2 = 3d;
        protected double vsplitter_p1 = 1d;
        protected double vsplitter_p2 = 1d;

        public DebugTextAnalysisControl()
        {
            // The theme context is taken before InitializeComponent so the XAML is built under it;
            // Dispose releases it.
            themeContext = VaWPFTheming.ThemeContext.EnsureContextInitialized();
            InitializeComponent();
        }

        /// <summary>
        /// Stays false until OnInitialized has wired everything, so change handlers fired while the
        /// XAML loads return early instead of scheduling config saves.
        /// </summary>
        public bool initialized { get; private set; }

        /// <summary>
        /// Major version parsed from the DTE version string, e.g. "17.0" gives 17.
        /// </summary>
        public static int vsver { get; private set; }

        public System.Timers.Timer config_timer { get; set; }

        protected override void OnInitialized(EventArgs e)
        {
            // Wires debugger events, bindings, splitter persistence and adorners, and only then
            // marks the control initialized and applies the stored configuration.
            ThreadHelper.ThrowIfNotOnUIThread();
            base.OnInitialized(e);
            Current = this;
            dte = Package.GetGlobalService(typeof(SDTE)) as EnvDTE.DTE;
            vsver = int.Parse(dte.Version.Split('.')[0]);
            debugger = Package.GetGlobalService(typeof(SVsShellDebugger)) as IVsDebugger;
            // Registers this control for OnModeChange callbacks; the cookie is kept for unadvising
            // in Dispose.
            debugger.AdviseDebuggerEvents(this, out debuggerEventsCookie);
            modulesList.ItemsSource = modules;
            modulesExpander.Expanded += OnExpanderClick;
            modulesExpander.Collapsed += OnExpanderClick;
            // Runs the expander layout once on load with null event args, so the initial expanded
            // or collapsed state sizes the rows.
            Loaded += (sender, args) => OnExpanderClick(modulesExpander, null);
            // Records new row heights only when the ratio really changed; e.g. stored 2:3 and rows
            // now 200:300 differ in value but not in ratio, so nothing is saved. The check is
            // skipped while collapsed, because the modules row is then Auto-sized and its height
            // says nothing about the split.
            horizontalSplitter.DragCompleted += (sender, args) =>
            {
                try
                {
                    if (!modulesExpander.IsExpanded)
                        return;
                    if (hsplitter_p1 != modulesRow.ActualHeight || hsplitter_p2 != playgroundRow.ActualHeight)
                    {
                        if (hsplitter_p1 / hsplitter_p2 != modulesRow.ActualHeight / playgroundRow.ActualHeight)
                        {
                            hsplitter_p1 = modulesRow.ActualHeight;
                            hsplitter_p2 = playgroundRow.ActualHeight;
                            Config.ScheduleSave(this, true);
                        }
                    }
                }
                catch (Exception)
                {
                }
            };
            // LayoutUpdated fires often; the flag lets the stored ratio be applied once, and only
            // after both elements have a non-zero height, deferred through the dispatcher so it
            // runs outside the layout pass.
            modulesExpander.LayoutUpdated += (sender, args) =>
            {
                if (!modulesExpander.IsExpanded)
                    return;
                if (!horizontalSplitApplied && modulesExpander.ActualHeight > 0d && splitGrid.ActualHeight > 0d)
                {
                    horizontalSplitApplied = true;
                    ToolUtilities.InvokeOnDispatcher(this, ApplyHorizontalSplit, null);
                }
            };
            // Same ratio test as the horizontal splitter, for the two columns; there is no
            // expander check here because the columns are always shown.
            verticalSplitter.DragCompleted += (sender, args) =>
            {
                try
                {
                    if (vsplitter_p1 != leftColumn.ActualWidth || vsplitter_p2 != rightColumn.ActualWidth)
                    {
                        if (vsplitter_p1 / vsplitter_p2 != leftColumn.ActualWidth / rightColumn.ActualWidth)
                        {
                            vsplitter_p1 = leftColumn.ActualWidth;
                            vsplitter_p2 = rightColumn.ActualWidth;
                            Config.ScheduleSave(this, true);
                        }
                    }
                }
                catch (Exception)
                {
                }
            };
            // Applies the stored column ratio once, after both groups have a measured width.
            leftGroup.LayoutUpdated += (sender, args) =>
            {
                if (!verticalSplitApplied && leftGroup.ActualWidth > 0d && resultGroup.ActualWidth > 0d)
                {
                    verticalSplitApplied = true;
                    ToolUtilities.InvokeOnDispatcher(this, ApplyVerticalSplit, null);
                }
            };
            // Each text box gets a CurrentLineAdorner that is also handed the other box, pairing
            // the playground and result views.
            AdornerLayer.GetAdornerLayer(playgroundText).Add(new CurrentLineAdorner(playgroundText, resultText));
            AdornerLayer.GetAdornerLayer(resultText).Add(new CurrentLineAdorner(resultText, playgroundText));
            initialized = true;
            // Configuration is applied only after initialized is true, so the handlers it triggers
            // do their saving and GUI updates.
            Config.ApplyConfig(this);
            UpdateAnalysisGui();
            // No refresh thread exists yet; this call only clears and hides the status text.
            CancelAnalysisRefresh();
        }

        public void Dispose()
        {
            // Tears down in order: theme context, any running refresh, a final save, then the
            // debugger event registration; Current is cleared even if a step throws.
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                if (themeContext != null)
                {
                    themeContext.Dispose();
                    themeContext = null;
                }
                CancelAnalysisRefresh();
                // Saves while the control still holds its state, before initialized is cleared and
                // the debugger references are dropped.
                Config.ScheduleSave(this, false);
                initialized = false;
                if (debugger != null)
                {
                    if (debuggerEventsCookie != 0u)
                    {
                        debugger.UnadviseDebuggerEvents(debuggerEventsCookie);
                        debuggerEventsCookie = 0u;
                    }
                    debugger = null;
                }
                dte = null;
            }
            finally
            {
                Current = null;
            }
        }

        private void OnExpanderClick(object sender, RoutedEventArgs e)
        {
            // Expanding resets horizontalSplitApplied so the next LayoutUpdated reapplies the
            // stored ratio; the row becomes star-sized with a 90-pixel minimum.
            if (modulesExpander.IsExpanded)
            {
                horizontalSplitApplied = false;
                horizontalSplitter.Visibility = Visibility.Visible;
                modulesRow.MinHeight = 90d;
                modulesRow.Height = new GridLength(1d, GridUnitType.Star);
                AutoSizeColumns();
            }
            else
            {
                // Collapsing hides the splitter and makes the row Auto, so it shrinks to the
                // expander header.
                horizontalSplitter.Visibility = Visibility.Collapsed;
                modulesRow.MinHeight = 0d;
                modulesRow.Height = GridLength.Auto;
            }
            Config.ScheduleSave(this, true);
        }

        /// <summary>
        /// Debugger callback that may arrive off the UI thread, so the GUI refresh is marshalled to
        /// the dispatcher; 0 is returned as S_OK.
        /// </summary>
        public int OnModeChange(DBGMODE dbgmodeNew)
        {
            ToolUtilities.InvokeOnDispatcher(this, () =>
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                UpdateAnalysisGui();
            }, null);
            return 0;
        }

        internal void UpdateAnalysisGui()
        {
            // Recomputes enabled and visible state of every action button from the current
            // selection, module list, texts, debugger mode and refresh state.
            ThreadHelper.ThrowIfNotOnUIThread();
            deleteButton.IsEnabled = modulesList.SelectedItems.Count > 0;
            deleteAllButton.IsEnabled = modules.Count > 0;
            try
            {
                // Taking base addresses from the debugger needs a selection and a debugger not in
                // design mode; if dte is null or the query throws, the button keeps its previous
                // state.
                bool canTakeFromDebugger = modulesList.SelectedItems.Count > 0 && dte.Debugger.CurrentMode != EnvDTE.dbgDebugMode.dbgDesignMode;
                takeFromDebuggerButton.IsEnabled = canTakeFromDebugger;
                takeFromDebuggerButton.Visibility = canTakeFromDebugger ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
            }
            try
            {
                // Taking base addresses from the image is offered when any selected module is not
                // a .pdb file; e.g. selecting "a.pdb" and "b.dll" enables it, selecting only
                // "a.pdb" does not.
                bool canTakeFromDll = false;
                foreach (object item in modulesList.SelectedItems)
                {
                    if (Path.GetExtension(((Module)item).path).ToLower() != ".pdb")
                    {
                        canTakeFromDll = true;
                        break;
                    }
                }
                takeFromDllButton.IsEnabled = canTakeFromDll;
                takeFromDllButton.Visibility = canTakeFromDll ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
            }
            // Export is possible as soon as there is anything to save: a module or text in either
            // box.
            exportSessionButton.IsEnabled = modules.Count > 0 || !stringutils.IsNullOrEmpty(playgroundText.Text) || !stringutils.IsNullOrEmpty(resultText.Text);
            refreshButton.Visibility = refreshThread == null ? Visibility.Visible : Visibility.Hidden;
            cancelButton.Visibility = refreshThread != null ? Visibility.Visible : Visibility.Hidden;
            // Column widths are refitted now and again after 100 ms, since item containers may not
            // be generated yet on the first pass.
            AutoSizeColumns();
            ToolUtilities.InvokeAfterDelay(this, 100u, AutoSizeColumns, null);
        }

        private void analysis_Add_Click(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Opens the file browser modally; nothing happens unless it reports a confirmed
            // selection.
            using (Browse browse = new Browse(true))
            {
                browse.Owner = Window.GetWindow(this);
                browse.ShowModal();
                if (!browse.selected)
                    return;
                if (browse.selected_files == null || browse.selected_files.Length == 0)
                {
                    SystemSounds.Exclamation.Play();
                    return;
                }
                // Every chosen path goes into the recent list, but a missing file only plays the
                // warning sound once per click.
                bool warnMissing = true;
                foreach (string file in browse.selected_files)
                {
                    Config.AddRecentFile(file);
                    Module added = null;
                    if (File.Exists(file))
                    {
                        // Passing the dialog's take-from-debugger choice lets AddForAnalysis offer
                        // the update-base-address option when the module is already listed.
                        added = AddForAnalysis(file, null, null, browse.selected_take_from_debugger);
                    }
                    else if (warnMissing)
                    {
                        SystemSounds.Exclamation.Play();
                        warnMissing = false;
                    }
                    UpdateAnalysisGui();
                    if (added != null)
                    {
                        // Selecting the new module first makes the take-from-debugger handler,
                        // which works on SelectedItems, act on this module.
                        modulesList.SelectedItem = added;
                        if (browse.selected_take_from_debugger)
                            analysis_TakeFromDebugger_Click(null, null);
                    }
                }
            }
        }

        private void analysis_BaseAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // The row's Module comes from the DataContext of the event source; any failure while
            // parsing or assigning leaves the address unchanged and skips the save.
            if (!initialized)
                return;
            try
            {
                TextBox textBox = (TextBox)sender;
                ((Module)((dynamic)e.Source).DataContext).address = ExploreControl.ParseAddress(textBox.Text).Value;
                Config.ScheduleSave(this, true);
            }
            catch (Exception)
            {
            }
            UpdateAnalysisGui();
        }

        private void analysis_BaseAddress_KeyDown(object sender, KeyEventArgs e)
        {
            // Return or Escape with no modifiers moves focus from the address box back to the list
            // row of the same module; the key is marked handled even if that fails.
            if ((e.Key == Key.Return || e.Key == Key.Escape) && Keyboard.Modifiers == ModifierKeys.None)
            {
                try
                {
                    TextBox textBox = (TextBox)sender;
                    Module module = (Module)((dynamic)e.Source).DataContext;
                    modulesList.SelectedItem = module;
                    (modulesList.ItemContainerGenerator.ContainerFromItem(module) as ListViewItem).Focus();
                }
                catch (Exception)
                {
                }
                e.Handled = true;
            }
        }

        private void analysis_Playground_TextChanged(object sender, TextChangedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (!initialized)
                return;
            try
            {
                // Text edits are saved, and after 10 ms EnsureCaretVisible runs once the new text
                // has been laid out.
                Config.ScheduleSave(this, true);
            }
            catch (Exception)
            {
            }
            UpdateAnalysisGui();
            ToolUtilities.InvokeAfterDelay(this, 10u, EnsureCaretVisible, null);
        }

        private void analysis_playground_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Mirrors the vertical offset of whichever box scrolled into the other one; the
            // equality check stops the mirrored scroll event from bouncing back.
            if (e == null)
                return;
            TextBox other;
            if (sender == playgroundText)
                other = resultText;
            else if (sender == resultText)
                other = playgroundText;
            else
                return;
            if (other.VerticalOffset == e.VerticalOffset)
                return;
            other.ScrollToVerticalOffset(e.VerticalOffset);
            analysis_sync_scrollbar_visibility(null, null);
        }

        private void analysis_UsePdb_Changed(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Only a visible checkbox updates its Module; an indeterminate state (IsChecked null)
            // is stored as true.
            if (!initialized)
                return;
            try
            {
                CheckBox checkBox = (CheckBox)sender;
                if (checkBox.Visibility == Visibility.Visible)
                {
                    ((Module)((dynamic)e.Source).DataContext).usepdb = checkBox.IsChecked.GetValueOrDefault(true);
                    Config.ScheduleSave(this, true);
                    UpdateAnalysisGui();
                }
            }
            catch (Exception)
            {
            }
        }

        private void analysis_modules_ScrollBar_ValueChanged(object sender, RoutedEventArgs e)
        {
            // Horizontal scrolling is ignored; vertical scrolling refits the columns because newly
            // shown rows may need more width.
            ScrollBar scrollBar = e != null ? e.OriginalSource as ScrollBar : null;
            if (scrollBar != null && scrollBar.Orientation == Orientation.Horizontal)
                return;
            AutoSizeColumns();
        }

        private void AutoSizeColumns()
        {
            // Setting Width to its actual value and then to NaN makes the GridView measure the
            // column to its content again.
            foreach (GridViewColumn column in (modulesList.View as GridView).Columns)
            {
                column.Width = column.ActualWidth;
                column.Width = double.NaN;
            }
        }

        private void analysis_modules_SelectionChanged(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            UpdateAnalysisGui();
        }

        internal Module AddForAnalysis(string path, ulong? address, bool? usePdb, bool? takeFromDebugger = null)
        {
            // Returns the new Module, or null when nothing was added, the user skipped, an
            // existing entry's address was updated, or an exception occurred (which plays the
            // warning sound).
            ThreadHelper.ThrowIfNotOnUIThread();
            Module added = null;
            try
            {
                // Duplicates are found by file name alone, case-insensitively, so C:\a\foo.dll and
                // D:\b\FOO.DLL count as the same module.
                Module existing = modules.FirstOrDefault(module => string.Compare(Path.GetFileName(module.path), Path.GetFileName(path), true) == 0);
                bool addNew = true;
                if (existing != null)
                {
                    // Updating is offered only when there is a new non-zero address different from
                    // the stored one, or when the caller wants the address from the debugger.
                    bool canUpdate = (address.HasValue && address.Value != 0ul && address.Value != existing.address) || (takeFromDebugger.HasValue && takeFromDebugger.Value);
                    List<Tuple<string, MessageBoxResult>> buttons = new List<Tuple<string, MessageBoxResult>>();
                    buttons.Add(Tuple.Create("_Add anyway", MessageBoxResult.Yes));
                    buttons.Add(Tuple.Create("_Skip", MessageBoxResult.No));
                    if (canUpdate)
                        buttons.Add(Tuple.Create("Only _update base address", MessageBoxResult.Cancel));
                    MessageBoxResult result = VaWPFTheming.ThemedMessageBox.Show(Window.GetWindow(this), "Module '" + Path.GetFileName(path) + "' has already been added.", "Visual Assist", MessageBoxImage.Question, MessageBoxResult.None, 0, 1, buttons.ToArray());
                    // Cancel maps to the update option; if that option was not offered, a Cancel
                    // result is treated like Skip.
                    if (result == MessageBoxResult.Cancel)
                    {
                        if (!canUpdate)
                            return null;
                        // With no address given (the take-from-debugger case) the existing module
                        // is returned unchanged so the caller can select it and fetch its address.
                        if (!address.HasValue)
                            return existing;
                        existing.address = address.Value;
                        // Module raises no change notifications, so the view is refreshed to show
                        // the new address.
                        CollectionViewSource.GetDefaultView(modules).Refresh();
                        addNew = false;
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        return null;
                    }
                }
                if (addNew)
                {
                    // A non-.pdb file with no pdb choice gets usepdb=false; a .pdb file keeps
                    // null. A missing address becomes 0.
                    if (!usePdb.HasValue && Path.GetExtension(path).ToLower() != ".pdb")
                        usePdb = false;
                    added = new Module { path = path, address = address.GetValueOrDefault(), usepdb = usePdb };
                    modules.Add(added);
                }
            }
            catch (Exception)
            {
                SystemSounds.Exclamation.Play();
            }
            UpdateAnalysisGui();
            Config.ScheduleSave(this, true);
            return added;
        }

        private void analysis_modules_KeyDown(object sender, KeyEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Delete with no modifiers removes the selection only when the delete button is
            // enabled, and is always marked handled.
            if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None)
            {
                if (deleteButton.IsEnabled)
                    analysis_Delete_Click(null, null);
                e.Handled = true;
            }
        }

        private void analysis_Delete_Click(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // The selection is copied before removal because removing items changes SelectedItems;
            // the smallest list index among them is remembered.
            List<Module> selected = new List<Module>();
            int firstIndex = int.MaxValue;
            foreach (Module module in modulesList.SelectedItems)
            {
                selected.Add(module);
                int index = modulesList.Items.IndexOf(module);
                if (index != -1)
                    firstIndex = Math.Min(firstIndex, index);
            }
            foreach (Module module in selected)
                modules.Remove(module);
            // Selects the item now at the first removed index, clamped to the end; e.g. removing
            // indices 2 and 3 of 4 leaves 2 items and selects index 1.
            if (modulesList.Items.Count > 0)
                modulesList.SelectedIndex = Math.Min(firstIndex, modulesList.Items.Count - 1);
            Config.ScheduleSave(this, true);
            UpdateAnalysisGui();
        }

        private void analysis_DeleteAll_Click(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // Confirmation is asked only when more than one module would be removed.
            if (modules.Count > 1 && MessageBoxResult.No == VaWPFTheming.ThemedMessageBox.Show(Window.GetWindow(this), "Are you sure you want to remove all modules?", "Visual Assist", MessageBoxButton.YesNo, MessageBoxImage.Question))
                return;
            modules.Clear();
            Config.ScheduleSave(this, true);
            UpdateAnalysisGui();
        }

        private void analysis_TakeFromDebugger_Click(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                // Modules for which the debugger yields no base address keep their current one.
                foreach (Module module in modulesList.SelectedItems)
                {
                    ulong? baseAddress = ExploreControl.GetModuleBaseAddress(dte, module.path, true);
                    if (baseAddress.HasValue)
                        module.address = baseAddress.Value;
                }
                // The view is refreshed because Module fields change without notification.
                CollectionViewSource.GetDefaultView(modules).Refresh();
                UpdateAnalysisGui();
            }
            catch (Exception)
            {
            }
        }

        private void analysis_TakeFromDll_Click(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                foreach (Module module in modulesList.SelectedItems)
                {
                    // Base address read from the module's image; modules with no result keep
                    // theirs.
                    ulong? baseAddress = SymbolsExplorer.instance.GetImageBaseAddress(module.path);
                    if (baseAddress.HasValue)
                        module.address = baseAddress.Value;
                }
                CollectionViewSource.GetDefaultView(modules).Refresh();
                UpdateAnalysisGui();
            }
            catch (Exception)
            {
            }
        }

        private void analysis_ExportSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Nothing to export means no dialog at all; any write error plays the warning
                // sound.
                if (modules.Count == 0 && stringutils.IsNullOrEmpty(playgroundText.Text) && stringutils.IsNullOrEmpty(resultText.Text))
                    return;
                SaveFileDialog dialog = new SaveFileDialog();
                dialog.DefaultExt = ".vaars";
                dialog.Filter = "Address Resolver Session|*.vaars";
                if (dialog.ShowDialog() == true)
                {
                    using (StreamWriter writer = new StreamWriter(dialog.FileName))
                    {
                        writer.Write(SerializeSession());
                    }
                }
            }
            catch (Exception)
            {
                SystemSounds.Exclamation.Play();
            }
        }

        private void analysis_NewSession_Click(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            try
            {
                // An empty string makes LoadSession clear modules and both texts.
                LoadSession("");
            }
            catch (Exception)
            {
                SystemSounds.Exclamation.Play();
            }
        }

        private void analysis_ImportSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ThreadHelper.ThrowIfNotOnUIThread();
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.DefaultExt = ".vaars";
                dialog.Filter = "Address Resolver Session|*.vaars";
                if (dialog.ShowDialog() == true)
                {
                    using (StreamReader reader = new StreamReader(dialog.FileName))
                    {
                        string data = reader.ReadToEnd();
                        // The file is deserialized once up front so invalid data throws before
                        // LoadSession clears the current session.
                        if (ToolUtilities.DeserializeFromXml<SessionData>(data) == null)
                            throw new InvalidDataException();
                        LoadSession(data);
                    }
                }
            }
            catch (Exception)
            {
                SystemSounds.Exclamation.Play();
            }
        }

        private void analysis_BaseAddress_Initialized(object sender, EventArgs e)
        {
        }

        private void CancelAnalysisRefresh()
        {
            // Clears the status text, aborts a running refresh and waits up to
            // Config.SearchTimeoutMs for it, calling KillChannel if it has not ended by then. Also
            // used when a refresh completes, to reset refreshThread and the buttons.
            ThreadHelper.ThrowIfNotOnUIThread();
            statusText.Text = "";
            statusText.Visibility = Visibility.Collapsed;
            if (refreshThread != null)
            {
                try
                {
                    if (refreshThread.IsAlive)
                    {
                        refreshThread.Abort();
                        if (!refreshThread.Join(Config.SearchTimeoutMs))
                            SymbolsExplorer.instance.KillChannel();
                    }
                }
                catch (Exception)
                {
                }
                refreshThread = null;
                UpdateAnalysisGui();
            }
        }

        private void analysis_Cancel_Click(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            CancelAnalysisRefresh();
        }

        /// <summary>
        /// Case-insensitive compare that, failing an exact match, retries without a leading 'w' on
        /// name only; e.g. "wfoo.dll" against "foo.dll" compares "foo.dll" and returns 0, while
        /// "foo.dll" against "wfoo.dll" does not match.
        /// </summary>
        private static int CompareModuleName(string name, string target, bool ignoreLeadingW)
        {
            int result = string.Compare(name, target, true);
            if (result == 0 || !ignoreLeadingW || name.Length == 0 || char.ToLower(name[0]) != 'w')
                return result;
            return string.Compare(name.Substring(1), target, true);
        }

        /// <summary>
        /// For each module in list order, tries the full file name, then the name without extension
        /// against name, then both without extension; e.g. "kernel32" matches "C:\x\kernel32.dll"
        /// by the second test and "kernel32.exe" by the third. A module whose path throws is
        /// skipped.
        /// </summary>
        private Module FindModule(string name, bool matchWithoutExtension = true, bool ignoreLeadingW = true)
        {
            foreach (Module module in modules)
            {
                try
                {
                    string modulePath = module.path;
                    if (CompareModuleName(Path.GetFileName(modulePath), name, ignoreLeadingW) == 0)
                        return module;
                    if (matchWithoutExtension && CompareModuleName(Path.GetFileNameWithoutExtension(modulePath), name, ignoreLeadingW) == 0)
                        return module;
                    if (matchWithoutExtension && CompareModuleName(Path.GetFileNameWithoutExtension(modulePath), Path.GetFileNameWithoutExtension(name), ignoreLeadingW) == 0)
                        return module;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        private void analysis_Refresh_Click(object sender, RoutedEventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            // A refresh already running is stopped before a new one starts.
            CancelAnalysisRefresh();
            try
            {
                // Maps each placeholder key to the absolute address and the function name from the
                // match (null for bare addresses).
                Dictionary<string, Tuple<ulong, string>> replacements = new Dictionary<string, Tuple<ulong, string>>();
                string text = AddressPattern.Replace(playgroundText.Text, match =>
                {
                    string dll = null;
                    string func = null;
                    string offset = null;
                    string addr = null;
                    // Group indices line up with GetGroupNames, so each successful group is stored
                    // under its name.
                    for (int index = 0; index < match.Groups.Count; index++)
                    {
                        try
                        {
                            Group group = match.Groups[index];
                            if (!group.Success)
                                continue;
                            switch (AddressPattern.GetGroupNames()[index])
                            {
                                case "dll":
                                    dll = group.Value;
                                    break;
                                case "func":
                                    func = group.Value;
                                    break;
                                case "offset":
                                    offset = group.Value;
                                    break;
                                case "addr":
                                    addr = group.Value;
                                    break;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    if (addr != null)
                    {
                        // Keys are "#@#n#@#" with n the running count, so each is unique, and the
                        // closing delimiter keeps "#@#1#@#" from matching inside "#@#10#@#".
                        string key = "#@#" + replacements.Count.ToString() + "#@#";
                        replacements[key] = Tuple.Create(SpotTheSymbol.AddressParser.Parse(addr, true).Value, (string)null);
                        return key;
                    }
                    // Module-relative forms are resolved only if the module is listed: the
                    // absolute address is its base plus the offset, e.g. base 0x10000000 and
                    // "foo+0x1234" give 0x10001234. Unresolved matches stay as typed.
                    if (dll != null && offset != null)
                    {
                        Module module = FindModule(dll, true, true);
                        if (module != null)
                        {
                            string key = "#@#" + replacements.Count.ToString() + "#@#";
                            replacements[key] = Tuple.Create(SpotTheSymbol.AddressParser.Parse(offset, true).Value + module.address, func);
                            return key;
                        }
                    }
                    return match.Value;
                });
                // moduleGroups holds, per module path and pdb setting, the key, the offset
                // relative to that module and the function name; symbolTargets keeps each key's
                // module path and absolute address.
                Dictionary<Tuple<string, bool?>, List<Tuple<string, ulong, string>>> moduleGroups = new Dictionary<Tuple<string, bool?>, List<Tuple<string, ulong, string>>>();
                Dictionary<string, Tuple<string, ulong>> symbolTargets = new Dictionary<string, Tuple<string, ulong>>();
                foreach (KeyValuePair<string, Tuple<ulong, string>> replacement in replacements)
                {
                    // The owner is the module with the highest base not above the address; e.g.
                    // bases 0x1000 and 0x5000 with address 0x5100 pick 0x5000 and offset 0x100. An
                    // address below every base is shown as "???".
                    Module owner = null;
                    foreach (Module module in modules)
                    {
                        if (module.address <= replacement.Value.Item1)
                        {
                            if (owner == null || module.address > owner.address)
                                owner = module;
                        }
                    }
                    if (owner != null)
                    {
                        Tuple<string, bool?> groupKey = Tuple.Create(owner.path, owner.usepdb);
                        if (!moduleGroups.ContainsKey(groupKey))
                            moduleGroups[groupKey] = new List<Tuple<string, ulong, string>>();
                        moduleGroups[groupKey].Add(Tuple.Create(replacement.Key, replacement.Value.Item1 - owner.address, replacement.Value.Item2));
                        symbolTargets[replacement.Key] = Tuple.Create(owner.path, replacement.Value.Item1);
                    }
                    else
                    {
                        text = text.Replace(replacement.Key, "???");
                    }
                }
                // The lookup runs off the UI thread; text is edited here and passed back to the
                // dispatcher once done.
                refreshThread = new Thread(() =>
                {
                    try
                    {
                        // Each hit carries the placeholder key, the symbol and the address looked
                        // up; placeholders with no hit stay in the text as they are.
                        List<Tuple<string, DradaVia.PdbSymbolServer.Symbol, ulong>> found = SymbolsExplorer.instance.FindAddresses(moduleGroups, debugger);
                        if (found != null)
                        {
                            foreach (Tuple<string, DradaVia.PdbSymbolServer.Symbol, ulong> hit in found)
                            {
                                try
                                {
                                    DradaVia.PdbSymbolServer.Symbol symbol = hit.Item2;
                                    ExploreControl.LoadSymbolDetails(symbol);
                                    string description = Path.GetFileName(symbolTargets[hit.Item1].Item1) + ": " + symbol.sort_name;
                                    // Distance from the symbol start; e.g. 0x1010 against a symbol
                                    // at 0x1000 appends " + 0x10 bytes", a distance of 1 appends
                                    // "byte", and 0 appends nothing.
                                    ulong byteOffset = hit.Item3 - symbol.address.absolute_address;
                                    if (byteOffset > 0ul)
                                        description += string.Format(" + 0x{0:x} byte{1}", byteOffset, byteOffset != 1ul ? "s" : "");
                                    text = text.Replace(hit.Item1, description);
                                }
                                catch (Exception)
                                {
                                    // A hit whose details or target cannot be resolved becomes
                                    // "???".
                                    text = text.Replace(hit.Item1, "???");
                                }
                            }
                        }
                        ToolUtilities.InvokeOnDispatcher(this, () =>
                        {
                            resultText.Text = text;
                            UpdateAnalysisGui();
                            CancelAnalysisRefresh();
                        }, null);
                    }
                    catch (Exception)
                    {
                        // Any failure in the lookup is reported on the UI thread through
                        // OnRefreshFailed.
                        ToolUtilities.InvokeOnDispatcher(this, OnRefreshFailed, null);
                    }
                });
                // refreshThread is already set, so this shows the Cancel button before the thread
                // starts.
                UpdateAnalysisGui();
                refreshThread.Start();
            }
            catch (Exception)
            {
                // A failure before the thread starts leaves an empty result.
                resultText.Text = "";
                UpdateAnalysisGui();
            }
        }

        internal string SerializeSession()
        {
            // Copies the modules into a new list and bundles them with both texts for XML
            // serialization.
            return ToolUtilities.SerializeToXml<SessionData>(new SessionData { modules = new List<Module>(modules), playground = playgroundText.Text, playground_result = resultText.Text });
        }

        internal void LoadSession(string data)
        {
            try
            {
                // Clears everything first, so an empty string or data that fails to deserialize
                // leaves a blank session.
                modules.Clear();
                playgroundText.Text = "";
                resultText.Text = "";
                if (data.Length != 0)
                {
                    SessionData session = ToolUtilities.DeserializeFromXml<SessionData>(data);
                    foreach (Module module in session.modules)
                        modules.Add(module);
                    playgroundText.Text = session.playground;
                    resultText.Text = session.playground_result;
                }
            }
            catch (Exception)
            {
            }
            // The GUI is updated after 100 ms so the list has generated its rows for the new
            // modules.
            ToolUtilities.InvokeAfterDelay(this, 100u, OnSessionDeserialized, null);
        }

        public void LoadConfig(Dictionary<string, object> configdb)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            object expanded = null;
            // Missing keys fall back to defaults: expander open, empty session, and the current
            // splitter values kept. Stored values must be bool, string and double to cast.
            configdb.TryGetValue("expander_modules", out expanded);
            if (expanded == null)
                expanded = true;
            modulesExpander.IsExpanded = (bool)expanded;
            object session = null;
            configdb.TryGetValue("analysis_modules", out session);
            if (session == null)
                session = "";
            LoadSession((string)session);
            object value = null;
            configdb.TryGetValue("explore_hsplitter_p1", out value);
            if (value != null)
                hsplitter_p1 = (double)value;
            value = null;
            configdb.TryGetValue("explore_hsplitter_p2", out value);
            if (value != null)
                hsplitter_p2 = (double)value;
            value = null;
            configdb.TryGetValue("explore_vsplitter_p1", out value);
            if (value != null)
                vsplitter_p1 = (double)value;
            value = null;
            configdb.TryGetValue("explore_vsplitter_p2", out value);
            if (value != null)
                vsplitter_p2 = (double)value;
        }

        public void StoreConfig(Dictionary<string, object> configdb)
        {
            // Same keys that LoadConfig reads back; the module list and texts are stored as a
            // serialized session string.
            configdb["expander_modules"] = modulesExpander.IsExpanded;
            configdb["analysis_modules"] = SerializeSession();
            configdb["explore_hsplitter_p1"] = hsplitter_p1;
            configdb["explore_hsplitter_p2"] = hsplitter_p2;
            configdb["explore_vsplitter_p1"] = vsplitter_p1;
            configdb["explore_vsplitter_p2"] = vsplitter_p2;
        }

        private void label_focus_target_on_click(object sender, MouseButtonEventArgs e)
        {
            Label label = sender as Label;
            if (label != null && label.Target != null)
                Keyboard.Focus(label.Target);
        }

        private void modulesList_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // When focus enters the list on an unselected row while nothing is selected, that row
            // is selected so the selection-dependent buttons work.
            if ((bool)e.NewValue)
            {
                ListViewItem item = Keyboard.FocusedElement as ListViewItem;
                if (item != null && !item.IsSelected)
                {
                    ListView list = VaWPFTheming.WindowHelp.GetParentOfType<ListView>(item, int.MaxValue, false);
                    if (list != null && list.SelectedIndex == -1)
                        item.IsSelected = true;
                }
            }
        }

        private void analysis_sync_scrollbar_visibility(object sender = null, SizeChangedEventArgs e = null)
        {
            // Both boxes show or hide each scrollbar together whenever either needs it, so their
            // viewports keep the same size and lines stay aligned.
            ScrollViewer playgroundViewer = ToolUtilities.FindDescendant<ScrollViewer>(playgroundText, null);
            ScrollViewer resultViewer = ToolUtilities.FindDescendant<ScrollViewer>(resultText, null);
            if (playgroundViewer == null || resultViewer == null)
                return;
            Func<double, double, bool> isGreater = IsGreaterBeyondTolerance;
            if (isGreater(playgroundViewer.ExtentHeight, playgroundViewer.ViewportHeight) || isGreater(resultViewer.ExtentHeight, resultViewer.ViewportHeight))
            {
                playgroundViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                resultViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
            }
            else
            {
                playgroundViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                resultViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            }
            if (isGreater(playgroundViewer.ExtentWidth, playgroundViewer.ViewportWidth) || isGreater(resultViewer.ExtentWidth, resultViewer.ViewportWidth))
            {
                playgroundViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                resultViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                return;
            }
            playgroundViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
            resultViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
        }

        private void analysis_sync_caret_line_index(object sender, RoutedEventArgs e)
        {
            // When the two carets sit on different lines, the caret in the other box moves to the
            // line of the box that raised the event, provided the other box has no selection.
            try
            {
                TextBox playground = playgroundText;
                TextBox result = resultText;
                int playgroundLine = playground.GetLineIndexFromCharacterIndex(playground.SelectionStart);
                int resultLine = result.GetLineIndexFromCharacterIndex(result.SelectionStart);
                if (playgroundLine != resultLine)
                {
                    Action<TextBox, int, TextBox, int> syncCaret = SyncCaretLine;
                    if (playground == sender && result.SelectionLength == 0)
                        syncCaret(playground, playgroundLine, result, resultLine);
                    else if (result == sender && playground.SelectionLength == 0)
                        syncCaret(result, resultLine, playground, playgroundLine);
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool IsGreaterBeyondTolerance(double value, double limit)
        {
            // Counts value as greater only beyond a relative tolerance scaled by double machine
            // epsilon; e.g. 100 vs 99.99999999999997 gives tolerance about 4.7e-14 against a
            // difference of 3e-14, so false.
            if (value > limit)
            {
                double tolerance = (Math.Abs(value) + Math.Abs(limit) + 10d) * 2.220446049250313e-16;
                return Math.Abs(value - limit) > tolerance;
            }
            return false;
        }

        private static void SyncCaretLine(TextBox source, int sourceLine, TextBox target, int targetLine)
        {
            // Moves target's caret to sourceLine while keeping target's current column, clamped to
            // that line; e.g. column 5 on a 3-character line becomes column 2, and an empty line
            // clamps to 0. Nothing moves when target has fewer lines than sourceLine needs.
            int targetLineStart = target.GetCharacterIndexFromLineIndex(targetLine);
            int column = target.SelectionStart - targetLineStart;
            if (target.LineCount > sourceLine)
            {
                int lineStart = target.GetCharacterIndexFromLineIndex(sourceLine);
                column = Math.Max(0, Math.Min(column, target.GetLineLength(sourceLine) - 1));
                target.SelectionStart = lineStart + column;
            }
        }

        private void ApplyHorizontalSplit()
        {
            try
            {
                // Zero or NaN values are ignored; e.g. 200 and 300 become 0.4* and 0.6* row
                // heights.
                if (hsplitter_p1 != 0d && !double.IsNaN(hsplitter_p1) && hsplitter_p2 != 0d && !double.IsNaN(hsplitter_p2))
                {
                    double total = hsplitter_p1 + hsplitter_p2;
                    modulesRow.Height = new GridLength(hsplitter_p1 / total, GridUnitType.Star);
                    playgroundRow.Height = new GridLength(hsplitter_p2 / total, GridUnitType.Star);
                }
            }
            catch (Exception)
            {
            }
        }

        private void ApplyVerticalSplit()
        {
            try
            {
                // Same conversion as the horizontal split, for the two columns.
                if (vsplitter_p1 != 0d && !double.IsNaN(vsplitter_p1) && vsplitter_p2 != 0d && !double.IsNaN(vsplitter_p2))
                {
                    double total = vsplitter_p1 + vsplitter_p2;
                    leftColumn.Width = new GridLength(vsplitter_p1 / total, GridUnitType.Star);
                    rightColumn.Width = new GridLength(vsplitter_p2 / total, GridUnitType.Star);
                }
            }
            catch (Exception)
            {
            }
        }

        private void EnsureCaretVisible()
        {
            // Only the vertical position is checked: the caret rectangle is widened to the visible
            // area so horizontal placement never triggers a scroll.
            analysis_sync_scrollbar_visibility(null, null);
            TextBox textBox = Keyboard.FocusedElement as TextBox;
            if (textBox == null)
                return;
            ScrollViewer viewer = ToolUtilities.FindDescendant<ScrollViewer>(textBox, null);
            if (viewer == null)
                return;
            Rect caret = textBox.GetRectFromCharacterIndex(textBox.CaretIndex);
            Matrix toDevice = PresentationSource.FromVisual(textBox).CompositionTarget.TransformToDevice;
            // One device pixel in layout units, e.g. about 0.667 at 150% scaling, used as slack
            // around the visible area.
            double pixel = 1d / toDevice.M11;
            Point origin = viewer.TranslatePoint(new Point(0d, 0d), textBox);
            Rect visible = new Rect(origin.X + textBox.Padding.Left, origin.Y + textBox.Padding.Top, viewer.ViewportWidth + textBox.Padding.Right + textBox.Padding.Left, viewer.ViewportHeight);
            visible.Inflate(pixel, pixel);
            caret.X = visible.X;
            caret.Width = visible.Width;
            if (!visible.Contains(caret))
                textBox.ScrollToLine(textBox.GetLineIndexFromCharacterIndex(textBox.CaretIndex));
        }

        private void OnRefreshFailed()
        {
            // CancelAnalysisRefresh clears the status text, so the failure message is set after
            // it.
            SystemSounds.Exclamation.Play();
            CancelAnalysisRefresh();
            statusText.Text = "Failed!";
            statusText.Visibility = Visibility.Visible;
        }

        private void OnSessionDeserialized()
        {
            // Runs after the delay set in LoadSession, refreshing button states for the loaded
            // modules and texts.
            ThreadHelper.ThrowIfNotOnUIThread();
            UpdateAnalysisGui();
        }

        /// <summary>
        /// Plain data with no change notification, so edits need a view Refresh; usepdb null marks
        /// no explicit choice, and address 0 means no base address set.
        /// </summary>
        public class Module
        {
            public bool? usepdb;
            public ulong address;

            public string path { get; set; }
        }

        /// <summary>
        /// Session payload used both for export files and for the stored configuration string.
        /// </summary>
        public class SessionData
        {
            public List<Module> modules;
            public string playground;
            public string playground_result;
        }
    }
}
