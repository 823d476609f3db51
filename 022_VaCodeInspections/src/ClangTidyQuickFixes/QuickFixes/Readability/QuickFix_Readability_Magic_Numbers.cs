/*
 * Registers the readability-magic-numbers check as a dimmed hint. It has a list of text and yes/no
 * options that set which literals are accepted, and it asks for the replacements sketch to be
 * passed. Post-processing hands ExpandBefore a stateful character predicate built around
 * numeric-literal characters, then defers to the base.
 */
using System;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
  [TextCheckConfiguration("IgnoredFloatingPointValues", "Semicolon-separated list of magic positive floating point values that will be accepted without a warning", "1.0;100.0;")]
  [TextCheckConfiguration("IgnoredIntegerValues", "Semicolon-separated list of magic positive integers that will be accepted without a warning", "1;2;3;4;")]
  [YesNoCheckConfiguration("IgnoreAllFloatingPointValues", "Accept all floating point values without warning", false)]
  [YesNoCheckConfiguration("IgnorePowersOf2IntegerValues", "Accept all powers-of-two integer values without warning", false)]
  [YesNoCheckConfiguration("IgnoreBitFieldsWidths", "Accept magic numbers as bit field widths without warning", true)]
  [YesNoCheckConfiguration("IgnoreTypeAliases", "Accept magic numbers in typedef or using declarations", false)]
  [YesNoCheckConfiguration("IgnoreUserDefinedLiterals", "Accept magic numbers in user-defined literals", false)]
  [Check("readability-magic-numbers", "Detect magic numbers", DefaultSet = HardcodedSets.VADefault,
  Level = QuickFixLevel.HintDimmed, Category = QuickFixCategory.BestPractices, PassReplacementsSketch = true)]
  class QuickFix_Readability_Magic_Numbers : DefaultQuickFix
  {
    public QuickFix_Readability_Magic_Numbers(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot) : base(qfs, snapshot)
    {
    }

    protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
    {
      bool isEndOfNumberFound = false;
      // The lambda captures isEndOfNumberFound, so every call shares that flag. A new predicate is
      // built for each post-processing run, so state never carries over between runs.
      Func<char, bool> func = (char c) => 
      {
        if (isEndOfNumberFound)
        {
          return false;
        }
        bool result;
        // Accepted characters are the digits, the apostrophe digit separator, the decimal point,
        // the hex letters A-F, and the letters u, l and z, all in either case.
        switch(c)
        {
          case '\'':
          case '.':
          case '0':
          case '1':
          case '2':
          case '3':
          case '4':
          case '5':
          case '6':
          case '7':
          case '8':
          case '9':
          case 'A':
          case 'B':
          case 'C':
          case 'D':
          case 'E':
          case 'F':
          case 'U':
          case 'L':
          case 'Z':
          case 'a':
          case 'b':
          case 'c':
          case 'd':
          case 'e':
          case 'f':
          case 'u':
          case 'l':
          case 'z':
            result = true;
            break;
          default:
            result = false;
            break;
        }
        if (!result && !isEndOfNumberFound)
        {
          isEndOfNumberFound = true;
        }
        // Every call returns true until the flag is set, including the call that sets it. For
        // example, if the characters '5', '.', ' ', 'x' arrive in that order, the calls return
        // true, true, true and then false.
        return true;
      };
      QuickFixHelpers.ExpandBefore(this, qfs, func);

      return base.PostprocessClangTidyData(qfs);
    }
  }
}
