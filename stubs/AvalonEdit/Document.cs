// Stand-in for ICSharpCode.AvalonEdit.Document (AvalonEdit text model): text, lines, offsets, undo.
using System;
using System.Collections.Generic;
using System.Text;

namespace ICSharpCode.AvalonEdit.Document
{
	public interface ISegment
	{
		int Offset { get; }
		int Length { get; }
		int EndOffset { get; }
	}

	internal struct SimpleSegment : ISegment
	{
		public SimpleSegment(int offset, int length) { Offset = offset; Length = length; }
		public int Offset { get; }
		public int Length { get; }
		public int EndOffset => Offset + Length;
	}

	public struct TextLocation : IEquatable<TextLocation>
	{
		public TextLocation(int line, int column) { Line = line; Column = column; }
		public int Line { get; }
		public int Column { get; }
		public bool Equals(TextLocation o) => Line == o.Line && Column == o.Column;
		public override bool Equals(object obj) => obj is TextLocation o && Equals(o);
		public override int GetHashCode() => Line * 397 ^ Column;
		public static bool operator ==(TextLocation a, TextLocation b) => a.Equals(b);
		public static bool operator !=(TextLocation a, TextLocation b) => !a.Equals(b);
		public override string ToString() => $"(Line {Line}, Col {Column})";
	}

	public sealed class DocumentLine : ISegment
	{
		internal DocumentLine(int number, int offset, int length, int delimiter) { LineNumber = number; Offset = offset; Length = length; DelimiterLength = delimiter; }
		public int LineNumber { get; }
		public int Offset { get; }
		public int Length { get; }
		public int EndOffset => Offset + Length;
		public int DelimiterLength { get; }
	}

	public sealed class TextDocument
	{
		string text = string.Empty;
		List<DocumentLine> lines;

		public TextDocument() { UndoStack = new UndoStack(this); }
		public TextDocument(TextDocument other) : this() { text = other.Text; }

		public event EventHandler TextChanged;
		/// <summary>offset, removed length, inserted length</summary>
		internal event Action<int, int, int> Changed;

		public UndoStack UndoStack { get; }
		public string Text { get => text; set => Replace(0, text.Length, value ?? string.Empty); }
		public int TextLength => text.Length;
		public int LineCount => Lines.Count;

		public void Insert(int offset, string s) => Replace(offset, 0, s);
		public void Remove(int offset, int length) => Replace(offset, length, string.Empty);

		public void Replace(int offset, int length, string newText)
		{
			string old = text.Substring(offset, length);
			if (old == newText)
				return;
			UndoStack.Push(offset, old, newText);
			Apply(offset, length, newText);
		}

		internal void Apply(int offset, int length, string newText)
		{
			text = text.Remove(offset, length).Insert(offset, newText);
			lines = null;
			Changed?.Invoke(offset, length, newText.Length);
			TextChanged?.Invoke(this, EventArgs.Empty);
		}

		public char GetCharAt(int offset) => text[offset];
		public string GetText(int offset, int length) => text.Substring(offset, length);
		public string GetText(ISegment segment) => GetText(segment.Offset, segment.Length);

		List<DocumentLine> Lines
		{
			get
			{
				if (lines == null)
				{
					lines = new List<DocumentLine>();
					int start = 0;
					for (int i = 0; i < text.Length; i++)
					{
						if (text[i] == '\r' || text[i] == '\n')
						{
							int delim = text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
							lines.Add(new DocumentLine(lines.Count + 1, start, i - start, delim));
							i += delim - 1;
							start = i + 1;
						}
					}
					lines.Add(new DocumentLine(lines.Count + 1, start, text.Length - start, 0));
				}
				return lines;
			}
		}

		public DocumentLine GetLineByNumber(int number)
		{
			if (number < 1 || number > LineCount)
				throw new ArgumentOutOfRangeException(nameof(number), number, "Value must be between 1 and " + LineCount);
			return Lines[number - 1];
		}

		public DocumentLine GetLineByOffset(int offset)
		{
			if (offset < 0 || offset > text.Length)
				throw new ArgumentOutOfRangeException(nameof(offset));
			var l = Lines;
			int lo = 0, hi = l.Count - 1;
			while (lo < hi)
			{
				int mid = (lo + hi + 1) / 2;
				if (l[mid].Offset <= offset) lo = mid; else hi = mid - 1;
			}
			return l[lo];
		}

		public TextLocation GetLocation(int offset)
		{
			var line = GetLineByOffset(offset);
			return new TextLocation(line.LineNumber, offset - line.Offset + 1);
		}

		public int GetOffset(TextLocation location) => GetOffset(location.Line, location.Column);

		public int GetOffset(int line, int column)
		{
			var l = GetLineByNumber(line);
			return l.Offset + Math.Max(0, Math.Min(column - 1, l.Length));
		}
	}

	public sealed class UndoStack
	{
		struct Change { public int Offset; public string Removed, Inserted; }
		readonly TextDocument doc;
		readonly List<Change> changes = new List<Change>();
		int pos;
		bool busy;

		internal UndoStack(TextDocument doc) { this.doc = doc; }

		public bool CanUndo => pos > 0;
		public bool CanRedo => pos < changes.Count;

		internal void Push(int offset, string removed, string inserted)
		{
			if (busy)
				return;
			changes.RemoveRange(pos, changes.Count - pos);
			changes.Add(new Change { Offset = offset, Removed = removed, Inserted = inserted });
			pos = changes.Count;
		}

		public void Undo()
		{
			if (!CanUndo) return;
			var c = changes[--pos];
			busy = true;
			try { doc.Apply(c.Offset, c.Inserted.Length, c.Removed); } finally { busy = false; }
		}

		public void Redo()
		{
			if (!CanRedo) return;
			var c = changes[pos++];
			busy = true;
			try { doc.Apply(c.Offset, c.Removed.Length, c.Inserted); } finally { busy = false; }
		}

		public void ClearAll()
		{
			changes.Clear();
			pos = 0;
		}
	}

	public static class TextUtilities
	{
		public static string NormalizeNewLines(string input, string newLine)
		{
			if (input == null)
				return null;
			var b = new StringBuilder(input.Length);
			for (int i = 0; i < input.Length; i++)
			{
				if (input[i] == '\r' || input[i] == '\n')
				{
					if (input[i] == '\r' && i + 1 < input.Length && input[i + 1] == '\n')
						i++;
					b.Append(newLine);
				}
				else
					b.Append(input[i]);
			}
			return b.ToString();
		}
	}
}
