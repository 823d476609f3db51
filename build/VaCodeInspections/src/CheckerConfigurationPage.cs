using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelvoVan.VaCodeInspections
{
  /// <summary>
  /// Checker sets kept as JSON files (name, collapsed_groups, checkers: {check: {enabled, level, options}}) in CIDir,
  /// as ConfigurationSet writes them. The options page itself (VaOpsPage) is the other part of this class.
  /// </summary>
  internal partial class CheckerConfigurationPage
  {
    static readonly Dictionary<string, HardcodedSets> hardcodedSets = new Dictionary<string, HardcodedSets> {
      { "VA Default", HardcodedSets.VADefault }, { "C++ Safety", HardcodedSets.SafeCpp }, { "Combined", HardcodedSets.VADefault | HardcodedSets.SafeCpp } };
    static readonly Dictionary<string, Tuple<DateTime, Tuple<JObject, Dictionary<string, JObject>>>> cache = new Dictionary<string, Tuple<DateTime, Tuple<JObject, Dictionary<string, JObject>>>>();

    public static string CIDir { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisualAssist", "CodeInspections");

    public static string GetConfigurationSetFileName(string name) => Path.Combine(CIDir, name + ".json");

    public static Tuple<JObject, Dictionary<string, JObject>> GetConfigurationSetJSONCached(string name, bool forceReload)
    {
      string file = GetConfigurationSetFileName(name);
      if (!File.Exists(file))
        return null;
      DateTime time = File.GetLastWriteTimeUtc(file);
      lock (cache)
      {
        if (!forceReload && cache.TryGetValue(name, out var cached) && cached.Item1 == time)
          return cached.Item2;
        JObject json = JObject.Parse(File.ReadAllText(file));
        var set = Tuple.Create(json, json["checkers"]?.ToObject<Dictionary<string, JObject>>() ?? new Dictionary<string, JObject>());
        cache[name] = Tuple.Create(time, set);
        return set;
      }
    }

    /// <summary>Writes the hardcoded sets that have no file yet from the checkers' [Check] sets and levels.</summary>
    public static void CheckIfHardcodedConfigurationsNeedToBeRecreated()
    {
      foreach (var set in hardcodedSets.Where(s => !File.Exists(GetConfigurationSetFileName(s.Key))))
      {
        var checkers = new JObject();
        foreach (var c in QuickFixCatalog.AllCheckers.Where(c => (c.hardcodedSets & set.Value) != 0))
          checkers[c.Name] = new JObject { ["enabled"] = c.Enabled, ["level"] = c.UserLevel.ToString() };
        Directory.CreateDirectory(CIDir);
        File.WriteAllText(GetConfigurationSetFileName(set.Key), JsonConvert.SerializeObject(new JObject { ["name"] = set.Key, ["collapsed_groups"] = new JArray(), ["checkers"] = checkers }, Formatting.Indented), Encoding.UTF8);
      }
    }

    /// <summary>Keeps the settings (selected set) and sends the checker filter of the selected set to the server.</summary>
    public static void ApplySettings()
    {
      Settings.Save();
      QuickFixCatalog.RebuildCheckerFilter();
    }
  }
}
