/*
 * Tidies clang-tidy's replacement text for readability-else-after-return before each replacement
 * is applied.
 */
using System;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
	[Check("readability-else-after-return", "Unnecessary use of else after early exit", QuickFixLevel.HintDimmed, QuickFixCategory.BestPractices)]
	[Messages("Unnecessary use of else after early exit", "Remove else after early exit")]
	internal class QuickFix_Readability_Else_After_Return : DefaultQuickFix
	{
		public QuickFix_Readability_Else_After_Return(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
			: base(qfs, snapshot)
		{
		}

		#region CreateQuickFixAction
		protected override IQuickFixAction CreateQuickFixAction(QuickFixActionSketch qfas, QuickFixCT qf)
		{
			return new QuickFixAction_Readability_Else_After_Return(qfas, qf);
		}


		class QuickFixAction_Readability_Else_After_Return : QuickFixActionCT
		{
			public QuickFixAction_Readability_Else_After_Return(QuickFixActionSketch qfas, QuickFixCT qf)
				: base(qfas, qf)
			{
			}

			protected override bool OnBeforeApplyReplacement(IApplyFixesState state, Replacement r, ref string replacement)
			{
				// The text is trimmed at both ends, then each "\n\n" pair becomes one newline so
				// removing the else adds no blank lines. The Replace is one pass, so three
				// newlines in a row become two, and "\r\n\r\n" is not matched.
				replacement = replacement.Trim();
				replacement = replacement.Replace("\n\n","\n");
				return base.OnBeforeApplyReplacement(state, r, ref replacement);
			}
		}
		#endregion
	}
}
