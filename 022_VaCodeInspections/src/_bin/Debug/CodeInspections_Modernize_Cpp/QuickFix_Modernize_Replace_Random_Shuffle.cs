/*
 * Wraps the modernize-replace-random-shuffle clang-tidy check. It widens the fix span toward a
 * closing parenthesis, and it drops the fix when the single action's message mentions an
 * alternative random mechanism.
 */
using System;
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;
using MinimumVSVersionAttribute = VAOpsWinNet.MinimumVSVersionAttribute;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-replace-random-shuffle", "Use shuffle() instead of random_shuffle()", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	[Messages("Use shuffle() instead of random_shuffle()", "Replace with shuffle()")]
	[MinimumVSVersion(2013)]
	class QuickFix_Modernize_Replace_Random_Shuffle : DefaultQuickFix {

		/// <summary>
		/// Matches a single closing parenthesis; it is built lazily on first use and shared by
		/// every instance.
		/// </summary>
		static readonly Lazy<Regex> match_closing_brace = new Lazy<Regex>(() => new Regex(@"\)", RegexOptions.ExplicitCapture | RegexOptions.Compiled));

		public QuickFix_Modernize_Replace_Random_Shuffle(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}

		protected override bool PostprocessClangTidyData(QuickFixSketch qfs) {
			// Only the end side is widened to the modified text, because the start is left where
			// clang-tidy put it; ExpandToRegex then applies the closing-parenthesis pattern.
			ExpandToModifiedSpan(ExpandToModifiedSpanOptions.IgnoreStartExpanding);
			QuickFixHelpers.ExpandToRegex(this, qfs, match_closing_brace.Value);
			// A lone action whose message names an alternative random mechanism is removed instead
			// of being offered.
			if(this.Actions.Count == 1 && this.Actions[0].Message.IndexOf("alternative random mechanism") != -1) {
				return RemoveFix(qfs, "unexpected clang output text");
			}
			return base.PostprocessClangTidyData(qfs);
		}
	}
}
