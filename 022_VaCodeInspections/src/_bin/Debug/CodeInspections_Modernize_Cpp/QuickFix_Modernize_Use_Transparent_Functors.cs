/*
 * Adapts the modernize-use-transparent-functors clang-tidy check, with its safe-mode option on by
 * default, and widens the span to the modified text.
 */
using System;
using Microsoft.VisualStudio.Text;
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;
using MinimumVSVersionAttribute = VAOpsWinNet.MinimumVSVersionAttribute;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-use-transparent-functors", "Prefer transparent functors", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	[YesNoCheckConfiguration("SafeMode", "Only when a fix is available", true)]
	[MinimumVSVersion(2013)]
	class QuickFix_Modernize_Use_Transparent_Functors : DefaultQuickFix {

		public QuickFix_Modernize_Use_Transparent_Functors(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}

		protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs) {
			// The words 'prefer' and 'functors' are changed wherever they appear, and the menu
			// label always reads 'Replace with less<>' whatever functor was reported.
			list = list.Replace("prefer", "Prefer").Replace("functors", "functor");
			context = "Replace with less<>";
		}

		protected override bool PostprocessClangTidyData(QuickFixSketch qfs) {
			ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
			return base.PostprocessClangTidyData(qfs);
		}
	}
}
