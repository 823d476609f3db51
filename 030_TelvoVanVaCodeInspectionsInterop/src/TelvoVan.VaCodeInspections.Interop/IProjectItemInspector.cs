/*
 * Defines a disposable source of compilation options, looked up per project item and configuration
 * or by file path alone, that raises SomethingChanged.
 */
using System;

namespace TelvoVan.VaCodeInspections.Interop
{
    public interface IProjectItemInspector : IDisposable
    {
        CompilationOptions GetCompilationOptions(object projectObject, object projectItemObject, string configurationName);
        CompilationOptions GetDefaultCompilationOptions(string filePath);
        event EventHandler<EventArgs> SomethingChanged;
    }
}
