/*
 * Integer IDs for the package's bitmaps, toolbars, toolbar groups and commands, plus two small
 * enums for cursor moves and built-in checker sets.
 */
namespace TelvoVan.VaCodeInspections {
    /// <summary>
    /// Helper class that encapsulates all CommandIDs uses across VS Package.
    /// </summary>
    internal static class PkgCmdIds {
        public const int bmpVaCodeInspections = 0x1;
        public const int bmpPic2 = 0x2;
        public const int bmpPicSearch = 0x3;
        public const int bmpPicX = 0x4;
        public const int bmpPicArrows = 0x5;
        public const int bmpPicStrikethrough = 0x6;

        public const int VaCodeInspectionsToolbar = 0x1010;
        public const int VaCodeInspectionsToolbarGroup = 0x1020;
        public const int VaCodeInspectionsToolWindowToolbarID = 0x1012;
        public const int VaCodeInspectionsToolWindowToolbarGroupID = 0x1022;

        public const int cmdidVaCodeInspectionsToolWindow = 0x101;
        public const int cmdidVaCodeInspectionsEnableDisable = 0x103;
        public const int cmdidVaCodeInspectionsEnableAutoReparse = 0x104;

        /// <summary>
        /// The quick-fix list and apply commands take consecutive IDs from 0x201 to 0x208, and the
        /// checker-set combo commands continue at 0x209 and 0x20A.
        /// </summary>
        public const int cmdidQuickFixListPrev = 0x201;
        public const int cmdidQuickFixListNext = 0x202;
        public const int cmdidQuickFixReparse = 0x203;
        public const int cmdidQuickFixListTrackCaret = 0x204;
        public const int cmdidQuickFixShowCurrentFileOnly = 0x205;
        public const int cmdidQuickFixScopeToChecker = 0x206;
        public const int cmdidQuickFixApplySelected = 0x207;
        public const int cmdidQuickFixApplyAll = 0x208;

        public const int cmdidCheckersSetsCombo = 0x209;
        public const int cmdidCheckersSetsComboGetList = 0x20A;

        public const int cmdidQuickFixDynamicMenuStart = 0x0104;
    }

    /// <summary>
    /// Values are explicit, 0 and 1; the distance for to_the_left is not carried by this type.
    /// </summary>
    public enum CursorActions {
      // No action; leave cursor where it is
      none = 0,
      // move cursor to the left by some number of characters
      to_the_left = 1,
    };

    /// <summary>
    /// Flags enum, so sets combine bitwise: VADefault | SafeCpp is 3, and None (0) means no set is
    /// chosen.
    /// </summary>
    [System.Flags]
    enum HardcodedSets
    {
      None = 0,
      VADefault = 1,
      SafeCpp = 2,
    }
}
