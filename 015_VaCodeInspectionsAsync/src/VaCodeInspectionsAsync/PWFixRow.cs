/*
 * Wraps one result row from the PW server as a quick-fix entry with no actions, copying its fields
 * and deriving a stable GUID from the row id. The tracking span is built later: RecreateSpans must
 * receive a snapshot before HasSpans returns true.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using static TelvoVan.VaCodeInspections.IPC.Messages.PWServer.GetResults;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// PW 結果之「修復」檢查列。
    /// Actions 為空、CursorAction=none。
    /// </summary>
    internal sealed class PWFixRow : IQuickFix, IRange
    {
        public int Id { get; }
        public int ProjectItemId { get; }
        public string ProjectName { get; }
        public List<IQuickFixAction> Actions { get; } = new List<IQuickFixAction>();

        public PWFixRow(ResultRowDto dto)
        {
            Id            = dto.Id;
            ProjectItemId = dto.ProjectItemId;
            ProjectName   = dto.ProjectName ?? "";
            CheckName     = dto.CheckName ?? "";
            Tooltip       = dto.Tooltip ?? "";
            Filename      = ParseResultsCT.NormalizePath(dto.FilePath ?? "");
            TriggerLine   = dto.TriggerLine;
            // Missing span start or length becomes 0.
            start         = dto.TriggerSpanStart.GetValueOrDefault();
            length        = dto.TriggerSpanLength.GetValueOrDefault();
            // The raw integer is cast straight to the enum, so a missing mode becomes 0.
            mode          = (SpanTrackingMode)(dto.TriggerSpanMode.GetValueOrDefault());
            CanFix        = dto.HasFix;
            Valid         = dto.Valid;
            guid          = DeterministicGuid(dto.Id);
        }

        public int start { get; set; }
        public int length { get; set; }
        /// <summary>
        /// With start 10 and length 5, end is 15.
        /// </summary>
        public int end { get { return start + length; } }

        public string CheckName { get; }
        public string Tooltip { get; }
        public ITextSnapshot snapshot { get; private set; }
        public ITrackingSpan TriggerSpan { get; private set; }
        public int TriggerLine { get; set; }
        public string Filename { get; }
        public SpanTrackingMode mode { get; }
        public Guid guid { get; }
        public bool Valid { get; set; }

        public CursorActions CursorAction { get { return CursorActions.none; } }
        public bool CanFix { get; }

        public void RecreateSpans(ITextSnapshot snap, bool recursive = true, bool force = false)
        {
            snapshot = snap;
            // Clearing the span first means a null snapshot or a failed creation never leaves a
            // span from an earlier snapshot.
            TriggerSpan = null;
            if (snap == null) return;
            // Both values are clamped to the snapshot. With a snapshot of length 100, start 120
            // and length 10 give s=100 and l=0, while start 95 and length 10 give s=95 and l=5.
            int s = Math.Max(0, Math.Min(start, snap.Length));
            int l = Math.Max(0, Math.Min(length, snap.Length - s));
            try { TriggerSpan = snap.CreateTrackingSpan(s, l, mode); }
            catch { TriggerSpan = null; }
        }

        public bool HasSpans(bool recursive = true) { return TriggerSpan != null; }

        private static Guid DeterministicGuid(int id)
        {
            var b = new byte[16];
            // The id's four bytes fill the start of the array and the rest stays zero, so equal
            // ids always yield equal GUIDs.
            BitConverter.GetBytes(id).CopyTo(b, 0);
            return new Guid(b);
        }
    }
}
