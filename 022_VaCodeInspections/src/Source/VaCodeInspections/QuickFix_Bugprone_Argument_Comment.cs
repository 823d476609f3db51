/*
 * Rewrites clang-tidy's bugprone-argument-comment messages into parameter-oriented wording and
 * widens the reported span before the shared post-processing runs. ChangeMessageText capitalises
 * both texts and rewrites them by which prefix the list text starts with, and
 * PostprocessClangTidyData grows the span with a character predicate before handing off to
 * DefaultQuickFix.
 */
using System;
using Microsoft.VisualStudio.Text;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    // Nine yes/no settings, each declared with default false, followed by the check binding at
    // HintUnderlined level in the BestPractices category.
    [YesNoCheckConfigurationAttribute("CommentBoolLiterals",
      "Add argument comments in the format /*ParameterName=*/ before the boolean literal argument", @default: false)]
    [YesNoCheckConfigurationAttribute("CommentCharacterLiterals",
      "Add argument comments in the format /*ParameterName=*/ before the character literal argument", @default: false)]
    [YesNoCheckConfigurationAttribute("CommentFloatLiterals",
      "Add argument comments in the format /*ParameterName=*/ before the float/double literal argument", @default: false)]
    [YesNoCheckConfigurationAttribute("CommentIntegerLiterals",
      "Add argument comments in the format /*ParameterName=*/ before the integer literal argument", @default: false)]
    [YesNoCheckConfigurationAttribute("CommentNullPtrs",
      "Add argument comments in the format /*ParameterName=*/ before the nullptr literal argument", @default: false)]
    [YesNoCheckConfigurationAttribute("CommentStringLiterals",
      "Add argument comments in the format /*ParameterName=*/ before the string literal argument", @default: false)]
    [YesNoCheckConfigurationAttribute("CommentUserDefinedLiterals",
      "Add argument comments in the format /*ParameterName=*/ before the user defined literal argument", @default: false)]
    [YesNoCheckConfigurationAttribute("IgnoreSingleArgument",
      "Ignore functions with a single argument", @default: false)]
    [YesNoCheckConfigurationAttribute("StrictMode",
      "Acknowledge leading and trailing underscores and case when comparing names", @default: false)]
    [CheckAttribute("bugprone-argument-comment", "Checks that argument comments match parameter names",
      level: QuickFixLevel.HintUnderlined, QuickFixCategory.BestPractices)]
    class QuickFix_Bugprone_Argument_Comment : DefaultQuickFix
    {
        // Passes the sketch and snapshot straight to DefaultQuickFix; this class keeps no state of
        // its own.
        public QuickFix_Bugprone_Argument_Comment(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        // Both strings are ref parameters, so the caller sees whatever is assigned at the end;
        // returning early on a null leaves both strings exactly as received.
        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            if (list == null)
                return;
            if (context == null)
                return;

            // The first character is upper-cased before the prefix tests below, so a message
            // starting "argument name" still matches "Argument name".
            string newlist = char.ToUpper(list[0]) + list.Substring(1);
            string newcontext = char.ToUpper(context[0]) + context.Substring(1);

            // The tests are ordinal and case-sensitive; a list text matching neither prefix still
            // comes back capitalised, with its context only capitalised.
            if (newlist.StartsWith("Argument name"))
            {
                // Change comment to match parameter for _x_.
                newcontext = "Change comment to " + newcontext.Substring(newcontext.IndexOf("match"));
            }
            else if (newlist.StartsWith("Argument comment"))
            {
                // String.Replace is case-sensitive, so both casings need their own call; e.g.
                // "Argument comment missing for literal argument 'x'" becomes "Parameter comment
                // missing for literal parameter 'x'".
                newlist = newlist.Replace("Argument", "Parameter");
                newlist = newlist.Replace("argument", "parameter");

                // Add parameter comment for _x_.
                newcontext = "Add parameter comment " + newcontext.Substring(newcontext.IndexOf("for"));
                // Runs after the fixed prefix is attached, so it only changes the lower-case
                // "argument" in the tail that was copied from the original context.
                newcontext = newcontext.Replace("argument", "parameter");
            }

            // The written-back values reach the caller through the ref parameters.
            list = newlist;
            context = newcontext;
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Captured by the lambda, so the flag persists across the per-character calls made
            // during one expansion.
            bool isClosingParenthesisFound = false;
            // Accepts characters up to and including the first ')' or ','; that delimiter is
            // itself accepted, and every character after it is rejected.
            Func<char, bool> expand_while = c =>
            {
                // Once a delimiter has been seen, every later character ends the expansion.
                if (isClosingParenthesisFound)
                    return false;
                // The comma stops the scan as well as ')', so expansion stays within a single
                // argument of the call.
                if (c == ')' || c == ',')
                    isClosingParenthesisFound = true;
                return true;
            };

            // The span is adjusted before the base post-processing, so the base works on the
            // widened range.
            QuickFixHelpers.ExpandBefore(this, qfs, expand_while);
            return base.PostprocessClangTidyData(qfs);
        }
    }
}
