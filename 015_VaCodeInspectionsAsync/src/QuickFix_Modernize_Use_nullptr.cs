/*
 * Registers the modernize-use-nullptr check with fixed list and context messages. It overrides
 * nothing, so all post-processing and message handling come from DefaultQuickFix.
 */
using Microsoft.VisualStudio.Text;
using System.Diagnostics.CodeAnalysis;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [MinimumVSVersion(2010)]
    [Check("modernize-use-nullptr", "Zero constant can be replaced with nullptr",
        QuickFixLevel.Suggestion, QuickFixCategory.BestPractices
        , sets: HardcodedSets.VADefault | HardcodedSets.SafeCpp)]
    [Messages("Zero constant can be replaced with nullptr", "Use 'nullptr'")]
    internal class QuickFix_Modernize_Use_Nullptr : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Nullptr(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }
    }
} // namespace TelvoVan.VaCodeInspections
