using System.Windows.Controls;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>Description of a column for building the column context menu in the Log.</summary>
    internal sealed class PWColumnDef
    {
        public string Name { get; set; }
        public string Header { get; set; }
        public double DefaultWidth { get; set; }
        public GridViewColumn Column { get; set; }
        /// <summary>The column cannot be hidden.</summary>
        public bool Required { get; set; }
        /// <summary>The column is hidden on fresh profiles.</summary>
        public bool HiddenByDefault { get; set; }
    }
}
