using System;

namespace TelvoVan.VaCodeInspections
{
  using Microsoft.VisualStudio.Text;
  using VaCodeInspections.IPC;
  using VaText = Microsoft.VisualStudio.Text;


  /// <summary>
  /// A single code replacement as part of a <seealso cref="IQuickFixAction">QuickFix</seealso>.
  /// </summary>
  /// <remarks>
  /// <para>
  ///   There should be exactly one instance of this class for each fix point in a source file
  ///   to be replaced at the point of highlight.
  /// </para>
  /// <para>
  ///   For a quick fix, a creator of <seealso cref="IQuickFix">quick fixes</seealso> should create as many of
  ///   these as required to fix each point in a file.
  /// </para>
  /// </remarks>
  /// <seealso cref="IQuickFix"/>
  public class Replacement : Range
  {
    readonly IQuickFixAction parent;

    // Information proper to Replacement
    public String  Text;

    public bool    changed = false;

    // Information about intended placement
    public readonly VaText.SpanTrackingMode mode;

    public Replacement(ReplacementSketch rs, IQuickFixAction parent)
    {
      this.parent = parent;

      Text    = rs.Text;
      mode    = (VaText.SpanTrackingMode) rs.pendingSpan.mode;
      start   = rs.pendingSpan.start;
      length  = rs.pendingSpan.length;

      this.RecreateSpan(true);
    }

    public void  RecreateSpan(bool force = false)
    {
      if (force || Span?.TextBuffer?.CurrentSnapshot != parent.Fix.snapshot)
        Span = parent.Fix.snapshot?.CreateTrackingSpan(start, length, mode);
    }

    public Replacement Clone()
    {
      Replacement r = (Replacement) this.MemberwiseClone();
      r.RecreateSpan(true);

      return r;
    }

    public ITrackingSpan       Span { get; internal set; }
  }
}
