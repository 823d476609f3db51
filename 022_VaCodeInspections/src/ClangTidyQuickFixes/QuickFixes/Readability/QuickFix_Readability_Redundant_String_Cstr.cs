/*
 * Registers the readability-redundant-string-cstr check as an underlined hint. After widening to
 * the modified span, it pulls the range start back to the '.' or '->' before c_str() or data(), so
 * the operator goes with the removed call.
 */
using System;
using System.Linq;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
  [Check("readability-redundant-string-cstr", "Redundant call to c_str() or data() on string",
    DefaultSet=HardcodedSets.VADefault, Level = QuickFixLevel.HintUnderlined, Category = QuickFixCategory.BestPractices)]
  [Messages("Redundant call to c_str() or data() on string", "Remove redundant call to c_str() or data()")]
  class QuickFix_Readability_Redundant_String_Cstr : DefaultQuickFix
  {
    public QuickFix_Readability_Redundant_String_Cstr(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot) : base(qfs, snapshot)
    {
    }

    protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
    {
      ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);

      // expand start to '.' or '->'
      if (QuickFixHelpers.IsTriggerRangeValid(this, qfs))
      {
        // Takes the later of the last '.' and the last "->" found searching backwards from end - 1
        // over length characters. It is -1 only when neither appears.
        int dot_ptr = Math.Max(qfs.TextBuffer.LastIndexOf('.', end - 1, length), qfs.TextBuffer.LastIndexOf("->", end - 1, length));
        if (dot_ptr != -1)
        {
          // The end stays put while the start moves. For example, start 4 and length 10 with "->"
          // at 9 give start 9 and length 5.
          length = length - (dot_ptr - start);
          start = dot_ptr;
        }
      }

      return base.PostprocessClangTidyData(qfs);
    }
  }
}
