/*
 * Kinds of editor change: completion, suggestion, signature help, display, close.
 */
namespace DradaVia.VisualAssist.Interop
{
    public enum VsChange
    {
        CompletionSession,
        InlineSuggestion,
        SignatureHelp,
        DisplayedChanged,
        DisplayedStarted,
        Close,
    }
}
