/*
 * Registers the performance-noexcept-move-constructor check as a suggestion in both the SafeCpp
 * and VADefault sets, for editors from version 2015 on. The range is widened to the modified span
 * before base post-processing.
 */
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
  [Check("performance-noexcept-move-constructor", "Move constructor or assignment operator is not marked 'noexcept'",
  DefaultSet = HardcodedSets.SafeCpp | HardcodedSets.VADefault, Level = QuickFixLevel.Suggestion, Category = QuickFixCategory.BestPractices)]
  [Messages("Move constructor or assignment operator is not marked 'noexcept'", "Add 'noexcept' specifier")]
  [MinimumVSVersion(2015)]
  class QuickFix_Performance_Noexcept_Move_Constructor : DefaultQuickFix
  {
    public QuickFix_Performance_Noexcept_Move_Constructor(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot) : base(qfs, snapshot)
    {
    }

    protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
    {
      ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
      return base.PostprocessClangTidyData(qfs);
    }
  }
}
