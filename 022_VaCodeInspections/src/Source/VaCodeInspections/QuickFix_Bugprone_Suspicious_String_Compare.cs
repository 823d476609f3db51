/*
 * Declares the bugprone-suspicious-string-compare check with two yes/no settings, and widens the
 * span to the modified region before the shared post-processing.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// The two yes/no settings pass no explicit default, unlike the argument-comment settings.
    /// </summary>
    [MessagesAttribute("Find bug-prone usage of string comparison functions",
        "Fix bug-prone usage of string comparison function")]
    [YesNoCheckConfigurationAttribute("WarnOnImplicitComparison", "Warn on implicit comparison")]
    [YesNoCheckConfigurationAttribute("WarnOnLogicalNotComparison", "Warn on logical not comparison")]
    [CheckAttribute("bugprone-suspicious-string-compare", "Find bug-prone usage of string comparison functions",
        level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    class QuickFix_Bugprone_Suspicious_String_Compare : DefaultQuickFix
    {
        public QuickFix_Bugprone_Suspicious_String_Compare(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Widening happens first, so the base post-processing and later steps see the full
            // region that the fix rewrites.
            ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
    }
}
