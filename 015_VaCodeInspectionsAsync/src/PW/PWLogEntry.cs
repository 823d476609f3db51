/*
 * Holds one row of a log list: sequence number, id, timestamp, severity, component and message,
 * plus read-only strings that format Time for display.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using TelvoVan.VaCodeInspections.IPC;
using TelvoVan.VaCodeInspections.IPC.Messages;

namespace TelvoVan.VaCodeInspections.PW
{
    internal sealed class PWLogEntry
    {
        public int Number { get; set; }
        public int Id { get; set; }
        public DateTime Time { get; set; }
        public string Severity { get; set; }
        public string Component { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Uses a 24-hour clock with milliseconds, e.g. 14:03:07.250. The date is given separately
        /// by DateDisplay.
        /// </summary>
        public string TimeDisplay { get { return Time.ToString("HH:mm:ss.fff"); } }
        public string DateDisplay { get { return Time.ToString("yyyy-MM-dd"); } }
        /// <summary>Tooltip for the Time cell: the full date and time.</summary>
        public string TimeTooltip { get { return Time.ToString("yyyy-MM-dd HH:mm:ss.fff"); } }
    }

}
