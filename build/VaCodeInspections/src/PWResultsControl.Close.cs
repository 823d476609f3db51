// The members of PWResultsControl that its eight partial files call and none writes: active-document tracking,
// closing, and the project rename of a stored group key.
using System;
using EnvDTE;
using Microsoft.VisualStudio.Shell;

namespace TelvoVan.VaCodeInspections.PW
{
    internal partial class PWResultsControl
    {

        /// <summary>Follows the active document (track file / only current file) while the tab lives.</summary>
        private void HookActiveDocTracking()
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            if (_windowEvents != null || _shutdown)
                return;
            _windowEvents = (Package.GetGlobalService(typeof(DTE)) as DTE)?.Events?.WindowEvents;
            if (_windowEvents != null)
                _windowEvents.WindowActivated += OnWindowActivated;
            BufferListener.DocumentRenamed += OnDocumentRenamed;
            SetCurrentFile(ActiveDocPath());
        }

        public void OnClose()
        {
            FlushPendingFilterSetSave();
            _columns?.SaveConfig();
            _shutdown = true;
            _pollTimer.Stop();
            VaPWClangPkg.PWOverridesChanged -= OnGlobalSettingsChanged;
            Microsoft.VisualStudio.PlatformUI.VSColorTheme.ThemeChanged -= OnVsThemeChanged;
            BufferListener.DocumentRenamed -= OnDocumentRenamed;
            if (_windowEvents != null)
                _windowEvents.WindowActivated -= OnWindowActivated;
            _windowEvents = null;
        }

        /// <summary>A stored group key whose project level names <paramref name="oldName"/>, renamed; null when it does not.</summary>
        private static string GroupFacetRenamed(string key, string oldName, string newName)
        {
            int split = key.IndexOf(GroupKeySeparator, StringComparison.Ordinal);
            string project = split < 0 ? key : key.Substring(0, split);
            return string.Equals(project, oldName, StringComparison.OrdinalIgnoreCase) ? newName + key.Substring(project.Length) : null;
        }
    }
}
