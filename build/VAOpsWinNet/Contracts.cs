using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace VAOpsWinNet.CodeInspections
{
    /// <summary>Exported by the Code Inspections package: the pages it puts into the options dialog.</summary>
    public interface ICodeInspectionsPageService
    {
        VAOpsWPF.VaOpsPage CreatePage();
        VAOpsWPF.VaOpsPage CreateProjectWidePage();
        VAOpsWPF.VaOpsPage CreateCheckerSetsPage();
        bool EnsurePackageLoaded();
    }
}

namespace VAOpsWinNet.SourceLinks
{
    /// <summary>Exported by the Source Links package: fills and applies the Source Links page's model.</summary>
    public interface ISourceLinksViewModelService
    {
        bool EnsurePackageLoaded();
        bool Initialize(SourceLinksViewModel model);
        SourceLinkModel CloneLink(SourceLinkModel link);
        SourceLinkModel CreateLink(bool shared);
        bool HasSolution();
    }

    public abstract class ObservableModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler Cleanup;

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value))
                return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }

        public virtual void DoCleanup()
        {
            Cleanup?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The Source Links page: global settings and the list of links.</summary>
    public class SourceLinksViewModel : ObservableModel
    {
        private bool _enabled;
        private int _openWith;
        private bool _showAction;

        public ObservableCollection<SourceLinkModel> ConfigList { get; } = new ObservableCollection<SourceLinkModel>();
        public ObservableCollection<string> PluginList { get; } = new ObservableCollection<string>();
        public Collection<Guid> UsedGuids { get; } = new Collection<Guid>();
        public IntPtr DialogHandle { get; set; }

        public bool Enabled { get => _enabled; set => SetField(ref _enabled, value); }
        public int OpenWith { get => _openWith; set => SetField(ref _openWith, value); }
        public bool ShowAction { get => _showAction; set => SetField(ref _showAction, value); }

        public event EventHandler SaveRequest;
        public event EventHandler CancelRequest;
        public event EventHandler DirectoriesClicked;

        public void RaiseSaveRequest() => SaveRequest?.Invoke(this, EventArgs.Empty);
        public void RaiseCancelRequest() => CancelRequest?.Invoke(this, EventArgs.Empty);
        public void RaiseDirectoriesClicked() => DirectoriesClicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>One source link as the Source Links page edits it.</summary>
    public class SourceLinkModel : ObservableModel
    {
        private bool _enabled, _selected, _pluginIsConfigurable, _patternIsValid = true, _patternIsEnabled = true;
        private bool _behaviorIsEnabled = true, _urlExeIsEnabled = true, _exeArgsIsEnabled = true, _valueTypeIsVisible = true, _suffixesIsVisible = true;
        private int _scope, _plugin, _valueType, _behavior;
        private string _name, _pluginId, _pluginName, _pluginRegex, _pattern = string.Empty, _suffixes, _urlExe, _exeArgs, _patternLabel = "_Keywords";

        public SourceLinkModel(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
        public object HwLink { get; set; }

        public bool Enabled { get => _enabled; set => SetField(ref _enabled, value); }
        public bool Selected { get => _selected; set => SetField(ref _selected, value); }
        public int Scope { get => _scope; set => SetField(ref _scope, value); }
        public string Name { get => _name; set => SetField(ref _name, value); }
        public int Plugin { get => _plugin; set => SetField(ref _plugin, value); }
        public string PluginId { get => _pluginId; set => SetField(ref _pluginId, value); }
        public string PluginName { get => _pluginName; set => SetField(ref _pluginName, value); }
        public string PluginRegex { get => _pluginRegex; set => SetField(ref _pluginRegex, value); }
        public bool PluginIsConfigurable { get => _pluginIsConfigurable; set => SetField(ref _pluginIsConfigurable, value); }
        public string Pattern { get => _pattern; set => SetField(ref _pattern, value); }
        public string PatternLabel { get => _patternLabel; set => SetField(ref _patternLabel, value); }
        public bool PatternIsValid { get => _patternIsValid; set => SetField(ref _patternIsValid, value); }
        public bool PatternIsEnabled { get => _patternIsEnabled; set => SetField(ref _patternIsEnabled, value); }
        public string Suffixes { get => _suffixes; set => SetField(ref _suffixes, value); }
        public bool SuffixesIsVisible { get => _suffixesIsVisible; set => SetField(ref _suffixesIsVisible, value); }
        public int ValueType { get => _valueType; set => SetField(ref _valueType, value); }
        public bool ValueTypeIsVisible { get => _valueTypeIsVisible; set => SetField(ref _valueTypeIsVisible, value); }
        public int Behavior { get => _behavior; set => SetField(ref _behavior, value); }
        public bool BehaviorIsEnabled { get => _behaviorIsEnabled; set => SetField(ref _behaviorIsEnabled, value); }
        public string UrlExe { get => _urlExe; set => SetField(ref _urlExe, value); }
        public bool UrlExeIsEnabled { get => _urlExeIsEnabled; set => SetField(ref _urlExeIsEnabled, value); }
        public string ExeArgs { get => _exeArgs; set => SetField(ref _exeArgs, value); }
        public bool ExeArgsIsEnabled { get => _exeArgsIsEnabled; set => SetField(ref _exeArgsIsEnabled, value); }

        /// <summary>Which behaviors the page offers: the browser ones and the one that runs an executable.</summary>
        public bool BrowserBehaviorsEnabled { get; private set; } = true;
        public bool ExeBehaviorEnabled { get; private set; } = true;

        public void SetBehavior(bool browser, bool exe)
        {
            BrowserBehaviorsEnabled = browser;
            ExeBehaviorEnabled = exe;
        }

        public event EventHandler ConfigureClicked;
        public void RaiseConfigureClicked() => ConfigureClicked?.Invoke(this, EventArgs.Empty);
    }
}
