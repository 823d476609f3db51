/*
 * Turns QuickFixTag tags from a buffer tag aggregator into QuickFixAdornmentTag tags for C/C++
 * views. It keeps only fixes whose level configuration has a visual style other than None, and
 * only while the underline setting is on. The provider makes one tagger per view whose top buffer
 * is the buffer being tagged, and gives it a new aggregator. The tagger forwards the aggregator's
 * change notifications as its own TagsChanged events, mapped onto its buffer. Cleanup runs on view
 * close or on Dispose; because it nulls the fields, a second call does nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

namespace TelvoVan.VaCodeInspections.Adornments
{
    internal class QuickFixAdornmentTagger : ITagger<QuickFixAdornmentTag>, IDisposable
    {
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        private ITextBuffer _textBuffer;
        private ITextView _textView;
        private ITagAggregator<QuickFixTag> _aggregator;

        public QuickFixAdornmentTagger(ITextBuffer textBuffer, ITextView textView, ITagAggregator<QuickFixTag> aggregator)
        {
            _textBuffer = textBuffer;
            _textView = textView;
            _textView.Closed += OnTextViewClosed;

            _aggregator = aggregator;
            _aggregator.TagsChanged += OnAggregatorTagsChanged;
        }

        public IEnumerable<ITagSpan<QuickFixAdornmentTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // The setting is read on every request, so once it is off no tags are produced on the
            // next call.
            if (Settings.UnderlineCodeIssues)
            {
                var snapshot = _textBuffer.CurrentSnapshot;
                // An empty snapshot cannot hold a trigger span, so the aggregator is not queried.
                if (snapshot.Length == 0)
                    yield break;

                foreach (var tagSpan in _aggregator.GetTags(spans))
                {
                    var visualStyle = tagSpan.Tag.Fix.GetLevelConfiguration().VisualStyle;

                    if (visualStyle != QuickFixVisualStyle.None)
                    {
                        // The tag covers the fix's own TriggerSpan on the current snapshot, not
                        // the aggregator's mapped span.
                        var span = tagSpan.Tag.Fix.TriggerSpan.GetSpan(snapshot);
                        yield return new TagSpan<QuickFixAdornmentTag>(span, new QuickFixAdornmentTag(tagSpan.Tag.Fix));
                    }
                }
            }
        }

        private void OnTextViewClosed(object sender, EventArgs e)
        {
            Cleanup();
        }

        private void OnAggregatorTagsChanged(object sender, TagsChangedEventArgs e)
        {
            var tagsChanged = TagsChanged;
            if (tagsChanged != null)
            {
                // One changed mapping span can map to several snapshot spans in this buffer, and
                // each one gets its own event.
                foreach (var span in e.Span.GetSpans(_textBuffer))
                {
                    tagsChanged(this, new SnapshotSpanEventArgs(span));
                }
            }
        }

        public void Dispose()
        {
            Cleanup();
        }

        private void Cleanup()
        {
            if (_aggregator != null)
            {
                // Unhooking before Dispose stops the aggregator from calling back into a tagger
                // whose fields are being nulled.
                _aggregator.TagsChanged -= OnAggregatorTagsChanged;
                _aggregator.Dispose();
                _aggregator = null;
            }

            if (_textView != null)
            {
                _textView.Closed -= OnTextViewClosed;
                _textView = null;
            }

            _textBuffer = null;
        }
    }

    [Export(typeof(IViewTaggerProvider))]
    [ContentType("C/C++")]
    [TagType(typeof(QuickFixAdornmentTag))]
    [Order(Before = "Default")]
    internal class QuickFixAdornmentTaggerProvider : IViewTaggerProvider
    {
        [Import]
        internal IBufferTagAggregatorFactoryService BufferTagAggregatorFactoryService = null; // Set via MEF

        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer textBuffer)
            where T : ITag
        {
            // A null result means no tagger for this view. That happens when the MEF import is
            // missing, when an argument is null, when the buffer is not the view's own buffer, or
            // when the aggregator cannot be made.
            VaCodeInspectionsPackage.EnsureLoaded();

            if (BufferTagAggregatorFactoryService == null)
                return null;

            if (textBuffer == null || textView == null)
                return null;

            // We only want to operate on the original buffer to which we're attached; ignore projection buffers that include us.
            if (textBuffer != textView.TextBuffer)
                return null;

            var aggregator = BufferTagAggregatorFactoryService.CreateTagAggregator<QuickFixTag>(textBuffer);
            if (aggregator == null)
                return null;

            // The cast yields null when T is not a type that ITagger<QuickFixAdornmentTag> can be
            // treated as.
            return new QuickFixAdornmentTagger(textBuffer, textView, aggregator) as ITagger<T>;
        }
    }
}
