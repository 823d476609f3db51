/*
 * Numbers completion exchange states and requests; FirstRequest and FindIndex share value 5, so
 * they compare equal and are interchangeable.
 */
namespace DradaVia.VisualAssist.Interop
{
    public enum CompletionExchange
    {
        None         = 0,
        Started      = 1,
        ItemSoftSelected = 2,
        ItemHardSelected = 3,
        Closed       = 4,
        FirstRequest = 5,
        FindIndex = 5,
        TriggerCompletion = 6,
        DismissProposal = 7,
        DismissSignatureHelp = 8,
        ChangeProposal = 9,
    }
}
