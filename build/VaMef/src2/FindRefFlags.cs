namespace DradaVia.VisualAssist.Classification
{
    // Marker flags of a Find References line (025 names them MARKER_FLAGS: REF, ASSIGN, BOLD, HIGHLIGHT_MARKER_*).
    // Marker char n (2..7) in the core's text sets bit 1 << (n - 1); the scope flags are set by the classifier.
    [System.Flags]
    internal enum FindRefFlags
    {
        none = 0,
        word_begin = 1 << 1,
        word_fuzzy = 1 << 2,
        search = 1 << 3,
        searchScopeBegin = 1 << 4,
        searchScopeEnd = 1 << 5,
    }

    // Indexes into VaSettings.VAColors used by the Find References window (025 reads the same slots by number).
    internal enum VAMEF_Color
    {
        ID_TEXT = 0,
        ID_FIND_LINK_STATIC = 14,
        ID_FIND_REF_WORD_BEGINNING = 16,
        ID_FIND_REF_WORD = 17,
        ID_FIND_REF_SEARCH_WORD_HIGHLIGHT = 18,
    }
}
