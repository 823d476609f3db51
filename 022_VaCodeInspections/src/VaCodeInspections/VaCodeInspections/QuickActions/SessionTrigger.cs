namespace TelvoVan.VaCodeInspections.QuickActions {
    /// <summary>
    /// What started a quick action session.
    /// </summary>
    internal enum SessionTrigger {
        Mouse = 0,
        Caret = 1,
        Command = 2,
        Suggestion = 3,
        MouseCommand = 4,
    }
}
