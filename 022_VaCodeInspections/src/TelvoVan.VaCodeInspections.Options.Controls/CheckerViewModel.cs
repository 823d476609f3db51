/*
 * Backs one row of the checker list by merging a checker's stored configuration with its catalog
 * metadata, holding enabled state, level, inclusion and options, and converting them to and from
 * JSON. Rows join a ConfigurationSet through _configurationSet, and setting Enabled, Level or
 * IsIncluded on one row copies the value to every other selected, visible row of that set. Static
 * guard flags shared by all instances stop a copied value from spreading again from each
 * recipient. The options editor grid is built lazily and cached until Cleanup clears its bindings
 * and drops the page, options and listeners.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VAOpsWinNet;

namespace TelvoVan.VaCodeInspections.Options.Controls
{
    internal class CheckerViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Name and Unevaluated come from chkcfg; description, level, category and option metadata
        /// come from the catalog entry of that name. A null page still builds the row, but control,
        /// IsCustomizeSetActive and the themed brushes then fall back to null, false and system
        /// colours.
        /// </summary>
        public CheckerViewModel(CheckerConfigurationPage page, QuickFixCheckerConfiguration chkcfg)
        {
            // Only the page's identity handle is kept; every later use goes through _page?.Target
            // and copes with a null result.
            _page = page?.Identity;
            CheckerConfiguration = chkcfg;
            Name = chkcfg.Name;
            var metaCfg = QuickFixCatalog.GetCheckerConfiguration(Name);
            Description = metaCfg.FriendlyName;
            // Unevaluated must be set before Level, because the Level setter drops
            // QuickFixLevel.Unevaluated for rows without this flag.
            Unevaluated = chkcfg.Unevaluated;
            // _configurationSet is still null here, so this assignment does not spread to other
            // rows.
            Level = metaCfg.UserLevel;
            CategoryFriendlyName = metaCfg.Category.GetConfiguration().FriendlyName;
            RawName = chkcfg.Name;
            // GroupName is the text before the first dash: "abc-def-x" gives "abc", "abc" stays
            // "abc", "-abc" (dash at index 0) stays whole, and a null or empty name becomes "#".
            if (string.IsNullOrEmpty(RawName)) GroupName = "#";
            else {
                int idx = RawName.IndexOf('-');
                if (idx > 0) GroupName = RawName.Substring(0, idx);
                else GroupName = RawName;
            }
            Unevaluated = chkcfg.Unevaluated;
            // Aliases stays null when the directory has no entry; otherwise it holds the entry
            // minus this checker's own name, so an entry naming only itself gives an empty set and
            // HasAliases is false.
            if (CheckerConfigurationPage.aliasDirectory.Value
                .TryGetValue(RawName, out SortedSet <string> aliases)) {
                Aliases = new SortedSet<string>(aliases.Where((a) => !a.Equals( RawName)));
            }
            foreach (var kvp in metaCfg.Options) {
                switch (kvp.Value.OptionType)
                {
                    case QuickFixCheckerOptionConfiguration.CheckerOptionType.Text:
                        Options.Add(new TextCheckerOption(kvp.Key, kvp.Value, page == null));
                        break;
                    // Any option type other than Text falls through to the combo box editor.
                    default:
                    case QuickFixCheckerOptionConfiguration.CheckerOptionType.Combo:
                        Options.Add(new ComboBoxCheckerOption(kvp.Key, kvp.Value, page == null));
                        break;
                }
            }
        }

        /// <summary>
        /// Reruns the main constructor with the same page and configuration, then copies IsIncluded
        /// and, through a JSON round trip of Serialize, enabled, level and options. The new row has
        /// no _configurationSet yet, so none of these assignments reach other rows.
        /// </summary>
        public CheckerViewModel(CheckerViewModel clone)
            :this((clone._page?.Target as CheckerConfigurationPage), clone.CheckerConfiguration)
        {
            // Copied before Deserialize so the Enabled setter's auto-include check sees the source
            // row's inclusion rather than false.
            IsIncluded = clone.IsIncluded;
            JObject _clone_data = JObject.Parse(JsonConvert.SerializeObject(clone.Serialize()));
            Deserialize(_clone_data);
        }

        /// <summary>
        /// Resets level to the catalog default, enables the checker exactly when that default is
        /// public, and resets every option; on a selected row in a set these setters also push the
        /// defaults to the other selected visible rows.
        /// </summary>
        public void LoadDefaults()
        {
            var metaCfg = QuickFixCatalog.GetCheckerConfiguration( Name );
            Level = metaCfg.DefaultLevel;
            Enabled = metaCfg.DefaultLevel.IsPublic();
            foreach (var opt in Options) {
                opt.SetDefault();
            }
        }

        /// <summary>
        /// The finally block drops options, page and PropertyChanged subscribers even if an
        /// option's Cleanup throws; afterwards Options yields a fresh empty list, so OptionsEditor
        /// returns null.
        /// </summary>
        internal void Cleanup()
        {
            try {
                if (_editor != null) {
                    BindingOperations.ClearAllBindings(_editor);
                    _editor = null;
                }
                if (_indivOpts != null && _indivOpts.Count > 0) {
                    foreach (var opt in _indivOpts) {
                        opt.Cleanup();
                    }
                    _indivOpts.Clear();
                }
            } finally {
                _indivOpts = null;
                _page = null;
                PropertyChanged = null;
            }
        }

        /// <summary>
        /// Shape is {"enabled": bool, "level": int, "options": {key: option data}}, which
        /// Deserialize and ConfigurationSet read back.
        /// </summary>
        public JObject Serialize()
        {
            var options = new JObject();
            foreach (var opt in Options) {
                options[opt.Key] = opt.Serialize();
            }

            return new JObject() {
                ["enabled"] = Enabled,
                ["level"] = (int)Level,
                ["options"] = options,
            };
        }

        /// <summary>
        /// Each key is optional: a missing enabled, level or options entry leaves the current
        /// value, options absent from the data keep their state, and unknown option keys are
        /// ignored. Values go through the setters, so they spread like user edits on a selected row
        /// in a set.
        /// </summary>
        public void Deserialize( JObject data )
        {
            if( data.TryGetValue("enabled", out JToken _jen) ) {
                Enabled = _jen.Value<bool>();
            }

            if( data.TryGetValue("level", out JToken _jlv) ) {
                Level = (QuickFixLevel)_jlv.Value<int>();
            }

            Dictionary<string, JObject> opts = data["options"]?.ToObject<Dictionary<string, JObject>>();
            if (opts != null) {
                foreach (var opt in Options)
                {
                    if (opts.TryGetValue(opt.Key, out JObject opt_data))
                    {
                        opt.Deserialize(opt_data);
                    }
                }
            }
        }

        public QuickFixCheckerConfiguration CheckerConfiguration { get; }

        /// <summary>
        /// Null once the page is gone or is not a CheckerConfigurationPage.
        /// </summary>
        public CheckerConfigurationControl control => (_page?.Target as CheckerConfigurationPage)?.control;
        public bool IsCustomizeSetActive => control?.IsCustomizeSetActive ?? false;

        public string Name { get; }

        public string Description { get; }

        public string CategoryFriendlyName { get; }

        public string GroupName { get; }

        public string RawName { get; private set; }

        public bool Unevaluated { get; private set; }

        Visibility _Visibility = Visibility.Visible;
        public Visibility Visibility
        {
            get => _Visibility;
            set
            {
                if (value != _Visibility)
                {
                    _Visibility = value;
                    OnPropertyChanged("Visibility");
                }
            }
        }

        bool _optionsVisible = false;
        public bool OptionsExpanded {
            get => _optionsVisible;
            set {
                if (_optionsVisible != value) {
                    _optionsVisible = value;
                    OnPropertyChanged("OptionsExpanded");
                }
            }
        }

        bool _isIncluded;
        public readonly SortedSet<string> Aliases;

        /// <summary>
        /// CheckIsIncluded marks a row included only when it was off, is being enabled, is not yet
        /// included, the customize set is active and this row's control is not duplicating. The
        /// spread after the change check runs even when this row's value did not change, so
        /// reapplying the current value still pushes it to the other selected visible rows.
        /// </summary>
        public bool Enabled
        {
            get => _enabled;

            set
            {
                void CheckIsIncluded( CheckerViewModel cvm ) {
                  if( !cvm._enabled & value && !cvm.IsIncluded && cvm.IsCustomizeSetActive && !control.duplicateInProgress )
                    cvm.IsIncluded = true;
                }
                if (value != _enabled)
                {
                    CheckIsIncluded(this);
                    _enabled = value;
                    OnPropertyChanged("Enabled");
                    GroupToMiscTextConverter.NotifyCheckerPropertyChanged();
                }

                if (!_changingEnabled)
                    try
                    {
                        _changingEnabled = true;
                        if (_configurationSet?.AllCheckers != null)
                            foreach (var cvm in _configurationSet.AllCheckers)
                                if (cvm != null && !ReferenceEquals(cvm, this) && cvm.Selected && cvm.Visibility == Visibility.Visible)
                                {
                                    // Marking cvm included runs its IsIncluded setter, which has
                                    // its own guard and so spreads inclusion across the selection
                                    // as well.
                                    CheckIsIncluded(cvm);
                                    cvm.Enabled = value;
                                }
                    }
                    finally { _changingEnabled = false; }
            }
        }

        public bool Selected
        {
            get => _selected;
            set
            {
                if (value != _selected)
                {
                    _selected = value;
                    OnPropertyChanged("Selected");
                }
            }
        }

        /// <summary>
        /// Shared by every instance: while one row spreads a value, the rows it updates see the
        /// flag set and do not spread it again, which ends the recursion in the three setters.
        /// </summary>
        static bool _changingLevel = false;
        static bool _changingEnabled = false;
        static bool _changingIsIncluded = false;
        private List<CheckerOption> _indivOpts;
        private bool _selected;
        private bool _enabled;
        private QuickFixLevel _level;
        private WeakRef<VaOpsPageBase> _page;
        UIElement _editor;
        /// <summary>
        /// Set by the ConfigurationSet constructors; while null, Enabled, Level and IsIncluded
        /// change only this row.
        /// </summary>
        internal ConfigurationSet _configurationSet;

        public QuickFixLevel Level
        {
            get => _level;

            set
            {
                // QuickFixLevel.Unevaluated is silently ignored on rows that do not support it,
                // and nothing is spread.
                if (value == QuickFixLevel.Unevaluated && !Unevaluated)
                    return;

                if (value != _level) {
                    _level = value;
                    OnPropertyChanged("Level");
                }

                if (!_changingLevel)
                    try
                    {
                        _changingLevel = true;
                        if (_configurationSet?.AllCheckers != null)
                            foreach (var cvm in _configurationSet.AllCheckers)
                                if (cvm != null && !ReferenceEquals(cvm, this) && cvm.Selected && cvm.Visibility == Visibility.Visible) {
                                    if (value != QuickFixLevel.Unevaluated || cvm.Unevaluated)
                                        cvm.Level = value;
                                }
                    }
                    finally { _changingLevel = false; }
            }
        }
        /// <summary>
        /// Picks between the two level lists on CheckerConfigurationControl by the same flag the
        /// Level setter checks.
        /// </summary>
        public IEnumerable<QuickFixLevelViewModel> QuickFixLevels =>
            Unevaluated ? CheckerConfigurationControl.QuickFixLevelsUnevaluated : CheckerConfigurationControl.QuickFixLevels;

        /// <summary>
        /// Only notifies, refreshes group summaries and spreads to the selection under its own
        /// guard; it does not touch Enabled or Level.
        /// </summary>
        public bool IsIncluded
        {
            get => _isIncluded;

            set
            {
                if (_isIncluded  != value) {
                    _isIncluded = value;
                    OnPropertyChanged("IsIncluded");
                    GroupToMiscTextConverter.NotifyCheckerPropertyChanged();
                }

                if (!_changingIsIncluded)
                    try
                    {
                        _changingIsIncluded = true;
                        if (_configurationSet?.AllCheckers != null)
                            foreach (var cvm in _configurationSet.AllCheckers)
                                if (cvm != null && !ReferenceEquals(cvm, this) && cvm.Selected && cvm.Visibility == Visibility.Visible) {
                                    cvm.IsIncluded = value;
                                }
                    }
                    finally { _changingIsIncluded = false; }
            }
        }

        public bool IsHiddenByGroupCollapse { get; set; } = false;

        public bool IsGroupHeader { get; set; } = false;
        public bool IsGroupCollapsed { get; set; } = false;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The grid has a 3* label column, an auto-width splitter column and a 1* editor column, so
        /// labels start with three quarters of the star width.
        /// </summary>
        public UIElement OptionsEditor {
            get {
                if (Options.Count == 0)
                    return null;
                else if (_editor != null)
                    return _editor;
                Grid editor = new Grid();
                editor.Focusable = false;
                editor.Margin = new Thickness(19, 0, 0, 0);
                editor.Background = Brushes.Transparent;
                editor.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(3, GridUnitType.Star) });
                editor.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Auto) });
                editor.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

                Brush SplitterBackground = SystemColors.ActiveBorderBrush;
                Brush SplitterDots = SystemColors.ControlTextBrush;
                Brush BorderBrush = SystemColors.ActiveBorderBrush;

                // Brushes come from the page content's resources when found, otherwise from system
                // colours.
                FrameworkElement page_content = (_page?.Target as CheckerConfigurationPage)?.Content as FrameworkElement;
                if (page_content != null)
                {
                    SplitterBackground = page_content.TryFindResource("SplitterBackground") as Brush ?? SplitterBackground;
                    SplitterDots = page_content.TryFindResource("SplitterDots") as Brush ?? SplitterDots;
                    BorderBrush = page_content.TryFindResource("VsControlOutline") as Brush ?? BorderBrush;
                }

                var gridSplitter = new GridSplitter() {
                    Focusable = false, ResizeDirection = GridResizeDirection.Columns, VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Left,
                    ResizeBehavior = GridResizeBehavior.PreviousAndNext, Background = SplitterBackground, Foreground = SplitterDots, Width = 3
                };
                editor.Children.Add(gridSplitter);
                Grid.SetColumn(gridSplitter, 1);
                // A span of int.MaxValue keeps the splitter across every row; Grid clamps it to
                // the rows that exist.
                Grid.SetRowSpan(gridSplitter, int.MaxValue);

                // Options whose ValueEditor is null get no label or editor.
                for (int r = 0; r < Options.Count; r++)
                {
                    var opt = Options[r];
                    UIElement vedit = opt.ValueEditor;
                    if (vedit != null)
                    {
                        Label label = new Label() { Content = opt.FriendlyName + ":", Padding = new Thickness(3), Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center, Focusable = false };
                        // Only row 0 draws a top edge; later rows use the bottom edge of the row
                        // above, so with three options every line stays one unit thick.
                        Border border = new Border()
                        {
                            BorderThickness = r == 0 ? new Thickness(1, 1, 1, 1) : new Thickness(1, 0, 1, 1),
                            Child = label, BorderBrush = BorderBrush
                        };
                        editor.RowDefinitions.Add(new RowDefinition());
                        Grid.SetRow(border, r);
                        Grid.SetColumn(border, 0);
                        editor.Children.Add(border);

                        // With three options, row 0 is first and row 2 is last.
                        var content = new CheckerOptionContentControl() { Focusable = false, IsFirst = ( r == 0 ), IsLast = ( r == Options.Count - 1 ), Content = vedit };
                        Grid.SetRow(content, r);
                        Grid.SetColumn(content, 2);
                        editor.Children.Add(content);
                    }
                }

                return _editor = editor;
            }
        }

        /// <summary>
        /// Created on first access, so reading Options after Cleanup starts a new empty list.
        /// </summary>
        public List<CheckerOption> Options => _indivOpts ?? (_indivOpts = new List<CheckerOption>());

        public bool HasAliases => (Aliases?.Count ?? 0) > 0;

        /// <summary>
        /// One alias per line in the set's sorted order; empty when there are none.
        /// </summary>
        public string AliasesString => HasAliases ? string.Join("\n", Aliases) : "";
    }
}
