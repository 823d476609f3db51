/*
 * Adjusts modernize-use-emplace fixes that arrive as one action with two replacements: the first
 * renames the call to 'emplace_back(' and the second deletes the closing ')'. When a comment
 * follows that ')', it is blanked out; otherwise the deletion is widened over the spaces around
 * it. The rename is widened over the spaces after it before base processing.
 */
using EnvDTE80;
using Microsoft.VisualStudio.Text;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [MinimumVSVersion(2013)]
    [YesNoCheckConfiguration("IgnoreImplicitConstructors", "Ignore implicitly constructed arguments of push_back", false)]
    [Check("modernize-use-emplace", "push_back can be replaced with emplace_back",
        QuickFixLevel.Suggestion, QuickFixCategory.BestPractices
        , sets: HardcodedSets.VADefault)]
    [Messages("push_back can be replaced with emplace_back", "Replace with emplace_back")]
    internal class QuickFix_Modernize_Use_Emplace : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Emplace(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        static protected readonly Lazy<Regex> match_following_cpp_comment = new Lazy<Regex>(() => {
            return new Regex(@"\s*/[/*]", RegexOptions.ExplicitCapture | RegexOptions.Compiled); 
        });

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            if (Actions.Count == 1 && Actions[0].Replacements.Count == 2)
            {
                Replacement rt = Actions[0].Replacements[1];
                if (rt.Text == "")
                {
                    string subtext = QuickFixHelpers.GetText(rt, qfs);
                    // Because && short-circuits, ExpandToRegex is tried only when the deleted text
                    // trims to ')'. Its true result selects the blanking branch.
                    if (subtext.Trim() == ")" && QuickFixHelpers.ExpandToRegex(new Range(rt), qfs, match_following_cpp_comment.Value))
                    {
                        // trailing comment detected, blank out the ")" instead of erasing it
                        rt.Text = new string(' ', subtext.Length);
                    } 
                    else
                    {
                        // Without a detected comment, the empty deletion also takes in the spaces
                        // on both sides of it.
                        QuickFixHelpers.ExpandEndingSpaces(rt, qfs);
                        QuickFixHelpers.ExpandBeginningSpaces(rt, qfs);
                    }
                }
                rt = Actions[0].Replacements[0];
                // Only the exact 'emplace_back(' rename is widened over following spaces; other
                // texts are left as clang-tidy produced them.
                if (rt.Text == "emplace_back(")
                {
                    QuickFixHelpers.ExpandEndingSpaces(rt, qfs);
                }
            }
            return base.PostprocessClangTidyData(qfs);
        }
    }
} // namespace TelvoVan.VaCodeInspections
