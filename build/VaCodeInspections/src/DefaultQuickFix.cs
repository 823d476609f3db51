using System;
using Microsoft.VisualStudio.Text;

namespace TelvoVan.VaCodeInspections
{
  using VaCodeInspections.IPC;

  /// <summary>
  /// The quick fix of a clang-tidy check that needs no treatment of its own, and the base of the checkers that post-process one.
  /// </summary>
  internal class DefaultQuickFix : QuickFixCT
  {
    public enum ExpandToModifiedSpanOptions
    {
      None,
      IgnoreStartExpanding  // keep the start of the trigger span, only grow its end
    }

    public DefaultQuickFix(QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot) {}

    /// <summary>Grows the trigger span to cover the text the replacements modify.</summary>
    protected void ExpandToModifiedSpan(ExpandToModifiedSpanOptions options)
    {
      foreach (IQuickFixAction action in Actions)
        foreach (Replacement r in action.Replacements)
        {
          int new_end = Math.Max(end, r.end);
          if (options != ExpandToModifiedSpanOptions.IgnoreStartExpanding && r.start < start)
            start = r.start;
          length = new_end - start;
        }
    }
  }
}
