/*
 * Registers the readability-uniqueptr-delete-release check in the VADefault set with its message
 * texts; the class adds no logic of its own, so all behaviour comes from DefaultQuickFix.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using System;

namespace TelvoVan.VaCodeInspections {
    [CheckAttribute("readability-uniqueptr-delete-release", "Reset unique_ptr with '= nullptr' instead of 'delete p.release()'", QuickFixLevel.Suggestion, QuickFixCategory.BestPractices, null, false, HardcodedSets.VADefault)]
    [Messages("Reset unique_ptr with '= nullptr' instead of 'delete p.release()'", "Convert to '= nullptr'")]
    class QuickFix_Readability_Uniqueptr_Delete_Release : DefaultQuickFix {        
        public QuickFix_Readability_Uniqueptr_Delete_Release(IPC.QuickFixSketch qfs, ITextSnapshot snapshot) : base(qfs, snapshot) { }      
    }

}
