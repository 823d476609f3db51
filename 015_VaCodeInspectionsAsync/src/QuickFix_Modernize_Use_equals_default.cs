/*
 * Adapts modernize-use-equals-default findings and applies their edits through a nested action
 * type. PostprocessClangTidyData widens the trigger over the identifier and a following '()' or
 * '='. At apply time the nested action may claim a newer replacement list from FileParser_client.
 * It then runs CleanupSpaces over the current buffer text, so empty-text deletions absorb adjacent
 * whitespace and collapse to single spaces. The two patterns are internal so the equals-delete fix
 * reuses them.
 */
using Microsoft.VisualStudio.Text;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [Check("modernize-use-equals-default", "Special member function body can be replaced with '= default'",
        QuickFixLevel.Suggestion, QuickFixCategory.BestPractices
        , sets: HardcodedSets.VADefault | HardcodedSets.SafeCpp)]
    [MinimumVSVersion(2013)]
    internal class QuickFix_Modernize_Use_Equals_Default : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Equals_Default(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Spaces or tabs, '(', spaces or tabs, ')'. Line breaks are not matched, so '( )' matches
        /// but a pair split across lines does not.
        /// </summary>
        internal static readonly Lazy<Regex> match_empty_braces = new Lazy<Regex>(() => { 
            return new Regex(@"[ \t]*\([ \t]*\)", RegexOptions.ExplicitCapture | RegexOptions.Compiled); 
        });
        /// <summary>
        /// Optional spaces or tabs then '='; tried only when the empty-parentheses pattern does not
        /// apply.
        /// </summary>
        internal static readonly Lazy<Regex> match_equals_operator = new Lazy<Regex>(() => {
            return new Regex(@"[ \t]*=", RegexOptions.ExplicitCapture | RegexOptions.Compiled); 
        });

        class QuickFixAction_Modernize_Use_Equals_Default : QuickFixActionCT
        {
            public QuickFixAction_Modernize_Use_Equals_Default(QuickFixActionSketch qfas, 
                    QuickFixCT qf) : base(qfas, qf)
            {
            }

            protected override void OnBeforeApplyReplacements(IApplyFixesState state, 
                    ref List<Replacement> replacements)
            {
                base.OnBeforeApplyReplacements(state, ref replacements);
                // A positive token means a newer list can be claimed. The token is zeroed even
                // when the claim returns null, so each token is claimed once.
                if(Replacements_new__token > 0)
                {
                    List<ReplacementSketch> rc = FileParser_client.ClaimReplacementsNew(Replacements_new__token);
                    if(rc != null)
                    {
                        Replacements_new.Clear();
                        foreach(ReplacementSketch r in rc)
                        {
                            Replacements_new.Add(new Replacement(r, this));
                        }
                    }
                    Replacements_new__token = 0;
                }
                if(Replacements_new.Count > 0)
                {
                    // Cleanup reads the current snapshot text. A null result, from overlap, no
                    // change or an exception, keeps the uncleaned list. When Replacements_new is
                    // empty, the caller's list is left untouched.
                    Replacements_new = CleanupSpaces(state.buffer.CurrentSnapshot.GetText(), Replacements_new) ?? Replacements_new;
                    replacements = Replacements_new;
                }
            }

            /// <summary>
            /// Works on Clone() results sorted by start. Each empty-text replacement grows over
            /// whitespace up to its neighbours, and touching deletions merge; both steps repeat
            /// until a pass grows nothing. Each grown or merged deletion then becomes a single
            /// space. Returns null on overlap, when nothing changed, or on any exception.
            /// </summary>
            public static List<Replacement> CleanupSpaces(string text, List<Replacement> orig, bool cleanup_newlines = true)
            {
                string spaces = " \t";
                // With cleanup_newlines, '\n' and '\r' count as whitespace too, so a deletion can
                // absorb line breaks.
                if (cleanup_newlines) spaces += "\n\r";
                try
                {
                    List<Replacement> replacements = new List<Replacement>();
                    foreach (Replacement orig_i in orig)
                    {
                        replacements.Add(orig_i.Clone());
                    }
                    replacements.Sort((Replacement l, Replacement r) => { return l.start.CompareTo(r.start); });
                    for (int i = 1; i < replacements.Count; i++)
                    {
                        // After sorting, any replacement that starts before the previous one ends
                        // makes the whole cleanup give up.
                        if (replacements[i].start < replacements[i - 1].end) return null;
                    }

                    {
                        // l2 counts every absorbed character and every merge; the outer loop ends
                        // once a full pass leaves it equal to l1.
                        int l1 = -1, l2 = 0;
                        while (l1 != l2)
                        {
                            l1 = l2;

                            for (int i = 0; i < replacements.Count; i++)
                            {
                                if (replacements[i].Text.Length <= 0)
                                {
                                    // Growth is bounded on the left by the previous replacement's
                                    // end and on the right by the character before the next one's
                                    // start, or by the text edges, so grown ranges cannot overlap
                                    // neighbours.
                                    int lowest_startPos_minus1 = (i > 0) ? replacements[i - 1].end : 0;
                                    int highest_startPos_minus1 = (i < replacements.Count - 1) ? replacements[i + 1].start - 1 : text.Length - 1;

                                    // Example: deleting '{' in 'f() { }' moves start back over the
                                    // preceding space, then the forward scan takes the following
                                    // space, so the range covers ' { '.
                                    for (int j = replacements[i].start - 1; j >= lowest_startPos_minus1; j--)
                                    {
                                        if (-1 == spaces.IndexOf(text[j]))
                                            break;
                                        else
                                        {
                                            replacements[i].start--;
                                            replacements[i].length++;
                                            replacements[i].changed = true;
                                            l2++;
                                        }
                                    }
                                    for (int j = replacements[i].end; j <= highest_startPos_minus1; j++)
                                    {
                                        if (-1 == spaces.IndexOf(text[j]))
                                            break;
                                        else
                                        {
                                            replacements[i].length++;
                                            replacements[i].changed = true;
                                            l2++;
                                        }
                                    }
                                    // After the first replacement that grew, the scan stops and
                                    // merging runs, so later replacements are re-examined on the
                                    // next pass.
                                    if (l1 != l2)
                                        break;
                                }
                            }

                            for (int i = 0; i < replacements.Count - 1; i++)
                            {
                                // Two empty-text deletions that touch become one; i-- re-checks
                                // the merged entry against its new neighbour.
                                if (replacements[i].Text.Length <= 0 && replacements[i + 1].Text.Length <= 0 &&
                                    replacements[i].end == replacements[i + 1].start)
                                {
                                    replacements[i].length += replacements[i + 1].length;
                                    replacements[i].Text += replacements[i + 1].Text;
                                    replacements[i].changed = true;
                                    replacements.RemoveAt(i + 1);
                                    l2++;
                                    i--;
                                }
                            }
                        }

                        bool changed = false;
                        foreach (Replacement r in replacements)
                        {
                            if(r.changed)
                            {
                                // Changed deletions are rebuilt from their new start and length
                                // and given ' ' as text, so a collapsed run of whitespace leaves
                                // one space.
                                r.RecreateSpan(true);
                                r.Text = " ";
                                changed = true;
                            }
                        }
                        if(changed)
                        {
                            // Returned in descending start order, so applying them in list order
                            // keeps earlier offsets valid.
                            replacements.Reverse();
                            return replacements;
                        }
                    }
                }
                catch (Exception )
                {
                }
                return null;
            }
        }

        /// <summary>
        /// Every action of this fix is built as the nested type, so the replacement claiming and
        /// space cleanup apply to all of them.
        /// </summary>
        protected override IQuickFixAction CreateQuickFixAction(QuickFixActionSketch qfas, 
                QuickFixCT qf)
        {
            return new QuickFixAction_Modernize_Use_Equals_Default(qfas, qf);
        }

        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            string find_trivial_word = "trivial ";
            // Example: 'use '= default' to define a trivial default constructor' keeps the text
            // after 'trivial ', upper-cases its first letter and yields 'Default constructor body
            // can be replaced with '= default''. Without 'trivial ' the list text is kept.
            int x = list.IndexOf(find_trivial_word);
            if(x != -1)
            {
                string list_right = list.Substring(x + find_trivial_word.Length);
                list = list_right[0].ToString().ToUpper() + list_right.Substring(1) + " body can be replaced with '= default'";
            }
            context = "Use '= default'";
        }

        [SuppressMessage("Microsoft.Performance", "CA1801:ReviewUnusedParameters", MessageId = "qfs")]
        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // The trigger is widened over the identifier, then over '()'; only when that call
            // returns false is a following '=' tried instead.
            QuickFixHelpers.ExpandToWholeIdentifier(this, qfs);
            if (!QuickFixHelpers.ExpandToRegex(this, qfs, match_empty_braces.Value))
            {
                QuickFixHelpers.ExpandToRegex(this, qfs, match_equals_operator.Value);
            }

            return base.PostprocessClangTidyData(qfs);
        }
    }
} // namespace TelvoVan.VaCodeInspections
