using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace DradaVia.VisualAssist
{
    // Makes the VaErrorTags that VaKeyProcessor/VaMouseProcessor read: one tagger per view, fed by the markers the
    // core creates and invalidates for that view (VaManagedService.MarkerAdded/MarkerRemoved; missing in the tree).
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("code")]
    [TagType(typeof(VaErrorTag))]
    [TextViewRole(PredefinedTextViewRoles.PrimaryDocument)]
    [TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
    internal sealed class VaErrorTaggerProvider : IViewTaggerProvider
    {
        [Import]
        internal IVsEditorAdaptersFactoryService editorAdapters = null;

        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            if (textView == null || buffer != textView.TextBuffer || editorAdapters == null || !VaManagedService.TryGet(out _))
                return null;

            return textView.Properties.GetOrCreateSingletonProperty(() =>
            {
                var tagger = new VaErrorTagger(buffer, nativeView => nativeView != null && editorAdapters.GetWpfTextView(nativeView) == textView);
                textView.Closed += (s, e) => tagger.Dispose();
                return tagger;
            }) as ITagger<T>;
        }
    }

    internal sealed class VaErrorTagger : ITagger<VaErrorTag>, IDisposable
    {
        // Marker types the core gives to CreateMarker.
        internal const int SpellingErrorMarker = 1;
        internal const int SyntaxErrorMarker = 2;

        private readonly ITextBuffer _buffer;
        private readonly Func<IVsTextView, bool> _isForView;
        private readonly List<Marker> _markers = new List<Marker>();
        private VaManagedService _service;

        private sealed class Marker
        {
            public int Type;
            public ITrackingSpan Span;
            public VaErrorTag Tag;
        }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public VaErrorTagger(ITextBuffer buffer, Func<IVsTextView, bool> isForView)
        {
            _buffer = buffer;
            _isForView = isForView;
            _service = VaManagedService.Get();
            _service.MarkerAdded += OnMarkerAdded;
            _service.MarkerRemoved += OnMarkerRemoved;
        }

        public IEnumerable<ITagSpan<VaErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            if (spans.Count == 0)
                return Enumerable.Empty<ITagSpan<VaErrorTag>>();

            ITextSnapshot snapshot = spans[0].Snapshot;
            var result = new List<ITagSpan<VaErrorTag>>();
            lock (_markers)
            {
                foreach (Marker marker in _markers)
                {
                    SnapshotSpan span = marker.Span.GetSpan(snapshot);
                    if (spans.IntersectsWith(span))
                        result.Add(new TagSpan<VaErrorTag>(span, marker.Tag));
                }
            }
            return result;
        }

        // Position markers have Line -1 and the buffer position in Offset; line markers an offset into Line.
        private void OnMarkerAdded(object sender, MarkerAddedEventArgs e)
        {
            if ((e.Type != SpellingErrorMarker && e.Type != SyntaxErrorMarker) || !_isForView(e.TextView))
                return;

            ITextSnapshot snapshot = _buffer.CurrentSnapshot;
            if (e.Line >= snapshot.LineCount)
                return;
            int start = Math.Min((e.Line < 0 ? 0 : snapshot.GetLineFromLineNumber(e.Line).Start.Position) + e.Offset, snapshot.Length);
            var span = new SnapshotSpan(snapshot, start, Math.Min(e.Length, snapshot.Length - start));
            VaErrorTag tag = e.Type == SpellingErrorMarker ? new VaSpellingErrorTag(e.Id, span.GetText()) : (VaErrorTag)new VaSyntaxErrorTag(e.Id);
            lock (_markers)
                _markers.Add(new Marker { Type = e.Type, Span = snapshot.CreateTrackingSpan(span, SpanTrackingMode.EdgeExclusive), Tag = tag });
            TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(span));
        }

        // One marker by id, or all of a type (-1: any) whose start line is in LineStart..LineEnd (-1: open end).
        private void OnMarkerRemoved(object sender, MarkerRemovedEventArgs e)
        {
            if (!_isForView(e.TextView))
                return;

            ITextSnapshot snapshot = _buffer.CurrentSnapshot;
            List<SnapshotSpan> removed = new List<SnapshotSpan>();
            lock (_markers)
            {
                _markers.RemoveAll(marker =>
                {
                    SnapshotSpan span = marker.Span.GetSpan(snapshot);
                    bool remove;
                    if (e.Id >= 0)
                        remove = marker.Tag.MarkerId == e.Id;
                    else
                    {
                        int line = span.Start.GetContainingLine().LineNumber;
                        remove = (e.Type < 0 || marker.Type == e.Type) && (e.LineStart < 0 || line >= e.LineStart) && (e.LineEnd < 0 || line <= e.LineEnd);
                    }
                    if (remove)
                        removed.Add(span);
                    return remove;
                });
            }
            foreach (SnapshotSpan span in removed)
                TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(span));
        }

        public void Dispose()
        {
            if (_service != null)
            {
                _service.MarkerAdded -= OnMarkerAdded;
                _service.MarkerRemoved -= OnMarkerRemoved;
                _service = null;
            }
        }
    }
}
