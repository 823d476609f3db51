/*
 * Registers the performance-move-const-arg check with its two yes/no options, messages and a
 * minimum Visual Studio version of 2015. It also calls ExpandToModifiedSpan on the fix before the
 * default post-processing.
 */
using TelvoVan.VaCodeInspections.IPC;


namespace TelvoVan.VaCodeInspections
{
	[Check("performance-move-const-arg", "Calling std::move() when it is not needed", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	[YesNoCheckConfiguration("CheckTriviallyCopyableMove", "Detect trivially copyable types that do not have a move constructor", true)]
	[YesNoCheckConfiguration("CheckMoveToConstRef", "Detect std::move() passed as a const reference argument", true)]
	[MinimumVSVersion(2015)]
	[Messages("std::move() is not needed here", "Remove unneeded std::move()")]
	class QuickFix_Performance_Move_Const_Arg : DefaultQuickFix
	{
		public QuickFix_Performance_Move_Const_Arg(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
			: base(qfs, snapshot)
		{
		}

		#region PostprocessClangTidyData
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			// The range is adjusted first so the base post-processing sees the adjusted range;
			// None passes no extra expansion options.
			this.ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
			return base.PostprocessClangTidyData(qfs);
		}
		#endregion
	}
}
