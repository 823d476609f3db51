/*
 * Holds the disposable, cancellable state for applying fixes: target view, buffer and open edit, a
 * count of applied fixes, collected includes, a cursor-positioning callback and a free-form
 * variable map.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace TelvoVan.VaCodeInspections
{
    public interface IApplyFixesState : IDisposable
    {
        void Cancel();

        ITextView textview { get; set; }
        ITextBuffer buffer { get; set; }
        ITextEdit edit { get; set; }
        int applied_fixes_counter { get; set; }
        List<string> includes { get; }
        Action<ITextSnapshot> position_cursor { get; set; }
        Dictionary<string, object> vars { get; }
    }
}
