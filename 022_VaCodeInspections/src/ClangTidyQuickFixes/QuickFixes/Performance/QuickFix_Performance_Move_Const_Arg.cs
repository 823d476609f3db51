/*
 * Registers the performance-move-const-arg check as a suggestion for editors from version 2015 on,
 * with both options, CheckMoveToConstRef and CheckTriviallyCopyableMove, on by default.
 * Post-processing expands the range to the modified span before the base class handles it.
 */
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
  [Check("performance-move-const-arg", "Calling std::move() when it is not needed",
    DefaultSet=HardcodedSets.VADefault, Level = QuickFixLevel.Suggestion, Category = QuickFixCategory.BestPractices)]
  [YesNoCheckConfiguration("CheckMoveToConstRef", "Detect std::move() passed as a const reference argument", true)]
  [YesNoCheckConfiguration("CheckTriviallyCopyableMove", "Detect trivially copyable types that do not have a move constructor", true)]
  [Messages("std::move() is not needed here", "Remove unneeded std::move()")]
  [MinimumVSVersion(2015)]
  class QuickFix_Performance_Move_Const_Arg : DefaultQuickFix
  {
    public QuickFix_Performance_Move_Const_Arg(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot) : base(qfs, snapshot)
    {
    }

    protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
    {
      // Widening to the modified span with no options runs before base post-processing, so the
      // base sees the widened range.
      ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
      return base.PostprocessClangTidyData(qfs);
    }
  }
}
