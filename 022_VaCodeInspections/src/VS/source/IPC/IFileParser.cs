using vaOpsCli;
using TelvoVan.vaIPCnet;
using Microsoft.VisualStudio.Text;

using System.Collections.Generic;
using VA.VAX.IPC.Contracts;
using TelvoVan.VaCodeInspections.IPC;

namespace TelvoVan.VaCodeInspections.IPC {
    public interface IFileParser2  : vaOpsCli.IFileParser, System.IDisposable {
        bool CheckInstance();
        ParseResultsSketch Parse(ParseFlags flags,
                                 Dictionary<string, string> modified_files,
                                 out string skipped,
                                 string project_dir = null);
        // maintained by intermediate logic layer
        bool broken { get; } // true if QueueParser is removed as IParser, or other case of inability to parse
        string exception { get; }

        // replacement for parseConfigurationXmlData flags data
        CompilationOptions compilationOptions { get; }
    }
}
