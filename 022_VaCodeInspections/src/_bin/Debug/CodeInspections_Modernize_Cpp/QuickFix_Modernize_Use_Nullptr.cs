/*
 * Registers the modernize-use-nullptr clang-tidy check as a suggestion in the VADefault and
 * SafeCpp sets, with its messages and Visual Studio 2010 as the minimum; all other behaviour comes
 * from the base quick fix.
 */
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;
using Microsoft.VisualStudio.Text;
using MinimumVSVersionAttribute = VAOpsWinNet.MinimumVSVersionAttribute;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-use-nullptr", "Zero constant can be replaced with nullptr", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, HardcodedSets.VADefault | HardcodedSets.SafeCpp)]
	[Messages("Zero constant can be replaced with nullptr", "Use 'nullptr'")]
	[MinimumVSVersion(2010)]
	class QuickFix_Modernize_Use_Nullptr : DefaultQuickFix {

		public QuickFix_Modernize_Use_Nullptr(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}
	}
}
