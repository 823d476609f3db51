namespace TelvoVan.VaCodeInspections.PW {
    internal interface IPWResultsCommands {
        // flags toolbar buttons
        bool HasVisibleItems { get; } // visible = on the current tab; must refresh after tab change
        bool TrackFile { get; set; }
        bool OnlyCurrentFile { get; set; }

        bool CanApplySelected { get; }
        bool CanApplyAll { get; }

        void GotoNextItem();
        void GotoPrevItem();

        void ReparseCurrentFile();
        void ApplySelectedFixes();
        void ApplyAllFixes();
    }
}
