/*
 * Supplies Visual Studio quick info tooltips by merging the C/C++ engine's own tooltip items with
 * extra text from VaManagedService. GetQuickInfoItemAsync first tries GetQuickInfoItemAsync2 and,
 * if that yields nothing, starts every engine source concurrently and collects their non-null
 * items into one list. ComputeTrackingSpanAsync classifies that list as an empty/error tip or a
 * definition tip and may append a text buffer built from the definition, extra definition info and
 * nearby comments. Newly appended items are wrapped in factories, stacked into one container and
 * handed to SetCache with the span. While a tip is shown, the session property "VA_QI_ToolTip" and
 * the service's HasVSNetQuickInfo flag are set, and StateChanged handlers clear them on dismissal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading;
using System.Threading.Tasks;

using System.Windows;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;

using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Language.Intellisense;

using Microsoft.VisualStudio.Utilities;

using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;


using DradaVia.VisualAssist;
using DradaVia.VisualAssist.Interop;


using Task = System.Threading.Tasks.Task;

namespace DradaVia.VisualAssist
{
    /// <summary>
    /// Each instance is bound to one text buffer and to the engine sources the provider returns for
    /// it. m_ContainsError is instance state written by GetQuickInfoItemAsync and read by
    /// ContentElementIsMSTipEmpty, so results must be collected before ComputeTrackingSpanAsync
    /// runs.
    /// </summary>
    internal sealed class VaQuickInfoSource : QuickInfoItemCache, IAsyncQuickInfoSource, IDisposable
    {
        /// <summary>
        /// Kept in the provider's order; GetQuickInfoItemAsync relies on qiResults[i] coming from
        /// m_vcSources[i] when it checks the source's type name.
        /// </summary>
        private readonly List<IAsyncQuickInfoSource> m_vcSources;    // VC Engine quick info sources
        /// <summary>
        /// Becomes true when the source that produced an item has a type name containing "Error";
        /// ContentElementIsMSTipEmpty then returns true whatever the tip text says.
        /// </summary>
        private bool m_ContainsError = false;    // Set to true if one of the m_vcSources is for an error

        private readonly ITextBuffer m_subjectBuffer;   // The full text buffer for this code quick info object

        /// <summary>
        /// Not readonly because Dispose swaps it to null; ComputeTrackingSpanAsync checks it for
        /// null before building the tip buffer.
        /// </summary>
        private VaQuickInfoProvider m_VaQiProvider;    // Used to access the text buffers and content contentTypeForVaTooltips

        /// <summary>
        /// Looked up by the name "quickinfo"; when the registry gives null,
        /// ComputeTrackingSpanAsync returns the session's span and adds nothing.
        /// </summary>
        private readonly IContentType contentTypeForVaTooltips;

        internal VaQuickInfoSource(ITextBuffer aBuffer, VaQuickInfoProvider aVaQiProvider)
        {
            m_subjectBuffer = aBuffer;
            m_VaQiProvider = aVaQiProvider;
            contentTypeForVaTooltips = aVaQiProvider.ContentTypeRegistryService.GetContentType("quickinfo");

            // We need to modify the VC Engine's tooltip.
            m_vcSources = new List<IAsyncQuickInfoSource>(aVaQiProvider.GetVCSources(aBuffer));
        }

        /// <summary>
        /// Only drops the provider reference, atomically, so a request in flight sees either the
        /// provider or null; handlers subscribed on sessions stay attached until those sessions are
        /// dismissed.
        /// </summary>
        public void Dispose()
        {
            Interlocked.Exchange(ref m_VaQiProvider, null);
        }

        /// <summary>
        /// Runs the action synchronously on the UI thread, blocking the caller until it completes;
        /// a null action does nothing.
        /// </summary>
        private void JoinableTaskOnMainThread(Action a_MethodToCall)
        {
            ThreadHelper.JoinableTaskFactory.Run(async delegate
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                a_MethodToCall?.Invoke();
            });
        }

        /// <summary>
        /// Forwards to ComputeTrackingSpanAsync; the list passed in is appended to in place, and
        /// GetQuickInfoItemAsync relies on that.
        /// </summary>
        public async Task<ITrackingSpan> GetTrackingSpanAsync(IAsyncQuickInfoSession session, IList<object> quickInfoContent, DebugLogger debugLogger)
        {
            return await ComputeTrackingSpanAsync(session, quickInfoContent, debugLogger);
        }

        /// <summary>
        /// Returns the span the tooltip applies to and may append a tip buffer, or its viewable
        /// element, plus macro expansion content to quickInfoContent. Returns null when
        /// augmentation is turned off or when a mouse-triggered tip on an unfocused view does not
        /// mention the hovered word.
        /// </summary>
        public async Task<ITrackingSpan> ComputeTrackingSpanAsync(IAsyncQuickInfoSession session, IList<object> quickInfoContent, DebugLogger debugLogger)
        {
            // Everything after this runs on the main thread, including the VaManagedService
            // queries and access to the session and text view.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

            ITrackingSpan appliesToSpanObj = null;
            if (!VaManagedService.Get().ShouldAttemptQuickInfoAugmentation())
                return null;
            // Marks a tip as active in the service; the handler subscribed next clears the flag
            // when the session is dismissed.
            VaManagedService.Get().HasVSNetQuickInfo(true);

            session.StateChanged += QuickInfoSessionStateChanged;
            IEnumerable<object> sessionContent = session.Content;
            appliesToSpanObj = session.ApplicableToSpan;
            // Both early returns here keep the engine's own span and add nothing.
            if (sessionContent == null || contentTypeForVaTooltips == null)
                return appliesToSpanObj;

            SnapshotPoint? triggerPoint = session.GetTriggerPoint(m_subjectBuffer.CurrentSnapshot);
            if (!triggerPoint.HasValue)
                return appliesToSpanObj;

            string strTipText = string.Empty;
            bool isMSEmptyTip = false;
            bool isMSDefTip = false;
            bool isMSErrorTip = false;

            // No engine items means an empty tip. A single item counts as empty when it is an
            // error (from an error source, or with a line starting "Error: " or containing "
            // invalid ") and has no multi-line content. One error item with multi-line content,
            // one normal item, or two or more items count as a definition tip.
            if (quickInfoContent.Count == 0)
                isMSEmptyTip = true;
            else if (quickInfoContent.Count == 1)
            {
                isMSErrorTip = await ContentElementIsMSTipEmptyAsync(quickInfoContent);

                if (isMSErrorTip && !await ContentElementIsMSTipMultiLineAsync(quickInfoContent))
                    isMSEmptyTip = true;
                else
                    isMSDefTip = true;
            }
            else
                isMSDefTip = true;

            bool trackMouse = session.Options.HasFlag(QuickInfoSessionOptions.TrackMouse);
            // Only computed for mouse-triggered sessions; when it is null, the relevance checks
            // below never suppress the tip.
            string wordUnderMouse = (trackMouse ? VaQuickInfoUtils.GetWordAt(triggerPoint.Value) : null);

            Func<string> macroExpansion = null;
            string macroText = null;
            bool extraInfoIsComment = false;

            if (isMSEmptyTip)
            {
                // May fill macroText through the ref argument; the prepared expansion is only
                // displayed if a tip buffer is created at the end.
                string defTipText = GetDefFromPosition(triggerPoint.Value, ref macroText);
                macroExpansion = EnhancedMacroResolver.PrepareMacroExpansion(macroText, triggerPoint, m_subjectBuffer);

                // For example, hovering "foo" while the view lacks focus, with a definition text
                // of "int bar", returns null and shows no tooltip at all.
                if (trackMouse && !session.TextView.HasAggregateFocus && !string.IsNullOrEmpty(defTipText) && !string.IsNullOrEmpty(wordUnderMouse) && !defTipText.Contains(wordUnderMouse))
                    return null;

                if (!string.IsNullOrWhiteSpace(defTipText))
                {
                    strTipText += defTipText;
                    // Only when the engine supplied nothing is the span replaced: first by a
                    // one-character span at the trigger point, then by the word's extent if a word
                    // is found there.
                    if (quickInfoContent.Count == 0)
                    {
                        // A definition that begins with "// Context:" is already a comment, so the
                        // surrounding-comment lookup below is skipped.
                        extraInfoIsComment = (defTipText.IndexOf("// Context:") == 0);
                        try
                        {
                            appliesToSpanObj = triggerPoint.Value.Snapshot.CreateTrackingSpan(triggerPoint.Value.Position, 1, SpanTrackingMode.EdgeExclusive);
                            if (!string.IsNullOrEmpty(VaQuickInfoUtils.GetWordAtPosition(triggerPoint.Value, out int wordStart, out int wordLength)))
                                appliesToSpanObj = triggerPoint.Value.Snapshot.CreateTrackingSpan(wordStart, wordLength, SpanTrackingMode.EdgeExclusive);
                        }
                        catch (Exception e)
                        {
                            // The failure is logged, and whichever span was already set stays in
                            // effect.
                            string errorLog = "ERROR: VaMef Exception Caught (AQIS):\n" + e.Message + "\n" + "Callstack:\n" + e.StackTrace + "\n";
                            VaManagedService.Get().WriteToLog(errorLog);
                        }
                    }
                }
            }
            else if (isMSDefTip)
            {
                // The engine already shows the definition here, so only the extra info is
                // appended.
                string extraDefInfo = GetExtraDefInfoFromPosition(triggerPoint.Value);

                if (trackMouse && !session.TextView.HasAggregateFocus && !string.IsNullOrEmpty(extraDefInfo) && !string.IsNullOrEmpty(wordUnderMouse) && !extraDefInfo.Contains(wordUnderMouse))
                    return null;

                if (!string.IsNullOrWhiteSpace(extraDefInfo))
                {
                    extraInfoIsComment = (extraDefInfo.IndexOf("// Context:") == 0);
                    strTipText += extraDefInfo;
                }
            }

            // Filled by the service through a ref argument; together with the doc-comment check it
            // decides whether nearby comments are appended.
            int commentLenContext = 0;
            bool offsetForExtraContext = false;
            string commentsFromSurroundingCode = "";

            if (!extraInfoIsComment)
            {
                // Error tips are never treated as multi-line, so their surrounding comments are
                // always fetched.
                bool isMultiLineTip = !isMSErrorTip && await ContentElementIsMSTipMultiLineAsync(quickInfoContent);

                // For multi-line engine tips, comments are fetched only when IsVersionInRange(0,
                // 15) holds; otherwise the string stays empty.
                if (!isMultiLineTip || VaQuickInfoUtils.IsVersionInRange(0, 15))
                    commentsFromSurroundingCode = GetCommentsFromSurroundingCode(triggerPoint.Value, isMultiLineTip, ref commentLenContext);

                // Needs "///<" or "/// <" and also a ">" somewhere; "/// <summary>" qualifies,
                // while "/// see x" does not.
                offsetForExtraContext = commentsFromSurroundingCode.Contains("///<") || commentsFromSurroundingCode.Contains("/// <");
                if (offsetForExtraContext)
                    offsetForExtraContext = commentsFromSurroundingCode.Contains(">");

                // For C/C++ buffers on IDE major version 11 or later, doc markup with a comment
                // length of exactly 1 resets the length to 0, so the comment is still appended
                // below.
                if (11 <= VaQuickInfoUtils.IdeVersion.Major && m_subjectBuffer.ContentType.TypeName.ToLower() == "c/c++")
                {
                    if (offsetForExtraContext && commentLenContext == 1)
                        commentLenContext = 0;
                }
            }

            // With doc markup and one engine item, a single-line engine buffer resets the length
            // to 0 so the comment is appended. A non-buffer item makes the null-conditional yield
            // null, which fails the "== true" test, and any exception leaves the length unchanged.
            if (offsetForExtraContext && quickInfoContent.Count == 1 && commentLenContext != 0)
            {
                try
                {
                    if (!(quickInfoContent.First() as ITextBuffer)?.CurrentSnapshot.GetText().Contains("\n") == true)
                        commentLenContext = 0;
                }
                catch { }
            }

            // Insert context comment only for good matches or non-Empty/non-Error QI Tips
            if (!offsetForExtraContext || quickInfoContent.Count == 0 || commentLenContext == 0)
                strTipText += commentsFromSurroundingCode;

            // A tip buffer is only built when there is text and the provider has not been
            // disposed.
            if (!string.IsNullOrWhiteSpace(strTipText) && m_VaQiProvider != null)
            {
                ITextBuffer textBuffer = m_VaQiProvider.TextBufferFactoryService.CreateTextBuffer(strTipText, contentTypeForVaTooltips);
                // Tags the buffer as produced here; a second tag marks it as carrying a macro
                // expansion.
                textBuffer.Properties.AddProperty("VA_Tip", true);

                if (!string.IsNullOrWhiteSpace(macroText))
                    textBuffer.Properties.AddProperty("VA_Tip_MacroExpansion", true);

                // Only on VS2019
                if (VaQuickInfoUtils.IdeVersion.Major == 16 && m_VaQiProvider.ContentFactory.GetViewableElement(session.TextView, textBuffer, out UIElement viewableElement))
                {
                    // On major version 16 the buffer becomes a UI element when the content factory
                    // can make one. Otherwise the raw buffer is added, and GetQuickInfoItemAsync
                    // wraps it in a factory on version 16 and later.
                    quickInfoContent.Add(viewableElement);
                }
                else
                    quickInfoContent.Add(textBuffer);

                if (macroExpansion != null)
                {
                    // Receives the same content list and tip buffer so it can add its expansion
                    // alongside the tip.
                    EnhancedMacroResolver.DisplayMacroExpansion(macroExpansion, session, quickInfoContent, textBuffer, macroText);
                }
            }

            return appliesToSpanObj;
        }

        /// <summary>
        /// This and the next two wrappers move to the thread pool before inspecting content, so the
        /// check does not run on the UI thread.
        /// </summary>
        private async Task<bool> ContentElementIsMSTipEmptyAsync(IList<object> a_Content)
        {
            await TaskScheduler.Default;
            return ContentElementIsMSTipEmpty(a_Content);
        }

        private async Task<bool> ContentElementIsMSTipMultiLineAsync(IList<object> a_Content)
        {
            await TaskScheduler.Default;
            return ContentElementIsMSTipMultiLine(a_Content);
        }

        private async Task<int> ContentLengthAsync(IList<object> a_Content)
        {
            await TaskScheduler.Default;
            return ContentLength(a_Content);
        }

        /// <summary>
        /// Sums text length. On version 16 and later it uses the helper's text lines; earlier it
        /// counts only ITextBuffer items. An exception returns whatever was summed so far.
        /// </summary>
        private int ContentLength(IList<object> a_Content)
        {
            int ctrlContentLength = 0;
            try
            {
                if (VaQuickInfoUtils.IsVersionInRange(16, int.MaxValue))
                {
                    IEnumerable<string> contentStrs = VsQIContentHelper.EnumerateTextLines(a_Content, true, true);
                    foreach (string strContent in contentStrs)
                    {
                        ctrlContentLength += strContent.Length;
                    }
                    return ctrlContentLength;
                }

                foreach (object o in a_Content)
                {
                    ITextBuffer textBuffer = o as ITextBuffer;
                    if (textBuffer != null)
                    {
                        string strBufferText = textBuffer.CurrentSnapshot.GetText();
                        ctrlContentLength += strBufferText.Length;
                    }
                }
            }
            catch (Exception) { }

            return ctrlContentLength;
        }

        /// <summary>
        /// Removes itself from the session and clears the service's active-tip flag once the
        /// session is dismissed; other state changes are ignored.
        /// </summary>
        private void QuickInfoSessionStateChanged(object sender, QuickInfoSessionStateChangedEventArgs e)
        {
            if (e.NewState == QuickInfoSessionState.Dismissed)
            {
                if (sender is IAsyncQuickInfoSession IAsyncQiSesh)
                    IAsyncQiSesh.StateChanged -= QuickInfoSessionStateChanged;
                VaManagedService.Get().HasVSNetQuickInfo(false);
            }
        }

        public async Task<QuickInfoItem> GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
        {
            try
            {
                // The trigger point is taken on the view's snapshot, while
                // ComputeTrackingSpanAsync maps it onto the subject buffer's snapshot.
                SnapshotPoint? triggerPoint = session.GetTriggerPoint(session.TextView.TextSnapshot);

                // A non-null result skips the engine query entirely, though the session is still
                // marked and the clearing handler attached.
                QuickInfoItem vaQuickInfoItem = await GetQuickInfoItemAsync2(triggerPoint);

                if (vaQuickInfoItem != null)
                {
                    (session as IPropertyOwner).Properties["VA_QI_ToolTip"] = true;
                    session.StateChanged += ClearToolTipPropertyOnStateChanged;
                    return vaQuickInfoItem;
                }

                // Must run before results are collected, since ContentElementIsMSTipEmpty reads
                // the flag later.
                m_ContainsError = false; // Reset error checker every quick info request

                List<object> quickInfoContent = new List<object>();

                // Gather QI contents from the Microsoft VC Engine sources
                List<Task<QuickInfoItem>> qiContentItems = new List<Task<QuickInfoItem>>();
                // Every request is started before any is awaited, so they run concurrently;
                // cancellation is checked after each start.
                foreach (IAsyncQuickInfoSource v in m_vcSources)
                {
                    qiContentItems.Add(v.GetQuickInfoItemAsync(session, cancellationToken));
                    if (VaQuickInfoUtils.IsCancelled(cancellationToken))
                        return null;
                }

                List<Func<object>> contentFactories = new List<Func<object>>();
                // WhenAll keeps input order, which keeps each result aligned with the source at
                // the same index.
                QuickInfoItem[] qiResults = await Task.WhenAll(qiContentItems);

                for (int i = 0; i < qiResults.Length; ++i)
                {
                    QuickInfoItem item = qiResults[i];
                    if (item != null)
                    {
                        object itemContent = item.Item;
                        if (itemContent != null)
                        {
                            // Decided by the source's type name, not by the item's content.
                            if (m_vcSources[i].GetType().Name.Contains("Error"))
                                m_ContainsError = true; // Needs to be checked before Expansion generation
                            quickInfoContent.Add(itemContent);
                        }
                    }
                    if (VaQuickInfoUtils.IsCancelled(cancellationToken))
                        return null;
                }

                if (VaQuickInfoUtils.IsCancelled(cancellationToken))
                    return null;

                DebugLogger debugLogger = null;

                // Remembers the count so only items appended by ComputeTrackingSpanAsync are
                // picked up below.
                int iStartingQuickInfoContentCount = quickInfoContent.Count;

                ITrackingSpan trackingSpan = await GetTrackingSpanAsync(session, quickInfoContent, debugLogger);

                // The view and content factory are used below, so control returns to the main
                // thread after the await.
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                // The session is marked only when a text buffer or UI element was appended; if
                // neither was, no factories are built and null is returned.
                if (quickInfoContent.Skip(iStartingQuickInfoContentCount).Any(o => o is ITextBuffer || o is UIElement)) // If Visual Assist has updated the QI
                {
                    (session as IPropertyOwner).Properties["VA_QI_ToolTip"] = true;
                    session.StateChanged += ClearToolTipPropertyOnStateChanged;

                    foreach (object o in quickInfoContent.Skip(iStartingQuickInfoContentCount))
                    {
                        if (VaQuickInfoUtils.IsVersionInRange(16, int.MaxValue) && o is ITextBuffer textBuffer)
                        {
                            // The lambda captures these copies, so later runs use the provider
                            // taken now even if Dispose clears the field afterward.
                            VaQuickInfoProvider qiProvider = m_VaQiProvider;
                            ITextView textView = session.TextView;
                            contentFactories.Add(() =>
                            {
                                try
                                {
                                    // Each run makes a fresh viewable element, falling back to the
                                    // buffer itself when creation fails or throws.
                                    if (qiProvider.ContentFactory.GetViewableElement(textView, textBuffer, out UIElement viewableElement))
                                    {
                                        return viewableElement;
                                    }
                                }
                                catch { }

                                return textBuffer;
                            });
                            continue;
                        }

                        // Any other item is returned as the same object every time the factory
                        // runs.
                        contentFactories.Add(() => o);
                    }
                }

                // Nothing was added, so this source contributes no item.
                if (contentFactories.Count == 0)
                    return null;

                // Invokes every factory in order and stacks the results into one container; any
                // exception yields null. It runs once now and is also stored with SetCache, so the
                // container can be rebuilt later.
                Func<object> removeDelegates = () =>
                {
                    try
                    {
                        List<object> contentItems = new List<object>();

                        foreach (Func<object> func in contentFactories)
                            contentItems.Add(func.Invoke());

                        return VsQIContentHelper.CreateContainerElement2(ContainerElementStyle.Stacked, contentItems);
                    }
                    catch { }

                    return null;
                };

                object containerItem = removeDelegates();

                if (containerItem != null)
                {
                    // The span and the rebuild delegate are cached together with the item
                    // returned.
                    SetCache(trackingSpan, removeDelegates);
                    return new QuickInfoItem(trackingSpan, containerItem);
                }

                // Strip all cached data.
                SetCache(null, null);
                return null;
            }
            catch (Exception)
            {
                //rethrow from a finally
                try { throw; }
                catch (OperationCanceledException) { }
                catch (AggregateException ae) { ae.Handle((x) => x is OperationCanceledException); }
                catch (Exception e1)
                {
                    // Cancellations are dropped without logging. An AggregateException made only
                    // of cancellations is also dropped, while one holding other exceptions makes
                    // Handle throw a new AggregateException out of this catch. Anything else is
                    // logged here, and null is returned.
                    string errorLog = "ERROR: VaMef Exception Caught (VaQuickInfoSource.GetQuickInfoItemAsync):\n" + e1.Message + "\n" + "Callstack:\n" + e1.StackTrace + "\n";
                    VaManagedService.Get()?.WriteToLog(errorLog);
                }
            }

            //------------------------------------------------
            // Return default information
            return null;
        }

        /// <summary>
        /// Passes 1 when the engine tip is multi-line and 0 otherwise; the comment length comes
        /// back through a_COut. Exceptions are logged and give an empty string, which appends
        /// nothing.
        /// </summary>
        private string GetCommentsFromSurroundingCode(SnapshotPoint a_Position, bool a_MethodIsDef, ref int a_COut)
        {
            try
            {
                return VaManagedService.Get().GetCommentFromPos(a_Position.Position, a_MethodIsDef ? 1 : 0, ref a_COut);
            }
            catch (Exception e)
            {
                string errorLog = "ERROR: VaMef Exception Caught (GetCommentsFromSurroundingCode):\n" + e.Message + "\n" + "Callstack:\n" + e.StackTrace + "\n";
                VaManagedService.Get().WriteToLog(errorLog);
            }
            return "";
        }

        /// <summary>
        /// Has no exception handling of its own; a failure reaches the catch in
        /// GetQuickInfoItemAsync, which returns null.
        /// </summary>
        private string GetDefFromPosition(SnapshotPoint a_Position, ref string a_MacroText)
        {
            return VaManagedService.Get().GetDefFromPos(a_Position.Position, ref a_MacroText);
        }

        private string GetExtraDefInfoFromPosition(SnapshotPoint a_Position)
        {
            return VaManagedService.Get().GetExtraDefInfoFromPos(a_Position.Position);
        }

        /// <summary>
        /// Returns true for error tips: any item from an error source, or a text line starting with
        /// "Error: " or containing " invalid ". Exceptions while enumerating give false.
        /// </summary>
        private bool ContentElementIsMSTipEmpty(IList<object> a_Content)
        {
            try
            {
                if (m_ContainsError)
                    return true;

                foreach (var v in VsQIContentHelper.EnumerateTextLines(a_Content, true, true))
                {
                    if (!string.IsNullOrEmpty(v))
                    {
                        if (v.IndexOf("Error: ") == 0)
                            return true;
                        if (-1 != v.IndexOf(" invalid "))
                            return true;
                    }
                }
            }
            catch (Exception) { }

            return false;
        }

        /// <summary>
        /// On version 16 and later, any comment line counts as multi-line. Earlier, either more
        /// than one item, or a string or buffer with CR or LF after its first character; a break at
        /// index 0 does not count.
        /// </summary>
        private bool ContentElementIsMSTipMultiLine(IList<object> quickInfoContent)
        {
            if (quickInfoContent.Count == 0)
                return false;

            if (VaQuickInfoUtils.IsVersionInRange(16, int.MaxValue))
            {
                return VsQIContentHelper.CountCommentLines(quickInfoContent) > 0;
            }

            if (quickInfoContent.Count > 1)
                return true;

            foreach (var o in quickInfoContent)
            {
                try
                {
                    string text = o as string;
                    if (text != null)
                    {
                        if (text.IndexOfAny(new[] { '\r', '\n' }) > 0)
                            return true;
                    }
                }
                catch (Exception) { }

                try
                {
                    ITextBuffer textBuffer = o as ITextBuffer;
                    if (textBuffer?.CurrentSnapshot.GetText().IndexOfAny(new[] { '\r', '\n' }) > 0)
                    {
                        return true;
                    }
                }
                catch (Exception) { }
            }

            return false;
        }

        /// <summary>
        /// Static, so the same delegate can be removed from any session; on dismissal it
        /// unsubscribes and removes the "VA_QI_ToolTip" property set in GetQuickInfoItemAsync.
        /// </summary>
        internal static void ClearToolTipPropertyOnStateChanged(object sender, QuickInfoSessionStateChangedEventArgs e)
        {
            if (e.NewState == QuickInfoSessionState.Dismissed)
            {
                (sender as IAsyncQuickInfoSession).StateChanged -= ClearToolTipPropertyOnStateChanged;
                ((IPropertyOwner)(sender as IAsyncQuickInfoSession)).Properties.RemoveProperty("VA_QI_ToolTip");
            }
        }
    }
}
