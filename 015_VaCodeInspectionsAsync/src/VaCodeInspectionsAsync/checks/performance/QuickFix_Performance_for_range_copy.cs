/*
 * Narrows the performance-for-range-copy fix to the loop variable declaration before the default
 * post-processing. The start widens back to just after '(' and the end forward to just before ':'.
 * Spaces and tabs are then trimmed from both ends, so "for (auto x : v)" yields "auto x".
 */
using System;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
	[Check("performance-for-range-copy", "Range-based loop variable can be a const reference", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	[MinimumVSVersion(2012)]
	[YesNoCheckConfiguration("WarnOnAllAutoCopies", "Warns on any use of auto as the type of the range-based for loop variable", false)]
	[Messages("Range-based loop variable can be a const reference", "Replace with const reference")]
	internal class QuickFix_Performance_For_Range_Copy : DefaultQuickFix
	{
		public QuickFix_Performance_For_Range_Copy(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
			: base(qfs, snapshot)
		{
		}

		#region PostprocessClangTidyData
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			QuickFixHelpers.ExpandBeginningUntil(this, qfs, c => c != '(');
			QuickFixHelpers.ExpandUntil(this, qfs, c => c != ':');
			QuickFixHelpers.TrimStart(this, qfs, " \t");
			QuickFixHelpers.TrimEnd(this, qfs, " \t");
			return base.PostprocessClangTidyData(qfs);
		}
		#endregion
	}
}
