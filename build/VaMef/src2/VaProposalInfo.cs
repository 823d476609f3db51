namespace DradaVia.VisualAssist
{
    // The displayed inline suggestion (IntelliCode/Copilot ghost text) as the core reads it through
    // CompletionManagedService.TryGetProposalInfo; filled by GhostTextListener.ProposalMonitor.
    public class VaProposalInfo
    {
        public string replacementText;
        public string selectedItem;
        public object completion;
        public bool isSoftSelection;
        public int flags;
    }
}
