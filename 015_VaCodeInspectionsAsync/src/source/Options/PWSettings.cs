/*
 * Declares where questions are shown, the commands a results view exposes for navigation,
 * tracking, reparsing and applying fixes, and how outside changes are handled.
 */
namespace TelvoVan.VaCodeInspections.PW
{
    internal enum PWQuestionSurface
    {
        MainWindow = 0,
        ResultsWindow = 1
    }

    internal interface IPWResultsCommands
    {
        bool HasVisibleItems { get; }

        bool TrackFile { get; set; }
        bool OnlyCurrentFile { get; set; }

        bool CanApplySelected { get; }
        bool CanApplyAll { get; }

        /// <summary>
        /// Moves selection through result items; the Can properties report whether applying
        /// selected or all fixes is possible.
        /// </summary>
        void GotoNextItem();
        void GotoPrevItem();

        void ReparseCurrentFile();

        void ApplySelectedFixes();
        void ApplyAllFixes();
    }

    internal enum PWChangePolicy
    {
        ReparseAffected = 0,
        AcceptSilently = 1,
        Ask = 2
    }
}
