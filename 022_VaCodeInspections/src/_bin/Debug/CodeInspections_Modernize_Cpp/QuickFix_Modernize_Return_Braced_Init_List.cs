/*
 * Hooks the modernize-return-braced-init-list clang-tidy check into the quick fix framework, with
 * its messages and Visual Studio 2013 as the minimum version.
 */
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;
using Microsoft.VisualStudio.Text;
using MinimumVSVersionAttribute = VAOpsWinNet.MinimumVSVersionAttribute;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-return-braced-init-list", "Unnecessary explicit call to the constructor in return statement", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	[Messages("Unnecessary explicit call to the constructor in return statement", "Replace explicit call to the constructor in a return with a braced initializer list")]
	[MinimumVSVersion(2013)]
	class QuickFix_Modernize_Return_Braced_Init_List : DefaultQuickFix {

		public QuickFix_Modernize_Return_Braced_Init_List(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}

		protected override bool PostprocessClangTidyData(QuickFixSketch qfs) {
			// The span is widened to the modified text before the base post-processing runs, and
			// the base result is returned unchanged.
			ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
			return base.PostprocessClangTidyData(qfs);
		}
	}
}
