// Stand-in for the Visual Studio editor's text model (the implementation behind ITextBuffer, ITextSnapshot,
// ITextSnapshotLine, ITextEdit, ITrackingSpan in Microsoft.VisualStudio.Platform.VSEditor, which is not served).
// A buffer over a string: snapshots are immutable versions, an edit applies its changes at once against the
// snapshot it started from, tracking spans follow the changes between versions. Members nobody here calls throw.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace TextModel
{
  public class TextBuffer : ITextBuffer
  {
    internal readonly List<List<Tuple<int, int, int>>> changes = new List<List<Tuple<int, int, int>>>(); // per version: (start, old length, new length)

    public TextBuffer(string text, string contentType = "C/C++")
    {
      ContentType = new ContentType(contentType);
      CurrentSnapshot = new TextSnapshot(this, text ?? "", 0);
    }

    public ITextSnapshot CurrentSnapshot { get; private set; }
    public IContentType ContentType { get; private set; }
    public PropertyCollection Properties { get; } = new PropertyCollection();
    public bool EditInProgress { get; internal set; }

    public ITextEdit CreateEdit() => new TextEdit(this);
    public ITextEdit CreateEdit(EditOptions options, int? reiteratedVersionNumber, object editTag) => throw new NotSupportedException();

    public ITextSnapshot Insert(int position, string text) { using (var e = CreateEdit()) { e.Insert(position, text); return e.Apply(); } }
    public ITextSnapshot Delete(Span deleteSpan) => throw new NotSupportedException();
    public ITextSnapshot Replace(Span replaceSpan, string replaceWith) => throw new NotSupportedException();

    internal ITextSnapshot Commit(TextSnapshot from, List<Tuple<Span, string>> edits)
    {
      if (from != CurrentSnapshot) throw new InvalidOperationException("The buffer changed since the edit began.");
      var sorted = edits.Select((e, i) => Tuple.Create(e, i)).OrderBy(t => t.Item1.Item1.Start).ThenBy(t => t.Item2).Select(t => t.Item1).ToList();
      var text = new System.Text.StringBuilder();
      var list = new List<Tuple<int, int, int>>();
      int pos = 0, delta = 0;
      foreach (var e in sorted)
      {
        if (e.Item1.Start < pos) throw new InvalidOperationException("Overlapping changes in one edit.");
        text.Append(from.text, pos, e.Item1.Start - pos).Append(e.Item2);
        list.Add(Tuple.Create(e.Item1.Start + delta, e.Item1.Length, e.Item2.Length));
        delta += e.Item2.Length - e.Item1.Length;
        pos = e.Item1.End;
      }
      text.Append(from.text, pos, from.text.Length - pos);
      changes.Add(list);
      var before = CurrentSnapshot;
      CurrentSnapshot = new TextSnapshot(this, text.ToString(), from.version + 1);
      Changed?.Invoke(this, new TextContentChangedEventArgs(before, CurrentSnapshot, EditOptions.None, null));
      return CurrentSnapshot;
    }

    // Maps a position of snapshot version 'from' to version 'to' (positive: stays after an insertion at the point).
    internal int Track(int position, int from, int to, bool positive)
    {
      for (int v = from; v < to; v++)
        foreach (var c in changes[v])
        {
          int start = c.Item1, oldEnd = c.Item1 + c.Item2;
          if (position > oldEnd || (position == oldEnd && c.Item2 > 0 && position > start)) position += c.Item3 - c.Item2;
          else if (position > start || (position == start && positive)) position = positive ? start + c.Item3 : start;
        }
      return position;
    }

    public event EventHandler<TextContentChangedEventArgs> Changed;
    public event EventHandler<SnapshotSpanEventArgs> ReadOnlyRegionsChanged { add { } remove { } }
    public event EventHandler<TextContentChangedEventArgs> ChangedLowPriority { add { } remove { } }
    public event EventHandler<TextContentChangedEventArgs> ChangedHighPriority { add { } remove { } }
    public event EventHandler<TextContentChangingEventArgs> Changing { add { } remove { } }
    public event EventHandler PostChanged { add { } remove { } }
    public event EventHandler<ContentTypeChangedEventArgs> ContentTypeChanged { add { } remove { } }

    public IReadOnlyRegionEdit CreateReadOnlyRegionEdit() => throw new NotSupportedException();
    public void TakeThreadOwnership() => throw new NotSupportedException();
    public bool CheckEditAccess() => throw new NotSupportedException();
    public void ChangeContentType(IContentType newContentType, object editTag) => throw new NotSupportedException();
    public bool IsReadOnly(int position) => throw new NotSupportedException();
    public bool IsReadOnly(int position, bool isEdit) => throw new NotSupportedException();
    public bool IsReadOnly(Span span) => throw new NotSupportedException();
    public bool IsReadOnly(Span span, bool isEdit) => throw new NotSupportedException();
    public NormalizedSpanCollection GetReadOnlyExtents(Span span) => throw new NotSupportedException();
  }

  public class TextSnapshot : ITextSnapshot
  {
    internal readonly string text;
    internal readonly int version;
    readonly TextBuffer buffer;

    internal TextSnapshot(TextBuffer buffer, string text, int version) { this.buffer = buffer; this.text = text; this.version = version; }

    public ITextBuffer TextBuffer => buffer;
    public IContentType ContentType => buffer.ContentType;
    public int Length => text.Length;
    public char this[int position] => throw new NotSupportedException();
    public string GetText() => text;
    public string GetText(int startIndex, int length) => text.Substring(startIndex, length);
    public string GetText(Span span) => GetText(span.Start, span.Length);
    public char[] ToCharArray(int startIndex, int length) => throw new NotSupportedException();
    public void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count) => throw new NotSupportedException();

    public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => CreateTrackingSpan(new Span(start, length), trackingMode);
    public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
    public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
    public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode)
    {
      if (span.End > Length) throw new ArgumentOutOfRangeException(nameof(span));
      return new TrackingSpan(this, span, trackingMode);
    }

    // Lines end after "\r\n", "\r" or "\n".
    List<int> starts;
    List<int> LineStarts()
    {
      if (starts != null) return starts;
      var s = new List<int> { 0 };
      for (int i = 0; i < text.Length; i++)
        if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n'))) s.Add(i + 1);
      return starts = s;
    }
    public int LineCount => LineStarts().Count;
    public IEnumerable<ITextSnapshotLine> Lines => throw new NotSupportedException();
    public int GetLineNumberFromPosition(int position)
    {
      if (position < 0 || position > Length) throw new ArgumentOutOfRangeException(nameof(position));
      int i = LineStarts().BinarySearch(position);
      return i >= 0 ? i : ~i - 1;
    }
    public ITextSnapshotLine GetLineFromPosition(int position) => GetLineFromLineNumber(GetLineNumberFromPosition(position));
    public ITextSnapshotLine GetLineFromLineNumber(int lineNumber) => new TextSnapshotLine(this, lineNumber, LineStarts()[lineNumber]);

    public ITextVersion Version => throw new NotSupportedException();
    public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => throw new NotSupportedException();
    public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
    public void Write(System.IO.TextWriter writer, Span span) => throw new NotSupportedException();
    public void Write(System.IO.TextWriter writer) => throw new NotSupportedException();

    internal int Map(int position, TextSnapshot to, bool positive)
    {
      if (to.buffer != buffer || to.version < version) throw new ArgumentException("Snapshot of another buffer or an older version.");
      return buffer.Track(position, version, to.version, positive);
    }
  }

  public class TextSnapshotLine : ITextSnapshotLine
  {
    readonly TextSnapshot snapshot;
    readonly int start;
    internal TextSnapshotLine(TextSnapshot snapshot, int number, int start) { this.snapshot = snapshot; LineNumber = number; this.start = start; }

    public ITextSnapshot Snapshot => throw new NotSupportedException();
    public int LineNumber { get; }
    public SnapshotPoint Start => new SnapshotPoint(snapshot, start);
    public SnapshotPoint End => throw new NotSupportedException();
    public SnapshotPoint EndIncludingLineBreak => throw new NotSupportedException();
    public SnapshotSpan Extent => throw new NotSupportedException();
    public SnapshotSpan ExtentIncludingLineBreak => throw new NotSupportedException();
    public int Length => throw new NotSupportedException();
    public int LengthIncludingLineBreak => throw new NotSupportedException();
    public int LineBreakLength => throw new NotSupportedException();
    public string GetText() => throw new NotSupportedException();
    public string GetTextIncludingLineBreak() => throw new NotSupportedException();
    public string GetLineBreakText() => throw new NotSupportedException();
  }

  public class TrackingSpan : ITrackingSpan
  {
    readonly TextSnapshot origin;
    readonly Span span;
    internal TrackingSpan(TextSnapshot origin, Span span, SpanTrackingMode mode) { this.origin = origin; this.span = span; TrackingMode = mode; }

    public ITextBuffer TextBuffer => throw new NotSupportedException();
    public SpanTrackingMode TrackingMode { get; }
    public TrackingFidelityMode TrackingFidelity => throw new NotSupportedException();

    public SnapshotSpan GetSpan(ITextSnapshot snapshot)
    {
      var to = (TextSnapshot)snapshot;
      bool startPositive = TrackingMode == SpanTrackingMode.EdgeExclusive || TrackingMode == SpanTrackingMode.EdgePositive;
      bool endPositive = TrackingMode == SpanTrackingMode.EdgeInclusive || TrackingMode == SpanTrackingMode.EdgePositive;
      int s = origin.Map(span.Start, to, startPositive), e = origin.Map(span.End, to, endPositive);
      return new SnapshotSpan(snapshot, s, Math.Max(s, e) - s);
    }
    public SnapshotPoint GetStartPoint(ITextSnapshot snapshot) => GetSpan(snapshot).Start;
    public SnapshotPoint GetEndPoint(ITextSnapshot snapshot) => GetSpan(snapshot).End;
    public string GetText(ITextSnapshot snapshot) => GetSpan(snapshot).GetText();
    public Span GetSpan(ITextVersion version) => throw new NotSupportedException();
  }

  public class TextEdit : ITextEdit
  {
    readonly TextBuffer buffer;
    readonly List<Tuple<Span, string>> edits = new List<Tuple<Span, string>>();
    bool done;
    internal TextEdit(TextBuffer buffer)
    {
      if (buffer.EditInProgress) throw new InvalidOperationException("An edit is already in progress.");
      this.buffer = buffer; buffer.EditInProgress = true; Snapshot = buffer.CurrentSnapshot;
    }

    public ITextSnapshot Snapshot { get; }
    public bool Canceled => throw new NotSupportedException();
    public bool HasEffectiveChanges => throw new NotSupportedException();
    public bool HasFailedChanges => throw new NotSupportedException();

    public bool Replace(Span replaceSpan, string replaceWith)
    {
      if (done) throw new InvalidOperationException("The edit is finished.");
      if (replaceSpan.End > Snapshot.Length) throw new ArgumentOutOfRangeException(nameof(replaceSpan));
      edits.Add(Tuple.Create(replaceSpan, replaceWith ?? ""));
      return true;
    }
    public bool Replace(int startPosition, int charsToReplace, string replaceWith) => throw new NotSupportedException();
    public bool Insert(int position, string text) => Replace(new Span(position, 0), text);
    public bool Insert(int position, char[] characterBuffer, int startIndex, int length) => throw new NotSupportedException();
    public bool Delete(Span deleteSpan) => throw new NotSupportedException();
    public bool Delete(int startPosition, int charsToDelete) => throw new NotSupportedException();

    public ITextSnapshot Apply()
    {
      if (done) throw new InvalidOperationException("The edit is finished.");
      done = true; buffer.EditInProgress = false;
      return buffer.Commit((TextSnapshot)Snapshot, edits);
    }
    public void Cancel() { if (!done) { done = true; buffer.EditInProgress = false; } }
    public void Dispose() => Cancel();
  }

  public class ContentType : IContentType
  {
    public ContentType(string typeName) { TypeName = typeName; }
    public string TypeName { get; }
    public string DisplayName => throw new NotSupportedException();
    public bool IsOfType(string type) => string.Equals(type, TypeName, StringComparison.OrdinalIgnoreCase);
    public IEnumerable<IContentType> BaseTypes => throw new NotSupportedException();
  }
}
