/*
 * Supplies Visual Studio Quick Info content for source-link tooltips, and GetForBuffer keeps one
 * instance per text buffer. Every constructed instance also sits in a static list so that ClearAll
 * can empty them together. Callers push a tooltip keyed by a provider object through
 * TriggerTooltip, which either refreshes a tooltip already on screen or stores a new one,
 * dismisses the tracked session and asks the broker to start a fresh Quick Info session. The
 * broker then calls GetQuickInfoItemAsync on the UI thread, which uses AddApplicableSpans to
 * collect the matching tooltips, drops the rest, and wraps the result in one item. The tracked
 * session is shared state: its StateChanged handler is attached when it becomes current and
 * detached when it is dismissed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.SourceLinks
{
	class SourceLinkQuickInfoSource : IAsyncQuickInfoSource, IDisposable
    {
        /// <summary>
        /// Holds at most one tooltip per provider object, and the dictionary itself serves as the
        /// lock for every read and write of it.
        /// </summary>
        IDictionary<object, SourceLinkTooltip> m_ToolTipByProvider;
        /// <summary>
        /// The session whose StateChanged event this instance is subscribed to, or null when none
        /// is tracked.
        /// </summary>
        IAsyncQuickInfoSession m_CurrentSession;
        IAsyncQuickInfoBroker m_IntellisenseBroker;
        bool m_IsDisposed;
        /// <summary>
        /// Locked on itself whenever it is read or changed; Dispose removes the instance again.
        /// </summary>
        private static List<SourceLinkQuickInfoSource> c_AllInstances = new List<SourceLinkQuickInfoSource>();

        /// <summary>
        /// Must run on the UI thread. The broker argument is used only when the buffer has no
        /// instance yet; later calls return the existing instance with its first broker.
        /// </summary>
        public static SourceLinkQuickInfoSource GetForBuffer(ITextBuffer A_TextBuffer, IAsyncQuickInfoBroker A_IntellisenseBroker)
        {
            var caller = "CreateForBuffer";
            ThreadHelper.ThrowIfNotOnUIThread(caller);

            HwPackage.InitAsyncControl();
            return A_TextBuffer.Properties.GetOrCreateSingletonProperty(typeof(SourceLinkQuickInfoSource), () => new SourceLinkQuickInfoSource(A_IntellisenseBroker));
        }

        public SourceLinkQuickInfoSource(IAsyncQuickInfoBroker A_IntellisenseBroker)
        {
            this.m_IntellisenseBroker = A_IntellisenseBroker;
            this.m_IsDisposed = false;
            this.m_ToolTipByProvider = new Dictionary<object, SourceLinkTooltip>();
            lock (c_AllInstances)
            {
                c_AllInstances.Add(this);
            }
        }

        /// <summary>
        /// Leaves A_Span null when the package is not loaded or no tooltip matches the session's
        /// trigger point.
        /// </summary>
        public void AddApplicableSpans(IAsyncQuickInfoSession A_Session, IList<object> A_QuickInfoContent, out ITrackingSpan A_Span)
        {
            A_Span = null;
            if (!HwPackage.IsLoaded)
            {
                return;
            }

            // A different session causes the previous one to be dismissed and unhooked before the
            // new one is tracked.
            this.CheckSession(A_Session);

            lock (this.m_ToolTipByProvider)
            {
                // Keys are gathered and removed after the loop, because removing from a dictionary
                // while enumerating it throws.
                var expired = new List<object>(this.m_ToolTipByProvider.Count);
                foreach (var provider in this.m_ToolTipByProvider)
                {
                    var tooltip = provider.Value;
                    var span = tooltip.GetTrackingSpan();

                    // A tooltip is kept only if it is within the 5000 display-time limit, has a
                    // span, and that span contains the trigger point in the current snapshot.
                    if ((!(tooltip == null) && tooltip.IsWithinDisplayTime(5000)) && (span != null))
                    {
                        var snapshot = A_Session.TextView.TextBuffer.CurrentSnapshot;
                        SnapshotPoint? pt = A_Session.GetTriggerPoint(snapshot);
                        if (pt.HasValue)
                        {
                            var pointSpan = span.GetSpan(snapshot);
                            if (pointSpan.Contains(pt.Value))
                            {
                                A_QuickInfoContent.Add(tooltip);
                                if (A_Span == null)
                                {
                                    A_Span = span;
                                }
                                else
                                {
                                    // With several matches the applicable span shrinks to their
                                    // overlap: a span of 10 to 30 followed by one of 20 to 40
                                    // yields 20 to 30, keeping the first span's tracking mode and
                                    // fidelity.
                                    var aggregateSpan = A_Span.GetSpan(snapshot);
                                    var overlap = aggregateSpan.Overlap(pointSpan);
                                    if (overlap.HasValue)
                                    {
                                        A_Span = snapshot.CreateTrackingSpan(overlap.Value, A_Span.TrackingMode, A_Span.TrackingFidelity);
                                    }
                                }

                                // Skips the expired list, so the entry stays in the dictionary.
                                continue;
                            }
                        }
                    }

                    // at this point, we didn't add the provider, either because it has expired or it doesn't overlap this current point
                    // so add it to the expired list
                    expired.Add(provider.Key);
                }

                foreach (object expiredProvider in expired)
                {
                    this.m_ToolTipByProvider.Remove(expiredProvider);
                }
            }
        }

        /// <summary>
        /// Only empties the stored tooltips and does not dismiss any session.
        /// </summary>
        public static void ClearAll()
        {
            lock (c_AllInstances)
            {
                foreach (var presenter in c_AllInstances)
                {
                    lock (presenter.m_ToolTipByProvider)
                    {
                        presenter.m_ToolTipByProvider.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Reuses a visible tooltip when it can. Otherwise it stores a new tooltip, dismisses the
        /// tracked session and triggers a new Quick Info session, whose content is gathered back
        /// through GetQuickInfoItemAsync.
        /// </summary>
        public void TriggerTooltip(object A_Provider, object A_StoryBoardContent, object A_CollapsedContent, ITrackingPoint A_TriggerPoint, ITrackingSpan A_ApplicableToSpan, ITextView A_View, bool A_UseSizeableLayout = true)
        {
            lock (this.m_ToolTipByProvider)
            {
                // The in-place refresh needs all of these: a live tracked session that is also the
                // broker's session for the view, a visible tooltip for the provider over the same
                // span inside that session's content, and a TrackMouse option that matches
                // A_UseSizeableLayout.
                if (this.m_CurrentSession != null && !IsSessionDismissed(this.m_CurrentSession))
                {
                    if (this.m_IntellisenseBroker != null && this.m_IntellisenseBroker.IsQuickInfoActive(A_View))
                    {
                        IAsyncQuickInfoSession session = this.m_IntellisenseBroker.GetSession(A_View);

                        if (session == this.m_CurrentSession)
                        {
                            SourceLinkTooltip tooltip;
                            if (this.m_ToolTipByProvider.TryGetValue(A_Provider, out tooltip))
                            {
                                if (tooltip != null && tooltip.IsVisible && tooltip.IsSameSpan(A_ApplicableToSpan, A_View.TextSnapshot))
                                {
                                    if ((this.m_CurrentSession.Content != null) &&
                                        this.m_CurrentSession.Content.Contains(tooltip) &&
                                        ((this.m_CurrentSession.Options & QuickInfoSessionOptions.TrackMouse) == QuickInfoSessionOptions.TrackMouse) == A_UseSizeableLayout)
                                    {
                                        tooltip.Initialize(A_StoryBoardContent, A_CollapsedContent, A_ApplicableToSpan, A_UseSizeableLayout);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                // Replaces any earlier tooltip for the same provider, so a later request
                // supersedes it.
                this.m_ToolTipByProvider[A_Provider] = new SourceLinkTooltip(A_StoryBoardContent, A_CollapsedContent, A_ApplicableToSpan, A_UseSizeableLayout);
            }

            // Runs outside the lock and unhooks the old session before any new one is started.
            if (this.m_CurrentSession != null)
            {
                    this.DismissSession(true);
            }

            // If Quick Info is still active for the view, no session is triggered, and the stored
            // tooltip waits for the next Quick Info request.
            if (this.m_IntellisenseBroker != null && !this.m_IntellisenseBroker.IsQuickInfoActive(A_View))
            {
                // Blocks until the broker returns the session; TrackMouse is requested only for
                // the sizeable layout.
                ThreadHelper.JoinableTaskFactory.Run(async () =>
                  {
                      var session = await this.m_IntellisenseBroker.TriggerQuickInfoAsync(A_View, A_TriggerPoint, A_UseSizeableLayout ? QuickInfoSessionOptions.TrackMouse : QuickInfoSessionOptions.None);
                      this.m_CurrentSession = session;
                  });
                  // Has no effect when the broker returned no session, because EnsureSessionState
                  // ignores null.
                  this.EnsureSessionState(this.m_CurrentSession, true);
            }
        }

        private void CheckSession(IAsyncQuickInfoSession A_Session)
        {
            if (this.m_CurrentSession != A_Session)
            {
                this.DismissSession(true);
                this.m_CurrentSession = A_Session;
                this.EnsureSessionState(this.m_CurrentSession, true);
            }
        }

        /// <summary>
        /// Detaches the handler first, so the Dismissed event raised by DismissAsync does not call
        /// back into this method. A_Cleanup false only skips that DismissAsync call; collapsing and
        /// clearing still happen.
        /// </summary>
        private void DismissSession(bool A_Cleanup = true)
        {
            if (this.m_CurrentSession != null)
            {
                this.EnsureSessionState(this.m_CurrentSession, false);
                if (!IsSessionDismissed(this.m_CurrentSession) && A_Cleanup)
                {
                    DismissSession(this.m_CurrentSession);
                }

                SourceLinkTooltip.CollapseAll(this.m_CurrentSession);

                this.m_CurrentSession = null;
            }
        }

        /// <summary>
        /// Blocks the calling thread until the dismissal completes.
        /// </summary>
        private static void DismissSession(IAsyncQuickInfoSession A_Session)
        {
            ThreadHelper.JoinableTaskFactory.Run(A_Session.DismissAsync);
        }

        private static bool IsSessionDismissed(IAsyncQuickInfoSession A_Session)
        {
            return A_Session.State == QuickInfoSessionState.Dismissed;
        }

        /// <summary>
        /// A_Add true subscribes OnSessionStateChanged and false unsubscribes it.
        /// </summary>
        private void EnsureSessionState(IAsyncQuickInfoSession A_Session, bool A_Add = true)
        {
            if (A_Session != null)
            {
                if (A_Add)
                {
                    A_Session.StateChanged += this.OnSessionStateChanged;
                }
                else
                {
                    A_Session.StateChanged -= this.OnSessionStateChanged;
                }
            }
        }

		public async Task<QuickInfoItem> GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
		{
			// AddApplicableSpans and the session it reads are used on the UI thread.
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

			if (!HwPackage.IsLoaded || cancellationToken.IsCancellationRequested)
			{
				return null;
			}

			List<object> quickInfoContent = new List<object>();
			this.AddApplicableSpans(session, quickInfoContent, out ITrackingSpan applicableToSpan);

            bool isCanceled = cancellationToken.IsCancellationRequested;
            // Records for this session whether source links supplied content; it is false when
            // nothing matched or cancellation was requested.
            session.Properties["VA_QI_SourceLinks"] = ((quickInfoContent.Count > 0) && !isCanceled);

            if ((quickInfoContent.Count == 0) || isCanceled)
			{
				return null;
			}

			// A single tooltip is returned as is, while several are stacked vertically in one
			// container.
			if (quickInfoContent.Count == 1)
			{
				return new QuickInfoItem(applicableToSpan, quickInfoContent[0]);
			}

			var container = new Microsoft.VisualStudio.Text.Adornments.ContainerElement(Microsoft.VisualStudio.Text.Adornments.ContainerElementStyle.Stacked, quickInfoContent.ToArray());

			return new QuickInfoItem(applicableToSpan, container);
		}

        /// <summary>
        /// Session state change listener
        /// </summary>
        private void OnSessionStateChanged(object sender, QuickInfoSessionStateChangedEventArgs e)
        {
            // All other state changes are ignored.
            if (e.NewState == QuickInfoSessionState.Dismissed)
            {
                this.OnSessionDismissed(sender, e);
            }
        }

        /// <summary>
        /// Clean up resources on session dismissed
        /// </summary>
        private void OnSessionDismissed(object sender, EventArgs e)
        {
            // Events from sessions other than the tracked one do nothing.
            if (this.m_CurrentSession == sender)
            {
                this.DismissSession(true);
            }
        }

        /// <summary>
        /// The flag makes repeated calls harmless. Removal from the static list stops ClearAll from
        /// reaching this instance.
        /// </summary>
        public void Dispose()
        {
            if (!this.m_IsDisposed)
            {
                this.m_IsDisposed = true;
                lock (c_AllInstances)
                {
                    c_AllInstances.Remove(this);
                }
                this.DismissSession(true);
                GC.SuppressFinalize(this);
            }
        }
    }
}
