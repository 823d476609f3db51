/*
 * Rewrites clang-tidy's typedef-to-using fix so the aliased type keeps the text as written in the
 * source, unless the VA.OriginalTypeText option is "0". It finds the alias name in clang-tidy's
 * replacement text and locates that name in the source range being replaced. It cuts the name out,
 * drops the typedef keyword and rebuilds the text as "using Name = type". Any failure on that path
 * leaves clang-tidy's text as it was. Every replacement then has " __attribute__((thiscall))"
 * stripped before the base post-processing runs.
 */
using System;
using System.Text.RegularExpressions;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [Check("modernize-use-using", "Typedef can be converted to 'using' declaration", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    [YesNoCheckConfiguration("VA.AllowArrays", "Allow conversion for arrays", true)]
    [YesNoCheckConfiguration("VA.OriginalTypeText", "Prefer original typename text spacing and do not expand macros", true)]
    [CursorAction(CursorActions.to_the_left)]
    [MinimumVSVersion(2013)]
    [Messages("Typedef can be converted to 'using' declaration", "Convert to 'using' declaration")]
    class QuickFix_Modernize_Use_Using : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Using(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
            : base(qfs, snapshot)
        {
        }

#region PostprocessClangTidyData
        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            string text = null;
            #region Detect original type name and preserve identifier
            // The source-text rebuild runs only for a fix with exactly one action holding one
            // replacement. Any other shape keeps clang-tidy's text.
            if (Actions.Count == 1 && Actions[0].Replacements.Count == 1)
            {
                bool OriginalTypeText = true;
                {
                    string v;
                    // The option is looked up as "<check>.<option>". A missing entry keeps the
                    // default true, and any stored value other than "0" also counts as true.
                    if (qfs.parent.data.checker_options.TryGetValue("modernize-use-using.VA.OriginalTypeText", out v))
                        OriginalTypeText = (v != "0");
                }

                if (OriginalTypeText)
                    try
                    {
                        Replacement repl = Actions[0].Replacements[0];
                        Match m = match_using_id.Value.Match(repl.Text);
                        if (m.Success)
                        {
                            string id = m.Groups["id"].ToString();
                            // looking for identifier (from back)
                            Range workrange = new Range(repl);
                            // The alias name is matched with \w+, so it holds only word characters
                            // and can be placed into the pattern without escaping. Wrapping it in
                            // \b stops a longer identifier that merely contains it from matching.
                            var r = QuickFixHelpers.MatchRegex(workrange, qfs, new Regex(@"\b" + id + @"\b", RegexOptions.ExplicitCapture));
                            if (r == null)
                            {
                                // Fallback when the source spells the name differently: the last
                                // word at the end of the range is taken, and id becomes that
                                // source text.
                                r = QuickFixHelpers.MatchRegex(workrange, qfs, match_last_id.Value);
                                if (r != null)
                                    id = QuickFixHelpers.GetText(r, qfs).Trim();
                            }
                            if (r != null)
                            {
                                // The loop alternates widening over spaces with widening over an
                                // enclosing '(' … ')' pair. It repeats until ExpandBothUntil
                                // reports no further growth, so a name written as "( Foo )" is cut
                                // out whole.
                                do // iterative expand 
                                {
                                    // expand spaces after and before
                                    QuickFixHelpers.ExpandSpaces(r, qfs, workrange);
                                } while (QuickFixHelpers.ExpandBothUntil(
                                    r, qfs
                                    , (b, e) => b == '(' && e == ')'
                                    , workrange
                                    ));

                                text = QuickFixHelpers.GetText(workrange, qfs);
                                // GetText returns the range starting at repl.start, so the cut is
                                // made relative to it. Example: "typedef unsigned int  UInt" with
                                // r covering "  UInt" leaves "typedef unsigned int".
                                text = text.Remove(r.start - repl.start, r.length);
                                if (!string.IsNullOrWhiteSpace(text))
                                {
                                    string tmp = match_typedef_keyword.Value.Replace(text, " ").Trim();
                                    if (tmp != text)
                                    {
                                        text = "using " + id + " = " + tmp;
                                        // reconstruct string putting original declaration into 'using' declaration
                                        repl.Text = text;
                                    }
                                }
                                
                            }

                        }
                    }
                    catch
                    {
                    }
            }
            #endregion

            // This runs for every replacement whatever the option says; a null Text stays null.
            foreach (var repl in AllReplacements)
            {
                repl.Text = repl.Text?.Replace(" __attribute__((thiscall))", "") ?? repl.Text;
            }

            return base.PostprocessClangTidyData(qfs);
        }
#endregion

        /// <summary>
        /// Captures the alias name from clang-tidy's "using Name =" text. Lazy builds the compiled
        /// regex once, on first use, and all instances share it.
        /// </summary>
        private static readonly Lazy<Regex> match_using_id = new Lazy<Regex>(() => new Regex(@"^\s*using\s+(?<id>\w+)\s+=", RegexOptions.ExplicitCapture | RegexOptions.Compiled));
        /// <summary>
        /// Matches the whole word typedef together with the whitespace on both sides, so removing
        /// it does not leave doubled spaces.
        /// </summary>
        private static readonly Lazy<Regex> match_typedef_keyword = new Lazy<Regex>(() => new Regex(@"\s*\btypedef\b\s*", RegexOptions.ExplicitCapture | RegexOptions.Compiled));
        /// <summary>
        /// Matches the final word of the range, allowing trailing whitespace after it.
        /// </summary>
        private static readonly Lazy<Regex> match_last_id = new Lazy<Regex>(() => new Regex(@"\b\w+\s*$", RegexOptions.ExplicitCapture | RegexOptions.Compiled));
    }
}
