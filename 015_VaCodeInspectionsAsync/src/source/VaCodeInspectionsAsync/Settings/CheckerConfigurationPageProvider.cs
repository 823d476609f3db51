/*
 * MEF-exported service that hands out the code-inspection settings pages and can load the package
 * on demand.
 */
using Microsoft.VisualStudio.Shell;

namespace TelvoVan.VaCodeInspections
{
    [System.ComponentModel.Composition.Export(typeof(VAOpsWinNet.CodeInspections.ICodeInspectionsPageService))]
    class  CheckerConfigurationPageProvider : VAOpsWinNet.CodeInspections.ICodeInspectionsPageService
    {
        public VAOpsWPF.VaOpsPage CreatePage()
        {
            return new PerFileConfigurationPage(true);
        }
        public VAOpsWPF.VaOpsPage CreateProjectWidePage()
        {
            return new ProjectWideConfigurationPage(true);
        }
        public VAOpsWPF.VaOpsPage CreateCheckerSetsPage()
        {
            return new CheckerConfigurationPage(true);
        }
 
        public bool EnsurePackageLoaded() {
            // Throws unless called on the UI thread.
            ThreadHelper.ThrowIfNotOnUIThread("EnsurePackageLoaded");
            if (VaCodeInspectionsPackage.Instance != null) {
                return true;
            }
            // Loads the package, then reports success only if that load set Instance.
            VaCodeInspectionsPackage.LoadPackage(false);
            return VaCodeInspectionsPackage.Instance != null;
        }
    }
}
