// Stand-in for ICSharpCode.AvalonEdit.Editing (AvalonEdit's TextArea and Caret): a TextBox that edits the document.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing
{
	public class TextArea : TextBox
	{
		readonly TextEditor editor;
		bool syncing;

		internal TextArea(TextEditor editor)
		{
			this.editor = editor;
			Caret = new Caret(this);
			AcceptsReturn = AcceptsTab = true;
			IsUndoEnabled = false;
			Background = Brushes.Transparent;
			BorderThickness = new Thickness(0);
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Undo, (s, e) => editor.Undo(), (s, e) => e.CanExecute = !IsReadOnly && editor.CanUndo));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Redo, (s, e) => editor.Redo(), (s, e) => e.CanExecute = !IsReadOnly && editor.CanRedo));
		}

		public TextDocument Document => editor.Document;
		public TextView TextView { get; internal set; }
		public Caret Caret { get; }
		public Pen SelectionBorder { get; set; }
		public Brush SelectionForeground { get; set; }
		public double SelectionCornerRadius { get; set; }

		internal void SyncFromDocument(int caret)
		{
			string text = Document?.Text ?? string.Empty;
			if (Text == text)
				return;
			syncing = true;
			try
			{
				Text = text;
				CaretIndex = Math.Max(0, Math.Min(caret, text.Length));
			}
			finally { syncing = false; }
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			var doc = Document;
			if (syncing || doc == null)
				return;
			// hand the edit made in the box to the document as one replace (common prefix/suffix left out)
			string o = doc.Text, n = Text;
			int p = 0;
			while (p < o.Length && p < n.Length && o[p] == n[p]) p++;
			int s = 0;
			while (s < o.Length - p && s < n.Length - p && o[o.Length - 1 - s] == n[n.Length - 1 - s]) s++;
			int caret = CaretIndex, selStart = SelectionStart, selLength = SelectionLength;
			syncing = true;
			try { doc.Replace(p, o.Length - p - s, n.Substring(p, n.Length - p - s)); }
			finally { syncing = false; }
			Select(selStart, selLength);
			if (selLength == 0)
				CaretIndex = caret;
		}
	}

	public sealed class Caret
	{
		readonly TextArea area;
		internal Caret(TextArea area) { this.area = area; }

		public int Offset { get => area.CaretIndex; set => area.CaretIndex = value; }
		public TextLocation Location => area.Document?.GetLocation(Math.Min(Offset, area.Document.TextLength)) ?? new TextLocation(1, 1);
		public int Line => Location.Line;
		public int Column => Location.Column;

		public TextViewPosition Position
		{
			get => new TextViewPosition(Location);
			set
			{
				var doc = area.Document;
				if (doc != null)
					Offset = doc.GetOffset(Math.Max(1, Math.Min(value.Line, doc.LineCount)), value.Column);
			}
		}
	}
}
