/*
 * Hooks the modernize-raw-string-literal clang-tidy check into the quick fix framework, with its
 * list and context messages, a yes/no option for shorter literals and Visual Studio 2013 as the
 * minimum version.
 */
using System;
using TelvoVan.VaCodeInspections.IPC;
using VAOpsWinNet.IPC;
using Microsoft.VisualStudio.Text;
using MinimumVSVersionAttribute = VAOpsWinNet.MinimumVSVersionAttribute;

namespace TelvoVan.VaCodeInspections {
	[Check("modernize-raw-string-literal", "Escaped string literal can be written as raw string literal", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
	[Messages("Escaped string literal can be written as raw string literal", "Convert to raw string literal")]
	[YesNoCheckConfiguration("ReplaceShorterLiterals", "Use raw string literal even if escaped string is shorter", false)]
	[MinimumVSVersion(2013)]
	class QuickFix_Modernize_Raw_String_Literal : DefaultQuickFix {

		public QuickFix_Modernize_Raw_String_Literal(QuickFixSketch qfs, ITextSnapshot snapshot)
			: base(qfs, snapshot) {
		}

		protected override bool PostprocessClangTidyData(QuickFixSketch qfs) {
			// The fix span is widened to the modified text first, then the base post-processing
			// runs and its return value is passed straight back.
			ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
			return base.PostprocessClangTidyData(qfs);
		}
	}
}
