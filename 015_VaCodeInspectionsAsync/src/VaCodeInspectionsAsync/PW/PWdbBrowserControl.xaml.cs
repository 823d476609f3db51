/*
 * Browses a server-side database as a WPF tree with three fixed roots (Projects, Configurations,
 * Files), loading children lazily, filtering loaded nodes by text and showing details of the
 * selected node. Expanding a node calls LoadChildren, which queries BrowseDb on a thread-pool
 * thread and marshals the rows back to the dispatcher. There RenderListNodes stores the full list
 * in AllChildren and ApplyFilter derives the visible Children from it. Selecting a node records a
 * history entry and calls LoadDetail; for files and project items LoadDetail starts more
 * background queries, and _detailGeneration lets stale replies be dropped. Hyperlinks,
 * double-clicked table rows and back/forward all go through NavigateToRoot, which clears the
 * filter, loads the root if needed and then selects the target on a deferred dispatcher pass.
 * _shutdown, set by OnClose, stops background results from touching the UI.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using TelvoVan.VaCodeInspections.IPC;
using PWServer = TelvoVan.VaCodeInspections.IPC.Messages.PWServer;

namespace TelvoVan.VaCodeInspections.PW
{
    internal partial class PWdbBrowserControl : UserControl, IPWStatusBarContent
    {
        /// <summary>
        /// Volatile because thread-pool work items read it while the UI thread sets it in OnClose.
        /// Once true, background fetches skip the server call and drop their results, and event
        /// handlers return early. Nothing in this class sets it back to false.
        /// </summary>
        private volatile bool _shutdown;
        /// <summary>
        /// Each LoadDetail increments this counter, and a detail fetch captures the value it
        /// started with. The fetch renders only if the value is still current. Example: select file
        /// A (generation 1), then file B (generation 2); A's reply still carries 1, which no longer
        /// equals 2, so it is discarded and cannot write into B's panel.
        /// </summary>
        private int _detailGeneration;

        // hub nodes in fixed display order, children are fetched lazily on first expand
        private readonly System.Collections.ObjectModel.ObservableCollection<BrowseNode> _roots =
            new System.Collections.ObjectModel.ObservableCollection<BrowseNode>();

        // back/forward history of selected nodes, a new pick truncates the forward part
        private readonly List<HistoryEntry> _history = new List<HistoryEntry>();
        /// <summary>
        /// Index of the current entry in _history, or -1 when the history is empty; RecordHistory,
        /// GoHistory and ClearHistory keep it in range.
        /// </summary>
        private int _historyPos = -1;
        /// <summary>
        /// When a 51st entry is added, the oldest entry is removed, so every remaining entry moves
        /// down one index and the position ends at 49.
        /// </summary>
        private const int MaxHistory = 50;
        /// <summary>
        /// Set only around a programmatic selection in SelectUnderRoot that has a follow-up step.
        /// This relies on the TreeView raising its selection change while IsSelected is being set,
        /// so RecordHistory sees the flag during that call.
        /// </summary>
        private bool _skipHistoryRecord;

        /// <summary>
        /// Lowercased filter text that NodeMatches uses; empty means every node matches. Only
        /// ApplyFilterNow updates it, so lists that load during the debounce wait are filtered with
        /// the previous needle.
        /// </summary>
        private string _filterNeedle = "";
        /// <summary>
        /// Created on the first keystroke that leaves the box non-empty, then restarted on every
        /// later keystroke.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _filterTimer;
        /// <summary>
        /// Example: typing "abc" with less than 200 ms between keys gives a single filter pass, 200
        /// ms after the "c".
        /// </summary>
        private const int FilterDebounceMs = 200;

        public PWdbBrowserControl()
        {
            InitializeComponent();
            // Registers the tree and the detail scroller with PWScrollMemory, keyed to this
            // control.
            PWScrollMemory.Remember(this, tree);
            PWScrollMemory.Remember(this, detailScroller);
            tree.ItemsSource = _roots;
            // Each root starts with one "Dummy" child so the TreeView shows an expander arrow
            // before any data has been fetched.
            _roots.Add(MakeRoot("Projects", "Projects"));
            _roots.Add(MakeRoot("Configurations", "Configurations"));
            _roots.Add(MakeRoot("Files", "Files"));
            // A single handler on the tree catches Expanded as it bubbles up from TreeViewItems at
            // any depth. Passing true means it also runs for events that were already marked
            // handled, so no expansion is missed.
            tree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(OnItemExpanded), true);
            // When the control becomes enabled again, roots that were expanded while the server
            // was unavailable get re-fetched.
            IsEnabledChanged += (s, e) =>
            {
                if ((bool)e.NewValue && !_shutdown)
                    ReloadExpandedUnloadedRoots();
            };
        }

        // The control can be hosted before the server is connected (the tool window opens
        // before the server is listening), and BrowseDb then comes back "no server". Nothing
        // retries an automatic expand, so when the panel next becomes active re-fetch roots
        // that are expanded but empty. Collapsed roots stay lazy, expanding one of those
        // loads it on demand via OnItemExpanded.
        private void ReloadExpandedUnloadedRoots()
        {
            foreach (BrowseNode root in _roots)
            {
                // Loaded is false both for roots never fetched and for roots reset by
                // MarkLoadFailed or Clear.
                if (root.Loaded)
                    continue;
                // ContainerFromItem returns null while no container has been generated; such roots
                // are skipped here.
                var item = tree.ItemContainerGenerator.ContainerFromItem(root) as TreeViewItem;
                if (item != null && item.IsExpanded)
                    LoadChildren(root);
            }
        }

        /// <summary>
        /// Kind doubles as the key LoadChildren switches on, and the placeholder child makes the
        /// root expandable.
        /// </summary>
        private static BrowseNode MakeRoot(string kind, string display)
        {
            return new BrowseNode { Kind = kind, Display = display, Children = { new BrowseNode { Kind = "Dummy", Display = "…" } } };
        }

        /// <summary>
        /// The same "…" placeholder that MakeRoot uses, put back wherever a node returns to its
        /// unloaded state so it shows an expander again.
        /// </summary>
        private static BrowseNode ChildPlaceholder()
        {
            return new BrowseNode { Kind = "Dummy", Display = "…" };
        }

        public void OnClose()
        {
            // Thread-pool items already queued check this flag before touching the UI.
            _shutdown = true;
            // Stopping the timer keeps a pending debounce tick from filtering after close.
            _filterTimer?.Stop();
        }

        public FrameworkElement DetachStatusBarContent()
        {
            return PWStatusBar.DetachContent(statusBarHost, txtStatus);
        }

        // ---- clear / collapse / status ----

        public void Clear()
        {
            // May be called from any thread. Off the UI thread it queues itself with BeginInvoke
            // and returns before anything has been cleared.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(Clear));
                return;
            }
            // Each root's container is collapsed first, then the root is reset to unloaded with a
            // fresh placeholder, so the next expand fetches again. The filter text is left as it
            // is.
            foreach (BrowseNode root in _roots)
            {
                var item = tree.ItemContainerGenerator.ContainerFromItem(root) as TreeViewItem;
                if (item != null)
                    item.IsExpanded = false;
                root.Loaded = false;
                root.AllChildren = null;
                root.Children.Clear();
                root.Children.Add(ChildPlaceholder());
            }
            detailPanel.Children.Clear();
            ClearHistory();
            SetStatus("—");
        }

        private void SetStatus(string text)
        {
            // Worker threads call this from their catch blocks, so the text is marshalled to the
            // UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => { txtStatus.Text = text; }));
                return;
            }
            txtStatus.Text = text;
        }

        /// <summary>
        /// Puts a node back into the unloaded state so a later expand, refresh or re-enable retries
        /// the fetch. Worker threads call it directly from their catch blocks, so it first marshals
        /// itself onto the UI thread.
        /// </summary>
        private void MarkLoadFailed(BrowseNode node, string status)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => MarkLoadFailed(node, status)));
                return;
            }
            SetStatus(status);
            node.Loaded = false;
            node.AllChildren = null;
            node.Children.Clear();
            node.Children.Add(ChildPlaceholder());
        }

        // ---- lazy tree expand ----

        private void OnItemExpanded(object sender, RoutedEventArgs e)
        {
            if (_shutdown)
                return;
            TreeViewItem item = ItemFromEvent(e);
            // The node is read from DataContext and, failing that, from Header, whichever holds
            // the BrowseNode on the generated container.
            var node = (item?.DataContext as BrowseNode) ?? (item?.Header as BrowseNode);
            // Loaded stops every re-expand from fetching again; only MarkLoadFailed, Clear and the
            // Refresh button reset it.
            if (node == null || node.Loaded)
                return;
            LoadChildren(node);
        }

        /// <summary>
        /// Walks up from the event's original source to the nearest TreeViewItem. Visual and
        /// Visual3D elements are followed through the visual tree. Other elements are followed
        /// through the logical tree, falling back to FrameworkContentElement.Parent for content
        /// elements that have no visual parent. Returns null if no TreeViewItem is found.
        /// </summary>
        private static TreeViewItem ItemFromEvent(RoutedEventArgs e)
        {
            DependencyObject d = e.OriginalSource as DependencyObject;
            while (d != null && !(d is TreeViewItem))
                d = (d is Visual || d is System.Windows.Media.Media3D.Visual3D)
                    ? VisualTreeHelper.GetParent(d)
                    : LogicalTreeHelper.GetParent(d) ?? (d as FrameworkContentElement)?.Parent;
            return d as TreeViewItem;
        }

        private void LoadChildren(BrowseNode node, Action onLoaded = null)
        {
            // Marked loaded before the request starts, so expanding the node again while the
            // request runs does not start a second fetch. Clearing Children removes the
            // placeholder.
            node.Loaded = true;
            node.Children.Clear();
            // Only these four kinds fetch anything. Any other kind ends with empty Children,
            // Loaded true and onLoaded never called.
            switch (node.Kind)
            {
                case "Projects":
                    LoadList(node, "Projects", onLoaded);
                    break;
                case "Configurations":
                    LoadList(node, "Configurations", onLoaded);
                    break;
                case "Files":
                    LoadList(node, "Files", onLoaded);
                    break;
                case "Project":
                    LoadProjectFiles(node, onLoaded);
                    break;
            }
        }

        /// <summary>
        /// The query name is the same as the root's Kind. onLoaded runs only after a successful
        /// render, which is what lets navigation wait for the list.
        /// </summary>
        private void LoadList(BrowseNode parent, string query, Action onLoaded = null)
        {
            SetStatus("Loading " + query + "…");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                PWServer.BrowseDb.ReturnValue ret = null;
                try
                {
                    // Outside the try, ret stays null when the server is not running, and the UI
                    // step below reports that as "Server not running".
                    if (!_shutdown && PWServer_client.IsServerRunning())
                        ret = PWServer_client.BrowseDb(query, 0, 0, 0, null, 0);
                }
                catch (Exception ex)
                {
                    // Exceptions from the server call reset the node through MarkLoadFailed, which
                    // marshals itself to the UI thread.
                    MarkLoadFailed(parent, "Error: " + ex.Message);
                    return;
                }
                // A close that happens during the call discards the result instead of queueing UI
                // work.
                if (_shutdown)
                    return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ret == null || !ret.ok)
                    {
                        MarkLoadFailed(parent, ret == null ? "Server not running" : "Error: " + ret.error);
                        return;
                    }
                    RenderListNodes(parent, ret.Rows);
                    // Example: a Projects root with 12 rows shows "Projects: 12 row(s)".
                    SetStatus(string.Format("{0}: {1} row(s)", parent.Display, ret.Rows.Count));
                    // Runs after RenderListNodes, so a navigation callback finds AllChildren
                    // already filled in.
                    onLoaded?.Invoke();
                }));
            });
        }

        private void LoadProjectFiles(BrowseNode projectNode, Action onLoaded = null)
        {
            // The project id is read on the UI thread before the work is queued; the worker only
            // uses this copy.
            int pid = projectNode.Id;
            SetStatus("Loading files for '" + projectNode.Display + "'…");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                PWServer.BrowseDb.ReturnValue ret = null;
                try
                {
                    if (!_shutdown && PWServer_client.IsServerRunning())
                        ret = PWServer_client.BrowseDb("ProjectFiles", pid, 0, 0, null, 0);
                }
                catch (Exception ex)
                {
                    MarkLoadFailed(projectNode, "Error: " + ex.Message);
                    return;
                }
                if (_shutdown)
                    return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ret == null || !ret.ok)
                    {
                        MarkLoadFailed(projectNode, ret == null ? "Server not running" : "Error: " + ret.error);
                        return;
                    }
                    RenderListNodes(projectNode, ret.Rows);
                    SetStatus(string.Format("'{0}': {1} file(s)", projectNode.Display, ret.Rows.Count));
                    onLoaded?.Invoke();
                }));
            });
        }

        /// <summary>
        /// Turns server rows into child nodes and stores them in AllChildren. The child kind
        /// follows from the parent: Projects gives Project, Configurations gives Configuration,
        /// Files gives File, and rows under a Project become ProjectItem. Example: a row with Id
        /// "7" and Name "core" under Projects becomes a Project node shown as "[7] core", with a
        /// placeholder child so it can be expanded. A row with no Name falls back to Path, then to
        /// the bare id.
        /// </summary>
        private void RenderListNodes(BrowseNode parent, List<PWServer.BrowseDb.DbRow> rows)
        {
            var all = new List<BrowseNode>();
            if (rows != null)
            {
                foreach (PWServer.BrowseDb.DbRow row in rows)
                {
                    string id = Get(row, "Id");
                    string kind = parent.Kind == "Projects" ? "Project"
                        : parent.Kind == "Configurations" ? "Configuration"
                        : parent.Kind == "Files" ? "File" : "ProjectItem";
                    string name = Get(row, "Name") ?? Get(row, "Path") ?? id;
                    var n = new BrowseNode
                    {
                        Kind = kind,
                        Display = id != null ? "[" + id + "] " + name : name,
                        Keys = row.Keys,
                        Vals = row.Values,
                        ProjectId = parent.Kind == "Project" ? (int?)parent.Id : parent.ProjectId
                    };
                    int idNum;
                    // Id is set only when the Id column parses as an integer.
                    if (int.TryParse(id, out idNum))
                        n.Id = idNum;
                    n.BuildSearchText();
                    if (kind == "Project")
                        n.Children.Add(ChildPlaceholder());
                    all.Add(n);
                }
            }
            // AllChildren keeps the full unfiltered list, while Children is only the view that
            // ApplyFilter builds from it. New rows therefore follow the active filter immediately,
            // and an empty result shows as "(empty)".
            parent.AllChildren = all;
            ApplyFilter(parent);
        }

        /// <summary>
        /// Looks a column up by name in a row whose keys and values are parallel lists. The lookup
        /// ignores case and the first match wins. It returns null when the column is absent or
        /// either list is null, and entries beyond the shorter list are ignored.
        /// </summary>
        private static string Get(PWServer.BrowseDb.DbRow row, string key)
        {
            if (row.Keys == null || row.Values == null)
                return null;
            return Get(row.Keys, row.Values, key);
        }

        private static string Get(List<string> keys, List<string> vals, string key)
        {
            for (int i = 0; i < keys.Count && i < vals.Count; i++)
                if (string.Equals(keys[i], key, StringComparison.OrdinalIgnoreCase))
                    return vals[i];
            return null;
        }

        // ---- filter ----

        private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The clear button's visibility is updated even after close, before the shutdown
            // check.
            btnClearFilter.Visibility = string.IsNullOrEmpty(txtFilter.Text) ? Visibility.Collapsed : Visibility.Visible;
            if (_shutdown)
                return;
            // Emptying the box restores the full list at once; the debounce only exists so a
            // fast run of typed characters scans the children once instead of once per key.
            // Filtering rebuilds only loaded nodes, nothing else.
            if (txtFilter.Text.Length == 0)
            {
                ApplyFilterNow();
                return;
            }
            if (_filterTimer == null)
            {
                // Background priority lets a tick wait until pending input and rendering have been
                // processed.
                _filterTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                { Interval = TimeSpan.FromMilliseconds(FilterDebounceMs) };
                _filterTimer.Tick += (s2, e2) => ApplyFilterNow();
            }
            // Stopping and then starting again restarts the full interval, so only the last
            // keystroke of a burst leads to a filter pass.
            _filterTimer.Stop();
            _filterTimer.Start();
        }

        private void BtnClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the text raises TextChanged with an empty box, which restores the
            // unfiltered lists at once without waiting for the timer.
            txtFilter.Clear();
            txtFilter.Focus();
        }

        private void ApplyFilterNow()
        {
            // Stopping the timer here means a queued tick does not run the same filter pass a
            // second time.
            _filterTimer?.Stop();
            if (_shutdown)
                return;
            // The needle is lowercased with the invariant culture; NodeMatches compares it
            // ordinally against each node's SearchText.
            _filterNeedle = (txtFilter.Text ?? "").ToLowerInvariant();
            // The roots themselves are never hidden; only their descendants are filtered.
            foreach (BrowseNode root in _roots)
                ApplyFilter(root);
        }

        // rebuild node's Children from AllChildren by the needle, keeping nodes whose own
        // search text matches or that have a matching descendant
        private void ApplyFilter(BrowseNode node)
        {
            // Nodes never loaded have no AllChildren and keep their placeholder.
            if (node.AllChildren == null)
                return;
            var kept = new List<BrowseNode>(node.AllChildren.Count);
            foreach (BrowseNode c in node.AllChildren)
            {
                if (NodeMatches(c))
                {
                    kept.Add(c);
                    // The recursion also filters a kept node's own loaded children. So a project
                    // kept because its name matches can still show "(no match)" if none of its
                    // items match.
                    if (c.AllChildren != null)
                        ApplyFilter(c);
                }
            }
            // An empty kept list is shown as a single "Empty" row: "(empty)" when there is no
            // filter, so the list truly has no rows, and "(no match)" otherwise.
            if (kept.Count == 0)
                kept.Add(new BrowseNode { Kind = "Empty", Display = _filterNeedle.Length == 0 ? "(empty)" : "(no match)" });
            // a filter action that resolves to the same surviving set is ignored, so the tree
            // doesn't process a collection change that doesn't actually change which nodes
            // are shown
            if (SameNodes(node.Children, kept))
                return;
            node.Children.ReplaceAll(kept);
        }

        /// <summary>
        /// Compares by reference and by position, so a list with the same nodes in a different
        /// order counts as different.
        /// </summary>
        private static bool SameNodes(BrowseNodeCollection current, List<BrowseNode> next)
        {
            if (current.Count != next.Count)
                return false;
            for (int i = 0; i < next.Count; i++)
            {
                if (!ReferenceEquals(current[i], next[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Recursive search through AllChildren only. A child that is not loaded yet matches only
        /// by its own SearchText, because its items are unknown. Example: with needle "foo", a
        /// project "[3] bar" that holds a loaded item "foo.cpp" is kept because of that descendant.
        /// </summary>
        private bool NodeMatches(BrowseNode n)
        {
            if (_filterNeedle.Length == 0)
                return true;
            if (n.SearchText != null && n.SearchText.IndexOf(_filterNeedle, StringComparison.Ordinal) >= 0)
                return true;
            if (n.AllChildren != null)
            {
                foreach (BrowseNode c in n.AllChildren)
                    if (NodeMatches(c))
                        return true;
            }
            return false;
        }

        // back/forward keep up to MaxHistory selected nodes, a duplicate of the current
        // entry is ignored, a new pick truncates the forward part. The root node kinds
        // stand for the Projects/Configurations/Files roots.

        // jump to a Configuration by hash id and show its details
        private void NavigateToConfiguration(string hashId)
        {
            // Configurations are matched on the HashId column, ignoring case; configuration link
            // values are passed in here as that hash.
            NavigateToRoot("Configurations", root =>
                root.AllChildren?.FirstOrDefault(n =>
                    string.Equals(n.ValueOf("HashId"), hashId, StringComparison.OrdinalIgnoreCase)));
        }

        // jump to a file by id and show its details
        private void NavigateToFile(int fileId)
        {
            NavigateToRoot("Files", root =>
                root.AllChildren?.FirstOrDefault(n => n.Id == fileId));
        }

        // jump to a project by id and show its details
        private void NavigateToProject(int projectId)
        {
            NavigateToRoot("Projects", root =>
                root.AllChildren?.FirstOrDefault(n => n.Id == projectId));
        }

        // jump to a project item by id AND its project, the project is selected first and
        // its items are loaded before the item itself is selected
        private void NavigateToProjectItem(int projectId, int projectItemId)
        {
            // The follow-up action receives the project's TreeViewItem once the project itself has
            // been selected.
            NavigateToRoot("Projects", root =>
                root.AllChildren?.FirstOrDefault(n => n.Id == projectId),
                projectTvi => SelectProjectItemUnder(projectTvi, projectItemId));
        }

        // a row that identifies a project item (project item dependency) - open it
        private void OpenProjectItemRow(Dictionary<string, string> row)
        {
            if (row == null)
                return;
            string piid;
            // ProjectItemId is preferred and the generic Id column is the fallback. Keys come from
            // WrapRow's ordinal dictionary, so the column names must match exactly, including
            // case. Example: a row with Id "12" and ProjectId "3" opens item 12 of project 3.
            row.TryGetValue("ProjectItemId", out piid);
            if (string.IsNullOrEmpty(piid))
                row.TryGetValue("Id", out piid);
            string pids;
            int itemId, projectId;
            if (!int.TryParse(piid, out itemId) || !row.TryGetValue("ProjectId", out pids) || !int.TryParse(pids, out projectId))
            {
                SetStatus("this row carries no project item to open");
                return;
            }
            NavigateToProjectItem(projectId, itemId);
        }

        // a row that identifies a file with no project item behind it - open it
        private void OpenFileRow(Dictionary<string, string> row)
        {
            if (row == null)
                return;
            string fids;
            int fileId;
            // Only a FileId column that parses as an integer leads anywhere; any other row just
            // sets the status text.
            if (!row.TryGetValue("FileId", out fids) || !int.TryParse(fids, out fileId))
            {
                SetStatus("this row carries no file to open");
                return;
            }
            NavigateToFile(fileId);
        }

        // load the project's items first if they aren't yet, then select the item under it
        private void SelectProjectItemUnder(TreeViewItem projectTvi, int projectItemId)
        {
            object projectData = projectTvi.DataContext;
            var project = projectData as BrowseNode;
            if (project == null)
                return;
            // If the items are already in AllChildren the item is selected right away; otherwise
            // they are loaded first and selection runs from LoadChildren's success callback.
            if (project.Loaded && project.AllChildren != null)
                SelectProjectItem(projectTvi, project, projectItemId, true);
            else
                LoadChildren(project, () => SelectProjectItem(projectTvi, project, projectItemId, true));
        }

        /// <summary>
        /// Runs at Background priority so the expand and the container generation it triggers can
        /// happen first. If the item's container still does not exist, the method queues itself one
        /// more time with retry false, and after that it gives up with a status message.
        /// </summary>
        private void SelectProjectItem(TreeViewItem projectTvi, BrowseNode project, int projectItemId, bool retry)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
            {
                if (_shutdown)
                    return;
                projectTvi.IsExpanded = true;
                // UpdateLayout forces item containers to be generated now, so ContainerFromItem
                // can find the target in this same pass.
                projectTvi.UpdateLayout();
                // The target is looked up in AllChildren, so it is found whatever the filter
                // shows. NavigateToRoot has already cleared the filter, so the item is also among
                // the visible children.
                BrowseNode target = project.AllChildren?.FirstOrDefault(n => n.Id == projectItemId);
                if (target == null)
                {
                    SetStatus("linked project item not found");
                    return;
                }
                var targetTvi = projectTvi.ItemContainerGenerator.ContainerFromItem(target) as TreeViewItem;
                if (targetTvi != null)
                {
                    // This selection is not suppressed, so the project item gets a history entry,
                    // while the project stop on the way to it does not.
                    targetTvi.IsSelected = true;
                    targetTvi.BringIntoView();
                }
                else if (retry)
                    SelectProjectItem(projectTvi, project, projectItemId, false);
                else
                    SetStatus("could not reach '" + target.Display + "' in the tree");
            }));
        }

        private void NavigateToRoot(string rootKind, Func<BrowseNode, BrowseNode> find, Action<TreeViewItem> then = null)
        {
            // Roots are matched by Kind; a kind that is not one of the three roots does nothing.
            BrowseNode root = _roots.FirstOrDefault(r => r.Kind == rootKind);
            if (root == null)
                return;
            // a filter that hides the target would make every navigation look broken, a
            // jump must actually land on the item
            if (txtFilter.Text.Length != 0)
            {
                // Setting the text raises TextChanged, and ApplyFilterNow then resets every root
                // synchronously, so the target is among the visible children before the lookup
                // below.
                txtFilter.Text = "";
                ApplyFilterNow();
            }

            // A loaded root whose list has already arrived is searched immediately; otherwise it
            // is loaded first and searched from the success callback.
            if (root.Loaded && root.AllChildren != null)
                SelectInRoot(root, find, then);
            else
                LoadChildren(root, () => SelectInRoot(root, find, then));
        }

        private void SelectInRoot(BrowseNode root, Func<BrowseNode, BrowseNode> find, Action<TreeViewItem> then = null)
        {
            // find searches AllChildren; if no node matches, only the status text changes.
            BrowseNode target = find(root);
            if (target == null)
            {
                SetStatus("linked item not found");
                return;
            }
            var rootTvi = tree.ItemContainerGenerator.ContainerFromItem(root) as TreeViewItem;
            if (rootTvi != null)
                rootTvi.IsExpanded = true;
            SelectUnderRoot(root, target, then, true);
        }

        /// <summary>
        /// Deferred selection like SelectProjectItem: if the target's container is not generated
        /// yet, it queues itself once more with retry false. If the root container itself is
        /// missing, it returns without any status message.
        /// </summary>
        private void SelectUnderRoot(BrowseNode root, BrowseNode target, Action<TreeViewItem> then, bool retry)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
            {
                if (_shutdown)
                    return;
                var rootTvi = tree.ItemContainerGenerator.ContainerFromItem(root) as TreeViewItem;
                if (rootTvi == null)
                    return;
                rootTvi.IsExpanded = true;
                rootTvi.UpdateLayout();
                var targetTvi = rootTvi.ItemContainerGenerator.ContainerFromItem(target) as TreeViewItem;
                if (targetTvi != null)
                {
                    // an intermediate stop on the way to a deeper target isn't recorded
                    _skipHistoryRecord = then != null;
                    targetTvi.IsSelected = true;
                    _skipHistoryRecord = false;
                    targetTvi.BringIntoView();
                    // For project-item navigation this hands the project's container to
                    // SelectProjectItemUnder, which loads and selects the item beneath it.
                    then?.Invoke(targetTvi);
                }
                else if (retry)
                    SelectUnderRoot(root, target, then, false);
                else
                    SetStatus("could not reach '" + target.Display + "' in the tree");
            }));
        }

        /// <summary>
        /// Placeholder kinds ("Dummy", "Empty") give null and are never recorded. A ProjectItem
        /// without a ProjectId is stored with 0, and a Configuration is keyed by its HashId rather
        /// than its Id.
        /// </summary>
        private static HistoryEntry MakeEntry(BrowseNode node)
        {
            switch (node.Kind)
            {
                case "Projects":
                case "Configurations":
                case "Files":
                case "Project":
                case "File":
                    return new HistoryEntry { Kind = node.Kind, Id = node.Id, Display = node.Display };
                case "ProjectItem":
                    return new HistoryEntry { Kind = node.Kind, Id = node.Id, ProjectId = node.ProjectId ?? 0, Display = node.Display };
                case "Configuration":
                    return new HistoryEntry { Kind = node.Kind, HashId = node.ValueOf("HashId"), Display = node.Display };
                default:
                    return null;
            }
        }

        private void RecordHistory(BrowseNode node)
        {
            if (_skipHistoryRecord)
                return;
            HistoryEntry entry = MakeEntry(node);
            if (entry == null)
                return;
            // Only the current entry is checked for a duplicate. When back/forward navigates to an
            // entry, the resulting selection matches the entry now current (if SameAs agrees), so
            // nothing is recorded and the forward entries survive.
            if (_historyPos >= 0 && _historyPos < _history.Count && _history[_historyPos].SameAs(entry))
                return;
            // Example: history [A, B, C] at position 0 after going back twice; selecting D removes
            // B and C, giving [A, D] at position 1.
            if (_historyPos < _history.Count - 1)
                _history.RemoveRange(_historyPos + 1, _history.Count - _historyPos - 1);
            _history.Add(entry);
            if (_history.Count > MaxHistory)
                _history.RemoveAt(0);
            _historyPos = _history.Count - 1;
            UpdateHistoryButtons();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e) { GoHistory(-1); }
        private void BtnForward_Click(object sender, RoutedEventArgs e) { GoHistory(1); }

        private void GoHistory(int step)
        {
            // The position is moved before navigating, so the selection change that follows
            // compares against the entry being returned to.
            int target = _historyPos + step;
            if (_shutdown || target < 0 || target >= _history.Count)
                return;
            _historyPos = target;
            UpdateHistoryButtons();
            GoTo(_history[target]);
        }

        private void GoTo(HistoryEntry entry)
        {
            switch (entry.Kind)
            {
                case "Project": NavigateToProject(entry.Id); break;
                case "File": NavigateToFile(entry.Id); break;
                case "Configuration": NavigateToConfiguration(entry.HashId); break;
                case "ProjectItem": NavigateToProjectItem(entry.ProjectId, entry.Id); break;
                // Root kinds are only reselected; their lists are not fetched again.
                default: SelectRootNode(entry.Kind); break; // Projects/Configurations/Files root
            }
        }

        /// <summary>
        /// Selects a root's container without loading it; returns quietly if the container has not
        /// been generated.
        /// </summary>
        private void SelectRootNode(string rootKind)
        {
            BrowseNode root = _roots.FirstOrDefault(r => r.Kind == rootKind);
            if (root == null)
                return;
            var rootTvi = tree.ItemContainerGenerator.ContainerFromItem(root) as TreeViewItem;
            if (rootTvi == null)
                return;
            rootTvi.IsSelected = true;
            rootTvi.BringIntoView();
        }

        private void UpdateHistoryButtons()
        {
            btnBack.IsEnabled = _historyPos > 0;
            btnForward.IsEnabled = _historyPos >= 0 && _historyPos < _history.Count - 1;
            // The tooltips read the neighbouring entries only when the enabled tests guarantee
            // those indexes exist. Example: position 0 of 3 gives a disabled Back and "Forward to
            // " plus the display text of entry 1.
            btnBack.ToolTip = btnBack.IsEnabled ? "Back to " + _history[_historyPos - 1].Display : "Back";
            btnForward.ToolTip = btnForward.IsEnabled ? "Forward to " + _history[_historyPos + 1].Display : "Forward";
        }

        private void ClearHistory()
        {
            _history.Clear();
            _historyPos = -1;
            UpdateHistoryButtons();
        }

        private void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_shutdown)
                return;
            // NewValue is null when the selection is cleared, for example after the selected node
            // was removed by filtering or Clear.
            var node = e.NewValue as BrowseNode;
            if (node == null)
                return;

            RecordHistory(node);
            LoadDetail(node);
        }

        private void LoadDetail(BrowseNode node)
        {
            // Incrementing the counter invalidates any detail fetch still running for the previous
            // node.
            int gen = ++_detailGeneration;
            detailPanel.Children.Clear();
            // Projects and configurations show only the row cached when the list was loaded. Files
            // and project items also query the server, and roots and placeholders show just their
            // display text.
            switch (node.Kind)
            {
                case "Project":
                case "Configuration":
                    RenderCachedRow(node, detailPanel);
                    break;
                case "File":
                    RenderCachedRow(node, detailPanel);
                    FetchFileDetail(node, gen);
                    break;
                case "ProjectItem":
                    RenderCachedRow(node, detailPanel);
                    FetchProjectItemDetail(node, gen);
                    break;
                default:
                    AddText(detailPanel, node.Display, true);
                    break;
            }
        }

        private void RenderCachedRow(BrowseNode node, Panel parent)
        {
            AddText(parent, node.Display, true);
            if (node.Keys == null)
                return;
            // Keys and Vals are the parallel column lists copied from the list row in
            // RenderListNodes.
            Grid grid = MakeKeyValueGrid(node.Keys, node.Vals);
            parent.Children.Add(grid);
        }

        /// <summary>
        /// Builds a two-column grid: names in an auto-sized column and values in a column that
        /// takes the remaining width, one grid row per pair up to the shorter list. A value becomes
        /// a scrollable box when its key is in BigTextKeys and it is not empty, a hyperlink when it
        /// refers to another entity, and wrapped text otherwise.
        /// </summary>
        private Grid MakeKeyValueGrid(List<string> keys, List<string> vals)
        {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            for (int i = 0; i < keys.Count && i < vals.Count; i++)
            {
                int gridRow = grid.RowDefinitions.Count;
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var k = new TextBlock { Text = keys[i], FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 1, 8, 1), VerticalAlignment = VerticalAlignment.Top };
                Grid.SetRow(k, gridRow);
                Grid.SetColumn(k, 0);
                grid.Children.Add(k);
                FrameworkElement v;
                if (BigTextKeys.Contains(keys[i]) && !string.IsNullOrEmpty(vals[i]))
                {
                    v = MakeBigText(vals[i]);
                }
                else
                {
                    FrameworkElement link = MakeLinkIfReference(keys[i], vals[i]);
                    v = (link != null) ? link : (FrameworkElement)new TextBlock { Text = vals[i] ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) };
                }
                Grid.SetRow(v, gridRow);
                Grid.SetColumn(v, 1);
                grid.Children.Add(v);
            }
            return grid;
        }

        private FrameworkElement MakeLinkIfReference(string key, string val)
        {
            if (string.IsNullOrEmpty(val))
                return null;
            Action nav = null;
            // The switch matches keys case-sensitively, unlike BigTextKeys. Example: ProjectId "5"
            // becomes a link to project 5, while ProjectId "x" fails to parse and stays plain
            // text.
            switch (key)
            {
                case "ConfigurationId":
                case "CurrentConfigurationId":
                    // The configuration value is used as a HashId and is not parsed.
                    nav = () => NavigateToConfiguration(val);
                    break;
                case "FileId":
                case "ProjectFileId":
                    int fid;
                    if (!int.TryParse(val, out fid))
                        break;
                    nav = () => NavigateToFile(fid);
                    break;
                case "ProjectId":
                    int pid;
                    if (int.TryParse(val, out pid))
                        nav = () => NavigateToProject(pid);
                    break;
            }
            if (nav == null)
                return null;
            var link = new Hyperlink(new Run(val))
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0x4E, 0x9A, 0xF1))
            };
            link.Click += (s, e) => nav();
            return new TextBlock(link) { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) };
        }

        // these fields hold long, often multi-line output that wraps into an unreadable column
        // in the name/value grid, shown as a bounded scrollable box instead
        private static readonly HashSet<string> BigTextKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "DebugStdout", "DebugStderr", "DebugYaml", "DebugParams",
            "CheckerOptions", "Tooltip", "Checkers",
            "Defines", "SystemIncludeDirs", "UserIncludeDirs", "ForcedIncludes", "SourceDirs",
            "AdditionalCompileFlags"
        };

        // a read-only TextBox keeps the text selectable/copyable while staying a display only,
        // and scrolls both ways so long single lines aren't mangled by wrap
        private static TextBox MakeBigText(string text)
        {
            var tb = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.NoWrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 240,
                Margin = new Thickness(0, 1, 0, 1)
            };
            // A dynamic resource reference, so the style is looked up by key at runtime and
            // follows any later change to that resource.
            tb.SetResourceReference(FrameworkElement.StyleProperty, "ThemedTextBox");
            return tb;
        }

        /// <summary>
        /// Adds the three section headers and their "loading…" placeholders synchronously, in
        /// display order. One worker thread then runs the three queries one after another, with the
        /// file id in the third argument. Rows of project items (referencing items and dependents)
        /// open project items on double-click; rows of included files open files.
        /// </summary>
        private void FetchFileDetail(BrowseNode fileNode, int gen)
        {
            int fid = fileNode.Id;
            AddSection(detailPanel, "Project items referencing this file (double-click one for its parse sketch)");
            TextBlock itemsPh = AddText(detailPanel, "loading…");
            AddSection(detailPanel, "Depends on (files this file includes; double-click to open one)");
            TextBlock dependsOnPh = AddText(detailPanel, "loading…");
            AddSection(detailPanel, "Dependents (project items that include this one - a change here reparses these; double-click one for its parse sketch)");
            TextBlock dependentsPh = AddText(detailPanel, "loading…");

            ThreadPool.QueueUserWorkItem(_ =>
            {
                PWServer.BrowseDb.ReturnValue items = null, dependsOn = null, dependents = null;
                try
                {
                    if (!_shutdown && PWServer_client.IsServerRunning())
                    {
                        items = PWServer_client.BrowseDb("FileProjectItems", 0, fid, 0, null, 0);
                        dependsOn = PWServer_client.BrowseDb("FileDependsOn", 0, fid, 0, null, 0);
                        dependents = PWServer_client.BrowseDb("FileDependents", 0, fid, 0, null, 0);
                    }
                }
                catch (Exception ex)
                {
                    // An exception in any of the three queries only sets the status text; none of
                    // the sections are rendered.
                    SetStatus("Error: " + ex.Message);
                    return;
                }
                if (_shutdown)
                    return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Skips rendering if another node was selected in the meantime; LoadDetail has
                    // already cleared this panel and its placeholders.
                    if (gen != _detailGeneration)
                        return;
                    RenderTableSection(items, itemsPh, OpenProjectItemRow);
                    RenderTableSection(dependsOn, dependsOnPh, OpenFileRow);
                    RenderTableSection(dependents, dependentsPh, OpenProjectItemRow);
                }));
            });
        }

        /// <summary>
        /// Same pattern as FetchFileDetail, with the project item id in the fourth argument. The
        /// project id is only used in the final status text, and the fixes table has no
        /// double-click action.
        /// </summary>
        private void FetchProjectItemDetail(BrowseNode itemNode, int gen)
        {
            int piid = itemNode.Id;
            int pid = itemNode.ProjectId ?? 0;
            AddSection(detailPanel, "Dependencies (files this item depends on; double-click to open one)");
            TextBlock depsPh = AddText(detailPanel, "loading…");
            AddSection(detailPanel, "Parse sketch (params / stdout / stderr / yaml)");
            TextBlock sketchPh = AddText(detailPanel, "loading…");
            AddSection(detailPanel, "Fixes");
            TextBlock fixesPh = AddText(detailPanel, "loading…");

            ThreadPool.QueueUserWorkItem(_ =>
            {
                PWServer.BrowseDb.ReturnValue deps = null, sketch = null, fixes = null;
                try
                {
                    if (!_shutdown && PWServer_client.IsServerRunning())
                    {
                        deps = PWServer_client.BrowseDb("ProjectItemDependencies", 0, 0, piid, null, 0);
                        sketch = PWServer_client.BrowseDb("ProjectItemParseSketch", 0, 0, piid, null, 0);
                        fixes = PWServer_client.BrowseDb("ProjectItemFixes", 0, 0, piid, null, 0);
                    }
                }
                catch (Exception ex)
                {
                    SetStatus("Error: " + ex.Message);
                    return;
                }
                if (_shutdown)
                    return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (gen != _detailGeneration)
                        return;
                    RenderTableSection(deps, depsPh, OpenFileRow);
                    RenderSketchSection(sketch, sketchPh);
                    RenderTableSection(fixes, fixesPh);
                    SetStatus(string.Format("project item #{0} of project #{1}", piid, pid));
                }));
            });
        }

        /// <summary>
        /// Replaces a placeholder with the result. An error or a missing server becomes its text,
        /// zero rows become "(none)", and otherwise a table is inserted exactly where the
        /// placeholder was so it sits under its section header.
        /// </summary>
        private void RenderTableSection(PWServer.BrowseDb.ReturnValue ret, TextBlock placeholder,
            Action<Dictionary<string, string>> activate = null)
        {
            if (ret == null || !ret.ok)
            {
                placeholder.Text = ret == null ? "server not running" : "error: " + ret.error;
                return;
            }
            placeholder.Text = "";
            if (ret.Rows.Count == 0)
            {
                placeholder.Text = "(none)";
                return;
            }
            // placeholder already sits in detailPanel under its section header, insert the
            // table right after it instead of appending to the end
            int idx = detailPanel.Children.IndexOf(placeholder);
            detailPanel.Children.Remove(placeholder);
            // If the placeholder is no longer in the panel, the table is appended at the end.
            if (idx < 0)
                idx = detailPanel.Children.Count;
            detailPanel.Children.Insert(idx, BuildTable(ret.Rows, activate));
        }

        /// <summary>
        /// Only the first sketch row is shown, as a key/value grid, so long fields such as
        /// DebugStdout get the scrollable boxes from BigTextKeys.
        /// </summary>
        private void RenderSketchSection(PWServer.BrowseDb.ReturnValue ret, TextBlock placeholder)
        {
            if (ret == null || !ret.ok)
            {
                placeholder.Text = ret == null ? "server not running" : "error: " + ret.error;
                return;
            }
            placeholder.Text = "";
            if (ret.Rows.Count == 0)
            {
                placeholder.Text = "(no parse sketch)";
                return;
            }
            int idx = detailPanel.Children.IndexOf(placeholder);
            detailPanel.Children.Remove(placeholder);
            if (idx < 0)
                idx = detailPanel.Children.Count;
            PWServer.BrowseDb.DbRow row = ret.Rows[0];
            Grid grid = MakeKeyValueGrid(row.Keys, row.Values);
            detailPanel.Children.Insert(idx, grid);
        }

        // double-click on a row activates it, the row's content is a Dictionary<string,string>
        // of the column name to value
        private static ListView BuildTable(List<PWServer.BrowseDb.DbRow> rows, Action<Dictionary<string, string>> activate = null)
        {
            var lv = new ListView { MaxHeight = 320, Margin = new Thickness(0, 1, 0, 6) };
            lv.SetResourceReference(FrameworkElement.StyleProperty, "ThemedListView");
            lv.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "ThemedListViewItem");
            var gv = new GridView();
            // Columns come from the first row's keys only; if a later row lacks a column, that
            // cell shows blank.
            foreach (string col in rows.Count > 0 && rows[0].Keys != null ? rows[0].Keys : new List<string>())
            {
                gv.Columns.Add(new GridViewColumn
                {
                    Header = col,
                    DisplayMemberBinding = new Binding("[" + col + "]")
                });
            }
            lv.View = gv;
            var items = new List<Dictionary<string, string>>(rows.Count);
            foreach (PWServer.BrowseDb.DbRow row in rows)
                items.Add(WrapRow(row));
            lv.ItemsSource = items;
            if (activate != null)
            {
                lv.MouseDoubleClick += (s, e) =>
                {
                    // ContainerFromElement finds the ListViewItem that holds the clicked element.
                    // Double-clicks on headers or on empty space give null and are ignored.
                    var lvi = ItemsControl.ContainerFromElement(lv, e.OriginalSource as DependencyObject) as ListViewItem;
                    var row = lvi?.Content as Dictionary<string, string>;
                    if (row != null)
                        activate(row);
                };
            }
            return lv;
        }

        private static Dictionary<string, string> WrapRow(PWServer.BrowseDb.DbRow row)
        {
            // Ordinal keys, so lookups in the open-row handlers must match the case of the column
            // names. A repeated column name keeps the later value, and null values become "" for
            // display.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            if (row.Keys != null && row.Values != null)
            {
                for (int i = 0; i < row.Keys.Count && i < row.Values.Count; i++)
                    d[row.Keys[i]] = row.Values[i] ?? "";
            }
            return d;
        }

        /// <summary>
        /// The created block is returned so the fetch methods can later find it in the panel and
        /// replace it.
        /// </summary>
        private static TextBlock AddText(Panel parent, string text, bool bold = false)
        {
            var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 1) };
            if (bold)
                t.FontWeight = FontWeights.Bold;
            parent.Children.Add(t);
            return t;
        }

        private static TextBlock AddSection(Panel parent, string title)
        {
            var t = new TextBlock { Text = title, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 2) };
            parent.Children.Add(t);
            return t;
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            var selected = tree.SelectedItem as BrowseNode;
            if (selected == null)
                return;
            // Loadable nodes are reset to unloaded and fetched again. Any other node only has its
            // detail panel rebuilt, which also starts new server queries for files and project
            // items.
            if (selected.Kind == "Project" || selected.Kind == "Projects" || selected.Kind == "Configurations" || selected.Kind == "Files")
            {
                selected.Loaded = false;
                selected.Children.Clear();
                selected.Children.Add(ChildPlaceholder());
                LoadChildren(selected);
            }
            else
                LoadDetail(selected);
        }
    }
}
