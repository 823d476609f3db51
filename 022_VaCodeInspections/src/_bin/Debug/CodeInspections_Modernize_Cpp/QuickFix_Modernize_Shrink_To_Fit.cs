/*
 * Adapts the modernize-shrink-to-fit clang-tidy check. It replaces the list message with fixed
 * wording and widens the span to the modified text.
 */
using Microsoft.VisualStudio.Text;
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-shrink-to-fit", "Reduce container capacity with shrink_to_fit() instead of copy and swap", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	class QuickFix_Modernize_Shrink_To_Fit : DefaultQuickFix {

		public QuickFix_Modernize_Shrink_To_Fit(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}

		protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs) {
			list = "Reduce container capacity with shrink_to_fit() instead of copy and swap";
			// With one action holding one replacement, the menu reads 'Replace with' followed by
			// that replacement's text; any other shape falls back to the generic shrink_to_fit()
			// label.
			if(Actions.Count == 1 && Actions[0].Replacements.Count == 1) {
				context = "Replace with " + Actions[0].Replacements[0].Text;
			} else {
				context = "Replace with shrink_to_fit()";
			}
		}

		protected override bool PostprocessClangTidyData(QuickFixSketch qfs) {
			ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
			return base.PostprocessClangTidyData(qfs);
		}
	}
}
