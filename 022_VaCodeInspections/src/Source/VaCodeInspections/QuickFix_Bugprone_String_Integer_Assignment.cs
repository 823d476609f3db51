/*
 * Declares the bugprone-string-integer-assignment check with its messages; post-processing is
 * delegated to DefaultQuickFix unchanged.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Check binding at Suggestion level, plus the list and action texts shown for it.
    /// </summary>
    [CheckAttribute("bugprone-string-integer-assignment", "Find suspicious assignments of integers to strings",
        level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    [MessagesAttribute("Find suspicious assignments of integers to strings",
        "Fix suspicious assignment of an integer to a string")]
    class QuickFix_Bugprone_String_Integer_Assignment : DefaultQuickFix
    {
        public QuickFix_Bugprone_String_Integer_Assignment(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// No span adjustment is made before the base post-processing.
        /// </summary>
        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            return base.PostprocessClangTidyData(qfs);
        }
    }
}
