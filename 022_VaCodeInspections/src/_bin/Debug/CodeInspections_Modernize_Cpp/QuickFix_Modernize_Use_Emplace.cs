/*
 * Adapts the modernize-use-emplace clang-tidy check. When clang-tidy supplies exactly two edits in
 * one action, post-processing tidies both of them: the empty second edit, which deletes text, and
 * the first edit, which inserts emplace_back(.
 */
using System;
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;
using MinimumVSVersionAttribute = VAOpsWinNet.MinimumVSVersionAttribute;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-use-emplace", "push_back can be replaced with emplace_back", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	[YesNoCheckConfiguration("IgnoreImplicitConstructors", "Ignore implicitly constructed arguments of push_back", false)]
	[Messages("push_back can be replaced with emplace_back", "Replace with emplace_back")]
	[MinimumVSVersion(2013)]
	class QuickFix_Modernize_Use_Emplace : DefaultQuickFix {

		static protected readonly Lazy<Regex> match_following_cpp_comment = new Lazy<Regex>(() => new Regex(@"\s*/[/*]", RegexOptions.ExplicitCapture | RegexOptions.Compiled));

		public QuickFix_Modernize_Use_Emplace(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}

		protected override bool PostprocessClangTidyData(QuickFixSketch qfs) {
			if(Actions.Count == 1 && Actions[0].Replacements.Count == 2) {
				Replacement rp = Actions[0].Replacements[1];
				if(rp.Text == "") {
					string text = QuickFixHelpers.GetText(rp, qfs);
					// If the deleted text is only ')' with spaces and a comment follows, the
					// deletion is turned into spaces of the same length, so ' )' becomes two
					// spaces and the comment keeps its column. Otherwise the deletion also absorbs
					// the spaces on both sides.
					if(text.Trim() == ")" && QuickFixHelpers.ExpandToRegex(new Range(rp), qfs, match_following_cpp_comment.Value)) {
						rp.Text = new String(' ', text.Length);
					} else {
						QuickFixHelpers.ExpandEndingSpaces(rp, qfs, null);
						QuickFixHelpers.ExpandBeginningSpaces(rp, qfs, null);
					}
				}
				rp = Actions[0].Replacements[0];
				// An emplace_back( insertion also takes in the spaces after its span.
				if(rp.Text == "emplace_back(") {
					QuickFixHelpers.ExpandEndingSpaces(rp, qfs, null);
				}
			}
			return base.PostprocessClangTidyData(qfs);
		}
	}
}
