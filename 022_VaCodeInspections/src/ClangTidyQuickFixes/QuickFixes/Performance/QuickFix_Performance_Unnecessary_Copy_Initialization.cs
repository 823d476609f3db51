/*
 * Registers the performance-unnecessary-copy-initialization check and rewrites clang-tidy's
 * message. Which message it picks depends on whether the fix has replacement text: with text it
 * suggests a const reference, without it reports an unused variable.
 */
using System;
using System.Linq;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
  [Check("performance-unnecessary-copy-initialization", "Local variable can be a const reference",
  DefaultSet = HardcodedSets.VADefault, Level = QuickFixLevel.Suggestion, Category = QuickFixCategory.BestPractices)]
  [InvertedYesNoCheckConfiguration("VA.DontRemove", "Allow removing unused variable", false)]
  class QuickFix_Performance_Unnecessary_Copy_Initialization : DefaultQuickFix
  {
    public QuickFix_Performance_Unnecessary_Copy_Initialization(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot) : base(qfs, snapshot)
    {
    }

    // changes text of notification message
    protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
    {
      // Takes the text of the first replacement of the first action. If any step in the chain is
      // missing, the result is null, which counts like empty text and selects the removal wording.
      string remove = qfs?.Actions?.FirstOrDefault()?.Replacements?.FirstOrDefault()?.Text;
      string suggestion;
      if (string.IsNullOrEmpty(remove))
      {
        suggestion = "is unused and can be removed";
        context = "Remove unused";
      }
      else
      {
        suggestion = "can be a constant reference";
        context = "Change to const reference";
      }

      // Whatever lies between the first and second apostrophes becomes the variable name. For
      // example, "local copy 'x' of the variable 'y'" gives vars[1] = "x" and the message "Local
      // variable 'x' can be a constant reference". A message with no apostrophe keeps the wording
      // without a name.
      string[] vars = list.Split('\'');
      if (vars.Length > 1)
      {
        list = "Local variable '" + vars[1] + "' " + suggestion;
      }
      else
      {
        list = "Local variable " + suggestion;
      }
    }
  }
}
