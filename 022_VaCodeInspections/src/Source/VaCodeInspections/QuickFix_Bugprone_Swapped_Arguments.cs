/*
 * Shortens clang-tidy's bugprone-swapped-arguments message to its first clause and replaces the
 * action text with a fixed phrase. Before the shared post-processing, the span is widened to the
 * modified region.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Shown as an underlined hint rather than a suggestion; no MessagesAttribute is given, since
    /// the texts are rebuilt at runtime.
    /// </summary>
    [CheckAttribute("bugprone-swapped-arguments", "Find potentially swapped arguments by looking at implicit conversions",
      level: QuickFixLevel.HintUnderlined, QuickFixCategory.BestPractices)]
    class QuickFix_Bugprone_Swapped_Arguments : DefaultQuickFix
    {
        public QuickFix_Bugprone_Swapped_Arguments(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Only a null list text triggers the early return; the context is overwritten whatever it
        /// held.
        /// </summary>
        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            if (list == null)
                return;

            // Potentially swapped arguments: argument 1 (of type ATYPE) looks like a ABC; did you mean to swap the arguments? argument 2 looks like a XYZ.
            string newlist = char.ToUpper(list[0]) + list.Substring(1);
            // Everything from the first comma on is dropped, e.g. "Argument 1 (of type int) looks
            // like a width, argument 2 looks like a height" keeps only the part before the comma.
            if (newlist.StartsWith("Argument"))
                newlist = "Potentially swapped arguments: " + newlist.Substring(0, newlist.IndexOf(","));
            list = newlist;
            // Set even when the list did not start with "Argument", so every non-null message gets
            // the same action text.
            context = "Fix potentially swapped arguments";
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Widens the span to the modified region before the base post-processing.
            ExpandToModifiedSpan(ExpandToModifiedSpanOptions.None);
            return base.PostprocessClangTidyData(qfs);
        }
    }
}
