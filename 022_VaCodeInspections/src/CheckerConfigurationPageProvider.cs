/*
 * Supplies the inspection settings pages (per-file page, checker-sets page, no project-wide page)
 * and makes sure the code-inspections package is loaded before callers use it.
 */
using System.ComponentModel.Composition;
using VAOpsWinNet.CodeInspections;
using VAOpsWPF;

namespace TelvoVan.VaCodeInspections
{
	[Export(typeof(ICodeInspectionsPageService))]
	class CheckerConfigurationPageProvider : ICodeInspectionsPageService
	{
		public VaOpsPage CreatePage()
		{
			return new PerFileConfigurationPage(true);
		}

		public VaOpsPage CreateProjectWidePage()
		{
			return null;
		}
		
		public VaOpsPage CreateCheckerSetsPage()
		{
			return new CheckerConfigurationPage(true);
		}
		

		public bool EnsurePackageLoaded()
		{
			if (VaCodeInspectionsPackage.Instance != null)
				return true;
			
			// Only tried when no package instance exists; success is judged by whether an instance
			// exists afterwards.
			VaCodeInspectionsPackage.LoadPackage(false);

			return VaCodeInspectionsPackage.Instance != null;
		}
	}
}
