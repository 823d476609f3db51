/*
 * Builds a fixed two-level tree of options pages and shows it in a WPF TreeView, either as the
 * nested tree or as a flat list filtered by search text. The constructor fills two parallel
 * collections from the same page list. NormalModels holds the top-level pages, with each subpage
 * in its parent's Children. FilterModels holds one childless item per page, and subpage items get
 * a dimmed "Parent | " prefix. ApplyFilter refills VisibleModels, which is the TreeView's
 * ItemsSource, from one of the two and sets a flag. The container Loaded handler reads that flag
 * to hide expander arrows, and the Loaded and Expanded handlers select the item matching
 * PageContext.LastActiveOptionsPage.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;

namespace VAOpsWinNet
{
    /// <summary>
    /// Interaction logic for OptionsTreeView.xaml
    /// </summary>
    public partial class OptionsTreeView : UserControl
    {
        /// <summary>
        /// Holds only top-level pages; a subpage's item is reachable only through its parent's
        /// Children.
        /// </summary>
        public ObservableCollection<PageTreeItemModel> NormalModels { get; } = new ObservableCollection<PageTreeItemModel>();
        /// <summary>
        /// Flat, in creation order, with no children, so a filter item's context comes from its own
        /// page name alone.
        /// </summary>
        public ObservableCollection<PageTreeItemModel> FilterModels { get; } = new ObservableCollection<PageTreeItemModel>();
        public ObservableCollection<PageTreeItemModel> VisibleModels { get; } = new ObservableCollection<PageTreeItemModel>();

        public OptionsTreeView()
        {
            InitializeComponent();

            // CreateItems must run first, because ApplyFilter(null) copies NormalModels into
            // VisibleModels.
            CreateItems(NormalModels, FilterModels);
            ApplyFilter(null);

            // WPF refuses to use ItemsSource while the Items collection still has entries, so any
            // items declared in XAML are removed first.
            View.Items.Clear();
            View.ItemsSource = VisibleModels;
        }

        /// <summary>
        /// CreateItems runs only in the constructor, so after this ApplyFilter has nothing left to
        /// show.
        /// </summary>
        public void Cleanup()
        {
            NormalModels.Clear();
            FilterModels.Clear();
            VisibleModels.Clear();

            DataContext = null;
        }

        public void ApplyFilter(string filter)
        {
            VisibleModels.Clear();

            // Null, empty and whitespace-only text all restore the nested tree.
            if (string.IsNullOrWhiteSpace(filter))
            {
                // Read by TreeViewItem_Loaded when the containers for the newly added items load.
                hideExpanders = false;
                foreach (var item in NormalModels)
                    VisibleModels.Add(item);
            }
            else
            {
                hideExpanders = true;
                var info_filter = Highlighting.Filters.BuildFilter(filter, true);

                foreach (var item in FilterModels)
                {
                    // Pages whose context cannot be resolved are left out of the filtered list
                    // rather than shown.
                    if (item.TryGetContext(out var ctx) && Highlighting.IsFilterApplicable(ctx, info_filter))
                        VisibleModels.Add(item);
                }
            }
        }

        private bool hideExpanders = false;

        private static void CreateItems(ObservableCollection<PageTreeItemModel> normal_items, ObservableCollection<PageTreeItemModel> filter_items)
        {
            // Creates both copies of one page: a flat filter copy, and a tree copy that is
            // returned so later calls can use it as their parent.
            PageTreeItemModel CreateModels(string pageName, PageTreeItemModel pageParent)
            {
                // Top-level pages also get a filter copy, so a search can match both "Editor" and
                // "Editor | Coloring".
                filter_items.Add(new PageTreeItemModel(pageName, pageParent, true));

                var item = new PageTreeItemModel(pageName, pageParent, false);
                if (pageParent == null)
                {
                    normal_items.Add(item);
                }
                else
                {
                    pageParent.Children.Add(item);
                }

                return item;
            }

            // Call order sets display order, both among top-level pages and within each parent's
            // Children.
            var editor = CreateModels("Editor", null);

            CreateModels("Coloring", editor);
            CreateModels("Underlining", editor);
            CreateModels("Highlighting", editor);
            CreateModels("Floating Elements", editor);
            CreateModels("Smart Select", editor);
            CreateModels("Display", editor);
            CreateModels("Mouse", editor);

            var navigation = CreateModels("Navigation", null);

            CreateModels("Goto", navigation);
            CreateModels("Source Links", navigation);
            CreateModels("VA Hashtags", navigation);

            var suggestions = CreateModels("Suggestions", null);
            CreateModels("Enhanced Listboxes", suggestions);

            var projects = CreateModels("Projects", null);
            CreateModels("Projects and Files", projects);
            CreateModels("C/C++ Directories", projects);

            CreateModels("Code Generation", null);
            CreateModels("Code Inspection", null);
            CreateModels("VA Intelligence", null);
            CreateModels("Debug Assistance", null);
            CreateModels("Games & GPUs", null);

            var advanced = CreateModels("Advanced", null);
            CreateModels("Performance", advanced);
            CreateModels("Logging and Recovery", advanced);
            CreateModels("Startup", advanced);
            CreateModels("System Info", advanced);
        }

        /// <summary>
        /// When a node expands, selects the child that was the last active page. If that child's
        /// container is not generated yet, nothing is selected here, and TreeViewItem_Loaded
        /// selects it once the container loads. Stops after the first name match.
        /// </summary>
        private void TreeViewItem_Expanded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is TreeViewItem item && item.Items.Count > 0)
            {
                foreach (PageTreeItemModel child in item.Items)
                {
                    if (string.Equals(PageContext.LastActiveOptionsPage, child.PageName))
                    {
                        if ((item.ItemContainerGenerator.ContainerFromItem(child) is TreeViewItem child_item))
                        {
                            child_item.IsSelected = true;
                        }

                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Pairs with the subscription in TreeViewItem_Loaded, so a container that loads again does
        /// not get a second Expanded handler.
        /// </summary>
        private void TreeViewItem_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is TreeViewItem item)
            {
                item.Expanded -= TreeViewItem_Expanded;
            }
        }

        private void TreeViewItem_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is TreeViewItem item)
            {
                item.Expanded += TreeViewItem_Expanded;

                if (item.DataContext is PageTreeItemModel model)
                {
                    if (string.Equals(PageContext.LastActiveOptionsPage, model.PageName))
                    {
                        item.IsSelected = true;
                    }
                }

                // In filtered mode, the arrow is hidden rather than collapsed, and the header's
                // left margin is set to 4. If the template lacks an element named "Expander" or
                // "PART_Header", the container is left unchanged.
                if (hideExpanders)
                {
                    if (item.Template.FindName("Expander", item) is System.Windows.FrameworkElement expander)
                    {
                        if (item.Template.FindName("PART_Header", item) is System.Windows.FrameworkElement header)
                        {
                            expander.Visibility = System.Windows.Visibility.Hidden;
                            header.Margin = new System.Windows.Thickness(4, header.Margin.Top, header.Margin.Right, header.Margin.Bottom);
                        }
                    }
                }
            }
        }

        public class PageTreeItemModel
        {
            public ObservableCollection<PageTreeItemModel> Children { get; }
            public string PageName { get; }
            public object Header { get; }

            /// <summary>
            /// Resolves a context in three steps: the page's own name, then the active page if it
            /// is a direct child, then the first child, recursively. For example, when a parent has
            /// no context of its own and the active page is its second child, that child's context
            /// is returned instead of the first child's.
            /// </summary>
            public bool TryGetContext(out PageContext ctx)
            {
                if (PageContext.TryGetByName(PageName, out ctx))
                    return true;

                var active_page = PageControl.Active?.Context;
                if (active_page != null && Children.Where(pm => pm.PageName == active_page.PageName).FirstOrDefault() != null)
                {
                    ctx = active_page;
                    return true;
                }

                if (Children.Count > 0)
                    return Children[0].TryGetContext(out ctx);

                ctx = null;
                return false;
            }

            public PageTreeItemModel(string pageName, PageTreeItemModel parent, bool forFilter)
            {
                Children = new ObservableCollection<PageTreeItemModel>();
                PageName = pageName;
                // Tree items and top-level filter items show just the name. A filtered subpage
                // shows e.g. "Editor | " at 0.7 opacity followed by "Coloring".
                if (!forFilter || parent == null)
                {
                    Header = new TextBlock() { Style = null, Text = pageName };
                }
                else
                {
                    var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                    panel.Children.Add(new TextBlock() { Style = null, Text = parent.PageName + " | ", Opacity = 0.7 });
                    panel.Children.Add(new TextBlock() { Style = null, Text = pageName });

                    Header = panel;
                }
            }
        }
    }
}
