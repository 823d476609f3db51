/*
 * Fix categories, severity levels and the visual styles used to draw them.
 */
namespace TelvoVan.VaCodeInspections
{
    public enum QuickFixCategory
    {
        Unevaluated = 0,
        Warnings = 1,
        Redundancies = 2,
        BestPractices = 3,
    }

    /// <summary>
    /// Levels step by 256 from Error to HintDimmed, with Custom at 592 between Warning and
    /// Suggestion.
    /// </summary>
    public enum QuickFixLevel
    {
        Unevaluated = 0,
        Error = 256,
        Warning = 512,
        Custom = 592,
        Suggestion = 768,
        HintUnderlined = 1024,
        HintDimmed = 1280,
    }

    internal enum QuickFixVisualStyle
    {
        None = 0,
        Underline = 1,
        ShortUnderline = 2,
        Squiggle = 3,
        Dimmed = 4,
    }
}
