using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace TelvoVan.VaCodeInspections {
    /// <summary>
    /// Various state that needs to be passed around when QuickFix
    /// are applied.
    /// </summary>
    public interface IApplyFixesState : IDisposable {
        /// <summary>
        /// Useful if the caller is in its own command processing and wants to intercept
        /// and cancel the processing before passing things on to the "standard" handler
        /// for Apply QuickFix.
        /// </summary>
        void Cancel();

        /// <summary>
        /// The text area where the QuickFix should be applied.
        /// </summary>
        ITextView textview { get; set; }

        /// <summary>
        /// alias for textview.TextBuffer
        /// </summary>
        ITextBuffer buffer { get; set; }

        /// <summary>
        /// We need a single IApplyFixesState for a batch to set this.
        /// This could be calculated from the state, but since it's needed over
        /// multiple actions... caching it here.
        /// </summary>
        ITextEdit edit { get; set; }

        int applied_fixes_counter { get; set; }

        List<string> includes { get; }

        Action<ITextSnapshot> position_cursor { get; set; }

        Dictionary<string, object> vars { get; }
    }
}
