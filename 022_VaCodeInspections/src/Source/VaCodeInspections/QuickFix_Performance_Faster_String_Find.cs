/*
 * Declares the performance-faster-string-find check and its messages, widening the span to the
 * modified region before the shared post-processing.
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
    [MessagesAttribute("Optimize call to std::string::find() to use single character literal",
        "Use single character literal")]
    [CheckAttribute("performance-faster-string-find", "Optimize call to std::string::find() to use single character literal",
      level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    class QuickFix_Performance_Faster_String_Find : DefaultQuickFix
    {
        public QuickFix_Performance_Faster_String_Find(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Widened before the base call so that the highlight covers the whole region the fix
            // rewrites.
            ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
    }
}
