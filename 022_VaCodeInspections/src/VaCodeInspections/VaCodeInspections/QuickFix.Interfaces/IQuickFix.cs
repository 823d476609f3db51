using Microsoft.VisualStudio.Text;

using System;
using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections {
    /// <summary>
    ///  New approach to suppressions. That's what use to be called a QuickFix.
    /// </summary>
    public interface IQuickFix : IRange {
        // Creates a list of new spans from the tracking spans and calculates the start and length of every span.
        void RecreateSpans(ITextSnapshot snapshot,
                           // create tracking spans in child QuickFix structures
                           bool recursive = true,
                           // even if tracking spans are already created
                           bool force = false);

        // true if this and/or child QuickFixes have valid spans
        bool HasSpans(bool recursive = true);

        // "$Checker$.$Diagnostic$"
        string CheckName { get; }
        string Tooltip { get; }

        List<IQuickFixAction> Actions { get; }
        ITextSnapshot snapshot { get; }
        ITrackingSpan TriggerSpan { get; }
        int TriggerLine { get; set; }

        string Filename { get; }
        SpanTrackingMode mode { get; }

        Guid guid { get; }

        // false when the fix is out of date with respect to it's file
        bool Valid { get; set; }

        CursorActions CursorAction { get; }
        bool CanFix { get; }
    }
}
