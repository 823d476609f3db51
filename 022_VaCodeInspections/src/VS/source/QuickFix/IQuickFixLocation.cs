namespace TelvoVan.VaCodeInspections {
    /// <summary>
    /// This represents the information of a QuickFix, which is a span that should be underlined.
    /// It defines "start" and "end" locations of the QuickFix where "start" is the zero-based index
    /// inline in the file and "end" is the zero-based index inline in the file.
    /// </summary>
    public interface IRange {
        int start { get; set; }

        int length { get; set; }

        int end { get; }
    }
}
