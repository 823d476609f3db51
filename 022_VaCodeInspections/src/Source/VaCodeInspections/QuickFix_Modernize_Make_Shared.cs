/*
 * Serves both the modernize-make-shared and modernize-make-unique checks. The constructor records
 * which check it is, PostprocessClangTidyData widens a bare "std" span to include the pointer type
 * and detects a reset call, and ChangeMessageText builds the wording from those two flags.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Text.RegularExpressions;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Both checks share these settings: arrays are allowed by default, IgnoreDefaultInitialization
    /// is fixed at "0", and the cursor action is to the left.
    /// </summary>
    [YesNoCheckConfigurationAttribute("VA.AllowArrays", "Allow conversion for arrays", true)]
    [HardcodedOptionAttribute("IgnoreDefaultInitialization", "0")]
    [MinimumVSVersionAttribute(2010)]
    [CursorActionAttribute(CursorActions.to_the_left)]
    [CheckAttribute("modernize-make-shared", "Constructor of shared_ptr can be replaced with make_shared",
      level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    [CheckAttribute("modernize-make-unique", "Constructor of unique_ptr can be replaced with make_unique",
      level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    class QuickFix_Modernize_Make_Shared : DefaultQuickFix
    {
        /// <summary>
        /// Matches "::shared_ptr" or "::unique_ptr", with optional whitespace around the "::".
        /// </summary>
        protected static readonly Lazy<Regex> match_sharedptr = new Lazy<Regex>(() => new Regex(@"\s*::\s*(shared|unique)_ptr", RegexOptions.Compiled));
        /// <summary>
        /// True only for modernize-make-shared, compared case-insensitively; any other check name
        /// gives the unique_ptr wording.
        /// </summary>
        protected readonly bool is_make_shared;
        /// <summary>
        /// Set only in PostprocessClangTidyData and false until then, so the reset wording depends
        /// on that method running first.
        /// </summary>
        protected bool is_reset;

        public QuickFix_Modernize_Make_Shared(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
            is_make_shared = (string.Compare(qfs.CheckName, "modernize-make-shared", true) == 0);
        }

        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            // Both texts are always replaced, ignoring what clang-tidy sent.
            string ptr_type = is_make_shared ? "shared" : "unique";
            if (is_reset)
                list = $@"Call to '{ptr_type}_ptr::reset' can be replaced with 'make_{ptr_type}'";
            else
                list = $@"Constructor of '{ptr_type}_ptr' can be replaced with 'make_{ptr_type}'";
            context = $@"Use 'std::make_{ptr_type}'";
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            QuickFixHelpers.ExpandToWholeIdentifier(this, qfs);
            if (QuickFixHelpers.IsTriggerRangeValid(this, qfs))
            {
                // Reads the text at the current start and length, after the identifier expansion;
                // a null buffer gives an empty string.
                string highlighted_text = qfs?.TextBuffer?.Substring(start, length) ?? "";
                // E.g. a span of "std" in "std::shared_ptr<T>(new T)" is extended by
                // "::shared_ptr".
                if (highlighted_text == "std") // If std is detected, extend highlight after `std` value to include the pointer type  
                    QuickFixHelpers.ExpandToRegex(this, qfs, match_sharedptr.Value);

                // Any "reset" in the span, in any case, marks a reset call; a null buffer gives
                // -1, so the flag ends up false.
                is_reset = (qfs?.TextBuffer?.IndexOf("reset", start, length, StringComparison.InvariantCultureIgnoreCase) ?? -1) != -1; // Check if function `reset` is used 
            }

            return base.PostprocessClangTidyData(qfs);
        }
    };
}
