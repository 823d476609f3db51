/*
 * Declares the bugprone-bool-pointer-implicit-conversion check with its list and context messages
 * at Suggestion level; the post-processing override only delegates to DefaultQuickFix, so the
 * reported span is not adjusted here.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Newtonsoft.Json.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Runtime.Remoting.Messaging;
using System.Security.Policy;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// The first message is the list text and the second the action text; the check runs at
    /// Suggestion level in BestPractices.
    /// </summary>
    [MessagesAttribute("Find potentially unintended bool pointer instead of bool in if statement",
        "Change if condition to use bool value instead of pointer to bool")]
    [CheckAttribute("bugprone-bool-pointer-implicit-conversion", "Find potentially unintended bool pointer instead of bool in if statement",
      level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    class QuickFix_Bugprone_Bool_Pointer_Implicit_Conversion : DefaultQuickFix
    {
        public QuickFix_Bugprone_Bool_Pointer_Implicit_Conversion(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Makes no change to the span before calling the base post-processing.
        /// </summary>
        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            return base.PostprocessClangTidyData(qfs);
        }
    }
}
