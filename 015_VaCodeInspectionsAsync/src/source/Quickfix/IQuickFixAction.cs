/*
 * Describes one applicable fix: its message and replacements, applying it to a view or within
 * shared apply state, post-processing clang-tidy data and deciding whether to merge with another
 * action.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
    public interface IQuickFixAction
    {
        IQuickFix Fix { get; }
        string Message { get; set; }
        List<Replacement> Replacements { get; }
        List<Replacement> Replacements_new { get; }
        int Replacements_new__token { get; }

        void Apply(ITextView textview);
        void Apply(IApplyFixesState state);
        bool PostprocessClangTidyData(QuickFixActionSketch qfas);
        bool WantToMerge(IQuickFixAction with, IApplyFixesState state);
    }
}
