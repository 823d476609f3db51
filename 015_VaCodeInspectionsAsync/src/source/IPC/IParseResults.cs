using System.Collections.Generic;
using Microsoft.VisualStudio.Text;

namespace TelvoVan.VaCodeInspections
{
	using IPC;

	// the parsing engine passes this back to QuickFixList in the package
	// it notifies the package that results are available
	public interface IParseResults
	{
		ITextSnapshot Snapshot { get; }
		List<IQuickFix> CurrentFileFixes { get; }
		List<IQuickFix> AllFixes { get; }
		ParseResultsInfo info { get; }
	}
}
