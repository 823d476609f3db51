// The options page's link list (006 HwOptionsCtrl, af.cs; 019 HwOptionsCtrl), missing from the tree: a virtual-mode
// WinForms ListView with check boxes drawn in chosen columns and drag-drop reordering of rows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace DradaVia.SourceLinks
{
	internal class HwListView : ListView
	{
		internal enum CheckBoxKind { Normal }

		internal class CheckBoxInfo
		{
			public ListViewItem Item { get; internal set; }
			public int Column { get; internal set; }
			public bool Checked { get; set; }
		}

		internal class CheckboxChangedEventArgs : EventArgs
		{
			public ListViewItem Item { get; internal set; }
			public CheckBoxInfo CheckBox { get; internal set; }
		}

		private readonly HashSet<int> checkColumns = new HashSet<int>();
		private readonly Dictionary<long, bool> states = new Dictionary<long, bool>();
		private Action<CheckBoxInfo> stateProvider;

		public event EventHandler<CheckboxChangedEventArgs> CheckboxChanged;
		public ScrollBars AllowedScrollBars { get; set; }
		public int MainColumn { get; set; }
		public object ItemKeyProvider { get; set; }
		public bool ShowDefaultFocusRectangle { get; set; }
		public Func<int, bool> DragDropFilterFunc { get; set; }
		public Action<int, int, DragDropEffects> DragDropAction { get; set; }

		public HwListView()
		{
			OwnerDraw = true;
		}

		internal void SetCheckBoxColumn(int column, bool enable, CheckBoxKind kind)
		{
			if (enable) checkColumns.Add(column); else checkColumns.Remove(column);
		}

		static long Key(int index, int column) => ((long)index << 16) | (uint)column;

		internal bool IsItemChecked(ListViewItem item, int column)
		{
			if (states.TryGetValue(Key(item.Index, column), out var value)) return value;
			if (stateProvider == null) return false;
			var info = new CheckBoxInfo { Item = item, Column = column };
			stateProvider(info);
			return states[Key(item.Index, column)] = info.Checked;
		}

		/// <summary>Forgets the cached states; <paramref name="provider"/> answers them again as rows show.</summary>
		internal void UpdateCheckBoxes(bool redraw, Action<CheckBoxInfo> provider)
		{
			states.Clear();
			stateProvider = provider;
			if (redraw) Invalidate();
		}

		protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e) => e.DrawDefault = true;

		protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
		{
			if (!checkColumns.Contains(e.ColumnIndex)) { e.DrawDefault = true; return; }
			e.DrawBackground();
			var size = CheckBoxRenderer.GetGlyphSize(e.Graphics, CheckBoxState.UncheckedNormal);
			var at = new Point(e.Bounds.Left + (e.Bounds.Width - size.Width) / 2, e.Bounds.Top + (e.Bounds.Height - size.Height) / 2);
			CheckBoxRenderer.DrawCheckBox(e.Graphics, at, IsItemChecked(e.Item, e.ColumnIndex) ? CheckBoxState.CheckedNormal : CheckBoxState.UncheckedNormal);
		}

		protected override void OnMouseClick(MouseEventArgs e)
		{
			base.OnMouseClick(e);
			var hit = HitTest(e.Location);
			if (hit.Item == null || hit.SubItem == null) return;
			int column = hit.Item.SubItems.IndexOf(hit.SubItem);
			if (!checkColumns.Contains(column)) return;
			var info = new CheckBoxInfo { Item = hit.Item, Column = column, Checked = !IsItemChecked(hit.Item, column) };
			states[Key(hit.Item.Index, column)] = info.Checked;
			RedrawItems(hit.Item.Index, hit.Item.Index, false);
			CheckboxChanged?.Invoke(this, new CheckboxChangedEventArgs { Item = hit.Item, CheckBox = info });
		}

		protected override void OnItemDrag(ItemDragEventArgs e)
		{
			base.OnItemDrag(e);
			if (e.Item is ListViewItem item && (DragDropFilterFunc == null || DragDropFilterFunc(item.Index)))
				DoDragDrop(item.Index, DragDropEffects.Move | DragDropEffects.Copy);
		}

		int DropTarget(DragEventArgs e)
		{
			var at = PointToClient(new Point(e.X, e.Y));
			var item = GetItemAt(at.X, at.Y);
			return item != null && e.Data.GetDataPresent(typeof(int)) && (DragDropFilterFunc == null || DragDropFilterFunc(item.Index)) ? item.Index : -1;
		}

		protected override void OnDragOver(DragEventArgs e)
		{
			base.OnDragOver(e);
			e.Effect = DropTarget(e) < 0 ? DragDropEffects.None : (e.KeyState & 8) != 0 ? DragDropEffects.Copy : DragDropEffects.Move;
		}

		protected override void OnDragDrop(DragEventArgs e)
		{
			base.OnDragDrop(e);
			int target = DropTarget(e);
			if (target >= 0 && e.Effect != DragDropEffects.None)
				DragDropAction?.Invoke((int)e.Data.GetData(typeof(int)), target, e.Effect);
		}
	}
}
