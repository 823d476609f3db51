/*
 * Turns clang-tidy "modernize-*" diagnostics into editor quick fixes, with one class per check or
 * pair of checks, each bound to its check name, messages, options and minimum Visual Studio
 * version through attributes. The overrides of PostprocessClangTidyData adjust the trigger range
 * or the replacement list (widening to whole identifiers, regex matches or surrounding whitespace)
 * and then hand off to the DefaultQuickFix implementation. The overrides of ChangeMessageText
 * rewrite the list and context strings shown to the user. Some classes pass state between these
 * two hooks, through a field or through QuickFixSketch.userdata. The equals-default check also
 * supplies its own action type, which swaps in replacements claimed from FileParser_client and
 * merges whitespace before they are applied.
 */
using System;
using System.Runtime.InteropServices;

namespace TelvoVan.VaCodeInspections  // do not modify this namespace
{
    using Microsoft.VisualStudio.Text;
    using Microsoft.VisualStudio.Text.Editor;
    using System.ComponentModel.Composition;
    using Microsoft.VisualStudio.Utilities;
    using Microsoft.VisualStudio.Text.Tagging;
    using Microsoft.VisualStudio.Text.Formatting;
    using Microsoft.VisualStudio.Text.Adornments;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.CallHierarchy;
    using System.Linq;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using TelvoVan.VaCodeInspections.IPC;

    /// <summary>
    /// Two Check attributes bind this single class to both modernize-make-shared and
    /// modernize-make-unique; the constructor tells them apart from the sketch's check name.
    /// </summary>
    [Check(name = "modernize-make-shared", message = "Constructor of shared_ptr can be replaced with make_shared", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault)]
    [CursorAction(action = CursorActions.to_the_left)]
    [MinimumVSVersion(2010)]
    [HardcodedOption(name = "IgnoreDefaultInitialization", value = "0")]
    [YesNoCheckConfiguration(name = "VA.AllowArrays", default_value = true, description = "Allow conversion for arrays")]
    [Check(name = "modernize-make-unique", message = "Constructor of unique_ptr can be replaced with make_unique", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault)]
    internal class QuickFix_Modernize_Make_Shared : DefaultQuickFix
    {
        /// <summary>
        /// True only when the check name equals "modernize-make-shared", ignoring case; any other
        /// name, make-unique included, produces the unique_ptr wording.
        /// </summary>
        protected readonly bool is_make_shared;
        /// <summary>
        /// Written by PostprocessClangTidyData and read by ChangeMessageText, so the message shows
        /// the reset wording only once post-processing has found "reset" in the trigger; until then
        /// it stays false.
        /// </summary>
        protected bool is_reset = false;

        public QuickFix_Modernize_Make_Shared(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
            // string.Compare returns 0 for equal strings, so this holds only on an exact
            // case-insensitive match.
            is_make_shared = string.Compare(qfs.CheckName, "modernize-make-shared", ignoreCase: true) == 0;
        }

        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            // For make-unique with is_reset false, this yields "Constructor of 'unique_ptr' can be
            // replaced with 'make_unique'" and the context "Use 'std::make_unique'".
            string ptype = is_make_shared ? "shared" : "unique";
            if (is_reset)
                list = "Call to '" + ptype + "_ptr::reset' can be replaced with 'make_" + ptype + "'";
            else
                list = "Constructor of '" + ptype + "_ptr' can be replaced with 'make_" + ptype + "'";
            context = "Use 'std::make_" + ptype + "'";
        }

        /// <summary>
        /// Matches optional whitespace, "::", optional whitespace, then "shared_ptr" or
        /// "unique_ptr". It is built lazily once and shared by every instance.
        /// </summary>
        protected readonly static Lazy<Regex> match_sharedptr = new Lazy<Regex>(() =>
        {
            Regex re = new Regex(@"\s*::\s*(shared|unique)_ptr", RegexOptions.Compiled);
            return re;
        });

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Widens the trigger to a whole identifier first, so the text checked below is a
            // complete word rather than a fragment of one.
            QuickFixHelpers.ExpandToWholeIdentifier(this, qfs);
            if (QuickFixHelpers.IsTriggerRangeValid(this, qfs))
            {
                // start and length describe the current trigger range; if the sketch or its buffer
                // is null, the empty string is used and the "std" test simply fails.
                string txt = qfs?.TextBuffer?.Substring(start, length) ?? "";
                // A trigger that covers only the "std" qualifier is extended with the regex, so
                // for "std :: shared_ptr<T>(new T)" it grows to take in "std :: shared_ptr".
                if (txt == "std")
                {
                    QuickFixHelpers.ExpandToRegex(this, qfs, match_sharedptr.Value);
                }

                // Searches for "reset" inside the possibly widened trigger, ignoring case. A null
                // buffer gives -1 and leaves is_reset false, which selects the constructor
                // message.
                is_reset = (qfs?.TextBuffer?.IndexOf("reset", start, length, StringComparison.InvariantCultureIgnoreCase) ?? -1) != -1;
            }
            return base.PostprocessClangTidyData(qfs);
        }

    }

    [Check(name = "modernize-raw-string-literal", message = "Escaped string literal can be written as raw string literal", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault)]
    [Messages("Escaped string literal can be written as raw string literal", "Convert to raw string literal")]
    [MinimumVSVersion(2013)]
    [YesNoCheckConfiguration(name = "ReplaceShorterLiterals", default_value = false, description = "Use raw string literal even if escaped string is shorter")]
    internal class QuickFix_Modernize_Raw_String_Literal : DefaultQuickFix
    {
        public QuickFix_Modernize_Raw_String_Literal(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Widens the trigger with the default options before base processing; no message
            // rewriting is needed because the Messages attribute supplies the text.
            ExpandToModifiedSpan();
            return base.PostprocessClangTidyData(qfs);
        }

    }

    [Check(name = "modernize-redundant-void-arg", message = "Redundant 'void' parameter list", level = QuickFixLevel.HintDimmed, category = QuickFixCategory.Redundancies, sets = HardcodedSets.VADefault)]
    internal class QuickFix_Modernize_Redundant_Void_Arg : DefaultQuickFix
    {
        public QuickFix_Modernize_Redundant_Void_Arg(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            // The replacement only changes text that contains "redundant void argument "; for
            // example "redundant void argument list in function definition" becomes "Redundant
            // 'void' parameter list in function definition". Any other message passes through
            // unchanged.
            list = list.Replace("redundant void argument ", "Redundant 'void' parameter ");
            context = "Remove 'void' parameter list";
        }

    }

    [Check(name = "modernize-replace-random-shuffle", message = "Use shuffle() instead of random_shuffle()", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault)]
    [Messages("Use shuffle() instead of random_shuffle()", "Replace with shuffle()")]
    [MinimumVSVersion(2013)]
    internal class QuickFix_Modernize_Replace_Random_Shuffle : DefaultQuickFix
    {
        public QuickFix_Modernize_Replace_Random_Shuffle(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Matches a single ")" character; it is used to extend the trigger to a parenthesis.
        /// </summary>
        private readonly static Lazy<Regex> match_closing_brace = new Lazy<Regex>(() =>
        {
            Regex re = new Regex(@"\)", RegexOptions.ExplicitCapture | RegexOptions.Compiled); 
            return re;
        });

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Expansion skips the start side (IgnoreStartExpanding), and the ")" pattern is then
            // applied to the trigger.
            ExpandToModifiedSpan(DefaultQuickFix.ExpandToModifiedSpanOptions.IgnoreStartExpanding);
            QuickFixHelpers.ExpandToRegex(this, qfs, match_closing_brace.Value);

            // A lone action whose message contains "alternative random mechanism" is treated as
            // output this fix cannot handle: RemoveFix drops it, and base processing never runs.
            if ((Actions.Count == 1) && (-1 != Actions[0].Message.IndexOf("alternative random mechanism")))
                return RemoveFix(qfs, "unexpected clang output text");

            return base.PostprocessClangTidyData(qfs);
        }
    }

    [Check(name = "modernize-return-braced-init-list", message = "Unnecessary explicit call to the constructor in return statement", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault)]
    [MinimumVSVersion(2013)]
    [Messages("Unnecessary explicit call to the constructor in return statement", "Replace explicit call to the constructor in a return with a braced initializer list")]
    internal class QuickFix_Modernize_Return_Braced_Init_List : DefaultQuickFix
    {
        public QuickFix_Modernize_Return_Braced_Init_List(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Same post-processing as the raw-string check: default span expansion, then base.
            ExpandToModifiedSpan();
            return base.PostprocessClangTidyData(qfs);
        }
    }

    [Check(name = "modernize-shrink-to-fit", message = "Reduce container capacity with shrink_to_fit() instead of copy and swap", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault)]
    internal class QuickFix_Modernize_Shrink_To_Fit : DefaultQuickFix
    {
        public QuickFix_Modernize_Shrink_To_Fit(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            // The list text is fixed, whatever clang-tidy reported.
            list = "Reduce container capacity with shrink_to_fit() instead of copy and swap";
            // With exactly one action holding one replacement, the context names the actual
            // replacement, e.g. "Replace with v.shrink_to_fit()"; otherwise the generic wording
            // below is used.
            if (Actions.Count == 1 && Actions[0].Replacements.Count == 1)
            {
                context = "Replace with " + Actions[0].Replacements[0].Text;
                return;
            }
            context = "Replace with shrink_to_fit()";
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            ExpandToModifiedSpan();
            return base.PostprocessClangTidyData(qfs);
        }
    }

    [Check(name = "modernize-use-auto", message = "Variable can be declared 'auto'", level = QuickFixLevel.HintDimmed, category = QuickFixCategory.Redundancies, sets = HardcodedSets.VADefault)]
    [MinimumVSVersion(2010)]
    [Messages("Variable can be declared 'auto'", "Use 'auto'")]
    [CheckConfiguration(name = "RemoveStars", description = "Remove asterisks from raw pointer declaration")]
    [CheckOption(name = "RemoveStars", value = "1", description = "Yes, auto foo = new Foo()")]
    [DefaultCheckOption(name = "RemoveStars", value = "0", description = "No, auto *foo = new Foo()")]
    [CheckConfiguration(name = "MinTypeNameLength", description = "Ignore type names having a length less than the chosen value")]
    [DefaultCheckOption(name = "MinTypeNameLength", description = "0 - show all", value = "0")]
    [CheckOption(name = "MinTypeNameLength", description = "1", value = "1")]
    [CheckOption(name = "MinTypeNameLength", description = "2", value = "2")]
    [CheckOption(name = "MinTypeNameLength", description = "3", value = "3")]
    [CheckOption(name = "MinTypeNameLength", description = "4", value = "4")]
    [CheckOption(name = "MinTypeNameLength", description = "5", value = "5")]
    [CheckOption(name = "MinTypeNameLength", description = "6", value = "6")]
    [CheckOption(name = "MinTypeNameLength", description = "7", value = "7")]
    [CheckOption(name = "MinTypeNameLength", description = "8", value = "8")]
    [CheckOption(name = "MinTypeNameLength", description = "9", value = "9")]
    internal class QuickFix_Modernize_Use_Auto : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Auto(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // The span is widened in every case; the star handling below applies only when there
            // is exactly one action with exactly one replacement.
            ExpandToModifiedSpan();

            if (Actions.Count == 1 && Actions[0].Replacements.Count == 1)
            {
                bool lStarRemove = false;
                // The option is looked up under "modernize-use-auto.RemoveStars"; if it is missing
                // or has any value other than "1", the replacement is left alone.
                if (qfs.parent.data.checker_options.TryGetValue("modernize-use-auto.RemoveStars", out string lstr))
                    lStarRemove = lstr == "1";

                if (lStarRemove)
                {
                    var replacemt = Actions[0].Replacements[0];
                    // Only a replacement whose text is exactly "auto " has its range extended over
                    // the whitespace that follows it, so no extra blanks are left after "auto ".
                    if (replacemt.Text == "auto ")
                        QuickFixHelpers.ExpandEndingSpaces(replacemt, qfs);
                }
            }

            return base.PostprocessClangTidyData(qfs);
        }

    }

    [Check(name = "modernize-use-bool-literals", message = "Integer literal can be replaced with 'true' or 'false'", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault)]
    [CheckOption(name = "VA.AllowedMacros", value = "0", description = "No")]
    [DefaultCheckOption(name = "VA.AllowedMacros", value = "1", description = "Yes, only TRUE/FALSE")]
    [CheckOption(name = "VA.AllowedMacros", value = "2", description = "Yes, all")]
    [CheckConfiguration(name = "VA.AllowedMacros", description = "Change expressions containing macros")]
    internal class QuickFix_Modernize_Use_Bool_Literals : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Bool_Literals(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// With a single replacement, its text is quoted in both strings; for replacement "true"
        /// this gives "Integer literal can be replaced with 'true'" and "Replace with true".
        /// </summary>
        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            if (Actions.Count == 1 && Actions[0].Replacements.Count == 1)
            {
                list = "Integer literal can be replaced with '" + Actions[0].Replacements[0].Text + "'";
                context = "Replace with " + Actions[0].Replacements[0].Text;
                return;
            }
            // More than one action or replacement leaves no single literal to name, so generic
            // wording is used.
            list = "Integer literal can be replaced with a boolean literal";
            context = "Replace with true/false";
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            ExpandToModifiedSpan();
            return base.PostprocessClangTidyData(qfs);
        }
    }

    [Check(name = "modernize-use-emplace", message = "push_back can be replaced with emplace_back", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault)]
    [Messages("push_back can be replaced with emplace_back", "Replace with emplace_back")]
    [MinimumVSVersion(2013)]
    [YesNoCheckConfiguration(name = "IgnoreImplicitConstructors", default_value = false, description = "Ignore implicitly constructed arguments of push_back")]
    internal class QuickFix_Modernize_Use_Emplace : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Emplace(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected readonly static Lazy<Regex> match_following_cpp_comment = new Lazy<Regex>(() =>
        {
            Regex re = new Regex(@"\s*/[/*]", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
            return re;
        });

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Handles only the two-replacement shape: index 0 renames the call and index 1 deletes
            // text near its end. Any other shape goes straight to base processing.
            if ((Actions.Count == 1) && (Actions[0].Replacements.Count == 2))
            {
                var replacemt = Actions[0].Replacements[1];
                // Empty replacement text means this replacement deletes its range.
                if (replacemt.Text == "")
                {
                    // The text currently covered by the deleting replacement, taken from the
                    // buffer.
                    string txt = QuickFixHelpers.GetText(replacemt, qfs);

                    // Because && short-circuits, the comment search runs only when the deleted
                    // text is a ")" with blanks at most. In that case the range is overwritten
                    // with the same number of spaces rather than deleted, so the comment that
                    // follows stays at its column.
                    if (txt.Trim() == @")" && QuickFixHelpers.ExpandToRegex(new Range(replacemt), qfs, match_following_cpp_comment.Value))
                        replacemt.Text = new string(' ', txt.Length);
                    else
                    {
                        // Otherwise the deletion is widened over blanks on both sides, so removing
                        // the text does not leave stray spaces.
                        QuickFixHelpers.ExpandEndingSpaces(replacemt, qfs);
                        QuickFixHelpers.ExpandBeginningSpaces(replacemt, qfs);
                    }
                }

                replacemt = Actions[0].Replacements[0];
                // The first replacement is widened over trailing blanks only when it is exactly
                // "emplace_back(".
                if (replacemt.Text == "emplace_back(")
                    QuickFixHelpers.ExpandEndingSpaces(replacemt, qfs);
            }

            return base.PostprocessClangTidyData(qfs);
        }

    }

    [Check(name = "modernize-use-equals-default", message = "Special member function body can be replaced with '= default'", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault | HardcodedSets.SafeCpp)]
    [MinimumVSVersion(2013)]
    internal class QuickFix_Modernize_Use_Equals_Default : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Equals_Default(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Makes every action of this fix use the nested action type, whose
        /// OnBeforeApplyReplacements can substitute the replacement list.
        /// </summary>
        protected override IQuickFixAction CreateQuickFixAction(QuickFixActionSketch qfas, QuickFixCT qf)
        {
            return new QuickFixAction_Modernize_Use_Equals_Default(qfas, qf);
        }

        /// <summary>
        /// Matches "()" with optional spaces or tabs before and inside it. It is internal so that
        /// the equals-delete check can reuse it.
        /// </summary>
        internal readonly static Lazy<Regex> match_empty_braces = new Lazy<Regex>(() =>
        {
            Regex re = new Regex(@"[ \t]*\([ \t]*\)", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
            return re;
        });

        /// <summary>
        /// Matches optional spaces or tabs followed by "=", the fallback used when the
        /// empty-parentheses pattern finds nothing.
        /// </summary>
        internal readonly static Lazy<Regex> match_equals_operator = new Lazy<Regex>(() =>
        {
            Regex re = new Regex(@"[ \t]*=", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
            return re;
        });

        /// <summary>
        /// Keeps only the text after "trivial " and capitalises its first letter, so "use '=
        /// default' to define a trivial default constructor" becomes "Default constructor body can
        /// be replaced with '= default'". Without "trivial ", list is unchanged.
        /// </summary>
        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            const string search_txt = "trivial ";
            int search_ind = list.IndexOf(search_txt);
            if (search_ind != -1)
            {
                var lstr = list.Substring(search_ind + search_txt.Length);
                list = char.ToUpper(lstr[0]) + lstr.Substring(1) + " body can be replaced with '= default'";
            }
            context = "Use '= default'";
        }


        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // The identifier is widened first; the "=" pattern is applied only when the
            // parentheses pattern does not match, so the two expansions are never both applied.
            QuickFixHelpers.ExpandToWholeIdentifier(this, qfs);

            // in older versions of clang the braces position and empty space inside braces are wrong
            if (!QuickFixHelpers.ExpandToRegex(this, qfs, match_empty_braces.Value))
                QuickFixHelpers.ExpandToRegex(this, qfs, match_equals_operator.Value);
            return base.PostprocessClangTidyData(qfs);
        }

        /// <summary>
        /// Action used only for equals-default fixes. Before the edits are applied it can replace
        /// them with a list fetched through a token and cleaned of extra whitespace.
        /// </summary>
        private class QuickFixAction_Modernize_Use_Equals_Default : QuickFixActionCT
        {
            public QuickFixAction_Modernize_Use_Equals_Default(QuickFixActionSketch qfas, QuickFixCT qf) : base(qfas, qf)
            {
            }

            /// <summary>
            /// base runs first. A positive token is used to claim a new list once, and the token is
            /// zeroed whether or not the claim returned anything, so the claim is never repeated. A
            /// null claim keeps the existing Replacements_new.
            /// </summary>
            protected override void OnBeforeApplyReplacements(IApplyFixesState state, ref List<Replacement> replacements)
            {
                base.OnBeforeApplyReplacements(state, ref replacements);
                if (Replacements_new__token > 0)
                {
                    var replace_new_tmp = FileParser_client.ClaimReplacementsNew(Replacements_new__token);
                    if (replace_new_tmp != null)
                    {
                        // Claimed items replace the previous contents entirely, each wrapped as a
                        // Replacement owned by this action.
                        Replacements_new.Clear();
                        foreach (var rn in replace_new_tmp)
                            Replacements_new.Add(new Replacement(rn, this));
                    }
                    Replacements_new__token = 0;
                }

                // When nothing was claimed or stored, the replacements passed in are left
                // unchanged.
                if (Replacements_new.Count > 0)
                {
                    // Cleanup runs against the buffer's current snapshot text; if it returns null
                    // (bad data, error or nothing to merge), the uncleaned list is used as is.
                    Replacements_new = CleanupSpaces(state.buffer.CurrentSnapshot.GetText(), Replacements_new) ?? Replacements_new;
                    replacements = Replacements_new;
                }
            }

			// quick hack to remove multiple spaces
			public static List<Replacement> CleanupSpaces(string text, List<Replacement> orig, bool cleanup_newlines = true)
			{
				// Works on clones, so orig is never modified. Only replacements with empty text,
				// i.e. deletions, are widened, and each stops at its neighbours' ranges. Passing
				// false leaves '\n' and '\r' out of the characters that can be absorbed.
				string removable_chars = " \t";
				if (cleanup_newlines)
					removable_chars += "\n\r";

				try
				{
					List<Replacement> fixes_list = new List<Replacement>();
					foreach (Replacement rep in orig)
						fixes_list.Add(rep.Clone());
					// Sorting by start lets the overlap test and the neighbour bounds below
					// compare adjacent entries only.
					fixes_list.Sort((l, r) => { return l.start.CompareTo(r.start); });

					// sanity check - we can work only with valid data
					for (int ii = 1; ii < fixes_list.Count; ii++)
						if (fixes_list[ii].start < fixes_list[ii - 1].end)
							return null; // something wrong with our data

					// expanding through removable characters at the beggining and at the end of the fix
					int len_cleaned_prev = -1;
					// len_cleaned counts every widening step and merge; the loop ends after a full
					// pass that adds nothing.
					int len_cleaned = 0;
					while (len_cleaned_prev != len_cleaned)
					{
						len_cleaned_prev = len_cleaned;

						for (int i = 0; i < fixes_list.Count; i++)
						{
							// Example: in "x  = y", a deletion of "=" at index 3 with length 1
							// grows back over indices 2 and 1 and forward over index 4, covering
							// indices 1 through 4; with the single space written below, the result
							// is "x y".
							if (fixes_list[i].Text.Length <= 0)
							{
								// The backward scan stops at the end of the previous fix, or at
								// index 0 for the first one, so a fix never grows into its
								// neighbour.
								int prev_start = (i > 0) ? fixes_list[i - 1].end : 0;
								for (int iback = fixes_list[i].start - 1; iback >= prev_start; iback--)
								{
									if (removable_chars.IndexOf(text[iback]) == -1)
										break;
									else
									{
										fixes_list[i].start--;
										fixes_list[i].length++;
										fixes_list[i].changed = true;
										len_cleaned++;
									}
								}

								// The forward scan stops one character before the next fix starts,
								// or at the last character of the text.
								int next_end = (i < fixes_list.Count - 1) ? fixes_list[i + 1].start - 1 : text.Length - 1;
								for (int iforw = fixes_list[i].end; iforw <= next_end; iforw++)
								{
									if (removable_chars.IndexOf(text[iforw]) == -1)
										break;
									else
									{
										fixes_list[i].length++;
										fixes_list[i].changed = true;
										len_cleaned++;
									}
								}

								// After the first fix that grew, the pass is cut short and the
								// while loop starts over from the first fix.
								if (len_cleaned_prev != len_cleaned)
									break;
							}
						}

						// if there are any empty ranges (with no real text) after cleanup
						// making them one range
						for (int i = 0; i < fixes_list.Count - 1; i++)
						{
							// Two adjacent deletions that now touch are merged into one. i--
							// checks the merged entry again against its new neighbour, and
							// len_cleaned++ forces one more outer pass.
							if (fixes_list[i].Text.Length <= 0 && fixes_list[i + 1].Text.Length <= 0 && fixes_list[i].end == fixes_list[i + 1].start)
							{
								fixes_list[i].length += fixes_list[i + 1].length;
								fixes_list[i].Text += fixes_list[i + 1].Text;
								fixes_list[i].changed = true;
								fixes_list.RemoveAt(i + 1);
								len_cleaned++;
								i--;
							}
						}
					}

					// Every changed fix gets its span rebuilt and its text set to a single space,
					// so a run of blanks around a deletion collapses to one space. If nothing
					// changed, null is returned.
					bool anychange = false;
					foreach (var fix in fixes_list)
						if (fix.changed)
						{
							fix.RecreateSpan(true);
							fix.Text = " ";
							anychange = true;
						}

					if (anychange)
					{
						fixes_list.Reverse(); // because according to MS documentation ordering must be reverse

						return fixes_list;
					}
				}
				catch(Exception)
				{ }
				// Reached when nothing changed or an exception was swallowed; callers treat null
				// as "keep the original list".
				return null;
			}
		}
    }

    /// <summary>
    /// Reuses the equals-default regexes and expansion order; the extra attributes limit when this
    /// check runs for headers.
    /// </summary>
    [Check(name = "modernize-use-equals-delete", message = "Special member function body can be replaced with '= delete'", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault)]
	[MinimumVSVersion(2013)]
    [Messages("Mark unimplemented private special function with '= delete'", "Use '= delete'")]
    [OnlyIfShowIssuesInIncludedHeaders]
    [NotIfParsedAsHeader]
    internal class QuickFix_Modernize_Use_Equals_Delete : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Equals_Delete(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Same order as equals-default: whole identifier, then empty parentheses, then "="
            // only if the parentheses pattern did not match.
            QuickFixHelpers.ExpandToWholeIdentifier(this, qfs);

            // in older versions of clang the braces position and empty space inside braces are wrong
            if (!QuickFixHelpers.ExpandToRegex(this, qfs, QuickFix_Modernize_Use_Equals_Default.match_empty_braces.Value))
                QuickFixHelpers.ExpandToRegex(this, qfs, QuickFix_Modernize_Use_Equals_Default.match_equals_operator.Value);
            return base.PostprocessClangTidyData(qfs);
        }
    }

    [Check(name = "modernize-use-nullptr", message = "Zero constant can be replaced with nullptr", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault | HardcodedSets.SafeCpp)]
    [MinimumVSVersion(2010)]
    [Messages("Zero constant can be replaced with nullptr", "Use 'nullptr'")]
    internal class QuickFix_Modernize_Use_Nullptr : DefaultQuickFix
    {
        /// <summary>
        /// No overrides here, so all span and message handling comes from DefaultQuickFix and the
        /// attributes.
        /// </summary>
        public QuickFix_Modernize_Use_Nullptr(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }
    }

    [Check(name = "modernize-use-override", message = "Overriding function without 'override' specifier", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault)]
    [MinimumVSVersion(2012)]
    [TextCheckConfiguration(name = "OverrideSpelling", description = "Override macro name", default_value = "")]
    [YesNoCheckConfiguration(name = "AllowOverrideAndFinal", default_value = false, description = "Allow override and final")]
    [CheckOption(name = "VA.VirtualHandling", value = "keep", description = "Left unchanged")]
    [DefaultCheckOption(name = "VA.VirtualHandling", value = "remove", description = "Removed if present")]
    [CheckOption(name = "VA.VirtualHandling", value = "insert", description = "Inserted if missing")]
    [YesNoCheckConfiguration(name = "IgnoreDestructors", default_value = false, description = "Ignore destructors")]
    [YesNoCheckConfiguration(name = "IgnoreTemplateInstantiations", default_value = false, description = "Ignore template instantiations")]
    [CheckConfiguration(name = "VA.VirtualHandling", description = "'virtual' keyword should be")]
    internal class QuickFix_Modernize_Use_Override : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Override(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Messages containing "redundant" (any case) are rebuilt from their quoted words; all
        /// others get the fixed "add override" wording.
        /// </summary>
        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            if (list.IndexOf("redundant", StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                // Padding with "_" keeps text before the first quote, so the first quoted word is
                // always at index 1. "'virtual' is redundant since the function is already
                // declared 'override'" splits into 5 parts, giving "Remove redundant 'virtual'".
                var splitted = ("_" + list + "_").Split(new char[] { '\'' }, StringSplitOptions.RemoveEmptyEntries);
                // Two quoted words before the final one give 7 parts, e.g. "'virtual' and
                // 'override' are redundant since the function is already declared 'final'" becomes
                // "Remove redundant 'virtual' and 'override'".
                if (splitted.Length >= 7)
                {
                    // splitted[1] - virtual
                    // splitted[3] - final / override
                    list = "Remove redundant '" + splitted[1] + "' and '" + splitted[3] + "'";
                    context = "Remove '" + splitted[1] + "' and '" + splitted[3] + "'";
                }
                else if (splitted.Length >= 5)
                {
                    list = "Remove redundant '" + splitted[1] + "'";
                    context = "Remove '" + splitted[1] + "'";

                    if (splitted[1] == "virtual")
                        qfs.userdata = true; // remove only if appeared in the code
                }
            }
            else
            {
                list = "Override function without 'override' specifier";
                context = "Add 'override'";
            }
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
			// The VA-prefixed option key is tried first, then the plain key; if neither exists, vh
			// is null and is treated as "".
			string vh;
			if (!qfs.parent.data.checker_options.TryGetValue("modernize-use-override.VA.VirtualHandling", out vh))
				if (!qfs.parent.data.checker_options.TryGetValue("modernize-use-override.VirtualHandling", out vh))
					vh = null;

			bool hasvirtual = false;
            bool istyped = false;
            // Only "keep" and "insert" change anything here; "remove" or a missing value leaves
            // clang-tidy's replacements as they are.
            switch (vh ?? "")
            {
                case "keep":
                case "insert":
                    istyped = true;
                    if (Actions.Count == 1 && Actions[0].Replacements.Count >= 1)
                    {
                        var replacemt = Actions[0].Replacements[0];
                        // A first replacement that deletes text trimming to "virtual" is dropped,
                        // so 'virtual' stays in the code; hasvirtual records that it was present.
                        if (replacemt.Text == @"" && QuickFixHelpers.GetText(replacemt, qfs).Trim() == @"virtual")
                        {
                            Actions[0].Replacements.RemoveAt(0);
                            hasvirtual = true;
                        }
                    }
                    break;
            }

            if ((vh ?? "") == "insert")
            {
                // Inserts only when no deleted 'virtual' was found and the trigger text does not
                // already start with "virtual", so the keyword is never added twice.
                if (!hasvirtual && !QuickFixHelpers.GetText(this, qfs).StartsWith(@"virtual", StringComparison.CurrentCultureIgnoreCase))
                {
                    // A one-character range at the trigger start is widened back through
                    // characters other than '\r' and '\n' and trimmed at its start, and "virtual "
                    // is inserted at the resulting offset.
                    Range rng = new Range(qfs.pendingTriggerSpan.start, 1);

                    QuickFixHelpers.ExpandBeginningUntil(rng, qfs, (c) => (c != '\n') && (c != '\r'), null);
                    QuickFixHelpers.TrimStart(rng, qfs);

                    Actions[0].Replacements.Insert(0, new Replacement(new ReplacementSketch() { Text = @"virtual ", pendingSpan = new TrackingSpanData(fromgivenoffset: rng.start) }, Actions[0]));
                }
            }

            bool anyres = base.PostprocessClangTidyData(qfs);
            // After base processing succeeds in keep/insert mode, a fix flagged as 'virtual'-only
            // is removed, because keeping 'virtual' leaves it nothing to change.
            if (anyres && istyped)  // additional check
                if (qfs.userdata is bool isremove && isremove)
                    return RemoveFix(qfs, "remove_virtual");

            return anyres;
        }

    }

    [Check(name = "modernize-use-transparent-functors", message = "Prefer transparent functors", level = QuickFixLevel.Suggestion, category = QuickFixCategory.BestPractices, sets = HardcodedSets.VADefault)]
    [MinimumVSVersion(2013)]
    [YesNoCheckConfiguration(name = "SafeMode", default_value = true, description = "Only when a fix is available")]
    internal class QuickFix_Modernize_Use_Transparent_Functors : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Transparent_Functors(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            // Capitalises "prefer" and turns "functors" into "functor", e.g. "prefer transparent
            // functors 'less<>'" becomes "Prefer transparent functor 'less<>'".
            list = list.Replace("prefer", "Prefer").Replace("functors", "functor");
            context = "Replace with less<>";
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Default span expansion, then base processing, as in the other expansion-only checks.
            ExpandToModifiedSpan();
            return base.PostprocessClangTidyData(qfs);
        }
    }
}
