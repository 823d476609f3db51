/*
 * Narrows the readability-redundant-string-cstr fix so it begins at the member access before
 * c_str() or data(). "s.c_str()" is cut to ".c_str()" while the end stays fixed.
 */
using System;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
	[Check("readability-redundant-string-cstr", "Redundant call to c_str() or data() on string", QuickFixLevel.HintUnderlined, QuickFixCategory.BestPractices)]
	[Messages("Redundant call to c_str() or data() on string", "Remove redundant call to c_str() or data()")]
	class QuickFix_Readability_Redundant_String_Cstr : DefaultQuickFix
	{
		public QuickFix_Readability_Redundant_String_Cstr(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
			: base(qfs, snapshot)
		{
		}

		#region PostprocessClangTidyData
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);

			if (QuickFixHelpers.IsTriggerRangeValid(this, qfs))
			{
				// Later of the last '.' and last "->" inside the range; -1 from both keeps the
				// range unchanged.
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
