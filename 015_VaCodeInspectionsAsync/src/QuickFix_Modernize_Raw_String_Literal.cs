/*
 * Registers the modernize-raw-string-literal check with fixed messages and an option for literals
 * whose escaped form is shorter. Its only custom step widens the fix to the modified span before
 * the default post-processing runs.
 */
using Microsoft.VisualStudio.Text;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [Check("modernize-raw-string-literal", "Escaped string literal can be written as raw string literal",
        QuickFixLevel.Suggestion, QuickFixCategory.BestPractices
        , sets: HardcodedSets.VADefault)]
    [Messages("Escaped string literal can be written as raw string literal", "Convert to raw string literal")]
    [YesNoCheckConfiguration("ReplaceShorterLiterals", "Use raw string literal even if escaped string is shorter", false)]
    [MinimumVSVersion(2013)]
    internal class QuickFix_Modernize_Raw_String_Literal : DefaultQuickFix
    {
        public QuickFix_Modernize_Raw_String_Literal(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        { 
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Widening happens first with option None, so the base processing works on the already
            // widened range.
            ExpandToModifiedSpan(DefaultQuickFix.ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
    }
} // namespace TelvoVan.VaCodeInspections
