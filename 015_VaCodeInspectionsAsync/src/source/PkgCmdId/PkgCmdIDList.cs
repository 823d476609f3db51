/*
 * Holds integer identifiers for the package's bitmaps, toolbars, toolbar groups and commands as
 * compile-time constants. Values fall into ranges by kind: bitmap indexes from 1, toolbars and
 * groups in the 0x10xx range, package commands at 0x01xx and quick-fix list commands at 0x02xx.
 */
using Microsoft.VisualStudio.Shell;

namespace TelvoVan.VaCodeInspections
{
    static class PkgCmdIds
    {
        /// <summary>
        /// Bitmap indexes 1 to 6, one per image.
        /// </summary>
        public const int bmpVaCodeInspections = 0x0001;
        public const int bmpPic2 = 0x0002;
        public const int bmpPicSearch = 0x0003;
        public const int bmpPicX = 0x0004;
        public const int bmpPicArrows = 0x0005;
        public const int bmpPicStrikethrough = 0x0006;

        public const int VaCodeInspectionsToolbar = 0x1010;
        public const int VaCodeInspectionsToolbarGroup = 0x1020;
        public const int VaCodeInspectionsToolWindowToolbarID = 0x1012;
        public const int VaCodeInspectionsToolWindowToolbarGroupID = 0x1022;

        /// <summary>
        /// Opens the tool window, toggles inspections and toggles automatic reparsing.
        /// </summary>
        public const int cmdidVaCodeInspectionsToolWindow = 0x0101;
        public const int cmdidVaCodeInspectionsEnableDisable = 0x0103;
        public const int cmdidVaCodeInspectionsEnableAutoReparse = 0x0104;

        /// <summary>
        /// Quick-fix list commands numbered consecutively from 0x0201 to 0x020A.
        /// </summary>
        public const int cmdidQuickFixListPrev = 0x0201;
        public const int cmdidQuickFixListNext = 0x0202;
        public const int cmdidQuickFixReparse = 0x0203;
        public const int cmdidQuickFixListTrackCaret = 0x0204;
        public const int cmdidQuickFixShowCurrentFileOnly = 0x0205;
        public const int cmdidQuickFixScopeToChecker = 0x0206;
        public const int cmdidQuickFixApplySelected = 0x0207;
        public const int cmdidQuickFixApplyAll = 0x0208;
        public const int cmdidCheckersSetsCombo = 0x0209;
        public const int cmdidCheckersSetsComboGetList = 0x020A;
        public const int cmdidQuickFixDynamicMenuStart = 0x0104;

    }
}
