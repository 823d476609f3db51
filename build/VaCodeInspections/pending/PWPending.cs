// PLACEHOLDER until the project-wide inspections issue (10) writes these PW types, which are in no file of the tree:
// only the members the PW files of this build call, with the shapes their callers use. The PW database folders are
// not handled here: each PWDbFolders call says so. Remove this file when issue 10 brings the real ones.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace TelvoVan.VaCodeInspections.PW
{
    internal static class PWDbFolders
    {
        static NotImplementedException Pending() => new NotImplementedException("PW database folders come with issue 10");

        public static List<PWDbFolderRow> Scan(string dataDir, string currentDir, string currentDb) => throw Pending();
        public static List<string> GetBackups(string dbDir) => throw Pending();
        public static int DeleteSurplusBackups(string dbDir, int keep) => throw Pending();
        public static bool IsLockedByAnotherInstance(string solutionSettingsDir) => throw Pending();
        public static bool IsHeldByAServer(string lockDir) => throw Pending();
        public static void WriteSolutionMarker(string dataDir, string solutionName, string solutionFile) => throw Pending();
        public static void WriteTargetMarker(string targetDbDir, string targetName) => throw Pending();
        public static string TargetSubDirFromDbPath(string dbPath) => throw Pending();
        public static void CloneDatabase(string source, string dataDir, string solutionName, string solutionFile, string targetSubDir) => throw Pending();
        public static void AdoptKnownSolution(string dataDir, string solutionName, string solutionFile) => throw Pending();
        public static string GetDefaultDataDir() => throw Pending();
        public static string Delete(string dir) => throw Pending();
        public static string FormatSize(long bytes) => throw Pending();
    }

    internal sealed class PWDbFolderRow : INotifyPropertyChanged
    {
        public string Dir { get; set; }
        public string DisplayName { get; set; }
        public long SizeBytes { get; set; }
        public bool IsChecked { get; set; }
        public bool CanDelete { get; set; }
        public bool IsInUse { get; set; }
        public bool IsSolutionMissing { get; set; }
        public string LockDir { get; set; }
        public event Action CheckedChanged;
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>The Log tab of the Quick Fix window (its content comes with issue 10).</summary>
    internal class PWLogControl : UserControl
    {
        public void Clear() { }
        public void OnClose() { }
    }
}

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// The Results tab of the Quick Fix window while its eight partial files stay out of this build: they need
    /// PWResultsControl.xaml, which is in no file (issue 10 writes it). Shows nothing and offers no command.
    /// </summary>
    internal class PWResultsControl : UserControl, IPWStatusBarContent, IPWResultsCommands
    {
        public bool HasVisibleItems => false;
        public bool TrackFile { get; set; }
        public bool OnlyCurrentFile { get; set; }
        public bool CanApplySelected => false;
        public bool CanApplyAll => false;
        public void GotoNextItem() { }
        public void GotoPrevItem() { }
        public void ReparseCurrentFile() { }
        public void ApplySelectedFixes() { }
        public void ApplyAllFixes() { }
        public void Clear() { }
        public void OnClose() { }
        public System.Windows.FrameworkElement DetachStatusBarContent() => null;
    }
}

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>Shows a PW dialog's content modally (issue 10 writes the themed host).</summary>
    internal static class PWDialogHost
    {
        public static bool? ShowModal(FrameworkElement content, string title, Action<Microsoft.VisualStudio.PlatformUI.DialogWindow> setup = null)
        {
            var window = new Microsoft.VisualStudio.PlatformUI.DialogWindow { Title = title, Content = content, SizeToContent = SizeToContent.WidthAndHeight };
            setup?.Invoke(window);
            return window.ShowModal();
        }
    }

    /// <summary>Attached flag of PW tooltips: place below the target at the mouse (issue 10 writes the placement).</summary>
    internal static class PWToolTipPlacement
    {
        public static readonly DependencyProperty BelowTargetAtMouseProperty =
            DependencyProperty.RegisterAttached("BelowTargetAtMouse", typeof(bool), typeof(PWToolTipPlacement), new PropertyMetadata(false));
    }
}

namespace TelvoVan.VaCodeInspections
{
    internal partial class VaPWClangPkg
    {
        private void RestartLoadAndSave() => throw new NotImplementedException("PW load restart comes with issue 10");
    }
}
