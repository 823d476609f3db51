/*
 * Rewrites the warning and action texts of performance-unnecessary-copy-initialization according
 * to what the fix does.
 */
using System;
using System.Linq;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
	[Check("performance-unnecessary-copy-initialization", "Local variable can be a const reference", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	[InvertedYesNoCheckConfiguration("VA.DontRemove", "Allow removing unused variable", false)]
	class QuickFix_Performance_Unnecessary_Copy_Initialization : DefaultQuickFix
	{
		public QuickFix_Performance_Unnecessary_Copy_Initialization(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
			: base(qfs, snapshot)
		{
		}

		#region ChangeMessageText
		protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
		{
			string fixit = qfs?.Actions?.FirstOrDefault()?.Replacements?.FirstOrDefault()?.Text;
			string word;
			// A missing or empty first replacement text means the fix deletes the variable, so the
			// wording changes to removal.
			if (string.IsNullOrEmpty(fixit))
			{
				word = "is unused and can be removed";
				context = "Remove unused";
			}
			else
			{
				word = "can be a constant reference";
				context = "Change to const reference";
			}
			// The variable name is taken from the first quoted part of clang-tidy's message.
			// Example: "local copy 'x' of ..." gives copy[1] = "x". A message with no quote gives
			// a generic wording.
			var copy = list.Split('\'');
			if (copy.Length > 1)
				list = "Local variable '" + copy[1] + "' " + word;
			else
				list = "Local variable " + word;
		}
		#endregion
	}
}
