/*
 * A static catalogue of quick-fix levels, categories and per-checker settings, built in memory and
 * overlaid with per-user values from the registry. Initialize fills the three dictionaries in a
 * fixed order, adds checkers the analysis server reports, loads registry values and then pushes a
 * checker filter and options to the server. Filters and options come from the selected checker
 * set's JSON, and an older server call path built from in-memory Enabled flags is used if the new
 * path throws. Lookups by checker name add an unevaluated entry for unknown names. Shutdown saves
 * the checker settings and empties the dictionaries.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Linq;
using Newtonsoft.Json.Linq;
namespace TelvoVan.VaCodeInspections
{
    // Configure and manage all QuickFixes
    static class QuickFixCatalog
    {
        #region Catalogue
        // All levels, definitions are lower in this file.
        static Dictionary<QuickFixLevel, QuickFixLevelConfiguration> _levelConfigurations = new Dictionary<QuickFixLevel, QuickFixLevelConfiguration>();
        // All checkers
        static Dictionary<string, QuickFixCheckerConfiguration> _checkerConfigurations = new Dictionary<string, QuickFixCheckerConfiguration>();

        /// <summary>
        /// Lazy query that is re-run against the current dictionary on every enumeration. Ordering
        /// by the Unevaluated bool puts false before true, so evaluated checkers come first, each
        /// group sorted by Name.
        /// </summary>
        public static IEnumerable<QuickFixCheckerConfiguration> AllCheckers
        {
            get
            {
                return from wfcc in _checkerConfigurations.Values
                       orderby wfcc.Unevaluated,
                              wfcc.Name
                       select wfcc;
            }
        }

        // Configuration of categories. Definitions are lower in this file.
        static Dictionary<QuickFixCategory, QuickFixCategoryConfiguration> _categoryConfigurations = new Dictionary<QuickFixCategory, QuickFixCategoryConfiguration>();
        #endregion

        #region Other globals
        /// <summary>
        /// Value name stored directly under the checker root key.
        /// </summary>
        static readonly string EnableWarningsKey = "EnableWarnings";
        /// <summary>
        /// Per-checker value name holding the level as a DWORD, read back with an int cast.
        /// </summary>
        static readonly string CheckerCfgLevelKey = "Level";
        /// <summary>
        /// Per-checker value name holding 1 or 0 as a DWORD.
        /// </summary>
        static readonly string CheckerCfgEnabledKey = "Enabled";
        #endregion

        #region Globals
        // Global user options
        public static bool EnableWarnings { get; set; }
        #endregion

        /// <summary>
        /// The order matters. CreateDefaultCheckerConfigurations replaces the checker dictionary
        /// wholesale, so server-reported checkers must be added after it or they would be
        /// discarded. Registry values must overwrite the defaults, and the filter is rebuilt last
        /// so the server sees the loaded state.
        /// </summary>
        public static void Initialize()
        {
            CreateDefaultLevelConfigurations();
            CreateDefaultCategoryConfigurations();
            CreateDefaultCheckerConfigurations();
            // Entries added here carry HardcodedSets.None, so LoadFromRegistry skips them.
            PrepareUnevaluatedCheckers();

            // Must create configurations first
            LoadFromRegistry();
            RebuildCheckerFilter();
        }

        /// <summary>
        /// Saving must come before clearing, because SaveToRegistry walks _checkerConfigurations
        /// and would write nothing once it is empty.
        /// </summary>
        public static void Shutdown()
        {
            SaveToRegistry();
            _levelConfigurations.Clear();
            _checkerConfigurations.Clear();
            _categoryConfigurations.Clear();
        }

        /// <summary>
        /// Subpath placed under HKEY_CURRENT_USER by both the load and save methods.
        /// </summary>
        private static string CheckerRootKey => Registry.RootKey + @"\Checkers";

        private static void LoadFromRegistry()
        {
            // CreateSubKey opens the key or creates it, so the first run works with an empty root.
            // A missing EnableWarnings value defaults to 1, which means enabled.
            using (RegistryKey rootKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CheckerRootKey))
            {
                // Query and store option values
                EnableWarnings = (int)rootKey.GetValue(EnableWarningsKey, 1) != 0;
                foreach (var configurationPair in _checkerConfigurations)
                {
                    string name = configurationPair.Key;
                    QuickFixCheckerConfiguration configuration = configurationPair.Value;
                    // Only checkers flagged as members of the VADefault set get registry
                    // overrides. Others, including every unevaluated entry, keep their in-memory
                    // defaults.
                    if (((HardcodedSets)configuration.hardcodedSets).HasFlag(HardcodedSets.VADefault))
                    {
                        // Only load those options that should be considered as the VA Default hardcoded set.
                        using (RegistryKey checkerKey = rootKey.OpenSubKey(configuration.RegistryKey))
                        {
                            // A checker with no subkey keeps its defaults untouched.
                            if (checkerKey != null)
                            {
                                // A missing Level value falls back to DefaultLevel, and the stored
                                // int is cast straight back to the enum.
                                configuration.UserLevel = (QuickFixLevel)(int)checkerKey.GetValue(CheckerCfgLevelKey, (int)configuration.DefaultLevel);
                                // A missing Enabled value falls back to the current flag, so
                                // defaults survive partial registry data.
                                configuration.Enabled = (int)checkerKey.GetValue(CheckerCfgEnabledKey, configuration.Enabled ? 1 : 0) != 0;

                                foreach (var optionPair in configuration.Options)
                                {
                                    string optionName = optionPair.Key;
                                    QuickFixCheckerOptionConfiguration option = optionPair.Value;
                                    // Each option is stored as a string value named "Option." plus
                                    // the option name, for example "Option.MaxDepth". The "as
                                    // string" cast yields null if the value is of another registry
                                    // kind.
                                    string optionValue = checkerKey.GetValue($"Option.{optionName}", option.DefaultRawValue) as string;
                                    option.TrySetValue(optionValue);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike loading, saving walks every checker, not just the VADefault members.
        /// </summary>
        public static void SaveToRegistry()
        {
            // Save option values
            using (RegistryKey rootKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CheckerRootKey))
            {
                foreach (var configurationPair in _checkerConfigurations)
                {
                    string name = configurationPair.Key;
                    QuickFixCheckerConfiguration configuration = configurationPair.Value;
                    // True when a subkey already exists with a nonzero Enabled value. Any error
                    // while reading is swallowed and leaves it false.
                    bool existingRegistryConfig = false;
                    try
                    {
                        using (RegistryKey checkerKey = rootKey.OpenSubKey(configuration.RegistryKey))
                        {
                            if (checkerKey != null)
                            {
                                existingRegistryConfig = 0 != (int)checkerKey.GetValue(CheckerCfgEnabledKey, 0);
                            }
                        }
                    }
                    catch { }
                    // A key is written when the level is not the enum's zero value, when the
                    // checker is enabled, or when an enabled entry is already stored. For example,
                    // a checker stored as enabled that is now disabled at the zero level is
                    // rewritten with Enabled 0 rather than left stale. A checker that was never
                    // stored and is still disabled at the zero level gets no key.
                    if (((configuration.UserLevel != default(QuickFixLevel) || configuration.Enabled) || existingRegistryConfig
                        )) // only create registry if something deviates from the default values
                    {
                        using (RegistryKey checkerKey = rootKey.CreateSubKey(configuration.RegistryKey))
                        {
                            // Level and Enabled are written as DWORDs to match the int casts in
                            // LoadFromRegistry.
                            checkerKey.SetValue(CheckerCfgLevelKey, (int)configuration.UserLevel, RegistryValueKind.DWord);
                            checkerKey.SetValue(CheckerCfgEnabledKey, configuration.Enabled ? 1 : 0, RegistryValueKind.DWord);

                            foreach (var optionPair in configuration.Options)
                            {
                                string optionName = optionPair.Key;
                                QuickFixCheckerOptionConfiguration optionConfiguration = optionPair.Value;
                                // Option values are written as strings to match the "as string"
                                // read on load.
                                checkerKey.SetValue($"Option.{optionName}", optionConfiguration.RawValue, RegistryValueKind.String);
                            }
                        }
                    }
                }
            }
        }

        // Create QuickFixCheckerConfiguration entries for unevaluated checkers based on reply from server
        static void PrepareUnevaluatedCheckers()
        {
            // A null reply means the server has not evaluated its checkers yet, and the catalogue
            // keeps only the defaults.
            var checkers = IPC.SourceManager_client.GetAvailableCheckers();
            if (checkers == null)
                return; // not evaluated yet, maybe server is still running
            // The return value is ignored; the call adds a default unevaluated entry for each name
            // not yet in the catalogue.
            foreach (var c in checkers)
            {
                // add to catalogue if not already there
                GetCheckerConfiguration(c.Name);
            }
        }

        // Merge all shared and exclusive checks and send them to the server
        public static void RebuildCheckerFilterOld()
        {
            // Add or remove all necessary checkers
            string check_filter = "-*";
            // Both filters start by excluding everything with "-*" and then append ",name" for
            // each enabled checker. For example, enabled "-Wunused" and "foo" give warning filter
            // "-*,-Wunused" and check filter "-*,foo".
            string warning_filter = "-*";
            foreach (var entry in _checkerConfigurations)
            {
                string name = entry.Key;
                QuickFixCheckerConfiguration config = entry.Value;
                // This path decides by the in-memory Enabled flag, not by any checker-set JSON.
                if (config.Enabled)
                {
                    string filtPart = string.Format(",{0}", name);
                    if (name.StartsWith("-W"))
                        warning_filter += filtPart;
                    else
                        check_filter += filtPart;

                    // Notify server about options
                    foreach (var optionpair in config.Options)
                    {
                        string optionName = optionpair.Key;
                        QuickFixCheckerOptionConfiguration optionConfig = optionpair.Value;
                        // Option keys take the form "checker.option", and every option of an
                        // enabled checker is sent.
                        IPC.SourceManager_client.SetCheckerOption(name + "." + optionName, optionConfig.RawValue);
                    }
                    foreach (var optionpair in config.HardcodedOptions)
                    {
                        string optionName = optionpair.Key;
                        string optionValue = optionpair.Value;
                        IPC.SourceManager_client.SetCheckerOption(name + "." + optionName, optionValue);
                    }
                }
            }
            // Both filters are sent once, after all option calls.
            IPC.SourceManager_client.SetCheckerFilter(check_filter, warning_filter);
        }
        /// <summary>
        /// Any exception in the body, from the JSON lookups or from the newer IPC calls, falls back
        /// to RebuildCheckerFilterOld. Options already sent through SetCheckerOption2 before the
        /// failure are not undone.
        /// </summary>
        public static void RebuildCheckerFilter()
        {
            try
            {
                // Add or remove all necessary checkers
                string check_filter = "-*";
                string warning_filter = "-*";

                // Runs before the cached set lookups below and before they are used.
                CheckerConfigurationPage.CheckIfHardcodedConfigurationsNeedToBeRecreated();
                var set_json = CheckerConfigurationPage.GetConfigurationSetJSONCached(Settings.SelectedCheckersSet, false);
                if (set_json == null)
                {
                    // Fallback set: the first entry of the semicolon-separated CheckersSets list,
                    // tried only if it differs from the selected set. For example, with "A;B" and
                    // selection "X" unavailable, set "A" is read. If both lookups give null, the
                    // loop below throws and the catch takes the old path.
                    string FirstSelectedCheckerSet = Settings.CheckersSets?.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                    if (FirstSelectedCheckerSet != null && FirstSelectedCheckerSet != Settings.SelectedCheckersSet)
                    {
                        set_json = CheckerConfigurationPage.GetConfigurationSetJSONCached(FirstSelectedCheckerSet, false);
                    }
                }
                foreach (var entry in set_json.Item2)
                {
                    string name = entry.Key;
                    JObject config = entry.Value;
                    bool enabled = false;
                    // A checker entry with no "enabled" token is treated as disabled.
                    if (config.TryGetValue("enabled", out JToken enabled_val))
                        enabled = enabled_val.Value<bool>();
                    if (enabled)
                    {
                        string filtPart = string.Format(",{0}", name);
                        if (name.StartsWith("-W"))
                            warning_filter += filtPart;
                        else
                            check_filter += filtPart;

                        QuickFixCheckerConfiguration curCheckerConfig = null;
                        // Stays null for names the catalogue does not know. Such a checker still
                        // enters the filter, but no options are sent for it.
                        _checkerConfigurations.TryGetValue(name, out curCheckerConfig);

                        // Notify server about options
                        var options = config["options"]?.ToObject<Dictionary<string, JObject>>();
                        if (options != null && curCheckerConfig != null)
                            foreach (var optionpair in options)
                            {
                                string optionName = optionpair.Key;
                                JObject optionConfig = optionpair.Value;

                                if (curCheckerConfig.Options.TryGetValue(optionName, out QuickFixCheckerOptionConfiguration checkerOptionConfig))
                                {
                                    string raw = null;
                                    // A Text option reads its "value" string, and a Combo option
                                    // reads "index" into the checker's Values list. Any other type
                                    // sends nothing.
                                    switch (checkerOptionConfig.OptionType)
                                    {
                                        case QuickFixCheckerOptionConfiguration.CheckerOptionType.Text:
                                            if (optionConfig.TryGetValue("value", out JToken text_val))
                                                raw = text_val.Value<string>();
                                            break;
                                        case QuickFixCheckerOptionConfiguration.CheckerOptionType.Combo:
                                            if (optionConfig.TryGetValue("index", out JToken combo_val))
                                            {
                                                int index = combo_val.Value<int>();
                                                // An out-of-range index gives null, so nothing is
                                                // sent. For example, with three values, index 3 or
                                                // -1 is dropped.
                                                raw = (index >= 0 && index < checkerOptionConfig.Values.Count) ? checkerOptionConfig.Values[index].RawValue : null;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    if (raw != null)
                                        IPC.SourceManager_client.SetCheckerOption2(name + "." + optionName, raw);
                                }
                            }
                        // Hardcoded options are sent for every enabled known checker after the
                        // set's own options, whatever the JSON says.
                        if (curCheckerConfig?.HardcodedOptions != null)
                            foreach (var optionpair in curCheckerConfig.HardcodedOptions)
                            {
                                string optionName = optionpair.Key;
                                string optionValue = optionpair.Value;
                                IPC.SourceManager_client.SetCheckerOption2(name + "." + optionName, optionValue);
                            }
                    }
                }
                // Filters go out after all options, mirroring the old path.
                IPC.SourceManager_client.SetCheckerFilter2(check_filter, warning_filter);
            }
            catch
            {
                // otherwise old server can't handle new requests
                RebuildCheckerFilterOld();
            }
        }

        // Build checker filter for specific checker set without communicating with server
        public static bool BuildCheckerFilterForSet(string setName, out string checkFilter, out string warningFilter, out Dictionary<string, string> options)
        {
            // Initialize outputs
            checkFilter = "-*";
            // Outputs are set before any return, so a false result still leaves "-*" filters and
            // an empty dictionary. An exception partway through leaves whatever had been appended
            // up to that point.
            warningFilter = "-*";
            options = new Dictionary<string, string>();

            try
            {
                // Get configuration for the specified set
                if (string.IsNullOrEmpty(setName))
                    return false;

                CheckerConfigurationPage.CheckIfHardcodedConfigurationsNeedToBeRecreated();
                // Unlike RebuildCheckerFilter, there is no fallback to the first listed set; a
                // missing set simply returns false.
                var set_json = CheckerConfigurationPage.GetConfigurationSetJSONCached(setName, false);
                if (set_json == null)
                {
                    return false;
                }

                foreach (var entry in set_json.Item2)
                {
                    string name = entry.Key;
                    JObject config = entry.Value;
                    bool enabled = false;
                    if (config.TryGetValue("enabled", out JToken enabled_val))
                        enabled = enabled_val.Value<bool>();
                    if (enabled)
                    {
                        string filtPart = string.Format(",{0}", name);
                        if (name.StartsWith("-W"))
                            warningFilter += filtPart;
                        else
                            checkFilter += filtPart;

                        QuickFixCheckerConfiguration curCheckerConfig = null;
                        _checkerConfigurations.TryGetValue(name, out curCheckerConfig);

                        // Process options
                        var optionsConfig = config["options"]?.ToObject<Dictionary<string, JObject>>();
                        if (optionsConfig != null && curCheckerConfig != null)
                        {
                            foreach (var optionpair in optionsConfig)
                            {
                                string optionName = optionpair.Key;
                                JObject optionConfig = optionpair.Value;

                                if (curCheckerConfig.Options.TryGetValue(optionName, out QuickFixCheckerOptionConfiguration checkerOptionConfig))
                                {
                                    string raw = null;
                                    switch (checkerOptionConfig.OptionType)
                                    {
                                        case QuickFixCheckerOptionConfiguration.CheckerOptionType.Text:
                                            if (optionConfig.TryGetValue("value", out JToken text_val))
                                                raw = text_val.Value<string>();
                                            break;
                                        case QuickFixCheckerOptionConfiguration.CheckerOptionType.Combo:
                                            if (optionConfig.TryGetValue("index", out JToken combo_val))
                                            {
                                                int index = combo_val.Value<int>();
                                                raw = (index >= 0 && index < checkerOptionConfig.Values.Count) ? checkerOptionConfig.Values[index].RawValue : null;
                                            }
                                            break;
                                        default:
                                            break;
                                    }
                                    if (raw != null)
                                        options[name + "." + optionName] = raw;
                                }
                            }
                        }

                        // Process hardcoded options
                        if (curCheckerConfig?.HardcodedOptions != null)
                            foreach (var optionpair in curCheckerConfig.HardcodedOptions)
                            {
                                string optionName = optionpair.Key;
                                string optionValue = optionpair.Value;
                                // Written after the set's options, so a hardcoded value replaces a
                                // set value with the same key.
                                options[name + "." + optionName] = optionValue;
                            }
                    }
                }
                // Returns true even when no checker in the set is enabled, leaving both filters at
                // "-*".
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Get available checker sets
        public static string[] GetAvailableCheckerSets()
        {
            // Always return at least the hardcoded sets, custom sets if config exists
            var sets = new List<string>();
            // The four built-in names always come first, in this order.
            string[] hardcoded = { "VA Default", "C++ Safety", "Combined", "ProjectWide" };

            // Always include hardcoded sets
            sets.AddRange(hardcoded);

            // Add custom sets that aren't duplicates
            var customSets = Settings.CheckersSets.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            // Custom names are appended in list order, skipping any that match a built-in name.
            // Repeats among the custom names themselves are kept.
            foreach (var set in customSets)
            {
                if (!hardcoded.Contains(set))
                    sets.Add(set);
            }

            return sets.ToArray();
        }

        public static string GetCurrentlySelectedCheckersSet()
        {
            return Settings.SelectedCheckersSet;
        }

        /// <summary>
        /// The selection is stored before ApplySettings runs, so that call sees the new set name.
        /// </summary>
        public static void SetCurrentlySelectedCheckersSet(string setName)
        {
            Settings.SelectedCheckersSet = setName;
            CheckerConfigurationPage.ApplySettings();
        }
        /// <summary>
        /// Every lookup of an unknown name grows the catalogue, and this holds for calls made
        /// through GetLevel and GetCategory as well.
        /// </summary>
        public static QuickFixCheckerConfiguration GetCheckerConfiguration(string checkName)
        {
            if (!_checkerConfigurations.TryGetValue(checkName, out QuickFixCheckerConfiguration ret))
            {
                // Create a new config object for unevaluated checkers
                var checker = GeneratedHelp.checkers.Value.FirstOrDefault(c => c.name == checkName);
                ret = new QuickFixCheckerConfiguration(
                    clangName: checkName,
                    friendlyName: checker?.help ?? "",
                    defaultLevel: QuickFixLevel.Unevaluated,
                    category: QuickFixCategory.Unevaluated,
                    registryKey: checkName,
                    options: null,
                    defaultDisabled: false,
                    hardcodedSets: HardcodedSets.None);
                // Flagged entries sort after evaluated ones in AllCheckers.
                ret.Unevaluated = true;
                _checkerConfigurations[checkName] = ret; // Add to catalog
            }
            return ret;
        }
        /// <summary>
        /// Prefers the "level" string in the selected set's JSON, parsed by Enum.TryParse. Any
        /// failure, including a missing set or an unparsable value, falls back to the checker's
        /// UserLevel.
        /// </summary>
        public static QuickFixLevel GetLevel(string checkName)
        {
            try
            {
                var set_json = CheckerConfigurationPage.GetConfigurationSetJSONCached(Settings.SelectedCheckersSet, false);
                if (set_json.Item2.TryGetValue(checkName, out JObject config) && config.TryGetValue("level", out JToken level_val))
                {
                    string strVal = level_val.Value<string>();
                    if (Enum.TryParse<QuickFixLevel>(strVal, out QuickFixLevel level))
                        return level;
                }
            }
            catch { }
            // Falling back through GetCheckerConfiguration adds an entry when the name is unknown.
            return GetCheckerConfiguration(checkName).UserLevel;
        }
        public static QuickFixCategory GetCategory(string checkName)
        {
            return GetCheckerConfiguration(checkName).Category;
        }
        public static QuickFixLevelConfiguration GetLevelConfiguration(string checkName)
        {
            // Level lookup by name goes through GetLevel, so the set JSON takes precedence over
            // the registry-loaded level.
            return GetLevelConfiguration(QuickFixCatalog.GetLevel(checkName));
        }
        public static QuickFixLevelConfiguration GetLevelConfiguration(QuickFixLevel level)
        {
            // Returns null for a level with no entry in the table.
            _levelConfigurations.TryGetValue(level, out QuickFixLevelConfiguration ret);
            return ret;
        }
        public static QuickFixCategoryConfiguration GetCategoryConfiguration(string checkName)
        {
            // Category comes from the catalogue entry only; the set JSON is not consulted.
            return GetCategoryConfiguration(QuickFixCatalog.GetCategory(checkName));
        }
        public static QuickFixCategoryConfiguration GetCategoryConfiguration(QuickFixCategory category)
        {
            // Returns null for a category not in the four defaults.
            _categoryConfigurations.TryGetValue(category, out QuickFixCategoryConfiguration ret);
            return ret;
        }
        /// <summary>
        /// Friendly names number Error as Level 1 down to HintDimmed as Level 5, with Custom as
        /// Level 6. Only Suggestion, Warning, Error and Custom appear in the scrollbar.
        /// </summary>
        public static void CreateDefaultLevelConfigurations()
        {
            _levelConfigurations = new Dictionary<QuickFixLevel, QuickFixLevelConfiguration> {
                { QuickFixLevel.Unevaluated, new QuickFixLevelConfiguration { FriendlyName = "Unevaluated", FormatString = "quickfix_format_unevaluated", ShowInScrollbar = false, VisualStyle = QuickFixVisualStyle.None } },
                { QuickFixLevel.HintDimmed, new QuickFixLevelConfiguration { FriendlyName = "Level 5", FormatString = "quickfix_format_hint_dimmed", ShowInScrollbar = false, VisualStyle = QuickFixVisualStyle.Dimmed } },
                { QuickFixLevel.HintUnderlined, new QuickFixLevelConfiguration { FriendlyName = "Level 4", FormatString = "quickfix_format_hint_underlined", ShowInScrollbar = false, VisualStyle = QuickFixVisualStyle.Underline } },
                { QuickFixLevel.Suggestion, new QuickFixLevelConfiguration { FriendlyName = "Level 3", FormatString = "quickfix_format_suggestion", ShowInScrollbar = true, VisualStyle = QuickFixVisualStyle.Underline } },
                { QuickFixLevel.Warning, new QuickFixLevelConfiguration { FriendlyName = "Level 2", FormatString = "quickfix_format_warning", ShowInScrollbar = true, VisualStyle = QuickFixVisualStyle.Underline } },
                { QuickFixLevel.Error, new QuickFixLevelConfiguration { FriendlyName = "Level 1", FormatString = "quickfix_format_error", ShowInScrollbar = true, VisualStyle = QuickFixVisualStyle.Underline } },
                { QuickFixLevel.Custom, new QuickFixLevelConfiguration { FriendlyName = "Level 6", FormatString = "quickfix_format_custom", ShowInScrollbar = true, VisualStyle = QuickFixVisualStyle.Underline } }
            };
        }
        #region Generated checker configurations
        /// <summary>
        /// Starts from an empty dictionary that QuickFixCT fills through ref. The result replaces
        /// the catalogue outright, discarding any entries added before it.
        /// </summary>
        static void CreateDefaultCheckerConfigurations()
        {
            var chcfgs = new Dictionary<string, QuickFixCheckerConfiguration>();
            QuickFixCT.PostprocessDefaultCheckerConfigurations(ref chcfgs);

            _checkerConfigurations = chcfgs;
        }
        /// <summary>
        /// Replaces the category table with the four fixed categories.
        /// </summary>
        static void CreateDefaultCategoryConfigurations()
        {
            _categoryConfigurations = new Dictionary<QuickFixCategory, QuickFixCategoryConfiguration> {
                { QuickFixCategory.Unevaluated, new QuickFixCategoryConfiguration { FriendlyName = "Unevaluated" } },
                { QuickFixCategory.Warnings, new QuickFixCategoryConfiguration { FriendlyName = "Warnings" } },
                { QuickFixCategory.Redundancies, new QuickFixCategoryConfiguration { FriendlyName = "Redundancies" } },
                { QuickFixCategory.BestPractices, new QuickFixCategoryConfiguration { FriendlyName = "Best Practices" } }
            };
        }

        /// <summary>
        /// Returns null for unknown names and, unlike GetCheckerConfiguration, adds nothing to the
        /// catalogue.
        /// </summary>
        public static Type GetHandlerType(string checker)
        {
            _checkerConfigurations.TryGetValue(checker, out QuickFixCheckerConfiguration config);
            return config?.type;
        }
        #endregion
    }
}
