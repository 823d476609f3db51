/*
 * Static client that forwards source-manager requests (initialize, shutdown, logging, checker
 * listing, cache clearing) to a server through InvokeOnServer2.invoke. It also keeps two
 * independent sets of checker filters and checker options in process-wide static state. Each
 * filter pair is stored as plain properties that are replaced together. Each options dictionary is
 * guarded by a lock on itself and handed out only as a snapshot copy.
 */
using System.Collections.Generic;
using vaIPCnet;
using TelvoVan.VaCodeInspections.IPC.Messages;

namespace TelvoVan.VaCodeInspections.IPC {
  public class SourceManager_client {
    public static string clangVersion { get; private set; }

    public static string Initialize(string tempDir, bool confirmEachParse = false) {
      SourceManager.Initialize.ReturnValue res;
      InvokeOnServer2.invoke<SourceManager.Initialize.ReturnValue, SourceManager.Initialize>(new SourceManager.Initialize {
        tempDir = tempDir,
        ShowDebugTabs = TelvoVan.VaCodeInspections.Settings.ShowDebugTabs,
        ConfirmEachParse = confirmEachParse
      }, out res, true);
      // A null reply or a blank version leaves the previously cached clangVersion unchanged, but
      // the raw reply value, which may be null or blank, is still returned.
      if (!string.IsNullOrWhiteSpace(res?.version))
        clangVersion = res.version;
      return res?.version;
    }
    public static void Shutdown() {
      InvokeOnServer2.invoke(new SourceManager.Shutdown(), null, true);
    }
    public static void EnableLogging(bool enable) {
      InvokeOnServer2.invoke(new SourceManager.EnableLogging { enable = enable }, null, true);
    }

    public static List<CheckerInfo> GetAvailableCheckers() {
      SourceManager.GetAvailableCheckers.ReturnValue tmp;
      InvokeOnServer2.invoke<SourceManager.GetAvailableCheckers.ReturnValue, SourceManager.GetAvailableCheckers>(new SourceManager.GetAvailableCheckers(), out tmp, true);
      // Null when no reply object came back.
      return tmp?.checkers;
    }

    public static string checkFilter { get; private set; }
    public static string warningFilter { get; private set; }

    /// <summary>
    /// Both filters are replaced together; passing null clears them.
    /// </summary>
    public static void SetCheckerFilter(string checkFilter, string warningFilter) {
      SourceManager_client.checkFilter = checkFilter;
      SourceManager_client.warningFilter = warningFilter;
    }

    private static readonly Dictionary<string, string> checkerOptions = new Dictionary<string, string>();
    public static void SetCheckerOption(string option, string value) {
      lock (checkerOptions) {
        // A null or empty value deletes the option instead of storing it, and removing an absent
        // key does nothing; for example, SetCheckerOption("x","") after ("x","1") leaves no "x"
        // entry.
        if (string.IsNullOrEmpty(value))
          SourceManager_client.checkerOptions.Remove(option);
        else
          SourceManager_client.checkerOptions[option] = value;

      }
    }

    /// <summary>
    /// Builds a new dictionary under the lock, so callers can iterate or modify it without holding
    /// the lock or touching the stored options.
    /// </summary>
    public static Dictionary<string, string> GetCheckerOptionsCopy() {
      lock (checkerOptions) {
        return new Dictionary<string, string>(SourceManager_client.checkerOptions);
      }
    }

    /// <summary>
    /// Second filter pair, set only by SetCheckerFilter2 and independent of checkFilter and
    /// warningFilter.
    /// </summary>
    public static string checkFilter2 { get; private set; }
    public static string warningFilter2 { get; private set; }

    public static void SetCheckerFilter2(string checkFilter, string warningFilter) {
      SourceManager_client.checkFilter2 = checkFilter;
      SourceManager_client.warningFilter2 = warningFilter;
    }

    private static readonly Dictionary<string, string> checkerOptions2 = new Dictionary<string, string>();
    /// <summary>
    /// Same rules as SetCheckerOption, applied to its own dictionary and lock.
    /// </summary>
    public static void SetCheckerOption2(string option, string value) {
      lock (checkerOptions2) {
        if (string.IsNullOrEmpty(value))
          SourceManager_client.checkerOptions2.Remove(option);
        else
          SourceManager_client.checkerOptions2[option] = value;

      }
    }

    public static Dictionary<string, string> GetCheckerOptionsCopy2() {
      lock (checkerOptions2) {
        return new Dictionary<string, string>(SourceManager_client.checkerOptions2);
      }
    }

    public static void ClearCaches() {
      InvokeOnServer2.invoke(new SourceManager.ClearCaches(), null, true);
    }
  }
}
