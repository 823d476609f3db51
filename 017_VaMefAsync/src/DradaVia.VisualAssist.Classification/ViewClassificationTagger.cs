/*
 * Adds view-level behaviour to the buffer tagger: it keeps a per-view LineValueCache of line
 * classification flags and ties its lifetime to the view. The constructor subscribes to the view's
 * Closed and LostAggregateFocus events, and ReleaseResources unsubscribes and drops the cache.
 * Content-type, settings and reclassify changes rebuild or reset the line cache before the base
 * handling runs. The tag aggregator comes from the view-level factory instead of the buffer one.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Diagnostics.Eventing.Reader;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.Classification
{
    class ViewClassificationTagger : VaClassificationTagger
    {
        private ITextView textView = null;
        LineValueCache<ClassificationFlags> extractTags = null;

        public ViewClassificationTagger(ITextView textView, ITextBuffer buffer, ClassificationProviderBase provider, int slice) : base(buffer, provider, slice)
        {
            // Must be created on the UI thread because it subscribes to view events.
            ThreadHelper.ThrowIfNotOnUIThread();
            this.textView = textView;

            this.textView.Closed += new EventHandler(OnViewClosedJTF);
            this.textView.LostAggregateFocus += new EventHandler(OnViewLostFocus);

            this.extractTags = new LineValueCache<ClassificationFlags>(textView);
        }

        /// <summary>
        /// Closing the view calls this. Removing a new EventHandler works because delegates built
        /// from the same instance method compare equal.
        /// </summary>
        protected override void ReleaseResources()
        {
            base.ReleaseResources();            
            this.extractTags?.ReleaseResources();
            this.extractTags = null;
            
            if (null != textView)
            {
                textView.Closed -= new EventHandler(OnViewClosedJTF);
                textView.LostAggregateFocus -= new EventHandler(OnViewLostFocus);
                // Clearing textView makes IsReady false and stops EnsureTagAggregator from
                // building a new aggregator.
                textView = null;
            }
        }

        protected override void OnContentTypeChanged(object sender, ContentTypeChangedEventArgs e)
        {
            this.extractTags?.ReleaseResources();
            // The old cache is released and a fresh one built, so flags computed under the
            // previous content type are not reused.
            this.extractTags = new LineValueCache<ClassificationFlags>(this.textView);
            base.OnContentTypeChanged(sender, e);
        }

        private void OnViewLostFocus(object sender, EventArgs e)
        {
            // Losing focus empties the shared colour cache, so colours are looked up again.
            ColorCache.ClearCache();
        }

        /// <summary>
        /// Records the flags for a classified line range, with its padding, in the per-view cache
        /// that GetLineKind reads back.
        /// </summary>
        protected override void OnLineClassified(int start, int end, int padding, ClassificationFlags flags)
        {
            this.extractTags.SetValue(start, end, padding, flags);
        }

        protected override ClassificationFlags GetLineKind(int minLine, int maxLine, int padding)
        {
            ClassificationFlags retVal;
            this.extractTags.TryGetValue(minLine, maxLine, padding, out retVal);
            return retVal;
        }

        protected override void OnSettingsChanged(object sender, EventArgs e)
        {
            ThreadHelper.ThrowIfNotOnUIThread("OnSettingsChanged");
            ColorCache.ClearCache();
            // Settings changes clear both the colour cache and the line flags before the base
            // class reacts.
            this.extractTags.Reset(false, "OnSettingsChanged");
            base.OnSettingsChanged(sender, e);
        }

        protected override void OnReclassify(object sender, ReclassifyEventArgs e)
        {
            this.extractTags.Reset(false, "OnReclassify");
            base.OnReclassify(sender, e);
        }

        protected override bool IsReady
        {
            // Stays false once the view has closed, even if the base class is ready.
            get { return (null != textView) && base.IsReady; }
        }

        protected override PropertyCollection GetProperties()
        {
            return textView?.Properties;
        }

        private void OnViewClosedJTF(object sender, EventArgs e)
        {
            this.ReleaseResources();
        }

        protected override void EnsureTagAggregator()
        {
            if (null == TagAggregator && null != TextBuffer && null != textView)
            {
                if (VaUtils.IsSupportedContentType(TextBuffer.ContentType))
                {
                    // The view aggregator is built only once, and only for supported content
                    // types; otherwise TagAggregator remains null.
                    this.TagAggregator = Host.ViewTagAggregatorFactory.CreateTagAggregator<IClassificationTag>(textView);
                }
            }
        }
    }
}
