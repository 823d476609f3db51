/*
 * A file or project node that owns a child collection, shows it through a WPF view filtered by
 * FindReferenceTree.IsFilteredOut_pred, and derives its own filter state from its children.
 * Activating it toggles expansion before the base navigation. Its expanded state is read from and
 * reported to frtree under a path-like key built from the marker-free texts of its ancestors.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Data;

namespace DradaVia.VisualAssist
{
    public class FindReferenceTreeItemWithChildren : FindReferenceTreeItem
    {
        public override bool IsWalkingItem { get { return false; } }
        public override bool IsFolder { get { return true; } }
        public override bool IsCounted { get { return false; } }
        public override bool IsColored { get { return false; } }

        public FindReferenceTreeItemWithChildren(FindReferenceTree frtree, FindReferenceTreeItemType type, uint refid) : base(frtree, type, refid)
        {
            Children = new ObservableCollection<FindReferenceTreeItem>();
        }

        public override ICollectionView FilteredChildren { get
        {
            try
            {
                // The default view is shared by every binding to the same collection, so the
                // filter set here applies to all of them.
                var ret = CollectionViewSource.GetDefaultView(Children);
                ret.Filter = FindReferenceTree.IsFilteredOut_pred; return ret;
            }
            catch { return null; }
        } }

        public override bool DoAction()
        {
            IsExpanded = !IsExpanded;
            return base.DoAction();
        }

        /// <summary>
        /// Filtered out exactly when every child, ghosts included, is: 2 children plus 1 ghost with
        /// 3 filtered gives true, and an empty folder with no ghosts gives 0 == 0, also true.
        /// </summary>
        public override void UpdateIsFilteredOut() => IsFilteredOut = (FilteredOutChildrenCount == Children.Count + GhostChildrenCount);

        /// <summary>
        /// Folders do not add to the tree-wide item counters.
        /// </summary>
        public override void UpdateGlobalItemCounters() { }

        /// <summary>
        /// Makes bindings read FilteredChildren again, whose getter reassigns the filter predicate.
        /// </summary>
        public override void RefreshFilter() { OnPropertyChanged(nameof(FilteredChildren)); }

        protected override string RealToolTip { get
        {
            if (Type == FindReferenceTreeItemType.file)
            {
                // Pluralises by count, giving "1 reference found in a.cpp..." or "2 references
                // found in a.cpp..."; the file name is appended only when the callback returns
                // one.
                var ret = string.Format("{0} reference" + (Children.Count == 1 ? null : "s") + " found", Children.Count);
                var refstr = Path.GetFileName(frtree.frt_callback?.GetReferenceString(RefId_clean, FindReferenceStringType.file));
                if (!string.IsNullOrWhiteSpace(refstr)) ret += " in " + refstr;
                ret += "...";
                return ret;
            }
            else if (Type == FindReferenceTreeItemType.project)
            {
                // References are counted across all descendants, while the direct children are
                // reported as files.
                var refcount = AssistExtensions.Descendants(this).Count(x => x.IsReference);
                var ret = string.Format("{0} reference"+ (refcount == 1 ? null : "s") +" found in {1} file" + (Children.Count == 1 ? null : "s"), refcount, Children.Count);
                var refstr = frtree.frt_callback?.GetReferenceString(RefId_clean, FindReferenceStringType.project);
                if (!string.IsNullOrWhiteSpace(refstr)) ret += " from project\n   " + refstr;
                return ret;
            }
            return null;
        } }

        /// <summary>
        /// Joins ancestor texts with backslashes; a top-level "ProjA" gives "\ProjA" and its child
        /// "a.cpp" gives "\ProjA\a.cpp". Reading TextWithNoMarkers may run Inlines.
        /// </summary>
        internal string collapsed_node_key => (ParentItem as FindReferenceTreeItemWithChildren)?.collapsed_node_key + @"\" + TextWithNoMarkers;

        protected override void InitIsExpanded()
        {
            _isExpanded = true;
            // Defaults to expanded, and frtree may override the value through the ref argument.
            frtree.OnInitIsExpanded(collapsed_node_key, ref _isExpanded);
        }

        protected override void OnIsExpandedChanged()
        {
            frtree.OnIsExpandedChanged(collapsed_node_key, _isExpanded);
        }
    }
}
