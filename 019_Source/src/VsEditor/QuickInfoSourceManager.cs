using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DradaVia.SourceLinks
{
    /// <summary>
    /// This class simplifies augmentation of existing <see cref="IQuickInfoSession"/> instances
    /// by using <see cref="QuickInfoSourcePanel"/> instead of doing the work manually.
    /// </summary>
    /// <remarks>
    /// <para>There are no additions to the session when it updates, so you need to add
    /// content by calling <see cref="ShowQuickInfo"/>.</para>
    /// <list type="bullet">
    /// <item><description><see cref="Dispose" /> removes all custom content
    /// from the active session.</description></item>
    /// </list>
    /// </remarks>
    class QuickInfoSourceManager:IQuickInfoSource, IDisposable
    {
        private static List<QuickInfoSourceManager> instances = new List<QuickInfoSourceManager>();
        private IDictionary<object, QuickInfoSourcePanel> _contentMap;
        private IQuickInfoSession _activeSession;
        private IQuickInfoBroker _quickInfoBroker;
        private bool _isDisposed;
        public QuickInfoSourceManager(IQuickInfoBroker quickInfoBroker)
        {
            _quickInfoBroker = quickInfoBroker;
            _isDisposed = false;

            // Keep a lookup of custom controls we've added.
            _contentMap = new Dictionary<object, QuickInfoSourcePanel>();
            lock (instances)
            {
                instances.Add(this);
            }
        }
        /// <summary>
        /// Removes all custom content on all QuickInfoSourceManager instances
        /// </summary>
        public static void ClearAll()
        {
            lock (instances)
            {
                foreach (var instance in instances)
                {
                    lock (instance._contentMap)
                    {
                        instance._contentMap.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Gets a <see cref="QuickInfoSourceManager"/> for a given text buffer.
        /// </summary>
        /// <param name="textBuffer"></param>
        /// <param name="quickInfoBroker"></param>
        /// <returns></returns>
        public static QuickInfoSourceManager GetForBuffer(ITextBuffer textBuffer, IQuickInfoBroker quickInfoBroker)
        {
            ThreadHelper.ThrowIfNotOnUIThread("CreateForBuffer");

            HwPackage.EnsureInitialized();

            return textBuffer.Properties.GetOrCreateSingletonProperty(typeof(QuickInfoSourceManager), () => new QuickInfoSourceManager(quickInfoBroker));
            
        }


        /// <summary>
        /// Section of code to add our custom non text item in a quick info session
        /// </summary>
        /// <param name="quickInfoSession"></param>
        /// <param name="quickInfoContent"></param>
        /// <param name="applicableToSpan"></param>
        public void AugmentQuickInfoSession(IQuickInfoSession quickInfoSession, IList<object> quickInfoContent, out ITrackingSpan applicableToSpan)
        {
            // By default, set the applicable to span to null.
            applicableToSpan = null;

            // There is no highlight at this time, so stop here
            if (!OptionsManager.IsUsingEditorHover())
            {
                return;
            }
            
            //if the session being trigged is different, dismiss and clean up last startup
            ResetActiveSession(quickInfoSession);

            lock (_contentMap)
            {
                // Remove any stale entries from our collection to prevent memory leaks.
                var staleKeys = new List<object>(_contentMap.Count);
                foreach (var keyValuePair in _contentMap)
                {
                    // If the content is stale or for an incorrect version, exclude it.
                    var content = keyValuePair.Value;
                    var trackingSpan = content.GetTrackingSpan();
                    if (content == null || !content.IsRecent() || trackingSpan == null)
                    {
                        staleKeys.Add(keyValuePair.Key);
                        continue;
                    }

                    // Get the snapshot for the current context.
                    var snapshot = quickInfoSession.TextView.TextBuffer.CurrentSnapshot;

                    // Map the current point to the snapshot where this item was added.
                    var point = quickInfoSession.GetTriggerPoint(snapshot);
                    if (!point.HasValue)
                    {
                        staleKeys.Add(keyValuePair.Key);
                        continue;
                    }

                    // Determine whether the trigger point is contained by the span being
                    // highlighted. If the item is relevant, add it to the collection as
                    // a valid highlight. Otherwise, add it to the collection of stale
                    // items to remove later.
                    var span = trackingSpan.GetSpan(snapshot);

                    if (!span.Contains(point.Value))
                    {
                        staleKeys.Add(keyValuePair.Key);
                        continue;
                    }

                    // Add the item to the highlight collection.
                    quickInfoContent.Add(content);

                    // Determine the correct tracking span for the highlight. If this is the
                    // first highlight to be added, use it. Otherwise, use the overlap of
                    // the existing highlight and new highlight.
                    if (applicableToSpan == null)
                    {
                        applicableToSpan = trackingSpan;
                        continue;
                    }

                    var traceSnapshotSpan = applicableToSpan.GetSpan(snapshot);
                    var overlap = traceSnapshotSpan.Overlap(span);
                    if (!overlap.HasValue)
                    {
                        continue;
                    }

                    applicableToSpan = snapshot.CreateTrackingSpan(overlap.Value, applicableToSpan.TrackingMode, applicableToSpan.TrackingFidelity);
                }

                // Remove all of the stale keys.
                foreach (var staleKey in staleKeys)
                {
                    _contentMap.Remove(staleKey);
                }
            }
        }

        /// <summary>
        /// Dispose of our disposable stuff
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                lock (instances)
                {
                    instances.Remove(this);
                }
         
                Dismiss(true);

                GC.SuppressFinalize(this);
            }
        }

   

        /// <summary>
        /// Adds custom content for a TrackingSpan and triggers a quick info session to show it
        /// </summary>
        /// <param name="targetObject">Object to key the content with</param>
        /// <param name="customContent">object to place in the highlighted box</param>
        /// <param name="originalContent">original Intellisense content to be passed into the box if we don't want to set both at the same time</param>
        /// <param name="trackingTextPoint">point at which the quick info session is triggered</param>
        /// <param name="trackingSpan">ITrackingSpan to highlight with, used also to determine when we should stop showing the hightlight</param>
        /// <param name="textView">the text view the session belongs to</param>
        /// <param name="clampToScreen">should the tooltip window be moved off the mouse and the session track the mouse</param>
        public void ShowQuickInfo(object targetObject, object customContent, object originalContent, ITrackingPoint trackingTextPoint, ITrackingSpan trackingSpan, ITextView textView, bool clampToScreen = true)
        {
            // Because we are locking multiple objects simultaneously on multiple threads, we need to
            // make sure that we acquire the locks in the same order or we can get deadlocks.
            lock (_contentMap)
            {
                // If the session is not dismissed, we don't want to show the highlight again until it calls us back with new info
                if (null != _activeSession && !IsDismissed(_activeSession))
                {
                    if (null != _quickInfoBroker && _quickInfoBroker.IsQuickInfoActive(textView))
                    {
                        var sessions = _quickInfoBroker.GetSessions(textView);
                        if (sessions != null && sessions.Contains(_activeSession))
                        {
                            QuickInfoSourcePanel current;
                            if (_contentMap.TryGetValue(targetObject, out current))
                            {
                                if (null != current && null != current.Parent)
                                {
                                    if (current.IsSameSpan(trackingSpan, textView.TextSnapshot) && null != _activeSession.QuickInfoContent &&
                                        _activeSession.QuickInfoContent.Contains(current) &&
                                        _activeSession.TrackMouse == clampToScreen)
                                    {
                                        current.Initialize(customContent, originalContent, trackingSpan, clampToScreen);

                                        _activeSession.Recalculate();
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }

                // For the content to be added on the next AugmentQuickInfoSession call, we add the content to a
                // dictionary that maps the target object to a QuickInfoSourcePanel UI element so we can look it up
                // when creating the quick info content.
                _contentMap[targetObject] = new QuickInfoSourcePanel(customContent, originalContent, trackingSpan, clampToScreen);
            }

            // Now that we've (possibly) updated the quick info, we need to dismiss
            // the active session so a new one can be created.
            if (null != _activeSession)
            {
                Dismiss(true);
            }

            // If the text changed, we need to add trigger a quick info session. Getting the
            // session doesn't automatically display it, so we still need to store it and
            // hook up the Dismissed event below.
            if (null != _quickInfoBroker && !_quickInfoBroker.IsQuickInfoActive(textView))
            {
                _activeSession = _quickInfoBroker.TriggerQuickInfo(textView, trackingTextPoint, clampToScreen);
                SetActiveSessionEventHandlers(_activeSession, true);
            }
        }


        /// <summary>
        /// If the session being passed, is a different session then the one active, active session is dismissed
        /// </summary>
        /// <param name="session"></param>
        private void ResetActiveSession(IQuickInfoSession session)
        {
            if (_activeSession != session)
            {
                Dismiss(true);
                _activeSession = session;
                SetActiveSessionEventHandlers(_activeSession, true);
            }
        }


        /// <summary>
        /// If Active session is active, will dismiss it, one location to call to fix issues
        /// </summary>
        /// <param name="force">dismisses the session if it is not dismissed yet</param>
        private void Dismiss(bool force = true)
        {
                if (null != _activeSession)
                {
                    SetActiveSessionEventHandlers(_activeSession, false);

                    if (!IsDismissed(_activeSession) & force)
                    {
                        DismissSession(_activeSession);
                    }

                    QuickInfoSourcePanel.RemoveFromSession(_activeSession);
                    _activeSession = null;
                }
        }

        /// <summary>
        /// checks whether the session is dismissed
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        private static bool IsDismissed(IQuickInfoSession session)
        {
            return session.IsDismissed;
        }

        private static void DismissSession(IQuickInfoSession session)
        {
            session.Dismiss();
        }

        /// <summary>
        /// enables the IQuickInfoSessionDismissed event so it can react to when it's time to destroy data for it
        /// </summary>
        /// <param name="session"></param>
        /// <param name="value"></param>
        private void SetActiveSessionEventHandlers(IQuickInfoSession session,bool value = true)
        {
            if(null == session)
            {
                return;
            }

            if (value)
            {
                session.Dismissed += ActiveSession_OnDismissed;
            }
            else
            {
                session.Dismissed -= ActiveSession_OnDismissed;
            }
        }

        /// <summary>
        /// if the currently active session is being dismissed, we need to clean up our hover highlights
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ActiveSession_OnDismissed(object sender, EventArgs e)
        {
            if (_activeSession == sender)
            {
                Dismiss(true);
            }
        }
    }

}
