// Stand-in for ICSharpCode.AvalonEdit.TextEditor (AvalonEdit's editor control). The text surface is a WPF TextBox
// (TextArea) kept in step with a TextDocument; the TextView under it paints the background renderers.
// Syntax colours, line numbers and column ruler are kept as settings only (no text renderer of its own).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit
{
	public struct TextViewPosition
	{
		public TextViewPosition(int line, int column) { Line = line; Column = column; }
		public TextViewPosition(TextLocation location) : this(location.Line, location.Column) { }
		public int Line { get; set; }
		public int Column { get; set; }
		public TextLocation Location => new TextLocation(Line, Column);
	}

	public class TextEditorOptions
	{
		public int ColumnRulerPosition { get; set; } = 80;
		public bool ShowColumnRuler { get; set; }
		public bool ShowTabs { get; set; }
		public bool ShowSpaces { get; set; }
		public bool ShowEndOfLine { get; set; }
	}

	public class TextEditor : Control
	{
		readonly TextArea textArea;
		readonly TextView textView;
		readonly DispatcherTimer hoverTimer;
		TextDocument document;

		public TextEditor()
		{
			textArea = new TextArea(this);
			textView = new TextView(this, textArea);
			textArea.SetBinding(PaddingProperty, new Binding(nameof(Padding)) { Source = this });
			textArea.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
			textArea.SetBinding(TextBoxBase.CaretBrushProperty, new Binding(nameof(Foreground)) { Source = this });
			AddVisualChild(textView);
			hoverTimer = new DispatcherTimer(SystemParameters.MouseHoverTime, DispatcherPriority.Input, (s, e) =>
			{
				hoverTimer.Stop();
				if (IsMouseOver)
					MouseHover?.Invoke(this, new MouseEventArgs(Mouse.PrimaryDevice, Environment.TickCount));
			}, Dispatcher);
			hoverTimer.Stop();
			Document = new TextDocument();
		}

		protected override int VisualChildrenCount => 1;
		protected override Visual GetVisualChild(int index) => textView;

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == BackgroundProperty)
				textView?.InvalidateVisual();
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			if (e.NewFocus == this)
				textArea.Focus();
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			hoverTimer.Stop();
			hoverTimer.Start();
		}

		protected override void OnMouseLeave(MouseEventArgs e)
		{
			hoverTimer.Stop();
			base.OnMouseLeave(e);
		}

		public event EventHandler TextChanged;
		public event MouseEventHandler MouseHover;

		public TextArea TextArea => textArea;
		public TextEditorOptions Options { get; set; } = new TextEditorOptions();
		public IHighlightingDefinition SyntaxHighlighting { get; set; }
		public bool ShowLineNumbers { get; set; }
		public Brush LineNumbersForeground { get; set; }

		public TextDocument Document
		{
			get => document;
			set
			{
				if (document == value)
					return;
				if (document != null)
					document.Changed -= DocumentChanged;
				document = value;
				if (document != null)
					document.Changed += DocumentChanged;
				textArea.SyncFromDocument(0);
				textView.InvalidateVisual();
				TextChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		void DocumentChanged(int offset, int removed, int inserted)
		{
			int caret = textArea.CaretIndex;
			if (caret >= offset + removed)
				caret += inserted - removed;
			else if (caret > offset)
				caret = offset + inserted;
			textArea.SyncFromDocument(caret);
			textView.InvalidateVisual();
			TextChanged?.Invoke(this, EventArgs.Empty);
		}

		public string Text
		{
			get => document?.Text ?? string.Empty;
			set
			{
				if (document == null)
					Document = new TextDocument();
				document.Text = value ?? string.Empty;
				CaretOffset = 0;
				document.UndoStack.ClearAll();
			}
		}

		public bool IsReadOnly { get => textArea.IsReadOnly; set => textArea.IsReadOnly = value; }
		public bool WordWrap
		{
			get => textArea.TextWrapping != TextWrapping.NoWrap;
			set => textArea.TextWrapping = value ? TextWrapping.Wrap : TextWrapping.NoWrap;
		}
		public ScrollBarVisibility HorizontalScrollBarVisibility { get => textArea.HorizontalScrollBarVisibility; set => textArea.HorizontalScrollBarVisibility = value; }
		public ScrollBarVisibility VerticalScrollBarVisibility { get => textArea.VerticalScrollBarVisibility; set => textArea.VerticalScrollBarVisibility = value; }
		public void ScrollToVerticalOffset(double offset) => textArea.ScrollToVerticalOffset(offset);
		public int LineCount => document?.LineCount ?? 0;

		public bool CanUndo => document != null && document.UndoStack.CanUndo;
		public bool CanRedo => document != null && document.UndoStack.CanRedo;
		public bool Undo() { if (!CanUndo) return false; document.UndoStack.Undo(); return true; }
		public bool Redo() { if (!CanRedo) return false; document.UndoStack.Redo(); return true; }
		public void Cut() => textArea.Cut();
		public void Copy() => textArea.Copy();
		public void Paste() => textArea.Paste();
		public void SelectAll() => textArea.SelectAll();
		public void Select(int start, int length) => textArea.Select(start, length);
		public string SelectedText { get => textArea.SelectedText; set => textArea.SelectedText = value; }
		public int SelectionStart { get => textArea.SelectionStart; set => textArea.SelectionStart = value; }
		public int SelectionLength { get => textArea.SelectionLength; set => textArea.SelectionLength = value; }
		public int CaretOffset { get => textArea.CaretIndex; set => textArea.CaretIndex = value; }

		public TextViewPosition? GetPositionFromPoint(Point point)
		{
			if (document == null)
				return null;
			int offset = textArea.GetCharacterIndexFromPoint(TranslatePoint(point, textArea), false);
			return offset < 0 ? (TextViewPosition?)null : new TextViewPosition(document.GetLocation(offset));
		}
	}
}
