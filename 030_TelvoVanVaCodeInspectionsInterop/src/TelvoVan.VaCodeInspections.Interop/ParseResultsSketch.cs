/*
 * Models parse results as mutable object trees: a result holds quick fixes and profile lines, each
 * fix holds actions, and each action holds replacements. Every list starts empty, so callers can
 * append without null checks.
 */
using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections.Interop
{
    public class ParseResultsSketch
    {
        public List<QuickFixSketch> Fixes = new List<QuickFixSketch>();
        public List<string> ProfileData = new List<string>();
    }

    public class QuickFixSketch
    {
        public string CheckName = string.Empty;
        public string Tooltip = string.Empty;
        public List<QuickFixActionSketch> Actions = new List<QuickFixActionSketch>();
        /// <summary>
        /// Fixes start valid; pendingTriggerSpan stays null until a span is assigned.
        /// </summary>
        public bool Valid = true;
        public TrackingSpanData pendingTriggerSpan;
    }

    public class TrackingSpanData
    {
        public int start;
        public int length;
        public int mode;

        public TrackingSpanData(int start, int length, int mode)
        {
            this.start = start;
            this.length = length;
            this.mode = mode;
        }
    }

    public class QuickFixActionSketch
    {
        public string Message = string.Empty;
        public List<ReplacementSketch> Replacements = new List<ReplacementSketch>();
    }
}
