/*
 * Declares the performance-inefficient-algorithm check and its messages; before the shared
 * post-processing, the span is widened to the region the fix modifies.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// List and action texts, with the check bound at Suggestion level under BestPractices.
    /// </summary>
    [MessagesAttribute("Standard algorithm can be replaced by container's more efficient implementation",
        "Replace with container algorithm implementation")]
    [CheckAttribute("performance-inefficient-algorithm", "Standard algorithm can be replaced by container's more efficient implementation",
      level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    class QuickFix_Performance_Inefficient_Algorithm : DefaultQuickFix
    {
        public QuickFix_Performance_Inefficient_Algorithm(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Done before the base call, so the base works with the span widened to the modified
            // region.
            ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
    }
}
