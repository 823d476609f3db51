/*
 * Inline suggestion change arguments holding the selected text, replacement text, a soft-selection
 * flag and integer flags as public fields.
 */
namespace DradaVia.VisualAssist.Interop
{
    public class VsInlineSuggestionChangedArgs : VsDisplayedChangedArgs
    {
        public string Selected;
        public bool IsSoftSelection;
        public string Replacement;
        public int Flags;
    }
}
