/*
 * Registers the modernize-return-braced-init-list check with fixed list and context messages and a
 * minimum Visual Studio version. Post-processing only widens the fix to its modified span.
 */
using Microsoft.VisualStudio.Text;
using System.Diagnostics.CodeAnalysis;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [Messages("Unnecessary explicit call to the constructor in return statement", "Replace explicit call to the constructor in a return with a braced initializer list")]
    [Check("modernize-return-braced-init-list", "Unnecessary explicit call to the constructor in return statement",
        QuickFixLevel.Suggestion, QuickFixCategory.BestPractices
        , sets: HardcodedSets.VADefault)]
    [MinimumVSVersion(2013)]
    internal class QuickFix_Modernize_Return_Braced_Init_List : DefaultQuickFix
    {
        public QuickFix_Modernize_Return_Braced_Init_List(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Widening comes first with option None, so the base processing then sees the widened
            // range rather than the raw clang-tidy one.
            ExpandToModifiedSpan(DefaultQuickFix.ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
    }
} // namespace TelvoVan.VaCodeInspections
