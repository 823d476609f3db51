using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>The editor tag of one quick fix: squiggles, scrollbar marks and QuickInfo read the fix from it.</summary>
    internal class QuickFixTag : ITag
    {
        public QuickFixTag(IQuickFix fix)
        {
            Fix = fix;
        }

        public IQuickFix Fix { get; private set; }
    }

    /// <summary>Tags the current file's fixes of the buffer's BufferListener, anew each time its results are updated.</summary>
    internal sealed class QuickFixTagger : ITagger<QuickFixTag>, IDisposable
    {
        private readonly ITextBuffer _buffer;
        private BufferListener _listener;

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public QuickFixTagger(ITextBuffer buffer, BufferListener listener)
        {
            _buffer = buffer;
            _listener = listener;
            _listener.ResultsUpdated += OnResultsUpdated;
        }

        public IEnumerable<ITagSpan<QuickFixTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            var fixes = _listener?.Results?.CurrentFileFixes;
            if (fixes == null || spans.Count == 0)
                yield break;

            ITextSnapshot snapshot = spans[0].Snapshot;
            foreach (IQuickFix fix in fixes.ToArray())
            {
                if (fix?.TriggerSpan == null || fix.TriggerSpan.TextBuffer != snapshot.TextBuffer)
                    continue;
                SnapshotSpan span = fix.TriggerSpan.GetSpan(snapshot);
                if (spans.IntersectsWith(new NormalizedSnapshotSpanCollection(span)))
                    yield return new TagSpan<QuickFixTag>(span, new QuickFixTag(fix));
            }
        }

        private void OnResultsUpdated(object sender, ParseResultsEventArgs e)
        {
            ITextSnapshot snapshot = _buffer.CurrentSnapshot;
            TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }

        public void Dispose()
        {
            if (_listener == null)
                return;
            _listener.ResultsUpdated -= OnResultsUpdated;
            _listener.Dispose();
            _listener = null;
        }
    }

    [Export(typeof(ITaggerProvider))]
    [ContentType("C/C++")]
    [TagType(typeof(QuickFixTag))]
    internal sealed class QuickFixTaggerProvider : ITaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            VaCodeInspectionsPackage.EnsureLoaded();
            BufferListener listener = BufferListener.AcquireFor(buffer);
            if (listener == null)
                return null;
            return new QuickFixTagger(buffer, listener) as ITagger<T>;
        }
    }

    /// <summary>Results of a parse, as BufferListener.ResultsUpdated hands them on.</summary>
    public class ParseResultsEventArgs : EventArgs
    {
        public ParseResultsEventArgs(IParseResults results)
        {
            Results = results;
        }

        public IParseResults Results { get; }
    }
}
