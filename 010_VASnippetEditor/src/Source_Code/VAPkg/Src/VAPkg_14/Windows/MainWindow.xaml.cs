/*
 * Hosts the snippet editor dialog. When load parameters are given, the constructor ties the window
 * to a native parent window. Window_Loaded builds the keyboard command manager and creates a
 * SnippetsManager that takes over the dialog's controls. It then loads private snippets, and
 * shared ones when a directory is given, and restores the last scope, language, filter and
 * selection before binding the manager as DataContext. Window_ContentRendered focuses the current
 * snippet and adds watermark and error adorners to the search box. OnClosing saves the window
 * placement, and OnClosed detaches handlers, adorners and references.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml.Serialization;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using VaWPFTheming;
using Expression = ExprParser.Expression;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using Strings = VASnippetEditor.Properties.Resources;
using VASnippetEditor;

namespace VASnippetEditor {
	// main editor dialog is maintained by the SnippetsManager class
	public partial class MainWindow : GlowingWindow, WindowHelp.IHelpWindow {
		/// <summary>
		/// Created in Window_Loaded and set to null in OnClosed, so it is null before load and
		/// after close; Window_ContentRendered checks for that.
		/// </summary>
		private SnippetsManager snippMan;
		/// <summary>
		/// Only created when load parameters supply a parent window handle.
		/// </summary>
		private WindowInteropHelper hwnd_helper;
		private KBCommandManager kbMan;
		/// <summary>
		/// Set on load and on each LocationChanged event to the window's current position.
		/// </summary>
		double m_last_top, m_last_left;

		/// <summary>
		/// Null when the window is opened through the parameterless constructor; each use checks
		/// for null first.
		/// </summary>
		internal EditorParams LoadParams { get; private set; }

		protected override bool TrackFinalization {
			get { return false; }
		}

		public MainWindow() : this(null) {
		}

        /// <summary>
        /// Setting Owner to the native parent handle ties the dialog to the host window; with no
        /// parameters the window stands alone and shows in the taskbar instead.
        /// </summary>
        internal MainWindow(EditorParams load_params) {
			InitializeComponent();
			LoadParams = load_params;

			if (LoadParams != null) {
				hwnd_helper = new WindowInteropHelper(this);
				hwnd_helper.Owner = new IntPtr(LoadParams.mParentWnd);
			}
			else {
				ShowInTaskbar = true;
			}

			filter_grid.Visibility = Visibility.Collapsed;
			// The share button only appears when the IDE major version is 14 or higher.
			btn_share.Visibility = VsVersion >= 14 ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Caches the IDE major version; a value of zero or below means it has not been read yet.
		/// </summary>
		static int _vsVer = -1;
		internal static int VsVersion {
			get {
				if (_vsVer <= 0) {
					EnvDTE.DTE dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE)) as EnvDTE.DTE;
					// Prefers the DTE automation object's Version string and falls back to the
					// theme context's IDE version; only the text before the first dot is parsed,
					// so "14.0" yields 14.
					string text = (dte as EnvDTE._DTE)?.Version ?? ThemeContext.IDEVersion.ToString();
					string[] parts = text.Split('.');
					_vsVer = Int32.Parse(parts[0]);
				}

				return _vsVer;
			}
		}

		protected override void OnClosed(EventArgs e) {
			base.OnClosed(e);

			// Dropping these references lets the manager, the command manager and the parameters
			// be released even if something still holds the closed window.
			kbMan = null;
			snippMan = null;
			LoadParams = null;

			// clearing bindings and commands doesn't take in all cases
			BindingOperations.ClearAllBindings(this);
			this.CommandBindings.Clear();

			// Reverses the autoselect hookup that Window_Loaded makes for the same four text
			// boxes.
			WindowHelp.MakeTextBoxAutoselectOnFocus(txt_title, false);
			WindowHelp.MakeTextBoxAutoselectOnFocus(txt_shortcut, false);
			WindowHelp.MakeTextBoxAutoselectOnFocus(txt_special_shortcut, false);
			WindowHelp.MakeTextBoxAutoselectOnFocus(txt_description, false);

			// Clearing Owner removes the link to the native parent window.
			if (hwnd_helper != null) {
				hwnd_helper.Owner = IntPtr.Zero;
				hwnd_helper = null;
			}

			btn_Cancel.Click -= OK_Cancel_Click;
			btn_OK.Click -= OK_Cancel_Click;

			// clean up watermark adorner
			Adorner[] adorners = combo_pattern_decor.AdornerLayer.GetAdorners(combo_pattern_decor.Child);
			if (adorners != null && adorners.Length > 0) {
				// Watermark adorners get Cleanup before removal; every adorner on the combo's
				// child is removed, including the red error adorner added in
				// Window_ContentRendered.
				foreach (var a in adorners) {
					var item = a as WatermarkAdorner;
					if (item != null)
						item.Cleanup();
					combo_pattern_decor.AdornerLayer.Remove(a);
				}
			}

			// this is more aggressive and purges non-dependency stuff; potentially cleaning up, say, the window placement objects.
			DataContext = null;

			this.Loaded -= Window_Loaded;
			ContentRendered -= Window_ContentRendered;
			LocationChanged -= Window_LocationChanged;

		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
			base.OnClosing(e);
			// Saved under the same key that Window_Loaded reads, so the two strings must match.
			AppSettings.SaveWindowPlacement(this, "WindowPlacement");
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			Window win = sender as Window;

			// Placement is restored before the position is recorded, so m_last_left and m_last_top
			// start from the restored location.
			AppSettings.LoadWindowPlacement(win, "WindowPlacement");
			m_last_left = win.Left;
			m_last_top = win.Top;

			if (null != win && !IsThemed) {
				WindowHelp.SetWindowHelpCaption(win);
			}

			WindowHelp.MakeTextBoxAutoselectOnFocus(txt_title, true);
			WindowHelp.MakeTextBoxAutoselectOnFocus(txt_shortcut, true);
			WindowHelp.MakeTextBoxAutoselectOnFocus(txt_special_shortcut, true);
			WindowHelp.MakeTextBoxAutoselectOnFocus(txt_description, true);

			// Consolas at 10 points is used unless the load parameters give a non-empty face name
			// or a positive size.
			var editor_face = "Consolas";
			var font_size = 10;
			if (LoadParams != null) {
				if (!String.IsNullOrEmpty(LoadParams.mFontFace))
					editor_face = LoadParams.mFontFace;
				if (LoadParams.mFontSize > 0)
					font_size = LoadParams.mFontSize;
			}

			FontFamilyConverter ff_conv = new FontFamilyConverter();
			// The editor font only changes when the conversion yields a FontFamily.
			FontFamily ff = ff_conv.ConvertFromString(editor_face) as FontFamily;
			if (ff != null) {
				textEditor.FontFamily = ff;
			}

			// set commands to work their way to the main menu
			textEditor.Focusable = false;
			textEditor.TextArea.Focusable = true;

			FontSizeConverter fs_conv = new FontSizeConverter();
			// The size is given in points, and the converter turns it into device-independent
			// pixels at 96/72 per point, so 10pt becomes about 13.33.
			textEditor.FontSize = (double)fs_conv.ConvertFromString(String.Format("{0}pt", font_size));

			// Each AddFocus or AddClick call below pairs a group name, a control and a key
			// gesture.
			kbMan = new KBCommandManager(this);

			// add commands defined in dialog xaml
			kbMan.AddFocus("cb", cb_scope, "Alt+P");
			kbMan.AddFocus("cb", cb_language, "Alt+L");
			kbMan.AddFocus("cb", cb_type, "Alt+Y");

			kbMan.AddFocus("txt", txt_title, "Alt+T");
			kbMan.AddFocus("txt", txt_shortcut, "Alt+S");
			kbMan.AddFocus("txt", txt_special_shortcut, "Alt+W");
			kbMan.AddFocus("txt", txt_description, "Alt+D");

			kbMan.AddClick("tools", btn_UserInput, null, "Ctrl+P");

			kbMan.AddClick("te", chb_line_nums, null, "Ctrl+Shift+L");
			kbMan.AddClick("te", chb_column_indicator, null, "Ctrl+Shift+C");
			kbMan.AddClick("te", chb_unprintables, null, "Ctrl+Shift+U");
			kbMan.AddClick("te", chb_word_wrap, null, "Ctrl+Shift+W");

			kbMan.AddClick("dlg", btn_OK, null, "Alt+O");
			kbMan.AddClick("filter", chb_match_case, null, "Alt+C");
			kbMan.AddClick("filter", chb_whole_word, null, "Alt+W");
			kbMan.AddClick("filter", chb_use_regex, null, "Alt+E");

			// Any non-zero flag in the load parameters restricts the manager to primary languages.
			bool restrict_to_primary = false;
			if (LoadParams != null)
				restrict_to_primary = LoadParams.mRestrictToPrimaryLangs != 0;

			// the constructor loads a lot (all?) of the registry values, go ahead and makethe call
			snippMan = new SnippetsManager(restrict_to_primary);

			// The manager receives the list, the combo boxes, the buttons, the text boxes, the
			// editor and the view check boxes; later steps drive the dialog through it.
			snippMan.Attach(this, kbMan, snippetsList, cb_scope, cb_language, cb_type,
				btn_new, btn_cut, btn_copy, btn_paste, btn_delete, btn_share,
				btn_insert_rs, btn_move_up, btn_move_down, btn_sort,
				txt_title, txt_shortcut, txt_special_shortcut, txt_description,
				btn_UserInput, textEditor, btn_code_undo, btn_code_redo,
				chb_line_nums, chb_column_indicator, chb_unprintables, chb_word_wrap);

			// Filters are added in this order, and GetFilterIndex later looks up one of them by
			// type.
			snippMan.AddFilter(new SF_AllByTitle());
			snippMan.AddFilter(new SF_AllByShortcut());
			snippMan.AddFilter(new SF_WithSelected());
			snippMan.AddFilter(new SF_WithTitleOnly());
			snippMan.AddFilter(new SF_SuggestionsForType());
			snippMan.AddFilter(new SF_Refactoring());
			snippMan.AddFilter(new SF_Required());
			snippMan.AddFilter(new SF_Searching());
			snippMan.AddFilter(new SF_Query());

			kbMan.AddFunc("tools", // Ctrl+I
				() => {
					try {
						var context_menu = snippMan.CreateRSContextMenu();
						context_menu.PlacementTarget = textEditor.TextArea.TextView;
						context_menu.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
						Point point = textEditor.TextArea.TextView.GetVisualPosition(textEditor.TextArea.Caret.Position, VisualYPosition.LineBottom);
						context_menu.HorizontalOffset = point.X;
						context_menu.VerticalOffset = point.Y;
						context_menu.IsOpen = true;

						var firstElement = context_menu.Items[0] as MenuItem;
						if (firstElement != null) {
							firstElement.Focus();
						}
						return true;
					}
					catch {
					}
					return false;
				},
				() => {
					return btn_insert_rs.IsEnabled;
				}
				, "Ctrl+I");

			// Works like Ctrl+I, but first may select the placeholder around the caret.
			kbMan.AddFunc("tools", // Ctrl+Shift+I
				() => {
					try {
						var context_menu = snippMan.CreateRSContextMenu();
						context_menu.PlacementTarget = textEditor.TextArea.TextView;
						context_menu.Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint;
						Point point = textEditor.TextArea.TextView.GetVisualPosition(textEditor.TextArea.Caret.Position, VisualYPosition.LineBottom);
						context_menu.HorizontalOffset = point.X;
						context_menu.VerticalOffset = point.Y;

						// When PlaceholderFromPosition returns a non-empty string, the span it
						// fills in is selected, unless that span starts exactly at the caret.
						var start_length = new AvalonEditHandler.StartAndLength();
						var caret_pos = textEditor.TextArea.Caret.Position;
						var ph = AvalonEditHandler.PlaceholderFromPosition(textEditor, caret_pos, true, true, start_length);
						if (!String.IsNullOrEmpty(ph)) {
							var ph_pos = textEditor.Document.GetLocation(start_length.Start);
							if (ph_pos != caret_pos.Location) {
								textEditor.Select(start_length.Start, start_length.Length);
							}
						}

						context_menu.IsOpen = true;

						var firstElement = context_menu.Items[0] as MenuItem;
						if (firstElement != null) {
							firstElement.Focus();
						}
						return true;
					}
					catch {
					}
					return false;
				},
				() => {
					return btn_insert_rs.IsEnabled;
				}
				, "Ctrl+Shift+I");

			kbMan.AddFunc("tools", // Ctrl+Alt+Right
				() => {
					// Widens the split column by 10, capped by MaxWidth and by the grid width
					// minus 20 (but not below 20). With a 500-wide grid, no MaxWidth and a width
					// of 300, the result is 310.
					var value = Math.Min(vsplit_col.MaxWidth, Math.Max(20, vsplit_grid.ActualWidth - 20));
					vsplit_col.Width = new GridLength(Math.Min(value, vsplit_col.Width.Value + 10), vsplit_col.Width.GridUnitType);
					return true;
				},
				() => {
					return true;
				},
				"Alt+Ctrl+Right");

			kbMan.AddFunc("tools", // Ctrl+Alt+Left
				() => {
					// Narrows the column by 10, but not below the larger of MinWidth and 20; from
					// a width of 25 with MinWidth 0, it stops at 20.
					var value = Math.Max(vsplit_col.MinWidth, 20);
					vsplit_col.Width = new GridLength(Math.Max(value, vsplit_col.Width.Value - 10), vsplit_col.Width.GridUnitType);
					return true;
				},
				() => {
					return true;
				},
				"Alt+Ctrl+Left");

			kbMan.AddFunc("tools", // Ctrl+Alt+Down
				() => {
					// Applies the same growth rule to the split row's height against the grid's
					// height.
					var value = Math.Min(hsplit_row.MaxHeight, Math.Max(20, hsplit_grid.ActualHeight - 20));
					hsplit_row.Height = new GridLength(Math.Min(value, hsplit_row.Height.Value + 10), hsplit_row.Height.GridUnitType);
					return true;
				},
				() => {
					return true;
				},
				"Alt+Ctrl+Down");

			kbMan.AddFunc("tools", // Ctrl+Alt+Up
				() => {
					// Shrinks the row by 10, with a floor at the larger of MinHeight and 20.
					var value = Math.Max(hsplit_row.MinHeight, 20);
					hsplit_row.Height = new GridLength(Math.Max(value, hsplit_row.Height.Value - 10), hsplit_row.Height.GridUnitType);
					return true;
				},
				() => {
					return true;
				},
				"Alt+Ctrl+Up");

			snippMan.UserSortingEnabled = false;
            // Private snippets come from the parameter directory, or from null when standalone.
            // Shared ones load only when a shared directory is given, and shared_loaded records
            // that for the scope choice below.
            snippMan.LoadSnippets(LoadParams != null ? LoadParams.mAutotextFileDirectory : null, "Private");
			bool shared_loaded = false;
			if (LoadParams != null && !String.IsNullOrEmpty(LoadParams.mSharedAutotextFileDirectory)) {
				snippMan.LoadSnippets(LoadParams.mSharedAutotextFileDirectory, "Shared");
				shared_loaded = true;
			}

			// Stored dialog settings supply the defaults: filter -1, private scope, C++ language
			// and branch node 0.
			int filter_index = AppSettings.GetDialogSetting<int>("SnippetType", -1);
			Snippet.Scope set_scope = AppSettings.GetDialogSetting<Snippet.Scope>("SnippetScope", Snippet.Scope.Private);
			Snippet.Language set_lang = AppSettings.GetDialogSetting<Snippet.Language>("Root Node", Snippet.Language.Cpp);
			int branch_node = AppSettings.GetDialogSetting<int>("Branch Node", 0);

			string new_snippet_text = null;
			if (LoadParams != null) {
				// A non-negative selection index from the host replaces the stored branch node,
				// and switches to the shared scope when shared snippets were loaded.
				if (LoadParams.mSnippetSelectionIndex >= 0) {
					branch_node = LoadParams.mSnippetSelectionIndex;
					if (shared_loaded) {
						set_scope = Snippet.Scope.Shared;
					}
				}
				if (LoadParams.mRootSnippetLanguage >= 0) {
					set_lang = (Snippet.Language)LoadParams.mRootSnippetLanguage;
				}
				// A filter value of 1 selects the refactoring filter; any other value keeps the
				// stored index.
				if (LoadParams.mSnippetFilter == 1) {
					filter_index = snippMan.GetFilterIndex<SF_Refactoring>();
				}

				new_snippet_text = LoadParams.mNewSnippetText;
			}

			// When the language resolves to Language.End, the first language the manager reports
			// is used instead, if there is one.
			if (set_lang == Snippet.Language.End) {
				Snippet.Language[] langs = snippMan.GetAvailableLanguages();
				if (langs != null && langs.Length > 0)
					set_lang = langs[0];
			}

			// Text supplied by the host creates a new private snippet instead of restoring the
			// earlier selection. The shortcut is derived from the code, and the default title is
			// used when that leaves no shortcut. The undo stack is then cleared, so the initial
			// code cannot be undone.
			if (!String.IsNullOrEmpty(new_snippet_text)) {
				Snippet ns = snippMan.AddNewSnippet(Snippet.Scope.Private, set_lang, -1);
				if (ns != null) {
					ns.Code = new_snippet_text;
					ns.SetShortcutByCode();
					if (String.IsNullOrWhiteSpace(ns.FullShortcut))
						ns.Title = Snippet.DefaultTitle;
					ns.IsNew = true;
					ns.CodeDocument.UndoStack.ClearAll();
					snippMan.Current = ns;
				}
			}
			else {
				// set_scope_lang_filter has the side effect of repopulating the lists
				snippMan.SetScopeLanguageFilter(set_scope, set_lang, filter_index, true);
				// A negative stored branch node leaves the selection as SetScopeLanguageFilter set
				// it.
				if (branch_node >= 0) {
					snippMan.BranchNode = branch_node;
				}
			}

			// Registry settings are applied after the snippets and selection are in place.
			snippMan.ApplyRegistrySettings();

			// allow the bound list update to do the filter magic, and wait for bindings to evaluate before accepting inputs
			snippMan.WarningsEnabled = true;

			// attach bindings
			this.DataContext = snippMan;
		}

		private void Window_LocationChanged(object sender, EventArgs e) {
			Window win = sender as Window;
			m_last_left = win.Left;
			m_last_top = win.Top;
		}

		internal bool IsManualClose { get; set; }
		internal MessageBoxResult ResultButton { get; set; }
		/// <summary>
		/// Records which button closed the dialog, then closes it; any sender other than the Cancel
		/// button counts as OK.
		/// </summary>
		private void OK_Cancel_Click(object sender, RoutedEventArgs e) {
			if (sender == this.btn_Cancel) {
				ResultButton = MessageBoxResult.Cancel;
				this.Close();
				return;
			}
			ResultButton = MessageBoxResult.OK;
			this.Close();
		}

		/// <summary>
		/// Opens the help page through Process.Start and returns true once that call returns.
		/// </summary>
		public bool ShowHelp() {
			System.Diagnostics.Process.Start("http://www.telvovan.com/support/tooltip.asp?option=VASnippetsEdit2");
			return true; // call succeeded
		}

		private void Window_ContentRendered(object sender, EventArgs e) {
			// snippMan is only non-null between Loaded and Closed, so scrolling and focusing are
			// skipped outside that span.
			if (snippMan != null) {
				snippMan.EnsureVisibleSelection(true);
				snippMan.FocusCurrent();
			}

			var pattern_decorator = combo_pattern_decor;
			// Both the combo's child and its adorner layer must exist; if either is missing,
			// neither the watermark nor the red error adorner is added.
			if (pattern_decorator.Child != null && pattern_decorator.AdornerLayer != null) {
				AdornerLayer layer = pattern_decorator.AdornerLayer;

				// watermark adorner. This is simple text that just sets under the TextBox part of the combobox
				TextBlock tb = new TextBlock()
				{
					SnapsToDevicePixels = true,
					Text = "enter search string",
					FontSize = 12,
					Margin = new Thickness() { Left = 4, Bottom = 2 },
					VerticalAlignment = VerticalAlignment.Center,
					HorizontalAlignment = HorizontalAlignment.Left,
				};


				// The theme's window text resource is used for the watermark only when it is a
				// Color; otherwise the TextBlock keeps its default foreground.
				var window_text_color = FindResource(VSColorKeys.WindowTextKey);
				if (window_text_color is Color) {
					tb.Foreground = new SolidColorBrush((Color)window_text_color);
				}

				var watermark_adorner = new WatermarkAdorner(pattern_decorator.Child, tb);
				watermark_adorner.ShowWithoutFocus = true;
				layer.Add(watermark_adorner);

				// add red error feedback adorner
				RedAdorner red_adorner = new RedAdorner(pattern_decorator.Child, false);
				layer.Add(red_adorner);
			}

		}
	} // class MainWindow

	/// <summary>
	/// Sequential layout with the Unicode charset fixes the field order for native marshaling. The
	/// string fields are raw pointers, so readers must marshal them themselves, and the fields must
	/// keep their order.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct VA_RS_Struct {
		internal IntPtr lpStrType;                  // Category of built in refactoring type.
		internal IntPtr lpStrSubType;               // Subtype
		internal byte ModifiersCase;                  // Modifiers case
		internal IntPtr lpStrModifiers;             // Modifiers
		internal IntPtr lpStrKeyWord;               // Key word if typename is keyword
		internal IntPtr lpStrDescription;           // Metadata for template (if any, could be Null)
	}

	/// <summary>
	/// Refactor has the value 1, the same value that Window_Loaded compares mSnippetFilter against.
	/// </summary>
	internal enum VA_SnippetFilter {
		Unspecified,
		Refactor,
	}

} // namespace
