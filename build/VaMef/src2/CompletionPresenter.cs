using DradaVia.VisualAssist.Interop;
using DradaVia.VisualAssist.MEF;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using System;
using System.Runtime.InteropServices;

namespace DradaVia.VisualAssist.LanlaRia
{
    // The part of the async completion presenter that hands the IDE's list to the core (missing in the tree).
    internal sealed partial class CompletionPresenter
    {
        // Shows the session's items in VA's list: the core reads them through m_completionSet and names them back by
        // index/text (OnCompletionInfoExchange, m_completionList). False when VA does not take over the list.
        private bool OpenOrUpdate(IAsyncCompletionSession session, CompletionPresentationViewModel presentation, bool isUpdate)
        {
            if (!IsVaEnabled || !ShouldOverrideDefaultIntellisense || session == null || presentation == null)
                return false;

            m_asyncCompletionSession = session;
            m_completionPresentationViewModel = presentation;
            m_completionList?.DoCleanup();
            m_completionList = new CompletionList<CompletionItemWithHighlight>(presentation.Items, i => i.CompletionItem.DisplayText);
            session.Properties[typeof(IVaCompletionList)] = m_completionList;

            if (!m_completionSet.Init(m_vsImageService, session, presentation))
                return false;

            VaManagedService service = VaManagedService.Get();
            service.VsCompletionChanged(new VsDisplayedChangedArgs(isUpdate ? VsChange.DisplayedChanged : VsChange.DisplayedStarted, m_wpfTextView) { IsDisplayed = true });
            IntPtr completionSetPtr = Marshal.GetIUnknownForObject(m_completionSet);
            try
            {
                return service.ShowVACompletionSet(completionSetPtr);
            }
            finally
            {
                Marshal.Release(completionSetPtr);
            }
        }
    }

    internal sealed partial class GhostTextListener
    {
        internal partial class ProposalMonitor
        {
            // The displayed inline suggestion changed: keep it and tell the core whether one is shown, and which.
            void OnProposalChanged(object sender, SuggestionChangedEventArgs e)
            {
                try
                {
                    m_proposalObject = e.NewValue;
                    if (e.IsChanged && VaManagedService.TryGet(out var managedService))
                    {
                        var args = new VsInlineSuggestionChangedArgs { Change = VsChange.InlineSuggestion, TextView = m_textView, IsDisplayed = m_proposalObject != null };
                        if (m_proposalObject != null && TryGetProposalInfo(m_proposalObject, out var info))
                        {
                            args.Selected = info.selectedItem;
                            args.IsSoftSelection = info.isSoftSelection;
                            args.Replacement = info.replacementText;
                            args.Flags = info.flags;
                        }
                        managedService.VsCompletionChanged(args);
                    }
                }
                catch (Exception ex)
                {
                    VaCompletionUtils.Log($"#VCS ERROR, Func: {VaUtils.GetCallerName("OnProposalChanged")} Exception: {ex.Message}");
                }
            }
        }
    }
}
