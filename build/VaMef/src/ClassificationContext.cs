namespace DradaVia.VisualAssist.Classification
{
    // Where a text is classified; handed to the core with each symbol (VaManagedService.GetSymbolColor).
    public enum ClassificationContext
    {
        Editor,
        ParamInfo,
        QuickInfo,
        FindResults,
        ClassifyAuxiliaryLocationsOnly,
        kFindReference,
    }
}
