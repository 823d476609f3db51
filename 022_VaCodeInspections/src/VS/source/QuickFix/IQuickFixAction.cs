using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Editor;

namespace TelvoVan.VaCodeInspections {
    /// <summary>
    /// This represents the details of a specific mechanism for ridding a line
    /// of its violation. For now, it just supports apply_fix but as we add other
    /// UI supports we be able to switch via this property.
    /// </summary>
    public interface IQuickFixAction {
        /// <summary>
        /// Used when singly applying a QuickFix from the UI.
        /// </summary>
        void Apply(ITextView textview);

        /// <summary>
        /// Used when applying many QuickFixes. This allows for preparation.
        /// </summary>
        void Apply(IApplyFixesState state);

        /// <summary> whether this action deals with the same replacement text </summary>
        bool WantToMerge(IQuickFixAction with, IApplyFixesState state);

        /// <summary> parent </summary>
        IQuickFix Fix { get; }

        /// <summary> fix message </summary>
        string Message { get; set; }

        List<Replacement> Replacements { get; }

        /// <summary>
        /// this replacements are supposed to be marge-able,
        /// meaning we're trying to obtain maximum amount of fixes <para/>
        ///
        /// initially, vars won't have spans -- we will request the replacement
        /// with the start and length supplied<para/>
        /// then, the ranges will be tracked and only the text will be requested
        /// (from init'd spans)
        /// and we also won't supply offset. This will manifiest in changed
        /// config.ParseInstanceIndex<para/>
        /// those replaces are decidedly unsafe: they change the code without
        /// getting into anything after the start+len. _new prefix because there's a chance
        /// we will introduce (hard readable) _old as well
        /// </summary>
        /// <value>The replacements new.</value>
        List<Replacement> Replacements_new { get; }

        int Replacements_new__token { get; }

        /// <summary>
        /// Given the necessary files are up to date, this is called to update an entire batch of things
        /// that will be suppressed at once.
        /// </summary>
        bool PostprocessClangTidyData(IPC.QuickFixActionSketch qfas);
    }
}
