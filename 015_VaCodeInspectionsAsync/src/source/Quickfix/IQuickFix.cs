using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;

namespace TelvoVan.VaCodeInspections
{
    public interface IQuickFix : IRange
    {
        void RecreateSpans(ITextSnapshot snapshot, bool recursive = true, bool force = false);

        bool HasSpans(bool recursive = true);

        string CheckName { get; }
        string Tooltip { get; }
        List<IQuickFixAction> Actions { get; }
        ITextSnapshot snapshot { get; }
        ITrackingSpan TriggerSpan { get; }
        int TriggerLine { get; set; }
        string Filename { get; }
        SpanTrackingMode mode { get; }
        Guid guid { get; }
        bool Valid { get; set; }

        CursorActions CursorAction // where should the cursor be moved after the fix has applied
        {
            get;
        }

        bool CanFix { get; }
    }

    // where should the cursor be moved after the fix has applied
    public enum CursorActions
    {
        none = 0,
        to_the_left = 1,
    }

}
