using System;

namespace TelvoVan.VaCodeInspections
{
  public class  Range : IRange
  {
    public Range() {}
    public Range(Range r)                     { set_range(r); }
    public Range(int start, int length)       { this.start = start; this.length = length; }

    /// <summary>Assigns <code>this</code> with a copy of the values in <code>r</code></summary>
    public void set_range(IRange r) { start = r.start; length = r.length; }

    // Start is always relative to a specific buffer.
    public virtual int start { get; set; }

    public virtual int length { get; set; }

    // One character past the Range
    public virtual int end { get { return this.start + this.length; } }

    // Is it the default empty range?
    public bool IsNull     { get { return this.start == 0 && this.length == 0; } }
  }
}
