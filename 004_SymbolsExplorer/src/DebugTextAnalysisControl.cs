namespace DradaVia.VaDebuggerTools.SymbolsExplorer {
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Text.RegularExpressions;
	using System.Diagnostics;
	using VaWPFTheming;
	using System.Windows;
	using System.Windows.Data;
	using System.Windows.Documents;
	using System.Windows.Input;
	using System.Windows.Media;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using Microsoft.VisualStudio;
	using Microsoft.Win32;
	using DradaVia.PdbSymbolServer;
	using DradaVia.VaDebuggerTools.SpotTheSymbol;
	using DradaVia.VaDebuggerTools;
	using File = System.IO.File;

	/// <summary>
	/// Interaction logic for DebugTextAnalysisControl.xaml
	/// </summary>
	public class DebugTextAnalysisControl : UserControl, Microsoft.VisualStudio.Shell.Interop.IVsDebuggerEvents, Config.IConfig, System.IDisposable, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
	{
		public DebugTextAnalysisControl() {
			themeContext = ThemeContext.EnsureContextInitialized();
			InitializeComponent();
		}

		#region Public

		public bool initialized { get; private set; } = false;
		public static int vsver { get; private set; }

		protected override void OnInitialized (EventArgs _e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("OnInitialized");
			base.OnInitialized(_e);
			Current = this;

			dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE)) as EnvDTE.DTE;
			vsver = int.Parse (dte.Version.Split('.')[0]);

			vsDebugger = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsShellDebugger)) as Microsoft.VisualStudio.Shell.Interop.IVsDebugger;
			vsDebugger.AdviseDebuggerEvents (this, out uint dwCookie);
			this.dwCookie = dwCookie;

			ModulesList.ItemsSource = modules;

			ModulesExpander.Expanded += OnExpanderClick;
			ModulesExpander.Collapsed += OnExpanderClick;
			this.Loaded += (s, e) => OnExpanderClick (ModulesExpander, null);
			HorizontalSplitter.DragCompleted += delegate(Object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
				try {
					if (!ModulesExpander.IsExpanded) return;
					if (hsplitter_p1 != ModulesRow.ActualHeight || hsplitter_p2 != PlaygroundRow.ActualHeight) {
						if (hsplitter_p1 / hsplitter_p2 != ModulesRow.ActualHeight / PlaygroundRow.ActualHeight) {
							hsplitter_p1 = ModulesRow.ActualHeight;
							hsplitter_p2 = PlaygroundRow.ActualHeight;
							Config.SaveConfig(this, true);
						}
					}
				} catch (Exception) {
				}
			};

			ModulesExpander.LayoutUpdated += (s, e) => {
				if (!ModulesExpander.IsExpanded) return;
				if (!hsplitter_applied && ModulesExpander.ActualHeight > 0 && SplitGrid.ActualHeight > 0) {
					hsplitter_applied = true;
					ToolUtilities.InvokeOnDispatcher(this, applyHSplitterProportions);
				}
			};

			VerticalSplitter.DragCompleted += delegate(Object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
				try {
					if (vsplitter_p1 != LeftColumn.ActualWidth || vsplitter_p2 != RightColumn.ActualWidth) {
						if (vsplitter_p1 / vsplitter_p2 != LeftColumn.ActualWidth / RightColumn.ActualWidth) {
							vsplitter_p1 = LeftColumn.ActualWidth;
							vsplitter_p2 = RightColumn.ActualWidth;
							Config.SaveConfig(this, true);
						}
					}
				} catch (Exception) {
				}
			};

			LeftGroup.LayoutUpdated += (s, e) => {
				if (!vsplitter_applied && LeftGroup.ActualWidth > 0 && RightGroup.ActualWidth > 0) {
					vsplitter_applied = true;
					ToolUtilities.InvokeOnDispatcher(this, applyVSplitterProportions);
				}
			};

		{
			var layer = AdornerLayer.GetAdornerLayer(PlaygroundText);
			layer.Add(new CurrentLineAdorner(PlaygroundText, ResultText));
		}
		{
			var layer = AdornerLayer.GetAdornerLayer(ResultText);
			layer.Add(new CurrentLineAdorner(ResultText, PlaygroundText));
		}

			initialized = true;
			Config.RestoreConfig(this);

			RefreshButtonStates();
			CancelAnalysisRefresh();
		}

		public void Dispose() {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("Dispose");
			try {
				if (themeContext != null) {
					themeContext.Dispose();
					themeContext = null;
				}

				CancelAnalysisRefresh();
				Config.SaveConfig(this, false);
				initialized = false;

				if (vsDebugger != null) {
					if (dwCookie != 0) {
						vsDebugger.UnadviseDebuggerEvents((uint)dwCookie);
						dwCookie = 0;
					}
					vsDebugger = null;
				}

				dte = null;
			} finally {
				Current = null;
			}
		}

		#endregion

		#region View

		private void OnExpanderClick(Object sender, RoutedEventArgs e) {
			if (ModulesExpander.IsExpanded) {
				hsplitter_applied = false;
				HorizontalSplitter.Visibility = System.Windows.Visibility.Visible;
				ModulesRow.MinHeight = 90;
				ModulesRow.Height = new GridLength (1, GridUnitType.Star);
				ResizeModuleColumnsAndMakeStatic();
			} else {
				HorizontalSplitter.Visibility = System.Windows.Visibility.Collapsed;
				ModulesRow.MinHeight = 0;
				ModulesRow.Height = GridLength.Auto;
			}
			Config.SaveConfig(this, true);
		}

		#endregion

		public Int32 OnModeChange(Microsoft.VisualStudio.Shell.Interop.DBGMODE dbgmodeNew)
		{
			ToolUtilities.InvokeOnDispatcher(this, () => {
				Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("OnModeChange");
				RefreshButtonStates();
			});
			return VSConstants.S_OK;
		}

		private System.IDisposable themeContext;
		private Microsoft.VisualStudio.Shell.Interop.IVsDebugger vsDebugger;
		private uint dwCookie = 0;
		private EnvDTE.DTE dte;
		private Thread analysisBackgroundWorker;

		internal static DebugTextAnalysisControl Current = null;

	#region Analysis

		internal void RefreshButtonStates() {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("UpdateAnalysisGUI");
			DeleteButton.IsEnabled = (ModulesList.SelectedItems.Count > 0);
			DeleteAllButton.IsEnabled = (modules.Count > 0);
			try {
				bool can = (ModulesList.SelectedItems.Count > 0 && dte.Debugger.CurrentMode != EnvDTE.dbgDebugMode.dbgDesignMode);
				TakeFromDebuggerButton.IsEnabled = can;
				TakeFromDebuggerButton.Visibility = can ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			} catch {}

			try {
				bool can = false;
				foreach (Module m in ModulesList.SelectedItems) {
					if (Path.GetExtension(m.path).ToLower() != ".pdb") {
						can = true;
						break;
					}
				}
				TakeFromDllButton.IsEnabled = can;
				TakeFromDllButton.Visibility = can ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			} catch {}

			ExportSessionButton.IsEnabled = (modules.Count > 0 || !stringutils.IsEmpty(PlaygroundText.Text) || !stringutils.IsEmpty(ResultText.Text));
			RefreshButton.Visibility = (analysisBackgroundWorker == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden);
			CancelButton.Visibility = (analysisBackgroundWorker != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden);
			ResizeModuleColumnsAndMakeStatic();

			ToolUtilities.InvokeDelayed (this, 100, ResizeModuleColumnsAndMakeStatic);
		}

		private void analysis_modules_ScrollBar_ValueChanged(object sender, RoutedEventArgs e) {
			var sb = (e != null) ? e.OriginalSource as ScrollBar : null;
			if (sb != null && sb.Orientation == Orientation.Horizontal) return;
			ResizeModuleColumnsAndMakeStatic();
		}

		private void ResizeModuleColumnsAndMakeStatic() {
			foreach (GridViewColumn c in ((GridView)ModulesList.View).Columns) {
				c.Width = c.ActualWidth;
				c.Width = double.NaN;
			}
		}

		private void analysis_modules_SelectionChanged(object sender, RoutedEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_modules_SelectionChanged");
			RefreshButtonStates();
		}

		private void analysis_Add_Click(Object sender, RoutedEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_Add_Click");
			using (var browse = new Browse(true)) {
				browse.Owner = Window.GetWindow(this);
				browse.ShowModal();
				if (!browse.selected) return;
				string[] files = browse.selected_files;
				if (files == null || files.Length == 0) {
					System.Media.SystemSounds.Exclamation.Play();
					return;
				}

				bool first = true;
				foreach (string file in files) {
					Config.AddRecentFile(file);
					
					Module first_module = null;
					if (File.Exists(file)) {
						first_module = AddModule(file, null, null, browse.selected_take_from_debugger);
					} else if (first) {
						System.Media.SystemSounds.Exclamation.Play();
						first = false;
					}
					RefreshButtonStates();

					if (first_module != null) {
						ModulesList.SelectedItem = first_module;
						if (browse.selected_take_from_debugger) {
							analysis_TakeFromDebugger_Click(null, null);
						}
					}
				}
			}
		}

		internal Module AddModule(string filename, UInt64? baseaddress, bool? usepdb, bool? addanyway = null) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("AddForAnalysis");
			Module addedModule = null;

			try {
				bool base_updated = false;

				Module mod_existing = modules.FirstOrDefault(x => (String.Compare(Path.GetFileName(x.path), Path.GetFileName(filename), true) == 0));
				if (mod_existing != null) {
					bool update_base_should_be_offered = (baseaddress != null && baseaddress.Value != 0 && baseaddress.Value != mod_existing.address) || (addanyway != null && addanyway.Value);

					var btns = new List<Tuple<string, MessageBoxResult>>();
					btns.Add(Tuple.Create("_Add anyway", MessageBoxResult.Yes));
					btns.Add(Tuple.Create("_Skip", MessageBoxResult.No));
					if (update_base_should_be_offered) {
						btns.Add(Tuple.Create("Only _update base address", MessageBoxResult.Cancel));
					}

					var r = ThemedMessageBox.Show(Window.GetWindow(this),
						"Module '" + Path.GetFileName(filename) + "' has already been added.",
						"Visual Assist",
						MessageBoxImage.Question,
						MessageBoxResult.None,
						0,
						1,
						btns.ToArray()
					);
					if (r == MessageBoxResult.No) {
						return null;
					} else if (r == MessageBoxResult.Cancel) {
						if (!update_base_should_be_offered) return null;
						if (!baseaddress.HasValue) return mod_existing;
						mod_existing.address = baseaddress.Value;
						System.Windows.Data.CollectionViewSource.GetDefaultView(modules).Refresh();
						base_updated = true;
					}
				}

				if (!base_updated) {
					if (!usepdb.HasValue && Path.GetExtension(filename).ToLower() != ".pdb") usepdb = false;

					modules.Add(addedModule = new Module{path = filename, address = baseaddress.GetValueOrDefault(), usepdb = usepdb});
				}
			} catch (Exception) {
				System.Media.SystemSounds.Exclamation.Play();
			}

			RefreshButtonStates();
			Config.SaveConfig(this, true);

			return addedModule;
		}

		private void analysis_modules_KeyDown(object sender, KeyEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_modules_KeyDown");
			if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None) {
				if (DeleteButton.IsEnabled) analysis_Delete_Click(null, null);
				e.Handled = true;
			}
		}

		private void analysis_Delete_Click(Object sender, RoutedEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_Delete_Click");
			var items = new List<Module>();
			int first_index = int.MaxValue;
			foreach (Module mod in ModulesList.SelectedItems) {
				items.Add(mod);
				int index = ModulesList.Items.IndexOf(mod);
				if (index != -1) first_index = Math.Min(first_index, index);
			}
			foreach (var item in items) {
				modules.Remove(item);
			}
			if (ModulesList.Items.Count > 0) {
				ModulesList.SelectedIndex = Math.Min(first_index, ModulesList.Items.Count - 1);
			}
			Config.SaveConfig(this, true);
			RefreshButtonStates();
		}

		private void analysis_DeleteAll_Click(Object sender, RoutedEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_DeleteAll_Click");
			if (modules.Count > 1 && MessageBoxResult.No == ThemedMessageBox.Show(Window.GetWindow(this), "Are you sure you want to remove all modules?", "Visual Assist", MessageBoxButton.YesNo, MessageBoxImage.Question)) return;
			modules.Clear();
			Config.SaveConfig(this, true);
			RefreshButtonStates();
		}

		private void analysis_TakeFromDebugger_Click(Object sender, RoutedEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_TakeFromDebugger_Click");
			try {
				foreach (Module mod in ModulesList.SelectedItems) {
					var addr = ExploreControl.GetModuleLoadAddress(dte, mod.path, true);
					if (addr != null) mod.address = addr.Value;
				}
				System.Windows.Data.CollectionViewSource.GetDefaultView(modules).Refresh();
				RefreshButtonStates();
			} catch (Exception) {
			}
		}

		private void analysis_TakeFromDll_Click(Object sender, RoutedEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_TakeFromDll_Click");
			try {
				foreach (Module mod in ModulesList.SelectedItems) {
					var addr = SymbolsExplorer.instance.GetImageBaseAddress(mod.path);
					if (addr != null) mod.address = addr.Value;
				}
				System.Windows.Data.CollectionViewSource.GetDefaultView(modules).Refresh();
				RefreshButtonStates();
			} catch (Exception) {
			}
		}

		private void analysis_ExportSession_Click(Object sender, RoutedEventArgs e) {
			try {
				if (modules.Count == 0 && stringutils.IsEmpty(PlaygroundText.Text) && stringutils.IsEmpty(ResultText.Text)) return;

			// Configure save file dialog box
				var dlg = new Microsoft.Win32.SaveFileDialog();
				dlg.DefaultExt = ".vaars"; // Default file extension
				dlg.Filter = "Address Resolver Session|*.vaars"; // Filter files by extension

			// Show save file dialog box
				bool? result = dlg.ShowDialog();
				if (result == true) {
					using (var stream = new StreamWriter (dlg.FileName)) {
						stream.Write(SerializeSession());
					}
				}
			} catch (Exception) {
				System.Media.SystemSounds.Exclamation.Play();
			}
		}

		private void analysis_NewSession_Click(Object sender, RoutedEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_NewSession_Click");
			try {
				LoadSession("");
			} catch (Exception) {
				System.Media.SystemSounds.Exclamation.Play();
			}
		}

		private void analysis_ImportSession_Click(Object sender, RoutedEventArgs e) {
			try {
				Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_ImportSession_Click");
			// Configure open file dialog box
				var dlg = new Microsoft.Win32.OpenFileDialog();
				dlg.DefaultExt = ".vaars"; // Default file extension
				dlg.Filter = "Address Resolver Session|*.vaars"; // Filter files by extension

			// Show open file dialog box
				bool? result = dlg.ShowDialog();
				if (result == true) {
					using (var stream = new StreamReader (dlg.FileName)) {
						string text = stream.ReadToEnd();
						if (ToolUtilities.DeserializeFromXml<SessionData>(text) == null) throw new InvalidDataException();
						LoadSession(text);
					}
				}
			} catch (Exception) {
				System.Media.SystemSounds.Exclamation.Play();
			}
		}

		private void analysis_BaseAddress_Initialized(object sender, EventArgs e) {
		}

		private void analysis_BaseAddress_TextChanged(object sender, TextChangedEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_BaseAddress_TextChanged");
			if (!initialized) return;
			try {
				var tb = (TextBox)sender;
				Module mod = ((dynamic)e.Source).DataContext;
				mod.address = ExploreControl.ParseBaseAddress(tb.Text).Value;
				Config.SaveConfig(this, true);
			} catch (Exception) {
			}
			RefreshButtonStates();
		}

		private void analysis_BaseAddress_KeyDown(Object sender, KeyEventArgs e) {
			if (e.Key == Key.Return || e.Key == Key.Escape) {
				if (Keyboard.Modifiers == ModifierKeys.None) {
					try {
						var tb = (TextBox)sender;
						Module mod = ((dynamic)e.Source).DataContext;
						ModulesList.SelectedItem = mod;
						(ModulesList.ItemContainerGenerator.ContainerFromItem(mod) as ListViewItem).Focus();
					} catch (Exception) {
					}
					e.Handled = true;
				}
			}
		}

		private void analysis_Playground_TextChanged(Object sender, TextChangedEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_Playground_TextChanged");
			if (!initialized) return;
			try {
				Config.SaveConfig(this, true);
			} catch (Exception) {
			}
			RefreshButtonStates();
			ToolUtilities.InvokeDelayed(this, 10, analysis_keep_caret_visible);
		}

		private void analysis_keep_caret_visible() {
			analysis_sync_scrollbar_visibility();
			var tb = Keyboard.FocusedElement as TextBox;
			if (tb != null) {
				var sv = ToolUtilities.FindChild<ScrollViewer>(tb, null);
				if (sv == null) return;
				Rect caret = tb.GetRectFromCharacterIndex(tb.CaretIndex);
				Matrix toDevice = PresentationSource.FromVisual(tb).CompositionTarget.TransformToDevice;
				double pixel = 1.0 / toDevice.M11;
				Point origin = sv.TranslatePoint(new Point(0, 0), tb);
				var view = new Rect(origin.X + tb.Padding.Left, origin.Y + tb.Padding.Top, sv.ViewportWidth + tb.Padding.Right + tb.Padding.Left, sv.ViewportHeight);
				view.Inflate(pixel, pixel);
				caret.X = view.X;
				caret.Width = view.Width;
				if (!view.Contains(caret)) {
					int line = tb.GetLineIndexFromCharacterIndex(tb.CaretIndex);
					tb.ScrollToLine(line);
				}
			}
		}

		private void analysis_playground_ScrollChanged(object sender, ScrollChangedEventArgs e) {
			if (e == null) return;
			TextBox mirror;
			if (sender == PlaygroundText) mirror = ResultText;
			else if (sender == ResultText) mirror = PlaygroundText;
			else return;
			if (mirror.VerticalOffset == e.VerticalOffset) return;
			mirror.ScrollToVerticalOffset(e.VerticalOffset);
			analysis_sync_scrollbar_visibility();
		}

		private void analysis_UsePdb_Changed(Object sender, RoutedEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_UsePdb_Changed");
			if (!initialized) return;
			try {
				var cb = (CheckBox)sender;
				if (cb.Visibility == Visibility.Visible) { // Check for Visible so that this isn't called if the checkbox is being unchecked programmatically.
					Module mod = ((dynamic)e.Source).DataContext;
					mod.usepdb = cb.IsChecked.GetValueOrDefault(true);
					Config.SaveConfig(this, true);
					RefreshButtonStates();
				}
			} catch (Exception) {
			}
		}

		private Module ParseAnalysisModulePath (string header_or_path, bool allow_modulename_only = true, bool can_forgive = true) {
			foreach (Module mod in modules) {
				try {
					var cmppath = mod.path;
					if (CompareStringsNoCaseCanForgive(Path.GetFileName(cmppath), header_or_path, can_forgive) == 0) return mod;
					if (allow_modulename_only && CompareStringsNoCaseCanForgive(Path.GetFileNameWithoutExtension(cmppath), header_or_path, can_forgive) == 0) return mod;
					if (allow_modulename_only && CompareStringsNoCaseCanForgive(Path.GetFileNameWithoutExtension(cmppath), Path.GetFileNameWithoutExtension(header_or_path), can_forgive) == 0) return mod;
				} catch (Exception) {
				}
			}
			return null;
		}

		private static int CompareStringsNoCaseCanForgive (string s1, string s2, bool can_forgive) {
			int r = String.Compare(s1, s2, true);
			if (r != 0 && can_forgive && s1.Length > 0 && Char.ToLower(s1[0]) == 'w') return String.Compare(s1.Substring(1), s2, true);
			return r;
		}

		private static readonly Regex expr_playground = new Regex(@"((?<dll>[0-9a-z_$~\-@.]+)([!](?<func>[0-9a-z_$~\-@{}]+))?(?<braced>(\s)*[(])?(\s)*[+](\s)*(?<offset>(0x)?[0-9a-f]{1,16}(h)?)(?(braced)[)]|))|(?<addr>(0x)?[0-9a-f]{6,16}(h)?)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.Compiled);

		private void analysis_Refresh_Click(object sender, RoutedEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_Refresh_Click");
			CancelAnalysisRefresh();
			try {
				var symaddrs = new Dictionary<string, Tuple<UInt64, string>>();
				string content = expr_playground.Replace (PlaygroundText.Text, (m) => {
					string dll = null;
					string func = null;
					string offset = null;
					string addr = null;

					for (int i = 0; i < m.Groups.Count; ++i) {
						try {
							var grp = m.Groups[i];
							if (!grp.Success) continue;
							switch (expr_playground.GetGroupNames()[i]) {
								case "dll": dll = grp.Value; break;
								case "func": func = grp.Value; break;
								case "offset": offset = grp.Value; break;
								case "addr": addr = grp.Value; break;
							}
						} catch (Exception) {
						}
					}

					if (addr != null) { // Address
						var key = "#@#" + symaddrs.Count.ToString() + "#@#";
						symaddrs[key] = Tuple.Create (AddressParser.Parse(addr, true).Value, (string)null);
						return key;
					}

					if (dll != null && offset != null) { // Dll + Offset
						Module mod = ParseAnalysisModulePath(dll);
						if (mod != null) {
							var key = "#@#" + symaddrs.Count.ToString() + "#@#";
							symaddrs[key] = Tuple.Create (AddressParser.Parse(offset, true).Value + mod.address, func);
							return key;
						}
					}

					return m.Value;
				});

				var symbols = new Dictionary<Tuple<string, bool?>, List<Tuple<string, UInt64, string>>>();
				var reversesymaddrs = new Dictionary<string, Tuple<string, UInt64>>();
				foreach (var kv in symaddrs) {
					Module mod_found = null;
					foreach (Module mod in modules) {
						if (mod.address <= kv.Value.Item1) {
							if (mod_found == null || (mod.address > mod_found.address)) mod_found = mod;
						}
					}
					if (mod_found != null) {
						var mk = Tuple.Create (mod_found.path, mod_found.usepdb);
						if (!symbols.ContainsKey (mk)) symbols[mk] = new List<Tuple<string, UInt64, string>>();
						symbols[mk].Add (Tuple.Create (kv.Key, kv.Value.Item1 - mod_found.address, kv.Value.Item2));
						reversesymaddrs[kv.Key] = Tuple.Create (mod_found.path, kv.Value.Item1);
					} else {
						content = content.Replace (kv.Key, "???");
					}
				}

				analysisBackgroundWorker = new Thread(() => {
					try {
						var result = SymbolsExplorer.instance.FindAddresses(symbols, vsDebugger);
						if (result != null) foreach (var kv in result) {
							try {
								var sym = kv.Item2;
								ExploreControl.ComputeDisplayName(sym);
								string rep = Path.GetFileName(reversesymaddrs[kv.Item1].Item1);
								string cont = rep + ": " + sym.sort_name;
								UInt64 offset = kv.Item3 - sym.address.absolute_address;
								if (offset > 0) cont += string.Format(" + 0x{0:x} byte{1}", offset, offset != 1 ? "s" : "");
								content = content.Replace (kv.Item1, cont);
							} catch (Exception) {
								content = content.Replace (kv.Item1, "???");
							}
						}
						ToolUtilities.InvokeOnDispatcher(this, () => {
							ResultText.Text = content;
							RefreshButtonStates();
							CancelAnalysisRefresh();
						});
					} catch (Exception) {
						ToolUtilities.InvokeOnDispatcher(this, () => {
							System.Media.SystemSounds.Exclamation.Play();
							StatusText.Text = "Failed!";
							StatusText.Visibility = System.Windows.Visibility.Visible;
							CancelAnalysisRefresh();
						});
					}
				});
				RefreshButtonStates();
				analysisBackgroundWorker.Start();
			} catch (Exception) {
				ResultText.Text = "";
				RefreshButtonStates();
			}
		}

		private void label_focus_target_on_click(object sender, MouseButtonEventArgs e) {
			var label = sender as Label;
			if (label != null && label.Target != null) {
				Keyboard.Focus(label.Target);
			}
		}

		private void lvSelectedOnFirstFocus(object sender, DependencyPropertyChangedEventArgs e) {
			if ((bool)e.NewValue) {
				var item = Keyboard.FocusedElement as ListViewItem;
				if (item != null && !item.IsSelected) {
					var lv = WindowHelp.GetParentOfType<ListView>(item, int.MaxValue, false);
					if (lv != null && lv.SelectedIndex == -1) item.IsSelected = true;
				}
			}
		}

		private void analysis_sync_scrollbar_visibility(object sender = null, SizeChangedEventArgs e = null) {
			var sb0 = PlaygroundText;
			var sb1 = ResultText;
			var sv0 = ToolUtilities.FindChild<ScrollViewer>(sb0, null);
			var sv1 = ToolUtilities.FindChild<ScrollViewer>(sb1, null);
			if (sv0 != null && sv1 != null) {
				Func<double, double, bool> larger_compare = (left, right) => (left > right && Math.Abs(left - right) > (Math.Abs(left) + Math.Abs(right) + 10.0) * 2.220446049250313e-16);
				if (larger_compare(sv0.ExtentHeight, sv0.ViewportHeight) || larger_compare(sv1.ExtentHeight, sv1.ViewportHeight)) {
					sv0.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
					sv1.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
				} else {
					sv0.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
					sv1.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
				}
				if (larger_compare(sv0.ExtentWidth, sv0.ViewportWidth) || larger_compare(sv1.ExtentWidth, sv1.ViewportWidth)) {
					sv0.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
					sv1.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
				} else {
					sv0.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
					sv1.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
				}
			}
		}

		private void analysis_sync_caret_line_index(Object sender, RoutedEventArgs e) {
			try {
				var sb0 = PlaygroundText;
				var sb1 = ResultText;
				int line_index_0 = sb0.GetLineIndexFromCharacterIndex (sb0.SelectionStart);
				int line_index_1 = sb1.GetLineIndexFromCharacterIndex (sb1.SelectionStart);
				if (line_index_0 == line_index_1) return;
				Action<TextBox, int, TextBox, int> copyselectionline = (src, src_li, dst, dst_li) => {
					var line_char = dst.GetCharacterIndexFromLineIndex (dst_li);
					var offset_within_line = dst.SelectionStart - line_char;
					if (dst.LineCount > src_li) {
						int start = dst.GetCharacterIndexFromLineIndex (src_li);
						offset_within_line = Math.Max (0, Math.Min (offset_within_line, dst.GetLineLength (src_li) - 1));
						dst.SelectionStart = start + offset_within_line;
					}
				};
				if (sb0 == sender && sb1.SelectionLength == 0) copyselectionline (sb0, line_index_0, sb1, line_index_1);
				else if (sb1 == sender && sb0.SelectionLength == 0) copyselectionline (sb1, line_index_1, sb0, line_index_0);
			} catch (Exception) {
			}
		}

		internal String SerializeSession() {
			return ToolUtilities.SerializeToXml(new SessionData {
				modules = new List<Module>(modules),
				playground = PlaygroundText.Text,
				playground_result = ResultText.Text
			});
		}

		internal void LoadSession(String data) {
			try {
				modules.Clear();
				PlaygroundText.Text = "";
				ResultText.Text = "";
				if (data.Length > 0) {
					var obj = ToolUtilities.DeserializeFromXml<SessionData>(data);
					foreach (var m in obj.modules) modules.Add(m);
					PlaygroundText.Text = obj.playground;
					ResultText.Text = obj.playground_result;
				}
			} catch (Exception) {
			}
			ToolUtilities.InvokeDelayed(this, 100, DeserializeSession_RefreshGUI);
		}

		private void DeserializeSession_RefreshGUI() {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("DeserializeSession");
			RefreshButtonStates();
		}

		private void analysis_Cancel_Click(object sender, RoutedEventArgs e) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("analysis_Cancel_Click");
			CancelAnalysisRefresh();
		}

		private void CancelAnalysisRefresh() {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("CancelAnalysisRefresh");
			StatusText.Text = "";
			StatusText.Visibility = System.Windows.Visibility.Collapsed;
			if (analysisBackgroundWorker != null) {
				try {
					if (analysisBackgroundWorker.IsAlive) {
						analysisBackgroundWorker.Abort();
						if (!analysisBackgroundWorker.Join(Config.ServerTimeoutMs)) {
							SymbolsExplorer.instance.KillChannel();
						}
					}
				} catch (Exception) {
				}
				analysisBackgroundWorker = null;
				RefreshButtonStates();
			}
		}

	#endregion

		public System.Timers.Timer config_timer { get; set; } = null;

		public void LoadConfig(Dictionary<string, object> configdb) {
			Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("LoadConfig");
			{ object obj = null; configdb.TryGetValue("expander_modules", out obj); if (obj == null) obj = true; ModulesExpander.IsExpanded = (bool)obj; }
			{ object obj = null; configdb.TryGetValue("analysis_modules", out obj); if (obj == null) obj = ""; LoadSession ((string)obj); }
			{ object obj = null; configdb.TryGetValue("analysis_filename", out obj); if (obj == null) obj = ""; }

			{ object obj = null; configdb.TryGetValue("explore_hsplitter_p1", out obj); if (obj != null) hsplitter_p1 = (double)obj; }
			{ object obj = null; configdb.TryGetValue("explore_hsplitter_p2", out obj); if (obj != null) hsplitter_p2 = (double)obj; }
			{ object obj = null; configdb.TryGetValue("explore_vsplitter_p1", out obj); if (obj != null) vsplitter_p1 = (double)obj; }
			{ object obj = null; configdb.TryGetValue("explore_vsplitter_p2", out obj); if (obj != null) vsplitter_p2 = (double)obj; }

		}

		public void StoreConfig(Dictionary<string, object> configdb) {
			configdb["expander_modules"] = ModulesExpander.IsExpanded;
			configdb["analysis_modules"] = SerializeSession ();
			configdb["explore_hsplitter_p1"] = hsplitter_p1;
			configdb["explore_hsplitter_p2"] = hsplitter_p2;
			configdb["explore_vsplitter_p1"] = vsplitter_p1;
			configdb["explore_vsplitter_p2"] = vsplitter_p2;
		}

		protected double hsplitter_p1 = 2.0;
		protected double hsplitter_p2 = 3.0;
		protected double vsplitter_p1 = 1.0;
		protected double vsplitter_p2 = 1.0;

		private bool hsplitter_applied = false;

		private void applyHSplitterProportions() {
			try {
				if (hsplitter_p1 != 0 && !double.IsNaN(hsplitter_p1) && hsplitter_p2 != 0 && !double.IsNaN(hsplitter_p2)) {
					double sum = hsplitter_p1 + hsplitter_p2;
					ModulesRow.Height = new GridLength (hsplitter_p1 / sum, GridUnitType.Star);
					PlaygroundRow.Height = new GridLength (hsplitter_p2 / sum, GridUnitType.Star);
				}
			} catch (Exception) {}
		}

		private bool vsplitter_applied = false;

		private void applyVSplitterProportions() {
			try {
				if (vsplitter_p1 != 0 && !double.IsNaN(vsplitter_p1) && vsplitter_p2 != 0 && !double.IsNaN(vsplitter_p2)) {
					double sum = vsplitter_p1 + vsplitter_p2;
					LeftColumn.Width = new GridLength (vsplitter_p1 / sum, GridUnitType.Star);
					RightColumn.Width = new GridLength (vsplitter_p2 / sum, GridUnitType.Star);
				}
			} catch (Exception) {}
		}

		public class SessionData {
			public List<Module> modules;
			public string playground;
			public string playground_result;
		}

		public class Module {
			public string path { get; set; }
			public bool? usepdb;
			public UInt64 address;
		};

		private readonly ObservableCollection<Module> modules = new ObservableCollection<Module>();

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Grid RootGrid;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.RowDefinition ModulesRow;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.RowDefinition PlaygroundRow;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Expander ModulesExpander;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Button DeleteButton;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Button DeleteAllButton;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Button TakeFromDebuggerButton;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Button TakeFromDllButton;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.ListView ModulesList;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.GridSplitter HorizontalSplitter;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Grid SplitGrid;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.ColumnDefinition LeftColumn;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.ColumnDefinition RightColumn;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.GroupBox LeftGroup;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.TextBox PlaygroundText;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.GridSplitter VerticalSplitter;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.GroupBox RightGroup;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.TextBox ResultText;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Grid SessionGrid;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Button NewSessionButton;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Button ImportSessionButton;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Button ExportSessionButton;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.TextBox StatusText;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Button RefreshButton;

		[SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields")]
		internal System.Windows.Controls.Button CancelButton;

		private bool _contentLoaded;

		[System.Diagnostics.DebuggerNonUserCode]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		public void InitializeComponent() {
			if (_contentLoaded) {
				return;
			}
			_contentLoaded = true;
			System.Uri resourceLocater = new System.Uri("/VaDebuggerToolsAsync.17;component/symbolsexplorer/debugtextanalysiscontrol.xaml", System.UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocater);
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[System.Diagnostics.DebuggerNonUserCode]
		internal System.Delegate CreateHandler(System.Type delegateType, string handler) {
			return System.Delegate.CreateDelegate(delegateType, this, handler);
		}

		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[System.Diagnostics.DebuggerNonUserCode]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
			switch (connectionId) {
			case 1:
			this.RootGrid = ((System.Windows.Controls.Grid)(target));
			return;
			case 2:
			this.ModulesRow = ((System.Windows.Controls.RowDefinition)(target));
			return;
			case 3:
			this.PlaygroundRow = ((System.Windows.Controls.RowDefinition)(target));
			return;
			case 4:
			this.ModulesExpander = ((System.Windows.Controls.Expander)(target));
			return;
			case 5:
			((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.analysis_Add_Click);
			return;
			case 6:
			this.DeleteButton = ((System.Windows.Controls.Button)(target));
			this.DeleteButton.Click += new System.Windows.RoutedEventHandler(this.analysis_Delete_Click);
			return;
			case 7:
			this.DeleteAllButton = ((System.Windows.Controls.Button)(target));
			this.DeleteAllButton.Click += new System.Windows.RoutedEventHandler(this.analysis_DeleteAll_Click);
			return;
			case 8:
			this.TakeFromDebuggerButton = ((System.Windows.Controls.Button)(target));
			this.TakeFromDebuggerButton.Click += new System.Windows.RoutedEventHandler(this.analysis_TakeFromDebugger_Click);
			return;
			case 9:
			this.TakeFromDllButton = ((System.Windows.Controls.Button)(target));
			this.TakeFromDllButton.Click += new System.Windows.RoutedEventHandler(this.analysis_TakeFromDll_Click);
			return;
			case 10:
			this.ModulesList = ((System.Windows.Controls.ListView)(target));
			this.ModulesList.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.analysis_modules_SelectionChanged);
			this.ModulesList.KeyDown += new System.Windows.Input.KeyEventHandler(this.analysis_modules_KeyDown);
			this.ModulesList.AddHandler(System.Windows.Controls.Primitives.RangeBase.ValueChangedEvent, new System.Windows.RoutedPropertyChangedEventHandler<double>(this.analysis_modules_ScrollBar_ValueChanged));
			this.ModulesList.IsKeyboardFocusWithinChanged += new System.Windows.DependencyPropertyChangedEventHandler(this.lvSelectedOnFirstFocus);
			return;
			case 13:
			this.HorizontalSplitter = ((System.Windows.Controls.GridSplitter)(target));
			return;
			case 14:
			this.SplitGrid = ((System.Windows.Controls.Grid)(target));
			return;
			case 15:
			this.LeftColumn = ((System.Windows.Controls.ColumnDefinition)(target));
			return;
			case 16:
			this.RightColumn = ((System.Windows.Controls.ColumnDefinition)(target));
			return;
			case 17:
			this.LeftGroup = ((System.Windows.Controls.GroupBox)(target));
			return;
			case 18:
			((System.Windows.Controls.Label)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.label_focus_target_on_click);
			return;
			case 19:
			this.PlaygroundText = ((System.Windows.Controls.TextBox)(target));
			this.PlaygroundText.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.analysis_Playground_TextChanged);
			this.PlaygroundText.AddHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent, new System.Windows.Controls.ScrollChangedEventHandler(this.analysis_playground_ScrollChanged));
			this.PlaygroundText.SizeChanged += new System.Windows.SizeChangedEventHandler(this.analysis_sync_scrollbar_visibility);
			this.PlaygroundText.SelectionChanged += new System.Windows.RoutedEventHandler(this.analysis_sync_caret_line_index);
			return;
			case 20:
			this.VerticalSplitter = ((System.Windows.Controls.GridSplitter)(target));
			return;
			case 21:
			this.RightGroup = ((System.Windows.Controls.GroupBox)(target));
			return;
			case 22:
			((System.Windows.Controls.Label)(target)).MouseDown += new System.Windows.Input.MouseButtonEventHandler(this.label_focus_target_on_click);
			return;
			case 23:
			this.ResultText = ((System.Windows.Controls.TextBox)(target));
			this.ResultText.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.analysis_Playground_TextChanged);
			this.ResultText.AddHandler(System.Windows.Controls.ScrollViewer.ScrollChangedEvent, new System.Windows.Controls.ScrollChangedEventHandler(this.analysis_playground_ScrollChanged));
			this.ResultText.SizeChanged += new System.Windows.SizeChangedEventHandler(this.analysis_sync_scrollbar_visibility);
			this.ResultText.SelectionChanged += new System.Windows.RoutedEventHandler(this.analysis_sync_caret_line_index);
			return;
			case 24:
			this.SessionGrid = ((System.Windows.Controls.Grid)(target));
			return;
			case 25:
			this.NewSessionButton = ((System.Windows.Controls.Button)(target));
			this.NewSessionButton.Click += new System.Windows.RoutedEventHandler(this.analysis_NewSession_Click);
			return;
			case 26:
			this.ImportSessionButton = ((System.Windows.Controls.Button)(target));
			this.ImportSessionButton.Click += new System.Windows.RoutedEventHandler(this.analysis_ImportSession_Click);
			return;
			case 27:
			this.ExportSessionButton = ((System.Windows.Controls.Button)(target));
			this.ExportSessionButton.Click += new System.Windows.RoutedEventHandler(this.analysis_ExportSession_Click);
			return;
			case 28:
			this.StatusText = ((System.Windows.Controls.TextBox)(target));
			return;
			case 29:
			this.RefreshButton = ((System.Windows.Controls.Button)(target));
			this.RefreshButton.Click += new System.Windows.RoutedEventHandler(this.analysis_Refresh_Click);
			return;
			case 30:
			this.CancelButton = ((System.Windows.Controls.Button)(target));
			this.CancelButton.Click += new System.Windows.RoutedEventHandler(this.analysis_Cancel_Click);
			return;
			default:
			this._contentLoaded = true;
			return;
			}
		}

		[System.Diagnostics.DebuggerNonUserCode]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		[System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1033:InterfaceMethodsShouldBeCallableByChildTypes")]
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
		void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
			switch (connectionId) {
			case 11:
			((System.Windows.Controls.TextBox)(target)).TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.analysis_BaseAddress_TextChanged);
			((System.Windows.Controls.TextBox)(target)).KeyDown += new System.Windows.Input.KeyEventHandler(this.analysis_BaseAddress_KeyDown);
			((System.Windows.Controls.TextBox)(target)).Initialized += new System.EventHandler(this.analysis_BaseAddress_Initialized);
			break;
			case 12:
			((System.Windows.Controls.CheckBox)(target)).Checked += new System.Windows.RoutedEventHandler(this.analysis_UsePdb_Changed);
			((System.Windows.Controls.CheckBox)(target)).Unchecked += new System.Windows.RoutedEventHandler(this.analysis_UsePdb_Changed);
			break;
			}
		}
	}
}
