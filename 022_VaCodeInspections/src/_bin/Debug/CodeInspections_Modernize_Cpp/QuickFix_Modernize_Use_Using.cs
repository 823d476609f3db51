/*
 * Adapts the modernize-use-typedef-to-using clang-tidy check. When the original-text option is on,
 * which is the default, and there is one replacement, clang-tidy's 'using X =' text is rebuilt
 * from the typedef's own source text. Afterwards every replacement has '
 * __attribute__((thiscall))' stripped.
 */
using System;
using System.Collections.Generic;
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;
using MinimumVSVersionAttribute = VAOpsWinNet.MinimumVSVersionAttribute;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-use-using", "Typedef can be converted to 'using' declaration", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	[Messages("Typedef can be converted to 'using' declaration", "Convert to 'using' declaration")]
	[YesNoCheckConfiguration("VA.OriginalTypeText", "Prefer original typename text spacing and do not expand macros", true)]
	[YesNoCheckConfiguration("VA.AllowArrays", "Allow conversion for arrays", true)]
	[CursorAction(CursorActions.to_the_left)]
	[MinimumVSVersion(2013)]
	class QuickFix_Modernize_Use_Using : DefaultQuickFix {

		/// <summary>
		/// Captures the identifier between a leading 'using' and the '='.
		/// </summary>
		static readonly Lazy<Regex> match_using_id = new Lazy<Regex>(() => new Regex(@"^\s*using\s+(?<id>\w+)\s+=", RegexOptions.ExplicitCapture | RegexOptions.Compiled));
		static readonly Lazy<Regex> match_typedef_keyword = new Lazy<Regex>(() => new Regex(@"\s*\btypedef\b\s*", RegexOptions.ExplicitCapture | RegexOptions.Compiled));
		/// <summary>
		/// Matches the last word at the end of the text, allowing trailing whitespace after it.
		/// </summary>
		static readonly Lazy<Regex> match_last_id = new Lazy<Regex>(() => new Regex(@"\b\w+\s*$", RegexOptions.ExplicitCapture | RegexOptions.Compiled));

		public QuickFix_Modernize_Use_Using(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}

		protected override bool PostprocessClangTidyData(QuickFixSketch qfs) {
			string actual_name = null;
			if(this.Actions.Count == 1 && this.Actions[0].Replacements.Count == 1) {
				bool orig;
				{
					string opt;
					if(qfs.parent.data.checker_options.TryGetValue("modernize-use-using.VA.OriginalTypeText", out opt)) {
						// Any value other than "0" keeps the original text, and a missing option
						// does the same.
						orig = opt != "0";
					} else {
						orig = true;
					}
				}
				if(orig) {
					try {
						var rp = this.Actions[0].Replacements[0];
						var m = match_using_id.Value.Match(rp.Text);
						if(m.Success) {
							string id = m.Groups["id"].ToString();

							Range q = new Range(rp);
							var rid = QuickFixHelpers.MatchRegex(q, qfs, new Regex(@"\b" + id + @"\b", RegexOptions.ExplicitCapture));
							if(rid == null) {
								// try to match last identifier before paren - useful for something like typedef int(Foo)(int a);
								rid = QuickFixHelpers.MatchRegex(q, qfs, match_last_id.Value);
								if(rid != null) { // also adjust id
									id = QuickFixHelpers.GetText(rid, qfs).Trim();
								}
							}
							// Spaces around the name are absorbed, and the span then grows across
							// enclosing '(' and ')' pairs for as long as both sides match.
							if(rid != null) {
								IRange next;
								do {
									QuickFixHelpers.ExpandSpaces(rid, qfs, q);
									next = rid;
								} while(QuickFixHelpers.ExpandBothUntil(next, qfs, (b, e) => b == '(' && e == ')', q));
								actual_name = QuickFixHelpers.GetText(q, qfs);
								// Cutting the name out of the source text leaves the type, and
								// offsets are taken relative to the replacement start. For
								// example, 'typedef unsigned int uint_t' with id uint_t becomes
								// 'using uint_t = unsigned int'.
								actual_name = actual_name.Remove(rid.start - rp.start, rid.length);
								if(!String.IsNullOrWhiteSpace(actual_name)) {
									string s = match_typedef_keyword.Value.Replace(actual_name, " ").Trim();
									// If stripping the typedef keyword and trimming change
									// nothing, clang-tidy's text is kept.
									if(s != actual_name) {
										actual_name = "using " + id + " = " + s;
										rp.Text = actual_name;
									}
								}
							}
						}
					} catch {
					}
				}
			}
			// This runs for every replacement whatever the option says, and a null text stays
			// null.
			foreach(var rp in this.AllReplacements) {
				rp.Text = rp.Text?.Replace(" __attribute__((thiscall))", "") ?? rp.Text;
			}
			return base.PostprocessClangTidyData(qfs);
		}

	}
}
