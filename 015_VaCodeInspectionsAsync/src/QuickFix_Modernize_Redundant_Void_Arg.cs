/*
 * Rewords clang-tidy's redundant-void-argument finding and sets a fixed context action; everything
 * else comes from DefaultQuickFix.
 */
using Microsoft.VisualStudio.Text;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [Check("modernize-redundant-void-arg", "Redundant 'void' parameter list",
        QuickFixLevel.HintDimmed, QuickFixCategory.Redundancies
        , sets: HardcodedSets.VADefault)]
    internal class QuickFix_Modernize_Redundant_Void_Arg : DefaultQuickFix
    {
        public QuickFix_Modernize_Redundant_Void_Arg(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            // Case-sensitive: 'redundant void argument list in function definition' becomes
            // 'Redundant 'void' parameter list in function definition', and text without the
            // phrase is left as is.
            list = list.Replace("redundant void argument ", "Redundant 'void' parameter ");
            context = "Remove 'void' parameter list";
        }
    }
} // namespace TelvoVan.VaCodeInspections
