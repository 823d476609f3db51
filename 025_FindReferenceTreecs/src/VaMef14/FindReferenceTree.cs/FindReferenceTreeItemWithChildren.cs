/*
 * Extends the tree item into a grouping node for files and projects that owns its children. It is
 * hidden when its filtered-out count equals Children.Count plus GhostChildrenCount, and it shows
 * its children through a filtered collection view. It is not counted, colored or walked like a
 * reference. Its expanded state is keyed by a backslash-joined path of ancestor texts and
 * exchanged with the owning tree when it is constructed and on each change.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;


namespace DradaVia.VisualAssist
{
    public class FindReferenceTreeItemWithChildren : FindReferenceTreeItem
    {
        public override bool IsWalkingItem => false;
        public override bool IsFolder => true;
        public override bool IsCounted => false;
        public override bool IsColored => false;


        public FindReferenceTreeItemWithChildren(FindReferenceTree frtree, FindReferenceTreeItemType type, uint refid)
            : base(frtree, type, refid)
        {
            Children = new ObservableCollection<FindReferenceTreeItem>();
        }


        public override ICollectionView FilteredChildren
        {
            get
            {
                try
                {
                    // The default view is shared per collection, so the filter predicate is
                    // reassigned on each read; RefreshFilter re-raises this property to make the
                    // tree re-read it.
                    var cv = System.Windows.Data.CollectionViewSource.GetDefaultView(Children);
                    cv.Filter = FindReferenceTree.IsFilteredOut_pred;
                    return cv;
                }
                catch
                {
                    return null;
                }
            }
        }


        public override bool DoAction()
        {
            // Toggles expansion, then still navigates through the base call with IsFolder true.
            IsExpanded = !IsExpanded;
            return base.DoAction();
        }


        public override void UpdateIsFilteredOut()
        {
            // Three children, no ghosts and a FilteredOutChildrenCount of 3 hide the folder; with
            // one ghost it needs a count of 4.
            IsFilteredOut = FilteredOutChildrenCount == Children.Count + GhostChildrenCount;
        }


        public override void UpdateGlobalItemCounters()
        {
            // Do not count children.
        }


        public override void RefreshFilter()
        {
            OnPropertyChanged(nameof(FilteredChildren));
        }


        protected override string RealToolTip
        {
            get
            {
                if (Type == FindReferenceTreeItemType.file)
                {
                    // One child gives 1 reference found in a.cpp...; the file name part is left
                    // out when the callback returns nothing usable.
                    string tt = $"{Children.Count} reference{(Children.Count == 1 ? "" : "s")} found";

                    string filename = Path.GetFileName(frtree.frt_callback?.GetReferenceString(RefId_clean, FindReferenceStringType.file));
                    if (!string.IsNullOrWhiteSpace(filename))
                        tt += $" in {filename}";

                    tt += "...";
                    return tt;
                }
                else if (Type == FindReferenceTreeItemType.project)
                {
                    // Counts reference items among everything Utils.EnumerateItems yields for this
                    // node, while the file count is just the direct children.
                    int refs_count = Utils.EnumerateItems(this).Count(i => i.IsReference);

                    string tt = $"{refs_count} reference{(refs_count == 1 ? "" : "s")} found " +
                                $"in {Children.Count} file{(Children.Count == 1 ? "" : "s")}";

                    string project = frtree.frt_callback?.GetReferenceString(RefId_clean, FindReferenceStringType.project);
                    if (!string.IsNullOrWhiteSpace(project))
                        tt += $" from project\n   {project}";

                    return tt;
                }

                // Other item types have no tooltip.
                return null;
            }
        }


        /// <summary>
        /// A null parent key concatenates as empty, so a top-level folder's key is \ProjA and its
        /// child's is \ProjA\a.cpp; reading TextWithNoMarkers may build the inlines first.
        /// </summary>
        internal string collapsed_node_key => (ParentItem as FindReferenceTreeItemWithChildren)?.collapsed_node_key + @"\" + TextWithNoMarkers;


        protected override void InitIsExpanded()
        {
            _isExpanded = true; // As default

            // The tree may overwrite the default through the ref argument.
            frtree.OnInitIsExpanded(collapsed_node_key, ref _isExpanded);
        }


        protected override void OnIsExpandedChanged()
        {
            frtree.OnIsExpandedChanged(collapsed_node_key, _isExpanded);
        }
    }
}
