namespace TelvoVan.VaCodeInspections.PW
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Data;

    internal sealed class PWFacetFilter : UserControl
    {
        private readonly ICollectionView _view;
        private readonly ToggleButton _button;
        private readonly Popup _popup;
        private readonly CheckBox _showAll;
        private readonly CheckBox _chkCurrentFile;
        private readonly StackPanel _selection;
        private readonly TextBox _search;
        private readonly Button _btnClearSearch;
        private readonly ListBox _list;
        private readonly ObservableCollection<FacetItem> _items = new ObservableCollection<FacetItem>();
        private readonly HashSet<string> _checkedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly string _title;
        private string _searchText = "";
        private bool _suppressChanged;
        private int _thisClosedTicks = Environment.TickCount - DismissWindowMs - 1;
        /// <summary>The "just dismissed" window: a click on the toggle sends the popup to Closed first and then Checked, so within this many ticks of a closure the next open is treated as the same click and ignored.</summary>
        internal const int DismissWindowMs = 250;
        /// <summary>Tick count of the most recent filter-popup closure, shared by all filters.</summary>
        private static int _lastClosedTicks = Environment.TickCount - DismissWindowMs - 1;
        private static readonly Uri _themedControlsUri = new Uri("pack://application:,,,/VaWPFTheming;component/ThemedControls.xaml", UriKind.Absolute);
        private static readonly Uri _colorsUri = new Uri("pack://application:,,,/VaWPFTheming;component/Colors.xaml", UriKind.Absolute);
        private static readonly Uri _pwSharedUri = new Uri("pack://application:,,,/" + typeof(PWFacetFilter).Assembly.GetName().Name + ";component/PW/PWShared.xaml", UriKind.Absolute);
        /// <summary>The shared button-chrome dictionary (PW/PWShared.xaml).</summary>
        private static readonly ResourceDictionary _pwShared = new ResourceDictionary { Source = _pwSharedUri };

        public event EventHandler FilterChanged;

        /// <summary>Whether any filter popup was closed within the last DismissWindowMs ticks.</summary>
        internal static bool DismissedRecently()
        {
            return Environment.TickCount - _lastClosedTicks <= DismissWindowMs;
        }

        /// <summary>Marks that a filter popup has just been closed.</summary>
        internal static void NoteDismissed()
        {
            _lastClosedTicks = Environment.TickCount;
        }

        private sealed class FacetItem : INotifyPropertyChanged
        {
            private bool _checked;
            private int _count;
            private bool _showCount;

            public string Name { get; set; }

            public bool IsChecked
            {
                get { return _checked; }
                set { if (_checked != value) { _checked = value; OnPropertyChanged("IsChecked"); } }
            }

            public int Count
            {
                get { return _count; }
                set { if (_count != value) { _count = value; OnPropertyChanged("Display"); } }
            }

            public bool ShowCount
            {
                get { return _showCount; }
                set { if (_showCount != value) { _showCount = value; OnPropertyChanged("Display"); } }
            }

            public string Display
            {
                get { return _showCount ? Name + " (" + _count + ")" : Name; }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged(string n)
            {
                if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(n));
            }
        }

        public PWFacetFilter() : this("Filter", null, null)
        {
        }

        public PWFacetFilter(string title, string currentFileOptionLabel = null, string buttonTooltip = null)
        {
            _title = title ?? "Filter";

            // The same themed dictionaries the tool window's controls use, so inside the
            // popup the ListBox, CheckBoxes and TextBox come out in the theme's colours
            MergeTheme(this);

            _view = CollectionViewSource.GetDefaultView(_items);
            _view.Filter = delegate(object o)
            {
                FacetItem it = o as FacetItem;
                if (it == null) return true;
                return string.IsNullOrEmpty(_searchText) ||
                       (it.Name != null && it.Name.IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0);
            };

            // "Show all" sits above the selection so it stays usable while it overrides
            // the filter; the selection below it is kept and re-applies when unticked
            _showAll = new CheckBox
            {
                Content = "Show all",
                IsChecked = true,
                Margin = new Thickness(0, 0, 0, 6),
                ToolTip = "Ignore this filter and show everything. The selection below is kept - untick to apply it again."
            };
            _showAll.Checked += delegate { UpdateSelectionEnabled(); RaiseChanged(); };
            _showAll.Unchecked += delegate { UpdateSelectionEnabled(); RaiseChanged(); };

            // Live search box: filters the list view below as the user types
            _search = new TextBox
            {
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0, 0, 18, 0)
            };
            _search.TextChanged += delegate
            {
                _searchText = _search.Text ?? "";
                _btnClearSearch.Visibility = _searchText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                _view.Refresh();
            };

            _btnClearSearch = new Button
            {
                Content = "\u2715",
                FontSize = 10,
                Width = 16,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 1, 2, 1),
                Visibility = Visibility.Collapsed,
                ToolTip = "Clear filter"
            };
            _btnClearSearch.Style = (Style)_pwShared["FilterClearButton"];
            _btnClearSearch.Click += delegate { _search.Clear(); _search.Focus(); };

            // Search box with the clear button overlaid inside, at its right edge
            Grid searchBox = new Grid();
            searchBox.Children.Add(_search);
            searchBox.Children.Add(_btnClearSearch);

            // All/None/Invert as equal-width buttons
            Button btnAll = new Button { Content = "All", MinWidth = 48, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0) };
            Button btnNone = new Button { Content = "None", MinWidth = 48, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0) };
            Button btnInvert = new Button { Content = "Invert", MinWidth = 48, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0), ToolTip = "Tick what is unticked and vice versa (all values, not just the ones the filter shows)" };
            btnAll.Click += delegate { SetAllVisible(true); };
            btnNone.Click += delegate { SetAllVisible(false); };
            btnInvert.Click += delegate { InvertAll(); };

            DockPanel searchRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            DockPanel.SetDock(btnInvert, Dock.Right);
            DockPanel.SetDock(btnNone, Dock.Right);
            DockPanel.SetDock(btnAll, Dock.Right);
            TextBlock searchLbl = new TextBlock { Text = "Filter:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
            DockPanel.SetDock(searchLbl, Dock.Left);
            searchRow.Children.Add(btnInvert); searchRow.Children.Add(btnNone); searchRow.Children.Add(btnAll);
            searchRow.Children.Add(searchLbl); searchRow.Children.Add(searchBox);

            _list = new ListBox
            {
                ItemsSource = _view,
                MaxHeight = 320,
                MinWidth = 260,
                MaxWidth = 560,
                BorderThickness = new Thickness(1),
                ItemTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse("<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><CheckBox IsChecked='{Binding IsChecked, Mode=TwoWay}' ToolTip='{Binding Name}'><TextBlock Text='{Binding Display}' TextTrimming='CharacterEllipsis'/></CheckBox></DataTemplate>")
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
            _list.Background = Brushes.Transparent;
            _list.SetResourceReference(Control.ForegroundProperty, "ListViewTextNormal");
            _list.SetResourceReference(Control.BorderBrushProperty, "ListViewBorder");
            _list.ItemContainerStyle = MakeListBoxItemStyle();
            ScrollViewer.SetVerticalScrollBarVisibility(_list, ScrollBarVisibility.Auto);

            // Optional pinned option at the top (e.g. "Current File Only"), independent of the
            // item list
            if (!string.IsNullOrEmpty(currentFileOptionLabel))
            {
                _chkCurrentFile = new CheckBox
                {
                    Content = currentFileOptionLabel,
                    Margin = new Thickness(16, 0, 0, 0),
                    ToolTip = "Keep the file open in the editor in the list, whatever this filter says"
                };
                _chkCurrentFile.Checked += delegate { RaiseChanged(); };
                _chkCurrentFile.Unchecked += delegate { RaiseChanged(); };
            }

            // One line holds the "Current File Only" option (right) and the
            // "Show all" override (left)
            DockPanel toggleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            if (_chkCurrentFile != null)
            {
                DockPanel.SetDock(_chkCurrentFile, Dock.Right);
                toggleRow.Children.Add(_chkCurrentFile);
            }
            toggleRow.Children.Add(_showAll);

            // The selection controls - the ones "Show all" switches off
            _selection = new StackPanel();
            _selection.Children.Add(searchRow);
            _selection.Children.Add(_list);

            StackPanel panel = new StackPanel { Margin = new Thickness(6) };
            panel.Children.Add(toggleRow);
            panel.Children.Add(_selection);

            // Popup body in the theme's drop-down colours
            Border popupBorder = new Border
            {
                Child = panel,
                BorderThickness = new Thickness(1)
            };
            popupBorder.SetResourceReference(Border.BackgroundProperty, "VsDDPopupBackground");
            popupBorder.SetResourceReference(Border.BorderBrushProperty, "VsDDPopupBorder");
            MergeTheme(popupBorder);

            // The placement target is set to the toggle right before the popup opens
            _popup = new Popup
            {
                PlacementTarget = null,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                Child = popupBorder
            };
            // Stamped on every closure: the toggle click closes the popup first and its Checked would re-open it right after
            _popup.Closed += delegate { _thisClosedTicks = Environment.TickCount; _button.IsChecked = false; NoteDismissed(); };

            _button = new ToggleButton
            {
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(0, 0, 4, 0),
                ToolTip = buttonTooltip ?? ("Show only the results you tick here (" + _title.ToLowerInvariant() + ")")
            };
            _button.SetResourceReference(FrameworkElement.StyleProperty, "StandardToggleButton");
            _button.Checked += delegate {
                if (Environment.TickCount - _thisClosedTicks <= PWFacetFilter.DismissWindowMs) { _button.IsChecked = false; return; }
                _popup.PlacementTarget = _button; _popup.IsOpen = true;
            };
            _button.Unchecked += delegate { _popup.IsOpen = false; };

            UpdateSelectionEnabled();
            UpdateButtonText();
            Content = _button;
        }

        /// <summary>"Show all" set: the selection controls and the "Current File Only" option move out of reach (dimmed, not hit-testable) yet keep showing their ticks.</summary>
        private void UpdateSelectionEnabled()
        {
            bool parked = IsShowAll;
            Park(_selection, parked);
            if (_chkCurrentFile != null) Park(_chkCurrentFile, parked);
        }

        /// <summary>One control out of reach / back in reach: dimmed, not hit-testable, out of tab order.</summary>
        private static void Park(FrameworkElement fe, bool parked)
        {
            fe.IsHitTestVisible = !parked;
            KeyboardNavigation.SetTabNavigation(fe, parked ? KeyboardNavigationMode.None : KeyboardNavigationMode.Continue);
            fe.Opacity = parked ? 0.5 : 1.0;
        }

        /// <summary>Builds the list from the observed values. Checked names that are not in the new set are remembered anyway (so the state survives a full rebuild).</summary>
        public void SetItems(IEnumerable<string> values)
        {
            _suppressChanged = true;
            try
            {
                DetachAll();
                _items.Clear();
                foreach (string v in (values ?? Enumerable.Empty<string>()).Where(v => v != null).Distinct())
                {
                    FacetItem it = new FacetItem { Name = v, IsChecked = _checkedNames.Contains(v) };
                    it.PropertyChanged += Item_PropertyChanged;
                    _items.Add(it);
                }
            }
            finally
            {
                _suppressChanged = false;
            }
            UpdateButtonText();
        }

        /// <summary>Carries a value's checked state over a rename.</summary>
        public void RenameValue(string oldName, string newName)
        {
            if (string.IsNullOrEmpty(oldName) || string.IsNullOrEmpty(newName) || string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase)) return;
            if (_checkedNames.Remove(oldName)) _checkedNames.Add(newName);
        }

        /// <summary>Updates the per-value counts and shows them next to each name in the list.</summary>
        public void SetCounts(IReadOnlyDictionary<string, int> counts)
        {
            foreach (FacetItem it in _items)
            {
                int c = 0;
                if (counts != null) counts.TryGetValue(it.Name, out c);
                it.Count = c;
                it.ShowCount = true;
            }
        }

        /// <summary>Names of the currently checked values.</summary>
        private List<string> ActiveNames()
        {
            return _checkedNames.ToList();
        }

        /// <summary>Number of currently checked values.</summary>
        public int CheckedCount
        {
            get { return _checkedNames.Count; }
        }

        /// <summary>
        /// Normalized include constraint for the analysis (null = show all).
        /// </summary>
        public List<string> GetInclude()
        {
            return IsShowAll ? null : ActiveNames();
        }

        public bool HideValue(string name)
        {
            if (string.IsNullOrEmpty(name) || _items.Count == 0) return false;
            bool re = IsShowAll, solo = re && _items.Any(it => !_checkedNames.Contains(it.Name) && !string.Equals(it.Name, name, StringComparison.OrdinalIgnoreCase));
            _suppressChanged = true;
            try
            {
                foreach (FacetItem it in _items)
                {
                    if (string.Equals(it.Name, name, StringComparison.OrdinalIgnoreCase)) it.IsChecked = false;
                    else if (re) it.IsChecked = true;          // everything but the value
                }
                if (re) _showAll.IsChecked = false;
            }
            finally { _suppressChanged = false; }
            UpdateSelectionEnabled(); RaiseChanged();
            return solo;
        }

        /// <summary>
        /// When set, the filter is ignored and everything is shown.
        /// </summary>
        public bool IsShowAll
        {
            get { return _showAll.IsChecked == true; }
            set
            {
                _suppressChanged = true;
                try
                {
                    _showAll.IsChecked = value;
                }
                finally
                {
                    _suppressChanged = false;
                }
                UpdateSelectionEnabled();
                UpdateButtonText();
            }
        }

        /// <summary>
        /// Whether the "Current File Only" checkbox (if present) is checked.
        /// </summary>
        public bool IncludeCurrentFile
        {
            get { return _chkCurrentFile != null && _chkCurrentFile.IsChecked == true; }
            set
            {
                if (_chkCurrentFile == null) return;
                _suppressChanged = true;
                try
                {
                    _chkCurrentFile.IsChecked = value;
                }
                finally
                {
                    _suppressChanged = false;
                }
            }
        }

        /// <summary>
        /// The checked names, one per line, empty when none - the persisted form. Matching is by name, so a remembered value that is not in the current list simply ticks nothing.
        /// </summary>
        public string GetCheckedState()
        {
            return string.Join("\n", _checkedNames);
        }

        /// <summary>Like GetCheckedState, but only the names that are currently in the list (all remembered names when the list is empty).</summary>
        public string GetPrunedCheckedState()
        {
            if (_items.Count == 0) return GetCheckedState();
            HashSet<string> current = new HashSet<string>(_items.Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
            return string.Join("\n", _checkedNames.Where(current.Contains));
        }

        /// <summary>Restores a persisted state (one name per line, same format as GetCheckedState). Replaces the memory and re-ticks the current items from it.</summary>
        public void SetCheckedState(string state)
        {
            HashSet<string> wanted = new HashSet<string>((state ?? "").Split('\n').Where(s => s.Length > 0), StringComparer.OrdinalIgnoreCase);
            _suppressChanged = true;
            try
            {
                // Tick checkboxes in place rather than rebuilding the items collection
                foreach (FacetItem it in _items) it.IsChecked = wanted.Contains(it.Name);
                _checkedNames.Clear(); foreach (string n in wanted) _checkedNames.Add(n);
            }
            finally
            {
                _suppressChanged = false;
            }
            UpdateButtonText();
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "IsChecked") return;
            FacetItem it = (FacetItem)sender;
            if (it.IsChecked) _checkedNames.Add(it.Name);
            else _checkedNames.Remove(it.Name);
            RaiseChanged();
        }

        private void InvertAll()
        {
            _suppressChanged = true;
            try
            {
                foreach (FacetItem it in _items) it.IsChecked = !it.IsChecked;
            }
            finally
            {
                _suppressChanged = false;
            }
            RaiseChanged();
        }

        private void SetAllVisible(bool value)
        {
            _suppressChanged = true;
            try
            {
                // Visible = the items the search box leaves in the list
                foreach (object o in _view)
                {
                    ((FacetItem)o).IsChecked = value;
                }
            }
            finally
            {
                _suppressChanged = false;
            }
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            UpdateButtonText();
            if (!_suppressChanged && FilterChanged != null) FilterChanged(this, EventArgs.Empty);
        }

        private void UpdateButtonText()
        {
            int total = _items.Count;
            if (total == 0)
            {
                _button.Content = _title;
                return;
            }
            int active = _items.Count(i => i.IsChecked);
            _button.Content = IsShowAll || active == 0
                ? string.Format("{0} ({1})", _title, total)
                : string.Format("{0} ({1}/{2})", _title, active, total);
        }

        private void DetachAll()
        {
            foreach (FacetItem it in _items) it.PropertyChanged -= Item_PropertyChanged;
        }

        /// <summary>Item container style for the list: the theme's hover background on hover, the selection pair when selected.</summary>
        private static Style MakeListBoxItemStyle()
        {
            Style s = new Style(typeof(ListBoxItem))
            {
                Setters =
                {
                    new Setter(FrameworkElement.FocusVisualStyleProperty, null),
                    new Setter(Control.BackgroundProperty, Brushes.Transparent),
                    new Setter(Control.PaddingProperty, new Thickness(2, 1, 2, 1)),
                    new Setter(Control.BorderThicknessProperty, new Thickness(0)),
                    new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)
                }
            };
            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("ListViewItemBackgroundHover")));
            s.Triggers.Add(hover);
            Trigger sel = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
            sel.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("ListViewItemBackgroundSelected")));
            sel.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("ListViewTextSelected")));
            s.Triggers.Add(sel);
            return s;
        }

        /// <summary>Merges the themed-controls and colour dictionaries plus the shared button-chrome dictionary into an element's own resources.</summary>
        internal static void MergeTheme(FrameworkElement fe)
        {
            fe.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = _themedControlsUri });
            fe.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = _colorsUri });
            fe.Resources.MergedDictionaries.Add(_pwShared);
        }
    }
}
