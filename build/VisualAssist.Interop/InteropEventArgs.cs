using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using System;

// Event-args of VaManagedService's events (constructed at the raise sites in 014 VaManagedService.Events.cs); the types were in the
// missing C++/CLI half.
namespace DradaVia.VisualAssist.Interop
{
    public class ReclassifyEventArgs : EventArgs
    {
        public ReclassifyEventArgs(IVsTextBuffer buffer) { VsTextBuffer = buffer; }

        public IVsTextBuffer VsTextBuffer { get; }
    }

    public class MarkerAddedEventArgs : EventArgs
    {
        public MarkerAddedEventArgs(IVsTextView textView, int type, int id, int offsetIntoLine, int length, int line)
        {
            TextView = textView; Type = type; Id = id; Offset = offsetIntoLine; Length = length; Line = line;
        }

        // Position-based marker: Offset is the buffer position, Line is -1.
        public MarkerAddedEventArgs(IVsTextView textView, int type, int id, int pos, int length)
            : this(textView, type, id, pos, length, -1)
        {
        }

        public IVsTextView TextView { get; }
        public int Type { get; }
        public int Id { get; }
        public int Offset { get; }
        public int Length { get; }
        public int Line { get; }
    }

    public class MarkerRemovedEventArgs : EventArgs
    {
        public MarkerRemovedEventArgs(IVsTextView textView, int type, int id, int lineStart, int lineEnd)
        {
            TextView = textView; Type = type; Id = id; LineStart = lineStart; LineEnd = lineEnd;
        }

        public IVsTextView TextView { get; }
        public int Type { get; }
        public int Id { get; }
        public int LineStart { get; }
        public int LineEnd { get; }
    }

    public class FindStateUpdatedEventArgs : EventArgs
    {
        public FindStateUpdatedEventArgs(IVsTextView textView, string text, int wholeWord, int matchCase, int regExp)
        {
            TextView = textView; Text = text; WholeWord = wholeWord != 0; MatchCase = matchCase != 0; RegExp = regExp != 0;
        }

        public IVsTextView TextView { get; }
        public string Text { get; }
        public bool WholeWord { get; }
        public bool MatchCase { get; }
        public bool RegExp { get; }
    }

    public class FindStateClearedEventArgs : EventArgs
    {
        public FindStateClearedEventArgs(IVsTextView textView) { TextView = textView; }

        public IVsTextView TextView { get; }
    }

    public class QuickActionEventArgs : EventArgs
    {
        public QuickActionEventArgs(int pos) { Position = pos; }

        public int Position { get; }
    }

    public class TestEventArgs : EventArgs
    {
        public TestEventArgs(string name, bool ending, bool automated)
        {
            Name = name; IsStarting = !ending;
        }

        public string Name { get; }
        public bool IsStarting { get; }
    }

    public class VsDisplayedChangedArgs : EventArgs
    {
        public VsDisplayedChangedArgs()
        {
        }

        public VsDisplayedChangedArgs(VsChange change, ITextView textView)
        {
            Change = change; TextView = textView;
        }

        public VsChange Change { get; set; }
        public ITextView TextView { get; set; }
        public bool IsDisplayed { get; set; }
    }
}
