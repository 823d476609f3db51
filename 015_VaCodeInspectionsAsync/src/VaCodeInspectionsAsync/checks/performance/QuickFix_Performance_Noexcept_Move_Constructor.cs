/*
 * Registers the performance-noexcept-move-constructor check in the VADefault and SafeCpp
 * hard-coded sets, with a minimum Visual Studio version of 2015. It calls ExpandToModifiedSpan
 * before the default post-processing.
 */
using TelvoVan.VaCodeInspections.IPC;


namespace TelvoVan.VaCodeInspections
{
	[Check("performance-noexcept-move-constructor", "Move constructor or assignment operator is not marked 'noexcept'", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault | HardcodedSets.SafeCpp)]
	[MinimumVSVersion(2015)]
	[Messages("Move constructor or assignment operator is not marked 'noexcept'", "Add 'noexcept' specifier")]
	class QuickFix_Performance_Noexcept_Move_Constructor : DefaultQuickFix
	{
		public QuickFix_Performance_Noexcept_Move_Constructor(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
			: base(qfs, snapshot)
		{
		}

		#region PostprocessClangTidyData
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			// Adjusted before the base call so the base works on the adjusted range; None passes
			// no extra options.
			this.ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
			return base.PostprocessClangTidyData(qfs);
		}
		#endregion
	}
}
