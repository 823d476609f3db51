/*
 * Adapts the modernize-use-auto clang-tidy check, which offers a minimum type name length and a
 * choice to drop asterisks from raw pointer declarations. After the span is widened to the
 * modified text, a single 'auto ' replacement is stretched over the spaces that follow it when
 * star removal is on.
 */
using System.Linq;
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;
using Microsoft.VisualStudio.Text;
using MinimumVSVersionAttribute = VAOpsWinNet.MinimumVSVersionAttribute;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-use-auto", "Variable can be declared 'auto'", QuickFixLevel.HintDimmed, QuickFixCategory.Redundancies)]
	[CheckConfiguration("MinTypeNameLength", "Ignore type names having a length less than the chosen value")]
	[DefaultCheckOption("MinTypeNameLength", "0 - show all", "0")]
	[CheckOption("MinTypeNameLength", "1", "1")]
	[CheckOption("MinTypeNameLength", "2", "2")]
	[CheckOption("MinTypeNameLength", "3", "3")]
	[CheckOption("MinTypeNameLength", "4", "4")]
	[CheckOption("MinTypeNameLength", "5", "5")]
	[CheckOption("MinTypeNameLength", "6", "6")]
	[CheckOption("MinTypeNameLength", "7", "7")]
	[CheckOption("MinTypeNameLength", "8", "8")]
	[CheckOption("MinTypeNameLength", "9", "9")]
	[CheckConfiguration("RemoveStars", "Remove asterisks from raw pointer declaration")]
	[DefaultCheckOption("RemoveStars", "No, auto *foo = new Foo()", "0")]
	[CheckOption("RemoveStars", "Yes, auto foo = new Foo()", "1")]
	[Messages("Variable can be declared 'auto'", "Use 'auto'")]
	[MinimumVSVersion(2010)]
	class QuickFix_Modernize_Use_Auto : DefaultQuickFix {

		public QuickFix_Modernize_Use_Auto(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}

		protected override bool PostprocessClangTidyData(QuickFixSketch qfs) {
			ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
			// Only the simple case of one action with one replacement is adjusted; anything else
			// goes straight to the base post-processing.
			if(Actions.Count == 1 && Actions[0].Replacements.Count == 1) {
				bool remove_stars = false;
				string opt;
				// The option key is prefixed with the check name. A missing key leaves stars in
				// place, and only the value "1" turns removal on.
				if(qfs.parent.data.checker_options.TryGetValue("modernize-use-auto.RemoveStars", out opt)) {
					remove_stars = opt == "1";
				}
				if(remove_stars) {
					Replacement tr = Actions[0].Replacements[0];
					// The span is extended over following spaces only when the replacement text is
					// exactly 'auto ' with its trailing space.
					if(tr.Text == "auto ") {
						QuickFixHelpers.ExpandEndingSpaces(tr, qfs, null);
					}
				}
			}
			return base.PostprocessClangTidyData(qfs);
		}
	}
}
