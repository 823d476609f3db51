using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.Shell;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// Tree-based project picker: solution folders with checkbox cascade (check a folder - all
    /// nested projects are included; part checked - indeterminate), multi-selection with
    /// Explorer-style ctrl/shift clicks, incremental filter, and ordering modes:
    /// by solution folders - the solution tree, by name, by solution tree order (flat).
    /// Projects that cannot be inspected show the reason next to their name; a solution holding
    /// the Unreal Engine sources gets a warning, and the All button leaves them out while the
    /// option to skip them is on (None still clears everything).
    /// </summary>
    internal partial class PWProjectPickerDialog : UserControl
    {
        /// <summary>Order of project and folder names: current culture, case-insensitive.</summary>
        private static readonly StringComparer NameOrder = StringComparer.CurrentCultureIgnoreCase;

        /// <summary>Combo box item index - PWProjectOrder value, same order as the items in the XAML.</summary>
        private static readonly PWProjectOrder[] _comboOrders = new[]
        {
            PWProjectOrder.SolutionFolders,
            PWProjectOrder.SolutionOrder,
            PWProjectOrder.ByName
        };

        internal static IEnumerable<PWPickerNode> AllNodes(IEnumerable<PWPickerNode> nodes)
        {
            foreach (PWPickerNode node in nodes)
            {
                yield return node;
                foreach (PWPickerNode child in AllNodes(node.Children))
                    yield return child;
            }
        }

        /// <summary>True - user pressed OK.</summary>
        public bool Accepted { get; private set; }
        /// <summary>GUIDs of the projects left unchecked when OK was pressed.</summary>
        public List<string> ExcludedGuids { get; private set; }
        /// <summary>
        /// True when the checked set differs from the initially included projects found in the
        /// tree. Compared as sets, ignoring case: a reordering is not a change.
        /// </summary>
        public bool Changed { get; private set; }

        private readonly ObservableCollection<PWPickerNode> _roots = new ObservableCollection<PWPickerNode>();
        private readonly List<PWProjectTreeNode> _source;
        private readonly HashSet<string> _initialIncluded;
        private PWProjectOrder _order;
        private bool _uiReady;
        private PWPickerNode _anchor;
        private bool _showsUnrealWarning;
        private const string ConfigScope = "Projects";
        private const string OrderKey = "PickerOrder";
        /// <summary>
        /// Whether the All button leaves the Unreal Engine sources unchecked - follows the option
        /// to skip the Unreal Engine project.
        /// </summary>
        private readonly bool _skipUnrealOnAll = PWSettingsStore.Global.SkipUnrealEngineProject;

        private PWProjectPickerDialog(IEnumerable<PWProjectTreeNode> tree, IEnumerable<string> includedGuids, bool showPerformanceHint)
        {
            this.InitializeComponent();
            if (showPerformanceHint)
                bdHint.Visibility = Visibility.Visible;

            _initialIncluded = new HashSet<string>(includedGuids ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            _source = (tree ?? Enumerable.Empty<PWProjectTreeNode>()).ToList();
            _order = LoadOrder();
            cmbOrder.SelectedIndex = Math.Max(0, Array.IndexOf(_comboOrders, _order));

            BuildRoots(_initialIncluded);
            ShowUnrealWarning();
            // Only projects present in the tree count as initially included, so a GUID that is
            // no longer in the solution is not taken for a change.
            _initialIncluded.IntersectWith(AllNodes(_roots)
                .Where(n => !n.IsFolder)
                .Select(n => n.Guid ?? string.Empty));
            treeProjects.ItemsSource = _roots;
            _uiReady = true;
            UpdateStatus();
        }

        /// <summary>
        /// Shows the warning about the Unreal Engine sources among the projects, if there are any.
        /// </summary>
        private void ShowUnrealWarning()
        {
            List<PWPickerNode> unrealProjects = AllNodes(_roots).Where(n => !n.IsFolder && n.IsUnrealEngine).ToList();
            if (unrealProjects.Count == 0)
                return;

            txtUnrealWarningTitle.Text = unrealProjects.Count == 1
                ? unrealProjects[0].Name + " holds the whole Unreal Engine source"
                : "This solution holds the Unreal Engine sources";
            string text = "Tens of thousands of files, against a few hundred in a game project: inspecting it takes hours and makes the database many times larger. Leave it unchecked unless you work on the engine itself.";
            // Only when the All button actually leaves it out.
            if (_skipUnrealOnAll)
                text += " The All button leaves it out while \"Skip the Unreal Engine project when including all projects\" is set in Visual Assist Options.";
            txtUnrealWarning.Text = text;
            bdUnrealWarning.Visibility = Visibility.Visible;
            _showsUnrealWarning = true;
        }

        /// <summary>
        /// Builds the roots for the current order with <paramref name="included"/> as the check
        /// state. The root collection is refilled in place.
        /// </summary>
        private void BuildRoots(HashSet<string> included)
        {
            _roots.Clear();
            _anchor = null;
            switch (_order)
            {
                case PWProjectOrder.ByName:
                    // Flat list of projects only, sorted by name. Solution folders do not affect
                    // the order, so folders are not shown at all - otherwise checking a project
                    // would still cascade to its parent folder.
                    foreach (PWProjectTreeNode p in Projects(_source).OrderBy(p => p.Name, NameOrder))
                        _roots.Add(Leaf(p, included));
                    break;
                case PWProjectOrder.SolutionOrder:
                    // Flat list of projects in the order of the solution tree, depth first.
                    // Solution folders are not shown, so checking a project does not cascade
                    // to a parent folder.
                    foreach (PWProjectTreeNode p in Projects(_source))
                        _roots.Add(Leaf(p, included));
                    break;
                default:
                    foreach (PWProjectTreeNode node in Sorted(_source))
                        _roots.Add(Build(node, null, included));
                    break;
            }
        }

        private static IEnumerable<PWProjectTreeNode> Sorted(IEnumerable<PWProjectTreeNode> nodes)
        {
            return nodes.OrderBy(n => n.IsFolder ? 0 : 1).ThenBy(n => n.Name, NameOrder);
        }

        private static IEnumerable<PWProjectTreeNode> Projects(IEnumerable<PWProjectTreeNode> nodes)
        {
            foreach (PWProjectTreeNode n in Sorted(nodes))
            {
                if (!n.IsFolder)
                    yield return n;
                foreach (PWProjectTreeNode child in Projects(n.Children))
                    yield return child;
            }
        }

        /// <summary>A flat project entry for the flat orderings: no folder, no parent.</summary>
        private static PWPickerNode Leaf(PWProjectTreeNode src, HashSet<string> included)
        {
            var node = new PWPickerNode
            {
                Guid = src.Guid, Name = src.Name,
                IsUnrealEngine = src.IsUnrealEngine,
                Note = NoteFor(src), NoteTip = NoteTipFor(src)
            };
            node.SetInitialChecked(included.Contains(src.Guid ?? string.Empty));
            return node;
        }

        /// <summary>
        /// What a project that cannot be inspected says about itself, in the picker next to its
        /// name.
        /// </summary>
        private static string NoteFor(PWProjectTreeNode src)
        {
            if (src.IsFolder)
                return null;
            var reasons = new List<string>();
            if (src.IsUnloaded)
                reasons.Add("unloaded");
            if (src.IsUnrealEngine)
                reasons.Add("Unreal Engine sources");
            if (src.Language == PWProjectLanguage.ManagedCpp)
                reasons.Add("unsupported: C++/CLI");
            else if (src.Language == PWProjectLanguage.NotCpp)
                reasons.Add("not C++");
            return reasons.Count == 0 ? null : "(" + string.Join(", ", reasons) + ")";
        }

        /// <summary>The note's tooltip - the note alone does not say what the reasons mean.</summary>
        private static string NoteTipFor(PWProjectTreeNode src)
        {
            if (src.IsFolder)
                return null;
            var reasons = new List<string>();
            if (src.IsUnloaded)
                reasons.Add("This project is unloaded: its files are not inspected until it is loaded again. Results already in the database are kept.");
            if (src.IsUnrealEngine)
                reasons.Add("This project holds the whole Unreal Engine source - tens of thousands of files. Including it makes the first pass take hours and the database many times larger.");
            if (src.Language == PWProjectLanguage.ManagedCpp)
                reasons.Add("Managed C++ (/clr) is not supported: files built with /clr are not inspected.");
            else if (src.Language == PWProjectLanguage.NotCpp)
                reasons.Add("The project file is not a C++ project, so there is nothing here to inspect.");
            return reasons.Count == 0 ? null : string.Join("\n", reasons);
        }

        private static PWPickerNode Build(PWProjectTreeNode src, PWPickerNode parent, HashSet<string> included)
        {
            var node = new PWPickerNode
            {
                Guid = src.Guid,
                Name = src.Name,
                IsFolder = src.IsFolder,
                IsUnrealEngine = src.IsUnrealEngine,
                Note = NoteFor(src),
                NoteTip = NoteTipFor(src),
                Parent = parent
            };
            if (!src.IsFolder)
                node.SetInitialChecked(included.Contains(src.Guid ?? string.Empty));
            foreach (PWProjectTreeNode child in Sorted(src.Children))
                node.Children.Add(Build(child, node, included));
            node.RecomputeSelf();
            return node;
        }

        private static PWProjectOrder LoadOrder()
        {
            int v = PWConfigStoreProvider.Create(ConfigScope).GetInt(OrderKey, (int)PWProjectOrder.SolutionFolders);
            return (v >= 0 && v <= 2) ? (PWProjectOrder)v : PWProjectOrder.SolutionFolders;
        }

        // Ordering switch: rebuild the tree, preserving the current check state.
        // The current filter is applied to the new tree.
        private void CmbOrder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_uiReady)
                return;
            int idx = cmbOrder.SelectedIndex;
            PWProjectOrder order = (idx >= 0 && idx < _comboOrders.Length) ? _comboOrders[idx] : PWProjectOrder.SolutionFolders;
            if (order == _order)
                return;

            HashSet<string> included = new HashSet<string>(AllNodes(_roots)
                .Where(n => !n.IsFolder && n.IsChecked == true && !string.IsNullOrEmpty(n.Guid))
                .Select(n => n.Guid), StringComparer.OrdinalIgnoreCase);

            _order = order;
            PWConfigStoreProvider.Create(ConfigScope).SetInt(OrderKey, (int)order);
            BuildRoots(included);

            // Reapply the current filter to the rebuilt nodes.
            if (!string.IsNullOrEmpty(txtFilter.Text))
            foreach (PWPickerNode root in _roots)
                root.ApplyFilter(txtFilter.Text);
            UpdateStatus();
        }

        // Visible nodes in display order, with only expanded nodes descending into children -
        // collapsed nodes must not participate in shift selection.
        private List<PWPickerNode> VisibleOrder()
        {
            List<PWPickerNode> result = new List<PWPickerNode>();
            void Walk(IEnumerable<PWPickerNode> nodes)
            {
                foreach (PWPickerNode node in nodes)
                {
                    if (node.Visibility != Visibility.Visible)
                        continue;
                    result.Add(node);
                    if (node.IsExpanded)
                        Walk(node.Children);
                }
            }
            Walk(_roots);
            return result;
        }

        // ---------------- Status, filter, checkboxes ----------------

        private void UpdateStatus()
        {
            var projects = AllNodes(_roots).Where(n => !n.IsFolder).ToList();
            int checkedCount = projects.Count(n => n.IsChecked == true);
            int hidden = projects.Count(n => n.Visibility != Visibility.Visible);
            // Singular for a solution of one project.
            string unit = projects.Count == 1 ? "project" : "projects";
            txtStatus.Text = hidden > 0
                ? string.Format("{0} of {1} {2} selected - {3} hidden by filter.", checkedCount, projects.Count, unit, hidden)
                : string.Format("{0} of {1} {2} selected.", checkedCount, projects.Count, unit);
        }

        private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            string filter = txtFilter.Text;
            foreach (PWPickerNode root in _roots)
                root.ApplyFilter(filter);
            btnClearFilter.Visibility = string.IsNullOrEmpty(filter) ? Visibility.Collapsed : Visibility.Visible;
            UpdateStatus();
        }

        private void BtnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            txtFilter.Clear();
            txtFilter.Focus();
        }

        private void BtnHintClose_Click(object sender, RoutedEventArgs e)
        {
            bdHint.Visibility = Visibility.Collapsed;
        }

        private void BtnUnrealWarningClose_Click(object sender, RoutedEventArgs e)
        {
            bdUnrealWarning.Visibility = Visibility.Collapsed;
        }

        // Checkbox clicked: cascade the new state across the selected rows if the
        // clicked box belongs to a highlighted row - the click does not move the highlight.
        private void NodeCheck_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox cb) || !(cb.DataContext is PWPickerNode node))
                return;
            bool state = cb.IsChecked == true;
            if (node.IsSelected)
            {
                foreach (PWPickerNode other in AllNodes(_roots))
                    if (other.IsSelected && other != node)
                        other.ApplyCheck(state);
            }
            UpdateStatus();
        }

        // ---------------- Highlight: click / ctrl / shift ----------------

        // Nothing is checked/unchecked here. Clicks on a checkbox or an expander keep their own
        // behaviour and leave the highlight as it is.
        private void Tree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            // Clicks on the checkbox and expander - they keep their own behaviour.
            if (FindAncestor<CheckBox>(source) != null || FindAncestor<ToggleButton>(source) != null)
                return;
            PWPickerNode node = NodeFromSource(source);
            if (node == null)
                return;

            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            if (shift && _anchor != null)
            {
                List<PWPickerNode> visible = VisibleOrder();
                int a = visible.IndexOf(_anchor);
                int b = visible.IndexOf(node);
                if (a >= 0 && b >= 0)
                {
                    int lo = Math.Min(a, b), hi = Math.Max(a, b);
                    foreach (PWPickerNode n in AllNodes(_roots))
                        n.IsSelected = false;
                    for (int i = lo; i <= hi; i++)
                        visible[i].IsSelected = true;
                }
                return;
            }
            if (ctrl)
            {
                node.IsSelected = !node.IsSelected;
                _anchor = node;
                return;
            }

            foreach (PWPickerNode n in AllNodes(_roots))
                n.IsSelected = false;
            node.IsSelected = true;
            _anchor = node;
        }
        private void Tree_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var source = e.OriginalSource as DependencyObject;
            // Double click on the checkbox or expander itself - leave it to them.
            if (FindAncestor<CheckBox>(source) != null || FindAncestor<ToggleButton>(source) != null)
                return;
            PWPickerNode node = NodeFromSource(source);
            if (node == null)
                return;
            // Toggle the row's check and carry the new state to the other selected rows.
            bool state = node.IsChecked != true;
            node.ApplyCheck(state);
            foreach (PWPickerNode n in AllNodes(_roots))
                if (n.IsSelected && n != node)
                    n.ApplyCheck(state);
            UpdateStatus();
            e.Handled = true;
        }

        // Walks up the parents until something of type T is found.
        // Visual parents where the element is a Visual, logical ones otherwise.
        private static T FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null)
            {
                if (d is T t)
                    return t;
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        // The data-model node nearest above the clicked element, or null outside any row.
        private static PWPickerNode NodeFromSource(DependencyObject d)
        {
            while (d != null)
            {
                if (d is FrameworkElement fe && fe.DataContext is PWPickerNode node)
                    return node;
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            return null;
        }

        // All and None act on the whole tree, rows hidden by the filter included.
        private void BtnAll_Click(object sender, RoutedEventArgs e) { SetAll(true); }
        private void BtnNone_Click(object sender, RoutedEventArgs e) { SetAll(false); }

        private void SetAll(bool state)
        {
            foreach (PWPickerNode root in _roots)
                root.ApplyCheck(state);
            // Hold the Unreal Engine sources out of "All" while the option to skip them is on.
            // None stays absolute - the engine is cleared too.
            if (state && _skipUnrealOnAll)
                foreach (PWPickerNode n in AllNodes(_roots))
                    if (!n.IsFolder && n.IsUnrealEngine)
                        n.ApplyCheck(false);
            UpdateStatus();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            List<PWPickerNode> projects = AllNodes(_roots).Where(n => !n.IsFolder && !string.IsNullOrEmpty(n.Guid)).ToList();
            HashSet<string> newIncluded = new HashSet<string>(projects.Where(n => n.IsChecked == true).Select(n => n.Guid), StringComparer.OrdinalIgnoreCase);
            // SetEquals, not a count: two different selections can be equal in size.
            Changed = !newIncluded.SetEquals(_initialIncluded);
            // The projects left unchecked, for the caller to store.
            ExcludedGuids = projects.Where(n => n.IsChecked != true).Select(n => n.Guid).ToList();
            Accepted = true;
            Window.GetWindow(this)?.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            Accepted = false;
            Window.GetWindow(this)?.Close();
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (cmbOrder.IsDropDownOpen && (e.Key == Key.Escape || e.Key == Key.Return))
                return;
            if (e.Key == Key.Escape)
            {
                BtnCancel_Click(sender, null);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Return)
            {
                BtnOk_Click(sender, null);
                e.Handled = true;
                return;
            }
        }

        /// <param name="includedGuids">GUIDs of projects to mark as included.</param>
        /// <param name="changed">True - there were changes, the caller restarts the pass.</param>
        /// <param name="excludedGuids">
        /// The projects left unchecked - the ones the caller writes back into its setting. Null
        /// when the dialog was cancelled, so a partial edit is never mistaken for a choice.
        /// </param>
        public static bool ShowModal(IEnumerable<string> includedGuids, out bool changed, out List<string> excludedGuids, bool showPerformanceHint = false)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            changed = false;
            excludedGuids = null;
            PWProjectPickerDialog ctrl = new PWProjectPickerDialog(VaPWClangPkg.GetSolutionProjectTree(true), includedGuids, showPerformanceHint);
            PWDialogHost.ShowModal(ctrl, "Select projects to process", w =>
            {
                w.Width = 460;
                w.Height = 560 + (showPerformanceHint ? 80 : 0) + (ctrl._showsUnrealWarning ? 80 : 0);
                w.MinWidth = 340;
                w.MinHeight = 320;
                w.ResizeMode = ResizeMode.CanResizeWithGrip;
            });
            if (!ctrl.Accepted)
                return false;
            changed = ctrl.Changed;
            excludedGuids = ctrl.ExcludedGuids;
            return true;
        }
    }
}
