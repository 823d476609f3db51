/*
 * Registers the readability-redundant-member-init check as a dimmed hint. Its nested action can
 * absorb neighbouring redundant initializers of the same kind, and before applying, it stretches
 * the one replacement to also remove the separating commas and whitespace. When the removed
 * initializer is the last one before '{', the stretch also removes the preceding ':' or ',' so the
 * list stays valid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
  [YesNoCheckConfiguration("IgnoreBaseInCopyConstructors", "Ignore unnecessary base class initializations within copy constructors", false)]
  [Check("readability-redundant-member-init", "Unnecessary member initialization", Level = QuickFixLevel.HintDimmed, Category = QuickFixCategory.BestPractices, DefaultSet = HardcodedSets.VADefault)]
  [Messages("Unnecessary member initialization", "Remove unnecessary member initialization")]
  class QuickFix_Readability_Redundant_Member_Init : DefaultQuickFix
  {
    public QuickFix_Readability_Redundant_Member_Init(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot) : base(qfs, snapshot)
    {
    }

    protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
    {
      ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
      return base.PostprocessClangTidyData(qfs);
    }

    protected override IQuickFixAction CreateQuickFixAction(QuickFixActionSketch qfas, QuickFixCT qf)
    {
      return new QuickFixAction_Readability_Redundant_Member_Init(qfas, qf);
    }

    class QuickFixAction_Readability_Redundant_Member_Init : QuickFixActionCT
    {

      /// <summary>
      /// Holds each absorbed gap and initializer text in order. merged_len is the sum of their
      /// lengths, measured from the end of this action's own replacement.
      /// </summary>
      List<string> merged = new List<string>();
      int merged_len = 0;

      public QuickFixAction_Readability_Redundant_Member_Init(QuickFixActionSketch qfas, QuickFixCT qf) : base(qfas, qf)
      {
      }

      /// <summary>
      /// Accepts a merge only when both actions are of this type and each has exactly one
      /// replacement. The other replacement must start at or after the current merged end, and only
      /// spaces, tabs, line breaks and commas may lie between them.
      /// </summary>
      public override bool WantToMerge(IQuickFixAction with, IApplyFixesState state)
      {
        if (with == null)
          return false;

        if (this.Replacements.Count != 1)
          return false;
        if (!(with is QuickFixAction_Readability_Redundant_Member_Init))
          return false;

        var other = with as QuickFixAction_Readability_Redundant_Member_Init;
        if (other.Replacements.Count != 1)
          return false;

        // Adding merged_len chains merges. If A ends at 20, then ", " and B at 22..26 are
        // absorbed, so merged_len is 6 and the next candidate is checked from 26.
        int pos = Replacements[0].Span.GetEndPoint(state.edit.Snapshot) + merged_len;
        int other_span_pos = other.Replacements[0].Span.GetStartPoint(state.edit.Snapshot);

        if (other_span_pos < pos)
          return false;

        string text = state.edit.Snapshot.GetText(pos, other_span_pos - pos);
        foreach (var ch in text)
        {
          if (" \t\r\n,".IndexOf(ch) == -1)
            return false;
        }

        // The gap is recorded before the absorbed initializer, so merged_len grows by both
        // lengths.
        merged.Add(text);
        merged_len += merged.Last().Length;
        merged.Add(with.Replacements[0].Span.GetText(state.edit.Snapshot));
        merged_len += merged.Last().Length;

        return true;
      }

      /// <summary>
      /// Acts only when the base leaves exactly one replacement. It first extends that replacement
      /// over everything merged, then scans forward from its end.
      /// </summary>
      protected override void OnBeforeApplyReplacements(IApplyFixesState state, ref List<Replacement> replacements)
      {
        base.OnBeforeApplyReplacements(state, ref replacements);
        if (replacements.Count != 1)
          return;

        var r = replacements[0];

        bool changed = false;
        int len = merged_len;
        if (len > 0)
        {
          r.length += len;
          changed = true;
        }

        string str = state.edit.Snapshot.GetText();
        bool done = true;
        // Whitespace is skipped. The first other character decides the outcome, and a comma lets
        // the scan go on to the next character.
        for (int i = r.end; i < str.Length; ++i)
        {
          if (" \t\r\n".IndexOf(str[i]) == -1)
          {
            switch (str[i])
            {
              // A comma means another initializer follows. When the scan later reaches it, the
              // default case extends the range up to it, so in "a_(), b_(1)" the text "a_(), " is
              // removed.
              case ',':
                changed = true;
                done = false;
                break;
              // The initializer ends the list, so the start moves back over whitespace, ':' and
              // ',' to just after the previous real character, and that span becomes one space. In
              // "Foo() : a_() {" the start goes from 8 to 5, so " : a_()" is replaced by " ".
              case '{':
                for (int k = r.start - 1; k >= 0; --k)
                {
                  if (" \t\r\n:,".IndexOf(str[k]) == -1)
                  {
                    r.length += (r.start - k) - 1;
                    r.start -= (r.start - k) - 1;
                    r.Text = " ";
                    changed = true;
                    done = true;
                    break;
                  }
                }
                break;
              // Once a comma or merge has set changed, the range grows to end just before this
              // character, which takes in the comma and whitespace.
              default:
                if (changed)
                  r.length += (i - r.end);
                done = true;
                break;
            }
            if (done)
              break;
          }
        }

        if (changed)
          r.RecreateSpan(true);
      }
    }
  }
}
