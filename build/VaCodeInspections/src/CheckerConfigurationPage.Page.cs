using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.VisualStudio.PlatformUI;
using Newtonsoft.Json.Linq;
using TelvoVan.VaCodeInspections.Options.Controls;
using TelvoVan.VaCodeInspections.PW;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>The "Checker Sets" page of VA's options: edits the checker-set files of CIDir.</summary>
    internal partial class CheckerConfigurationPage : VAOpsWPF.VaOpsPage
    {
        /// <summary>Checker name -> its other names (clang-tidy aliases).</summary>
        public static readonly Lazy<Dictionary<string, SortedSet<string>>> aliasDirectory = new Lazy<Dictionary<string, SortedSet<string>>>(() =>
        {
            var dir = new Dictionary<string, SortedSet<string>>();
            foreach (var a in GeneratedHelp.aliases.Value.Where(a => a != null))
                foreach (var key in new[] { a.to, a.from })
                {
                    if (!dir.TryGetValue(key, out var set))
                        dir[key] = set = new SortedSet<string>();
                    set.Add(a.from);
                    set.Add(a.to);
                }
            return dir;
        });

        internal CheckerConfigurationControl control;

        public CheckerConfigurationPage(bool forWpfDialog) : base(forWpfDialog)
        {
            CheckIfHardcodedConfigurationsNeedToBeRecreated();
            SelectedConfigurationSetName = Settings.SelectedCheckersSet;
            foreach (string name in GetConfigurationSetNames())
            {
                var set = new ConfigurationSet(name, QuickFixCatalog.AllCheckers.Select(c => new CheckerViewModel(this, c)).ToList(),
                    hardcodedSets.ContainsKey(name) ? (name == "Combined" ? ConfigurationSet.Type.Combined : ConfigurationSet.Type.Hardcoded) : ConfigurationSet.Type.Custom);
                var json = GetConfigurationSetJSONCached(name, true);
                if (json != null)
                    set.Deserialize(json.Item1);
                ConfigurationSets.Add(set);
            }
        }

        public List<ConfigurationSet> ConfigurationSets { get; } = new List<ConfigurationSet>();

        public string SelectedConfigurationSetName { get; set; }

        /// <summary>Names of the checker-set files in CIDir, hardcoded sets first.</summary>
        public static List<string> GetConfigurationSetNames()
        {
            var names = hardcodedSets.Keys.ToList();
            if (Directory.Exists(CIDir))
                names.AddRange(Directory.GetFiles(CIDir, "*.json").Select(Path.GetFileNameWithoutExtension)
                    .Where(n => !names.Contains(n, StringComparer.OrdinalIgnoreCase) && !n.Equals(PWSettingsStore.FileName.Replace(".json", ""), StringComparison.OrdinalIgnoreCase))
                    .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
            return names;
        }

        protected override UIElement CreateUIElement()
        {
            control = new CheckerConfigurationControl(this);
            return control;
        }

        public override void OnPageApply(object sender, EventArgs args)
        {
            base.OnPageApply(sender, args);
            var kept = control?.ConfigurationSets.ToList() ?? ConfigurationSets;
            foreach (var set in kept.Where(s => s.IsCustomSet))
                set.SerializeToItsFile();
            foreach (var removed in ConfigurationSets.Where(s => s.IsCustomSet && !kept.Contains(s)))
                File.Delete(GetConfigurationSetFileName(removed.Name));
            if (!string.IsNullOrEmpty(SelectedConfigurationSetName))
                Settings.SelectedCheckersSet = SelectedConfigurationSetName;
            ApplySettings();
            Settings.RaiseSettingsChanged();
        }

        /// <summary>Opens the checker-set editor with the named set selected; applies it on OK.</summary>
        public static void EditCheckerSet(string name)
        {
            var page = new CheckerConfigurationPage(true) { SelectedConfigurationSetName = name ?? Settings.SelectedCheckersSet };
            var ok = new System.Windows.Controls.Button { Content = "OK", IsDefault = true, MinWidth = 75, Margin = new Thickness(6) };
            var panel = new System.Windows.Controls.DockPanel();
            System.Windows.Controls.DockPanel.SetDock(ok, System.Windows.Controls.Dock.Bottom);
            ok.HorizontalAlignment = HorizontalAlignment.Right;
            panel.Children.Add(ok);
            panel.Children.Add(page.CreateUIElement());
            var window = new DialogWindow { Title = "Checker Sets", Content = panel, Width = 800, Height = 600, HasMinimizeButton = false };
            ok.Click += (s, e) => window.DialogResult = true;
            if (window.ShowModal() == true)
                page.OnPageApply(page, EventArgs.Empty);
            page.OnPageCleanup(page, EventArgs.Empty);
        }

        /// <summary>Project-wide inspections use their own set ("ProjectWide" unless PW settings name another); made from the selected set when it has no file.</summary>
        public static void EnsureProjectWideSet()
        {
            string name = PWSettingsStore.LoadGlobal()?.Checkers?.SetName ?? "ProjectWide";
            string file = GetConfigurationSetFileName(name);
            if (File.Exists(file))
                return;
            CheckIfHardcodedConfigurationsNeedToBeRecreated();
            var from = GetConfigurationSetJSONCached(Settings.SelectedCheckersSet, false) ?? GetConfigurationSetJSONCached("Combined", false);
            var json = (JObject)from.Item1.DeepClone();
            json["name"] = name;
            File.WriteAllText(file, json.ToString(), System.Text.Encoding.UTF8);
        }
    }

    /// <summary>The per-file "Code Inspections" page: editor settings and the checker set of the per-file parse.</summary>
    internal class PerFileConfigurationPage : VAOpsWPF.VaOpsPage
    {
        public PerFileConfigurationPage(bool forWpfDialog) : base(forWpfDialog)
        {
            CheckerSetItems = new ObservableCollection<string>(CheckerConfigurationPage.GetConfigurationSetNames());
            SelectedCheckerSetName = Settings.SelectedCheckersSet;
            UnderlineCodeIssues = Settings.UnderlineCodeIssues;
            ShowScrollbarMargin = Settings.ShowScrollbarMargin;
            AutoReparse = Settings.AutoReparse;
            AutoReparseOnBattery = Settings.AutoReparseOnBattery;
            EnableWhileDebugging = Settings.EnableWhileDebugging;
            EnableIssuesInHeaders = Settings._EnableIssuesInHeaders;
        }

        public ObservableCollection<string> CheckerSetItems { get; }
        public string SelectedCheckerSetName { get; set; }
        public bool UnderlineCodeIssues { get; set; }
        public bool ShowScrollbarMargin { get; set; }
        public bool AutoReparse { get; set; }
        public bool AutoReparseOnBattery { get; set; }
        public bool EnableWhileDebugging { get; set; }
        public bool EnableIssuesInHeaders { get; set; }

        protected override UIElement CreateUIElement() => new PerFileConfigurationControl(this);

        public override void OnPageApply(object sender, EventArgs args)
        {
            base.OnPageApply(sender, args);
            Settings.SelectedCheckersSet = SelectedCheckerSetName ?? Settings.SelectedCheckersSet;
            Settings.UnderlineCodeIssues = UnderlineCodeIssues;
            Settings.ShowScrollbarMargin = ShowScrollbarMargin;
            Settings.AutoReparse = AutoReparse;
            Settings.AutoReparseOnBattery = AutoReparseOnBattery;
            Settings.EnableWhileDebugging = EnableWhileDebugging;
            Settings._EnableIssuesInHeaders = EnableIssuesInHeaders;
            CheckerConfigurationPage.ApplySettings();
            Settings.RaiseSettingsChanged();
        }
    }

    /// <summary>The "Project-Wide" page: the checker set and the low-priority cores of project-wide runs (global PW settings).</summary>
    internal class ProjectWideConfigurationPage : VAOpsWPF.VaOpsPage
    {
        private readonly PWSettings _settings = PWSettingsStore.LoadGlobal();

        public ProjectWideConfigurationPage(bool forWpfDialog) : base(forWpfDialog)
        {
            CheckerSetName = _settings.Checkers.SetName;
            LowPriModeIndex = PWCoreCombo.IndexOfLowPriMode(_settings.Concurrency.LowPriMode);
        }

        public string CheckerSetName { get; set; }
        public int LowPriModeIndex { get; set; }

        protected override UIElement CreateUIElement() => new ProjectWideConfigurationControl(this);

        public override void OnPageApply(object sender, EventArgs args)
        {
            base.OnPageApply(sender, args);
            _settings.Checkers.SetName = CheckerSetName ?? _settings.Checkers.SetName;
            _settings.Concurrency.LowPriMode = PWCoreCombo.LowPriModeAt(LowPriModeIndex);
            PWSettingsStore.SaveGlobal(_settings);
            VaPWClangPkg.Instance?.RequestSolutionResyncForCheckersChange();
        }
    }
}
