namespace TelvoVan.VaCodeInspections.PW
{
    // Kept by name (StringEnumConverter) in PWSettings; PWTargetChangePolicy's order is that of PWSettingsControl's combo.
    internal enum PWStartupMode { Ask, Enabled, Disabled, DisabledUseOldCI }

    internal enum PWTargetChangePolicy { Ask, ReparseAll, SeparateDb, LockCurrent, Disable }

    internal enum PWQueueItemStatus { Pending, Running, RunningLowPriority, Paused, Snoozed, Succeeded, Failed, Cancelled }
}
