/*
 * Extends IFileParser with disposal, a broken flag with its exception text, compilation options,
 * an instance check and a Parse that reports skipped content.
 */
using System;
using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections.IPC
{
    public interface IFileParser2 : IFileParser, IDisposable
    {
        bool broken { get; }
        string exception { get; }
        CompilationOptions compilationOptions { get; }
        bool CheckInstance();
        ParseResultsSketch Parse(ParseFlags flags, Dictionary<string, string> modified_files, out string skipped, string project_dir = null);
    }

}
