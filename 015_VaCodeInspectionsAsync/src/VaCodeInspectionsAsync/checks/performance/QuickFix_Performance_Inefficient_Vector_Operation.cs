/*
 * Adjusts clang-tidy's "insert reserve(n)" fix for vector push_back loops. Before base processing
 * the trigger range is widened forward to the next ';'. When the fix is applied, a nested action
 * appends to the inserted text the spaces and tabs that sat right before the insertion point. As a
 * result, the original statement, pushed to the right, keeps its indentation.
 */
using Microsoft.VisualStudio.Text.Editor;
using TelvoVan.VaCodeInspections.IPC;


namespace TelvoVan.VaCodeInspections
{
	[Check("performance-inefficient-vector-operation", "Optimize inefficient vector push_back()", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	[YesNoCheckConfiguration("EnableProto", "Warn on inefficient operations for protocol buffer repeated fields", false)]
	[Messages("Optimize inefficient vector push_back()", "Insert a 'reserve(n)' statement for efficiency")]
	internal class QuickFix_Performance_Inefficient_Vector_Operation : DefaultQuickFix
	{
		public QuickFix_Performance_Inefficient_Vector_Operation(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
			: base(qfs, snapshot)
		{
		}

		#region PostprocessClangTidyData
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			// The end keeps growing while characters are not ';', so the range reaches the end of
			// the flagged statement.
			QuickFixHelpers.ExpandUntil(this, qfs, (c) => c != ';');
			return base.PostprocessClangTidyData(qfs);
		}
		#endregion

		#region CreateQuickFixAction
		protected override IQuickFixAction CreateQuickFixAction(QuickFixActionSketch qfas, QuickFixCT qf)
		{
			return new QuickFixAction_Performance_Inefficient_Vector_Operation(qfas, qf);
		}


		class QuickFixAction_Performance_Inefficient_Vector_Operation : QuickFixActionCT
		{
			public QuickFixAction_Performance_Inefficient_Vector_Operation(QuickFixActionSketch qfas, QuickFixCT qf)
				: base(qfas, qf)
			{
			}

			/// <summary>
			/// Called for each replacement just before it is applied to the edit snapshot.
			/// </summary>
			protected override bool OnBeforeApplyReplacement(IApplyFixesState state, Replacement r, ref string replacement)
			{
				// A replacement without a span gets no indentation appended.
				if (r.Span != null)
				{
					var ss = r.Span.GetSpan(state.edit.Snapshot);
					int len = (int)ss.Start;
					var s = ss.Snapshot.GetText();
					int L = len;
					// Walks left from the span start over spaces and tabs only. L stops at the
					// first other character or at 0. Example: "\n\t\tv.push_back" starting at 'v'
					// gives w = "\t\t".
					for (; L > 0; L--)
					{
						if (s[L - 1] != ' ' && s[L - 1] != '\t')
							break;
					}
					string w = s.Substring(L, len - L);
					replacement += w;
				}
				return base.OnBeforeApplyReplacement(state, r, ref replacement);
			}
		}
		#endregion
	}
}
