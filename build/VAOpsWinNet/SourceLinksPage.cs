using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using VAOpsWinNet.SourceLinks;

namespace VAOpsWinNet
{
    /// <summary>The "Source Links" page: the model the Source Links package fills and applies (ISourceLinksViewModelService).</summary>
    [PageClass(PageNames.SourceLinks, PageClassKind.GUI)]
    public class SourceLinksPage : PageControl
    {
        private ISourceLinksViewModelService _service;
        private SourceLinksViewModel _model;
        private readonly DockPanel _root = new DockPanel();
        private readonly DataGrid _list = new DataGrid { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single, Height = 160 };
        private readonly ComboBox _plugins = new ComboBox();

        private SourceLinkModel Selected => _list.SelectedItem as SourceLinkModel;

        internal override void PageSetup(OptionsDataContext odc)
        {
            base.PageSetup(odc);
            _service = Utils.ImportService<ISourceLinksViewModelService>();
            if (!Load())
            {
                Content = new TextBlock { Text = "Source Links package failed to load." };
                return;
            }

            var top = new StackPanel { Orientation = Orientation.Horizontal };
            top.Children.Add(Bind(new CheckBox { Content = "_Enable Source Links", VerticalAlignment = VerticalAlignment.Center }, ToggleButton.IsCheckedProperty, "Enabled"));
            top.Children.Add(new Label { Content = "Open _with", Margin = new Thickness(16, 0, 0, 0) });
            top.Children.Add(Bind(new ComboBox { ItemsSource = new[] { "Double-Click", "Ctrl+Left-Click", "Alt+Left-Click" } }, Selector.SelectedIndexProperty, "OpenWith"));
            top.Children.Add(Bind(new CheckBox { Content = "S_how action", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) }, ToggleButton.IsCheckedProperty, "ShowAction"));

            _list.SetBinding(ItemsControl.ItemsSourceProperty, "ConfigList");
            _list.Columns.Add(new DataGridCheckBoxColumn { Header = "Enabled", Binding = new Binding("Enabled") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
            _list.Columns.Add(new DataGridTextColumn { Header = "Name", Binding = new Binding("Name"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _list.SelectionChanged += (s, e) =>
            {
                foreach (SourceLinkModel link in e.RemovedItems)
                    link.Selected = false;
                foreach (SourceLinkModel link in e.AddedItems)
                    link.Selected = true;
            };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(MakeButton("_Add", () => Add(_service.CreateLink(false))));
            buttons.Children.Add(MakeButton("_Duplicate", () => Add(Selected == null ? null : _service.CloneLink(Selected))));
            buttons.Children.Add(MakeButton("_Remove", () => _model.ConfigList.Remove(Selected)));
            buttons.Children.Add(MakeButton("Direct_ories...", () =>
            {
                _model.DialogHandle = new WindowInteropHelper(Window.GetWindow(this)).Handle;
                _model.RaiseDirectoriesClicked();
            }));

            // The selected link's fields.
            var details = new StackPanel();
            details.SetBinding(DataContextProperty, new Binding("SelectedItem") { Source = _list });
            details.Children.Add(Row("_Name", Bind(new TextBox(), TextBox.TextProperty, "Name")));
            details.Children.Add(Row("S_cope", Bind(new ComboBox { ItemsSource = new[] { "User", "Solution" }, IsEnabled = _service.HasSolution() }, Selector.SelectedIndexProperty, "Scope")));
            details.Children.Add(Row("_Plug-in", Bind(_plugins, Selector.SelectedIndexProperty, "Plugin")));
            details.Children.Add(Bind(MakeButton("_Configure", () => Selected?.RaiseConfigureClicked()), IsEnabledProperty, "PluginIsConfigurable"));
            var pattern = Row("_Keywords", Bind(new TextBox(), TextBox.TextProperty, "Pattern"), enabled: "PatternIsEnabled");
            ((Label)pattern.Children[0]).SetBinding(ContentProperty, "PatternLabel");
            details.Children.Add(pattern);
            details.Children.Add(Row("_Suffixes", Bind(new TextBox(), TextBox.TextProperty, "Suffixes"), visible: "SuffixesIsVisible"));
            details.Children.Add(Row("_Value", Bind(new ComboBox { ItemsSource = new[] { "Number", "String" } }, Selector.SelectedIndexProperty, "ValueType"), visible: "ValueTypeIsVisible"));
            details.Children.Add(Row("_Behavior", Bind(new ComboBox { ItemsSource = new[] { "Open URL in External Browser", "Open URL in Internal Browser", "Shell Execute" } }, Selector.SelectedIndexProperty, "Behavior"), enabled: "BehaviorIsEnabled"));
            details.Children.Add(Row("_URL / Exe", Bind(new TextBox(), TextBox.TextProperty, "UrlExe"), enabled: "UrlExeIsEnabled"));
            details.Children.Add(Row("E_xe Args", Bind(new TextBox(), TextBox.TextProperty, "ExeArgs"), enabled: "ExeArgsIsEnabled"));

            // The links can be edited while Source Links is enabled (the service takes the links then).
            var links = new StackPanel { Margin = new Thickness(0, 8, 0, 0), Width = 560 };
            links.SetBinding(IsEnabledProperty, "Enabled");
            links.Children.Add(_list);
            links.Children.Add(buttons);
            links.Children.Add(details);
            DockPanel.SetDock(top, Dock.Top);
            _root.Children.Add(top);
            _root.Children.Add(links);
            Content = _root;
        }

        // The service lets go of a model once it has applied or cancelled it, so each load takes a new one.
        private bool Load()
        {
            _model = new SourceLinksViewModel();
            if (_service == null || !_service.Initialize(_model))
                return false;
            _root.DataContext = _model;
            _plugins.ItemsSource = _model.PluginList;
            return true;
        }

        private void Add(SourceLinkModel link)
        {
            if (link == null)
                return;
            _model.ConfigList.Add(link);
            _list.SelectedItem = link;
        }

        internal override void DialogClosed(bool result)
        {
            base.DialogClosed(result);
            if (result)
                _model?.RaiseSaveRequest();
            else
                _model?.RaiseCancelRequest();
        }

        internal void Apply()
        {
            if (_model == null)
                return;
            _model.RaiseSaveRequest();
            Load();
        }

        private static T Bind<T>(T element, DependencyProperty property, string path) where T : FrameworkElement
        {
            element.SetBinding(property, new Binding(path) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            return element;
        }

        private static Button MakeButton(string text, Action click)
        {
            var button = new Button { Content = text, MinWidth = 75, Margin = new Thickness(0, 4, 8, 4), HorizontalAlignment = HorizontalAlignment.Left };
            button.Click += (s, e) => click();
            return button;
        }

        private static DockPanel Row(string label, FrameworkElement control, string enabled = null, string visible = null)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new Label { Content = label, Target = control, Width = 90 });
            row.Children.Add(control);
            if (enabled != null)
                control.SetBinding(IsEnabledProperty, enabled);
            if (visible != null)
                row.SetBinding(VisibilityProperty, new Binding(visible) { Converter = new BooleanToVisibilityConverter() });
            return row;
        }
    }
}
