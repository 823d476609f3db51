/*
 * Adapts modernize-use-bool-literals findings, with a VA.AllowedMacros setting whose default is
 * '1'. Its messages name the literal the fix inserts when that can be read off a single
 * replacement. Post-processing only widens the range to the modified span.
 */
using Microsoft.VisualStudio.Text;
using System.Diagnostics.CodeAnalysis;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [Check("modernize-use-bool-literals", "Integer literal can be replaced with 'true' or 'false'",
        QuickFixLevel.Suggestion, QuickFixCategory.BestPractices
        , sets: HardcodedSets.VADefault)]
    [DefaultCheckOption("VA.AllowedMacros", "Yes, only TRUE/FALSE", "1")]
    [CheckOption("VA.AllowedMacros", "Yes, all", "2")]
    [CheckConfiguration("VA.AllowedMacros", "Change expressions containing macros")]
    [CheckOption("VA.AllowedMacros", "No", "0")]
    internal class QuickFix_Modernize_Use_Bool_Literals : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Bool_Literals(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            // With one action and one replacement the literal is quoted: text 'true' gives
            // 'Integer literal can be replaced with 'true'' and 'Replace with true'. Any other
            // shape gets the generic true/false wording.
            if (Actions.Count == 1 && Actions[0].Replacements.Count == 1)
            {
                list = "Integer literal can be replaced with '" + Actions[0].Replacements[0].Text + "'";
                context = "Replace with " + Actions[0].Replacements[0].Text;
            }
            else
            {
                list = "Integer literal can be replaced with a boolean literal";
                context = "Replace with true/false";
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1801:ReviewUnusedParameters", MessageId = "qfs")]
        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Option None; the base then runs on the widened range.
            ExpandToModifiedSpan(DefaultQuickFix.ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
    }
} // namespace TelvoVan.VaCodeInspections
