/*
 * Tells a managed service when Visual Studio signature help opens and closes, without adding any
 * signatures of its own. Augmenting a session subscribes to its Dismissed event and reports it
 * shown; dismissal unsubscribes and reports it hidden.
 */
using System;
using System.Collections.Generic;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Language.Intellisense;


namespace DradaVia.VisualAssist.WTQuickInfo
{
    internal sealed class SignatureHelpSource : ISignatureHelpSource, IDisposable
    {
        /// <summary>
        /// Never picks a match, since this source adds nothing to the signature list.
        /// </summary>
        public ISignature GetBestMatch(ISignatureHelpSession session) => null;

        public void AugmentSignatureHelpSession(ISignatureHelpSession session, IList<ISignature> signatures)
        {
            this.UpdateSession(session, true);
        }


        void OnSessionDismissed(object? sender, EventArgs e)
        {
            // A sender that is not a session becomes null, so nothing is unsubscribed or reported.
            this.UpdateSession(sender as ISignatureHelpSession, false);
        }


        public void Dispose()
        {
        }


        void UpdateSession(ISignatureHelpSession? session, bool isDisplayed)
        {
            if (session != null)
            {
                if (isDisplayed)
                    session.Dismissed += this.OnSessionDismissed;
                else
                    session.Dismissed -= this.OnSessionDismissed;


                if (VaManagedService.TryGet(out VaManagedService? service))
                {
                    // DisplayedStarted is sent on both open and close; only IsDisplayed tells them
                    // apart.
                    service!.VsCompletionChanged(new VsDisplayedChangedArgs(VsChange.DisplayedStarted, session.TextView) { IsDisplayed = isDisplayed });
                    service.HasVSNetParamInfo(isDisplayed);
                }
            }
        }
    }
}
