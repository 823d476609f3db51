/*
 * Turns clang-tidy's random_shuffle finding into a fix with fixed messages and widens its range up
 * to a closing parenthesis. A finding whose single action mentions an alternative random mechanism
 * is discarded instead of passed on.
 */
using Microsoft.VisualStudio.Text;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [MinimumVSVersion(2013)]
    [Messages("Use shuffle() instead of random_shuffle()", "Replace with shuffle()")]
    [Check("modernize-replace-random-shuffle", "Use shuffle() instead of random_shuffle()",
        QuickFixLevel.Suggestion, QuickFixCategory.BestPractices
        , sets: HardcodedSets.VADefault)]
    internal class QuickFix_Modernize_Replace_Random_Shuffle : DefaultQuickFix
    {
        public QuickFix_Modernize_Replace_Random_Shuffle(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Matches a single ')' character.
        /// </summary>
        static readonly Lazy<Regex> match_closing_brace = new Lazy<Regex>(() => {
            return new Regex(@"\)", RegexOptions.ExplicitCapture | RegexOptions.Compiled); 
        });

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            ExpandToModifiedSpan(DefaultQuickFix.ExpandToModifiedSpanOptions.IgnoreStartExpanding);
            QuickFixHelpers.ExpandToRegex(this, qfs, match_closing_brace.Value);
            // When the only action's message contains this phrase, the fix is removed with a
            // reason string and base post-processing is skipped. With zero or several actions the
            // fix is kept.
            if (Actions.Count == 1 && -1 != Actions[0].Message.IndexOf("alternative random mechanism"))
            {
                return base.RemoveFix(qfs, "unexpected clang output text");
            }
            return base.PostprocessClangTidyData(qfs);
        }
    }
} // namespace TelvoVan.VaCodeInspections
