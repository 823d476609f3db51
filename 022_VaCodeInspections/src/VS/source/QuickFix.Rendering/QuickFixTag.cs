/*
 * Quick-fix categories and severity levels. Level values step by 256 from Error to HintDimmed, and
 * Custom sits numerically between Warning and Suggestion.
 */
namespace TelvoVan.VaCodeInspections {
    internal enum QuickFixCategory {
        Unevaluated,
        Warnings,
        Redundancies,
        BestPractices
    }

    internal enum QuickFixLevel {
        Unevaluated = 0,
        Error = 256, // 0x00000100
        Warning = 512, // 0x00000200
        Custom = 592, // 0x00000250
        Suggestion = 768, // 0x00000300
        HintUnderlined = 1024, // 0x00000400
        HintDimmed = 1280, // 0x00000500
    }
}
