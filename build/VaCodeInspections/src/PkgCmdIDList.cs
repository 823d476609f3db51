namespace TelvoVan.VaCodeInspections
{
    /// <summary>Tool window commands under the names QuickFixListControl uses (values of PkgCmdIds and the .vsct).</summary>
    internal static class PkgCmdIDList
    {
        public const int cmdidShowResultsForCurrentFileOnly = PkgCmdIds.cmdidQuickFixShowCurrentFileOnly;
        public const int cmdidShowResultsForSelectedCheckersOnly = PkgCmdIds.cmdidQuickFixScopeToChecker;
        public const int cmdidApplyFixes = PkgCmdIds.cmdidQuickFixApplySelected;
        public const int cmdidApplyFixes_Selection = PkgCmdIds.cmdidQuickFixApplyAll;
    }
}
