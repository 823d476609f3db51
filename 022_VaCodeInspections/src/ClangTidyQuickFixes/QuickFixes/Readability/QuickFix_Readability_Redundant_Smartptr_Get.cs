/*
 * Registers the readability-redundant-smartptr-get check as a dimmed hint. After widening to the
 * modified span, it moves the range start back to the member-access operator before get(), so the
 * operator is removed with the call.
 */
using System;
using System.Linq;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
  [Check("readability-redundant-smartptr-get", "Redundant get() on smart pointer", DefaultSet = HardcodedSets.VADefault, Level = QuickFixLevel.HintDimmed, Category = QuickFixCategory.BestPractices)]
  [Messages("Redundant get() on smart pointer", "Remove redundant get()")]
  class QuickFix_Readability_Redundant_Smartptr_Get : DefaultQuickFix
  {
    public QuickFix_Readability_Redundant_Smartptr_Get(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot) : base(qfs, snapshot)
    {
    }

    protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
    {
      ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);

      // expand start to '.' or '->'
      if (QuickFixHelpers.IsTriggerRangeValid(this, qfs))
      {
        // Searches backwards from end - 1 across length characters for '.' and for "->" and keeps
        // the later hit. The result is -1 only if neither is found.
        int dot_ptr = Math.Max(qfs.TextBuffer.LastIndexOf('.', end - 1, length), qfs.TextBuffer.LastIndexOf("->", end - 1, length));
        if (dot_ptr != -1)
        {
          // Length shrinks by the same amount the start moves, so the end stays fixed. For
          // example, start 10, length 8 and a '.' at 13 give start 13 and length 5, with the end
          // still at 18. For "->" the start lands on the '-'.
          length = length - (dot_ptr - start);
          start = dot_ptr;
        }
      }

      return base.PostprocessClangTidyData(qfs);
    }
  }
}
