using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using System.Security;
using System.Security.Permissions;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Threading;
using VaWPFTheming;

namespace VASnippetEditor
{
	class SnippetsManager : INotifyPropertyChanged
	{
		/// <summary>
		/// Shown in the editor whenever Current is null or the multi-selection marker;
		/// ApplySnippetToUI empties its text each time before assigning it.
		/// </summary>
		ICSharpCode.AvalonEdit.Document.TextDocument m_code_default_doc = new ICSharpCode.AvalonEdit.Document.TextDocument();  // this prevents m_code_src from initializing something in constructor and never releasing it

		/// <summary>
		/// Set first thing in Cleanup; event handlers and deferred callbacks test it and return at
		/// once, so events raised during or after teardown touch no released fields.
		/// </summary>
		bool m_after_cleanup = false;

		Snippet m_current;
		/// <summary>
		/// Version of m_current recorded when it became current or was last re-sorted;
		/// KeyboardFocusChanged and m_list_PreviewMouseDown compare it with Current.Version to tell
		/// whether the snippet was edited since and the list needs sorting again.
		/// </summary>
		uint m_current_sort_version;
		/// <summary>
		/// While a lock from CreateLock is held, ApplySortingAndEnsureVisibleIfNotLocked does
		/// nothing; releasing the lock raises Unlock, which sorts and scrolls, centring only if the
		/// lock holder set the "center" option to true.
		/// </summary>
		OptionSwitch m_apply_sorting_switch;
		/// <summary>
		/// Count of pending scroll skips: copy and share add one, and the next
		/// EnsureVisibleSelection call consumes it and leaves the scroll position alone.
		/// </summary>
		uint m_ignore_scroll_into_view;
		IInputElement m_prev_focus;
		IInputElement m_curr_focus;
		MainWindow m_window;
		KBCommandManager m_kb_man;
		ClipboardMonitor m_cb_monitor;
		ListBox m_list;
		SnippetFilter m_active_snippet_filter;
		Snippet.Language m_active_snippet_language;
		List<SnippetFilter> m_filters;
		PropertyInfo m_txtComp_Text;
		Button m_btn_new;
		Button m_btn_cut;
		Button m_btn_copy;
		Button m_btn_paste;
		Button m_btn_delete;
		Button m_btn_share;
		System.Windows.Controls.Primitives.ToggleButton m_btn_insert_keyword;
		Button m_btn_move_up;
		Button m_btn_move_down;
		Button m_btn_sort;
		HLTextBox m_title_src;
		HLTextBox m_shortcut_src;
		HLTextBox m_special_shortcut_src;
		HLTextBox m_description_src;
		ComboBox m_scope_cb;
		ComboBox m_language_cb;
		ComboBox m_type_cb;
		internal ICSharpCode.AvalonEdit.TextEditor m_code_src;
		CheckBox m_line_nums;
		CheckBox m_column_indicator;
		CheckBox m_unprintables;
		CheckBox m_word_wrap;
		ListBoxDragDrop m_drag_drop;
		Button m_btn_code_undo;
		Button m_btn_code_redo;
		Button m_btn_user_input;
		AvalonEditHandler m_editor_handler;
		DelayedInvoke m_pattern_invoke;
		DelayedInvoke m_apply_to_UI_invoke;
		bool m_restrict_to_primary_langs;
		bool m_precedence_enabled;
		bool m_parsing;
		SnippetList m_clipboard_snippets;
		/// <summary>
		/// Marker object assigned to Current when more than one list item is selected; it is not
		/// part of any file's snippet list, and code tests for it to switch to multi-selection
		/// behaviour.
		/// </summary>
		Snippet SNIPPET_LIST;
		RelayCommand m_cmd_MoveUp;
		RelayCommand m_cmd_MoveDown;
		RelayCommand m_cmd_Sort;
		RelayCommand m_cmd_Delete;
		RelayCommand m_cmd_Cut;
		RelayCommand m_cmd_Copy;
		RelayCommand m_cmd_Paste;
		RelayCommand m_cmd_New;
		RelayCommand m_cmd_TE_InsertKeyword;
		RelayCommand m_cmd_TE_Undo;
		RelayCommand m_cmd_TE_Redo;
		RelayCommand m_cmd_UserInputPreview;

		/// <summary>
		/// Indexed by the position of a scope name in m_scope_cb; each dictionary maps a language
		/// to the parsed file for that scope, holding its snippets, path, writability, dirty flag
		/// and encoding. ParseTemplateFile grows the list on demand, so an index can exist with an
		/// empty dictionary.
		/// </summary>
		List<Dictionary<Snippet.Language, TPLFileInfo>> m_snippet_files = new List<Dictionary<Snippet.Language, TPLFileInfo>>();
		/// <summary>
		/// The snippets currently shown, a filtered subset of CurrentSnippets in display order;
		/// inserting, removing or reordering must change both lists, as ReorderItems, paste, new
		/// and delete do.
		/// </summary>
		SnippetBindingList m_list_items = new SnippetBindingList();
		/// <summary>
		/// Last argument set passed to ApplySearching (user-input flag, match case, regex, whole
		/// word, pattern, target); ApplySearching goes on only when SetAndContinue accepts a new
		/// set.
		/// </summary>
		ArgsComparer applySearchingArgs = new ArgsComparer(new object[0]);

		public event PropertyChangedEventHandler PropertyChanged;

		internal bool WarningsEnabled { get; set; }

		/// <summary>
		/// Fills in only non-UI state; Attach must run before LoadSnippets because parsing writes
		/// scope names into the scope combo box and reads the window. restrict_to_primary_langs
		/// picks the three-file list instead of the full list in LoadSnippets.
		/// </summary>
		internal SnippetsManager(bool restrict_to_primary_langs = true)
		{
			m_txtComp_Text = typeof(TextComposition).GetProperty("Text");

			m_precedence_enabled = true;
			m_restrict_to_primary_langs = restrict_to_primary_langs;

			// initialize filters
			m_filters = new List<SnippetFilter>();

			SNIPPET_LIST = new Snippet(this, "C++", "SNIPPET_LIST");

			// Unlock fires when a sorting lock is released, so ToolbarButton_Click, paste and
			// filter rebuilds sort once at their end instead of after every step.
			m_apply_sorting_switch = new OptionSwitch();
			m_apply_sorting_switch.Unlock += this.m_apply_sorting_switch_Unlock;

			m_ignore_scroll_into_view = 0;

			m_after_cleanup = false;
		}

		private void ForEachSnippet(Action<Snippet> action)
		{
			if (m_after_cleanup)
				return;

			if (action != null)
				if (m_snippet_files != null)
					foreach (var ci in m_snippet_files)
						if (ci != null)
							foreach (var snipp in ci.Values)
								if (snipp != null)
									foreach (var sn in snipp.Snippets)
										if (sn != null)
											action(sn);
		}

		/// <summary>
		/// Tears down in a fixed order: the flag goes first so handlers fired by detaching
		/// ItemsSource, clearing items or replacing documents return early; then every subscription
		/// made in Attach is removed, undo links in the message area release their commands,
		/// snippets get OnCleanup, and each owned helper and command is cleaned up and dropped.
		/// Called from m_window_Closed after the settings were saved, because saving reads controls
		/// that are nulled here.
		/// </summary>
		private void Cleanup()
		{
			m_after_cleanup = true;

			if (m_filters != null)
			{
				m_filters.Clear();
				m_filters = null;
			}

			if (m_window != null)
			{
				// Undo entries live in the expander header (newest) and in the message list
				// (older); each holds a RelayCommand that is cleaned up before the items are
				// cleared.
				if (m_window.message_expander != null)
					Undo_ElementCleanup(m_window.message_expander.Header as UIElement);

				if (m_window.message_list != null)
				{
					foreach (var item in m_window.message_list.Items)
						Undo_ElementCleanup(item as UIElement);

					m_window.message_list.Items.Clear();
				}

				m_window.Closed -= m_window_Closed;
				m_window.Closing -= this.m_window_Closing;
				m_window.PreviewGotKeyboardFocus -= this.KeyboardFocusChanged;

				m_window.snippets_grid.PreviewKeyDown -= this.snippets_grid_PreviewKeyDown;

				m_window.btn_filter.Click -= this.btn_filter_Click;
				m_window.txt_filter.PreviewKeyDown -= this.txt_filter_PreviewKeyDown;
				m_window.cb_pattern.PreviewKeyDown -= this.search_filter_pattern_PreviewKeyDown;
				m_window.cb_pattern.SelectionChanged -= this.search_filter_SelectionChanged;
				m_window.cb_pattern.LostKeyboardFocus -= this.search_filter_LostKeyboardFocus;
				m_window.cb_target.SelectionChanged -= this.search_filter_SelectionChanged;
				m_window.cb_colors.SelectionChanged -= this.search_filter_SelectionChanged;
				m_window.chb_match_case.Checked -= this.search_filter_RoutedEvents;
				m_window.chb_match_case.Unchecked -= this.search_filter_RoutedEvents;
				m_window.chb_whole_word.Checked -= this.search_filter_RoutedEvents;
				m_window.chb_whole_word.Unchecked -= this.search_filter_RoutedEvents;
				m_window.chb_use_regex.Checked -= this.search_filter_RoutedEvents;
				m_window.chb_use_regex.Unchecked -= this.search_filter_RoutedEvents;
				m_window.btn_regex_builder.Click -= this.btn_regex_builder_Click;
				// The editable TextBox inside the pattern combo box was subscribed separately in
				// Attach, so it is looked up again to detach the same handlers.
				var pattern_ce = WindowHelp.GetChildOfType<TextBox>(m_window.cb_pattern);
				if (pattern_ce != null)
				{
					pattern_ce.TextChanged -= this.cb_pattern_edit_TextChanged;
					pattern_ce.SizeChanged -= this.cb_pattern_edit_SizeChanged;
				}

				m_window = null;
			}

			if (m_pattern_invoke != null)
			{
				m_pattern_invoke.Cleanup();
				m_pattern_invoke = null;
			}

			if (m_apply_to_UI_invoke != null)
			{
				m_apply_to_UI_invoke.Cleanup();
				m_apply_to_UI_invoke = null;
			}

			if (m_list != null)
			{
				// Sort descriptions and ItemsSource are removed before the binding list is
				// cleared, so the list box stops observing it first.
				m_list.Items.SortDescriptions.Clear();
				m_list.SelectionChanged -= this.m_list_SelectionChanged;
				m_list.PreviewMouseDown -= this.m_list_PreviewMouseDown;
				m_list.PreviewKeyDown -= this.m_list_PreviewKeyDown;
				m_list.PreviewTextInput -= this.m_list_PreviewTextInput;
				m_list.ItemContainerGenerator.StatusChanged -= this.ItemContainerGenerator_StatusChanged;
				m_list.ContextMenu = null;
				m_list.ItemsSource = null;
				m_list = null;
			}


			if (m_list_items != null)
			{
				m_list_items.AllowRemove = true;
				m_list_items.Clear();
				m_list_items.ResetBindings();
				m_list_items.DetachCollectionView();
				m_list_items = null;
			}

			if (m_code_src != null)
			{
				m_code_src.TextChanged -= this.m_code_src_TextChanged;
				m_code_src.ContextMenuOpening -= this.m_code_src_ContextMenuOpening;
				m_code_src.PreviewMouseDoubleClick -= this.m_code_src_PreviewMouseDoubleClick;
				m_code_src.PreviewMouseDown -= this.m_code_src_PreviewMouseDown;
				m_code_src.ContextMenu = null;
				m_code_src = null;
			}

			if (m_btn_code_undo != null)
			{
				m_btn_code_undo.Click -= this.ToolbarButton_Click;
				m_btn_code_undo = null;
			}

			if (m_btn_code_redo != null)
			{
				m_btn_code_redo.Click -= this.ToolbarButton_Click;
				m_btn_code_redo = null;
			}

			if (m_line_nums != null)
			{
				m_line_nums.Checked -= this.CheckBox_CheckedChanged;
				m_line_nums.Unchecked -= this.CheckBox_CheckedChanged;
				m_line_nums = null;
			}

			if (m_column_indicator != null)
			{
				m_column_indicator.Checked -= this.CheckBox_CheckedChanged;
				m_column_indicator.Unchecked -= this.CheckBox_CheckedChanged;
				m_column_indicator = null;
			}

			if (m_unprintables != null)
			{
				m_unprintables.Checked -= this.CheckBox_CheckedChanged;
				m_unprintables.Unchecked -= this.CheckBox_CheckedChanged;
				m_unprintables = null;
			}

			if (m_word_wrap != null)
			{
				m_word_wrap.Checked -= this.CheckBox_CheckedChanged;
				m_word_wrap.Unchecked -= this.CheckBox_CheckedChanged;
				m_word_wrap = null;
			}

			if (m_btn_user_input != null)
			{
				m_btn_user_input.Click -= this.btn_user_input_Click;
				m_btn_user_input = null;
			}

			if (m_scope_cb != null)
			{
				m_scope_cb.SelectionChanged -= this.ComboBox_SelectionChanged;
				m_scope_cb = null;
			}

			if (m_language_cb != null)
			{
				m_language_cb.SelectionChanged -= this.ComboBox_SelectionChanged;
				m_language_cb = null;
			}

			if (m_type_cb != null)
			{
				m_type_cb.SelectionChanged -= this.ComboBox_SelectionChanged;
				m_type_cb = null;
			}

			if (m_btn_new != null)
			{
				m_btn_new.Click -= this.ToolbarButton_Click;
				m_btn_new = null;
			}

			if (m_btn_cut != null)
			{
				m_btn_cut.Click -= this.ToolbarButton_Click;
				m_btn_cut = null;
			}

			if (m_btn_copy != null)
			{
				m_btn_copy.Click -= this.ToolbarButton_Click;
				m_btn_copy = null;
			}

			if (m_btn_paste != null)
			{
				m_btn_paste.Click -= this.ToolbarButton_Click;
				m_btn_paste = null;
			}

			if (m_btn_delete != null)
			{
				m_btn_delete.Click -= this.ToolbarButton_Click;
				m_btn_delete = null;
			}

			if (m_btn_share != null)
			{
				m_btn_share.Click -= this.ToolbarButton_Click;
				m_btn_share = null;
			}

			if (m_btn_insert_keyword != null)
			{
				m_btn_insert_keyword.Click -= this.ToolbarButton_Click;
				m_btn_insert_keyword = null;
			}

			if (m_btn_move_up != null)
			{
				m_btn_move_up.Click -= this.ToolbarButton_Click;
				m_btn_move_up = null;
			}

			if (m_btn_move_down != null)
			{
				m_btn_move_down.Click -= this.ToolbarButton_Click;
				m_btn_move_down = null;
			}

			if (m_btn_sort != null)
			{
				m_btn_sort.Click -= this.ToolbarButton_Click;
				m_btn_sort = null;
			}

			if (m_title_src != null)
			{
				m_title_src.TextChanged -= this.title_src_TextChanged;
				m_title_src.PreviewTextInput -= this.title_src_PreviewTextInput;
				m_title_src.Cleanup();
				m_title_src = null;
			}

			if (m_shortcut_src != null)
			{
				m_shortcut_src.TextChanged -= this.shortcut_src_TextChanged;
				m_shortcut_src.PreviewTextInput -= this.shortcut_src_PreviewTextInput;
				m_shortcut_src.Cleanup();
				m_shortcut_src = null;
			}

			if (m_special_shortcut_src != null)
			{
				m_special_shortcut_src.TextChanged -= this.special_shortcut_src_TextChanged;
				m_special_shortcut_src.PreviewTextInput -= this.special_shortcut_src_PreviewTextInput;
				m_special_shortcut_src.Cleanup();
				m_special_shortcut_src = null;
			}

			if (m_description_src != null)
			{
				m_description_src.TextChanged -= this.description_src_TextChanged;
				m_description_src.Cleanup();
				m_description_src = null;
			}

			if (m_cb_monitor != null)
			{
				m_cb_monitor.Detach();
				m_cb_monitor.ClipboardContentChanged -= this.ClipboardContentChanged;
				m_cb_monitor = null;
			}

			if (m_apply_sorting_switch != null)
			{
				m_apply_sorting_switch.Unlock -= this.m_apply_sorting_switch_Unlock;
				m_apply_sorting_switch.Cleanup();
				m_apply_sorting_switch = null;
			}

			Attached = false;
			m_current = null;
			m_prev_focus = null;
			m_curr_focus = null;

			m_kb_man = null;
			m_active_snippet_filter = null;
			m_txtComp_Text = null;
			m_code_default_doc = null;

			if (m_clipboard_snippets != null)
			{
				m_clipboard_snippets.Clear();
				m_clipboard_snippets = null;
			}

			SNIPPET_LIST = null;

			if (m_snippet_files != null)
			{
				foreach (var ci in m_snippet_files)
				{
					if (ci != null)
					{
						foreach (var snipp in ci.Values)
						{
							if(snipp != null)
							{
								// Each snippet releases its own resources before the per-file
								// lists and the dictionaries are emptied.
								foreach (var sn in snipp.Snippets)
									if (sn != null)
										sn.OnCleanup();
								snipp.Snippets.Clear();
							}
						}
						ci.Clear();
					}
				}
				m_snippet_files.Clear();
				m_snippet_files = null;
			}

			if (m_drag_drop != null)
			{
				m_drag_drop.Cleanup();
				m_drag_drop = null;
			}

			if (m_editor_handler != null)
			{
				m_editor_handler.Cleanup();
				m_editor_handler = null;
			}

			// Drops all PropertyChanged subscribers so listeners are no longer referenced from
			// this object.
			PropertyChanged = null;

			if (m_cmd_Copy != null)
			{
				m_cmd_Copy.Cleanup();
				m_cmd_Copy = null;
			}

			if (m_cmd_Cut != null)
			{
				m_cmd_Cut.Cleanup();
				m_cmd_Cut = null;
			}

			if (m_cmd_Delete != null)
			{
				m_cmd_Delete.Cleanup();
				m_cmd_Delete = null;
			}

			if (m_cmd_MoveDown != null)
			{
				m_cmd_MoveDown.Cleanup();
				m_cmd_MoveDown = null;
			}

			if (m_cmd_MoveUp != null)
			{
				m_cmd_MoveUp.Cleanup();
				m_cmd_MoveUp = null;
			}

			if (m_cmd_New != null)
			{
				m_cmd_New.Cleanup();
				m_cmd_New = null;
			}

			if (m_cmd_Paste != null)
			{
				m_cmd_Paste.Cleanup();
				m_cmd_Paste = null;
			}

			if (m_cmd_Sort != null)
			{
				m_cmd_Sort.Cleanup();
				m_cmd_Sort = null;
			}

			if (m_cmd_TE_InsertKeyword != null)
			{
				m_cmd_TE_InsertKeyword.Cleanup();
				m_cmd_TE_InsertKeyword = null;
			}

			if (m_cmd_TE_Redo != null)
			{
				m_cmd_TE_Redo.Cleanup();
				m_cmd_TE_Redo = null;
			}

			if (m_cmd_TE_Undo != null)
			{
				m_cmd_TE_Undo.Cleanup();
				m_cmd_TE_Undo = null;
			}

			if (m_cmd_UserInputPreview != null)
			{
				m_cmd_UserInputPreview.Cleanup();
				m_cmd_UserInputPreview = null;
			}
		}

		/// <summary>
		/// A resize can make the pattern overflow or fit again; passing null arguments reruns only
		/// the tooltip part of the text handler, without starting a search.
		/// </summary>
		private void cb_pattern_edit_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			cb_pattern_edit_TextChanged(sender, null);
		}

		/// <summary>
		/// Handles typing in the pattern box: shows the full pattern as a tooltip when it is wider
		/// than the box, refreshes the watermark, and schedules the search. A change caused by
		/// choosing a history item runs the search at once as user input; plain typing goes through
		/// m_pattern_invoke as a non-user search.
		/// </summary>
		private void cb_pattern_edit_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			var search_edit = sender as TextBox;
			// Measures the pattern with the box's own font so its rendered width can be compared
			// with the box width.
			var typeface = new Typeface(search_edit.FontFamily, search_edit.FontStyle, search_edit.FontWeight, search_edit.FontStretch);
			var ft = WindowHelp.CreateFormattedText(search_edit.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, search_edit.FontSize, Brushes.Black,
						search_edit);
			if (ft.Width > search_edit.ActualWidth)
			{
				ToolTip tip = new ToolTip
				{
					Content = search_edit.Text,
					PlacementTarget = search_edit,
					Placement = System.Windows.Controls.Primitives.PlacementMode.Relative,
				};

				m_window.cb_pattern.ToolTip = tip;

				// While the combo has keyboard focus the tooltip lasts 5000 ms; otherwise its
				// duration is Int32.MaxValue ms, effectively unlimited.
				if (m_window.cb_pattern.IsKeyboardFocused)
					System.Windows.Controls.ToolTipService.SetShowDuration(m_window.cb_pattern, 5000);
				else
					System.Windows.Controls.ToolTipService.SetShowDuration(m_window.cb_pattern, Int32.MaxValue);
			}
			else
			{
				m_window.cb_pattern.ToolTip = null;
			}

			// e is null only for the SizeChanged replay, which must not mark anything handled or
			// start a search.
			if (e != null)
			{

				e.Handled = true;
				var adorners = VaWPFTheming.Extensions.GetChildAdorners(m_window.combo_pattern_decor);
				if (adorners != null)
					if (adorners.Length > 0)
						foreach (var adr in adorners)
						{
							var wad = adr as WatermarkAdorner;
							if (wad != null)
							{
								wad.update_visibility();
								break;
							}
						}

				// m_pattern_selected is set by search_filter_SelectionChanged before the combo
				// copies the chosen item into its text; it is consumed here once.
				if (m_pattern_selected)
				{
					m_pattern_selected = false;
					ApplySearching(is_user_input: true);
				}
				else
				{
					// Integer arithmetic gives 1.2 times the key repeat delay, for example 500
					// becomes 600; the search runs at ApplicationIdle as non-user input, so an
					// invalid pattern only marks the box red instead of showing a message.
					m_pattern_invoke.BeginAction(delay: DelayedInvoke.KeyRepeatDelay * 12 / 10,
						a: () => ApplySearching(is_user_input: false));
				}
			}
		}

		protected void OnPropertyChanged(string name)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}

		/// <summary>
		/// Reads one .tpl file and appends its entries to the TPLFileInfo for this scope and
		/// language, creating the scope slot and file info when missing. Missing files, unknown
		/// names and unknown languages return quietly, and exceptions are shown rather than thrown;
		/// the finally block still runs on those early returns. An entry is a block that starts
		/// with a header line containing ':' and ends at a line containing a form feed.
		/// </summary>
		void ParseTemplateFile(string sTemplateFile, string scope)
		{
			try
			{
				if (!File.Exists(sTemplateFile))
					return;

				string name = Snippet.FileNameToLanguageName(sTemplateFile);
				if (name == null)
					return;

				Snippet.Language lang = Snippet.LanguageByName(name);
				if (lang == Snippet.Language.End)
					return;

				// A new scope name is appended to the scope combo box and its item index becomes
				// the scope id, so the combo index doubles as the index into m_snippet_files.
				int scope_id = m_scope_cb.Items.IndexOf(scope);
				if (scope_id == -1)
				{
					scope_id = m_scope_cb.Items.Add(scope);
				}

				// Pads with empty dictionaries up to scope_id; for example scope_id 2 with a Count
				// of 1 adds two dictionaries.
				while (scope_id + 1 > m_snippet_files.Count)
					m_snippet_files.Add(new Dictionary<Snippet.Language, TPLFileInfo>());

				TPLFileInfo fi;
				if (!m_snippet_files[scope_id].TryGetValue(lang, out fi))
				{
					fi = new TPLFileInfo();
					m_snippet_files[scope_id][lang] = fi;
				}

				fi.FileName = sTemplateFile;

				// assess whether the snippet file is writable
				{
					// First asks code access security whether write access to the path is granted;
					// then, for a file without the read-only attribute, actually opens it for
					// writing without changing it. An access denial marks the file read-only,
					// while other I/O errors such as a sharing conflict leave the flag as it was.
					FileIOPermission writePermission = new FileIOPermission(FileIOPermissionAccess.Write, sTemplateFile);
					PermissionSet permSet = new PermissionSet(PermissionState.None);
					permSet.AddPermission(writePermission);

					fi.IsWritable = permSet.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet);

					if (fi.IsWritable && (File.GetAttributes(sTemplateFile) & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
					{
						try
						{
							using (File.Open(sTemplateFile, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { }
						}
						catch (UnauthorizedAccessException)
						{
							fi.IsWritable = false;
						}
						catch (IOException)
						{ }
					}
				}

				//-----------
				{
					// Parser state: builder collects code, readmeBuilder a description, sMask,
					// ins_scut and ins_scut_sp the current header's fields; iMultiVal is -1 until
					// a recognised header sets it to 0, and bFirstLine is true while inside an
					// entry.
					String sMask = String.Empty;
					System.Text.StringBuilder builder = new StringBuilder();
					int iMultiVal = -1;
					bool bReadmeFound = false;
					System.Text.StringBuilder readmeBuilder = new StringBuilder();
					string ins_scut = String.Empty, ins_scut_sp = String.Empty;
					int LoadBranchIdCnt = 0;

					// lets read and understand the encoding after all - expected UTF-8 (with or without BOM), otherwise the system default encoding.
					// Non-latin chars when loaded with wrong encoding produce wrong strings; if the user just saves unchanged contents of such file, non-latin chars are replaced with trash.
					string file_text;
					try
					{
						// A strict UTF-8 decoder throws on invalid bytes, so a file in another
						// encoding falls through to the system default encoding instead of being
						// read with replacement characters; a byte order mark, when present,
						// decides the encoding in either attempt. The encoding actually used is
						// stored on the file info.
						using (StreamReader tr = new StreamReader(File.OpenRead(sTemplateFile), new UTF8Encoding(false, true), detectEncodingFromByteOrderMarks: true))
						{
							// CRLF is reduced to LF so the line splitting below only has to look
							// for LF.
							file_text = tr.ReadToEnd().Replace("\r\n", "\n");
							fi.Encoding = tr.CurrentEncoding;
						}
					}
					catch (System.Exception)
					{
						try
						{
							using (StreamReader tr = new StreamReader(File.OpenRead(sTemplateFile), Encoding.Default, detectEncodingFromByteOrderMarks: true))
							{
								file_text = tr.ReadToEnd().Replace("\r\n", "\n");
								fi.Encoding = tr.CurrentEncoding;
							}
						}
						catch (System.Exception ex)
						{
							VaWPFTheming.MessageCenter.ShowException(ex);
							return;
						}
					}

					string sLine = string.Empty, sCaretPosChar = string.Empty;
					bool bFirstLine = false, bExpectingMask = false;

					try
					{
						SnippetList snippets = fi.Snippets;

						// Splits manually on LF; the last line may lack a terminator, in which
						// case it runs to the end of the text.
						for (int pos = 0; pos < file_text.Length;)
						{
							var crlf = file_text.IndexOf('\n', pos);
							if (-1 == crlf)
							{
								sLine = file_text.Substring(pos);
								pos = file_text.Length;
							}
							else
							{
								sLine = file_text.Substring(pos, crlf - pos);
								pos = crlf + 1;
							}

							// Empty lines keep their place as CRLF in whichever block is being
							// collected.
							if (sLine.Length == 0)
							{
								if (bReadmeFound) readmeBuilder.Append("\r\n");
								else builder.Append("\r\n");
								continue;
							}

							// The line after a caretPosChar header supplies the marker character,
							// which stays in effect for every later entry of this file.
							if (bExpectingMask)
							{
								// the first char of this line is the caret position indicator
								bExpectingMask = false;
								sCaretPosChar = sLine[0].ToString();
								continue;
							}

							Int32 offset = sLine.IndexOf(':');
							// A colon starts a header only outside an entry; inside one
							// (bFirstLine true) colons are ordinary code text.
							if (offset >= 0 && !bFirstLine)
							{
								// header line of an entry
								bFirstLine = true;
								// A line starting with ':' opens an entry with no key.
								if (offset == 0) continue;
								string key = sLine.Substring(0, offset);
								// A readme block collects description text that is attached to the
								// next snippet created.
								if (key == "readme")
								{
									sMask = String.Empty;
									iMultiVal = 0;
									bReadmeFound = true;
									continue;
								}

								if (key == "caretPosChar")
								{
									// the next line holds the character used as caret position indicator
									bExpectingMask = true;
									sMask = String.Empty;
									iMultiVal = 0;
									continue;
								}
								// Splitting "a:title:shortcut:" on ':' puts the title in arr[1]
								// and the shortcut in arr[2], so a colon inside either would shift
								// the fields; CheckTextBoxText keeps colons out of both. Example:
								// "a:for loop:fl:" gives title "for loop" and shortcut "fl".
								if (key == "a")
								{
									string[] arr = sLine.Split(new char[] { ':' });

									ins_scut = arr[1].Trim();
									ins_scut_sp = arr[2].Trim();
									sMask = ins_scut_sp;
									iMultiVal = 0;
								}
							}
							else
							{
								// Inside an entry a form feed ends it: text before the form feed
								// on the same line is kept without a trailing newline, and a form
								// feed in column 0 ends the entry with nothing added.
								offset = sLine.IndexOf('\x0C');
								if (offset > 0)
								{
									// form feed ends the entry
									bFirstLine = false;
									string s = sLine.Substring(0, offset);
									if (bReadmeFound) { bReadmeFound = false; readmeBuilder.Append(s); }
									else builder.Append(s);
								}
								else if (offset == 0)
								{
									bFirstLine = false;
									if (bReadmeFound) bReadmeFound = false;
								}
								else
								{
									if (bReadmeFound)
									{
										// Three fixed introductory lines are dropped from readme
										// text; every readme line also empties the code builder.
										if (sLine == "Autotext and Code Templates for Visual Assist X" ||
											sLine == "Code Templates follow. All entry names contain a space." ||
											sLine == "AutoText follows. None of the entry names contain a space.")
										{
											// ignore the header lines
											sLine = String.Empty;
											sMask = String.Empty;
											builder.Length = 0;
											continue;
										}
										readmeBuilder.Append(sLine);
										readmeBuilder.Append("\r\n");
										sLine = String.Empty;
										sMask = String.Empty;
										builder.Length = 0;

									}
									else
									{
										// Code body lines are rejoined with CRLF.
										builder.Append(sLine);
										builder.Append("\r\n");
									}
								}
							}

							// Nothing is emitted while an entry is still open; the code below runs
							// once the form-feed line has closed it, or for stray lines outside
							// any entry.
							if (bFirstLine)
								continue;

							if (sMask != "" || builder.Length != 0)
							{
								// A snippet is made only after a recognised header set iMultiVal
								// to 0; text collected while it is -1 is thrown away. Trace:
								// "a:for loop:fl:" followed by a line "for(;;) {}" ending in a
								// form feed yields one snippet with title "for loop", shortcut
								// "fl" and code "for(;;) {}".
								if (iMultiVal == 0)
								{
									Snippet sn = new Snippet(this, name);
									sn.FullTitle = ins_scut.Trim();
									// LoadBranchId numbers the snippets of this file in order from
									// 0.
									sn.LoadBranchId = LoadBranchIdCnt;
									LoadBranchIdCnt++;
									sn.FullShortcut = ins_scut_sp;
									if (sCaretPosChar.Length > 0)
										builder = builder.Replace(sCaretPosChar, "");
									sn.Code = builder.ToString();
									sn.Description = readmeBuilder.ToString();
									// The loaded values become the snippet's original state and
									// the document's undo history is emptied, so the load itself
									// cannot be undone in the editor.
									sn.SaveOriginalState();
									ICSharpCode.AvalonEdit.Document.TextDocument td = sn.CodeDocument;
									td.UndoStack.ClearAll();
									snippets.Add(sn);

									readmeBuilder.Length = 0;
									bReadmeFound = false;
								}
								else iMultiVal = -1;

								// Header fields and the code builder are reset for the next entry;
								// readmeBuilder is reset only when a snippet took its text.
								ins_scut = ins_scut_sp = sMask = string.Empty;
								builder.Length = 0;
							}
						}
					}
					catch (Exception ex)
					{
						VaWPFTheming.MessageCenter.ShowException(ex);
					}
				}
			}
			catch (System.Exception ex)
			{
				VaWPFTheming.MessageCenter.ShowException(ex);
			}
			finally
			{
				// Runs on every exit path: the scope selector and its label are shown only when
				// more than one scope has been loaded.
				m_scope_cb.Visibility = m_snippet_files != null && m_snippet_files.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
				m_window.lbl_scope.Visibility = m_scope_cb.Visibility;
				m_parsing = false;
			}
		}

		/// <summary>
		/// Rewrites a whole .tpl file in the format ParseTemplateFile reads: a leading form-feed
		/// line, then per snippet an optional readme block and an "a:title:shortcut:" header
		/// followed by the code and a form feed. Line endings become LF and the file is written as
		/// UTF-8 with a byte order mark; failures are reported in a message, not thrown.
		/// </summary>
		void SaveTemplateFile(IEnumerable<Snippet> snippets, string sFullPath)
		{
			if (snippets == null)
				return;

			List<string> list = new List<string>();

			try
			{
				foreach (var sn in snippets)
				{
					// Snippets still in their initial state are left out of the file.
					if (!sn.IsInitialState)
					{
						var strName = sn.FullTitle.Replace("\r\n", "\n").ToString();
						var strShortcut = sn.FullShortcut.Replace("\r\n", "\n").ToString();
						var strValue = sn.Code.Replace("\r\n", "\n").ToString();
						string strDescription = sn.Description.Replace("\r\n", "\n").ToString();

						if (!string.IsNullOrWhiteSpace(strDescription))
						{
							strDescription = strDescription.Trim();
							// Example: description " note " becomes the lines "readme:", "note"
							// and a form feed, each ending in LF, placed before the entry it
							// describes.
							strDescription = string.Format("readme:\n{0}\n\x0C\n", strDescription);
						}
						else
							strDescription = string.Empty;

						if (!string.IsNullOrEmpty(strName) || !string.IsNullOrEmpty(strShortcut) || !string.IsNullOrEmpty(strValue))
						{
							// Written only if title, shortcut or code is non-empty. Example: title
							// "for loop", shortcut "fl", code "x" gives "a:for loop:fl:", LF, "x",
							// form feed, LF.
							string tpl_def = string.Format("{0}a:{1}:{2}:\n{3}\x0C\n", strDescription, strName, strShortcut, strValue);
							list.Add(tpl_def);
						}
					}
				}


				using (StreamWriter sw = new StreamWriter(sFullPath, false, Encoding.UTF8))
				{
					// On reload this leading form-feed line hits the column-0 case and adds
					// nothing.
					sw.Write("\x0C\n");

					foreach(var str in list)
						sw.Write(str);
				}
			}
			catch (System.Exception ex)
			{
				MessageCenter.ShowError(ex.Message, MessageBoxButton.OK);
			}
		}

		/// <summary>
		/// Linear search through every scope's files for the list holding snipp; when none does it
		/// reports Private and returns false.
		/// </summary>
		internal bool TryGetScope( Snippet snipp, out Snippet.Scope scope_out)
		{
			for (Snippet.Scope scp = 0; (int)scp < m_snippet_files.Count; scp++)
			{
				foreach (var kv in m_snippet_files[(int)scp])
				{
					if (kv.Value.Snippets.Contains(snipp))
					{
						scope_out = scp;
						return true;
					}
				}
			}
			scope_out = Snippet.Scope.Private;
			return false;
		}
		/// <summary>
		/// Writes only writable files, and among them those marked dirty or, when sorting is
		/// requested, not already in ForSave order; the list is sorted in place first, so saving
		/// also changes the in-memory order.
		/// </summary>
		internal void SaveDirtyTemplates(bool sort_bofore_save = true)
		{
			// scope
			for (Snippet.Scope scp = 0; (int)scp < m_snippet_files.Count; scp++)
			{
				foreach (var kv in m_snippet_files[(int)scp])
				{
					if (kv.Value.IsWritable)
					{
						if (kv.Value.IsDirty || (sort_bofore_save && !SnippetComparers.IsSortedBy(kv.Value.Snippets, SnippetComparers.ForSave)))
						{
							if (sort_bofore_save)
								kv.Value.Snippets.Sort(SnippetComparers.ForSave);

							SaveTemplateFile(kv.Value.Snippets, kv.Value.FileName);


						}
					}
				}
			}
		}

		/// <summary>
		/// Makes sure the folder and the three primary .tpl files exist (creating empty ones),
		/// clears the chosen scope's existing dictionary and parses every candidate file into it.
		/// Afterwards it selects that scope if it differs from the current one and forces a
		/// rebuild. A failure while creating folder or files is shown and stops loading.
		/// </summary>
		internal void LoadSnippets( string tpl_dir = null, string scope = "User")
		{
			// An empty folder argument selects a fixed per-user folder under the roaming
			// application data folder.
			if (String.IsNullOrEmpty(tpl_dir))
			{
				// the user scope of templates, this is default
				tpl_dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"VisualAssist\Autotext");
			}

			//-- check whether required .tpl files exist
			try
			{
				if (!System.IO.Directory.Exists(tpl_dir))
					Directory.CreateDirectory(tpl_dir);

				string[] tpl_file_names = new string[] { "cpp.tpl", "cs.tpl", "xaml.tpl"}; 

				foreach (var tpl_file_name in tpl_file_names)
				{
					string tpl_file_path = Path.Combine(tpl_dir, tpl_file_name);
					if (!System.IO.File.Exists(tpl_file_path))
						using (System.IO.File.Create(tpl_file_path)) { };
				}
			}
			catch (System.Exception ex)
			{
				VaWPFTheming.MessageCenter.ShowException(ex);
				return;
			}
			//--

			var tpl_file_paths = new List<string>();

			String[] fileNames = m_restrict_to_primary_langs ? new string[] { "cpp.tpl", "cs.tpl", "xaml.tpl" } : new string[] { "cpp.tpl", "cs.tpl", "html.tpl", "js.tpl", "txt.tpl", "vb.tpl", "vbs.tpl", "xaml.tpl", "xml.tpl" };

			foreach (var sf in fileNames)
			{
				string sTemplateFile = Path.Combine(tpl_dir, sf);
				tpl_file_paths.Add(sTemplateFile);
			}

			string tpl_file_path1 = Path.Combine(tpl_dir, "uc.tpl");
			// An optional uc.tpl is parsed second, right after cpp.tpl.
			if (System.IO.File.Exists(tpl_file_path1))
				tpl_file_paths.Insert(1, tpl_file_path1);

			int ss = -1;
			if (m_scope_cb != null)
			{
				ss = m_scope_cb.Items.IndexOf(scope);
				// Clearing the dictionary makes a reload replace the scope's files instead of
				// appending duplicate entries; on a first load the scope is not yet in the combo
				// and nothing is cleared.
				if (ss != -1 && m_snippet_files.Count > ss && m_snippet_files[ss] != null)
					m_snippet_files[ss].Clear();
			}

			foreach (var tpl_file_path in tpl_file_paths)
				ParseTemplateFile(tpl_file_path, scope);

			// On a first load the scope index is known only after parsing added the name to the
			// combo.
			if (ss == -1)
				ss = m_scope_cb.Items.IndexOf(scope);

			// SnippetScope reads the combo selection, so the forced apply happens only when this
			// load changes the selected scope.
			if (ss != -1 && (int)SnippetScope != ss)
			{
				SnippetScope = (Snippet.Scope)ss;
				ApplyCurrentSettings(true);
			}
		}

		/// <summary>
		/// Stores every control, subscribes the handlers that Cleanup later removes, sets initial
		/// enablement and creates the clipboard monitor and two idle-priority delayed invokers.
		/// Must run before LoadSnippets and before any method that touches the controls.
		/// </summary>
		internal void Attach(MainWindow window, KBCommandManager kb_man, ListBox snippet_list, ComboBox scope_cb, ComboBox language_cb, ComboBox type_cb,
			Button btn_new, Button btn_cut, Button btn_copy, Button btn_paste, Button btn_delete, Button btn_share,
			System.Windows.Controls.Primitives.ToggleButton btn_insert_keyword, Button btn_move_up, Button btn_move_down, Button btn_sort,
			HLTextBox title_src, HLTextBox shortcut_src, HLTextBox special_shortcut_src, HLTextBox description_src, Button btn_user_input_preview,
			ICSharpCode.AvalonEdit.TextEditor code_src, Button btn_code_undo, Button btn_code_redo,
			CheckBox line_nums, CheckBox column_indicator, CheckBox unprintables, CheckBox word_wrap)
		{
			m_kb_man = kb_man;
			m_window = window;

			m_window.Closed += m_window_Closed;
			m_window.Closing += this.m_window_Closing;
			m_window.PreviewGotKeyboardFocus += this.KeyboardFocusChanged;

			m_window.snippets_grid.PreviewKeyDown += this.snippets_grid_PreviewKeyDown;

			m_window.btn_filter.Click += this.btn_filter_Click;
			m_window.txt_filter.PreviewKeyDown += this.txt_filter_PreviewKeyDown;
			m_window.cb_pattern.PreviewKeyDown += this.search_filter_pattern_PreviewKeyDown;
			m_window.cb_pattern.SelectionChanged += this.search_filter_SelectionChanged;
			m_window.cb_pattern.LostKeyboardFocus += this.search_filter_LostKeyboardFocus;
			m_window.cb_target.SelectionChanged += this.search_filter_SelectionChanged;
			m_window.cb_colors.SelectionChanged += this.search_filter_SelectionChanged;
			m_window.chb_match_case.Checked += this.search_filter_RoutedEvents;
			m_window.chb_match_case.Unchecked += this.search_filter_RoutedEvents;
			m_window.chb_whole_word.Checked += this.search_filter_RoutedEvents;
			m_window.chb_whole_word.Unchecked += this.search_filter_RoutedEvents;
			m_window.chb_use_regex.Checked += this.search_filter_RoutedEvents;
			m_window.chb_use_regex.Unchecked += this.search_filter_RoutedEvents;
			m_window.btn_regex_builder.Click += this.btn_regex_builder_Click;
			var pattern_ce = WindowHelp.GetChildOfType<TextBox>(m_window.cb_pattern);
			if (pattern_ce != null)
			{
				pattern_ce.TextChanged += this.cb_pattern_edit_TextChanged;
				pattern_ce.SizeChanged += this.cb_pattern_edit_SizeChanged;
			}

			// The expander's toggle takes no keyboard focus; the message area and the query panel
			// start hidden until an undo entry or a query filter needs them.
			var expander_toggle = WindowHelp.GetChildOfType<System.Windows.Controls.Primitives.ToggleButton>(m_window.message_expander);
			if (expander_toggle != null)
				expander_toggle.Focusable = false;

			m_window.message_list.Visibility = Visibility.Collapsed;
			m_window.message_expander.Visibility = Visibility.Collapsed;
			m_window.filter_grid.Visibility = Visibility.Collapsed;

			m_list = snippet_list;
			m_list.ItemsSource = m_list_items;
			// Built-in text search is off; m_list_PreviewTextInput does its own two-pass prefix
			// search.
			m_list.IsTextSearchEnabled = false;
			m_list.PreviewTextInput += this.m_list_PreviewTextInput;
			m_list.SelectionChanged += this.m_list_SelectionChanged;
			m_list.PreviewMouseDown += this.m_list_PreviewMouseDown;
			m_list.PreviewKeyDown += this.m_list_PreviewKeyDown;
			m_list.ItemContainerGenerator.StatusChanged += this.ItemContainerGenerator_StatusChanged;

			m_drag_drop = new ListBoxDragDrop(m_list, this);
			m_drag_drop.IsEnabled = PrecedenceEnabled;

			m_code_src = code_src;
			m_code_src.TextChanged += this.m_code_src_TextChanged;
			m_code_src.ContextMenuOpening += this.m_code_src_ContextMenuOpening;
			m_code_src.PreviewMouseDoubleClick += this.m_code_src_PreviewMouseDoubleClick;
			m_code_src.PreviewMouseDown += this.m_code_src_PreviewMouseDown;

			m_btn_code_undo = btn_code_undo;
			m_btn_code_undo.Click += this.ToolbarButton_Click;
			// Undo, redo and insert-keyword buttons depend on the code editor holding focus, as
			// recorded by KeyboardFocusChanged.
			m_btn_code_undo.IsEnabled = m_code_src.CanUndo && ContainsFocus(m_code_src);

			m_btn_code_redo = btn_code_redo;
			m_btn_code_redo.Click += this.ToolbarButton_Click;
			m_btn_code_redo.IsEnabled = m_code_src.CanRedo && ContainsFocus(m_code_src);

			m_editor_handler = new AvalonEditHandler(m_code_src, true);

			m_line_nums = line_nums;
			m_line_nums.Checked += this.CheckBox_CheckedChanged;
			m_line_nums.Unchecked += this.CheckBox_CheckedChanged;

			m_column_indicator = column_indicator;
			m_column_indicator.Checked += this.CheckBox_CheckedChanged;
			m_column_indicator.Unchecked += this.CheckBox_CheckedChanged;

			m_unprintables = unprintables;
			m_unprintables.Checked += this.CheckBox_CheckedChanged;
			m_unprintables.Unchecked += this.CheckBox_CheckedChanged;

			m_word_wrap = word_wrap;
			m_word_wrap.Checked += this.CheckBox_CheckedChanged;
			m_word_wrap.Unchecked += this.CheckBox_CheckedChanged;

			m_column_indicator.IsChecked = m_editor_handler.ShowColumnRuler;
			m_line_nums.IsChecked = m_editor_handler.ShowLineNumbers;
			m_unprintables.IsChecked = m_editor_handler.ShowUnprintables;
			m_word_wrap.IsChecked = m_editor_handler.WordWrap;

			m_btn_user_input = btn_user_input_preview;
			m_btn_user_input.Click += this.btn_user_input_Click;

			m_scope_cb = scope_cb;
			m_scope_cb.SelectionChanged += this.ComboBox_SelectionChanged;

			m_language_cb = language_cb;
			m_language_cb.SelectionChanged += this.ComboBox_SelectionChanged;

			m_type_cb = type_cb;
			m_type_cb.SelectionChanged += this.ComboBox_SelectionChanged;

			m_btn_new = btn_new;
			m_btn_new.Click += this.ToolbarButton_Click;
			m_btn_new.IsEnabled = false;

			m_btn_cut = btn_cut;
			m_btn_cut.Click += this.ToolbarButton_Click;

			m_btn_copy = btn_copy;
			m_btn_copy.Click += this.ToolbarButton_Click;

			m_btn_paste = btn_paste;
			m_btn_paste.Click += this.ToolbarButton_Click;

			m_btn_delete = btn_delete;
			m_btn_delete.Click += this.ToolbarButton_Click;

			m_btn_share = btn_share;
			m_btn_share.Click += this.ToolbarButton_Click;

			m_btn_insert_keyword = btn_insert_keyword;
			m_btn_insert_keyword.Click += this.ToolbarButton_Click;
			m_btn_insert_keyword.IsEnabled = ContainsFocus(m_code_src);

			m_btn_move_up = btn_move_up;
			m_btn_move_up.Click += this.ToolbarButton_Click;
			m_btn_move_up.IsEnabled = CurrentCanMoveUp;

			m_btn_move_down = btn_move_down;
			m_btn_move_down.Click += this.ToolbarButton_Click;
			m_btn_move_down.IsEnabled = CurrentCanMoveDown;

			m_btn_sort = btn_sort;
			m_btn_sort.Click += this.ToolbarButton_Click;
			m_btn_sort.IsEnabled = false;

			m_title_src = title_src;
			m_title_src.TextChanged += this.title_src_TextChanged;
			m_title_src.PreviewTextInput += this.title_src_PreviewTextInput;
			// Undo is turned off for the four text boxes; their TextChanged handlers rewrite the
			// text when filtering characters.
			m_title_src.IsUndoEnabled = false;

			m_shortcut_src = shortcut_src;
			m_shortcut_src.TextChanged += this.shortcut_src_TextChanged;
			m_shortcut_src.PreviewTextInput += this.shortcut_src_PreviewTextInput;
			m_shortcut_src.IsUndoEnabled = false;

			m_special_shortcut_src = special_shortcut_src;
			m_special_shortcut_src.TextChanged += this.special_shortcut_src_TextChanged;
			m_special_shortcut_src.PreviewTextInput += this.special_shortcut_src_PreviewTextInput;
			m_special_shortcut_src.IsUndoEnabled = false;

			m_description_src = description_src;
			m_description_src.TextChanged += this.description_src_TextChanged;
			m_description_src.IsUndoEnabled = false;

			// The list context menu copies the buttons' current IsEnabled, so it is built after
			// all of them are stored.
			m_list.ContextMenu = CreateContextMenuForSnippetList();

			m_cb_monitor = new ClipboardMonitor();
			m_cb_monitor.ClipboardContentChanged += this.ClipboardContentChanged;
			m_cb_monitor.Attach(window);

			// Both invokers run their actions at ApplicationIdle: one defers searches while
			// typing, the other defers loading large code documents.
			m_pattern_invoke = new DelayedInvoke(m_window.Dispatcher, DispatcherPriority.ApplicationIdle);
			m_apply_to_UI_invoke = new DelayedInvoke(m_window.Dispatcher, DispatcherPriority.ApplicationIdle);

			Attached = true;
		}

		/// <summary>
		/// After containers are regenerated, for example when the list is rebuilt, focus held by
		/// the list itself is moved to the selected item's container.
		/// </summary>
		void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (m_list.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated
				&& m_list.IsKeyboardFocused && !(Keyboard.FocusedElement is ListBoxItem))
				FocusCurrent();
		}

		void m_list_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (m_after_cleanup)
				return;
		}

		/// <summary>
		/// Auto-repeated Delete presses are marked handled before they reach the grid's children.
		/// </summary>
		void snippets_grid_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (e.Key == Key.Delete && e.IsRepeat)
				e.Handled = true;
		}

		/// <summary>
		/// When the list is entered by mouse while the current snippet has unsorted edits, the
		/// clicked item is focused first; the focus change goes through KeyboardFocusChanged, which
		/// may re-sort, and a second call waits for the dispatcher to reach ContextIdle and focuses
		/// the item again if it still has focus.
		/// </summary>
		void m_list_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (!m_list.IsKeyboardFocusWithin && Current != null && Current.Version != m_current_sort_version)
			{
				var lbi = WindowHelp.GetContainerAtPoint<ListBoxItem>(m_list, e.GetPosition(m_list));
				if (lbi != null)
				{
					lbi.Focus();
					m_list.Dispatcher.Invoke(new Action(() =>
					{
						try
						{
							if (m_after_cleanup)
								return;

							if (lbi.IsKeyboardFocused)
								lbi.Focus();
						}
						catch (Exception)
						{ }
					}), DispatcherPriority.ContextIdle);
				}
			}
		}

		/// <summary>
		/// Type-ahead: finds the first shown snippet whose primary text (or secondary text when the
		/// primary is blank) starts with the typed text, trying a case-sensitive pass first and a
		/// case-insensitive one second. Example: typing "F" with items "foo" then "Far" picks "Far"
		/// in the first pass; typing "f" with only "Far" matches in the second.
		/// </summary>
		void m_list_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			try
			{
				Snippet found = null;
				for (int pass = 0; found == null && pass < 2; pass++)
				{
					StringComparison comparison = pass == 0 ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
					foreach (var snipp in m_list_items)
					{
						string text = snipp.PrimaryString;
						if (string.IsNullOrWhiteSpace(text))
							text = snipp.SecondaryString;

						if (text != null && text.StartsWith(e.Text, comparison))
						{
							found = snipp;
							break;
						}
					}
				}

				if (found != null)
				{
					Current = found;
					// Selection mode is forced to Single while scrolling and focusing, then
					// restored in finally.
					var mode = m_list.SelectionMode;
					try
					{
						m_list.SelectionMode = SelectionMode.Single;
						ScrollToViewIndex(m_list.SelectedIndex);
						FocusCurrent();
					}
					finally
					{
						m_list.SelectionMode = mode;
					}
				}

				// The typed text is marked handled even when nothing matched, so it never reaches
				// the list box; exceptions are swallowed.
				e.Handled = true;
			}
			catch
			{ }
		}

		/// <summary>
		/// Rebuilds m_clipboard_snippets whenever the clipboard changes: text is read as an XML
		/// fragment and Snippet.ReadXml is called until it reports no more. Paste is then enabled
		/// only when at least one snippet was parsed, the current file is writable and focus is in
		/// the snippet grid or nothing is selected.
		/// </summary>
		void ClipboardContentChanged(object sender, EventArgs e)
		{
			if (m_after_cleanup)
				return;

			m_clipboard_snippets = null;

			if (System.Windows.Forms.Clipboard.ContainsText())
			{
				string text = String.Empty;
				try
				{
					// If reading fails the empty string is parsed instead, which gives no
					// snippets.
					text = System.Windows.Forms.Clipboard.GetText();
				}
				catch { }

				m_clipboard_snippets = new SnippetList();
				// DTD processing is ignored and no resolver is set, so no external entities or
				// documents are loaded while parsing.
				using (var reader = new System.Xml.XmlTextReader(text, System.Xml.XmlNodeType.Element, null))
				{
					reader.DtdProcessing = System.Xml.DtdProcessing.Ignore;
					reader.XmlResolver = null;

					while (true)
					{
						Snippet sn = new Snippet(this);
						if (!sn.ReadXml(reader))
							break;
						m_clipboard_snippets.Add(sn);
					}
				}
			}

			m_btn_paste.IsEnabled = m_clipboard_snippets != null && m_clipboard_snippets.Count > 0 && !IsReadOnlyFile && (ContainsFocus(m_window.snippets_grid) || Current == null);
		}

		internal bool IsAnyFileDirty
		{
			get
			{
				for (Snippet.Scope scp = 0; (int) scp < m_snippet_files.Count; scp++)
				{
					foreach (var kv in m_snippet_files[(int) scp])
						if (kv.Value.IsDirty)
							return true;
				}

				return false;
			}
		}

		internal bool Parsing
		{
			get { return m_parsing; }
			set { m_parsing = value; }
		}

		/// <summary>
		/// True only when validation fails and names a control to focus.
		/// </summary>
		internal bool IsAnySnippetError
		{
			get
			{
				UIElement toFocus; UIElement[] to_adorn_elms;
				string err_msg = CheckSnippetForValidity(out toFocus, out to_adorn_elms);
				if (err_msg != null && toFocus != null)
					return true;
				return false;
			}
		}

		/// <summary>
		/// Returns false after showing the validation message while the offending fields blink;
		/// when there is no error or a message box is already open it returns true.
		/// </summary>
		internal bool WarnUserIfAnyError()
		{
			UIElement toFocus; UIElement[] to_adorn_elms;
			string err_msg = CheckSnippetForValidity(out toFocus, out to_adorn_elms);
			if (err_msg != null && to_adorn_elms != null && !MessageCenter.IsMessageBoxOpen)
			{
				using (RedAdorner.BeginSineBlinkElements(to_adorn_elms, 33, 20))
				{
					MessageCenter.ShowInfo(err_msg, MessageBoxButton.OK);
					if (toFocus != null)
						toFocus.Focus();
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Validation rules: under the suggestions-for-type filter the current title must be
		/// non-blank and differ from every other title in the file; otherwise a snippet needs a
		/// title or a shortcut, checked only while neither of those two boxes has keyboard focus.
		/// Returns the message, the control to focus and the controls to highlight, or null with
		/// null outputs.
		/// </summary>
		internal string CheckSnippetForValidity(out UIElement toFocus, out UIElement[] to_adorn_elms)
		{
			if (SnippetFilter is SF_SuggestionsForType && Current != null)
			{
				if (String.IsNullOrWhiteSpace(Current.Title))
				{
					toFocus = m_title_src;
					to_adorn_elms = new UIElement[] { m_title_src };
					return "Title of \"Suggestion for type\" VA Snippet must not be empty.";
				}

				foreach (var snipp in CurrentSnippets)
				{
					if (snipp != Current && Current.Title.Equals(snipp.Title))
					{
						toFocus = m_title_src;
						to_adorn_elms = new UIElement[] { m_title_src };
						return "Title of \"Suggestion for type\"  VA Snippet must be unique.";
					}
				}
			}
			else if (Current != null && String.IsNullOrWhiteSpace(Current.Title) && String.IsNullOrWhiteSpace(Current.ShortcutStr) && !m_shortcut_src.IsKeyboardFocused && !m_title_src.IsKeyboardFocused)
			{
				// Focus goes to the shortcut box under the by-shortcut filter, otherwise to the
				// title box.
				if (SnippetFilter is SF_AllByShortcut)
					toFocus = m_shortcut_src;
				else
					toFocus = m_title_src;

				to_adorn_elms = new UIElement[] { m_shortcut_src, m_special_shortcut_src, m_title_src };
				return "Either Title or Shortcut of VA Snippet must be defined.";
			}
			toFocus = null;
			to_adorn_elms = null;
			return null;
		}

		/// <summary>
		/// Moves what to where's position in both the shown list and the file's list inside one
		/// batched update; exceptions are swallowed. Moving down places what after where, moving up
		/// places it before.
		/// </summary>
		internal void ReorderItems(Snippet what, Snippet where)
		{
			if (what == where)
				return;

			try
			{
				using (m_list_items.IDisposableUpdate())
				{
					int what_pos = m_list_items.IndexOf(what);
					int where_pos = m_list_items.IndexOf(where);
					m_list_items.Remove(what);
					int new_where_pos = m_list_items.IndexOf(where);
					// For [A,B,C,D], moving A onto C removes A to give [B,C,D], C is now at 1, and
					// because A came from before C it is inserted at 2, giving [B,C,A,D].
					int insert_pos = what_pos < where_pos ? new_where_pos + 1 : new_where_pos;
					if (insert_pos < 0)
						insert_pos = 0;
					else if (insert_pos > m_list_items.Count)
						insert_pos = m_list_items.Count;

					m_list_items.Insert(insert_pos, what);
					// IsAfterReorder makes the Current setter refresh the UI even though the same
					// snippet stays selected.
					what.IsAfterReorder = true;
					m_list.SelectedItem = what;

					// The same move is repeated on the file's list, where positions differ when
					// the filter hides entries.
					what_pos = CurrentSnippets.IndexOf(what);
					where_pos = CurrentSnippets.IndexOf(where);
					CurrentSnippets.Remove(what);
					new_where_pos = CurrentSnippets.IndexOf(where);
					insert_pos = what_pos < where_pos ? new_where_pos + 1 : new_where_pos;
					if (insert_pos < 0)
						insert_pos = 0;
					else if (insert_pos > CurrentSnippets.Count)
						insert_pos = CurrentSnippets.Count;

					CurrentSnippets.Insert(insert_pos, what);
				}
			}
			catch
			{ }
		}

		/// <summary>
		/// Combo items and m_filters are appended together, so a type combo index is also an
		/// m_filters index for FilterIndex and SnippetFilter.
		/// </summary>
		internal void AddFilter( SnippetFilter filter)
		{
			m_type_cb.Items.Add(filter.Name);
			m_filters.Add(filter);
		}

		/// <summary>
		/// Switches scope, language and filter first; the new snippet is added only to the file's
		/// list and returned.
		/// </summary>
		internal Snippet AddNewSnippet(Snippet.Scope scope, Snippet.Language language, int filter)
		{
			if (SetScopeLanguageFilter(scope, language, filter))
			{
				Snippet sn = SnippetFilter != null ? SnippetFilter.CreateNewSnippet(this, SnippetLanguage) : null;
				if (sn != null)
				{
					CurrentSnippets.Add(sn);
				}
				return sn; // it is expected that btn_new_click will take care about adding to m_list_items etc.
			}
			return null;
		}

		void CheckBox_CheckedChanged(object sender, RoutedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			ApplyCheckBoxes();
		}

		void btn_user_input_Click(object sender, RoutedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (CMD_UserInputPreview_CanExecute())
				CMD_UserInputPreview_Execute();
		}

		private int InUpdate { get; set; }

		internal AvalonEditHandler EditorHandler
		{
			get { return m_editor_handler; }
		}

		internal ListBox SnippetList
		{
			get { return m_list; }
		}

		/// <summary>
		/// Having no current file counts as read-only.
		/// </summary>
		internal bool IsReadOnlyFile
		{
			get
			{
				var tplfi = CurrentFile;
				return tplfi == null || !tplfi.IsWritable;
			}
		}

		/// <summary>
		/// Null when the language is End or the scope has no slot; otherwise the file for the
		/// current scope and language.
		/// </summary>
		internal TPLFileInfo CurrentFile
		{
			get
			{
				if (SnippetLanguage < Snippet.Language.End)
				{
					int scope = (int) SnippetScope;
					if (scope < m_snippet_files.Count)
						return m_snippet_files[scope][SnippetLanguage];
				}
				return null;
			}
		}

		/// <summary>
		/// Without a current file this returns a fresh empty list that is not stored anywhere.
		/// </summary>
		internal SnippetList CurrentSnippets
		{
			get
			{
				var tplfi = CurrentFile;
				return tplfi != null ? tplfi.Snippets: new SnippetList();
			}
		}

		/// <summary>
		/// The setter updates the editor and the check box; the check box change then triggers
		/// ApplyCheckBoxes, which pushes all four options again.
		/// </summary>
		internal bool ShowColumnRuler
		{
			get { return EditorHandler.ShowColumnRuler; }
			set
			{
				EditorHandler.ShowColumnRuler = value;
				m_column_indicator.IsChecked = value;
			}
		}

		internal bool ShowLineNumbers
		{
			get { return EditorHandler.ShowLineNumbers; }
			set
			{
				EditorHandler.ShowLineNumbers = value;
				m_line_nums.IsChecked = value;
			}
		}

		internal bool WordWrap
		{
			get { return EditorHandler.WordWrap; }
			set
			{
				EditorHandler.WordWrap = value;
				m_word_wrap.IsChecked = value;
			}
		}

		internal bool ShowUnprintables
		{
			get { return EditorHandler.ShowUnprintables; }
			set
			{
				EditorHandler.ShowUnprintables = value;
				m_unprintables.IsChecked = value;
			}
		}

		internal bool Attached { get; private set; }

		/// <summary>
		/// Index of Current in the file's list, saved on close. An out-of-range value changes
		/// nothing but makes sure some item is selected and visible.
		/// </summary>
		internal int BranchNode
		{
			get { return CurrentSnippets.IndexOf(Current); }
			set
			{
				if (value < 0 || value >= CurrentSnippets.Count)
				{
					EnsureVisibleSelection();
					return;
				}
				Current = CurrentSnippets[value];
			}
		}

		/// <summary>
		/// Empty when nothing is current, one element for a single snippet, and a copy of the list
		/// box's selected items for a multi-selection.
		/// </summary>
		internal Snippet[] GetSelectedSnippets()
		{
			if (Current == null)
				return new Snippet[0];

			if (Current != SNIPPET_LIST)
				return new Snippet[] { Current };

			Snippet[] result = new Snippet[m_list.SelectedItems.Count];
			m_list.SelectedItems.CopyTo(result, 0);
			return result;
		}

		/// <summary>
		/// If the snippet is not shown, the setter first makes it visible: a snippet of the current
		/// file gets a matching filter, one from another file gets its scope, or its scope,
		/// language and filter. While the list's selection still differs it only sets SelectedItem
		/// and returns; the resulting SelectionChanged calls this setter again with the same value,
		/// and that call stores it and fills the editors.
		/// </summary>
		internal Snippet Current
		{
			get { return m_current; }
			set
			{
				if (value != null && value != SNIPPET_LIST && !m_list_items.Contains(value))
				{
					if (CurrentSnippets.Contains(value))
					{
						if (!Snippet.AppliesTo(value, SnippetFilter))
						{
							int filter_id = Snippet.FindFilter(m_filters, value, best_match: false);
							if (filter_id >= 0)
								FilterIndex = filter_id;
						}
					}
					else
					{
						Snippet.Scope scope;
						if (TryGetScope(value, out scope))
						{
							if (Snippet.AppliesTo(value, SnippetFilter, SnippetLanguage))
								SnippetScope = scope;
							else
							{
								int filter_id = Snippet.FindFilter(m_filters, value, best_match: false);
								if (filter_id >= 0)
									SetScopeLanguageFilter(scope, value.LanguageId, filter_id);
							}
						}
					}
				}

				if (m_list.SelectedItem != value && value != SNIPPET_LIST)
				{
					m_list.SelectedItem = value;
					return;
				}

				// A reordered snippet is applied again even when it is already current, so editors
				// and buttons reflect its new position.
				if (m_current != value || (value != null && value.IsAfterReorder))
				{
					try
					{
						if (value != null && value.IsAfterReorder)
							value.IsAfterReorder = false;

						m_current = value;

						// Version 0 stands for no current snippet.
						if (m_current != null)
							m_current_sort_version = m_current.Version;
						else
							m_current_sort_version = 0;

						ApplySnippetToUI(m_current, set_text: true);
					}
					finally
					{
						OnPropertyChanged("Current");
					}
				}
			}
		}

		/// <summary>
		/// True means manual order: drag-and-drop and the move buttons work and no automatic sort
		/// is applied. Changing it re-sorts unless a sorting lock is held and refreshes the move
		/// and sort buttons.
		/// </summary>
		internal bool PrecedenceEnabled
		{
			get { return m_precedence_enabled; }
			set
			{
				if (m_drag_drop != null)
					m_drag_drop.IsEnabled = value;

				m_precedence_enabled = value;
				ApplySortingAndEnsureVisibleIfNotLocked();

				if (m_btn_move_up != null)
					m_btn_move_up.IsEnabled = CurrentCanMoveUp;
				if (m_btn_move_down != null)
					m_btn_move_down.IsEnabled = CurrentCanMoveDown;
				if (m_btn_sort != null)
					m_btn_sort.IsEnabled = value && !IsReadOnlyFile && m_list_items.Count > 0 && SnippetFilter != null && SnippetFilter.EnableReorder;
			}
		}

		internal bool CurrentCanMoveUp
		{
			get
			{
				if (!PrecedenceEnabled)
					return false;
				if (m_current == null)
					return false;
				if (IsReadOnlyFile)
					return false;
				if (SnippetFilter == null || !SnippetFilter.EnableReorder)
					return false;

				// SelectedIndex is used when the list's selection is the current snippet,
				// otherwise its index in the shown list; the first item cannot move up.
				int index = m_list.SelectedItem == m_current ? m_list.SelectedIndex : m_list_items.IndexOf(m_current);
				return m_current.CanMove && index > 0;
			}
		}

		internal bool CurrentCanMoveDown
		{
			get
			{
				if (!PrecedenceEnabled)
					return false;
				if (m_current == null)
					return false;
				if (IsReadOnlyFile)
					return false;
				if (SnippetFilter == null || !SnippetFilter.EnableReorder)
					return false;

				int index = m_list.SelectedItem == m_current ? m_list.SelectedIndex : m_list_items.IndexOf(m_current);
				// The last shown item cannot move down, and -1 (not shown) fails too.
				return m_current.CanMove && index >= 0 && index < m_list_items.Count - 1;
			}
		}

		/// <summary>
		/// Refactoring snippets get every reserved string except the create-from-usage group, which
		/// only create-from-usage snippets keep; other filters get the non-refactoring set, and no
		/// current snippet gets none.
		/// </summary>
		internal ReservedStringGroup.TypeMask EnabledReservedStrings
		{
			get
			{
				if (Current == null)
					return ReservedStringGroup.TypeMask.None;

				if (SnippetFilter is SF_Refactoring)
				{
					var mask = ReservedStringGroup.TypeMask.Any;
					if (!Current.IsCreateFromUsage)
						mask &= ~ReservedStringGroup.TypeMask.CreateFromUsage;
					return mask;
				}

				return ReservedStringGroup.TypeMask.NonRefactoring;
			}
		}

		internal bool IsAutoSortingEnabled
		{
			get { return !PrecedenceEnabled; }
		}

		/// <summary>
		/// True only when all three sorting buttons are visible and drag-and-drop is on; the setter
		/// shows or hides them together. ApplyCurrentSettings copies this into PrecedenceEnabled.
		/// </summary>
		internal bool UserSortingEnabled
		{
			get
			{
				return m_btn_move_down.Visibility == Visibility.Visible && m_btn_move_up.Visibility == Visibility.Visible && m_btn_sort.Visibility == Visibility.Visible && m_drag_drop.IsEnabled;
			}
			set
			{
				m_btn_move_down.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
				m_btn_move_up.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
				m_btn_sort.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
				m_drag_drop.IsEnabled = value;
			}
		}

		/// <summary>
		/// A multi-selection sets Current to the SNIPPET_LIST marker, which leaves the editors
		/// empty and read-only.
		/// </summary>
		void m_list_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (m_list.SelectedItems.Count > 1)
			{
				Current = SNIPPET_LIST;
				return;
			}

			Current = m_list.SelectedItem as Snippet;
		}

		/// <summary>
		/// Entry point for the toolbar buttons; list context menu items end here by clicking them.
		/// Each command runs only if its CanExecute check passes, inside a sorting lock, so
		/// resorting happens once, without centring, when the lock is released; undo and redo
		/// buttons are refreshed afterwards.
		/// </summary>
		void ToolbarButton_Click(object sender, RoutedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (m_apply_sorting_switch == null)
				return;

			using (m_apply_sorting_switch.CreateLock())
			{
				m_apply_sorting_switch.Options["center"] = false;

				if (sender == this.m_btn_move_up)
				{
					if (CMD_MoveUp_CanExecute())
						CMD_MoveUp_Execute();
				}
				else if (sender == this.m_btn_move_down)
				{
					if (CMD_MoveDown_CanExecute())
						CMD_MoveDown_Execute();
				}
				else if (sender == m_btn_sort)
				{
					if (CMD_Sort_CanExecute())
						CMD_Sort_Execute();
				}
				else if (sender == m_btn_delete)
				{
					if (CMD_Delete_CanExecute())
						CMD_Delete_Execute();
				}
				else if (sender == m_btn_share)
				{
					if (CMD_Share_CanExecute())
						CMD_Share_Execute();
				}
				else if (sender == m_btn_cut)
				{
					if (CMD_Cut_CanExecute())
						CMD_Cut_Execute();
				}
				else if (sender == m_btn_copy)
				{
					if (CMD_Copy_CanExecute())
						CMD_Copy_Execute();
				}
				else if (sender == m_btn_paste)
				{
					if (CMD_Paste_CanExecute())
						CMD_Paste_Execute();
				}
				else if (sender == m_btn_new)
				{
					if (CMD_New_CanExecute())
						CMD_New_Execute();
				}
				else if (sender == m_btn_insert_keyword)
				{
					if (CMD_TE_InsertKeyword_CanExecute())
					{
						// The toggle opens the reserved-string menu only when the click left it
						// checked; a click that unchecks it does nothing.
						if (m_btn_insert_keyword.IsChecked.HasValue)
							if (m_btn_insert_keyword.IsChecked.Value)
								CMD_TE_InsertKeyword_Execute();
					}
				}
				else if (sender == m_btn_code_undo)
				{
					if (CMD_TE_Undo_CanExecute())
						CMD_TE_Undo_Execute();
				}
				else if (sender == m_btn_code_redo)
				{
					if (CMD_TE_Redo_CanExecute())
						CMD_TE_Redo_Execute();
				}
				else if (sender == m_btn_user_input)
				{
					if (CMD_UserInputPreview_CanExecute())
						CMD_UserInputPreview_Execute();
				}

				m_btn_code_redo.IsEnabled = m_code_src.CanRedo && ContainsFocus(m_code_src);
				m_btn_code_undo.IsEnabled = m_code_src.CanUndo && ContainsFocus(m_code_src);

			}
		}

		/// <summary>
		/// Menu headers escape underscores by doubling them, since a single underscore marks an
		/// access key; the pair is turned back into one underscore before insertion.
		/// </summary>
		void InsetKeywordItem_Click(object sender, RoutedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			MenuItem menuItem = sender as MenuItem;
			if (menuItem != null)
			{
				m_code_src.SelectedText = menuItem.Header.ToString().Replace("__", "_");
				var sl = m_code_src.SelectionLength;
				// The caret moves to the end of the inserted text with nothing selected; for
				// example start 10 with 6 inserted characters leaves the caret at 16.
				m_code_src.SelectionLength = 0;
				m_code_src.SelectionStart = m_code_src.SelectionStart + sl;
			}
		}

		/// <summary>
		/// An indeterminate (null) check box counts as off.
		/// </summary>
		internal void ApplyCheckBoxes()
		{
			m_editor_handler.ShowColumnRuler = (m_column_indicator.IsChecked.HasValue && m_column_indicator.IsChecked.Value) ? true : false;
			m_editor_handler.ShowLineNumbers = (m_line_nums.IsChecked.HasValue && m_line_nums.IsChecked.Value) ? true : false;
			m_editor_handler.ShowUnprintables = (m_unprintables.IsChecked.HasValue && m_unprintables.IsChecked.Value) ? true : false;
			m_editor_handler.WordWrap = (m_word_wrap.IsChecked.HasValue && m_word_wrap.IsChecked.Value) ? true : false;
		}

		/// <summary>
		/// Restores the dialog settings stored by m_window_Closed; each property setter also
		/// updates its control.
		/// </summary>
		internal void ApplyRegistrySettings()
		{
			Patterns = AppSettings.GetDialogSetting("Patterns", (string) null);
			ShowColumnRuler = AppSettings.GetDialogSetting("ShowColumnIndicator", false);
			ShowUnprintables = AppSettings.GetDialogSetting("ShowUnprintableChars", false);
			ShowLineNumbers = AppSettings.GetDialogSetting("ShowLineNumbers", false);
			WordWrap = AppSettings.GetDialogSetting("WordWrap", false);
			HighlightColor = AppSettings.GetDialogSetting("HighlightColor", (string) null);
		}

		internal void ReleaseCachedUI()
		{
			foreach (var snipp in CurrentSnippets)
				snipp.ReleaseCachedUI();
		}

		/// <summary>
		/// Drops cached list visuals and redraws the list box.
		/// </summary>
		internal void RefreshSnippetsList()
		{
			ReleaseCachedUI();

			m_list.InvalidateVisual();
		}

		/// <summary>
		/// End, Invalid, scope None or a null filter make the combination unusable.
		/// </summary>
		internal bool AreSettingsApplicable(Snippet.Scope scope, Snippet.Language lng, SnippetFilter filter)
		{
			return !(lng == Snippet.Language.End || lng == Snippet.Language.Invalid || scope == Snippet.Scope.None || filter == null);
		}

		/// <summary>
		/// Applies the selected scope, language and filter: shows the query or search panel for
		/// those filter kinds, rebuilds the shown list (unconditionally when forced), copies the
		/// user-sorting state into PrecedenceEnabled, rebuilds the editor context menu so its
		/// reserved strings follow the filter, then updates syntax mode and highlights.
		/// </summary>
		internal void ApplyCurrentSettings(bool force = false)
		{
			if (AreSettingsApplicable(SnippetScope, SnippetLanguage, SnippetFilter))
			{
				// select appropriate UI
				if (SnippetFilter is SF_Query)
					(m_window.filter_grid).Visibility = Visibility.Visible;
				else
					(m_window.filter_grid).Visibility = Visibility.Collapsed;
				//--
				if (SnippetFilter is SF_Searching)
					m_window.searching_panel.Visibility = Visibility.Visible;
				else
					m_window.searching_panel.Visibility = Visibility.Collapsed;

				ApplyFilterAndLanguage(SnippetFilter, SnippetLanguage, force);
				PrecedenceEnabled = UserSortingEnabled;
				m_code_src.ContextMenu = CreateContextMenuForTextEditor();
				m_editor_handler.SetLanguage(SnippetLanguage);
				UpdateHLRanges(m_current);
			}
		}
		bool CurrentSearchDiffers(bool is_user_input, string pattern = null, string target = null)
		{
			if (target == null)
				target = SearchTarget;

			if (pattern == null)
				pattern = GetSearchPattern(use_selected_item: false);

			bool match_case = false;
			if (m_window.chb_match_case.IsChecked.HasValue)
				match_case = m_window.chb_match_case.IsChecked.Value;

			bool use_regex = false;
			if (m_window.chb_use_regex.IsChecked.HasValue)
				use_regex = m_window.chb_use_regex.IsChecked.Value;

			bool whole_word = false;
			if (m_window.chb_whole_word.IsChecked.HasValue)
				whole_word = m_window.chb_whole_word.IsChecked.Value;

			return !applySearchingArgs.Equals(new object[] { is_user_input, match_case, use_regex, whole_word, pattern, target });
		}

		/// <summary>
		/// Reads the search options (an indeterminate check box counts as off) and, when
		/// SetAndContinue accepts the argument set, passes them to the search filter. An error
		/// becomes a message with a blinking border for user input and a red border for background
		/// searches; OK rebuilds the shown list; Equal only records the pattern in the history.
		/// </summary>
		void ApplySearching(bool is_user_input, string pattern = null, string target = null)
		{
			if (target == null)
				target = SearchTarget;

			if (pattern == null)
				pattern = GetSearchPattern(use_selected_item: false);

			bool match_case = false;
			if (m_window.chb_match_case.IsChecked.HasValue)
				match_case = m_window.chb_match_case.IsChecked.Value;

			bool use_regex = false;
			if (m_window.chb_use_regex.IsChecked.HasValue)
				use_regex = m_window.chb_use_regex.IsChecked.Value;

			bool whole_word = false;
			if (m_window.chb_whole_word.IsChecked.HasValue)
				whole_word = m_window.chb_whole_word.IsChecked.Value;


			if (applySearchingArgs.SetAndContinue(new object[] { is_user_input, match_case, use_regex, whole_word, pattern, target }))
			{
				//-- update combo decoration
				var rad = VaWPFTheming.Extensions.GetChildAdorner<RedAdorner>(m_window.combo_pattern_decor);
				// The red error border is hidden before each new attempt.
				if (rad != null)
					rad.Visible = false;
				//--

				var sf_searching = SnippetFilter as SF_Searching;
				if (sf_searching != null)
				{
					Exception ex;
					var result = sf_searching.SetFilter(target, pattern, match_case, use_regex, whole_word, is_user_input, out ex);
					if (result == SF_Searching.SetFilterResult.Error)
					{
						if (ex != null)
						{
							if (is_user_input)
							{
								using (rad.DisposableSineBlink(50, 20))
								{
									MessageCenter.ShowError("Error: " + ex.Message, (MessageBoxButton.OK));
								}
							}
							else
							{
								if (rad != null)
									rad.Visible = true;
								else
									return; // call from background
							}
						}
					}
					else if (result == SF_Searching.SetFilterResult.OK)
						ApplyCurrentSettings(true);
					else if (result == SF_Searching.SetFilterResult.Equal)
						SaveSearchPattern(sf_searching);
				}
			}
		}

		/// <summary>
		/// Applies the query text to the query filter; also called with null arguments from
		/// txt_filter_PreviewKeyDown when Enter is pressed.
		/// </summary>
		void btn_filter_Click(object sender, RoutedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			var sf_query = SnippetFilter as SF_Query;

			string filter = m_window.txt_filter.Text;
			string error;
			if (!sf_query.SetExpression(filter, out error))
			{
				MessageCenter.ShowError(error, (MessageBoxButton.OK));
			}
			else
				ApplyCurrentSettings(true);
		}

		void search_filter_RoutedEvents(object sender, RoutedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			ApplySearching(is_user_input: true);
		}

		void btn_regex_builder_Click(object sender, RoutedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			var cm = this.CreateRegexBuilder();
			cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
			cm.PlacementTarget = m_window.btn_regex_builder;
			cm.IsOpen = true;
		}

		/// <summary>
		/// The target is kept in each ComboBoxItem's Tag; the setter matches tags
		/// case-insensitively and leaves the selection alone when none matches.
		/// </summary>
		string SearchTarget
		{
			get
			{
				var item = m_window.cb_target.SelectedItem as ComboBoxItem;
				return Convert.ToString(item.Tag);
			}
			set
			{
				foreach (var it in m_window.cb_target.Items)
				{
					var item = it as ComboBoxItem;
					if (item != null && String.Compare(Convert.ToString(item.Tag), value, ignoreCase: true) == 0)
					{
						m_window.cb_target.SelectedItem = item;
						break;
					}
				}
			}
		}

		/// <summary>
		/// The selected history item is used only when asked for and present; otherwise the typed
		/// text.
		/// </summary>
		string GetSearchPattern( bool use_selected_item = false)
		{
			if (use_selected_item && m_window.cb_pattern.SelectedItem != null)
			{
				if (m_window.cb_pattern.SelectedItem is ComboBoxItem)
					return Convert.ToString((m_window.cb_pattern.SelectedItem as ComboBoxItem).Content);
				else
					return Convert.ToString(m_window.cb_pattern.SelectedItem);
			}
			else
				return m_window.cb_pattern.Text;
		}

		void SetSearchPattern(string pattern)
		{
			m_window.cb_pattern.Text = pattern;
		}

		/// <summary>
		/// Runs the search when focus moves to another element of this window outside the pattern
		/// box; focus leaving the window does not trigger it.
		/// </summary>
		void search_filter_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			var dpo_target = e.NewFocus as System.Windows.DependencyObject;
			if (dpo_target != null)
				if (WindowHelp.IsParentOf(m_window, dpo_target))
					if (!WindowHelp.IsParentOf(sender as System.Windows.DependencyObject, e.NewFocus as System.Windows.DependencyObject))
						// focus went somewhere else in our window and now in outside cb_pattern
						ApplySearching(is_user_input: true);
		}

		/// <summary>
		/// A pattern pick only sets a flag, because the combo updates its text afterwards and the
		/// text handler runs the search; a colour pick only re-highlights; a target change searches
		/// at once with the selected pattern.
		/// </summary>
		void search_filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (sender == m_window.cb_pattern)
			{
				m_pattern_selected = true; // applying searching will be done after change of text in pattern edit box
			}
			else if (sender == m_window.cb_colors)
			{
				UpdateHLRanges(m_current);
			}
			else
			{
				ApplySearching(is_user_input: true, pattern: GetSearchPattern(use_selected_item: true));
			}
		}

		void search_filter_pattern_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (e.Key == Key.Return)
			{
				ApplySearching(is_user_input: true);
				e.Handled = true;
			}
		}

		void txt_filter_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (e.Key == Key.Return)
			{
				this.btn_filter_Click(null, null);
				e.Handled = true;
			}
		}

		/// <summary>
		/// The scope must have a slot, the language must be a real one present in that scope's
		/// files, and filter may be -1, meaning keep the current filter.
		/// </summary>
		internal bool CanSetScopeLanguageFilter(Snippet.Scope scope, Snippet.Language language, int filter)
		{
			if ((int)scope >= 0 && (int)scope < m_snippet_files.Count)
				if (language >= 0 && language < Snippet.Language.End)
					if (filter >= -1 && filter < m_filters.Count)
					{
						var arr = GetAvailableLanguages();
						if (arr != null)
							if (Array.IndexOf(arr, language) >= 0)
								return true;
					}
			return false;
		}

		/// <summary>
		/// Sets scope, language and filter with m_setting_scope_lang_type raised so the combo
		/// handlers skip their per-change apply, then applies once. Returns true only if all three
		/// ended as requested; -1 for the filter counts as matching.
		/// </summary>
		internal bool SetScopeLanguageFilter(Snippet.Scope scope, Snippet.Language language, int filter, bool apply = true)
		{
			if (CanSetScopeLanguageFilter(scope, language, filter))
			{

				{
					try
					{
						m_setting_scope_lang_type = true;

						SnippetScope = scope;

						SnippetLanguage = language;

						if (filter >= 0 && filter <= m_filters.Count)
							FilterIndex = filter;
					}
					finally
					{
						m_setting_scope_lang_type = false;
					}
				}
				if (apply)
					ApplyCurrentSettings();
				return scope == SnippetScope && language == SnippetLanguage && (filter == -1 || filter == FilterIndex);
			}
			else
				return false;
		}

		/// <summary>
		/// Starts true, so combo selection changes during Attach and loading neither refill
		/// languages nor apply settings; it first becomes false when a SetScopeLanguageFilter call
		/// finishes.
		/// </summary>
		private bool m_setting_scope_lang_type = true;

		/// <summary>
		/// Rebuilds the shown list from CurrentSnippets: skipped when filter and language are
		/// unchanged unless forced; otherwise each snippet of that language accepted by the filter
		/// is added, stopping at the first filter error with a message. The previous selection is
		/// kept when still shown. Returns false when nothing was rebuilt.
		/// </summary>
		internal bool ApplyFilterAndLanguage( SnippetFilter filter, Snippet.Language language, bool force = false)
		{
			if (m_list == null)
				return false;

			if (!force)
				if (filter.Equals(m_active_snippet_filter))
					if (m_active_snippet_language == language)
						return false;

			if (!AreSettingsApplicable(SnippetScope, language, filter))
				return false;

			// update UI
			using (VaWPFTheming.DispCursor.Create(Cursors.Wait))
			{
				try
				{
					var SelectedItem = m_list.SelectedItem;
					Snippet RevertSelection = null;

					if (m_apply_sorting_switch == null)
						return false;

					// The lock with "center" true makes the list sort and centre the selection
					// once this rebuild ends.
					using (m_apply_sorting_switch.CreateLock())
					{
						m_apply_sorting_switch.Options["center"] = true;
						try
						{

							filter.ClearLastError();

							using (m_list_items.IDisposableUpdate())
							{
								m_list_items.Clear();

								var rad = VaWPFTheming.Extensions.GetChildAdorner<RedAdorner>(m_window.combo_pattern_decor);
								if (rad != null)
									rad.Visible = false;

								UpdateHLRanges(null); // clear highlight ranges


								if (filter.IsValidToApply)
								{
									foreach (var snipp in CurrentSnippets)
									{
										snipp.ReleaseCachedUI();
										if (snipp.LanguageId == language && filter.AppliesTo(snipp, false))
											if (filter.LastError == null)
											{
												m_list_items.Add(snipp);
												if (snipp == SelectedItem)
													RevertSelection = snipp;
											}
										if (filter.LastError != null)
										{
											VaWPFTheming.MessageCenter.ShowError(filter.LastError, (MessageBoxButton.OK));
											break;
										}
									}
									// A successful query or search is added to its history box.
									if (filter.LastError == null)
									{
										if (filter is SF_Query)
										{
											string query = (filter as SF_Query).CurrentExpr;
											if (!m_window.txt_filter.Items.Contains(query))
											{
												m_window.txt_filter.Items.Insert(0, query);
											}
										}
										else if (filter is SF_Searching)
										{
											SaveSearchPattern(filter as SF_Searching);
										}
									}
								}
							}

							// Reselecting with IsAfterReorder makes the Current setter refresh the
							// editors for the same snippet.
							if (RevertSelection != null)
							{
								RevertSelection.IsAfterReorder = true;
								m_list.SelectedItem = RevertSelection;
							}
						}
						finally
						{
							// Recorded even on failure, so the next unforced call with the same
							// settings is skipped.
							m_active_snippet_filter = filter;
							m_active_snippet_language = language;
						}
					}
				}
				finally
				{
					OnPropertyChanged("Filter");
				}
			}
			return true;
		}

		/// <summary>
		/// Keeps the pattern history most-recent-first with at most 20 entries, moving a repeated
		/// pattern to the top; for example history [b,a] with pattern a becomes [a,b].
		/// </summary>
		private void SaveSearchPattern(SF_Searching filt)
		{
			if (filt == null)
				return;

			if (filt.IsPreset)
			{
				//-- Save to Items of cb_pattern
				var cur_expr = filt.CurrentExpr;
				int ind = m_window.cb_pattern.Items.IndexOf(cur_expr);
				try
				{
					// The selection handler is detached while items move, so these edits do not
					// set m_pattern_selected or start a search.
					m_window.cb_pattern.SelectionChanged -= this.search_filter_SelectionChanged; 

					if(ind >= 0)
						m_window.cb_pattern.Items.RemoveAt(ind); // remove the same expression - we will move it to first position

					m_window.cb_pattern.Items.Insert(0, cur_expr);

					while (m_window.cb_pattern.Items.Count > 20)
						m_window.cb_pattern.Items.RemoveAt(m_window.cb_pattern.Items.Count - 1);
				}
				finally
				{
					if (m_window.cb_pattern.Items.Count > 0)
						m_window.cb_pattern.SelectedIndex = 0;

					m_window.cb_pattern.SelectionChanged += this.search_filter_SelectionChanged;
				}
			}
		}

		/// <summary>
		/// History as text: entries joined by newlines with empty ones skipped; the setter reads
		/// back at most 20 non-empty lines, so two lines x and y restore the items x and y.
		/// </summary>
		internal string Patterns
		{
			get
			{
				StringBuilder result = new StringBuilder();

				if (m_window != null)
				{
					if (m_window.cb_pattern.Items.Count > 0)
					{
						foreach (var it in m_window.cb_pattern.Items)
						{
							string p = null;
							if (it is string)
								p = it as string;
							else if (it is ComboBoxItem)
								p = Convert.ToString((it as ComboBoxItem).Content);
							else
								p = Convert.ToString(it);

							if (!string.IsNullOrEmpty(p))
								if (result.Length == 0)
									result.Append(p);
								else
									result.AppendLine().Append(p);
						}
					}
				}
				return result.ToString();
			}

			set
			{
				if (m_window != null)
				{
					m_window.cb_pattern.Items.Clear();
					if (!string.IsNullOrEmpty(value))
					{
						using (StringReader rd = new StringReader(value))
						{
							string line;
							while (m_window.cb_pattern.Items.Count < 20 && (line = rd.ReadLine()) != null)
							{
								if (!string.IsNullOrEmpty(line))
									m_window.cb_pattern.Items.Add(line);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Uses the focus last seen by KeyboardFocusChanged, not the live keyboard focus.
		/// </summary>
		internal bool ContainsFocus(DependencyObject obj)
		{
			return WindowHelp.IsParentOf(obj, m_curr_focus as DependencyObject);
		}

		/// <summary>
		/// Copy and share need a current snippet and a filter that allows new snippets; a
		/// multi-selection qualifies only if every selected snippet can be duplicated.
		/// </summary>
		bool EnableCopy()
		{
			if (Current == null)
				return false;

			if (SnippetFilter == null)
				return false;

			if (!SnippetFilter.EnableNew)
				return false;

			if (Current != SNIPPET_LIST)
				return Current.CanDuplicate;

			var snipps = GetSelectedSnippets();
			foreach (var snipp in snipps)
				if (snipp == null || !snipp.CanDuplicate)
					return false;

			return true;
		}

		/// <summary>
		/// Ctrl+click on a placeholder selects the whole placeholder instead of placing the caret.
		/// </summary>
		private void m_code_src_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
			{
				var mp = e.GetPosition(m_code_src);
				AvalonEditHandler.StartAndLength sal = new AvalonEditHandler.StartAndLength();
				var ph_next = AvalonEditHandler.PlaceholderFromPoint(m_code_src, ref mp, true, true, sal);

				if (!string.IsNullOrEmpty(ph_next))
				//-- we are over some PH, select it
				{
					e.Handled = true;
					m_code_src.Select(sal.Start, sal.Length);
				}
			}
		}

		/// <summary>
		/// Double-click selects the placeholder under the mouse; for a reserved string a menu of
		/// replacements opens at the editor, and any key other than the arrows or Enter closes it.
		/// </summary>
		private void m_code_src_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (m_after_cleanup)
				return;

			var mp = e.GetPosition(m_code_src);
			AvalonEditHandler.StartAndLength sal = new AvalonEditHandler.StartAndLength();
			var ph_next = AvalonEditHandler.PlaceholderFromPoint(m_code_src, ref mp, true, true, sal);
			if (!string.IsNullOrEmpty(ph_next))
			{
				e.Handled = true;
				m_code_src.Select(sal.Start, sal.Length);
				// show RS context menu
				if (ph_next.StartsWith("$") && ReservedString.IsReservedString(ph_next))
				{
					var cm = new ContextMenu() { FontSize = 12.0 };
					ReservedString.FillMenuItems(cm.Items, InsetKeywordItem_Click, EnabledReservedStrings);
					cm.PlacementTarget = m_code_src;
					cm.IsOpen = true;
					cm.PreviewKeyDown += (sender1, e1) => 
					{
						if (e1.Key != Key.Up && e1.Key != Key.Down && e1.Key != Key.Left && e1.Key != Key.Right
							&& e1.Key != Key.Return)
						{
							cm.IsOpen = false;
							e1.Handled = true;
						}
					};
				}
			}
		}

		/// <summary>
		/// Enables each editor menu item by its Name, which must match the names given in
		/// CreateContextMenuForTextEditor; the menu is suppressed while the window's system menu is
		/// showing.
		/// </summary>
		void m_code_src_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (StyleableWindow.SystemMenuManager.IsShowingMenu)
			{
				e.Handled = true;
				return;
			}

			foreach (var it in m_code_src.ContextMenu.Items)
			{
				var mi = it as MenuItem;

				if (mi != null)
				{
					switch (mi.Name)
					{
						case "mi_undo":
							mi.IsEnabled = !m_code_src.IsReadOnly && m_code_src.CanUndo;
							break;
						case "mi_redo":
							mi.IsEnabled = !m_code_src.IsReadOnly && m_code_src.CanRedo;
							break;
						case "mi_cut":
							mi.IsEnabled = !m_code_src.IsReadOnly && m_code_src.SelectionLength > 0;
							break;
						case "mi_copy":
							mi.IsEnabled = m_code_src.SelectionLength > 0;
							break;
						case "mi_delete":
							mi.IsEnabled = !m_code_src.IsReadOnly && m_code_src.SelectionLength > 0;
							break;
						case "mi_paste":
							mi.IsEnabled = !m_code_src.IsReadOnly && Clipboard.ContainsText();
							break;
						case "mi_select_all":
							// Select All is disabled when everything is already selected, which
							// includes empty text.
							mi.IsEnabled = !(m_code_src.SelectionLength == m_code_src.Text.Length);
							break;
						case "mi_reserved_string":
							mi.IsEnabled = !m_code_src.IsReadOnly;
							break;
					}
				}
			}
		}

		/// <summary>
		/// Loops until no dirty file is read-only or the user decides: Retry checks again, Make
		/// writable clears the read-only attribute and returns Yes, Exit without save returns No,
		/// Cancel returns Cancel. A failure to clear the attribute is shown and returns Cancel.
		/// With no read-only files, defaultResult is returned.
		/// </summary>
		MessageBoxResult HandleReadOnlyFiles(MessageBoxResult defaultResult)
		{
			bool repeat = true;
			while (repeat)
			{
				repeat = false;

				List<TPLFileInfo> rofs = new List<TPLFileInfo>();
				for (Snippet.Scope scp = 0; (int) scp < m_snippet_files.Count; scp++)
				{
					foreach (var kv in m_snippet_files[(int) scp])
					{
						var tplfi = kv.Value;
						if (tplfi.IsDirty)
						{
							// Only files that passed the permission check and carry the read-only
							// attribute are listed.
							bool readOnly = tplfi.IsWritable && ((System.IO.File.GetAttributes(tplfi.FileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly);
							if (readOnly)
								rofs.Add(tplfi);
						}
					}
				}

				if (rofs != null && rofs.Count > 0)
				{
					// Known folders in a path are shown as %APPDATA%, %LOCALAPPDATA% or
					// %USERPROFILE%, replaced case-insensitively in that order.
					Tuple<string, string>[] alters = new Tuple<string, string>[] { Tuple.Create("%APPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)), Tuple.Create("%LOCALAPPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)), Tuple.Create("%USERPROFILE%", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) };

					StringBuilder message = new StringBuilder("Snippet edits can not be saved because the following file(s) are readonly:");
					message.AppendLine();

					foreach (var tplf in rofs)
					{
						string fn = tplf.FileName;
						if (!ThemeContext.IsASTActive)
						{
							foreach (var alter in alters)
							{
								int pos;
								if ((pos = fn.IndexOf(alter.Item2, StringComparison.CurrentCultureIgnoreCase)) >= 0)
								{
									fn = fn.Remove(pos, alter.Item2.Length).Insert(pos, alter.Item1);
								}
							}
						}
						else
							// environment variables can not be displayed here - show file names only
							fn = System.IO.Path.GetFileName(fn);

						message.AppendLine();
						message.Append( fn);
					}

					// Button labels map to results: Retry to OK, Make writable to Yes, Exit
					// without save to No, Cancel to Cancel.
					var result = ThemedMessageBox.Show(m_window, message.ToString(), "Visual Assist Snippet Editor", MessageBoxImage.None,
						MessageBoxResult.Cancel, 3, 3, new Tuple<string, MessageBoxResult>[] { Tuple.Create("_Retry", MessageBoxResult.OK), Tuple.Create("_Make writable", MessageBoxResult.Yes), Tuple.Create("_Exit without save", MessageBoxResult.No), Tuple.Create("_Cancel", MessageBoxResult.Cancel) });

					if (result == MessageBoxResult.Cancel || result == MessageBoxResult.No)
						return result;
					else if (result == MessageBoxResult.OK)
						repeat = true;
					else if (result == MessageBoxResult.Yes)
					{
						// make writable
						try
						{
							foreach (var tplfi in rofs)
							{
								System.IO.FileInfo fileInfo = new System.IO.FileInfo(tplfi.FileName);
								fileInfo.IsReadOnly = false;
							}
							return MessageBoxResult.Yes;
						}
						catch (Exception ex)
						{
							MessageCenter.ShowError(ex.Message, (MessageBoxButton.OK));
							return MessageBoxResult.Cancel;
						}
					}
				}
			}
			return defaultResult;
		}


		/// <summary>
		/// Decides the save outcome through MainWindow.ResultButton: with dirty files the user is
		/// asked only when no result was chosen yet, and Yes then goes through the read-only check.
		/// Cancel keeps the window open and resets the result to None, Yes becomes OK (save on
		/// Closed), anything else becomes Cancel (close without saving).
		/// </summary>
		void m_window_Closing(object sender, CancelEventArgs e)
		{
			if (m_after_cleanup)
				return;

			var mw = sender as MainWindow;

			if (IsAnyFileDirty)
			{
				var result = MessageBoxResult.Yes;

				if (mw.ResultButton == MessageBoxResult.Cancel || mw.ResultButton == MessageBoxResult.None)
				{
					result = MessageCenter.ShowQuestion("Save changes before closing?", (MessageBoxButton.YesNoCancel));
				}

				if (result == MessageBoxResult.Yes)
				{
					result = HandleReadOnlyFiles(result);
				}

				if (result == MessageBoxResult.Cancel)
				{
					e.Cancel = true;
					mw.ResultButton = MessageBoxResult.None;
				}
				else if (result == MessageBoxResult.Yes)
					mw.ResultButton = MessageBoxResult.OK;
				else
					mw.ResultButton = MessageBoxResult.Cancel;
			}
		}

		/// <summary>
		/// Saves dirty files when the outcome is OK, stores the dialog settings, then runs Cleanup;
		/// settings are read first because Cleanup detaches and nulls the controls they come from.
		/// Errors are shown, not thrown.
		/// </summary>
		void m_window_Closed(object sender, EventArgs e)
		{
			if (m_after_cleanup)
				return;
			
			try
			{
				if (((MainWindow) sender).ResultButton == MessageBoxResult.OK)
				{
					SaveDirtyTemplates();
				}

				//-----------------------------------
				AppSettings.SaveDialogSetting("Patterns", Patterns);
				AppSettings.SaveDialogSetting("Branch Node", BranchNode);
				AppSettings.SaveDialogSetting("Root Node", (int) SnippetLanguage);
				AppSettings.SaveDialogSetting("SnippetScope", (int) SnippetScope);
				AppSettings.SaveDialogSetting("SnippetType", FilterIndex);
				//--
				AppSettings.SaveDialogSetting("ShowColumnIndicator", ShowColumnRuler);
				AppSettings.SaveDialogSetting("ShowUnprintableChars", ShowUnprintables);
				AppSettings.SaveDialogSetting("ShowLineNumbers", ShowLineNumbers);
				AppSettings.SaveDialogSetting("WordWrap", WordWrap);
				AppSettings.SaveDialogSetting("HighlightColor", HighlightColor);

				Cleanup();
			}
			catch (Exception ex)
			{
				MessageCenter.ShowException(ex);
			}
		}

		/// <summary>
		/// With a search filter, each text box and the code editor highlight matches only if the
		/// search targets that field, using the chosen colour; otherwise every highlight is
		/// cleared.
		/// </summary>
		void UpdateHLRanges( Snippet snipp)
		{
			if(SnippetFilter is SF_Searching && snipp != SNIPPET_LIST )
			{
				var filter = SnippetFilter as SF_Searching;

				var tb1 = m_description_src;
				var tb2 = m_shortcut_src;
				var tb3 = m_special_shortcut_src;
				var tb4 = m_title_src;

				bool do_icd = filter.IsTargetInUse(SF_Searching.Target.Description),
					do_icsc = filter.IsTargetInUse(SF_Searching.Target.Shortcut),
					do_icssc =	filter.IsTargetInUse(SF_Searching.Target.SpecialShortcut),
					do_icti = filter.IsTargetInUse(SF_Searching.Target.Title),
					do_icc = filter.IsTargetInUse(SF_Searching.Target.Code);

				var nb = m_window.cb_colors.SelectedItem as NamedBrush;
				Brush brush = nb == null ? null : nb.Brush;

				tb1.UpdateHLRanges(filter: do_icd ? filter : null, highlight: brush, force: true);
				tb2.UpdateHLRanges(filter: do_icsc ? filter : null, highlight: brush, force: true);
				tb3.UpdateHLRanges(filter: do_icssc ? filter : null, highlight: brush, force: true);
				tb4.UpdateHLRanges(filter: do_icti ? filter : null, highlight: brush, force: true);

				m_editor_handler.UpdateHLRanges( filter: do_icc ? filter : null, highlight: brush);
			}
			else
			{
				var tb1 = m_description_src;
				var tb2 = m_shortcut_src;
				var tb3 = m_special_shortcut_src;
				var tb4 = m_title_src;

				tb1.UpdateHLRanges(filter: null, highlight: null, force: true);
				tb2.UpdateHLRanges(filter: null, highlight: null, force: true);
				tb3.UpdateHLRanges(filter: null, highlight: null, force: true);
				tb4.UpdateHLRanges(filter: null, highlight: null, force: true);

				m_editor_handler.UpdateHLRanges();
			}
		}

		/// <summary>
		/// Fills the editors from a snippet and sets read-only states and button enablement; with
		/// set_text false only the states are refreshed, which is what focus changes use. Three
		/// cases: a single snippet, the multi-selection marker (empty read-only fields, disabled
		/// editor) and nothing selected (all commands off). Exceptions are swallowed.
		/// </summary>
		void ApplySnippetToUI(Snippet snipp, bool set_text)
		{
			if (m_after_cleanup)
				return;

			// select appropriate UI
			try
			{
				var wasReadOnlyFile = IsReadOnlyFile;
				var wasFocused = ContainsFocus(m_window.snippets_grid);

				// Paste needs parsed clipboard snippets, a writable file and focus in the snippet
				// grid or no selection.
				m_btn_paste.IsEnabled = m_clipboard_snippets != null && m_clipboard_snippets.Count > 0 && !wasReadOnlyFile && (wasFocused || snipp == null);
				m_btn_new.IsEnabled = !wasReadOnlyFile && SnippetFilter != null && SnippetFilter.EnableNew;

				if (snipp != null && snipp != SNIPPET_LIST)
				{
					if (set_text)
					{
						m_editor_handler.UpdateHLRanges( filter: null, highlight: null); // ICSharpCode.AvalonEdit 4.1.1 requires this, to assign the doc later
						if (m_title_src.Text != snipp.Title)
						{
							// Each handler is detached while its box is filled, so loading a
							// snippet neither writes the same text back into it nor runs character
							// filtering.
							m_title_src.TextChanged -= this.title_src_TextChanged;
							m_title_src.Text = snipp.Title;
							m_title_src.TextChanged += this.title_src_TextChanged;
						}
						if (m_shortcut_src.Text != snipp.Shortcut)
						{
							m_shortcut_src.TextChanged -= this.shortcut_src_TextChanged;
							m_shortcut_src.Text = snipp.Shortcut;
							m_shortcut_src.TextChanged += this.shortcut_src_TextChanged;
						}
						if (m_special_shortcut_src.Text != snipp.SpecialShortcut)
						{
							m_special_shortcut_src.TextChanged -= this.special_shortcut_src_TextChanged;
							m_special_shortcut_src.Text = snipp.SpecialShortcut;
							m_special_shortcut_src.TextChanged += this.special_shortcut_src_TextChanged;
						}
						if (m_description_src.Text != snipp.Description)
						{
							m_description_src.TextChanged -= this.description_src_TextChanged;
							m_description_src.Text = snipp.Description;
							m_description_src.TextChanged += this.description_src_TextChanged;
						}
						//
						if (snipp.CodeDocument != null && snipp.CodeDocument.TextLength > 5000)
						{
							// Documents over 5000 characters are detached from the editor now and
							// attached through m_apply_to_UI_invoke after a key-repeat delay at
							// idle priority; the editor stays empty meanwhile.
							m_code_src.TextChanged -= this.m_code_src_TextChanged;
							m_code_src.Document = null;
							m_code_src.TextChanged += this.m_code_src_TextChanged;
							//--
							m_apply_to_UI_invoke.BeginAction(delay: DelayedInvoke.KeyRepeatDelay,
								a: () =>
								{
									// The deferred action checks for teardown again because it can
									// run after Cleanup.
									if (m_after_cleanup || m_code_src == null)
										return;
									m_code_src.TextChanged -= this.m_code_src_TextChanged;
									m_code_src.Document = snipp.CodeDocument;
									m_code_src.SelectionLength = 0;
									m_code_src.SelectionStart = 0;
									m_code_src.TextChanged += this.m_code_src_TextChanged;
									//--
									this.UpdateHLRanges(snipp);
								});
						}
						else
						{
							// Cancels a deferred assignment left from an earlier large snippet,
							// which would otherwise replace this document later.
							m_apply_to_UI_invoke.CancelPendingAction();
							m_code_src.TextChanged -= this.m_code_src_TextChanged;
							m_code_src.Document = snipp.CodeDocument;
							m_code_src.SelectionLength = 0;
							m_code_src.SelectionStart = 0;
							m_code_src.TextChanged += this.m_code_src_TextChanged;
							//--
							this.UpdateHLRanges(snipp);
						}
					}
					//--
					m_code_src.IsReadOnly = wasReadOnlyFile;
					m_code_src.IsEnabled = true;
					m_title_src.IsReadOnly = wasReadOnlyFile || !snipp.CanEditTitle;
					m_shortcut_src.IsReadOnly = wasReadOnlyFile || !snipp.CanEditShortcut;
					// The special shortcut is editable only for with-selection snippets;
					// m_code_src_TextChanged recomputes this after each code edit.
					m_special_shortcut_src.IsReadOnly = wasReadOnlyFile || !snipp.CanEditShortcut || !snipp.IsWithSelected;
					m_description_src.IsReadOnly = wasReadOnlyFile;
					//--
					m_btn_delete.IsEnabled = wasFocused && !wasReadOnlyFile && snipp.CanBeDeleted;
					m_btn_share.IsEnabled = wasFocused && EnableCopy();
					m_btn_copy.IsEnabled = wasFocused && EnableCopy();
					m_btn_cut.IsEnabled = m_btn_copy.IsEnabled && m_btn_delete.IsEnabled;
					m_btn_move_up.IsEnabled = wasFocused && !wasReadOnlyFile && this.CurrentCanMoveUp;
					m_btn_move_down.IsEnabled = wasFocused && !wasReadOnlyFile && this.CurrentCanMoveDown;
					m_btn_sort.IsEnabled = wasFocused && !wasReadOnlyFile && m_list_items.Count > 0 && SnippetFilter != null && SnippetFilter.EnableReorder;
					m_btn_user_input.IsEnabled = false; // updated asynchronously

					// The preview button stays disabled until the snippet reports asynchronously
					// whether its code has user-input placeholders.
					snipp.IsUserInputAsync_(m_window.Dispatcher, (enable) => { if (m_after_cleanup || m_btn_user_input == null) return; m_btn_user_input.IsEnabled = enable;});
				}
				else
				{
					if (snipp == SNIPPET_LIST)
					{
						if (set_text)
						{
							m_title_src.TextChanged -= this.title_src_TextChanged;
							m_title_src.Text = String.Empty;
							m_title_src.TextChanged += this.title_src_TextChanged;
							m_shortcut_src.TextChanged -= this.shortcut_src_TextChanged;
							m_shortcut_src.Text = String.Empty;
							m_shortcut_src.TextChanged += this.shortcut_src_TextChanged;
							m_special_shortcut_src.TextChanged -= this.special_shortcut_src_TextChanged;
							m_special_shortcut_src.Text = String.Empty;
							m_special_shortcut_src.TextChanged += this.special_shortcut_src_TextChanged;
							m_description_src.TextChanged -= this.description_src_TextChanged;
							m_description_src.Text = String.Empty;
							m_description_src.TextChanged += this.description_src_TextChanged;
							//
							m_description_src.UpdateHLRanges(null, null, true);
							m_shortcut_src.UpdateHLRanges(null, null, true);
							m_special_shortcut_src.UpdateHLRanges(null, null, true);
							m_title_src.UpdateHLRanges(null, null, true);
							m_editor_handler.UpdateHLRanges();
						}
						m_title_src.IsReadOnly = true;
						m_shortcut_src.IsReadOnly = true;
						m_special_shortcut_src.IsReadOnly = true;
						m_description_src.IsReadOnly = true;
						m_code_default_doc.Text = String.Empty;
						m_code_src.Document = m_code_default_doc;
						m_code_src.IsEnabled = false;
						m_code_src.IsReadOnly = false;
						var snippAreReorderable = SnippetFilter != null && SnippetFilter.EnableReorder;
						// Delete for a multi-selection does not check CanBeDeleted per snippet.
						m_btn_delete.IsEnabled = wasFocused && !wasReadOnlyFile;
						m_btn_share.IsEnabled = wasFocused && EnableCopy();
						m_btn_copy.IsEnabled = wasFocused && EnableCopy();
						m_btn_cut.IsEnabled = m_btn_copy.IsEnabled && m_btn_delete.IsEnabled;
						m_btn_move_up.IsEnabled = false;
						m_btn_move_down.IsEnabled = false;
						m_btn_sort.IsEnabled = wasFocused && !wasReadOnlyFile && snippAreReorderable;
						m_btn_user_input.IsEnabled = false;
					}
					else
					{
						if (set_text)
						{
							m_title_src.TextChanged -= this.title_src_TextChanged;
							m_title_src.Text = String.Empty;
							m_title_src.TextChanged += this.title_src_TextChanged;
							m_shortcut_src.TextChanged -= this.shortcut_src_TextChanged;
							m_shortcut_src.Text = String.Empty;
							m_shortcut_src.TextChanged += this.shortcut_src_TextChanged;
							m_special_shortcut_src.TextChanged -= this.special_shortcut_src_TextChanged;
							m_special_shortcut_src.Text = String.Empty;
							m_special_shortcut_src.TextChanged += this.special_shortcut_src_TextChanged;
							m_description_src.TextChanged -= this.description_src_TextChanged;
							m_description_src.Text = String.Empty;
							m_description_src.TextChanged += this.description_src_TextChanged;
							//
							m_description_src.UpdateHLRanges(null, null, true);
							m_shortcut_src.UpdateHLRanges(null, null, true);
							m_special_shortcut_src.UpdateHLRanges(null, null, true);
							m_title_src.UpdateHLRanges(null, null, true);
							m_editor_handler.UpdateHLRanges();
						}

						m_title_src.IsReadOnly = true;
						m_shortcut_src.IsReadOnly = true;
						m_special_shortcut_src.IsReadOnly = true;
						m_description_src.IsReadOnly = true;

						m_code_default_doc.Text = String.Empty;
						m_code_src.Document = m_code_default_doc;
						m_code_src.IsEnabled = false;
						m_code_src.IsReadOnly = false;

						m_btn_cut.IsEnabled = false;
						m_btn_delete.IsEnabled = false;
						m_btn_share.IsEnabled = false;
						m_btn_copy.IsEnabled = false;

						m_btn_move_up.IsEnabled = false;
						m_btn_move_down.IsEnabled = false;
						m_btn_sort.IsEnabled = false;
						m_btn_user_input.IsEnabled = false;
					}
				}
			}
			catch (System.Exception)
			{ }
		}
		/// <summary>
		/// Records old and new focus for ContainsFocus and enables editor commands while the code
		/// text area has focus. When focus leaves an edit field of a single snippet, it picks a
		/// filter that shows the snippet if it no longer fits, and re-sorts once per edit. Finally
		/// it refreshes enablement without touching text.
		/// </summary>
		void KeyboardFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			m_prev_focus = e.OldFocus;
			m_curr_focus = e.NewFocus;

			if (m_code_src.TextArea == e.NewFocus)
			{
				m_btn_insert_keyword.IsEnabled = !IsReadOnlyFile;
				m_btn_code_undo.IsEnabled = m_code_src.CanUndo;
				m_btn_code_redo.IsEnabled = m_code_src.CanRedo;
			}
			else if (m_code_src.TextArea == e.OldFocus)
			{
				m_btn_insert_keyword.IsEnabled = false;
				m_btn_code_undo.IsEnabled = false;
				m_btn_code_redo.IsEnabled = false;
			}

			if (Current != SNIPPET_LIST)
			{
				if (e.OldFocus == m_shortcut_src || e.OldFocus == m_title_src || e.OldFocus == m_special_shortcut_src || e.OldFocus == m_code_src.TextArea)
				{
					string do_nt_care = null;
					if (Current != null && !Current.IsValidWithinContext(ref do_nt_care) && !Snippet.AppliesTo(Current, SnippetFilter))
						SetBestSnippetFilter();

					// The version comparison skips the re-sort when nothing changed since the last
					// one.
					if (Current != null && Current.Version != m_current_sort_version)
					{
						ApplySortingAndEnsureVisibleIfNotLocked();
						m_current_sort_version = Current.Version;
					}
				}
			}
			//--
			ApplySnippetToUI(Current, set_text:false);
		}

		/// <summary>
		/// Brings shown items first..last into view; an invalid first does nothing and an invalid
		/// last is ignored. With center_in_view both are centred; otherwise, when the range is
		/// already visible, the previous offset is restored after ScrollIntoView so the list keeps
		/// its position. Errors are shown.
		/// </summary>
		internal void ScrollToViewIndex(int first, int last = -1, bool center_in_view = false)
		{
			try
			{
				if (m_after_cleanup)
					return;

				if (first < 0 || first >= m_list_items.Count)
					return;

				if (last < 0 || last >= m_list_items.Count)
					last = -1;

				if (center_in_view)
				{
					VaWPFTheming.Extensions.ScrollToCenterOfView(m_list, m_list_items[first]);
					if (last >= 0 && first != last)
						VaWPFTheming.Extensions.ScrollToCenterOfView(m_list, m_list_items[last]);
					return;
				}

				var scroll_info = VaWPFTheming.Extensions.GetScrollInfo(m_list);
				if (scroll_info != null)
				{
					double offset = scroll_info.VerticalOffset;
					double viewport = scroll_info.ViewportHeight;
					// Offset and viewport are compared with item indices, i.e. item-based
					// scrolling: offset 10 with viewport 15 counts indices 10 to 24 as visible.
					if (first >= offset && first < offset + viewport)
					{
						if (last < 0 || last == first || (last >= offset && last < offset + viewport))
						{
							// already in view - keep the current scroll position
							m_list.ScrollIntoView(m_list_items[first]);
							m_list.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
							{
								if (m_after_cleanup)
									return;

								if (scroll_info.CanVerticallyScroll)
									scroll_info.SetVerticalOffset(offset);
							}));
							return;
						}
					}
				}

				m_list.ScrollIntoView(m_list_items[first]);
				if (last >= 0 && first != last)
					m_list.ScrollIntoView(m_list_items[last]);
			}
			catch (Exception ex)
			{
				MessageCenter.ShowException(ex);
			}
		}

		/// <summary>
		/// Selects the first item when nothing is selected, syncs Current with the list selection,
		/// then scrolls the selection, or the whole multi-selection range, into view; a pending
		/// skip from copy or share is consumed instead, though the first-item selection still
		/// happens.
		/// </summary>
		internal void EnsureVisibleSelection(bool center_in_view = false)
		{
			if (m_list.SelectedItem == null && m_list_items.Count > 0)
				m_list.SelectedIndex = 0;

			if (m_ignore_scroll_into_view > 0)
			{
				m_ignore_scroll_into_view--;
				return;
			}

			if (m_list.SelectedItem != null)
			{
				if (Current != m_list.SelectedItem && Current != SNIPPET_LIST)
					Current = m_list.SelectedItem as Snippet;

				if (Current == SNIPPET_LIST)
				{
					int first, last;
					if (VaWPFTheming.Extensions.GetSelectionRange(m_list, out first, out last))
						ScrollToViewIndex(first, last, center_in_view);
				}
				else if (Current != null && m_list.SelectedIndex >= 0)
				{
					ScrollToViewIndex(m_list.SelectedIndex, -1, center_in_view);
				}
			}
		}

		internal ContextMenu CreateRSContextMenu()
		{
			return ReservedString.GetContextMenu(InsetKeywordItem_Click, EnabledReservedStrings);
		}

		/// <summary>
		/// Sorts once when a sorting lock is released, centring if the holder stored "center" as
		/// true.
		/// </summary>
		void m_apply_sorting_switch_Unlock(object sender, EventArgs e)
		{
			if (m_after_cleanup)
				return;

			object center;
			if ((sender as OptionSwitch).Options.TryGetValue("center", out center))
				ApplySortingAndEnsureVisible((bool)center);
			else
				ApplySortingAndEnsureVisible(false);
		}

		internal void ApplySortingAndEnsureVisibleIfNotLocked(bool center_in_view = false)
		{
			if (m_apply_sorting_switch == null || m_apply_sorting_switch.Locked)
				return;

			ApplySortingAndEnsureVisible(center_in_view);
		}

		/// <summary>
		/// Automatic order sorts the view by the snippets' CompareData property; manual order
		/// removes all sort descriptions and shows list order. ResetBindings refreshes the list,
		/// and the selection is scrolled into view even if this fails.
		/// </summary>
		internal void ApplySortingAndEnsureVisible(bool center_in_view = false)
		{
			using (VaWPFTheming.DispCursor.Create(Cursors.Wait))
			{
				try
				{
					ReleaseCachedUI();

					if (IsAutoSortingEnabled)
					{
						if (m_list.Items.SortDescriptions.Count == 0)
							m_list.Items.SortDescriptions.Add(new SortDescription("CompareData", ListSortDirection.Ascending));
					}
					else if (m_list.Items.SortDescriptions.Count > 0)
					{
						m_list.Items.SortDescriptions.Clear();
					}

					m_list_items.ResetBindings();
				}
				finally
				{
					EnsureVisibleSelection(center_in_view);
				}
			}
		}

		/// <summary>
		/// Switches to the filter FindFilter returns for Current with best_match false; does
		/// nothing when none applies.
		/// </summary>
		void SetBestSnippetFilter()
		{
			int filter_id = Snippet.FindFilter(m_filters, Current, best_match: false);
			if (filter_id >= 0)
				FilterIndex = filter_id;
		}

		/// <summary>
		/// Builds the regex helper menu: each entry shows a pattern and its description in two
		/// columns, the pattern column as wide as the widest pattern plus 20. Empty patterns become
		/// separators. An entry with a target selects that search target and replaces the whole
		/// pattern; others insert at the caret, replacing the selection.
		/// </summary>
		ContextMenu CreateRegexBuilder()
		{
			var pats = new[] {
				new {p=".", d="Any character one time", t=""},
				new {p=".*", d="Any character zero or more times", t=""},
				new {p=".+", d="Any character one or more times", t=""},
				new {p="[abc]", d="Any single character in the set 'abc'", t=""},
				new {p="[^abc]", d="Any single character not in the set 'abc'", t=""},
				new {p="[a-f]", d="Any character in the range a to f", t=""},
				new {p="\\w", d="Any word character", t=""},
				new {p="\\d", d="Any decimal digit", t=""},
				new {p="[ \\t]", d="Space or tab", t=""},
				new {p="", d="", t=""},
				new {p="\\b", d="Beginning or end of word", t=""},
				new {p="^", d="Beginning of line", t=""},
				new {p="(?=\\r?$)", d="End of line", t=""},
				new {p="\\A", d="Beginning of text", t=""},
				new {p="\\Z", d="End of text", t=""},
				new {p="", d="", t=""},
				new {p="//.*?$|(?s:/\\*.*?\\*/)", d="Comments", t=""},
				new {p="%[^=]+%", d="Environment variable", t=""},
				new {p="[ \\t]+(?=\\r?$)", d="Trailing whitespace", t=""},
				new {p="\".+?\"|'.+?'", d="Quoted string", t=""},
				new {p="^\\t* +", d="Spaces used to indent", t=""},
				new {p="\\A\\Z", d="Zero length text", t=""},
				new {p="", d="", t=""},
				new {p="(?i:delete|restore)", d="Automatically restored VA Snippets", t="Description"},
				new {p="\\$clipboard\\$", d="VA Snippets with $clipboard$", t="Code"},
							};
			double width = 0.0;
			foreach (var pat in pats)
			{
				TextBlock tb = new TextBlock() { Text = pat.p, FontSize = 12.0 };
				tb.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
				if (tb.DesiredSize.Width > width)
					width = tb.DesiredSize.Width;
			}
			ContextMenu cm = new ContextMenu() { FontSize = 12.0 };
			var tbox = WindowHelp.GetChildOfType<TextBox>(m_window.cb_pattern);
			foreach (var pat in pats)
			{
				if (pat.p.Length == 0)
					cm.Items.Add(new Separator());
				else
				{
					if (pat.t == "#")
					{
						var mi = new MenuItem() { Header = new TextBlock() { Text = pat.d, FontWeight = FontWeights.Bold, FontStyle = FontStyles.Italic }, IsHitTestVisible = false };
						cm.Items.Add(mi);
					}
					else
					{
						var sp = new StackPanel() { Orientation = System.Windows.Controls.Orientation.Horizontal };
						sp.Children.Add(new TextBlock() { Text = pat.p, Width = width + 20.0 });
						sp.Children.Add(new TextBlock() { Text = pat.d });
						var mi = new MenuItem() { Header = sp };
						mi.Click += (b, c) =>
						{
							if (pat.t.Length > 0)
							{
								foreach (var it in m_window.cb_target.Items)
								{
									var cbi = it as ComboBoxItem;
									if (Convert.ToString(cbi.Tag) == pat.t)
									{
										m_window.cb_target.SelectedItem = cbi;
										break;
									}
								}
								tbox.Text = pat.p;
							}
							else
							{
								tbox.SelectedText = pat.p;
							}
						};

						cm.Items.Add(mi);
					}
				}
			}

			return cm;
		}

		/// <summary>
		/// Item names here are matched by m_code_src_ContextMenuOpening to set enablement, so both
		/// must stay in step.
		/// </summary>
		ContextMenu CreateContextMenuForTextEditor()
		{
			ContextMenu cm = new ContextMenu { FontSize = 12.0 };

			MenuItem mi = null;

			cm.Items.Add(mi = new MenuItem() { Name = "mi_undo", InputGestureText = "Ctrl+Z", Header = "_Undo" });
			mi.Click += (a, b) => { m_code_src.Undo(); };

			cm.Items.Add(mi = new MenuItem() { Name = "mi_redo", InputGestureText = "Ctrl+Y", Header = "_Redo" });
			mi.Click += (a, b) => { m_code_src.Redo(); };

			cm.Items.Add(new Separator());
			cm.Items.Add(mi = new MenuItem() { Name = "mi_cut", InputGestureText = "Ctrl+X", Header = "Cu_t" });
			mi.Click += (a, b) => { m_code_src.Cut(); };
			cm.Items.Add(mi = new MenuItem() { Name = "mi_copy", InputGestureText = "Ctrl+C", Header = "_Copy" });
			mi.Click += (a, b) => { m_code_src.Copy(); };
			cm.Items.Add(mi = new MenuItem() { Name = "mi_paste", InputGestureText = "Ctrl+V", Header = "_Paste" });
			mi.Click += (a, b) => { m_code_src.Paste(); };
			cm.Items.Add(mi = new MenuItem() { Name = "mi_delete", InputGestureText = "Delete", Header = "_Delete" });
			mi.Click += (a, b) => { m_code_src.SelectedText = String.Empty; };

			cm.Items.Add(new Separator());
			cm.Items.Add(mi = new MenuItem() { Name = "mi_select_all", InputGestureText = "Ctrl+A", Header = "Select _All" });
			mi.Click += (a, b) => { m_code_src.SelectAll(); };

			cm.Items.Add(new Separator());
			mi = new MenuItem() { Name = "mi_reserved_string", InputGestureText = "Ctrl+I", Header = "_Insert reserved string" };
			ReservedString.FillMenuItems(mi.Items, InsetKeywordItem_Click, EnabledReservedStrings);
			cm.Items.Add(mi);

			return cm;
		}

		/// <summary>
		/// Each item mirrors a toolbar button: enablement follows IsEnabledChanged and a click
		/// presses the button, so the logic stays in ToolbarButton_Click. An Undo Delete item
		/// sharing the command of the newest undo link is added when the message header holds one;
		/// the menu is rebuilt after deletes and undos so that item follows the current entry.
		/// </summary>
		ContextMenu CreateContextMenuForSnippetList()
		{
			ContextMenu cm = new ContextMenu { FontSize = 12.0 };

			{
				UIElement fh_host = null;

				{
					MenuItem mi = null;
					cm.Items.Add(mi = new MenuItem() { InputGestureText = "Ctrl+N", IsEnabled = m_btn_new.IsEnabled, Header = "_New" });
					mi.Click += (a, b) => { WindowHelp.ClickButton(this.m_btn_new); };

					m_btn_new.IsEnabledChanged += (a, b) =>
					{
						mi.IsEnabled = m_btn_new.IsEnabled;
					};
				}

				{
					MenuItem mi = null;
					cm.Items.Add(mi = new MenuItem() { InputGestureText = "Ctrl+X", IsEnabled = m_btn_cut.IsEnabled, Header = "Cu_t" });
					mi.Click += (a, b) => { WindowHelp.ClickButton(this.m_btn_cut); };

					m_btn_cut.IsEnabledChanged += (a, b) =>
					{
						mi.IsEnabled = m_btn_cut.IsEnabled;
					};
				}

				{
					MenuItem mi = null;
					cm.Items.Add(mi = new MenuItem() { InputGestureText = "Ctrl+C", IsEnabled = m_btn_copy.IsEnabled, Header = "_Copy" });
					mi.Click += (a, b) => { WindowHelp.ClickButton(this.m_btn_copy); };

					m_btn_copy.IsEnabledChanged += (a, b) =>
					{
						mi.IsEnabled = m_btn_copy.IsEnabled;
					};
				}

				{
					MenuItem mi = null;
					cm.Items.Add(mi = new MenuItem() { InputGestureText = "Ctrl+V", IsEnabled = m_btn_paste.IsEnabled, Header = "_Paste" });
					mi.Click += (a, b) => { WindowHelp.ClickButton(this.m_btn_paste); };

					m_btn_paste.IsEnabledChanged += (a, b) =>
					{
						mi.IsEnabled = m_btn_paste.IsEnabled;
					};
				}

				{
					MenuItem mi = null;
					cm.Items.Add(mi = new MenuItem() { InputGestureText = "Delete", IsEnabled = m_btn_delete.IsEnabled, Header = "_Delete" });
					mi.Click += (a, b) => { WindowHelp.ClickButton(this.m_btn_delete); };

					m_btn_delete.IsEnabledChanged += (a, b) =>
					{
						mi.IsEnabled = m_btn_delete.IsEnabled;
					};
				}

				{
					MenuItem mi = null;
					cm.Items.Add(mi = new MenuItem() { IsEnabled = m_btn_share.IsEnabled, Header = "_Share" });
					mi.Click += (a, b) => { WindowHelp.ClickButton(this.m_btn_share); };

					m_btn_share.IsEnabledChanged += (a, b) =>
					{
						mi.IsEnabled = m_btn_share.IsEnabled;
					};
				}

				fh_host = m_window.message_expander.Header as UIElement;
				if (fh_host != null)
				{
					var ubtn = WindowHelp.GetChildOfType<VaWPFTheming.LinkButton>(fh_host);
					if (ubtn != null)
					{
						MenuItem fh_host_menu = null;
						var cmd = ubtn.Command;
						cm.Items.Add(fh_host_menu = new MenuItem { InputGestureText = "Ctrl+Z", IsEnabled = true, Header = "_Undo Delete" });
						fh_host_menu.Command = cmd;
					}
				}

				cm.Items.Add(new Separator());

				{
					MenuItem mi = null;
					cm.Items.Add(mi = new MenuItem() { InputGestureText = "Ctrl+P", IsEnabled = m_btn_user_input.IsEnabled, Header = "_Preview Input Dialog" });
					mi.Click += (a, b) => { WindowHelp.ClickButton(this.m_btn_user_input); };

					m_btn_user_input.IsEnabledChanged += (a, b) =>
					{
						mi.IsEnabled = m_btn_user_input.IsEnabled;
					};
				}
			}

			return cm;
		}

		/// <summary>
		/// Commands are created on first use and wrap the same Execute and CanExecute pairs the
		/// buttons use.
		/// </summary>
		public ICommand CMD_MoveUp
		{
			get { return m_cmd_MoveUp ?? (m_cmd_MoveUp = new RelayCommand(this.CMD_MoveUp_Execute, this.CMD_MoveUp_CanExecute)); }
		}

		/// <summary>
		/// Moves the selected snippet before its visible predecessor and marks the file dirty.
		/// </summary>
		void CMD_MoveUp_Execute()
		{
			int cur_visible = m_list.SelectedIndex;

			if (cur_visible > 0)
			{
				Snippet what = m_list_items[cur_visible];
				Snippet where = m_list_items[cur_visible - 1];
				ReorderItems(what, where);
				CurrentFile.IsDirty = true;
			}
		}

		/// <summary>
		/// Requires the move button to be enabled, a writable file and focus inside the snippet
		/// grid; the other list commands use the same focus check.
		/// </summary>
		bool CMD_MoveUp_CanExecute()
		{
			return m_btn_move_up.IsEnabled && !IsReadOnlyFile && WindowHelp.ContainsFocus(m_window.snippets_grid, m_window);
		}

		public ICommand CMD_MoveDown
		{
			get { return m_cmd_MoveDown ?? (m_cmd_MoveDown = new RelayCommand(this.CMD_MoveDown_Execute, this.CMD_MoveDown_CanExecute)); }
		}

		void CMD_MoveDown_Execute()
		{
			int cur_visible = m_list.SelectedIndex;

			if (cur_visible >= 0 && cur_visible < m_list_items.Count - 1)
			{
				Snippet what = m_list_items[cur_visible];
				Snippet where = m_list_items[cur_visible + 1];
				ReorderItems(what, where);
				CurrentFile.IsDirty = true;
			}
		}

		bool CMD_MoveDown_CanExecute()
		{
			return m_btn_move_down.IsEnabled && !IsReadOnlyFile && WindowHelp.ContainsFocus(m_window.snippets_grid, m_window);
		}

		public ICommand CMD_Sort
		{
			get { return m_cmd_Sort ?? (m_cmd_Sort = new RelayCommand(this.CMD_Sort_Execute, this.CMD_Sort_CanExecute)); }
		}

		/// <summary>
		/// Sorts a copy by title and shortcut, then moves each sorted snippet into slot i. Trace:
		/// [C,A,B] gives [A,C,B] after moving A to slot 0, [A,B,C] after moving B to slot 1, and C
		/// already sits in slot 2. The file's list receives the same moves through ReorderItems,
		/// then the file is marked dirty.
		/// </summary>
		void CMD_Sort_Execute()
		{
			Snippet[] snipps = new Snippet[m_list_items.Count];
			// sort copy of collection
			for (int i = 0; i < m_list_items.Count; i++)
			{
				snipps[i] = m_list_items[i];
			}
			Array.Sort(snipps, SnippetComparers.TitleShortcut);

			for (int i = 0; i < snipps.Length; i++)
				ReorderItems(snipps[i], m_list_items[i]);

			CurrentFile.IsDirty = true;
		}

		bool CMD_Sort_CanExecute()
		{
			return m_btn_sort.Visibility == Visibility.Visible && m_btn_sort.IsEnabled && !IsReadOnlyFile && WindowHelp.ContainsFocus(m_window.snippets_grid, m_window);
		}

		public ICommand CMD_Delete
		{
			get { return m_cmd_Delete ?? (m_cmd_Delete = new RelayCommand(this.CMD_Delete_Execute, this.CMD_Delete_CanExecute)); }
		}

		/// <summary>
		/// Releases the RelayCommand behind an undo element's link and unhooks it from the link
		/// button.
		/// </summary>
		static void Undo_ElementCleanup( UIElement undelete_item)
		{
			LinkButton ubtn;
			RelayCommand cmd;

			if (undelete_item != null)
			{
				ubtn = WindowHelp.GetChildOfType<VaWPFTheming.LinkButton>(undelete_item);
				if (ubtn != null)
				{
					cmd = ubtn.Command as RelayCommand;
					if (cmd != null)
						cmd.Cleanup();
					ubtn.Command = null;
				}
			}
		}

		/// <summary>
		/// Adds an undo entry to the message expander: the newest entry is the header and older
		/// ones sit in the list below it. Each entry has a link and a Ctrl+Z key binding on the
		/// window that run undo_action, then remove the entry, hide empty parts, remove the binding
		/// and rebuild the list context menu.
		/// </summary>
		private void AddUndoCommand(string undo_name, string action_name, string user_message, Action undo_action, object content = null, Func<bool> can_execute = null)
		{
			var expander = m_window.message_expander;
			expander.Unloaded += msg_expander_Unloaded;
			var listbox = m_window.message_list;
			// The list is indented by the expander toggle width minus 1 so its items line up with
			// the header content.
			listbox.Padding = new Thickness(WindowHelp.GetExpanderToggleWidth(expander) - 1.0, 0.0, 0.0, 0.0);

			// creates header content
			StackPanel panel = new StackPanel() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(3.0, 0.0, 3.0, 0.0), Width = Double.NaN };

			var tb = new TextBlock() { Text = user_message, Opacity = 0.8, VerticalAlignment = VerticalAlignment.Center };
			panel.Children.Add(tb);

			if (content != null)
			{
				if (content is String)
				{
					tb = new TextBlock() { Text = content as string, Width = Double.NaN, Background = ThemeContext.FindResourceInMainWnd("ListViewBackgroundNormal") as Brush, Margin = new Thickness(3.0, 0.0, 3.0, 0.0) };
					var bd = new Border() { Child = tb, CornerRadius = new CornerRadius(1.0), BorderBrush = ThemeContext.FindResourceInMainWnd("VsPanelBorder") as Brush, Background = tb.Background, BorderThickness = new Thickness(1.0) };
					panel.Children.Add(bd);
				}
				else if (content is UIElement)
				{
					var bd = new Border() { Child = content as UIElement, CornerRadius = new CornerRadius(1.0), BorderBrush = ThemeContext.FindResourceInMainWnd("VsPanelBorder") as Brush, Background = ThemeContext.FindResourceInMainWnd("ListViewBackgroundNormal") as Brush, BorderThickness = new Thickness(1.0) };
					panel.Children.Add(bd);
				}
			}

			TextBlock tbx = new TextBlock() { Margin = new Thickness(5.0, 0.0, 0.0, 0.0), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };

			//-- undo_hlink
			LinkButton undo_hlink = new LinkButton() { Focusable = false };

			KeyBinding undo_keybinding = null;
			//-- command
			ICommand undo_cmd = new RelayCommand(
				() =>
				{
					if (m_after_cleanup || m_window == null)
						return;

					if (undo_action != null)
						undo_action();

					//--
					if (expander.Header == panel)
					{
						// When the header entry is undone, the last list item, the next most
						// recent, takes its place and its link text gets the Ctrl+Z hint back.
						if (listbox.Items.Count > 0)
						{
							UIElement last_item = listbox.Items[listbox.Items.Count - 1] as UIElement;
							listbox.Items.Remove(last_item);
							((ContentControl)WindowHelp.GetChildOfType<VaWPFTheming.LinkButton>(last_item)).Content = undo_name + " (Ctrl+Z)";
							Undo_ElementCleanup(expander.Header as UIElement);
							expander.Header = last_item;
						}
						else
						{
							Undo_ElementCleanup(expander.Header as UIElement);
							expander.Header = null;
						}
					}
					else
					{
						// An older entry undone from the list is just removed.
						Undo_ElementCleanup(panel);
						listbox.Items.Remove(panel);
					}


					if (listbox.Items.Count == 0)
					{
						listbox.Visibility = Visibility.Collapsed;
						expander.IsExpanded = false;
						WindowHelp.SetExpanderToggleVisibility(expander, false);
					}

					if (expander.Header == null)
					{
						expander.Visibility = Visibility.Collapsed;
					}

					//--
					m_window.InputBindings.Remove(undo_keybinding);
					//--

					m_list.ContextMenu = CreateContextMenuForSnippetList();
				},
				() =>
				{
					if (m_window == null)
						return false;

					if (can_execute != null)
						if (!can_execute())
							return false;

					// Ctrl+Z is active only while focus is in the snippet grid or the expander, or
					// nothing is selected; otherwise the binding's key is cleared so it no longer
					// matches Ctrl+Z, and the header link drops the shortcut from its text.
					var key_avail = WindowHelp.ContainsFocus(m_window.snippets_grid, m_window) || ContainsFocus(expander) || Current == null;

					if (!key_avail)
					{
						undo_keybinding.Key = Key.None;
						undo_keybinding.Modifiers = ModifierKeys.None;
					}
					else
					{
						undo_keybinding.Key = Key.Z;
						undo_keybinding.Modifiers = ModifierKeys.Control;
					}

					if (expander.Header == panel)
					{
						//--
						if (key_avail)
							((ContentControl)undo_hlink).Content = undo_name + " (Ctrl+Z)";
						else
							((ContentControl)undo_hlink).Content = action_name;
						//--
					}

					return true;
				});

			//--
			undo_keybinding = new KeyBinding(undo_cmd, Key.Z, ModifierKeys.Control);
			((ContentControl)undo_hlink).Content = undo_name + " (Ctrl+Z)";
			undo_hlink.Command = undo_cmd;
			tbx.Inlines.Add(undo_hlink);

			panel.Children.Add(tbx);


			// The binding sits on the window, so Ctrl+Z reaches it anywhere in the window, subject
			// to the CanExecute check.
			m_window.InputBindings.Add(undo_keybinding);

			panel.Children.Add(new ParentBindingHandler(m_window, undo_keybinding));

			var element_in_header = expander.Header as UIElement;
			// When an entry already fills the header, it moves to the end of the list with its
			// link showing action_name and the new entry takes the header; the list scrolls to the
			// end, after the Expanded event when it is collapsed.
			if (element_in_header != null)
			{
				// the most recent step is first in the stack, the oldest in the listbox
				expander.Header = panel;

				((ContentControl)WindowHelp.GetChildOfType<VaWPFTheming.LinkButton>(element_in_header)).Content = action_name;
				listbox.Items.Add(element_in_header);
				listbox.Items.MoveCurrentToLast();
				VaWPFTheming.Extensions.ScrollToItem(listbox, listbox.Items.CurrentItem);

				if (expander.IsExpanded)
				{
					var scroll_viewer = WindowHelp.GetChildOfType<ScrollViewer>(listbox);
					if (scroll_viewer != null)
						scroll_viewer.ScrollToEnd();
				}
				else
					expander.Expanded += this.msg_expander_Expanded;

				listbox.Visibility = Visibility.Visible;
				expander.Visibility = Visibility.Visible;
				WindowHelp.SetExpanderToggleVisibility(expander, true);
			}
			else
			{
				expander.Header = panel;
				expander.Visibility = Visibility.Visible;
				WindowHelp.SetExpanderToggleVisibility(expander, false);
			}
		}

		/// <summary>
		/// Detaches both expander handlers when the expander unloads.
		/// </summary>
		void msg_expander_Unloaded(object sender, RoutedEventArgs e)
		{
			((Expander) sender).Unloaded -= msg_expander_Unloaded;
			((Expander)sender).Expanded -= msg_expander_Expanded;
		}

		/// <summary>
		/// Scrolls the message list to its last item 5 ms after expanding, then stops and releases
		/// the timer.
		/// </summary>
		void msg_expander_Expanded(object sender, RoutedEventArgs e)
		{
			// the message may stack - wait another 5 milliseconds before scrolling to bottom
			DispatcherTimer timer = new DispatcherTimer();
			timer.Interval = TimeSpan.FromMilliseconds(5.0);

			EventHandler eh = null;

			eh = (s, ea) =>
			{
				var listbox = m_window.message_list;
				listbox.Items.MoveCurrentToLast();
				VaWPFTheming.Extensions.ScrollToItem(listbox, listbox.Items.CurrentItem);
				timer.Stop();
				timer.Tick -= eh;
				eh = null; // release
				timer = null; // release
			};
			//--

			timer.Tick += eh;
			timer.Start();
		}

		/// <summary>
		/// Deletes the selected snippets from both lists and marks the file dirty; when any were
		/// not in initial state, adds an undo entry that restores scope, language and filter,
		/// reinserts at the saved index and reselects. Afterwards selects the same position, or the
		/// last item when the end was deleted: deleting index 4 of 5 items leaves 4 and selects
		/// index 3.
		/// </summary>
		void CMD_Delete_Execute()
		{
			if (ThemeContext.MainWnd == null)
				return;

			int item_pos = m_list.SelectedIndex;

			if (item_pos >= 0 && item_pos < m_list_items.Count)
			{
				// remember the stack
				var lng_id = BranchNode;
				// BranchNode, the index of Current in the file's list, and the filter state are
				// captured before removal for the undo closure.
				var lng = SnippetLanguage;
				var scp = SnippetScope;
				var filter = FilterIndex;
				// the selected items will be removed, so take the copy before
				List<Snippet> valid_snippets = new List<Snippet>();

				using (m_list_items.IDisposableUpdate())
				{
					// GetSelectedSnippets returns a new array, so items can be removed from the
					// lists while looping over it.
					foreach (var snp in GetSelectedSnippets())
					{
						CurrentSnippets.Remove(snp);
						CurrentFile.IsDirty = true;
						m_list_items.Remove(snp);
						// Snippets in initial state are deleted without an undo entry.
						if (!snp.IsInitialState)
							valid_snippets.Add(snp);
					}
				}

				// A single snippet shows its own element in the message; several show only a
				// count.
				if (valid_snippets.Count == 1)
				{
					var snipp = valid_snippets[0];
					var ue = snipp.Get_UndoElement();
					ue.Width = double.NaN;
					ue.Background = ThemeContext.FindResourceInMainWnd("ListViewBackgroundNormal") as Brush;
					ue.Margin = new Thickness(3.0, 0.0, 3.0, 0.0);
					//--

					AddUndoCommand("Undo", "Undelete", "You deleted a snippet: ", () =>
					{
						if (m_after_cleanup || m_window == null || m_list == null)
							return;

						SetScopeLanguageFilter(scp, lng, filter); // revert the stack
						CurrentSnippets.SafeInsert(lng_id, snipp);
						m_list_items.Insert(Math.Max(0, m_list.SelectedIndex), snipp);
						m_list.SelectedItem = snipp;
						RefreshSnippetsList();
						ApplySortingAndEnsureVisibleIfNotLocked();
						m_list.ContextMenu = CreateContextMenuForSnippetList();
					}, content: ue); // ue is now part of UI, it will be returned to snipp.UIElement upon restoration
				}
				else if(valid_snippets.Count > 1)
				{
					AddUndoCommand("Undo", "Undelete", String.Format( "You deleted {0} snippets: ", valid_snippets.Count), () =>
					{
						if (m_after_cleanup || m_window == null || m_list == null)
							return;

						SetScopeLanguageFilter(scp, lng, filter); // revert the stack
						m_list.SelectedItems.Clear();
						//--
						using (m_list_items.IDisposableUpdate())
						{
							foreach (var snipp in valid_snippets)
							{
								// All snippets are reinserted at the same saved index and appended
								// to the shown list, then all are selected.
								CurrentSnippets.SafeInsert(lng_id, snipp);
								m_list_items.Add(snipp);
								m_list.SelectedItems.Add( snipp);
							}
						}
						//--
						RefreshSnippetsList();
						ApplySortingAndEnsureVisibleIfNotLocked();
						m_list.ContextMenu = CreateContextMenuForSnippetList();
					});
				}

				RefreshSnippetsList();
				m_list.ContextMenu = CreateContextMenuForSnippetList();

				// SET SELECTION: item count here is after removal - all selected items removed
				if (m_list_items.Count > 0)
				{
					if (item_pos < m_list_items.Count)
						// select the same place
						m_list.SelectedIndex = item_pos;
					else
						// otherwise select the last one
						m_list.SelectedIndex = m_list_items.Count - 1;
				}
				else
					m_list.SelectedIndex = -1;
			}
		}

		bool CMD_Delete_CanExecute()
		{
			return m_btn_delete.IsEnabled && !IsReadOnlyFile && WindowHelp.ContainsFocus(m_window.snippets_grid, m_window);
		}

		/// <summary>
		/// Sends the selected snippets as XML separated by blank lines to a share dialog found by
		/// reflection in an already loaded assembly whose name starts with a fixed prefix; when
		/// assembly, type or DoModal method is missing nothing happens, and exceptions are
		/// swallowed. The title is the single snippet's title, or its shortcut when the title is
		/// blank.
		/// </summary>
		void CMD_Share_Execute()
		{
			var sns = GetSelectedSnippets();

			if (sns != null && sns.Length > 0)
			//--
			{
				StringBuilder builder = new StringBuilder();
				foreach (var sn in sns)
				{
					if (builder.Length > 0)
						builder.AppendLine().AppendLine();
					builder.Append(sn.GetXML(Encoding.Unicode));
				}

				try
				{
					string title = null;
					if (sns.Length == 1)
					{
						title = sns[0].m_title;
						if (string.IsNullOrWhiteSpace(title))
							title = sns[0].m_shortcut;
					}

					var wih = new System.Windows.Interop.WindowInteropHelper(m_window);
					var vatools = System.AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.StartsWith("VaDebuggerTools", StringComparison.CurrentCultureIgnoreCase));
					var sharewithdlg = vatools?.GetType("VaOther.ShareWithDlg");
					var domodal = sharewithdlg?.GetMethod("DoModal");
					domodal?.Invoke(null, new object[] { (long)wih.Handle, title, null, builder.ToString(), 2, 4, null });
				}
				catch { }

				// The next EnsureVisibleSelection call skips scrolling.
				m_ignore_scroll_into_view++;
			}
		}

		bool CMD_Share_CanExecute()
		{
			return m_btn_share.IsEnabled && WindowHelp.ContainsFocus(m_window.snippets_grid, m_window);
		}

		public ICommand CMD_Cut
		{
			get { return m_cmd_Cut ?? (m_cmd_Cut = new RelayCommand(this.CMD_Cut_Execute, this.CMD_Cut_CanExecute)); }
		}

		/// <summary>
		/// Copy runs first so the XML is on the clipboard before Delete removes the snippets and
		/// adds its undo entry.
		/// </summary>
		void CMD_Cut_Execute()
		{
			if (CMD_Copy_CanExecute() && CMD_Delete_CanExecute())
			{
				CMD_Copy_Execute();
				CMD_Delete_Execute();
			}
		}

		bool CMD_Cut_CanExecute()
		{
			return CMD_Copy_CanExecute() && CMD_Delete_CanExecute();
		}

		public ICommand CMD_Copy
		{
			get { return m_cmd_Copy ?? (m_cmd_Copy = new RelayCommand(this.CMD_Copy_Execute, this.CMD_Copy_CanExecute)); }
		}

		/// <summary>
		/// Puts the selected snippets on the clipboard as XML separated by blank lines;
		/// ClipboardContentChanged then parses it back, which enables Paste. Clipboard failures are
		/// swallowed.
		/// </summary>
		void CMD_Copy_Execute()
		{
			var sns = GetSelectedSnippets();

			if (sns != null && sns.Length > 0)
			//--
			{
				StringBuilder builder = new StringBuilder();
				foreach (var sn in GetSelectedSnippets())
				{
					if (builder.Length > 0)
						builder.AppendLine().AppendLine();
					builder.Append(sn.GetXML(Encoding.Unicode));
				}
				try
				{
					System.Windows.Forms.Clipboard.SetText(builder.ToString(), System.Windows.Forms.TextDataFormat.UnicodeText);
				}
				catch { }
				m_ignore_scroll_into_view++;
			}
		}

		bool CMD_Copy_CanExecute()
		{
			return m_btn_copy.IsEnabled && WindowHelp.ContainsFocus(m_window.snippets_grid, m_window);
		}

		public ICommand CMD_Paste
		{
			get { return m_cmd_Paste ?? (m_cmd_Paste = new RelayCommand(this.CMD_Paste_Execute, this.CMD_Paste_CanExecute)); }
		}

		private bool m_pattern_selected = false;

		/// <summary>
		/// Inserts a duplicate of each parsed clipboard snippet, switching to a filter that accepts
		/// them when the current one does not; each copy is set to the current language, marked
		/// pasted, inserted in both lists and selected. Sorting is locked until the end, so
		/// ordering runs once without centring.
		/// </summary>
		void CMD_Paste_Execute()
		{
			if (m_clipboard_snippets != null && m_clipboard_snippets.Count > 0)
			//--
			{
				using (m_apply_sorting_switch.CreateLock())
				{
					m_apply_sorting_switch.Options["center"] = false;

					if (SnippetFilter == null || !SnippetFilter.AppliesTo(m_clipboard_snippets, true))
					{
						int filter_id = Snippet.FindFilter(m_filters, m_clipboard_snippets, true);
						if (filter_id >= 0)
							FilterIndex = filter_id;
					}

					m_list.SelectedItems.Clear();

					foreach (var snp in m_clipboard_snippets)
					{
						var dup = snp.Duplicate;
						if (dup != null)
						{
							dup.IsPasted = true;
							dup.LanguageId = SnippetLanguage;

							if (SnippetFilter != null)
							{
								// The copy goes one after the filter's reference position; a
								// result of -1 puts it first.
								int pos = SnippetFilter.IndexOf(CurrentSnippets, dup);
								CurrentSnippets.Insert(pos + 1, dup);

								pos = SnippetFilter.LastIndexOf(m_list_items, dup);
								m_list_items.Insert(pos + 1, dup);
							}
							else
							{
								CurrentSnippets.Add(dup);
								m_list_items.Insert(Math.Max(0, m_list.SelectedIndex), dup);
							}

							CurrentFile.IsDirty = true;
							m_list.SelectedItems.Add(dup);
						}
					}
				}
				RefreshSnippetsList();
				this.FocusCurrent();
			}
		}

		bool CMD_Paste_CanExecute()
		{
			return this.m_btn_paste.IsEnabled && !IsReadOnlyFile && (WindowHelp.ContainsFocus(m_window.snippets_grid, m_window) || Current == null);
		}

		public ICommand CMD_New
		{
			get { return m_cmd_New ?? (m_cmd_New = new RelayCommand(this.CMD_New_Execute, this.CMD_New_CanExecute)); }
		}

		/// <summary>
		/// Creates a snippet through the current filter, marks it new, inserts it before Current in
		/// the file (at 0 when Current is not there) and after the filter's reference position in
		/// the shown list, then selects it, marks the file dirty and re-sorts unless locked.
		/// </summary>
		void CMD_New_Execute()
		{
			Snippet snipp = SnippetFilter != null ? SnippetFilter.CreateNewSnippet(this, SnippetLanguage) : null;
			if (snipp != null)
			{
				snipp.IsNew = true;
				CurrentSnippets.Insert(Math.Max(0, CurrentSnippets.IndexOf(Current)), snipp);
				CurrentFile.IsDirty = true;

				if (SnippetFilter != null)
				{
					int pos = SnippetFilter.LastIndexOf(m_list_items, snipp); // item will be inserted one step after.
					m_list_items.Insert(pos + 1, snipp);
				}
				else
					m_list_items.Insert(Math.Max(0, m_list.SelectedIndex), snipp);

				m_list.SelectedItem = snipp;
				RefreshSnippetsList();
				ApplySortingAndEnsureVisibleIfNotLocked();
			}
		}

		bool CMD_New_CanExecute()
		{
			return m_btn_new.IsEnabled && !IsReadOnlyFile;
		}

		public ICommand CMD_TE_InsertKeyword
		{
			get { return m_cmd_TE_InsertKeyword ?? (m_cmd_TE_InsertKeyword = new RelayCommand(this.CMD_TE_InsertKeyword_Execute, this.CMD_TE_InsertKeyword_CanExecute)); }
		}

		/// <summary>
		/// Focuses the code editor first so the chosen reserved string goes there, then opens the
		/// menu below the toggle. On close the toggle is unchecked, unless the closing click was on
		/// the toggle itself with the left button down, in which case that click toggles it.
		/// </summary>
		void CMD_TE_InsertKeyword_Execute()
		{
			m_code_src.Focus();
			var cm = ReservedString.GetContextMenu(InsetKeywordItem_Click, EnabledReservedStrings);
			cm.PlacementTarget = m_btn_insert_keyword;
			cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			RoutedEventHandler reh = null;
			reh = (o, e) =>
			{
				if (!m_btn_insert_keyword.IsMouseOver || Mouse.LeftButton != MouseButtonState.Pressed)
					m_btn_insert_keyword.IsChecked = false;
				cm.Closed -= reh;
				reh = null;
				cm = null;
			};
			//--
			cm.Closed += reh;
			cm.IsOpen = true;
		}

		bool CMD_TE_InsertKeyword_CanExecute()
		{
			return m_btn_insert_keyword.IsEnabled && !IsReadOnlyFile && ContainsFocus(m_code_src);
		}

		public ICommand CMD_TE_Undo
		{
			get { return m_cmd_TE_Undo ?? (m_cmd_TE_Undo = new RelayCommand(this.CMD_TE_Undo_Execute, this.CMD_TE_Undo_CanExecute)); }
		}

		void CMD_TE_Undo_Execute()
		{
			if (m_code_src.CanUndo)
				m_code_src.Undo();
		}

		bool CMD_TE_Undo_CanExecute()
		{
			return m_btn_code_undo.IsEnabled && !IsReadOnlyFile && m_code_src.CanUndo && ContainsFocus(m_code_src);
		}

		public ICommand CMD_TE_Redo
		{
			get { return m_cmd_TE_Redo ?? (m_cmd_TE_Redo = new RelayCommand(this.CMD_TE_Redo_Execute, this.CMD_TE_Redo_CanExecute)); }
		}

		void CMD_TE_Redo_Execute()
		{
			if (m_code_src.CanRedo)
				m_code_src.Redo();
		}

		bool CMD_TE_Redo_CanExecute()
		{
			return m_btn_code_redo.IsEnabled && !IsReadOnlyFile && m_code_src.CanRedo && ContainsFocus(m_code_src);
		}

		public ICommand CMD_UserInputPreview
		{
			get { return m_cmd_UserInputPreview ?? (m_cmd_UserInputPreview = new RelayCommand(this.CMD_UserInputPreview_Execute, this.CMD_UserInputPreview_CanExecute)); }
		}

		/// <summary>
		/// Collects user-input placeholders from the current code, keyed by name with the first
		/// default found, and shows them in a modal preview dialog owned by the main window.
		/// Example: "$name=abc$" gives name "name" with default "abc", and "$x$" gives "x" with an
		/// empty default. A message is shown when nothing is selected or the code has no user
		/// input.
		/// </summary>
		void CMD_UserInputPreview_Execute()
		{
			if (Current == null)
			{
				MessageCenter.ShowError("No VA snippet selected.", (MessageBoxButton.OK));
				return;
			}

			List<Placeholder> userInputPhs = new List<Placeholder>();
			Placeholder.FindDollarEnclosed(Current.Code, 0,
				(ph) =>
				{
					if (ph.isUserKW)
						userInputPhs.Add(ph);
					return false;
				}, false
			);

			Dictionary<string, string> uInputPhs = new Dictionary<string, string>();
			foreach (Placeholder ph in userInputPhs)
			{
				// Index+1 and Length-2 drop the enclosing dollar signs; the first '=' separates
				// the name from the default.
				string inner = Current.Code.Substring(ph.Index + 1, ph.Length - 2);
				int ch = inner.IndexOf('=');
				string name = ch >= 0 ? inner.Substring(0, ch) : inner;
				if (!uInputPhs.ContainsKey(name))
				{
					string value = ch >= 0 ? inner.Substring(ch + 1) : String.Empty;
					uInputPhs.Add(name, value);
				}
			}

			if (uInputPhs.Count == 0)
			{
				MessageCenter.ShowError("No user input in VA snippet.", (MessageBoxButton.OK));
				return;
			}

			var snipp_user_input = new UserInputWindow();

			snipp_user_input.SetSnippetTitle(Current.Title);
			foreach (var uin in uInputPhs)
			{
				// Arguments are added only while the dialog accepts more.
				if (snipp_user_input.CanAddArgument)
					snipp_user_input.AddArgument(uin.Key, uin.Value);
			}

			snipp_user_input.SetSnippetCode(Current.Code, SnippetLanguage);

			snipp_user_input.Owner = m_window;
			snipp_user_input.ShowDialog();
			snipp_user_input.Owner = null;
		}

		bool CMD_UserInputPreview_CanExecute()
		{
			return m_btn_user_input.IsEnabled;
		}

		/// <summary>
		/// Languages loaded for the current scope, in dictionary key order; null when the scope has
		/// no files.
		/// </summary>
		internal Snippet.Language[] GetAvailableLanguages()
		{
			int scope = (int)SnippetScope;
			if (scope < m_snippet_files.Count)
			{
				if (m_snippet_files[scope].Count > 0)
				{
					Snippet.Language[] result = new Snippet.Language[m_snippet_files[scope].Count];
					m_snippet_files[scope].Keys.CopyTo(result, 0);
					return result;
				}
			}
			return null;
		}

		/// <summary>
		/// Position in m_filters, which equals the type combo index, or -1; only the exact runtime
		/// type matches, not subclasses.
		/// </summary>
		internal int GetFilterIndex(Type type)
		{
			int filt_id = 0;
			foreach (var flt in m_filters)
			{
				if (flt != null)
					if (flt.GetType().Equals(type))
						return filt_id;
				filt_id++;
			}
			return -1;
		}
		internal int GetFilterIndex(string name)
		{
			int filt_id = 0;
			foreach (var flt in m_filters)
			{
				if (flt != null)
					if (flt.Name == name)
						return filt_id;
				filt_id++;
			}
			return -1;
		}

		/// <summary>
		/// Unlike the Type overload, this matches subclasses and interfaces too.
		/// </summary>
		internal int GetFilterIndex<TSnippetFilter>()
		{
			int c = 0;
			foreach (var filt in m_filters)
			{
				if (filt is TSnippetFilter)
					return c;
				c++;
			}
			return -1;
		}
		/// <summary>
		/// Selects the filter if found; the combo change then goes through
		/// ComboBox_SelectionChanged.
		/// </summary>
		internal bool SetFilter(Type type)
		{
			int filt_id = GetFilterIndex(type);

			if (filt_id >= 0)
				FilterIndex = filt_id;

			return filt_id >= 0;
		}

		internal bool SetFilter(string name)
		{
			int filt_id = GetFilterIndex(name);

			if (filt_id >= 0)
				FilterIndex = filt_id;

			return filt_id >= 0;
		}

		/// <summary>
		/// Keyboard focus moves to the selected item's container only once containers are
		/// generated; otherwise ItemContainerGenerator_StatusChanged can do it later.
		/// </summary>
		internal void FocusCurrent()
		{
			if (m_list != null)
				//--
				if (m_list.SelectedIndex >= 0)
				//--
				{
					var ig = m_list.ItemContainerGenerator;
					if (ig != null)
						if (ig.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
						{
							ListBoxItem item = ig.ContainerFromIndex(m_list.SelectedIndex) as ListBoxItem;
							if (item != null)
								Keyboard.Focus(item);
						}
				}
		}

		internal bool FilterIs<TSnippetFilter>()
		{
			return SnippetFilter is TSnippetFilter;
		}

		/// <summary>
		/// The setter assigns only a different index, so an unchanged value raises no
		/// SelectionChanged.
		/// </summary>
		internal int FilterIndex
		{
			get
			{
				if (m_type_cb != null)
				{
					return m_type_cb.SelectedIndex;
				}
				return -1;
			}
			set
			{
				if (m_type_cb != null)
				{
					if (m_type_cb.SelectedIndex != value)
						m_type_cb.SelectedIndex = value;
				}
			}
		}

		/// <summary>
		/// Null when there are no filters or no valid selection.
		/// </summary>
		internal SnippetFilter SnippetFilter
		{
			get
			{
				if (m_filters == null || m_filters.Count == 0)
					//-- return null if m_filters is empty or unintialized
					return null;

				if (m_type_cb != null)
				{
					if (m_type_cb.SelectedIndex >= 0 && m_type_cb.SelectedIndex < m_filters.Count)
						return m_filters[m_type_cb.SelectedIndex];
				}

				return null;
			}
		}

		/// <summary>
		/// Stores the colour choice as a string: the brush text for the Custom entry, otherwise the
		/// selected index.
		/// </summary>
		private string HighlightColor
		{
			get
			{
				NamedBrush nb = m_window.cb_colors.SelectedItem as NamedBrush;
				if (nb == null)
					return "0"; // "Default"

				if (nb.Name == "Custom" && nb.Brush != null)
					return nb.Brush.ToString();
				return Math.Max(0, m_window.cb_colors.SelectedIndex).ToString(); // preferable, better than name

			}

			// Accepts either an index or a colour string. A colour creates or updates a Custom
			// entry at position 0. When the combo holds at most that one entry it is filled with
			// Default, None and ten named colours chosen for a dark or light editor. A valid index
			// is selected; anything else selects 0, which is Custom after a colour and Default
			// otherwise.
			set
			{
				object hicol = null;
				if (!String.IsNullOrWhiteSpace(value))
				{
					int index;
					if (Int32.TryParse(value, out index))
					{
						hicol = index;
					}
					else
					{
						try
						{
							hicol = (Color)ColorConverter.ConvertFromString(value);
						}
						catch { }
					}
				}

				if (hicol != null && hicol is Color)
				{
					if (m_window.cb_colors.Items.Count > 0)
					{
						var nb = m_window.cb_colors.Items[0] as NamedBrush;
						if (nb != null && nb.Name == "Custom")
							nb.Brush = new SolidColorBrush((Color)hicol);
						else
							m_window.cb_colors.Items.Insert(0, new NamedBrush() { Name = "Custom", Brush = new SolidColorBrush((Color)hicol) });
					}
					else
					{
						m_window.cb_colors.Items.Add(new NamedBrush() { Name = "Custom", Brush = new SolidColorBrush((Color)hicol) });
					}
				}

				if (m_window.cb_colors.Items.Count <= 1)
				{
					bool dark = AvalonEditHandler.EditorColors.IsDarkEditor;
					m_window.cb_colors.Items.Add(new NamedBrush() { Name = "Default", Brush = new SolidColorBrush(dark ? Color.FromArgb(0xff, 0x41, 0x41, 0x00) : Color.FromArgb(0xff, 0xe0, 0xff, 0xff)) });
					m_window.cb_colors.Items.Add(new NamedBrush() { Name = "None", Brush = null });
					//--
					string[] bg_colors = (dark ? "Maroon;SaddleBrown;Olive;DarkGreen;SeaGreen;DarkCyan;SteelBlue;Navy;DarkSlateBlue;DarkMagenta"
							: "LightSalmon;PeachPuff;Yellow;Chartreuse;Aquamarine;Cyan;DeepSkyBlue;DodgerBlue;BlueViolet;Magenta").Split(';');

					System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex("[A-Z]");
					ColorConverter cc = new ColorConverter();

					foreach(var name in bg_colors)
					{
						object co = cc.ConvertFromInvariantString(name);
						if (co is Color)
						{
							// Display names get a space before each inner capital, so
							// "SaddleBrown" becomes "Saddle Brown".
							string grname = rx.Replace(name, (m) =>
							{
								return " " + m.Value;
							}).Trim();

							m_window.cb_colors.Items.Add(new NamedBrush() { Name = grname, Brush = new SolidColorBrush((Color)co) });
						}
					}
				}

				// "3" selects index 3 when it exists; a parsed colour is not an int and falls to
				// index 0.
				if (hicol is int && (int)hicol >= 0 && (int)hicol < m_window.cb_colors.Items.Count)
				{
					m_window.cb_colors.SelectedIndex = (int)hicol;
				}
				else
				{
					m_window.cb_colors.SelectedIndex = 0; // "Default"
				}
			}
		}

		/// <summary>
		/// The scope is the combo index; a missing or disabled combo counts as Private.
		/// </summary>
		internal Snippet.Scope SnippetScope
		{
			get
			{
				if (m_scope_cb != null && m_scope_cb.IsEnabled)
					return (Snippet.Scope) m_scope_cb.SelectedIndex;
				else
					return Snippet.Scope.Private;
			}

			set
			{
				if (m_scope_cb != null)
				{
					if (m_scope_cb.SelectedIndex != (int) value)
						m_scope_cb.SelectedIndex = (int) value;
				}
			}
		}

		/// <summary>
		/// The getter maps the selected language name back to a language, Cpp when there is no
		/// combo. The setter fills an empty combo from the current scope's files, marking files
		/// without write access with an extra note, and selects the entry that maps to value.
		/// </summary>
		internal Snippet.Language SnippetLanguage
		{
			get
			{
				if (m_language_cb != null)
				{
					return Snippet.LanguageByName(m_language_cb.SelectedItem);
				}
				return Snippet.Language.Cpp;
			}
			set
			{
				if (m_language_cb != null)
				{
					if (m_language_cb.Items.Count == 0)
					{
						foreach (var lng in m_snippet_files[(int) SnippetScope].Keys)
						{
							if (m_snippet_files[(int) SnippetScope][lng].IsWritable)
								m_language_cb.Items.Add(Snippet.GetLanguageName(lng));
							else
								m_language_cb.Items.Add(Snippet.GetLanguageName(lng) + " " + Constants.NoWritePerimissionText);
						}
					}

					foreach (var item in m_language_cb.Items)
					{
						if (value == Snippet.LanguageByName(item))
						{
							if (m_language_cb.SelectedItem != item)
							{
								m_language_cb.SelectedItem = item;
							}
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// Common handler for the scope, language and type combos: raises PropertyChanged and
		/// reapplies settings unless SetScopeLanguageFilter is in progress. A scope change empties
		/// the language list and refills it for the new scope while keeping the chosen language,
		/// and clears the active filter so the list is rebuilt.
		/// </summary>
		private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (m_window == null)
				return;

			// Ignores changes before the window has finished initialising.
			if (!m_window.IsInitialized)
				return;

			if (sender == m_language_cb)
			{
				OnPropertyChanged("SnippetLanguage");
			}
			else if (sender == m_scope_cb)
			{
				var lng = SnippetLanguage;
				m_language_cb.Items.Clear();
				// update m_language_cb.Items and
				if (!m_setting_scope_lang_type)
					SnippetLanguage = lng;

				m_active_snippet_filter = null;
				OnPropertyChanged("SnippetScope");
			}
			else if (sender == m_type_cb)
			{
				OnPropertyChanged("SnippetFilter");
			}
			if (!m_setting_scope_lang_type)
				ApplyCurrentSettings();
		}

		/// <summary>
		/// After a code edit: recomputes user-input availability asynchronously, refreshes undo and
		/// redo buttons and special-shortcut editability, and re-highlights search matches in the
		/// code when the search targets code.
		/// </summary>
		void m_code_src_TextChanged(object sender, EventArgs e)
		{
			if (m_after_cleanup)
				return;

			m_btn_user_input.IsEnabled = false;

			if (Current != null)
				Current.IsUserInputAsync_(m_window.Dispatcher, (enable) => { if (m_after_cleanup || m_btn_user_input == null) return; m_btn_user_input.IsEnabled = enable; });

			m_btn_code_redo.IsEnabled = m_code_src.CanRedo && ContainsFocus(m_code_src);
			m_btn_code_undo.IsEnabled = m_code_src.CanUndo && ContainsFocus(m_code_src);

			// Same conditions ApplySnippetToUI uses for the special shortcut, recomputed on every
			// code edit.
			m_special_shortcut_src.IsReadOnly = IsReadOnlyFile || Current == null || !Current.CanEditShortcut || !Current.IsWithSelected;

			if (SnippetFilter is SF_Searching && Current != null && Current != SNIPPET_LIST)
			{
				var filter = SnippetFilter as SF_Searching;
				if (filter != null && !filter.IsTargetInUse(SF_Searching.Target.Code))
				{
					m_editor_handler.UpdateHLRanges();
					return;
				}
				var nb = m_window.cb_colors.SelectedItem as NamedBrush;
				Brush brush = nb == null ? null : nb.Brush;
				m_editor_handler.UpdateHLRanges(filter, highlight: brush);
			}
		}

		/// <summary>
		/// Description edits go straight into the current snippet without filtering.
		/// </summary>
		void description_src_TextChanged(object sender, EventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (Current != null)
			{
				Current.Description = (sender as TextBox).Text;
			}
		}

		/// <summary>
		/// Removes characters a field may not hold and keeps the caret next to the same text:
		/// shortcuts lose leading digits, whitespace and colons, special shortcuts whitespace and
		/// colons, titles colons. Matches are removed from last to first so earlier indices stay
		/// valid, and the caret moves left by the removed part before it. Returns true when
		/// anything was removed.
		/// </summary>
		bool CheckTextBoxText(ref string tb_text, ref int caret_pos /*by reference because it will change*/, TextBox tb)
		{
			string reg_exp;

			if (tb == this.m_shortcut_src)
			{
				// Without multiline mode ^ anchors only at the start of the whole text, so only
				// leading digits are removed.
				reg_exp = @"^\d+|\s+|[:]+";
			}
			else
				if (tb == this.m_special_shortcut_src)
			{
				reg_exp = @"\s+|[:]+";
			}
			else
				if (tb == this.m_title_src)
			{
				reg_exp = @"[:]+";
			}
			else
				return false;

			// iterate by array field
			int caret_offset = caret_pos;
			int occurs = 0;

			if (reg_exp != null)
			{
				var all_matches = System.Text.RegularExpressions.Regex.Matches(tb_text, reg_exp);
				// Trace for shortcut "ab:c d" with caret 6: the space at 4 moves the caret to 5,
				// the colon at 2 moves it to 4, leaving "abcd" with caret 4.
				for (int i = all_matches.Count - 1; i >= 0; i--)
				{
					var match = all_matches[i];

					if (match.Index < caret_offset)
					{
						int delta_start = match.Index;
						int delta_end = Math.Min(caret_offset, match.Index + match.Length);
						int offset = delta_end - delta_start;
						caret_offset -= offset;
					}
					++occurs;
					tb_text = tb_text.Remove(match.Index, match.Length);
				}
			}

			if (caret_offset < 0)
				caret_offset = 0;
			if (caret_offset > tb_text.Length)
				caret_offset = tb_text.Length;

			caret_pos = caret_offset;

			return occurs > 0;
		}

		/// <summary>
		/// Refuses a colon, and a digit typed at the very start, with a short red blink; text
		/// arriving any other way is filtered in the TextChanged handler.
		/// </summary>
		void shortcut_src_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if (m_after_cleanup)
				return;

			var sndr = sender as TextBox;
			if (sndr == null)
				return;

			if (sndr.IsReadOnly)
				return;
			if (String.IsNullOrEmpty(e.Text))
				return;

			if (e.Text == ":" || (sndr.SelectionStart == 0 && Char.IsDigit(e.Text[0])))
			{
				// circle red
				RedAdorner.BlinkElement(sndr, 200, 1);
				e.Handled = true;
				return;
			}
		}
		/// <summary>
		/// Filters the text, writes it back with the handler detached so the write does not
		/// re-enter, restores the caret, then stores the text as the current shortcut.
		/// </summary>
		void shortcut_src_TextChanged(object sender, EventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (Current != null)
			{
				var tb = sender as TextBox;
				string shortcut = tb.Text;
				int cursor_pos = tb.SelectionStart;

				if (CheckTextBoxText(ref shortcut, ref cursor_pos, tb))
				{
					// only if some char removed
					RedAdorner.BlinkElement(tb, 200, 1);

					try
					{
						tb.TextChanged -= shortcut_src_TextChanged;
						if (String.Compare(tb.Text, shortcut) != 0)
							tb.Text = shortcut;
						tb.SelectionStart = cursor_pos;
					}
					finally
					{
						tb.TextChanged += shortcut_src_TextChanged;
					}
				}
				if (Current != null)
					Current.Shortcut = tb.Text;
			}
		}

		void special_shortcut_src_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if (m_after_cleanup)
				return;

			var sndr = sender as TextBox;
			if (sndr == null)
				return;

			if (sndr.IsReadOnly)
				return;

			if (e.Text == ":")
			{
				// circle red
				RedAdorner.BlinkElement(sndr, 200, 1);
				e.Handled = true;
				return;
			}
		}

		/// <summary>
		/// Keeps a single character: after filtering, longer text is cut to the character before
		/// the caret, or the first one when the caret is at 0. Example: text "xy" with the caret at
		/// 2 leaves "y".
		/// </summary>
		void special_shortcut_src_TextChanged(object sender, EventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (Current != null)
			{
				var tb = sender as TextBox;
				string spshortcut = tb.Text;
				int cursor_pos = tb.SelectionStart;
				bool changed = CheckTextBoxText(ref spshortcut, ref cursor_pos, tb);

				if (changed || spshortcut.Length > 1)
				{
					if (changed) // incorrect chars removed
						RedAdorner.BlinkElement(tb, 200, 1);

					if (spshortcut.Length > 1) // try to make a valid string of len == 1
					{
						if (cursor_pos == 0)
							spshortcut = new string(spshortcut[0], 1);
						else
							spshortcut = new string(spshortcut[cursor_pos - 1], 1);
					}

					try
					{
						tb.TextChanged -= special_shortcut_src_TextChanged;
						if (String.Compare(tb.Text, spshortcut) != 0)
							tb.Text = spshortcut;
						// The caret goes after the single character.
						tb.SelectionStart = 1;
					}
					finally
					{
						tb.TextChanged += special_shortcut_src_TextChanged;
					}
				}
				if (Current != null)
					Current.SpecialShortcut = tb.Text;
			}
		}

		/// <summary>
		/// Only the colon is refused in titles.
		/// </summary>
		void title_src_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			if (m_after_cleanup)
				return;

			var sndr = sender as TextBox;
			if (sndr == null)
				return;

			if (sndr.IsReadOnly)
				return;

			if (e.Text == ":")
			{
				// circle red
				RedAdorner.BlinkElement(sndr, 200, 1);
				e.Handled = true;
				return;
			}
		}
		/// <summary>
		/// Same steps as shortcut_src_TextChanged, with colons as the only removed characters,
		/// storing the result as the current title.
		/// </summary>
		void title_src_TextChanged(object sender, EventArgs e)
		{
			if (m_after_cleanup)
				return;

			if (Current != null)
			{
				var tb = sender as HLTextBox;
				string title = tb.Text;
				int cursor_pos = tb.SelectionStart;

				if (CheckTextBoxText(ref title, ref cursor_pos, tb))
				{
					// only if some char removed
					RedAdorner.BlinkElement(tb, 200, 1);

					try
					{
						tb.TextChanged -= title_src_TextChanged;
						if (String.Compare(tb.Text, title) != 0)
							tb.Text = title;
						tb.SelectionStart = cursor_pos;
					}
					finally
					{
						tb.TextChanged += title_src_TextChanged;
					}
				}

				if (Current != null)
					Current.Title = tb.Text;
			}
		}
	}
}
