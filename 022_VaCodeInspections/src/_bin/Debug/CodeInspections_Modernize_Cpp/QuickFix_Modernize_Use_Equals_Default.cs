/*
 * Adapts the modernize-use-equals-default clang-tidy check and creates its own action type. The
 * list message is rebuilt from clang-tidy's 'trivial ...' wording. The span is widened over the
 * whole identifier and then over an empty parameter list or an equals sign. When the fix is
 * applied, the nested action swaps in replacements claimed from the file parser and collapses the
 * whitespace around deletions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;
using MinimumVSVersionAttribute = VAOpsWinNet.MinimumVSVersionAttribute;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-use-equals-default", "Special member function body can be replaced with '= default'", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, HardcodedSets.VADefault | HardcodedSets.SafeCpp)]
	[MinimumVSVersion(2013)]
	class QuickFix_Modernize_Use_Equals_Default : DefaultQuickFix {
		/// <summary>
		/// Matches '()' with optional spaces or tabs before it and inside it; the '= delete' fix
		/// reuses this pattern.
		/// </summary>
		internal static readonly Lazy<Regex> match_empty_braces = new Lazy<Regex>(() => new Regex(@"[ \t]*\([ \t]*\)", RegexOptions.ExplicitCapture | RegexOptions.Compiled));
		internal static readonly Lazy<Regex> match_equals_operator = new Lazy<Regex>(() => new Regex(@"[ \t]*=", RegexOptions.ExplicitCapture | RegexOptions.Compiled));

		public QuickFix_Modernize_Use_Equals_Default(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}

		/// <summary>
		/// Every action of this fix is the nested type, so its replacement hook runs when the fix
		/// is applied.
		/// </summary>
		protected override IQuickFixAction CreateQuickFixAction(QuickFixActionSketch qfas, QuickFixCT qf) {
			return new QuickFixAction_Modernize_Use_Equals_Default(qfas, qf);
		}

		protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs) {

			const string trivial_prefix = "trivial ";
			// For example, a list ending in 'trivial copy constructor' becomes 'Copy constructor
			// body can be replaced with '= default''; a list without the prefix is kept as it is.
			int prefixidx = list.IndexOf(trivial_prefix);
			if(prefixidx != -1) {
				string s = list.Substring(prefixidx + trivial_prefix.Length);
				list = Char.ToUpper(s[0]) + s.Substring(1) + " body can be replaced with '= default'";
			}

			context = "Use '= default'";
		}

		protected override bool PostprocessClangTidyData(QuickFixSketch qfs) {

			QuickFixHelpers.ExpandToWholeIdentifier(this, qfs);
			// The empty-parentheses pattern is tried first, and the equals pattern is used only
			// when that one does not match.
			if(!QuickFixHelpers.ExpandToRegex(this, qfs, match_empty_braces.Value)) {
				QuickFixHelpers.ExpandToRegex(this, qfs, match_equals_operator.Value);
			}
			return base.PostprocessClangTidyData(qfs);
		}

		class QuickFixAction_Modernize_Use_Equals_Default : QuickFixActionCT {
			public QuickFixAction_Modernize_Use_Equals_Default(QuickFixActionSketch qfas, QuickFixCT qf)
				: base(qfas, qf) {
			}

			protected override void OnBeforeApplyReplacements(IApplyFixesState state, ref List<Replacement> replacements) {
				base.OnBeforeApplyReplacements(state, ref replacements);
				// A positive token means replacements are held by the file parser. They are
				// claimed once and replace the current list unless the claim returns null, and the
				// token is then zeroed so they are not claimed again.
				if(this.Replacements_new__token > 0) {
					var list = FileParser_client.ClaimReplacementsNew(Replacements_new__token);
					if(list != null) {
						Replacements_new.Clear();
						foreach(var item in list) {
							Replacements_new.Add(new Replacement(item, this));
						}
					}
					this.Replacements_new__token = 0;
				}
				// Spaces are cleaned against the current buffer text. A null result keeps the list
				// as it was, and that list becomes the set of replacements to apply.
				if(Replacements_new.Count > 0) {
					Replacements_new = CleanupSpaces(state.buffer.CurrentSnapshot.GetText(), Replacements_new) ?? Replacements_new;
					replacements = Replacements_new;
				}
			}

			/// <summary>
			/// Works on clones, so orig is never modified. Each empty-text deletion is widened over
			/// neighbouring spaces and tabs, and over CR and LF when cleanup_newlines is set. Null
			/// is returned on overlap, when nothing changed, or when an exception is thrown.
			/// </summary>
			public static List<Replacement> CleanupSpaces(string text, List<Replacement> orig, bool cleanup_newlines = true) {

				string spacers = " \t";
				if(cleanup_newlines) {
					spacers += "\n\r";
				}

				List<Replacement> r;
				try {
					r = new List<Replacement>();

					foreach(var rp in orig) {
						r.Add(rp.Clone());
					}

					r.Sort((l, x) => l.start.CompareTo(x.start));
					for(int i = 1; i < r.Count; i++) {
						if(r[i].start < r[i - 1].end) {
							return null;
						}
					}

					// clean up unnecessary spaces
					int prev_moved = -1;
					int moved = 0;
					// Passes repeat until a whole pass moves nothing. A pass stops at the first
					// deletion that grew, and touching deletions are merged, which may let a later
					// pass grow them further. Growth never crosses the neighbouring replacements.
					while(prev_moved != moved) {
						prev_moved = moved;
						for(int i = 0; i < r.Count; i++) {
							if(r[i].Text.Length == 0) {
								int limit_before = i == 0 ? 0 : r[i - 1].end;
								for(int x = r[i].start - 1; x >= limit_before; x--) {
									if(spacers.IndexOf(text[x]) == -1) {
										break;
									}
									r[i].start--;
									r[i].length++;
									r[i].changed = true;
									moved++;
								}
								int limit_after = i == r.Count - 1 ? text.Length - 1 : r[i + 1].start - 1;
								for(int x = r[i].end; x <= limit_after; x++) {
									if(spacers.IndexOf(text[x]) == -1) {
										break;
									}
									r[i].length++;
									r[i].changed = true;
									moved++;
								}
								if(prev_moved != moved) {
									break;
								}
							}
						}
						for(int i = 0; i < r.Count - 1; i++) {
							if(r[i].Text.Length == 0 && r[i + 1].Text.Length == 0 && r[i].end == r[i + 1].start) {
								r[i].length += r[i + 1].length;
								r[i].Text += r[i + 1].Text;
								r[i].changed = true;
								r.RemoveAt(i + 1);
								moved++;
								i--;
							}
						}
					}
					bool has_changes = false;
					foreach(var rp in r) {
						if(rp.changed) {
							has_changes = true;
							rp.RecreateSpan(true);
							// Every widened deletion becomes a single space. For example, deleting
							// 'b' (start 3, length 1) in 'a  b  c' grows the deletion to start 1,
							// length 5, which gives 'a c'.
							rp.Text = " ";
						}
					}
					if(has_changes) {
						r.Reverse(); // apply replacements backwards
						return r;
					}
				} catch(Exception) {
				}

				return null;
			}
		}
	}
}
