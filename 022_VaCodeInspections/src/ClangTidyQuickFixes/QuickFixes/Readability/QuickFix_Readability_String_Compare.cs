/*
 * Registers the readability-string-compare check as an underlined hint for editors from version
 * 2015 on. Its post-processing widens the range to the modified span before the base runs.
 */
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
  [Check("readability-string-compare", "Using string compare method instead of more readable (in)equality operator",
    DefaultSet=HardcodedSets.VADefault, Level = QuickFixLevel.HintUnderlined, Category = QuickFixCategory.BestPractices)]
  [Messages("Use string (in)equality operator instead of the compare method", "Use string (in)equality operator")]
  [MinimumVSVersion(2015)]
  class QuickFix_Readability_String_Compare : DefaultQuickFix
  {
    public QuickFix_Readability_String_Compare(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot) : base(qfs, snapshot)
    {
    }

    protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
    {
      // Widening with no options comes before base post-processing.
      ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
      return base.PostprocessClangTidyData(qfs);
    }
  }
}
