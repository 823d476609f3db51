/*
 * Registers the readability-uniqueptr-delete-release check as a suggestion in the VADefault set,
 * with its own message and action text.
 */
using System;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections
{
  [Check("readability-uniqueptr-delete-release", "Reset unique_ptr with '= nullptr' instead of 'delete p.release()'",
    DefaultSet=HardcodedSets.VADefault, Level = QuickFixLevel.Suggestion, Category = QuickFixCategory.BestPractices)]
  [Messages("Reset unique_ptr with '= nullptr' instead of 'delete p.release()'", "Convert to '= nullptr'")]
  class QuickFix_Readability_Uniqueptr_Delete_Release : DefaultQuickFix
  {
    /// <summary>
    /// There are no overrides, so range handling, messages and actions all come from
    /// DefaultQuickFix.
    /// </summary>
    public QuickFix_Readability_Uniqueptr_Delete_Release(QuickFixSketch qfs, Microsoft.VisualStudio.Text.ITextSnapshot snapshot) : base(qfs, snapshot)
    {
    }
  }
}
