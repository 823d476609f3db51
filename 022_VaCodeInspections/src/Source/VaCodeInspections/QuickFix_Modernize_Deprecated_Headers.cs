/*
 * Rebuilds modernize-deprecated-headers messages from the quoted header names in clang-tidy's
 * text, and widens the span to cover the whole header name including its ".h" ending. Messages
 * with an unexpected number of quoted parts keep their original wording.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using System;
using System.Text.RegularExpressions;
using TelvoVan.VaCodeInspections.IPC;
using static TelvoVan.VaCodeInspections.IPC.Global;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// Suggestion level under BestPractices; no MessagesAttribute, since the texts are built from
    /// the reported header names.
    /// </summary>
    [CheckAttribute("modernize-deprecated-headers", "Include of deprecated header file can be replaced or removed",
      level: QuickFixLevel.Suggestion, QuickFixCategory.BestPractices)]
    class QuickFix_Modernize_Deprecated_Headers : DefaultQuickFix
    {
        /// <summary>
        /// Matches ".h" immediately followed by '&gt;' or '"', i.e. the end of an include name.
        /// </summary>
        internal static readonly Lazy<Regex> match_h_extension = new Lazy<Regex>(() => new Regex(@"\.h[>""]", RegexOptions.ExplicitCapture | RegexOptions.Compiled));

        public QuickFix_Modernize_Deprecated_Headers(QuickFixSketch qfs, ITextSnapshot snapshot)
          : base(qfs, snapshot)
        {
        }

        /// <summary>
        /// Splits the message on single quotes, so the quoted names land at odd indexes.
        /// </summary>
        protected override void ChangeMessageText(ref string list, ref string context, QuickFixSketch qfs)
        {
            // disable clang-tidy message cleanup This message gets butchered due to the `.h` and `>`
            if (list.IndexOf("consider using") != -1)
            {
                var words = list.Split('\'');
                // Five parts means exactly two quoted names, e.g. "... header 'stdio.h'; consider
                // using 'cstdio' instead" gives words[1] "stdio.h" and words[3] "cstdio".
                if (words.Length == 5)
                {
                    var include_deprecated = words[1];
                    var include_replaced = words[3];
                    list = $@"Inclusion of deprecated header file '{include_deprecated}' can be replaced with '{include_replaced}'";
                    context = $@"Replace with '{include_replaced}'";
                }
            }
            else if (list.IndexOf("consider removing") != -1)
            {
                var words = list.Split('\'');
                // Three parts means exactly one quoted name, which is the header to drop.
                if (words.Length == 3)
                {
                    var include_removed = words[1];
                    list = $@"Remove deprecated header file '{include_removed}'";
                    context = $@"Remove header '{include_removed}'";
                }
            }
        }

        protected override bool PostprocessClangTidyData(QuickFixSketch qfs)
        {
            // Widens to the whole identifier first, then extends to the ".h" plus closing
            // delimiter, so the span covers the full header name.
            QuickFixHelpers.ExpandToWholeIdentifier(this, qfs);
            QuickFixHelpers.ExpandToRegex(this, qfs, match_h_extension.Value);

            return base.PostprocessClangTidyData(qfs);
        }
    }
}
