using System;
using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections
{
  /// <summary>
  /// History of the last parses (and other events) shown on the History debug tab of the Quick Fix window.
  /// </summary>
  internal static class ParseResultsInfo2
  {
    const int MaxHistory = 100;
    static readonly LinkedList<string> history = new LinkedList<string>();

    public static void AppendDebugHistory(string line)
    {
      lock (history)
      {
        history.AddLast(line);
        while (history.Count > MaxHistory)
          history.RemoveFirst();
      }
    }

    public static string GetDebugHistory()
    {
      lock (history)
        return string.Join(Environment.NewLine, history);
    }
  }
}
