/*
 * Registers the performance-inefficient-vector-operation check as a suggestion whose fix inserts a
 * reserve(n) statement, with the EnableProto option off by default. Post-processing reshapes the
 * reported range, and a nested action adds the line's indentation to each replacement before it is
 * applied.
 */
using System;
using Microsoft.VisualStudio.Text;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
  [Check("performance-inefficient-vector-operation", "Optimize inefficient vector push_back()",
  DefaultSet=HardcodedSets.VADefault, Level = QuickFixLevel.Suggestion, Category = QuickFixCategory.BestPractices)]
  [YesNoCheckConfiguration("EnableProto", "Warn on inefficient operations for protocol buffer repeated fields", false)]
  [Messages("Optimize inefficient vector push_back()", "Insert a 'reserve(n)' statement for efficiency")]
  class QuickFix_Performance_Inefficient_Vector_Operation : DefaultQuickFix
  {
    public QuickFix_Performance_Inefficient_Vector_Operation(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot) : base(qfs, snapshot)
    {
    }

    protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
    {
      // The predicate holds for every character except ';', the statement terminator.
      QuickFixHelpers.ExpandUntil(this, qfs, c => c != ';');

      return base.PostprocessClangTidyData(qfs);
    }

    protected override IQuickFixAction CreateQuickFixAction(QuickFixActionSketch qfas, QuickFixCT qf)
    {
      return new QuickFixAction_Performance_Inefficient_Vector_Operation(qfas, qf);
    }

    class QuickFixAction_Performance_Inefficient_Vector_Operation : QuickFixActionCT
    {
      public QuickFixAction_Performance_Inefficient_Vector_Operation(QuickFixActionSketch qfas, QuickFixCT qf) : base(qfas, qf)
      {
      }

      /// <summary>
      /// Replacements without a span are passed to the base unchanged.
      /// </summary>
      protected override bool OnBeforeApplyReplacement(IApplyFixesState state, Replacement r, ref string replacement)
      {
        if (r.Span != null)
        {
          SnapshotSpan cur_span = r.Span.GetSpan(state.edit.Snapshot);
          int beginning = (int)cur_span.Start;
          string text = cur_span.Snapshot.GetText();
          int indent_start = beginning;
          // Walks back from the span start over spaces and tabs, stopping at the first other
          // character or at the start of the text. For example, if "    v.push_back(x);" begins a
          // line and the span starts at the 'v', indent is the four spaces; if other text precedes
          // the span on its line, indent is empty.
          for (; indent_start > 0; --indent_start)
          {
            if (text[indent_start - 1] != ' ' && text[indent_start - 1] != '\t')
              break;
          }

          string indent = text.Substring(indent_start, beginning - indent_start);
          // Because the indentation goes at the end of the replacement, whatever follows it stays
          // at the column the span originally started at.
          replacement += indent;
        }
        return base.OnBeforeApplyReplacement(state, r, ref replacement);
      }
    }
  }
}
