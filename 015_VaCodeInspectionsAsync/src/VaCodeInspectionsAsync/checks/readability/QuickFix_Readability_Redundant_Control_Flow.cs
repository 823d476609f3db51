/*
 * Rewrites the readability-redundant-control-flow messages and widens the removal to the whole
 * statement with its surrounding spaces.
 */
using System;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
	[Check("readability-redundant-control-flow", "Redundant 'return' or 'continue' statement", QuickFixLevel.HintDimmed, QuickFixCategory.BestPractices)]
	internal class QuickFix_Readability_Redundant_Control_Flow : DefaultQuickFix
	{
		public QuickFix_Readability_Redundant_Control_Flow(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
			: base(qfs, snapshot)
		{
		}

		#region ChangeMessageText
		protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
		{
			// Example: "redundant return statement ..." splits into words, and copy[1] = "return"
			// gives "Redundant 'return' statement". Messages of two words or fewer keep their
			// original text.
			var copy = list.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

			if (copy.Length > 2)
				list = "Redundant '" + copy[1] + "' statement";
			context = "Remove redundant statement";
		}
		#endregion

		#region PostprocessClangTidyData
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			QuickFixHelpers.ExpandToWholeIdentifier(this, qfs);

			QuickFixHelpers.ExpandEndingSpaces(this, qfs);

			// Only a single-replacement fix gets its start widened back over spaces and tabs and
			// its trailing spaces and tabs trimmed.
			if (Actions.Count == 1 && Actions[0].Replacements.Count == 1)
			{
				QuickFixHelpers.ExpandBeginningUntil(Actions[0].Replacements[0], qfs, c => " \t".IndexOf(c) != -1);
				QuickFixHelpers.TrimEnd(Actions[0].Replacements[0], qfs, " \t");
			}

			return base.PostprocessClangTidyData(qfs);
		}
		#endregion
	}
}
