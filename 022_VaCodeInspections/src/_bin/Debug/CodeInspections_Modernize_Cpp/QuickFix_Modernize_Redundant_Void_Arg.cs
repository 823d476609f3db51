/*
 * Maps the modernize-redundant-void-arg clang-tidy check to a dimmed hint in the redundancies
 * category and rewords both of its messages.
 */
using System;
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;
using Microsoft.VisualStudio.Text;
using MinimumVSVersionAttribute = VAOpsWinNet.MinimumVSVersionAttribute;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-redundant-void-arg", "Redundant 'void' parameter list", QuickFixLevel.HintDimmed, QuickFixCategory.Redundancies)]
	class QuickFix_Modernize_Redundant_Void_Arg : DefaultQuickFix {

		public QuickFix_Modernize_Redundant_Void_Arg(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}

		protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs) {
			// Only the lowercase prefix is rewritten, so the rest of the clang-tidy text stays; if
			// the prefix is absent the list text passes through unchanged.
			list = list.Replace("redundant void argument ", "Redundant 'void' parameter ");
			context = "Remove 'void' parameter list";
		}
	}
}
