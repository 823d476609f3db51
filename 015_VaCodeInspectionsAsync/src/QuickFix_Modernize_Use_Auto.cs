/*
 * Adapts modernize-use-auto findings and exposes the RemoveStars and MinTypeNameLength options,
 * with MinTypeNameLength offering 0 to 9. Post-processing widens the fix to its modified span.
 * When RemoveStars is '1', it also extends a lone 'auto ' insertion over the spaces after it
 * before base processing.
 */
using Microsoft.VisualStudio.Text;
using System.Diagnostics.CodeAnalysis;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [MinimumVSVersion(2010)]
    [Check("modernize-use-auto", "Variable can be declared 'auto'",
        QuickFixLevel.HintDimmed, QuickFixCategory.Redundancies
        , sets: HardcodedSets.VADefault)]
    [Messages("Variable can be declared 'auto'", "Use 'auto'")]
    [CheckConfiguration("RemoveStars", "Remove asterisks from raw pointer declaration")]
    [CheckOption("RemoveStars", "Yes, auto foo = new Foo()", "1")]
    [DefaultCheckOption("RemoveStars", "No, auto *foo = new Foo()", "0")]
    [CheckConfiguration("MinTypeNameLength", "Ignore type names having a length less than the chosen value")]
    [DefaultCheckOption("MinTypeNameLength", "0 - show all", "0")]
    [CheckOption("MinTypeNameLength", "1", "1")]
    [CheckOption("MinTypeNameLength", "2", "2")]
    [CheckOption("MinTypeNameLength", "3", "3")]
    [CheckOption("MinTypeNameLength", "4", "4")]
    [CheckOption("MinTypeNameLength", "5", "5")]
    [CheckOption("MinTypeNameLength", "6", "6")]
    [CheckOption("MinTypeNameLength", "7", "7")]
    [CheckOption("MinTypeNameLength", "8", "8")]
    [CheckOption("MinTypeNameLength", "9", "9")]
    internal class QuickFix_Modernize_Use_Auto : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Auto(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            ExpandToModifiedSpan(DefaultQuickFix.ExpandToModifiedSpanOptions.None);

            // Only the simple shape of one action with one replacement is adjusted; any other
            // shape goes straight to the base.
            if (Actions.Count == 1 && Actions[0].Replacements.Count == 1)
            {
                string option;
                bool RemoveStars = false;
                // Reads 'modernize-use-auto.RemoveStars'; a missing key or any value other than
                // '1' leaves RemoveStars false.
                if (qfs.parent.data.checker_options.TryGetValue("modernize-use-auto.RemoveStars", out option))
                {
                    RemoveStars = (option == "1");
                }
                if (RemoveStars)
                {
                    Replacement replacement = Actions[0].Replacements[0];
                    // Only the exact text 'auto ', trailing space included, has ExpandEndingSpaces
                    // applied; 'auto' without the space or any other text is left alone.
                    if (replacement.Text == "auto ")
                    {
                        QuickFixHelpers.ExpandEndingSpaces(replacement, qfs);
                    }
                }
            }

            return base.PostprocessClangTidyData(qfs);
        }
    }
} // namespace TelvoVan.VaCodeInspections
