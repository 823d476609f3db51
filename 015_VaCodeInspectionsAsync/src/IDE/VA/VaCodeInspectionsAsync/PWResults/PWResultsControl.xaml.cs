/*
 * Handles selection, navigation and actions for a grouped results ListView of quick fixes. Mouse
 * handlers support plain click, Ctrl-toggle, Shift-range and drag-select with one-row-per-event
 * autoscroll at the edges. They share the anchor and drag fields, and SelectRange reads them to
 * turn an anchor and a target row into a contiguous block in display order. Keyboard handlers move
 * between rows and group headers, and GotoNeighbour steps through the filtered view with
 * wrap-around. Applying fixes collects ids on the UI thread, fetches details from the server on
 * the thread pool, rebuilds and applies the fixes back on the dispatcher, then reports the result
 * on the thread pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using TelvoVan.VaCodeInspections.Controls;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer;
using TelvoVan.VaCodeInspections.ViewModels;

namespace TelvoVan.VaCodeInspections.PW
{
	internal partial class PWResultsControl : UserControl, IPWStatusBarContent, IPWResultsCommands
	{
		/// <summary>
		/// The callback returns true or false to force a group's state, or null to leave it alone.
		/// The children are copied to a list first, because expanding or collapsing can change the
		/// visual tree being walked.
		/// </summary>
		private void ApplyBulkExpansion(Func<GroupItem, bool?> expanded)
		{
			_restoringExpansion = true;
			try
			{
				foreach (var child in FindVisualChildren<GroupItem>(resultsListView).ToList())
				{
					var expander = FindVisualChild<Expander>(child);
					if (expander == null)
						continue;

					bool? want = expanded(child);
					if (want.HasValue && expander.IsExpanded != want.Value)
						SetExpanded(expander, want.Value);
				}
			}
			finally
			{
				// Cleared in finally, so the flag never stays set if SetExpanded throws partway
				// through the groups.
				_restoringExpansion = false;
			}
		}

		private void ChkDragSelect_Changed(object sender, RoutedEventArgs e)
		{
			// Changes raised before the control is initialized are ignored. After that, the choice
			// is stored as 1 or 0 under DragSelect.
			if (!_initialized)
				return;

			_dragSelect = chkDragSelect.IsChecked;
			_config.SetInt("DragSelect", _dragSelect ? 1 : 0);
		}

		// ctrl-click toggles single rows, shift-click ranges from the anchor;
		// a plain press arms a possible drag.
		private void ResultsListView_PreviewMouseLeftButtonDown(
			object sender,
			MouseButtonEventArgs e)
		{
			// Every press starts from a clean state, so a drag whose button-up was missed cannot
			// carry over into this click.
			_pressedOnRow = false;
			EndDrag();

			// double-click is left to the listview
			if (e.ClickCount > 1)
				return;

			var row = RowAt(e.GetPosition(resultsListView));
			if (row == null)
				return;

			var keys = Keyboard.Modifiers;
			// Modifiers are compared exactly, so combinations such as Ctrl+Shift reach the final
			// else and are left unhandled for the ListView.
			if (keys == ModifierKeys.Shift)
				SelectRange(row);
			else if (keys == ModifierKeys.Control)
			{
				// Toggles the clicked row in a copy of the selection: it is removed if present,
				// otherwise added. The anchor moves to the row even when the click deselects it.
				var next = resultsListView.SelectedItems.OfType<QuickFixViewModel>().ToList();
				if (!next.Remove(row))
					next.Add(row);

				resultsListView.SelectItems(next);
				_selAnchor = row;
			}
			else if (keys == ModifierKeys.None)
			{
				resultsListView.SelectItems(new[] { row });
				_selAnchor = row;
				// Only a plain press records the start point and arms a drag. The move handler
				// checks _pressedOnRow, so Ctrl and Shift clicks never start a drag.
				_dragStart = e.GetPosition(resultsListView);
				_pressedOnRow = true;
			}
			else
			{
				return;
			}

			// keyboard focus follows the clicked row
			FocusRow(row);
			// Marking the event handled keeps the ListView's own click selection from replacing
			// the selection set above.
			e.Handled = true;
		}

		private void ResultsListView_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (!_dragSelect || !_pressedOnRow || e.LeftButton != MouseButtonState.Pressed)
				return;

			Point pos = e.GetPosition(resultsListView);
			if (!_dragging)
			{
				// The drag starts once the pointer has moved at least the system minimum along
				// either axis. For example, with a minimum of 4, moving 3 pixels each way keeps
				// waiting.
				if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
					Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
					return;

				_dragging = true;
				// The row order is snapshotted for the whole drag so indices stay stable.
				// Capturing the mouse keeps move events arriving after the pointer leaves the
				// list, which the edge checks below need.
				_dragOrder = DisplayedRows();
				_dragLast = _selAnchor;
				resultsListView.CaptureMouse();
			}

			// Above or below the list, the selection grows one row per move event in that
			// direction. Inside the list, it extends to the row under the pointer.
			if (pos.Y < 0)
				StepDrag(-1);
			else if (pos.Y > resultsListView.ActualHeight)
				StepDrag(+1);
			else
				ExtendDragTo(pos);
		}

		private void ExtendDragTo(Point pos)
		{
			var row = RowAt(pos);
			// Returns early over headers or blank space (no row) and while the pointer stays on
			// the same row, so the selection is not rebuilt on every move.
			if (row == null || row == _dragLast)
				return;

			_dragLast = row;
			SelectRange(row);
		}

		// autoscrolling edge: step one row per mouse event
		private void StepDrag(int direction)
		{
			if (_dragOrder == null || _dragLast == null)
				return;

			// Stops if the last row is missing from the snapshot. Stepping past the first or last
			// row does nothing, with no wrap-around.
			int i = _dragOrder.IndexOf(_dragLast);
			if (i < 0)
				return;

			int next = i + direction;
			if (next < 0 || next >= _dragOrder.Count)
				return;

			_dragLast = _dragOrder[next];
			SelectRange(_dragLast);
			resultsListView.ScrollIntoView(_dragLast);
		}

		private void ResultsListView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_pressedOnRow = false;
			if (!_dragging)
				return;

			// the drag's range is authoritative
			if (_dragRange != null && resultsListView.SelectedItems.Count != _dragRange.Count)
				resultsListView.SelectItems(_dragRange);

			EndDrag();
			e.Handled = true;
		}

		private void EndDrag()
		{
			// Clearing _dragOrder makes later range selections use a fresh DisplayedRows list
			// instead of the drag snapshot.
			if (!_dragging)
				return;

			_dragging = false;
			_dragOrder = null;
			_dragRange = null;
			_dragLast = null;
			if (resultsListView.IsMouseCaptured)
				resultsListView.ReleaseMouseCapture();
		}

		private void SelectRange(QuickFixViewModel to)
		{
			// The start point is the anchor if dragging or if the anchor is still selected,
			// otherwise the current SelectedItem, otherwise the target alone. With rows A to E and
			// anchor B, Shift-clicking D selects B, C and D; Shift-clicking A swaps the ends and
			// selects A and B.
			var rows = _dragOrder ?? DisplayedRows();
			int to_i = rows.IndexOf(to);
			if (to_i < 0)
				return;

			int from_i = -1;
			if (_selAnchor != null && (_dragging || resultsListView.SelectedItems.Contains(_selAnchor)))
				from_i = rows.IndexOf(_selAnchor);

			// keyboard-selected row as the from-point when there's no usable anchor
			if (from_i < 0 && resultsListView.SelectedItem is QuickFixViewModel focused)
				from_i = rows.IndexOf(focused);

			if (from_i < 0)
				from_i = to_i;

			if (from_i > to_i)
			{
				int swap = from_i;
				from_i = to_i;
				to_i = swap;
			}

			var range = rows.GetRange(from_i, to_i - from_i + 1);
			// Kept only during a drag, so the button-up handler can restore exactly this block.
			if (_dragging)
				_dragRange = range;

			resultsListView.SelectItems(range);
		}

		// rows currently on screen, in display order; collapsed groups contribute nothing
		private List<QuickFixViewModel> DisplayedRows()
		{
			var rows = new List<QuickFixViewModel>();
			// With no groups the view order is used as is. With groups, rows of collapsed groups
			// and of everything nested under them are left out.
			var groups = _view.Groups;
			if (groups == null || groups.Count == 0)
			{
				// ungrouped: the view itself is the display order (filtering + sorting applied)
				rows.AddRange(_view.OfType<QuickFixViewModel>());
				return rows;
			}

			CollectDisplayedRows(groups, CollapsedGroups(), rows);
			return rows;
		}

		private static void CollectDisplayedRows(IEnumerable groups, HashSet<object> collapsed, List<QuickFixViewModel> into)
		{
			foreach (object item in groups)
			{
				var group = item as CollectionViewGroup;
				if (group == null || collapsed.Contains(group))
					continue;

				if (group.IsBottomLevel)
					into.AddRange(group.Items.OfType<QuickFixViewModel>());
				else
					CollectDisplayedRows(group.Items, collapsed, into);
			}
		}

		// selection order is click order: sort it to display order.
		private List<QuickFixViewModel> SelectedRowsInDisplayOrder()
		{
			// Rows are ranked by the display index of their fix guid. Rows with no fix, or not
			// currently displayed, get int.MaxValue and go last; OrderBy is stable, so those keep
			// their selection order.
			var selected = resultsListView.SelectedItems.OfType<QuickFixViewModel>().ToList();
			if (selected.Count < 2)
				return selected;

			var display = DisplayedRows();
			var rank = new Dictionary<Guid, int>(display.Count);
			for (int i = 0; i < display.Count; i++)
			{
				if (display[i].Fix != null)
					rank[display[i].Fix.guid] = i;
			}

			return selected.OrderBy(row => row.Fix != null && rank.TryGetValue(row.Fix.guid, out int i) ? i : int.MaxValue).ToList();
		}

		private HashSet<object> CollapsedGroups()
		{
			// live visual state, plus the remembered collapsed groups
			var collapsed = new HashSet<object>();
			// A group counts as collapsed if its Expander is shown closed, or, when
			// _rememberCollapsed is set, if its key is among the remembered ones.
			foreach (var child in FindVisualChildren<GroupItem>(resultsListView))
			{
				var expander = FindVisualChild<Expander>(child);
				if (expander != null && !expander.IsExpanded && child.Content != null)
					collapsed.Add(child.Content);
			}

			if (_rememberCollapsed && _collapsedGroups.Count > 0)
				CollectCollapsedByKey(_view.Groups, null, _collapsedGroups, collapsed);

			return collapsed;
		}

		// _collapsedGroups holds group keys, not objects; resolve them to
		// the current view's group objects.
		private static void CollectCollapsedByKey(
			IEnumerable groups,
			string prefix,
			HashSet<string> keys,
			HashSet<object> into)
		{
			if (groups == null)
				return;

			foreach (object item in groups)
			{
				var group = item as CollectionViewGroup;
				if (group == null)
					continue;

				// A key is the chain of group names from the top level down, joined by the \x1F
				// character, and a null name becomes empty. A matched group is added without
				// descending, because its subgroups are hidden with it.
				string part = group.Name?.ToString() ?? "";
				string path = prefix == null ? part : prefix + "\x1F" + part;
				if (keys.Contains(path))
					into.Add(group);
				else if (!group.IsBottomLevel)
					CollectCollapsedByKey(group.Items, path, keys, into);
			}
		}

		private QuickFixViewModel RowAt(Point pos)
		{
			// Walks up from the hit element. The first ListViewItem found gives the row, but
			// reaching a GroupItem or column header first, or hitting nothing, yields null.
			DependencyObject from = VisualTreeHelper.HitTest(resultsListView, pos)?.VisualHit;
			for (var o = from; o != null; o = VisualOrLogicalParent(o))
			{
				if (o is ListViewItem item)
					return item.DataContext as QuickFixViewModel;

				// group header or column header area: not an item
				if (o is GroupItem || o is GridViewColumnHeader)
					return null;
			}

			return null;
		}

		private void FocusRow(QuickFixViewModel row)
		{
			// The row's container may not exist among the visual children. In that case the list
			// itself takes focus, unless focus is already inside it.
			var container = FindVisualChildren<ListViewItem>(resultsListView)
				.FirstOrDefault(c => c.DataContext == row);
			if (container != null)
			{
				container.Focus();
				return;
			}

			if (!resultsListView.IsKeyboardFocusWithin)
				resultsListView.Focus();
		}


		// Left walks up to the parent group header. Return on a group header goes to
		// its file or toggles it; on a row it applies the selection.
		private void ResultsListView_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Only Left and Return are handled, and Shift does not block them. The walk below
			// finds the nearest row container or group header around the focused element.
			if (e.Key != Key.Left && e.Key != Key.Return)
				return;

			var keys = Keyboard.Modifiers;
			if (keys.HasFlag(ModifierKeys.Control) || keys.HasFlag(ModifierKeys.Alt))
				return;

			var origin = e.OriginalSource as DependencyObject;
			while (origin != null && !(origin is ListViewItem) && !(origin is GroupItem))
				origin = VisualOrLogicalParent(origin);

			if (e.Key == Key.Return)
			{
				if (origin is GroupItem header)
				{
					// Tries to jump to a file group's first fix, and falls back to toggling the
					// group. If neither works, the key stays unhandled.
					e.Handled = GotoGroupFile(header) || ToggleGroup(header);
					return;
				}

				if (CanApplySelected)
				{
					ApplySelectedFixes();
					e.Handled = true;
				}

				return;
			}

			// Left on a row focuses its group's header. On a header, it focuses the enclosing
			// group's header. At the top level nothing is found, so the key goes through
			// unhandled.
			if (origin is ListViewItem)
			{
				e.Handled = FocusGroupHeader(ParentGroup(origin));
				return;
			}

			if (origin is GroupItem group)
				e.Handled = FocusGroupHeader(ParentGroup(group));
		}

		// Return on a file group header goes to the file's first fix.
		private bool GotoGroupFile(GroupItem item)
		{
			var group = item.DataContext as CollectionViewGroup;
			// Applies only when the group's level is grouped by FullFilename. The first row that
			// has a fix is the target.
			if (group == null || GroupLevelProperty(item) != nameof(QuickFixViewModel.FullFilename))
				return false;

			var row = GroupRows(group).FirstOrDefault(v => v.Fix != null);
			if (row == null)
				return false;

			QuickFixNavigator.Goto(row.Fix);
			return true;
		}

		private bool ToggleGroup(GroupItem item)
		{
			var expander = FindVisualChild<Expander>(item);
			if (expander == null)
				return false;

			SetExpanded(expander, !expander.IsExpanded);
			return true;
		}

		private static GroupItem ParentGroup(DependencyObject from)
		{
			for (var o = VisualOrLogicalParent(from); o != null; o = VisualOrLogicalParent(o))
			{
				if (o is GroupItem group)
					return group;
			}

			return null;
		}

		private static bool FocusGroupHeader(GroupItem group)
		{
			// Focusing the header's ToggleButton counts as handled only if Focus succeeds.
			var toggle = group == null ? null : FindVisualChild<System.Windows.Controls.Primitives.ToggleButton>(group);
			if (toggle == null)
				return false;

			toggle.BringIntoView();
			return toggle.Focus();
		}

		private void MiGoto_Click(object sender, RoutedEventArgs e)
		{
			GotoSelected();
		}

		// --- IPWResultsCommands: wiring from the host window's menu ---

		public bool HasVisibleItems { get { return _viewCount > 0; } }

		// Setters route through the checkbox handlers.
		public bool TrackFile
		{
			get { return _trackFile; }
			set
			{
				// Does nothing when the checkbox already matches. Otherwise it runs the same
				// handler the checkbox uses; the getter reads the field, which this setter does
				// not assign directly.
				if (chkTrackFile.IsChecked == value)
					return;

				chkTrackFile.IsChecked = value;
				ChkTrackFile_Changed(null, null);
			}
		}

		public bool OnlyCurrentFile
		{
			get { return _onlyCurrentFile; }
			set
			{
				if (chkOnlyCurrentFile.IsChecked == value)
					return;

				chkOnlyCurrentFile.IsChecked = value;
				ChkOnlyCurrentFile_Changed(null, null);
			}
		}

		// Menu commands use the same handlers as the buttons.
		public void ApplySelectedFixes()
		{
			BtnApplySelected_Click(null, null);
		}

		public void ApplyAllFixes()
		{
			BtnApplyAll_Click(null, null);
		}

		// Moves the selection to the next/previous row and goes to it.
		public void GotoNextItem()
		{
			GotoNeighbour(+1);
		}

		public void GotoPrevItem()
		{
			GotoNeighbour(-1);
		}

		private void BtnGotoNext_Click(object sender, RoutedEventArgs e)
		{
			GotoNextItem();
		}

		private void BtnGotoPrev_Click(object sender, RoutedEventArgs e)
		{
			GotoPrevItem();
		}

		// Steps through the filtered view, wrapping both ways. With no row selected
		// it starts at the first (forward) or last (backward) row.
		private void GotoNeighbour(int step)
		{
			if (_shutdown || !_initialized)
				return;

			// Works over the whole filtered view, including rows inside collapsed groups, so
			// ExpandGroupsFor opens the target's groups before selecting it.
			var rows = _view.Cast<QuickFixViewModel>().ToList();
			if (rows.Count == 0)
				return;

			int from_index;
			if (resultsListView.SelectedItem is QuickFixViewModel current)
				from_index = rows.IndexOf(current);
			else
				from_index = -1;

			// The modulo wraps in both directions. With 5 rows, stepping back from index 0 gives
			// ((-1 % 5) + 5) % 5 = 4, and stepping forward from index 4 gives 0. A selection
			// missing from the view counts as no selection.
			int to_index = from_index < 0
				? (step > 0 ? 0 : rows.Count - 1)
				: ((from_index + step) % rows.Count + rows.Count) % rows.Count;	// wrap both ways

			var target = rows[to_index];
			ExpandGroupsFor(target);

			resultsListView.SelectedItem = target;
			resultsListView.ScrollIntoView(target);

			if (target.Fix != null)
				QuickFixNavigator.Goto(target.Fix);
		}

		private void GotoSelected()
		{
			if (resultsListView.SelectedItem is QuickFixViewModel row && row.Fix != null)
				QuickFixNavigator.Goto(row.Fix);
		}


		private void BtnApplySelected_Click(object sender, RoutedEventArgs e)
		{
			ApplyRows(resultsListView.SelectedItems.OfType<QuickFixViewModel>().ToList());
		}

		// The whole filtered view, not the selection.
		private void BtnApplyAll_Click(object sender, RoutedEventArgs e)
		{
			// Only rows that ApplyAllCanTake accepts are applied. If none pass, no dialog is
			// shown.
			var fixable = _view.Cast<QuickFixViewModel>().Where(ApplyAllCanTake).ToList();
			if (fixable.Count == 0)
				return;

			if (!ConfirmApplyAll(fixable, "Only the results the list is currently showing are changed."))
				return;

			ApplyRows(fixable);
		}

		// Asks before applying, unless the user has turned the confirmation off.
		private bool ConfirmApplyAll(List<QuickFixViewModel> rows, string scopeNote)
		{
			bool enabled = true;
			try
			{
				// A missing Apply section, or a failed read, leaves the confirmation on.
				enabled = PWSettingsStore.EffectiveForCurrentSolution().Apply?.ConfirmApplyAll ?? true;
			}
			catch (Exception ex)
			{
				Trace.TraceWarning($"[PWResults] apply-confirmation setting read failed: {ex.Message}");
			}

			if (!enabled)
				return true;

			// Files are counted by distinct name, ignoring case, and rows without a filename count
			// together as one. The prompt reads like "Apply 3 quick fixes in 2 files?", using the
			// ScopeFile text when there is one file.
			int fileCount = rows.Select(r => r.FullFilename ?? "").Distinct(StringComparer.OrdinalIgnoreCase).Count();
			string text =
				$"Apply {Plural(rows.Count, "quick fix", "quick fixes")} in " +
				$"{Plural(fileCount, ScopeFile, "files")}?\n\n" +
				$"{scopeNote}";

			bool stopAsking;
			if (!PWConfirmDialog.ShowModal("Apply all quick fixes", text, offerDontAsk: true, out stopAsking))
				return false;

			if (stopAsking)
			{
				try
				{
					// A failed save is only traced; the apply still goes ahead.
					PWSettingsStore.SetConfirmApplyAll(false);
				}
				catch (Exception ex)
				{
					Trace.TraceWarning($"[PWResults] saving the apply-confirmation setting failed: {ex.Message}");
				}
			}

			return true;
		}

		private static string Plural(int n, string one, string many)
		{
			// Picks the singular form only for exactly 1. For example, 0 gives "0 quick fixes".
			return $"{n} {(n == 1 ? one : many)}";
		}

		// Fetches the fix details from the server off the UI thread, rebuilds the fixes
		// on the UI thread and applies them, then reports the applied counts per checker.
		private void ApplyRows(List<QuickFixViewModel> rows)
		{
			if (_shutdown || !_initialized || rows == null || rows.Count == 0)
				return;

			// Only rows backed by a PWFixRow with CanFix contribute an id. Distinct ensures a fix
			// that appears twice is requested once.
			List<int> ids = rows
				.Select(r => r.Fix as PWFixRow)
				.Where(f => f != null && f.CanFix)
				.Select(f => f.Id)
				.Distinct()
				.ToList();

			if (ids.Count == 0)
				return;

			ThreadPool.QueueUserWorkItem(_ =>
			{
				GetFixDetails.ReturnValue details = null;
				try
				{
					if (!_shutdown && PWServer_client.IsServerRunning())
						details = PWServer_client.GetFixDetails(ids);
				}
				catch (Exception ex)
				{
					Trace.TraceWarning($"[PWResults] GetFixDetails failed: {ex.Message}");
				}

				// A server that is down, a thrown call, a not-ok reply or shutdown all end the
				// apply silently, apart from the trace.
				if (_shutdown || details == null || !details.ok || details.Fixes == null)
					return;

				Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
				{
					// Shutdown is checked again, since it can change between queuing this work and
					// the dispatcher running it.
					if (_shutdown || !_initialized)
						return;

					// Passed to GetBufferText for every fix in this batch, keyed by filename
					// without regard to case.
					var buffers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					var qfs = new ArrayList();

					// applied counts per checker, and the files touched
					var checkerCounts = new Dictionary<string, int>(StringComparer.Ordinal);
					var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

					foreach (GetFixDetails.FixDetailDto dto in details.Fixes)
					{
						QuickFixSketch sk;
						try
						{
							sk = JsonConvert.DeserializeObject<QuickFixSketch>(dto.QuickFixSketchJson);
						}
						catch
						{
							// Invalid JSON skips only that fix; the rest of the batch continues.
							continue;
						}

						if (sk == null)
							continue;

						sk.parent = PwParseResults.MakeParent(dto.CheckerOptionsJson);

						if (sk.TextBuffer == null && !string.IsNullOrEmpty(sk.Filename))
							sk.TextBuffer = GetBufferText(sk.Filename, buffers);

						var qf = QuickFixCT.Create(sk, null);
						if (qf != null)
						{
							qfs.Add(new QuickFixViewModel(qf));

							// Only fixes that QuickFixCT.Create actually built are counted.
							// Checker names are compared case-sensitively, while file names are
							// not.
							string checkName = string.IsNullOrEmpty(sk.CheckName) ? "(unnamed check)" : sk.CheckName;
							int cur;
							checkerCounts.TryGetValue(checkName, out cur);
							checkerCounts[checkName] = cur + 1;
							if (!string.IsNullOrEmpty(sk.Filename))
								files.Add(sk.Filename);
						}
					}

					// If nothing could be rebuilt, nothing is applied and nothing is reported.
					if (qfs.Count == 0)
						return;

					QuickFixNavigator.ApplyFixes(qfs);

					// report what was applied, off the UI thread and after the edit
					int applied = qfs.Count;
					// The summary is computed on the UI thread before queuing: checkers sorted by
					// descending count, and at most five sample names with their directories
					// stripped.
					var checkerGroups = checkerCounts
						.OrderByDescending(kv => kv.Value)
						.Select(kv => new AppliedFixGroup { Checker = kv.Key, Count = kv.Value })
						.ToList();
					int fileCount = files.Count;
					var sampleFiles = files.Take(5).Select(Path.GetFileName).ToList();

					ThreadPool.QueueUserWorkItem(__ =>
					{
						try
						{
							if (!_shutdown && PWServer_client.IsServerRunning())
								PWServer_client.NotifyFixesApplied(applied, checkerGroups, fileCount, sampleFiles);
						}
						catch (Exception ex)
						{
							Trace.TraceWarning($"[PWResults] NotifyFixesApplied failed: {ex.Message}");
						}
					});
				}));
			});
		}

		// Asks the server to parse the given files again.
		private void BtnReparseFile_Click(object sender, RoutedEventArgs e)
		{
			// If there is no active document path, it is filtered out and the status shows
			// "nothing to reparse".
			ReparseFiles(new[] { ActiveDocPath() });
		}

		private void BtnReparseSelected_Click(object sender, RoutedEventArgs e)
		{
			ReparseFiles(resultsListView.SelectedItems.OfType<QuickFixViewModel>().Select(v => v.FullFilename));
		}

		// IPWResultsCommands, for the window's menu.
		public void ReparseCurrentFile()
		{
			BtnReparseFile_Click(null, null);
		}

		private void ReparseFiles(IEnumerable<string> paths)
		{
			if (_shutdown || !_initialized || paths == null)
				return;

			// Empty paths are dropped and duplicates are removed ignoring case. The status below
			// is shown right away, whether or not the server call later succeeds.
			var list = paths.Where(p => !string.IsNullOrEmpty(p))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToList();

			if (list.Count == 0)
			{
				AppendTransientStatus("nothing to reparse");
				return;
			}

			// Fire-and-forget off the UI thread.
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					if (!_shutdown && PWServer_client.IsServerRunning())
						PWServer_client.RequestReparse(list);
				}
				catch (Exception ex)
				{
					Trace.TraceWarning($"[PWResults] RequestReparse failed: {ex.Message}");
				}
			});

			AppendTransientStatus(list.Count == 1
				? $"reparse requested: {Path.GetFileName(list[0])}"
				: $"reparse requested for {list.Count} files");
		}
	}
}
