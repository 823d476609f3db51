/*
 * Hosts an option's value editor, flagged as the first or last row.
 */
using System.Windows.Controls;

namespace TelvoVan.VaCodeInspections.Options.Controls
{
    class CheckerOptionContentControl : ContentControl
    {
        internal bool IsFirst { get; set; }
        internal bool IsLast { get; set; }
    }
}
