using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using TelvoVan.VaCodeInspections.ViewModels;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>Moves the editor to a fix, and applies the fixes of the Quick Fix list.</summary>
    internal static class QuickFixNavigator
    {
        /// <summary>
        /// Puts the caret at the fix's trigger span, in textView when the fix is in its buffer, else in the fix's file
        /// (opened if needed). enableCaretTracking(false) keeps the list from following that caret move.
        /// </summary>
        public static void Goto(IQuickFix fix, ITextView textView = null, BufferListener listener = null, Action<bool> enableCaretTracking = null)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (fix?.TriggerSpan == null)
                return;
            if (textView == null || textView.TextBuffer != fix.TriggerSpan.TextBuffer)
                textView = OpenView(fix.Filename) ?? textView;
            if (textView == null || textView.TextBuffer != fix.TriggerSpan.TextBuffer)
                return;
            SnapshotSpan span = fix.TriggerSpan.GetSpan(textView.TextSnapshot);
            enableCaretTracking?.Invoke(false);
            try
            {
                textView.Caret.MoveTo(span.Start);
                textView.Selection.Select(span, false);
                textView.ViewScroller.EnsureSpanVisible(span, EnsureSpanVisibleOptions.AlwaysCenter);
                (textView as IWpfTextView)?.VisualElement.Focus();
            }
            finally
            {
                enableCaretTracking?.Invoke(true);
            }
        }

        /// <summary>Applies the first action of each fix (items: QuickFixViewModels or IQuickFixes), one edit per buffer.</summary>
        public static void ApplyFixes(IEnumerable items, ITextView textView = null, BufferListener listener = null)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            var fixes = items.Cast<object>().Select(i => (i as QuickFixViewModel)?.Fix ?? i as IQuickFix)
                .Where(f => f != null && f.CanFix && f.Actions.Count > 0 && f.TriggerSpan != null).ToList();
            foreach (var byBuffer in fixes.GroupBy(f => f.TriggerSpan.TextBuffer))
            {
                ITextView view = textView != null && textView.TextBuffer == byBuffer.Key ? textView : null;
                using (var state = new QuickFixActionCT.ApplyFixesState(view, byBuffer.Key))
                {
                    var applied = new List<IQuickFixAction>();
                    foreach (IQuickFix fix in byBuffer)
                    {
                        IQuickFixAction action = fix.Actions[0];
                        if (applied.Any(a => a.WantToMerge(action, state)))
                            continue;
                        action.Apply(state);
                        applied.Add(action);
                    }
                }
            }
        }

        private static IWpfTextView OpenView(string file)
        {
            if (string.IsNullOrEmpty(file))
                return null;
            VsShellUtilities.OpenDocument(ServiceProvider.GlobalProvider, file, Guid.Empty, out _, out _, out _, out IVsTextView vsView);
            return vsView == null ? null : VaCodeInspectionsPackage.EditorAdaptersFactoryService?.GetWpfTextView(vsView);
        }
    }
}
