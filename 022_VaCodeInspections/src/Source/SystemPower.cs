/*
 * Relays Windows power-mode changes to a static PowerStatusChanged event and reports whether the
 * machine has a battery and whether it is running on one. Initialize subscribes to SystemEvents
 * and Shutdown both unsubscribes and clears every listener. The two properties query
 * SystemInformation.PowerStatus fresh on each read.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace TelvoVan.VaCodeInspections
{
    internal static class SystemPower
    {
        internal static event EventHandler PowerStatusChanged;

        internal static void Initialize()
        {
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
        }

        internal static void Shutdown()
        {
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            // Setting the event to null drops every subscriber at once, so listeners must
            // subscribe again after a later Initialize.
            PowerStatusChanged = null;
        }

        private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            // Passes through the original sender and PowerModeChangedEventArgs, so subscribers can
            // cast e to read the new mode.
            PowerStatusChanged?.Invoke(sender, e);
        }

        internal static bool IsBatteryPresent
        {
            get
            {
                var pi = SystemInformation.PowerStatus;
                return pi != null && pi.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery;
            }
        }
        internal static bool OnBattery
        {
            get
            {
                var pi = SystemInformation.PowerStatus;
                // True only when a battery is present and the power line is Offline; an Unknown
                // line status counts as not on battery.
                return pi != null && pi.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery && pi.PowerLineStatus == PowerLineStatus.Offline;
            }
        }
    }
}
