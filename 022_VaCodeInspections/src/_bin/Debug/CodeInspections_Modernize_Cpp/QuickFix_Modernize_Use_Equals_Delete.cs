/*
 * Adapts the modernize-use-equals-delete clang-tidy check, with its messages and two
 * header-related attributes that govern when it runs.
 */
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;
using Microsoft.VisualStudio.Text;
using MinimumVSVersionAttribute = VAOpsWinNet.MinimumVSVersionAttribute;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-use-equals-delete", "Special member function body can be replaced with '= delete'", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	[Messages("Mark unimplemented private special function with '= delete'", "Use '= delete'")]
	[MinimumVSVersion(2013)]
	[NotIfParsedAsHeader]
	[OnlyIfShowIssuesInIncludedHeaders]
	class QuickFix_Modernize_Use_Equals_Delete : DefaultQuickFix {

		public QuickFix_Modernize_Use_Equals_Delete(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}

		protected override bool PostprocessClangTidyData(QuickFixSketch qfs) {
			// Span widening reuses the '= default' fix's patterns: first the whole identifier,
			// then empty parentheses, and failing that an equals sign.
			QuickFixHelpers.ExpandToWholeIdentifier(this, qfs);
			if(!QuickFixHelpers.ExpandToRegex(this, qfs, QuickFix_Modernize_Use_Equals_Default.match_empty_braces.Value)) {
				QuickFixHelpers.ExpandToRegex(this, qfs, QuickFix_Modernize_Use_Equals_Default.match_equals_operator.Value);
			}
			return base.PostprocessClangTidyData(qfs);
		}
	}
}
