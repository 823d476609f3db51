/*
 * Registers readability-magic-numbers with its accept and ignore options and widens the flagged
 * range toward the start of the number literal before the default post-processing.
 */
using System;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
	[Check("readability-magic-numbers", "Detect magic numbers", QuickFixLevel.HintDimmed, QuickFixCategory.BestPractices, null, true, HardcodedSets.VADefault)]
	[YesNoCheckConfiguration("IgnorePowersOf2IntegerValues", "Accept all powers-of-two integer values without warning", false)]
	[TextCheckConfiguration("IgnoredFloatingPointValues", "Semicolon-separated list of magic positive floating point values that will be accepted without a warning", "1.0;100.0;")]
	[YesNoCheckConfiguration("IgnoreTypeAliases", "Accept magic numbers in typedef or using declarations", false)]
	[YesNoCheckConfiguration("IgnoreUserDefinedLiterals", "Accept magic numbers in user-defined literals", false)]
	[TextCheckConfiguration("IgnoredIntegerValues", "Semicolon-separated list of magic positive integers that will be accepted without a warning", "1;2;3;4;")]
	[YesNoCheckConfiguration("IgnoreAllFloatingPointValues", "Accept all floating point values without warning", false)]
	[YesNoCheckConfiguration("IgnoreBitFieldsWidths", "Accept magic numbers as bit field widths without warning", true)]
	internal class QuickFix_Readability_Magic_Numbers : DefaultQuickFix
	{
		public QuickFix_Readability_Magic_Numbers(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot)
			: base(qfs, snapshot)
		{
		}

		#region PostprocessClangTidyData
		protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
		{
			bool isEndOfNumberFound = false;

			// cond returns true for each character that can be part of a literal. That means
			// digits, '.', the digit separator '\'', hex digits a–f and the suffix letters z, u,
			// l, in either case. The first other character also returns true but sets the flag,
			// and every later call returns false. Example: '5', '.', '1', '-' give true four
			// times, then false. The flag lives in this closure, so each call of this method
			// starts fresh.
			Func<char, bool> cond = (c) =>
			{
				if (isEndOfNumberFound)
					return false;

				switch (c)
				{
					case '0': case '1': case '2': case '3': case '4': case '5': case '6': case '7': case '8': case '9': case '.': case '\'':
					case 'z': case 'u': case 'f': case 'l': case 'a': case 'b': case 'c': case 'd': case 'e': 
					case 'Z': case 'U': case 'F': case 'L': case 'A': case 'B': case 'C': case 'D': case 'E':
						break;

					default:
						isEndOfNumberFound = true;
						break;
				}

				return true;
			};

			QuickFixHelpers.ExpandBefore(this, qfs, cond);

			return base.PostprocessClangTidyData(qfs);
		}
		#endregion
	}
}
