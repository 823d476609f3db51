// PLACEHOLDER until the Code Inspections package issue brings 015's BufferListener.cs (which needs the package,
// VaPWClangPkg and the editor): only the members the quick-fix core calls, as they answer when no C/C++ view is
// open (no listeners). Remove this file from the build when 015_VaCodeInspectionsAsync/src/BufferListener.cs joins it.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;

namespace TelvoVan.VaCodeInspections
{
  public class BufferListener : IDisposable
  {
    internal static readonly List<BufferListener> sAllBufferListeners = new List<BufferListener>();
    public static volatile bool UsePwForEditorLink = false;
    public static readonly bool autodetectutf8_default = true;

    public static BufferListener AcquireFor(ITextBuffer textBuffer) => null;
    public void Dispose() { }
    public void NotifyResultsModified(IParseResults results = null) { }
    internal bool GetAutoDetectUtf8Setting() => autodetectutf8_default;
    public bool GetText(out string text) { text = null; return false; }
    public bool GetFilePath(out string filepath) { filepath = null; return false; }
    public bool? IsFileModified() => null;

    public static string NormalizeFilePath(string filepath)
    {
      if (string.IsNullOrEmpty(filepath))
        return filepath;
      try
      {
        return new Uri(filepath).LocalPath.ToLowerInvariant();
      }
      catch (Exception)
      {
        return filepath;
      }
    }
  }
}
