/*
 * Exports a presenter provider for text content that stands in for the default completion
 * presenter with a VA-shown list. For each session it checks the VA settings and the content type,
 * and reuses a presenter already stored on the text view. Otherwise it wraps the completion data
 * in an IVsCompletionSet: the legacy set held in the session's properties, a CompletionSetAdapter
 * for JavaScript, or VaProxyCompletionSet14 for CSharp and Basic, and for C/C++ from IDE version
 * 15. The presenter it builds listens for the service's dismissal event. After a dispatcher timer
 * tick it passes the wrapper's IUnknown to the service to be shown.
 */
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using DradaVia.VisualAssist.Interop;
using DradaVia.VisualAssist.MEF;

namespace DradaVia.VisualAssist.LanlaRia
{
    /// <summary>
    /// The Order attribute places this provider ahead of the default completion presenter.
    /// Returning null leaves the session to later providers.
    /// </summary>
    [Export(typeof(IIntellisensePresenterProvider))]
    [ContentType("text")]
    [Name("VA Completion Presenter")]
    [Order(Before = "Default Completion Presenter")]
    internal sealed class IntellisensePresenterProvider : IIntellisensePresenterProvider
    {
        /// <summary>
        /// AllowDefault leaves this field null when no such service is exported, which is why every
        /// use goes through ?.
        /// </summary>
        [Import(AllowDefault = true)]
        private IVaCompletionManagedService vaCompletionManagedService;

        [ImportMany]
        internal List<IUIElementProvider<Completion, ICompletionSession>> UiElementProviders;

        [Import]
        internal SVsServiceProvider ServiceProvider;

        public IIntellisensePresenter TryCreateIntellisensePresenter(IIntellisenseSession session)
        {
            // Clears the active presenter first, so every path that returns null leaves none
            // reported as active.
            vaCompletionManagedService?.ActivePresenterChanged(null, false, false);

            if (session == null)
                return null;

            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryCreateIntellisensePresenter));

            // If VA is disabled or the override state is zero, completion is left to the default
            // presenter.
            if (VaManagedService.Get().Settings.VaEnabled == false ||
                VaManagedService.Get().GetDwordState("ShouldOverrideDefaultIntellisense") == 0)
                return null;

            // this can happen with razor
            if (!VaUtils.IsSupportedContentType(session.TextView.TextBuffer.ContentType))
                return null;

            // we need to keep the same presenter for a given textview.

            if (session.TextView.Properties.TryGetProperty("VaIntellisensePresenter", out IIntellisensePresenter presenter))
            {
                vaCompletionManagedService?.ActivePresenterChanged(presenter, false, false);
                return presenter;
            }

            // legacy completion
            IVsCompletionSet vsCompletionSet = null;
            // A session that carries an IVsCompletionSet in its properties is on the legacy path,
            // and that set is handed to the presenter with no adapter.
            session.Properties.TryGetProperty(typeof(IVsCompletionSet), out vsCompletionSet);
            if (vsCompletionSet != null)
            {
                // An exception from attaching or from building the presenter is swallowed without
                // logging, and the method falls through to the final null.
                try
                {
                    vaCompletionManagedService?.AttachToSession(session);
                    return new VaIntellisensePresenter(session, vsCompletionSet);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // the new completion always uses ICompletionSession.
                if (session is ICompletionSession completionSession)
                {
                    CompletionSet completionSet = completionSession.SelectedCompletionSet;
                    if (completionSet != null)
                    {
                        try
                        {
                            // The switch uses the content type of the buffer the completion set
                            // applies to, not that of the view's buffer.
                            var contentType = completionSet.ApplicableTo.TextBuffer.ContentType.TypeName;
                            switch (contentType)
                            {
                                case "JavaScript":
                                    {
                                        vaCompletionManagedService?.AttachToSession(session);
                                        CompletionSetAdapter vaCompletionSet = new CompletionSetAdapter(completionSession, completionSet);
                                        presenter = new VaIntellisensePresenter(session, vaCompletionSet);
                                        vaCompletionManagedService?.ActivePresenterChanged(presenter, false, true);
                                        return presenter;
                                    }

                                case "C/C++":
                                    {
                                        // C/C++ is treated like CSharp only when the IDE version
                                        // setting is 15 or higher. With 14, for example, the
                                        // method returns null.
                                        if (VaManagedService.Get().Settings.IdeVersion >= 15)
                                            goto case "CSharp";
                                        return null;
                                    }

                                default:
                                    return null;

                                // A presenter is built only if Init succeeds. On false, the break
                                // reaches the final null without attaching to the session.
                                case "CSharp":
                                case "Basic":
                                    {
                                        VaProxyCompletionSet14 vaCompletionSet = new VaProxyCompletionSet14();
                                        if (vaCompletionSet != null && 
                                            vaCompletionSet.Init(this.ServiceProvider, completionSession, completionSet, this.UiElementProviders))
                                        {
                                            vaCompletionManagedService?.AttachToSession(session);
                                            presenter = new VaIntellisensePresenter(session, vaCompletionSet);
                                            vaCompletionManagedService?.ActivePresenterChanged(presenter, false, true);
                                            return presenter;
                                        }
                                    }
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions from the new-completion path are logged with their
                            // message and stack trace, and null is returned.
                            string str = "ERROR: VaMef Exception Caught (TCIP):\n" + e.Message + "\nCallstack:\n" + e.StackTrace + "\n";
                            VaManagedService.Get().WriteToLog(str);
                        }
                    }
                }
            }
            return null;
        }
    }


    /// <summary>
    /// IVsTextView rendering of a completion list.
    /// </summary>
    internal sealed class VaIntellisensePresenter : IIntellisensePresenter
    {
        #region IIntellisensePresenter Members

        /// <summary>
        /// The backing field for the following <see cref="Session"/> property.
        /// </summary>
        private IIntellisenseSession session;

        /// <summary>
        /// The object whose IUnknown is handed to the VA service. It is the legacy set, the adapter
        /// or the proxy, depending on which path created the presenter.
        /// </summary>
        private IVsCompletionSet vaProxyCompletionSet;

        /// <summary>
        /// Subscribes to the service's dismissal event and schedules the list; the constructor
        /// returns before the list is shown.
        /// </summary>
        public VaIntellisensePresenter(IIntellisenseSession session, IVsCompletionSet vaProxyCompletionSet)
        {
            this.session = session;
            this.vaProxyCompletionSet = vaProxyCompletionSet;

            VaManagedService.Get().OnSessionDismissed += OnSessionDismissed;

            DisplayList(false);
        }

        /// <summary>
        /// Defers the display by one dispatcher tick of about a millisecond. The handler detaches
        /// and stops the timer before it runs, so it fires only once. It then calls the
        /// parameterless overload and logs any exception, including that overload's own failure
        /// throw, instead of letting it propagate.
        /// </summary>
        private void DisplayList(bool contextHasBase = false)
        {
            // UI may need to finish lining itself up before showing intellisense list.
            // e.g. when pressing ctrl-backspace, UI Hasn't updated, and our popup goes up then down as UI Catches up
            // This also resolves the popup sometimes blanking out when pressing back.
            DispatcherTimer pendingOp = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(1) };
            // Declared before it is assigned so that the delegate can remove itself from Tick.
            EventHandler tickHandler = null;
            tickHandler = new EventHandler(delegate (object sender, EventArgs e)
            {
                pendingOp.Tick -= tickHandler;
                pendingOp.Stop();
                pendingOp = null;
                try
                {
                    DisplayList();
                }
                catch (Exception ex)
                {
                    VaManagedService.Get().WriteToLog("ERROR: VaMef Exception Caught (DisplayList):\n" + ex.Message + "\n");
                }
            });
            pendingOp.Tick += tickHandler;

            pendingOp.Start();
        }

        private void DisplayList()
        {
            // GetIUnknownForObject adds a COM reference, and both branches release it once the
            // service call returns.
            IntPtr completionSetPtr = Marshal.GetIUnknownForObject(vaProxyCompletionSet);

            // On failure, unsubscribes and clears the session before throwing, so a later service
            // dismissal does not reach this presenter. The timer handler catches and logs the
            // exception.
            if (!VaManagedService.Get().ShowVACompletionSet(completionSetPtr))
            {
                VaManagedService.Get().OnSessionDismissed -= OnSessionDismissed;
                Marshal.Release(completionSetPtr);
                if (Session != null)
                    Session = null;
                throw new Exception("Punting");
            }
            Marshal.Release(completionSetPtr);
        }

        private void OnSessionRecalculated(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Unsubscribes before dismissing, so this presenter handles a service dismissal at most
        /// once.
        /// </summary>
        private void OnSessionDismissed(object sender, EventArgs e)
        {
            VaManagedService.Get().OnSessionDismissed -= OnSessionDismissed;
            Session.Recalculated -= OnSessionRecalculated;
            Session.Dismiss();
        }


        /// <summary>
        /// Gets the <b>Session</b> of completions or quick info to which this <b>IIntellisensePresenter</b> is
        /// associated.
        /// </summary>
        /// <remarks>
        /// Sessions transition from the Active state to the Dismissed state and cannot be reactivated.
        /// </remarks>
        public IIntellisenseSession Session
        {
            get { return session; }
            // Only the failure path in DisplayList uses this private setter, and it sets the
            // session to null.
            private set { session = value; }
        }
        #endregion

    }
}
