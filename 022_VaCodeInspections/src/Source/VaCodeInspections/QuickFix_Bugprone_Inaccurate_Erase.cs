/*
 * Declares the bugprone-inaccurate-erase check and, before the shared post-processing, widens the
 * highlighted span to the region the fix modifies.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// List text, action text and check binding; the check runs at Suggestion level under
    /// BestPractices.
    /// </summary>
    [MessagesAttribute("Find incompletely erasing use of the erase() method",
        "Fix incompletely erasing use of the erase() method")]
    [CheckAttribute("bugprone-inaccurate-erase", "Find incompletely erasing use of the erase() method",
      level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    class QuickFix_Bugprone_Inaccurate_Erase : DefaultQuickFix
    {
        public QuickFix_Bugprone_Inaccurate_Erase(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Called without options and before the base call, so the base sees the span already
            // widened to the modified region.
            ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
    }
}
