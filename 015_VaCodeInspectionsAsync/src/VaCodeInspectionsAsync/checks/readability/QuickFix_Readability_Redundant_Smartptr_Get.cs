/*
 * Narrows the readability-redundant-smartptr-get fix so that it starts at the member access before
 * get(). For example, "p.get()" or "p->get()" becomes ".get()" or "->get()".
 */
using System;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
	[Check("readability-redundant-smartptr-get", "Redundant get() on smart pointer", QuickFixLevel.HintDimmed, QuickFixCategory.BestPractices)]
	[Messages("Redundant get() on smart pointer", "Remove redundant get()")]
	internal class QuickFix_Readability_Redundant_Smartptr_Get : DefaultQuickFix
	{
		public QuickFix_Readability_Redundant_Smartptr_Get(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
			: base(qfs, snapshot)
		{
		}

		#region PostprocessClangTidyData
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);

			if (QuickFixHelpers.IsTriggerRangeValid(this, qfs))
			{
				// Looks backward through the range for '.' and "->", and Max takes whichever comes
				// later. Start moves there and length shrinks by the same amount, so the end stays
				// fixed.
				int len = Math.Max(qfs.TextBuffer.LastIndexOf('.', end - 1, length), qfs.TextBuffer.LastIndexOf("->", end - 1, length));
				if (len != -1)
				{
					length = length - (len - start);
					start = len;
				}
			}
			return base.PostprocessClangTidyData(qfs);
		}
		#endregion
	}
}
