/*
 * Rewrites misc-include-cleaner messages and hides missing-include reports unless that setting is
 * enabled. ChangeMessageText turns unused-include reports into a "Remove ..." action and prefixes
 * other reports with "Warning: ". PostprocessClangTidyData reads the option from the checker
 * options, runs the base, then can reject the finding.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// MissingIncludes is off by default, IgnoreHeaders defaults to an empty text, and
    /// DeduplicateFindings is on.
    /// </summary>
    [YesNoCheckConfigurationAttribute("MissingIncludes", "Check missing includes", @default: false)]
    [TextCheckConfigurationAttribute("IgnoreHeaders", "Semicolon-separated list of regexes to disable insertion/removal of header files that match this regex as a suffix", "")]
    [YesNoCheckConfigurationAttribute("DeduplicateFindings", "Deduplicate findings for the same symbol", @default: true)]
    [CheckAttribute("misc-include-cleaner", "Check for unused and missing includes",
        level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    class QuickFix_Misc_Include_Cleaner : DefaultQuickFix
    {
        public QuickFix_Misc_Include_Cleaner(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Returns early, leaving both ref strings as they were, if either is null.
        /// </summary>
        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            if (list == null)
                return;
            if (context == null)
                return;

            string newlist = list;
            string newcontext = context;

            // The prefix tests are case-sensitive and run on the untouched text, so only
            // lower-case "included" and "no" starts are rewritten.
            if (newlist.StartsWith("included"))
            {
                newlist = char.ToUpper(list[0]) + list.Substring(1);
                // Keeps the context only up to its first " is"; e.g. "foo.h is not used" gives
                // "Remove foo.h".
                newcontext = "Remove " + context.Substring(0, context.IndexOf(" is"));
            }
            else if (newlist.StartsWith("no"))
            {
                // Both texts get the prefix; a message matching neither branch comes back
                // unchanged.
                newlist = "Warning: " + list;
                newcontext = "Warning: " + context;
            }

            list = newlist;
            context = newcontext;
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // The option is looked up under the "VA."-prefixed key first and then under the plain
            // key.
            string missing_includes_enabled = "0";
            if (!qfs.parent.data.checker_options.TryGetValue("misc-include-cleaner.VA.MissingIncludes", out missing_includes_enabled))
                qfs.parent.data.checker_options.TryGetValue("misc-include-cleaner.MissingIncludes", out missing_includes_enabled); // should not be needed but for headers we dont get VA. every time

            // The base runs first, and the filter below can only turn an accepted finding into a
            // rejected one.
            bool ret = base.PostprocessClangTidyData(qfs);

            if (ret)
            {
                // A blank or null option value counts as disabled, the same as "0".
                if (string.IsNullOrWhiteSpace(missing_includes_enabled) || missing_includes_enabled == "0")
                {
                    // Only the first action is checked; a message starting "no header providing"
                    // and ending "is directly included" marks a missing-include report, which is
                    // dropped by returning false.
                    if (qfs?.Actions != null && qfs.Actions.Count > 0 && qfs.Actions[0].Message.StartsWith("no header providing")
                        && qfs.Actions[0].Message.EndsWith("is directly included"))
                        ret = false; // do not show the warning is missing includes reporting is turned off. also do not show for headers
                }
            }


            return ret;
        }
    };
}
