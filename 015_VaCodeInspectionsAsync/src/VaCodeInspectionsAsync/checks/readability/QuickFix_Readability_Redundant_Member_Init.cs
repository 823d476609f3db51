/*
 * Extends removals of redundant constructor member initializers so the initializer list stays
 * valid. Neighbouring removals separated only by whitespace and commas are merged into one action
 * via WantToMerge, which accumulates the merged length. When the fix is applied,
 * OnBeforeApplyReplacements widens the single replacement by that length. It then also eats a
 * following comma. If the body's '{' follows, it instead removes the whole ": ..." part.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
	[Check("readability-redundant-member-init", "Unnecessary member initialization", QuickFixLevel.HintDimmed, QuickFixCategory.BestPractices)]
	[YesNoCheckConfiguration("IgnoreBaseInCopyConstructors", "Ignore unnecessary base class initializations within copy constructors", false)]
	[Messages("Unnecessary member initialization", "Remove unnecessary member initialization")]
	internal class QuickFix_Readability_Redundant_Member_Init : DefaultQuickFix
	{
		public QuickFix_Readability_Redundant_Member_Init(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
			: base(qfs, snapshot)
		{
		}

		#region PostprocessClangTidyData
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
			return base.PostprocessClangTidyData(qfs);
		}
		#endregion


		#region CreateQuickFixAction
		protected override IQuickFixAction CreateQuickFixAction(QuickFixActionSketch qfas, QuickFixCT qf)
		{
			return new QuickFixAction_Readability_Redundant_Member_Init(qfas, qf);
		}


		class QuickFixAction_Readability_Redundant_Member_Init : QuickFixActionCT
		{
			/// <summary>
			/// merged holds the gap texts and merged spans in order; merged_len is their total
			/// length and is what extends the replacement.
			/// </summary>
			readonly List<string> merged = new List<string>();
			int merged_len;

			public QuickFixAction_Readability_Redundant_Member_Init(QuickFixActionSketch qfas, QuickFixCT qf)
				: base(qfas, qf)
			{
			}

			/// <summary>
			/// Merging is refused unless both actions are of this type and each has exactly one
			/// replacement. The candidate must also start at or after the end of the region merged
			/// so far.
			/// </summary>
			public override bool WantToMerge(IQuickFixAction with, IApplyFixesState state)// append (x, actions to remove an unnecessary member initialization could conflict)
			{
				if (with == null)
					return false;
				if (Replacements.Count != 1)
					return false;
				var with_actions = with as QuickFixAction_Readability_Redundant_Member_Init;
				if (with_actions == null)
					return false;
				if (with_actions.Replacements.Count != 1)
					return false;

				// L is the end of the region already covered, so each new merge is checked against
				// the latest merged span.
				int L = Replacements[0].Span.GetEndPoint(state.edit.Snapshot).Position + merged_len;
				int R = with_actions.Replacements[0].Span.GetStartPoint(state.edit.Snapshot).Position;
				if (R < L)
					return false;
				string s =  state.edit.Snapshot.GetText(L, R - L);
				foreach (char c in s)
					if (" \t\r\n,".IndexOf(c) == -1)
						return false;

				merged.Add(s); merged_len += merged.Last().Length;
				merged.Add(with.Replacements[0].Span.GetText(state.edit.Snapshot)); merged_len += merged.Last().Length;
				return true;
			}

			protected override void OnBeforeApplyReplacements(IApplyFixesState state, ref List<Replacement> replacements)
			{
				base.OnBeforeApplyReplacements(state, ref replacements);
				if (replacements.Count != 1)
					return;
				var r = replacements[0];
				bool change = false;
				int len = merged_len;
				if (len > 0)
				{
					// Covers the gaps and spans absorbed by WantToMerge.
					r.length += len;
					change = true;
				}

				// trim spaces starting from the right
				string s = state.edit.Snapshot.GetText();
				bool breakFor = true;
				// Scans right from the end of the replacement for the first non-whitespace
				// character.
				for (int i = r.end; i < s.Length; i++)
				{
					if (" \t\r\n".IndexOf(s[i]) == -1)
					{
						char c = s[i];
						switch (c)
						{
							// A comma after the removed initializer is eaten. The scan goes on,
							// and the next non-whitespace character stretches the length to it.
							// Example: "a(), b(1)" with span "a()" removes "a(), ".
							case ',':
								change = true;
								breakFor = false;
								break;

							// The removed initializer was the last one before the body. The start
							// moves back over whitespace, ':' and ',' to just after the previous
							// other character, and the text becomes " ". Example: "Foo() : a() {"
							// becomes "Foo() {".
							case '{':
								for (int j = r.start - 1; j >= 0; j--)
								{
									if (" \t\r\n:,".IndexOf(s[j]) == -1)
									{
										r.length += r.start - j - 1;
										r.start -= r.start - j - 1;
										r.Text = " ";
										change = true;
										breakFor = true;
										break;
									}
								}
								break;

							default:
								// Without a prior change, nothing is widened here.
								if (change)
									r.length += i - r.end;
								breakFor = true;
								break;
						}

						if (breakFor)
							break;
					}
				}

				// The span is rebuilt only when start, length or text changed.
				if (change)
					r.RecreateSpan(true);
			}
		}
		#endregion
	}
}
