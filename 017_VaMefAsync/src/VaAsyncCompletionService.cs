/*
 * Routes the editor's async completion results to a native list through a COM pointer while the
 * editor's default completion popup is kept open but shrunk to zero size. Attach stores services
 * and subscribes to view events, and each focus gain runs Setup. Setup finds the default
 * completion control by reflection, registers a class-level SourceChanged handler for it, and only
 * then is CompletionTriggered subscribed. A triggered session gets a per-view
 * CompletionSessionTracker marked active, and its first ItemsUpdated hands the items to
 * ShowVAListbox on the main thread. PopupHelper's static sink reports popups gaining a
 * presentation source, so the tracker can hide them while showing and restore them when the
 * session ends or the native list is declined.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Imaging.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DradaVia.VisualAssist.LanlaRia
{
    /// <summary>
    /// Each instance serves one text view. Attach and Setup fill its fields and TextView_Closed
    /// clears most of them, after which IsEnabled always returns false.
    /// </summary>
    public sealed class VaAsyncCompletionService : IAsyncCompletionService
    {
        /// <summary>
        /// Returns true only when the view is open and the image service, component model and
        /// settings are all found. On false no view event is subscribed, so the instance does
        /// nothing, although the fields assigned below may already hold values.
        /// </summary>
        public bool Attach(IWpfTextView textView, IServiceProvider serviceProvider)
        {
            try
            {
                // Off the UI thread this throws; the catch logs it and Attach returns false.
                ThreadHelper.ThrowIfNotOnUIThread(nameof(Attach));
                if ((textView == null) || textView.TextBuffer == null || textView.IsClosed || (serviceProvider == null))
                {
                    return false;
                }

                imageService = (serviceProvider.GetService(typeof(SVsImageService)) as IVsImageService2);
                componentModel = (serviceProvider.GetService(typeof(SComponentModel)) as IComponentModel);
                vaSettings = DradaVia.VisualAssist.Interop.VaManagedService.Get()?.Settings;
                // The kind comes from the document buffer's content type and decides whether the
                // selection handler is added below.
                textViewContentSource = GetContentSource(textView.TextDataModel.DocumentBuffer.ContentType);

                if ((componentModel != null) && (imageService != null) && (vaSettings != null))
                {
                    this.textView = textView;
                    textView.Closed += TextView_Closed;
                    textView.GotAggregateFocus += TextView_GotAggregateFocus;
                    textView.LostAggregateFocus += TextView_LostAggregateFocus;
                    // Only Basic views dismiss completion when a selection is made.
                    if (textViewContentSource == LanguageKind.Basic)
                    {
                        this.textView.Selection.SelectionChanged += Selection_SelectionChanged;
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Log(e);
            }

            return false;
        }

        /// <summary>
        /// Lower-casing makes the match case-insensitive, so "CSharp" maps to CSharp. A null
        /// content type or type name reaches the switch as null and falls to Other.
        /// </summary>
        private static LanguageKind GetContentSource(IContentType contentType)
        {
            switch (contentType?.TypeName?.ToLower())
            {
                case "basic":
                    return LanguageKind.Basic;
                case "csharp":
                    return LanguageKind.CSharp;
                default:
                    return LanguageKind.Other;
            }
        }

        /// <summary>
        /// The call can be repeated. The fast path returns true once every piece is resolved;
        /// otherwise the pieces are resolved in order, returning false at the first missing one so
        /// the next focus gain retries. A retry reassigns the broker and context and rebuilds the
        /// commit manager list.
        /// </summary>
        private bool Setup()
        {
            if ((this.textView != null) && (completionBroker != null) && (jtc != null) && (commitManagers != null) && PopupHelper.IsReady())
            {
                return true;
            }

            if (componentModel == null)
            {
                return false;
            }

            // This must succeed first, because IsReady in the fast path depends on the reflection
            // state that TryFindPresenter sets up.
            if (!PopupHelper.TryFindPresenter(componentModel))
            {
                return false;
            }

            completionBroker = componentModel.GetService<IAsyncCompletionBroker>();
            if (completionBroker == null)
            {
                return false;
            }

            jtc = componentModel.GetService<JoinableTaskContext>();
            if (jtc == null)
            {
                return false;
            }

            IEnumerable<IAsyncCompletionCommitManagerProvider> commitManagerProviders = componentModel.GetExtensions<IAsyncCompletionCommitManagerProvider>();
            if (commitManagerProviders == null)
            {
                return false;
            }

            // Each provider is wrapped in a Lazy so GetOrCreate runs only when a Value is first
            // read. The closure holds the view through a weak reference, so a collected or closed
            // view makes that Value null.
            commitManagers = new List<Lazy<IAsyncCompletionCommitManager>>();
            var wtv = new WeakReference<ITextView>(this.textView);
            foreach (var provider in commitManagerProviders)
            {
                commitManagers.Add(new Lazy<IAsyncCompletionCommitManager>(() =>
                {
                    if (!wtv.TryGetTarget(out ITextView textView))
                    {
                        return null;
                    }

                    if (!textView.IsClosed)
                    {
                        return provider?.GetOrCreate(textView);
                    }

                    return null;
                }));
            }

            return true;
        }

        /// <summary>
        /// CompletionTriggered and settings changes are subscribed only while the view has focus
        /// and only after Setup succeeds; TextView_LostAggregateFocus removes them again.
        /// </summary>
        private void TextView_GotAggregateFocus(object sender, EventArgs e)
        {
            if (Setup())
            {
                if (completionBroker != null)
                {
                    completionBroker.CompletionTriggered += CompletionBroker_CompletionTriggered;
                }

                if (vaSettings != null)
                {
                    vaSettings.OnSettingsChanged += vaSettings_OnSettingsChanged;
                }
            }
        }

        /// <summary>
        /// When the settings turn the override off, the tracker stops reporting itself as showing,
        /// so later popup source changes no longer hide the default popup.
        /// </summary>
        private void vaSettings_OnSettingsChanged(object sender, EventArgs e)
        {
            if (!IsEnabled)
            {
                popupMediator?.MarkInactive();
            }
        }

        /// <summary>
        /// Only the broker and settings subscriptions are dropped; the view's own events stay
        /// attached so the next focus gain can subscribe again.
        /// </summary>
        private void TextView_LostAggregateFocus(object sender, EventArgs e)
        {
            if (completionBroker != null)
            {
                completionBroker.CompletionTriggered -= CompletionBroker_CompletionTriggered;
            }

            if (vaSettings != null)
            {
                vaSettings.OnSettingsChanged -= vaSettings_OnSettingsChanged;
            }
        }

        /// <summary>
        /// Full teardown when the view closes: every subscription made by Attach and the focus
        /// handlers is removed and the references are nulled.
        /// </summary>
        private void TextView_Closed(object sender, EventArgs e)
        {
            if (completionBroker != null)
            {
                completionBroker.CompletionTriggered -= CompletionBroker_CompletionTriggered;
                completionBroker = null;
            }

            if (textView != null)
            {
                textView.Closed -= TextView_Closed;
                textView.GotAggregateFocus -= TextView_GotAggregateFocus;
                textView.LostAggregateFocus -= TextView_LostAggregateFocus;
                textView.Selection.SelectionChanged -= Selection_SelectionChanged;
                textView = null;
            }

            if (vaSettings != null)
            {
                vaSettings.OnSettingsChanged -= vaSettings_OnSettingsChanged;
                vaSettings = null;
            }

            // The tracker itself stays in the view's property bag until its own Closed handler
            // removes it.
            popupMediator = null;
        }

        /// <summary>
        /// Subscribed only for Basic views. A non-empty stream selection dismisses that view's
        /// active session; empty selections and box selections leave it open.
        /// </summary>
        private void Selection_SelectionChanged(object sender, EventArgs e)
        {
            if (sender is ITextSelection selection)
            {
                if (!selection.IsEmpty && (selection.Mode == TextSelectionMode.Stream))
                {
                    completionBroker?.GetSession(selection.TextView)?.Dismiss();
                }
            }
        }

        /// <summary>
        /// False when inline completion is supported, when the view, broker or settings are gone,
        /// when the service is missing, or when the "ShouldOverrideDefaultIntellisense" state is 0.
        /// With VaEnabled true and that state 1 it is true. Exceptions are logged and give false.
        /// </summary>
        private bool IsEnabled
        {
            get
            {
                try
                {
                    if (VaUtils.IsInlineCompletionSupported(true))
                    {
                        return false;
                    }

                    var service = DradaVia.VisualAssist.Interop.VaManagedService.Get();
                    if ((textView == null) || (completionBroker == null) || (vaSettings == null))
                    {
                        return false;
                    }

                    return (service != null) && service.Settings.VaEnabled && service.GetDwordState("ShouldOverrideDefaultIntellisense") != 0;
                }
                catch (Exception e)
                {
                    Log(e);
                }

                return false;
            }
        }

        /// <summary>
        /// Wraps the computed items in a VaAsyncCompletionSet and passes its IUnknown pointer to
        /// the native service. GetIUnknownForObject adds a reference, which must be released once:
        /// right away when ShowVACompletionSet returns false, or in the one-shot OnSessionDismissed
        /// handler when it returns true.
        /// </summary>
        private void ShowVAListbox(VaAsyncCompletionSet.CompletionItemList wtSet, IAsyncCompletionSession session)
        {
            try
            {
                IntPtr pCompletionSetUnknown = IntPtr.Zero;
                ThreadHelper.ThrowIfNotOnUIThread("ShowVAListbox");
                DradaVia.VisualAssist.Interop.VaManagedService vaInterface = DradaVia.VisualAssist.Interop.VaManagedService.Get();
                if (vaInterface != null)
                {
                    VaAsyncCompletionSet wtSetBridge = new VaAsyncCompletionSet(this, session, wtSet, jtc, commitManagers, imageService);

                    // Zeroes the captured pointer after releasing, so a second call does nothing.
                    void ReleaseUnknown()
                    {
                        try
                        {
                            if (pCompletionSetUnknown != IntPtr.Zero)
                            {
                                Marshal.Release(pCompletionSetUnknown);
                                pCompletionSetUnknown = IntPtr.Zero;
                            }
                        }
                        catch (Exception e)
                        {
                            Log(e);
                        }
                    }

                    // A weak reference lets the service's event handler run without keeping the
                    // session alive.
                    var wtSession = new WeakReference<IAsyncCompletionSession>(session);
                    pCompletionSetUnknown = Marshal.GetIUnknownForObject(wtSetBridge);

                    if (vaInterface.ShowVACompletionSet(pCompletionSetUnknown))
                    {
                        // Declared as null first so the lambda can refer to itself and
                        // unsubscribe; it handles only the first OnSessionDismissed raised after
                        // this point.
                        EventHandler<EventArgs> onSessionDismissed = null;
                        onSessionDismissed = (sCallback, eCallback) =>
                        {
                            try
                            {
                                vaInterface.OnSessionDismissed -= onSessionDismissed;
                                ReleaseUnknown();

                                // Closing the native list also closes the editor session unless it
                                // is already dismissed.
                                if (wtSession.TryGetTarget(out var dismissedSession) && !dismissedSession.IsDismissed)
                                {
                                    dismissedSession.Dismiss();
                                }
                            }
                            catch (Exception e)
                            {
                                Log(e);
                            }
                        };
                        vaInterface.OnSessionDismissed += onSessionDismissed;
                    }
                    else
                    {
                        // The native side declined the list, so the reference is released now and
                        // DismissPopup restores the hidden default popup for the user.
                        ReleaseUnknown();

                        popupMediator?.DismissPopup();
                    }
                }
            }
            catch (Exception e)
            {
                Log(e);
            }
        }

        /// <summary>
        /// The broker is shared across views, so sessions from other views are ignored.
        /// </summary>
        private void CompletionBroker_CompletionTriggered(object sender, CompletionTriggeredEventArgs e)
        {
            if (e == null || e.TextView != this.textView)
            {
                return;
            }

            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                // The tracker is looked up or created in the session view's property bag. Marking
                // it active sets the showing flag and forgets any previously hidden popup.
                popupMediator = CompletionSessionTracker.GetOrCreate2(e.CompletionSession);
                popupMediator?.MarkActive();
                e.CompletionSession.ItemsUpdated += Session_ItemsUpdated;
                e.CompletionSession.Dismissed += Session_Dismissed;
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        /// <summary>
        /// Removes both session handlers; ItemsUpdated may already have been removed by its own
        /// first run.
        /// </summary>
        private void Session_Dismissed(object sender, EventArgs e)
        {
            if (sender is IAsyncCompletionSession session)
            {
                session.ItemsUpdated -= Session_ItemsUpdated;
                session.Dismissed -= Session_Dismissed;
            }
        }

        /// <summary>
        /// Only the first computed item set is handled: the handler unsubscribes itself before
        /// showing, so later recomputations such as filtering while typing do not open another
        /// list.
        /// </summary>
        private void Session_ItemsUpdated(object sender, ComputedCompletionItemsEventArgs e)
        {
            try
            {
                if (sender is IAsyncCompletionSession session)
                {
                    session.ItemsUpdated -= Session_ItemsUpdated;
                    // Run blocks the calling thread until the delegate finishes, and the switch to
                    // the main thread is needed because ShowVAListbox throws off the UI thread.
                    jtc.Factory.Run(async () =>
                    {
                        await this.jtc.Factory.SwitchToMainThreadAsync();

                        ShowVAListbox(new VaAsyncCompletionSet.CompletionItemList(e.Items), session);
                    });
                }
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        /// <summary>
        /// Writes the message and stack trace to the service log; when the service is unavailable
        /// nothing is written.
        /// </summary>
        private static void Log(Exception e)
        {
            string logErr = "ERROR: VaAsyncCompletionService Exception Caught:\n" + e.Message + "\nCallstack:\n" + e.StackTrace + "\n";
            DradaVia.VisualAssist.Interop.VaManagedService.Get()?.WriteToLog(logErr);
        }

        private IAsyncCompletionBroker completionBroker;
        private ITextView textView;
        private IVsImageService2 imageService;
        private IComponentModel componentModel;
        private DradaVia.VisualAssist.Interop.VaSettings vaSettings;
        private JoinableTaskContext jtc;
        private List<Lazy<IAsyncCompletionCommitManager>> commitManagers;
        /// <summary>
        /// Set by Attach; only Basic changes behaviour, by adding the selection handler.
        /// </summary>
        private LanguageKind textViewContentSource;
        /// <summary>
        /// The tracker for the view's most recent triggered session, shared with other code through
        /// the view's property bag.
        /// </summary>
        private CompletionSessionTracker popupMediator;

        /// <summary>
        /// One tracker per text view, stored in the view's Properties under its own type as key. It
        /// follows the latest session on that view and remembers the default popup it has hidden.
        /// </summary>
        private class CompletionSessionTracker
        {
            /// <summary>
            /// An existing tracker is switched to the new session; otherwise the constructor tracks
            /// the session and joins PopupHelper's static event before the tracker is stored.
            /// </summary>
            public static CompletionSessionTracker GetOrCreate2(IAsyncCompletionSession cts)
            {
                var textView = cts.TextView;
                if (textView.Properties.TryGetProperty(typeof(CompletionSessionTracker), out CompletionSessionTracker tracker))
                {
                    tracker.Track(cts);
                    return tracker;
                }

                tracker = new CompletionSessionTracker(cts);
                textView.Properties[typeof(CompletionSessionTracker)] = tracker;
                return tracker;
            }

            /// <summary>
            /// Volatile flag, true between MarkActive and MarkInactive.
            /// </summary>
            private volatile bool showingList;
            /// <summary>
            /// The view whose Closed event this tracker is subscribed to.
            /// </summary>
            private ITextView backingWTV;
            private IAsyncCompletionSession session;
            /// <summary>
            /// The default popup currently attached and hidden, or null.
            /// </summary>
            private Popup popup;

            public IAsyncCompletionSession GetSession2()
            {
                return session;
            }

            private void SetSession(IAsyncCompletionSession low)
            {
                session = low;
            }

            /// <summary>
            /// Points the tracker at the new session and subscribes to its Dismissed. The view's
            /// Closed handler is moved only when the view differs, so at most one Closed
            /// subscription exists.
            /// </summary>
            private void Track(IAsyncCompletionSession session)
            {
                this.SetSession(session);
                GetSession2().Dismissed += Session_Dismissed;
                if (GetSession2().TextView != this.backingWTV)
                {
                    if (this.backingWTV != null)
                    {
                        this.backingWTV.Closed -= SessionView_Closed;
                    }

                    this.backingWTV = GetSession2().TextView;
                    this.backingWTV.Closed += SessionView_Closed;
                }
            }

            /// <summary>
            /// The static event keeps this tracker reachable until SessionView_Closed removes the
            /// handler.
            /// </summary>
            private CompletionSessionTracker(IAsyncCompletionSession session)
            {
                this.Track(session);
                PopupHelper.AddPopupSourceChanged(OnPopupSourceChanged);
            }

            /// <summary>
            /// Stops showing, leaves the static event and removes itself from the property bag, so
            /// a later GetOrCreate2 on a reopened view builds a fresh tracker.
            /// </summary>
            private void SessionView_Closed(object sender, EventArgs e)
            {
                ThreadHelper.ThrowIfNotOnUIThread("SessionView_Closed");
                MarkInactive();
                PopupHelper.RemovePopupSourceChanged(OnPopupSourceChanged);
                if (sender is ITextView view)
                {
                    view.Properties.RemoveProperty(typeof(CompletionSessionTracker));
                    view.Closed -= SessionView_Closed;
                }
            }

            /// <summary>
            /// Only dismissal of the current session clears the showing flag; a session already
            /// replaced through Track just loses its handler.
            /// </summary>
            private void Session_Dismissed(object sender, EventArgs e)
            {
                ThreadHelper.ThrowIfNotOnUIThread("Session_Dismissed");
                IAsyncCompletionSession dismissedSession = sender as IAsyncCompletionSession;
                if (dismissedSession == GetSession2())
                {
                    MarkInactive();
                }

                dismissedSession.Dismissed -= Session_Dismissed;
            }

            /// <summary>
            /// Shared descriptor for Popup.IsOpen, used through AddValueChanged to watch individual
            /// popups open and close.
            /// </summary>
            private static readonly System.ComponentModel.DependencyPropertyDescriptor dependencyPropertyDescriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Popup.IsOpenProperty, typeof(Popup));

            /// <summary>
            /// All four conditions must hold. For example, with the flag still true but the session
            /// dismissed, this returns false and the popup is no longer kept hidden.
            /// </summary>
            public bool IsShowing()
            {
                return showingList && IsOverrideEnabled() && GetSession2() != null && !GetSession2().IsDismissed;
            }

            private void SetShowing(bool showing)
            {
                if (showingList == showing)
                {
                    return;
                }

                showingList = showing;
            }

            /// <summary>
            /// The same test as the last line of IsEnabled, without the inline completion and view
            /// checks.
            /// </summary>
            private static bool IsOverrideEnabled()
            {
                var service = DradaVia.VisualAssist.Interop.VaManagedService.Get();
                return (service != null) && service.Settings.VaEnabled && service.GetDwordState("ShouldOverrideDefaultIntellisense") != 0;
            }

            /// <summary>
            /// Forgets any earlier popup so the popup for this session is attached anew when its
            /// source changes; it does not restore an earlier popup's size.
            /// </summary>
            public void MarkActive()
            {
                SetShowing(true);
                ClearPopup();
            }

            public void MarkInactive()
            {
                SetShowing(false);
            }

            internal Popup GetPopup()
            {
                return popup;
            }

            private void SetPopup(Popup present)
            {
                popup = present;
            }

            internal void ClearPopup()
            {
                SetPopup(null);
            }

            /// <summary>
            /// Stops showing and, when a popup was attached, restores its automatic size and forces
            /// a relayout so the default list becomes visible.
            /// </summary>
            internal void DismissPopup()
            {
                ThreadHelper.ThrowIfNotOnUIThread("ShowDismissedPopup");

                MarkInactive();

                if (GetPopup() == null)
                {
                    return;
                }

                PopupHelper.SetPopupHidden(GetPopup(), false);
                GetPopup().InvalidateVisual();
                GetPopup().UpdateLayout();
            }

            /// <summary>
            /// Hides the popup, dismisses the control's tooltip and watches IsOpen on the popup.
            /// The handler is registered on a static descriptor, so the local functions capture
            /// only weak references to the tracker, host and popup.
            /// </summary>
            internal void AttachPopup(Popup diaPopup, UserControl userControl)
            {
                if (diaPopup == null || userControl == null)
                {
                    return;
                }

                ThreadHelper.ThrowIfNotOnUIThread("DismissPopup");

                WeakReference<CompletionSessionTracker> trackerRef = new WeakReference<CompletionSessionTracker>(this);
                WeakReference<UserControl> hostRef = new WeakReference<UserControl>(userControl);
                WeakReference<Popup> popupRef = new WeakReference<Popup>(diaPopup);

                // One-shot cleanup when the host control unloads: stops watching the popup's
                // IsOpen.
                void OnHostUnloaded(object sender, RoutedEventArgs e)
                {
                    try
                    {
                        if (sender is FrameworkElement frameworkElement)
                        {
                            frameworkElement.Unloaded -= OnHostUnloaded;
                        }

                        if (popupRef.TryGetTarget(out Popup watchedPopup))
                        {
                            dependencyPropertyDescriptor.RemoveValueChanged(watchedPopup, OnPopupIsOpenChanged);
                        }
                    }
                    catch (Exception ex)
                    {
                        VaAsyncCompletionService.Log(ex);
                    }
                }

                // Runs on each IsOpen change. The popup stays hidden only while it is open and the
                // tracker still reports showing; otherwise its size is restored and watching
                // stops. When it stays hidden, a 200 ms Input-priority timer dismisses the tooltip
                // once more.
                void OnPopupIsOpenChanged(object sender, EventArgs e)
                {
                    try
                    {
                        Popup changedPopup = sender as Popup;
                        bool keepHidden = changedPopup.IsOpen && trackerRef.TryGetTarget(out CompletionSessionTracker tracker) && tracker.IsShowing();
                        PopupHelper.SetPopupHidden(changedPopup, keepHidden);
                        if (keepHidden && hostRef.TryGetTarget(out UserControl host))
                        {
                            DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Input, host.Dispatcher) { Interval = TimeSpan.FromMilliseconds(200) };
                            timer.Tick += OnRetryTick;
                            timer.Start();
                        }

                        if (!keepHidden)
                        {
                            dependencyPropertyDescriptor.RemoveValueChanged(changedPopup, OnPopupIsOpenChanged);
                        }
                    }
                    catch (Exception ex)
                    {
                        VaAsyncCompletionService.Log(ex);
                    }
                }

                // The timer fires once: it stops itself on the first tick and dismisses the
                // tooltip only if the host is still loaded.
                void OnRetryTick(object sender, EventArgs e)
                {
                    if (sender is DispatcherTimer timer)
                    {
                        timer.Tick -= OnRetryTick;
                        timer.Stop();
                    }

                    if (hostRef.TryGetTarget(out UserControl host) && host.IsLoaded)
                    {
                        PopupHelper.DismissToolTip(host);
                    }
                }

                // The popup is hidden before watching starts, so the first IsOpen change already
                // sees a zero-size popup.
                PopupHelper.SetPopupHidden(diaPopup, true);
                PopupHelper.DismissToolTip(userControl);
                dependencyPropertyDescriptor.AddValueChanged(diaPopup, OnPopupIsOpenChanged);
                userControl.Unloaded += OnHostUnloaded;
                SetPopup(diaPopup);
            }

            /// <summary>
            /// The static event reaches every tracker for every source change of the default
            /// control. Only a tracker whose session is live and whose view has aggregate focus
            /// reacts, and only while showing and when a new source exists.
            /// </summary>
            private void OnPopupSourceChanged(object sender, PopupHelper.PopupSourceChangedArgs sourceChangedEventArgs)
            {
                try
                {
                    ThreadHelper.ThrowIfNotOnUIThread("OnPopupSourceChanged");
                    if (GetSession2() == null || GetSession2().TextView == null || GetSession2().IsDismissed || !GetSession2().TextView.HasAggregateFocus)
                    {
                        return;
                    }

                    if (IsShowing())
                    {
                        if (sourceChangedEventArgs.SourceChange.NewSource != null)
                        {
                            AttachPopup(sourceChangedEventArgs.Popup, sourceChangedEventArgs.Host);
                        }
                    }
                }
                catch (Exception e)
                {
                    VaAsyncCompletionService.Log(e);
                }
            }
        }

        /// <summary>
        /// Process-wide reflection state: the default completion control's type, with its
        /// class-level SourceChanged handler, and its DismissToolTip method.
        /// </summary>
        internal static class PopupHelper
        {
            /// <summary>
            /// Finds PresentationSource's routed SourceChanged event by name and registers a class
            /// handler on the given type. Class handlers cannot be removed, so the stored type
            /// makes this run at most once; if no such event is found, the type stays null and a
            /// later call retries.
            /// </summary>
            internal static void RegisterSourceChangedHandler(Type syod)
            {
                if (sourceChangedOverloadSink != null)
                {
                    return;
                }

                foreach (RoutedEvent routedEvent in EventManager.GetRoutedEventsForOwner(typeof(PresentationSource)))
                {
                    if (routedEvent.Name == "SourceChanged")
                    {
                        EventManager.RegisterClassHandler(syod, routedEvent, new RoutedEventHandler(EventManagerOverloadSink));
                        sourceChangedOverloadSink = syod;
                        break;
                    }
                }
            }

            /// <summary>
            /// Setup's fast path needs both the registered type and the tooltip method.
            /// </summary>
            internal static bool IsReady()
            {
                return sourceChangedOverloadSink != null && dismissTooltipMethod != null;
            }

            /// <summary>
            /// Orders the presenter provider exports by their ordering metadata and searches the
            /// assembly of the first one named "DefaultCompletionPresenter". Reading Value creates
            /// the export, and the result of that first match is returned whether or not it
            /// succeeds.
            /// </summary>
            internal static bool TryFindPresenter(IComponentModel cpu)
            {
                if (sourceChangedOverloadSink != null)
                {
                    return true;
                }

                try
                {
                    if (cpu != null)
                    {
                        var enumerable = Orderer.Order(cpu.DefaultExportProvider.GetExports<ICompletionPresenterProvider, IOrderable>());

                        foreach (var obj in enumerable)
                        {
                            if ("DefaultCompletionPresenter".Equals(obj.Metadata.Name))
                            {
                                ICompletionPresenterProvider value = obj.Value;

                                if (value != null)
                                {
                                    return FindCompletionControl(value.GetType().Assembly);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    VaAsyncCompletionService.Log(e);
                }

                return false;
            }

            /// <summary>
            /// Tries the control's full type name first and falls back to scanning every type by
            /// simple name. GetTypes may throw when types fail to load; that is logged and gives
            /// false.
            /// </summary>
            private static bool FindCompletionControl(Assembly assembly)
            {
                try
                {
                    if (sourceChangedOverloadSink != null)
                    {
                        return true;
                    }

                    if (InspectType(assembly.GetType("Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Implementation.CompletionUI.DefaultCompletionControl", false)))
                    {
                        return true;
                    }

                    foreach (Type type in assembly.GetTypes())
                    {
                        if (InspectType(type))
                        {
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    VaAsyncCompletionService.Log(e);
                }

                return false;
            }

            /// <summary>
            /// Matches on the simple name only. The handler is registered even if DismissToolTip is
            /// missing, but true needs the method too.
            /// </summary>
            private static bool InspectType(Type type)
            {
                if (type == null)
                {
                    return false;
                }

                if (type.Name.Equals("DefaultCompletionControl"))
                {
                    RegisterSourceChangedHandler(type);
                    if (dismissTooltipMethod == null)
                    {
                        dismissTooltipMethod = type.GetMethod("DismissToolTip", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    }

                    return (dismissTooltipMethod != null);
                }

                return false;
            }

            /// <summary>
            /// Invokes the instance method with no arguments. A control of another type makes
            /// Invoke throw, which is logged and gives false.
            /// </summary>
            internal static bool DismissToolTip(UserControl control)
            {
                try
                {
                    if ((dismissTooltipMethod != null) && (control != null))
                    {
                        dismissTooltipMethod.Invoke(control, null);
                        return true;
                    }
                }
                catch (Exception e)
                {
                    VaAsyncCompletionService.Log(e);
                }

                return false;
            }

            /// <summary>
            /// Hiding uses zero Width and Height rather than IsOpen, so the popup stays open; NaN
            /// restores automatic sizing.
            /// </summary>
            internal static void SetPopupHidden(Popup popup, bool hidden)
            {
                try
                {
                    if (hidden)
                    {
                        popup.Width = 0;
                        popup.Height = 0;
                    }
                    else
                    {
                        popup.Height = double.NaN;
                        popup.Width = double.NaN;
                    }
                }
                catch (Exception e)
                {
                    VaAsyncCompletionService.Log(e);
                }
            }

            /// <summary>
            /// Lock-free add: CompareExchange writes the combined delegate only if the field still
            /// holds the snapshot. If another thread changed it in between, the returned value
            /// differs and the loop retries with the new list.
            /// </summary>
            public static void AddPopupSourceChanged(EventHandler<PopupSourceChangedArgs> eventHandler)
            {
                EventHandler<PopupSourceChangedArgs> eventHandler2 = sourceChangedEvent;
                EventHandler<PopupSourceChangedArgs> eventHandler3;
                do
                {
                    eventHandler3 = eventHandler2;
                    EventHandler<PopupSourceChangedArgs> value = (EventHandler<PopupSourceChangedArgs>)Delegate.Combine(eventHandler3, eventHandler);
                    eventHandler2 = Interlocked.CompareExchange(ref sourceChangedEvent, value, eventHandler3);
                }
                while (eventHandler2 != eventHandler3);
            }

            /// <summary>
            /// Same compare-and-swap loop as the add; removing a handler that is absent leaves the
            /// list unchanged.
            /// </summary>
            public static void RemovePopupSourceChanged(EventHandler<PopupSourceChangedArgs> eventHandler)
            {
                EventHandler<PopupSourceChangedArgs> eventHandler2 = sourceChangedEvent;
                EventHandler<PopupSourceChangedArgs> eventHandler3;
                do
                {
                    eventHandler3 = eventHandler2;
                    EventHandler<PopupSourceChangedArgs> value = (EventHandler<PopupSourceChangedArgs>)Delegate.Remove(eventHandler3, eventHandler);
                    eventHandler2 = Interlocked.CompareExchange(ref sourceChangedEvent, value, eventHandler3);
                }
                while (eventHandler2 != eventHandler3);
            }

            /// <summary>
            /// The flag gates the per-element handler on added sources and decides whether removals
            /// reach the sink's subscribers; it starts false.
            /// </summary>
            public static bool GetSourceTracking()
            {
                return eventManagerSinksAdded;
            }

            public static void SetSourceTracking(bool value)
            {
                eventManagerSinksAdded = value;
            }

            /// <summary>
            /// Walks the logical tree upward until a Popup is found, returning null at the root.
            /// </summary>
            public static Popup FindParentPopup(DependencyObject dependencyObject)
            {
                if (dependencyObject == null)
                {
                    return null;
                }

                DependencyObject parent = LogicalTreeHelper.GetParent(dependencyObject);
                if (parent == null)
                {
                    return null;
                }

                if (parent is Popup result)
                {
                    return result;
                }

                return FindParentPopup(parent);
            }

            /// <summary>
            /// A popup whose child is the root visual of the given source.
            /// </summary>
            public static Popup FindPopupForSource(PresentationSource presentaSource)
            {
                if (presentaSource?.RootVisual is FrameworkElement rootVisual && rootVisual.Parent is Popup result)
                {
                    return result;
                }

                return null;
            }

            /// <summary>
            /// Per-element handler that only detaches itself once the element's source is removed.
            /// </summary>
            private static void OnElementSourceChanged(object sender, SourceChangedEventArgs sarg)
            {
                if (IsSourceRemoved(sarg))
                {
                    PresentationSource.RemoveSourceChangedHandler(sender as IInputElement, new SourceChangedEventHandler(OnElementSourceChanged));
                }
            }

            /// <summary>
            /// Added means the old source is null and the new one is set, changed means both are
            /// set, and removed means only the old one is set; null args give false in all three.
            /// </summary>
            public static bool IsSourceAdded(SourceChangedEventArgs sarg)
            {
                return (sarg?.NewSource != null && sarg.OldSource == null);
            }

            public static bool IsSourceChanged(SourceChangedEventArgs sarg)
            {
                return (sarg?.NewSource != null && sarg.OldSource != null);
            }

            public static bool IsSourceRemoved(SourceChangedEventArgs sarg)
            {
                return (sarg?.OldSource != null && sarg.NewSource == null);
            }

            /// <summary>
            /// Class handler for SourceChanged on every instance of the found control type, skipped
            /// when nobody is subscribed. With tracking off, removals return early. The popup is
            /// taken from the new source, or from the control's logical parent when there is none,
            /// and subscribers hear about the change only if a popup is found.
            /// </summary>
            private static void EventManagerOverloadSink(object sender, RoutedEventArgs e)
            {
                try
                {
                    if (sourceChangedEvent != null)
                    {
                        SourceChangedEventArgs sourceChangedEventArgs = e as SourceChangedEventArgs;
                        if (sourceChangedEventArgs != null)
                        {
                            if (sender is UserControl thisUserControl)
                            {
                                if (IsSourceAdded(sourceChangedEventArgs))
                                {
                                    if (eventManagerSinksAdded)
                                    {
                                        PresentationSource.AddSourceChangedHandler(thisUserControl, new SourceChangedEventHandler(OnElementSourceChanged));
                                    }
                                }
                                else if (IsSourceRemoved(sourceChangedEventArgs))
                                {
                                    if (!eventManagerSinksAdded) return;
                                }

                                Popup popup = FindPopupForSource(sourceChangedEventArgs.NewSource) ?? FindParentPopup(thisUserControl);
                                if (popup != null)
                                {
                                    sourceChangedEvent?.Invoke(sender, new PopupSourceChangedArgs(sourceChangedEventArgs, popup, thisUserControl));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    VaAsyncCompletionService.Log(ex);
                }
            }

            /// <summary>
            /// Set once by RegisterSourceChangedHandler and then never cleared.
            /// </summary>
            private static Type sourceChangedOverloadSink = null;
            private static MethodInfo dismissTooltipMethod = null;
            private static EventHandler<PopupSourceChangedArgs> sourceChangedEvent;
            private static bool eventManagerSinksAdded;

            /// <summary>
            /// Carries the raw source change together with the popup found for it and the control
            /// that raised it.
            /// </summary>
            public class PopupSourceChangedArgs : RoutedEventArgs
            {
                public readonly SourceChangedEventArgs SourceChange;
                public readonly Popup Popup;
                public readonly UserControl Host;
                public PopupSourceChangedArgs(SourceChangedEventArgs sarg, Popup popup, UserControl usco)
                {
                    SourceChange = sarg;
                    this.Popup = popup;
                    Host = usco;
                }
            }
        }

        /// <summary>
        /// Only Basic changes behaviour in Attach.
        /// </summary>
        private enum LanguageKind
        {
            Other,
            Basic,
            CSharp
        }
    }
}
