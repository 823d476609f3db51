/*
 * Two clang-tidy quick fixes that adjust the edit ranges reported by clang-tidy before
 * DefaultQuickFix processes them. Each overrides PostprocessClangTidyData, makes its own
 * adjustment first and then returns the base result, so base processing sees the adjusted data.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using System;

namespace TelvoVan.VaCodeInspections {
    [CheckAttribute("clang-analyzer-core.uninitialized.Assign", "Check for assigning uninitialized values.", QuickFixLevel.Warning, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
    class QuickFix_clang_analyzer_core_uninitialized_Assign : DefaultQuickFix {

        public QuickFix_clang_analyzer_core_uninitialized_Assign(IPC.QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot) {}
        
        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs) {
            // Widens the fix's range with ExpandUntil, using a predicate that stops at an '='
            // character; the helper's result is ignored and base processing runs either way.
            QuickFixHelpers.ExpandUntil(this, qfs, c => c == '=', null);
            return base.PostprocessClangTidyData(qfs);
        }
    }
}

namespace TelvoVan.VaCodeInspections {
    
    /// <summary>
    /// One class serves both noexcept checks, so destructor and swap findings get the same
    /// postprocessing.
    /// </summary>
    [CheckAttribute("performance-noexcept-destructor", "Flags user-defined destructors marked with noexcept(expr) where expr evaluates to false (but is not a false literal itself)", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
    [CheckAttribute("performance-noexcept-swap", "Flags user-defined swap and iter_swap functions not marked with noexcept or marked with noexcept(expr) where expr evaluates to false (but is not a false literal itself)", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
    class QuickFix_performance_noexcept : DefaultQuickFix {
        
        public QuickFix_performance_noexcept(IPC.QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot) { }
        
        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs) {

            // Only one shape is adjusted: exactly one action holding exactly one replacement, and
            // that replacement must be a pure insertion with length 0; any other shape goes
            // straight to base.
            if (Actions.Count == 1 && Actions[0].Replacements.Count == 1) {
                var r = Actions[0].Replacements[0];
                if (r.length == 0) {
                    if (QuickFixHelpers.ExpandBeginningUntil(r, qfs, c => c == '\n' || c == '\r', null)) {
                        // After a successful expansion the length is reset to 0, so the
                        // replacement still removes no text and only its position changes.
                        r.length = 0;
                        if (r.Text.StartsWith(" "))
                            QuickFixHelpers.ExpandBeginningSpaces(r, qfs, null);
                        // Trailing whitespace is stripped from the inserted text.
                        r.Text = r.Text.TrimEnd();
                    }
                }
            }


            return base.PostprocessClangTidyData(qfs);
        }

    }
}
