/*
 * Quick fix for modernize-use-default-member-init that widens the removal of a constructor member
 * initializer so the separating comma or colon is removed with it. It first looks after the
 * removed text for a comma, and only if none is found looks before it for a colon or comma; only
 * the first of the two replacements is changed.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using System;

namespace TelvoVan.VaCodeInspections {
    [CheckAttribute("modernize-use-default-member-init", "Converts constructors’ member initializers into the new default member initializers in C++11", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.SafeCpp)]
    class QuickFix_Modernize_Use_Default_Member_Init : DefaultQuickFix {
        
        public QuickFix_Modernize_Use_Default_Member_Init(IPC.QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot) { }
        
        protected override bool PostprocessClangTidyData(IPC.QuickFixSketch qfs) {

            // Any exception during the adjustment is swallowed, so base postprocessing still runs
            // on the unadjusted data.
            try {
                if (Actions.Count == 1 && Actions[0].Replacements.Count == 2) {
                    var r = Actions[0].Replacements[0];
                    if (r.Text == "") {
                        bool isConfirmed = false;
                        var afters = qfs.TextBuffer.IndexOf(c => { return !char.IsWhiteSpace(c); }, r.end);
                        if (afters != -1 && qfs.TextBuffer[afters] == ',') {
                            // Example: r.start 6, r.end 10 and a comma at 10 give a length of 10 -
                            // 6 + 1 = 5, covering the initializer and its comma.
                            r.length = afters - r.start + 1;
                            isConfirmed = true;
                            QuickFixHelpers.ExpandEndingSpaces(r, qfs, null);
                        }
                        var befors = qfs.TextBuffer.LastIndexOf(c => { return !char.IsWhiteSpace(c); }, r.start - 1, r.start - 1);
                        if (befors != -1 && !isConfirmed) {                       
                            if (qfs.TextBuffer[befors] == ':' || qfs.TextBuffer[befors] == ',') {
                                // Length is computed from r.end before r.start moves; example:
                                // r.start 6, r.end 10 and a ':' at 4 give length 6 and start 4.
                                r.length = r.end - befors;
                                r.start = befors;
                                QuickFixHelpers.ExpandBeginningSpaces(r, qfs, null);
                            }
                        }
                    }
                   
                }
            }
            catch {

            }
            return base.PostprocessClangTidyData(qfs);
        }
    }

}
