/*
 * Adapts modernize-use-equals-delete findings with fixed list and context messages.
 * Post-processing widens the trigger exactly as the equals-default fix does before handing over to
 * the base.
 */
using Microsoft.VisualStudio.Text;
using System.Diagnostics.CodeAnalysis;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [NotIfParsedAsHeader]
    [MinimumVSVersion(2013)]
    [OnlyIfShowIssuesInIncludedHeaders]
    [Check("modernize-use-equals-delete", "Special member function body can be replaced with '= delete'",
        QuickFixLevel.Suggestion, QuickFixCategory.BestPractices
        , sets: HardcodedSets.VADefault)]
    [Messages("Mark unimplemented private special function with '= delete'", "Use '= delete'")]
    internal class QuickFix_Modernize_Use_Equals_Delete : DefaultQuickFix
    {
        public QuickFix_Modernize_Use_Equals_Delete(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot)
        {
        }

        [SuppressMessage("Microsoft.Performance", "CA1801:ReviewUnusedParameters", MessageId = "qfs")]
        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            QuickFixHelpers.ExpandToWholeIdentifier(this, qfs);
            // Reuses the patterns from QuickFix_Modernize_Use_Equals_Default, so editing them
            // changes both checks. The '=' pattern is tried only when the '()' call returns false.
            if (!QuickFixHelpers.ExpandToRegex(this, qfs, QuickFix_Modernize_Use_Equals_Default.match_empty_braces.Value))
            {
                QuickFixHelpers.ExpandToRegex(this, qfs, QuickFix_Modernize_Use_Equals_Default.match_equals_operator.Value);
            }

            return base.PostprocessClangTidyData(qfs);
        }
    }
} // namespace TelvoVan.VaCodeInspections
