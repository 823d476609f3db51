/*
 * Adapts the clang-tidy make_shared and make_unique findings into one quick fix. Its wording
 * depends on which check fired and on whether the call is a reset. The constructor picks shared or
 * unique from the check name. PostprocessClangTidyData widens the trigger range and sets is_reset.
 * ChangeMessageText builds the texts from both flags, so the reset wording appears only if
 * post-processing ran first on the same instance.
 */
using EnvDTE;
using Microsoft.VisualStudio.Text;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [MinimumVSVersion(2010)]
    [YesNoCheckConfiguration("VA.AllowArrays", "Allow conversion for arrays", true)]
    [HardcodedOption("IgnoreDefaultInitialization", "0")]
    [Check("modernize-make-unique", "Constructor of unique_ptr can be replaced with make_unique", 
        QuickFixLevel.Suggestion, QuickFixCategory.BestPractices
        , sets: HardcodedSets.VADefault)]
    [Check("modernize-make-shared", "Constructor of shared_ptr can be replaced with make_shared",
        QuickFixLevel.Suggestion, QuickFixCategory.BestPractices
        , sets: HardcodedSets.VADefault)]
    [CursorAction(CursorActions.to_the_left)]
    internal class QuickFix_Modernize_Make_Shared : DefaultQuickFix
    {
        protected readonly bool is_make_shared;
        protected bool is_reset = false;
        
        public QuickFix_Modernize_Make_Shared(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
            // Case-insensitive match against the check name; any other name, including
            // modernize-make-unique, selects the unique wording.
            is_make_shared = string.Compare(qfs.CheckName, "modernize-make-shared", true) == 0;
        }

        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            string a = is_make_shared ? "shared" : "unique";
            if (is_reset)
            {
                list = "Call to '" + a + "_ptr::reset' can be replaced with 'make_" + a + "'";
            }
            else
            {
                list = "Constructor of '" + a + "_ptr' can be replaced with 'make_" + a + "'";
            }
            context = "Use 'std::make_" + a + "'";
        }

        /// <summary>
        /// Matches optional spaces, '::', optional spaces and then shared_ptr or unique_ptr, as in
        /// ' :: shared_ptr'. The Lazy wrapper builds it on first use.
        /// </summary>
        protected static readonly Lazy<Regex> match_sharedptr = new Lazy<Regex>(() => { 
            return new Regex(@"\s*::\s*(shared|unique)_ptr", RegexOptions.Compiled); 
        });

        [SuppressMessage("Microsoft.Performance", "CA1801:ReviewUnusedParameters", MessageId = "qfs")]
        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            QuickFixHelpers.ExpandToWholeIdentifier(this, qfs);

            if (QuickFixHelpers.IsTriggerRangeValid(this, qfs))
            {
                string sub_name = qfs?.TextBuffer?.Substring(start, length) ?? "";
                // A trigger that reads exactly 'std' is widened with this pattern toward
                // 'std::shared_ptr'. A null buffer gives an empty string, so this step is skipped.
                if (sub_name == "std")
                {
                    QuickFixHelpers.ExpandToRegex(this, qfs, match_sharedptr.Value);
                }
                // Case-insensitive search for 'reset' inside the current range, after any widening
                // above. A null buffer yields -1 and leaves is_reset false.
                is_reset = ((qfs?.TextBuffer?.IndexOf("reset", start, length, StringComparison.InvariantCultureIgnoreCase) ?? -1) != -1);
            }
            return base.PostprocessClangTidyData(qfs);
        }
    }
} // namespace TelvoVan.VaCodeInspections
