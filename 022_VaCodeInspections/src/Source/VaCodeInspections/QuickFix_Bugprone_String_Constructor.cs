/*
 * Declares the bugprone-string-constructor check and widens its span with a predicate that accepts
 * characters up to the first closing parenthesis, then runs the shared post-processing.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    [MessagesAttribute("Find suspicious string constructors",
        "Fix suspicious string constructor")]
    [CheckAttribute("bugprone-string-constructor", "Find suspicious string constructors",
      level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    class QuickFix_Bugprone_String_Constructor : DefaultQuickFix
    {
        public QuickFix_Bugprone_String_Constructor(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Captured by the lambda so that it persists between per-character calls within one
            // expansion.
            bool isClosingParenthesisFound = false;
            // Accepts characters up to and including the first ')'; unlike the argument-comment
            // check, a comma does not stop it.
            Func<char, bool> expand_while = c =>
            {
                if (isClosingParenthesisFound)
                    return false;
                if (c == ')')
                    isClosingParenthesisFound = true;
                return true;
            };

            // ExpandUntil receives the predicate; the span change happens before the base
            // post-processing.
            QuickFixHelpers.ExpandUntil(this, qfs, expand_while);
            return base.PostprocessClangTidyData(qfs);
        }
    }
}
