/*
 * Implements the editor's async completion presenter by relaying between the IDE completion
 * session and a VA managed service. The constructor runs on the UI thread, resolves the image
 * service and completion broker through the static lookup helpers, and subscribes to text view
 * close and focus-loss events and to the service's CompletionInfoExchange event. Both Open and
 * Update go through OpenOrUpdate. The exchange handler answers index lookups from the current
 * completion list, records the native selection in three fields that the Get* accessors read back,
 * and forwards selection and close as IntelliSense events. Closing the view dismisses the tracked
 * session and then disposes the presenter.
 */
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.LanlaRia
{
    internal sealed partial class CompletionPresenter : Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.ICompletionPresenter, System.IDisposable
    {

        #region Methods
        /// <summary>
        /// Looks up a global service by its service type and casts it to the requested interface
        /// through ServiceProvider.GlobalProvider, so it must run on the UI thread.
        /// </summary>
        private static TInterface GetService<TService, TInterface>() where TInterface : class
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(GetService));
            return Microsoft.VisualStudio.Shell.ServiceExtensions.GetService<TService, TInterface>(Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider);
        }

        /// <summary>
        /// Returns default (null for these class types) when the component model is unavailable or
        /// has no export; otherwise it forces the export's lazy value.
        /// </summary>
        private static TInterface GetExport<TInterface>() where TInterface : class
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(GetExport));
            Microsoft.VisualStudio.ComponentModelHost.IComponentModel componentModel = s_componenentModel.Value;
            if (componentModel == null)
            {
                return default(TInterface);
            }

            System.Lazy<TInterface> export = componentModel.DefaultExportProvider.GetExport<TInterface>();
            if (export == null)
            {
                return default(TInterface);
            }

            return export.Value;
        }

        /// <summary>
        /// The null-conditional makes this return null, not an empty sequence, when the component
        /// model could not be obtained, so callers must check for null.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Lazy<TInterface, TMetadata>> GetExports<TInterface, TMetadata>() where TInterface : class
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(GetExports));
            return s_componenentModel.Value?.DefaultExportProvider.GetExports<TInterface, TMetadata>();
        }

        /// <summary>
        /// Asks the component model for the service and returns null when there is no component
        /// model.
        /// </summary>
        private static TInterface GetMefService<TInterface>() where TInterface : class
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(GetMefService));
            Microsoft.VisualStudio.ComponentModelHost.IComponentModel componentModel = s_componenentModel.Value;
            if (componentModel == null)
            {
                return default(TInterface);
            }

            return componentModel.GetService<TInterface>();
        }

        /// <summary>
        /// These events are cleared in Dispose. They are raised by the exchange handler and Close,
        /// or through the Raise helpers below.
        /// </summary>
        public event System.EventHandler<Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionFilterChangedEventArgs> FiltersChanged;

        public event System.EventHandler<Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItemSelectedEventArgs> CompletionItemSelected;

        public event System.EventHandler<Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItemEventArgs> CommitRequested;

        public event System.EventHandler<Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionClosedEventArgs> CompletionClosed;

        /// <summary>
        /// The view must be stored before its events are hooked. The exchange subscription is made
        /// only if the service exists now, so a presenter built before the service is available
        /// never receives exchanges.
        /// </summary>
        public CompletionPresenter(Microsoft.VisualStudio.Text.Editor.ITextView textView, CompletionPresenterProvider provider)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(".ctor");
            source = provider;
            m_wpfTextView = textView;
            m_vsImageService = GetService<Microsoft.VisualStudio.Shell.Interop.SVsImageService, Microsoft.VisualStudio.Shell.Interop.IVsImageService2>();
            m_wpfTextView.Closed += WpfTextViewOnClosed;
            m_wpfTextView.LostAggregateFocus += WpfTextViewOnLostAggregateFocus;
            // The proxy set gets a reference back to this presenter.
            m_completionSet = new VaProxyCompletionSet16(this);
            m_asyncCompletionBroker = GetMefService<Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.IAsyncCompletionBroker>();
            VaManagedService service;
            if (VaManagedService.TryGet(out service))
            {
                service.CompletionInfoExchange += OnCompletionInfoExchange;
            }
        }

        /// <summary>
        /// Handles a request or notification from the managed service. Find-index requests are
        /// answered directly; every other message resets the stored selection and may then raise
        /// CompletionClosed or CompletionItemSelected.
        /// </summary>
        private void OnCompletionInfoExchange(object sender, CompletionInfoExchangeEventArgs args)
        {
            try
            {
                VaCompletionUtils.DebugWriteMessage("#VCS CALLED OnCompletionInfoExchange: " + args.Text);
                // Returns before any state changes when inline completion is not supported, so the
                // stored selection stays as it was.
                if (VaUtils.IsInlineCompletionSupported(true) == false)
                {
                    return;
                }

                // Exchanges aimed at other views are ignored, since one service event reaches
                // every presenter.
                if (args.IsForTextView(m_wpfTextView) == false)
                {
                    return;
                }

                // Find-index requests are answered without clearing the selection. Failed is set
                // when no list exists, for example after Dispose nulled it.
                if (args.IsFindIndex && args.Handled == false)
                {
                    if ((object)m_completionList != null)
                    {
                        args.SetResult(m_completionList.FindItem(args.Text));
                    }
                    else
                    {
                        args.Failed = true;
                    }

                    return;
                }

                // Clearing first means a close, a non-selection message or an out-of-range index
                // leaves the text null, the index -1 and hard selection false.
                OnCompletionInfoExchange_SetValues(null, -1, false);

                if (args.IsClosed)
                {
                    CompletionClosed?.Invoke(this, new Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionClosedEventArgs(m_wpfTextView));
                    return;
                }

                int index = m_completionList.ValidateItemIndex(args, false);
                VaCompletionUtils.DebugWriteMessage("#VCS INDEX OnCompletionInfoExchange: " + index.ToString());
                // Only an index below Count selects an item. With 5 items, index 5 leaves the
                // cleared state and raises nothing.
                if ((object)m_completionList != null && args.IsSelection && index < m_completionList.Count)
                {
                    var completionItem = m_completionList[index];
                    // Stores the IDE item's display text rather than args.Text; the debug line
                    // logs both so differences can be compared.
                    OnCompletionInfoExchange_SetValues(completionItem.CompletionItem.DisplayText, index, args.IsHardSelected);
                    VaCompletionUtils.DebugWriteMessage($"#VCS OnCompletionInfoExchange {index} VA: {args.Text} IDE: {completionItem.CompletionItem.DisplayText}");
                    // The false argument marks the item as not being the suggestion item.
                    CompletionItemSelected?.Invoke(this, new Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItemSelectedEventArgs(completionItem.CompletionItem, false));
                }
            }
            catch (System.Exception exc)
            {
                // Any exception marks the request failed so the caller sees an unanswered
                // exchange, and it is both traced and logged.
                args.Failed = true;
                VaCompletionUtils.DebugWriteMessage("#VCS ERROR, Func: " + VaUtils.GetCallerName(nameof(OnCompletionInfoExchange)) + " Exception: " + exc.Message);
                VaUtils.LogException(exc);
            }
        }

        /// <summary>
        /// Maps the tracking span onto the buffer's current snapshot and compares its text
        /// ordinally. Any exception, including a null text argument, yields false.
        /// </summary>
        private static bool SpanTextEquals(Microsoft.VisualStudio.Text.ITextBuffer buffer, Microsoft.VisualStudio.Text.ITrackingSpan trackingSpan, string text)
        {
            try
            {
                Microsoft.VisualStudio.Text.SnapshotSpan span = trackingSpan.GetSpan(buffer.CurrentSnapshot);
                return text.Equals(span.GetText(), System.StringComparison.Ordinal);
            }
            catch (System.Exception)
            {
            }

            return false;
        }
        #endregion

        #region Properties
        /// <summary>
        /// False when the managed service is not available.
        /// </summary>
        private bool IsVaEnabled
        {
            get
            {
                return VaManagedService.Get()?.Settings.VaEnabled ?? false;
            }
        }

        /// <summary>
        /// True only when the service exists, VA is enabled, and the stored state value is nonzero.
        /// </summary>
        private bool ShouldOverrideDefaultIntellisense
        {
            get
            {
                VaManagedService service;
                return VaManagedService.TryGet(out service) && service.Settings.VaEnabled && service.GetDwordState("ShouldOverrideDefaultIntellisense") != 0;
            }
        }
        #endregion

        /// <summary>
        /// Tells the service the list is no longer displayed before raising CompletionClosed to the
        /// IDE's subscribers.
        /// </summary>
        public void Close()
        {
            VaCompletionUtils.DebugWriteMessage("#VCS CLOSING");
            VaManagedService service;
            if (VaManagedService.TryGet(out service))
            {
                service.VsCompletionChanged(new VsDisplayedChangedArgs(VsChange.Close, m_wpfTextView) { IsDisplayed = false });
            }

            CompletionClosed?.Invoke(this, new Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionClosedEventArgs(m_wpfTextView));
        }

        /// <summary>
        /// Nulling the events drops every subscriber, so later Raise calls do nothing. The
        /// completion list is cleaned up and released, after which find-index exchanges report
        /// Failed.
        /// </summary>
        public void Dispose()
        {
            FiltersChanged = null;

            CompletionItemSelected = null;

            CommitRequested = null;

            CompletionClosed = null;

            m_wpfTextView.Closed -= WpfTextViewOnClosed;

            m_wpfTextView.LostAggregateFocus -= WpfTextViewOnLostAggregateFocus;

            VaManagedService service;
            if (VaManagedService.TryGet(out service))
            {
                service.CompletionInfoExchange -= OnCompletionInfoExchange;
            }

            m_completionList?.DoCleanup();
            m_completionList = null;
        }

        /// <summary>
        /// Dismisses only when the broker's current session for this view is the one this presenter
        /// tracked and it is still open, so a session owned by someone else is left alone.
        /// </summary>
        private void DismissSession()
        {
            if ((object)m_asyncCompletionBroker != null && (object)m_wpfTextView != null)
            {
                Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.IAsyncCompletionSession session = m_asyncCompletionBroker.GetSession(m_wpfTextView);
                if ((object)session == (object)m_asyncCompletionSession && !session.IsDismissed)
                {
                    session.Dismiss();
                }
            }
        }

        /// <summary>
        /// Dismissal runs before Dispose, while the event handlers are still attached.
        /// </summary>
        private void WpfTextViewOnClosed(object sender, System.EventArgs args)
        {
            DismissSession();
            Dispose();
        }

        /// <summary>
        /// Focus loss only cleans up the list; the session and the subscriptions stay in place.
        /// </summary>
        private void WpfTextViewOnLostAggregateFocus(object sender, System.EventArgs args)
        {
            m_completionList?.DoCleanup();
        }

        /// <summary>
        /// The selection accessors return whatever the last exchange stored, or null, -1 and false
        /// after a reset.
        /// </summary>
        internal string GetSelectedText()
        {
            return m_nativeSelectedText;
        }

        private void OnCompletionInfoExchange_SetValues(string text, int index, bool isHardSelected)
        {
            m_nativeSelectedText = text;
            m_nativeSelectedIndex = index;
            m_nativeSelectedHard = isHardSelected;
        }

        internal bool GetIsHardSelected()
        {
            return m_nativeSelectedHard;
        }

        internal int GetSelectedIndex()
        {
            return m_nativeSelectedIndex;
        }

        /// <summary>
        /// Bounds-checks against the view model from the last Open or Update. Index -1, the reset
        /// value, returns null.
        /// </summary>
        internal Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItem GetCompletionItem(int index)
        {
            if (index >= 0)
            {
                if (index < m_completionPresentationViewModel.Items.Length)
                {
                    return m_completionPresentationViewModel.Items[index].CompletionItem;
                }
            }

            return null;
        }

        /// <summary>
        /// The Raise helpers let code outside this class raise the events, which C# allows only
        /// inside the declaring type.
        /// </summary>
        internal void RaiseFiltersChanged(Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionFilterChangedEventArgs args)
        {
            FiltersChanged?.Invoke(this, args);
        }

        internal void RaiseCompletionItemSelected(Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItemSelectedEventArgs args)
        {
            CompletionItemSelected?.Invoke(this, args);
        }

        internal void RaiseCommitRequested(Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItemEventArgs args)
        {
            CommitRequested?.Invoke(this, args);
        }

        internal void RaiseCompletionClosed(Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionClosedEventArgs args)
        {
            CompletionClosed?.Invoke(this, args);
        }

        /// <summary>
        /// Either span being null gives false. Otherwise both spans are mapped onto the same
        /// snapshot and compared by start and length, so 10..14 equals 10..14 but not 10..15.
        /// </summary>
        private static bool AreSpansEqual(Microsoft.VisualStudio.Text.ITrackingSpan firstSpan, Microsoft.VisualStudio.Text.ITrackingSpan secondSpan, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
        {
            if ((object)firstSpan == null || (object)secondSpan == null)
            {
                return false;
            }

            Microsoft.VisualStudio.Text.SnapshotSpan first = firstSpan.GetSpan(snapshot);
            Microsoft.VisualStudio.Text.SnapshotSpan second = secondSpan.GetSpan(snapshot);
            return first.Start == second.Start && first.Length == second.Length;
        }

        /// <summary>
        /// The false flag marks a first opening rather than an update.
        /// </summary>
        public void Open(Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.IAsyncCompletionSession session, Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionPresentationViewModel presentation)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(Open));

            bool consumed = OpenOrUpdate(session, presentation, false);

            VaCompletionUtils.DebugWriteMessage($"#VCS ### OPEN ### Items: {presentation.Items.Length} Consumed: {consumed}");
        }

        /// <summary>
        /// The same path as Open, with the update flag set.
        /// </summary>
        public void Update(Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.IAsyncCompletionSession session, Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionPresentationViewModel presentation)
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(Update));

            bool consumed = OpenOrUpdate(session, presentation, true);

            VaCompletionUtils.DebugWriteMessage($"#VCS ### Update ### Items: {presentation.Items.Length} Consumed: {consumed}");
        }
        internal CompletionPresenterProvider source;
        private Microsoft.VisualStudio.Text.Editor.ITextView m_wpfTextView;
        private Microsoft.VisualStudio.Shell.Interop.IVsImageService2 m_vsImageService;
        private Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.IAsyncCompletionBroker m_asyncCompletionBroker;
        /// <summary>
        /// The session this presenter showed, compared by reference in DismissSession.
        /// </summary>
        private Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.IAsyncCompletionSession m_asyncCompletionSession;
        private CompletionList<Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionItemWithHighlight> m_completionList;
        private VaProxyCompletionSet16 m_completionSet;
        private Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data.CompletionPresentationViewModel m_completionPresentationViewModel;
        /// <summary>
        /// Native selection state written only through OnCompletionInfoExchange_SetValues.
        /// </summary>
        private string m_nativeSelectedText;
        private bool m_nativeSelectedHard;
        private int m_nativeSelectedIndex;

        /// <summary>
        /// Shared by all instances and created on first use, which must happen on the UI thread.
        /// Lazy caches both a null result and an exception from the factory, so a failed first
        /// lookup affects every later call.
        /// </summary>
        private static readonly System.Lazy<Microsoft.VisualStudio.ComponentModelHost.IComponentModel> s_componenentModel = new System.Lazy<Microsoft.VisualStudio.ComponentModelHost.IComponentModel>(() =>
        {
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread(nameof(s_componenentModel));
            return GetService<Microsoft.VisualStudio.ComponentModelHost.SComponentModel, Microsoft.VisualStudio.ComponentModelHost.IComponentModel>();
        });

    }
}
