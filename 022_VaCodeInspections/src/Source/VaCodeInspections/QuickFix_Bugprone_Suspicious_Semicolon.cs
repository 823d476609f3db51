/*
 * Declares the bugprone-suspicious-semicolon check and its messages; post-processing is left
 * entirely to DefaultQuickFix.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Suggestion level in BestPractices, paired with the list and action texts.
    /// </summary>
    [CheckAttribute("bugprone-suspicious-semicolon", "Find potentially unintended semicolon",
      level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    [MessagesAttribute("Find potentially unintended semicolon",
        "Fix potentially unintended semicolon")]
    class QuickFix_Bugprone_Suspicious_Semicolon : DefaultQuickFix
    {
        public QuickFix_Bugprone_Suspicious_Semicolon(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Delegates directly to the base with the span unchanged.
        /// </summary>
        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            return base.PostprocessClangTidyData(qfs);
        }
    }
}
