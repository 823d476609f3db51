/*
 * Registers readability-redundant-string-init and calls ExpandToModifiedSpan with no options
 * before the default post-processing.
 */
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
	[Check("readability-redundant-string-init", "Unnecessary string initialization", QuickFixLevel.HintUnderlined, QuickFixCategory.BestPractices)]
	[Messages("Unnecessary string initialization", "Remove unnecessary string initialization")]
	internal class QuickFix_Readability_Redundant_String_Init : DefaultQuickFix
	{
		public QuickFix_Readability_Redundant_String_Init(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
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
	}
}
