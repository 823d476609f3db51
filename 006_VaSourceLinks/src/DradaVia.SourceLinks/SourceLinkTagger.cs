/*
 * Supplies clickable link tags and quick-info popups for source links in Visual Studio editor
 * views. SourceLinkTaggerProvider creates one SourceLinkTagger per primary-document or peek view.
 * Each tagger owns a ViewLinkCache and SourceLinkAdornments, raises TagsChanged for lines as they
 * are laid out, and yields a LinkTag for each cached link marker on the visible lines.
 * SourceLinkQuickInfo works in two steps: ShowLink stores a QuickInfoContainer under a key and
 * triggers a quick-info session, then the editor calls AugmentQuickInfoSession, which shows the
 * stored cards under the trigger point and drops the rest. Static state is shared across views: a
 * registry of quick-info instances that ClearAll empties, and the tagger of the focused view.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Outlining;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace DradaVia.SourceLinks {
    /// <summary>
    /// Holds quick-info cards for one buffer and drives at most one quick-info session at a time,
    /// which it tracks in m_Session.
    /// </summary>
    internal class SourceLinkQuickInfo : IQuickInfoSource, IDisposable
    {
        /// <summary>
        /// Cards keyed by the caller's key. A SortedDictionary uses the default comparer, so every
        /// key must be comparable with the other keys stored.
        /// </summary>
        IDictionary<object, QuickInfoContainer> m_Contents;
        IQuickInfoSession m_Session;
        IQuickInfoBroker m_Broker;

        /// <summary>
        /// Every constructed instance that has not been disposed, so that ClearAll can reach them
        /// all. Guarded by locking the list itself.
        /// </summary>
        static List<SourceLinkQuickInfo> m_Providers = new List<SourceLinkQuickInfo>();
        bool m_IsDisposed;

        public SourceLinkQuickInfo(IQuickInfoBroker broker)
        {
            m_Broker = broker;
            m_IsDisposed = false;
            m_Contents = new SortedDictionary<object, QuickInfoContainer>();

            lock (m_Providers) {
                m_Providers.Add(this);
            }
        }

        public static SourceLinkQuickInfo GetForBuffer(ITextBuffer textBuffer, IQuickInfoBroker broker)
        {
            // Only one quick info source per text buffer
            HwPackage.EnsurePackageLoaded();
            // The singleton is keyed by type, so the broker passed on the first call is kept and
            // brokers passed on later calls are ignored.
            return textBuffer.Properties.GetOrCreateSingletonProperty(typeof(SourceLinkQuickInfo), () => new SourceLinkQuickInfo(broker));
        }

        public void AugmentQuickInfoSession(IQuickInfoSession quickInfoSession, IList<object> quickInfoContent, out ITrackingSpan applicableToSpan)
        {
            // The out value must be assigned on every path. Null tells the broker that this source
            // contributed no span.
            applicableToSpan = null;
            if (!SourceLinkManager.IsEnabled()) return;

            // Adopting a different session first dismisses the previous one and removes its
            // content, so only one session is tracked.
            SetNewSession(quickInfoSession);

            lock (m_Contents)
            {
                // Create list of contents to remove to avoid modifying the collection while enumerating it
                List<object> contentsToRemove = new List<object>(m_Contents.Count);

                // Populate quick info content
                foreach (KeyValuePair<object, QuickInfoContainer> entry in m_Contents)
                {
                    QuickInfoContainer content = entry.Value;
                    ITrackingSpan span = content.GetTrackingSpan();
                    // A card survives only while it is inside the 5000 window checked by
                    // IsWithinTimeWindow and its span contains the trigger point. Every other card
                    // is removed below.
                    if (content != null && content.IsWithinTimeWindow(5000) && span != null)
                    {
                        // The trigger point and the card span are both taken in the buffer's
                        // current snapshot, so the containment test compares positions in the same
                        // version of the text.
                        ITextSnapshot currentSnapshot = ((IIntellisenseSession)quickInfoSession).TextView.TextBuffer.CurrentSnapshot;
                        SnapshotPoint? currentPoint = ((IIntellisenseSession)quickInfoSession).GetTriggerPoint(currentSnapshot);
                        if (currentPoint.HasValue)
                        {
                            SnapshotSpan currentSpan = span.GetSpan(currentSnapshot);
                            if (currentSpan.Contains(currentPoint.Value))
                            {
                                // Add this quick info card
                                quickInfoContent.Add(content);

                                // Narrow the resulting span to the overlap with the spans accumulated so far
                                if (applicableToSpan == null)
                                {
                                    // If a first card spans 10..30 and a second spans 20..40, the
                                    // result becomes 20..30. When the spans do not overlap, the
                                    // earlier span is kept unchanged.
                                    applicableToSpan = span;
                                }
                                else
                                {
                                    SnapshotSpan snapshotSpan = applicableToSpan.GetSpan(currentSnapshot);
                                    SnapshotSpan? intersection = snapshotSpan.Overlap(currentSpan);
                                    if (intersection != null)
                                        applicableToSpan = currentSnapshot.CreateTrackingSpan(intersection.Value, applicableToSpan.TrackingMode, applicableToSpan.TrackingFidelity);
                                }
                                // Skips the removal step, so a matching card stays available for
                                // later recalculations of the session.
                                continue;
                            }
                        }
                    }

                    // Not needed card, to be removed
                    contentsToRemove.Add(entry.Key);
                }

                // Do the actual removal
                foreach (object toRemove in contentsToRemove)
                {
                    // Removed cards are gone for good. Only another ShowLink call with the same
                    // key brings a card back.
                    m_Contents.Remove(toRemove);
                }
            }
        }

        /// <summary>
        /// The flag makes repeated calls no-ops. Leaving the registry stops ClearAll from touching
        /// this instance, and any live session is dismissed.
        /// </summary>
        public void Dispose()
        {
            if (!m_IsDisposed)
            {
                m_IsDisposed = true;
                lock (m_Providers) {
                    m_Providers.Remove(this);
                }
                StopSession(true);
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Locks the registry first and then each instance's cards, always in that order. Only the
        /// cards are cleared; open sessions are left as they are.
        /// </summary>
        public static void ClearAll()
        {
            lock (m_Providers) {
                foreach (SourceLinkQuickInfo provider in m_Providers)
                {
                    lock (provider.m_Contents) {
                        provider.m_Contents.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Has two paths. If the tracked session is live and already shows the card under this key
        /// with the same span and mouse tracking, that card is updated in place and recalculated.
        /// Otherwise a new card is stored, the old session is stopped and a fresh session is
        /// triggered, whose augment call picks the card up.
        /// </summary>
        public void ShowLink(object key, object newContent, object data, ITrackingPoint point, ITrackingSpan span, ITextView quickInfoTextView, bool trackMouse = true)
        {
            lock (m_Contents)
            {
                if (m_Session != null && !IsSessionDismissed(m_Session) && m_Broker != null && m_Broker.IsQuickInfoActive(quickInfoTextView))
                {
                    ReadOnlyCollection<IQuickInfoSession> sessions = m_Broker.GetSessions(quickInfoTextView);
                    QuickInfoContainer content;
                    if (sessions != null && sessions.Contains(m_Session) &&
                        m_Contents.TryGetValue(key, out content) &&
                        content != null &&
                        content.Parent != null &&
                        content.IsSameSpan(span, quickInfoTextView.TextSnapshot) &&
                        m_Session.QuickInfoContent != null &&
                        m_Session.QuickInfoContent.Contains(content) &&
                        m_Session.TrackMouse == trackMouse)
                    {
                        content.Initialize(newContent, data, span, trackMouse);
                        m_Session.Recalculate();
                        return;
                    }
                }
                // Replaces any card already stored under the same key.
                m_Contents[key] = new QuickInfoContainer(newContent, data, span, trackMouse);
            }

            if (m_Session != null)
            {
                // Runs outside the lock. The Dismissed handler is detached before dismissal, so
                // stopping does not re-enter through OnDismissed.
                StopSession(true);
            }

            // If another quick-info session is still active for the view, nothing is triggered.
            // The card waits in m_Contents until a later augment finds it inside its time window.
            if (m_Broker != null && !m_Broker.IsQuickInfoActive(quickInfoTextView))
            {
                m_Session = m_Broker.TriggerQuickInfo(quickInfoTextView, point, trackMouse);
                // TriggerQuickInfo may hand back null. SetSessionEvents ignores null, and
                // m_Session then stays null.
                SetSessionEvents(m_Session, true);
            }
        }

        /// <summary>
        /// Is a no-op for the session already tracked, so repeated augment calls for one session
        /// never attach the handler twice.
        /// </summary>
        private void SetNewSession(IQuickInfoSession session)
        {
            if (m_Session != session)
            {
                StopSession(true);

                m_Session = session;
                SetSessionEvents(m_Session, true);
            }
        }


        /// <summary>
        /// Detaches the handler before dismissing, so the dismissal does not call back into
        /// OnDismissed. A session that is already dismissed is not dismissed again. Every caller
        /// shown here passes true.
        /// </summary>
        private void StopSession(bool endSession = true)
        {
            if (m_Session != null)
            {
                SetSessionEvents(m_Session, false);

                if (!IsSessionDismissed(m_Session) && endSession)
                {
                    DismissSession(m_Session);
                }

                QuickInfoContainer.RemoveExistingContent(m_Session);
                m_Session = null;
            }
        }

        private static void DismissSession(IQuickInfoSession session)
        {
            session.Dismiss();
        }

        private static bool IsSessionDismissed(IQuickInfoSession session)
        {
            return session.IsDismissed;
        }

        private void SetSessionEvents(IQuickInfoSession session, bool bSet)
        {
            if (session == null)
                return;

            if (bSet) {
                // Attached once per adopted session; StopSession makes the matching removal.
                session.Dismissed += this.OnDismissed;
            } else {
                session.Dismissed -= this.OnDismissed;
            }
        }

        /// <summary>
        /// Ignores events from sessions other than the tracked one. When the tracked session is
        /// dismissed elsewhere, the local state is cleared; IsDismissed is then true, so Dismiss is
        /// not called a second time.
        /// </summary>
        private void OnDismissed(object sender, EventArgs e)
        {
            if (m_Session == sender)
            {
                StopSession(true);
            }
        }
    }

    /// <summary>
    /// Tags link markers on the visible lines of one view and keeps its cache and adornments in
    /// step with layout, content type and settings changes.
    /// </summary>
    internal sealed class SourceLinkTagger : ITagger<LinkTag>
    {
        private readonly ITextView m_View;
        private readonly ITextBuffer m_Buffer;
        private ITagAggregator<IClassificationTag> m_Aggregator;

        /// <summary>
        /// Tagger of the most recently focused view, shared across all views. It is set on focus
        /// and cleared on lost focus or close.
        /// </summary>
        private static SourceLinkTagger m_Current;
        private bool m_IsPlainText;
        private readonly ViewLinkCache m_LinkCache;
        private readonly SourceLinkAdornments m_Adornments;

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        internal SourceLinkTagger(ITextView view, ITextBuffer buffer, ITagAggregator<IClassificationTag> aggregator, IEditorFormatMap map, IOutliningManager outlining)
        {
            // Order matters here: the cache needs the plain-text flag, and the adornments need the
            // cache. The as-cast gives null for a view that is not a WPF view.
            SourceLinkManager.ReloadInvalidSolutionOptions();

            m_Buffer = buffer;
            m_View = view;
            m_Aggregator = aggregator;

            m_IsPlainText = SourceLinkManager.IsPlainTextContentType(m_Buffer.ContentType);
            m_LinkCache = new ViewLinkCache(m_View, m_Aggregator, m_IsPlainText);
            m_Adornments = new SourceLinkAdornments(m_View as IWpfTextView, m_LinkCache, map, outlining);

            //
            // Setup event handlers
            //
            m_Buffer.ContentTypeChanged += OnContentTypeChange;
            m_View.Closed += this.OnClosed;
            m_View.GotAggregateFocus += this.OnGotFocus;
            m_View.LostAggregateFocus += this.OnLostFocus;

            m_View.LayoutChanged += OnLayoutChanged;

            // Each subscription made here is undone in OnClosed.
            SourceLinkManager.AddSettingsChanged(OnSettingsChanged);
        }

        void OnContentTypeChange(object sender, ContentTypeChangedEventArgs e)
        {
            // Switching content type can flip plain-text mode. The cache switches to on-demand
            // scanning to match, adornments are rebuilt, and tags are invalidated for the whole
            // buffer.
            m_IsPlainText = SourceLinkManager.IsPlainTextContentType(m_Buffer.ContentType);

            m_LinkCache.SetOnDemand(m_IsPlainText);
            m_Adornments.ClearAdornments();
            m_Adornments.RequestRefresh(true, true);

            InvokeTagsChanged();
        }

        void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            if (SourceLinkManager.IsEnabled())
            {
                // Raises TagsChanged only for new or reformatted lines, so the editor asks again
                // for tags on just those lines.
                PrepareLines(e.NewOrReformattedLines);
            }
        }

        private void OnLostFocus(object sender, EventArgs e)
        {
            // Clears the shared field whether or not it currently points at this instance.
            m_Current = null;
        }

        private void OnGotFocus(object sender, EventArgs e)
        {
            m_Current = this;
        }

        internal static SourceLinkTagger GetCurrent()
        {
            return m_Current;
        }

        internal ViewLinkCache GetScanner()
        {
            return m_LinkCache;
        }

        internal ITextView GetTextView()
        {
            return m_View;
        }

        internal ITextBuffer GetTextBuffer()
        {
            return m_Buffer;
        }

        internal SourceLinkAdornments GetAdornmentManager()
        {
            return m_Adornments;
        }

        internal void ProcessAllTags(Action<IEnumerable<ITagSpan<LinkTag>>> action)
        {
            if (action != null && m_Buffer != null)
            {
                // Although the whole buffer is passed, GetTags walks only the view's visible
                // lines, so the action receives tags for those lines alone.
                SnapshotSpan span = new SnapshotSpan(m_Buffer.CurrentSnapshot, 0, m_Buffer.CurrentSnapshot.Length);
                action(GetTags(new NormalizedSnapshotSpanCollection(span)));
            }
        }

        /// <summary>
        /// This is an iterator, so its checks run only when the result is enumerated. While
        /// disabled, enumerating it also clears the cache and the adornments. Tags come from every
        /// visible line, not only from the requested spans; spans[0] supplies just the snapshot
        /// used to map markers.
        /// </summary>
        public IEnumerable<ITagSpan<LinkTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            if (!SourceLinkManager.IsEnabled())
            {
                m_LinkCache.ClearCache(); // Remove existing links and adornments created by this instance
                m_Adornments.ClearAdornments();
                yield break;
            }

            if (spans == null || spans.Count == 0)
                yield break;

            if (m_IsPlainText && !SourceLinkManager.IsPlainTextEnabled())
                yield break;

            ITextSnapshot snapshot = spans[0].Snapshot;
            if (snapshot == null || snapshot.TextBuffer == null)
                yield break;

            // View lines cannot be read during layout. The layout-changed handler later raises
            // TagsChanged for these lines, so tags are asked for again.
            if (m_View == null || m_View.InLayout || m_View.IsClosed)
                yield break;

            ITextViewLineCollection lines = m_View.TextViewLines;
            if (lines == null || !lines.IsValid || lines.Count == 0)
                yield break;

            foreach (ITextViewLine line in lines)
            {
                DocumentContext context;
                // Lines with no cached links are skipped.
                if (!m_LinkCache.TryGetLinks(line, false, out context))
                    continue;

                foreach (LinkMarker marker in context.Links)
                {
                    // A marker that cannot be mapped onto this snapshot yields no tag.
                    SnapshotSpan? markerSpan = marker.GetMarkerSpan(snapshot);
                    if (!markerSpan.HasValue)
                        continue;

                    yield return new TagSpan<LinkTag>(markerSpan.Value, new LinkTag(marker, line));
                }
            }
        }

        /// <summary>
        /// Undoes each subscription made by the constructor and disposes the aggregator that the
        /// provider created for this tagger. The shared current tagger is cleared only if it is
        /// this one.
        /// </summary>
        void OnClosed(object sender, EventArgs e)
        {
            if (m_Current == this)
            {
                m_Current = null;
            }

            if (m_View != null)
            {
                m_View.Closed -= this.OnClosed;
                m_View.GotAggregateFocus -= this.OnGotFocus;
                m_View.LostAggregateFocus -= this.OnLostFocus;
                m_View.LayoutChanged -= OnLayoutChanged;
            }

            SourceLinkManager.RemoveSettingsChanged(OnSettingsChanged);

            if (m_Aggregator != null)
            {
                m_Aggregator.Dispose();
                m_Aggregator = null;
            }

            if (m_Buffer != null)
            {
                m_Buffer.ContentTypeChanged -= OnContentTypeChange;
            }
        }

        private void DoTagsChanged(SnapshotSpan span)
        {
            // Copies the handler first, so an unsubscribe between the null check and the call
            // cannot cause a null invocation.
            EventHandler<SnapshotSpanEventArgs> handler = TagsChanged;
            if (handler != null) {
                handler(this, new SnapshotSpanEventArgs(span));
            }
        }

        private void PrepareLine(ITextViewLine line)
        {
            if (line == null || m_Buffer == null)
                return;

            // One view line can map to several spans in the buffer, and each span gets its own
            // TagsChanged event.
            foreach (SnapshotSpan item in line.ExtentAsMappingSpan.GetSpans(m_Buffer))
            {
                DoTagsChanged(item);
            }
        }

        private void PrepareLines(IEnumerable<ITextViewLine> lines)
        {
            if (lines != null) {
                foreach (ITextViewLine line in lines) {
                    PrepareLine(line);
                }
            }
        }

        private void InvokeTagsChanged()
        {
            if (m_Buffer != null) {
                // Invalidates tags for the whole current snapshot.
                DoTagsChanged(new SnapshotSpan(m_Buffer.CurrentSnapshot, 0, m_Buffer.CurrentSnapshot.Length));
            }
        }

        private void OnSettingsChanged(object sender, EventArgs e)
        {
            // Settings can change what counts as a link, so the cache and adornments are rebuilt
            // before tags are invalidated.
            m_LinkCache.ClearCache();
            m_Adornments.ClearAdornments();
            m_Adornments.RequestRefresh(true, true);
            InvokeTagsChanged();
        }
    }

    /// <summary>
    /// Exported through MEF for every content type. Declaring LinkTag lets the editor ask this
    /// provider for link taggers.
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("any")]
    [TagType(typeof(LinkTag))]
    internal sealed class SourceLinkTaggerProvider : IViewTaggerProvider {
        [Import]
        internal IViewTagAggregatorFactoryService viewTagAggregatorFactory;

        [Import]
        internal IBufferTagAggregatorFactoryService bufferTagAggregatorFactory;

        [Import]
        internal IEditorFormatMapService formatMapService;

        [Import]
        internal IOutliningManagerService outliningService;

        /// <summary>
        /// Defines an adornment layer drawn above the text-marker layer, in document-role views
        /// only.
        /// </summary>
        [Export(typeof(AdornmentLayerDefinition))]
        [Name("VA_SourceLinks_Ardornment")]
        [Order(After = Microsoft.VisualStudio.Text.Editor.PredefinedAdornmentLayers.TextMarker)]
        [TextViewRole(PredefinedTextViewRoles.Document)]
        internal AdornmentLayerDefinition adornmentLayer;

        /// <summary>
        /// Returns null when an import is missing, when the buffer is not the view's own buffer, or
        /// when the view is neither a primary document nor an embedded peek view. Otherwise one
        /// tagger per view is kept as a property keyed by its type. The as-cast returns null when T
        /// is not a tag type the tagger implements.
        /// </summary>
        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer textBuffer) where T : ITag
        {
            if (outliningService == null || bufferTagAggregatorFactory == null || viewTagAggregatorFactory == null)
                return null;
            if (textView.TextBuffer != textBuffer)
                return null;
            if (!textView.Roles.Contains(PredefinedTextViewRoles.PrimaryDocument) && !textView.Roles.Contains("EMBEDDED_PEEK_TEXT_VIEW"))
                return null;
            return ((Microsoft.VisualStudio.Utilities.IPropertyOwner)textView).Properties.GetOrCreateSingletonProperty(
                () => new SourceLinkTagger(
                    textView,
                    textBuffer,
                    bufferTagAggregatorFactory.CreateTagAggregator<IClassificationTag>(textBuffer),
                    formatMapService.GetEditorFormatMap(textView),
                    outliningService.GetOutliningManager(textView))
            ) as ITagger<T>;
        }
    }
}
