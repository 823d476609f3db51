/*
 * Exposes a parse result: the text snapshot it belongs to, two lists of quick fixes (current file
 * and all), and an info object.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace TelvoVan.VaCodeInspections {
    public interface IParseResults {
        ITextSnapshot Snapshot { get; }

        List<IQuickFix> CurrentFileFixes { get; }
        List<IQuickFix> AllFixes { get; }

        IPC.ParseResultsInfo info { get; }
    }
}
