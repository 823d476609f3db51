using System.Collections.Generic;
using Microsoft.VisualStudio.Text;

namespace TelvoVan.VaCodeInspections.Interop
{
    /// <summary>
    /// A single replacement in a quickfix.
    /// </summary>
    public class Replacement {
        public ITrackingSpan Span;
        public string Text = string.Empty;
    }

    /// <summary>
    /// A single quickfix action, which may contain multiple replacements.
    /// </summary>
    public class QuickFixAction {
        public string Message  = string.Empty;
        public List<Replacement> Replacements = new List<Replacement>();
    }
    
    /// <summary>
    /// A complete quickfix.
    /// </summary>
    public class QuickFix
    {
        public ITrackingSpan TriggerSpan;
        public string CheckName = string.Empty;
        public string Tooltip = string.Empty;
        public List<QuickFixAction> Actions = new List<QuickFixAction>();
        public bool Valid = true; 
    }

    /// <summary>
    /// Complete results of a parse and run of VA Code Inspections.
    /// </summary>
    public class ParseResults
    {
        public ITextSnapshot Snapshot;
        public List<QuickFix> Fixes;
        public List<string> ProfileData;

        public ParseResults()
        {
            Snapshot = null;
            Fixes = new List<QuickFix>();
            ProfileData = new List<string>();
        }
    }
}
