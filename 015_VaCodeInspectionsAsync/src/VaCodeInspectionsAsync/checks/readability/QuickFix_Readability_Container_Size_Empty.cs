/*
 * Rewrites the readability-container-size-empty messages and narrows the fix range to the "size"
 * token of a ".size()" or "->size()" call.
 */
using System;
using System.Text.RegularExpressions;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    [Check("readability-container-size-empty", "Check emptiness with empty() instead of size()", QuickFixLevel.HintDimmed, QuickFixCategory.BestPractices)]
	class QuickFix_Readability_Container_Size_Empty : DefaultQuickFix
	{
		public QuickFix_Readability_Container_Size_Empty(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
			: base(qfs, snapshot)
		{
		}

		#region ChangeMessageText
		protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
		{
			string pattern = "instead of ";
            string convert = "Check emptiness with empty()";
			int i = list.IndexOf(pattern);
			if (i != -1)
			{
				// Switches on everything after "instead of ". Example: "... instead of 'size'"
				// becomes "Check emptiness with empty() instead of size()". Any unknown tail gives
				// the short wording.
				switch (list.Substring(i + pattern.Length))
				{
					case "'size'": list = convert + " instead of size()"; break;
					case "comparing to an empty object": list = convert + " instead of comparison to empty object"; break;
					default: list = convert; break;
				}
			}
			else
				list = convert;

			context = "Convert to empty()";
		}
		#endregion

		#region PostprocessClangTidyData
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);

			// Searched after ExpandToModifiedSpan. If no size() call is found, the expanded range
			// is left as it is.
			var r = QuickFixHelpers.MatchRegex(this, qfs, match_size.Value);
			if (r != null)
				set_range(r);

			return base.PostprocessClangTidyData(qfs);
		}
		#endregion


		/// <summary>
		/// The lookbehind and lookahead make the match only the word size, with spaces or tabs
		/// allowed after the '.' or "-&gt;" and inside the empty parentheses.
		/// </summary>
		protected static readonly Lazy<Regex> match_size = new Lazy<Regex>(() => new Regex(@"(?<=(\.|->)[ \t]*)size(?=[ \t]*\([ \t]*\))", RegexOptions.ExplicitCapture | RegexOptions.Compiled));
	}
}
