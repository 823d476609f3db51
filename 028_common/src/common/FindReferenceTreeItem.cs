/*
 * A node in a find-references tree view that tracks its parent, children, filter state and
 * selection, and supplies the text runs, icon, tooltip and height that WPF bindings read. Filter
 * state flows upward: UpdateAndPropagateIsFilteredOut recomputes a node's flag, adjusts the
 * parent's FilteredOutChildrenCount and climbs to the parent while something changed, while
 * DeleteItem and UpdateGlobalItemCounters keep the tree-wide counters on frtree in step. Display
 * text is built lazily by Inlines, which classifies TextWithMarkers, caches the unselected result
 * and replaces Text with the marker-free string. Filters therefore see plain text only after
 * Inlines or PrecacheInlines has run once.
 */
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using DradaVia.VisualAssist.Classification;

namespace DradaVia.VisualAssist
{
    public class FindReferenceTreeItem : INotifyPropertyChanged, IChildren<FindReferenceTreeItem>
    {
        public readonly FindReferenceTree frtree;
        readonly FindReferenceTreeItemType type;
        ObservableCollection<FindReferenceTreeItem> children;
        /// <summary>
        /// Added to Children.Count by the folder subclass when deciding whether every child is
        /// filtered out.
        /// </summary>
        int ghost_children_count;
        IChildren<FindReferenceTreeItem> parent;
        readonly ICollectionView filtered_children;
        bool is_filtered_out = false;
        int filtered_out_children_count = 0;

        public FindReferenceTreeItem ParentItem { get { return Parent as FindReferenceTreeItem; } }
        public int? ParentIndex { get { return AssistExtensions.ToNullableIndex(Parent.Children.IndexOf(this)); } }
        /// <summary>
        /// Sibling lookups shift ParentIndex by one; lifted nullable arithmetic keeps a null index
        /// null.
        /// </summary>
        public FindReferenceTreeItem NextSiblingItem { get { return AssistExtensions.ElementAtIndexOrDefault(Parent.Children, ParentIndex + 1); } }
        public FindReferenceTreeItem PrevSiblingItem { get { return AssistExtensions.ElementAtIndexOrDefault(Parent.Children, ParentIndex - 1); } }

        string text = "";
        public string Text { get { return text; } set { text = value; } }
        public readonly uint RefID;
        public FindReferenceTreeItemType Type { get { return type; } }
        public bool IsReference { get { return Type == FindReferenceTreeItemType.reference; } }
        public virtual bool IsFolder { get { return false; } }
        public virtual bool IsSpecial { get { return false; } }
        public ObservableCollection<FindReferenceTreeItem> Children { get { return children; } protected set { children = value; } }
        public int GhostChildrenCount { get { return ghost_children_count; } set { ghost_children_count = value; } }
        public IChildren<FindReferenceTreeItem> Parent { get { return parent; } set { parent = value; } }
        public virtual ICollectionView FilteredChildren { get { return filtered_children; } }
        public bool IsFilteredOut { get { return is_filtered_out; } set { is_filtered_out = value; } }
        public int FilteredOutChildrenCount { get { return filtered_out_children_count; } set { filtered_out_children_count = value; } }
        /// <summary>
        /// A node without a Children collection counts as having zero children, so it never has
        /// visible children; with 3 children of which 3 are filtered out, 3 &lt; 3 gives false.
        /// </summary>
        public bool AnyVisibleChildren { get { return FilteredOutChildrenCount < (Children?.Count ?? 0); } }
        protected const uint kFileRefBit = 0x80000000;
        /// <summary>
        /// The top bit of RefID marks a file reference and is masked off before ids go to the
        /// callback, so 0x80000005 becomes 5.
        /// </summary>
        public uint RefId_clean { get => RefID & ~kFileRefBit; }
        /// <summary>
        /// Counts ParentItem steps, so an item whose Parent is not a FindReferenceTreeItem is level
        /// 0 and its children are level 1.
        /// </summary>
        public uint Level { get { var p = ParentItem; return (p == null) ? 0u : p.Level + 1; } }
        public virtual bool IsWalkingItem { get { return !IsFilteredOut; } }
        public virtual bool IsCounted { get { return true; } }
        public virtual bool IsColored { get { return true; } }

        public int IconIndex = -1;
        protected bool _isExpanded = true;
        protected const string _toolTip_uninitialized = "";
        /// <summary>
        /// LoadToolTip tests reference identity with this constant to know whether the tooltip has
        /// been fetched yet.
        /// </summary>
        protected string _toolTip = _toolTip_uninitialized;

        public FindReferenceTreeItem(FindReferenceTree frtree, FindReferenceTreeItemType type, uint refid)
        {
            this.frtree = frtree;
            this.type = type;
            this.RefID = refid;
        }
        /// <summary>
        /// Kept out of the constructor so InitIsExpanded, which a subclass bases on the parent
        /// chain and Text, runs after those have been assigned.
        /// </summary>
        public virtual void FinishConstruct() { InitIsExpanded(); }

        /// <summary>
        /// Asks the parent's items control, or the root tree for top-level items, for the generated
        /// container; yields null when none exists or when the lookup throws.
        /// </summary>
        public TreeViewItem tvitem { get { try { return ((ItemsControl)ParentItem?.tvitem ?? frtree.tree)?.ItemContainerGenerator?.ContainerFromItem(this) as TreeViewItem; } catch { return null; } } }

        /// <summary>
        /// Reverses what counting and filtering added for this item, removes it, then re-evaluates
        /// the parent, whose child count just changed.
        /// </summary>
        public void DeleteItem()
        {
            frtree.total_items_count--;
            if (IsFilteredOut)
            {
                Parent.FilteredOutChildrenCount--;
                frtree.total_filtered_out_items_count--;
            }
            Parent.Children.Remove(this);
            ParentItem?.UpdateAndPropagateIsFilteredOut();
        }

        /// <summary>
        /// With no filter function set, nothing is filtered out.
        /// </summary>
        public virtual void UpdateIsFilteredOut() => IsFilteredOut = (frtree.current_filter_out_func?.Invoke(this) ?? false);

        public virtual void UpdateGlobalItemCounters()
        {
            frtree.total_items_count++;
            if (IsFilteredOut)
            {
                frtree.total_filtered_out_items_count++;
            }
        }

        /// <summary>
        /// Passing initial resets the flag without touching the parent's counter, so it suits a
        /// node whose earlier state the parent never counted, and it always climbs one level.
        /// Otherwise climbing stops at the first node whose flag is unchanged: a leaf becoming
        /// filtered adds 1 to its parent's count, and if that makes the parent filtered, the
        /// grandparent is updated in turn.
        /// </summary>
        public void UpdateAndPropagateIsFilteredOut(bool initial = false)
        {
            if (initial) IsFilteredOut = false;
            bool was_IsFilteredOut = IsFilteredOut;
            UpdateIsFilteredOut();
            // Uses Parent rather than ParentItem so the root container's count is also kept.
            if (was_IsFilteredOut != IsFilteredOut) Parent.FilteredOutChildrenCount += IsFilteredOut ? 1 : -1;
            if (initial || was_IsFilteredOut != IsFilteredOut) ParentItem?.UpdateAndPropagateIsFilteredOut(false);
        }

        public virtual void RefreshFilter()
        {
        }

        /// <summary>
        /// The classifier may rewrite the text through ref, removing markers, and its spans index
        /// into that rewritten text. Bold spans become bold runs and highlighted spans become
        /// italic.
        /// </summary>
        protected IEnumerable<Inline> GenerateInlines(string in_text, out string out_text, bool isSelected, bool isColored, List<string> additionalHighlight = null)
        {
            out_text = in_text;
            var runs = new FindReferenceClassifier().GetClassifiedSpans(ref out_text, isColored, frtree.do_highlight, additionalHighlight);
            var ret = new List<Inline>(runs.Count);
            foreach (var run in runs)
            {
                var init = new Run(out_text.Substring(run.Span.Start, run.Span.Length));
                if (run.IsBold) { init.FontWeight = FontWeights.Bold; }
                if (run.IsHighlighted) { init.FontStyle = FontStyles.Italic; }
                // Selected runs get no brushes, so the selection colours of the container show
                // through.
                if (!isSelected)
                {
                    // A span without its own brush falls back to the tree's foreground.
                    init.Foreground = run.ForegroundBrush ?? frtree.tree.Foreground;
                    init.Background = run.BackgroundBrush;
                }
                ret.Add(init);
            }
            return ret;
        }

        /// <summary>
        /// Holds the original Text captured on the first Inlines read, before Text is overwritten
        /// with the stripped version.
        /// </summary>
        protected string TextWithMarkers;

        protected string TextWithNoMarkers { get {
            if (TextWithMarkers == null) PrecacheInlines(false); // will strip markers from Text, so such caching is needed
            return Text; } }

        protected IEnumerable<Inline> inlines_cache_unselected;
        /// <summary>
        /// Compared by reference with TextWithMarkers, so assigning a new string, even an equal
        /// one, invalidates the cache.
        /// </summary>
        protected object inlines_cache_text;
        protected uint inlines_cache_color_generation;

        protected IEnumerable<Inline> inlines_cache_unselected_filter_highlight;
        protected List<string> inlines_filter_highlight_words_text;

        public IEnumerable<Inline> Inlines { get
        {
            try
            {
                if (TextWithMarkers == null) TextWithMarkers = Text;

                // Update cache
                string text_after_marker_striping;
                // The cached unselected runs are reused until the tree's color_generation moves on
                // or TextWithMarkers is replaced.
                if (inlines_cache_color_generation != frtree.color_generation || inlines_cache_text != (object)TextWithMarkers)
                {
                    inlines_cache_unselected = GenerateInlines(TextWithMarkers, out text_after_marker_striping, false, IsColored);
                    Text = text_after_marker_striping; // filters use Text, so it should be without markers
                    inlines_cache_text = TextWithMarkers;
                    inlines_cache_color_generation = frtree.color_generation;
                }

                // Return
                if (!frtree.is_filter_keywords_highlighter_active)
                {
                    // Selected runs are never cached; they are rebuilt on every read.
                    return IsSelected ? GenerateInlines(TextWithMarkers, out text_after_marker_striping, true, IsColored) : inlines_cache_unselected;
                }
                else
                {
                    // The word list is compared by reference, so a new list from frtree triggers
                    // regeneration while in-place edits to the same list do not.
                    if (inlines_filter_highlight_words_text != frtree.filter_highlight_words)
                    {
                        inlines_filter_highlight_words_text = frtree.filter_highlight_words;
                        inlines_cache_unselected_filter_highlight = GenerateInlines(
                            TextWithMarkers, out text_after_marker_striping, false, IsColored, inlines_filter_highlight_words_text);
                    }
                    return IsSelected ?
                        GenerateInlines(TextWithMarkers, out text_after_marker_striping, true, IsColored, inlines_filter_highlight_words_text) :
                        inlines_cache_unselected_filter_highlight;
                }
            }
            catch { return null; }
        } }

        /// <summary>
        /// The result is read only for its side effects; force clears the cache keys, so the next
        /// read reclassifies and rewrites Text again.
        /// </summary>
        public void PrecacheInlines(bool force = false)
        {
            if (force) { inlines_cache_unselected = null; inlines_cache_text = null; }
            var x = Inlines;
        }

        public BitmapSource Icon { get
        {
            try
            {
                // An index of -1 means the item shows no icon.
                if (IconIndex == -1) return null;
                ThreadHelper.ThrowIfNotOnUIThread();
                // Picks the colour behind the icon: active selection, inactive selection when the
                // container reports focus elsewhere, or the normal background; an unresolved
                // container counts as active.
                var col = IsSelected ?
                    ((tvitem?.IsSelectionActive ?? true) ?
                        TreeViewColors.SelectedItemActiveColorKey :
                        TreeViewColors.SelectedItemInactiveColorKey) :
                    TreeViewColors.BackgroundColorKey;
                return frtree.GetIcon(IconIndex, col);
            }
            catch { return null; }
        } }

        public event PropertyChangedEventHandler PropertyChanged;

        internal virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        bool is_selected;
        public bool IsSelected
        {
            get { return is_selected; }
            set
            {
                if (value != is_selected)
                {
                    is_selected = value;
                    OnPropertyChanged(nameof(IsSelected));

                    // it's needed to regenerate inlines because of special markers inserted because of filter - so that a found word does not get hidden on selection inversion
                    RefreshInlines();
                    RefreshIcon();
                }
            }
        }
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    OnIsExpandedChanged();
                    OnPropertyChanged(nameof(IsExpanded));
                }
                // Runs even when the value is unchanged, so expanding a node always walks up and
                // expands every ancestor; collapsing leaves ancestors alone.
                if (_isExpanded && ParentItem != null) ParentItem.IsExpanded = true;
            }
        }

        protected virtual void InitIsExpanded() { }
        protected virtual void OnIsExpandedChanged() { }

        /// <summary>
        /// Uses the measured height of the tree's dummy label; when that is unmeasured (0 or NaN)
        /// it falls back to font size plus 4, so the default 12 gives 16, and 15.5 rounds to 16.
        /// </summary>
        public double ItemHeight { get
        {
            var height = frtree.dummy_item_label?.DesiredSize.Height ?? double.NaN;
            if (height == 0 || double.IsNaN(height))
            {
                height = frtree.dummy_item_label?.FontSize ?? 12.0;
                height += 4.0;
            }
            height = Math.Round(height, MidpointRounding.AwayFromZero);
            return height;
        } }

        public string ToolTip
        {
            get { return _toolTip; }
            set { if (value != _toolTip) { _toolTip = value; OnPropertyChanged(nameof(ToolTip)); } }
        }

        protected virtual string RealToolTip { get { return frtree.frt_callback?.GetReferenceString(RefId_clean, FindReferenceStringType.reference_tooltip); } }

        /// <summary>
        /// Fetches only while the sentinel is still in place; a throwing lookup stores null, which
        /// is not the sentinel, so it is not retried.
        /// </summary>
        internal void LoadToolTip() { if (ReferenceEquals(_toolTip, _toolTip_uninitialized)) { try { ToolTip = RealToolTip; } catch { ToolTip = null; } } }

        public void RefreshIcon() { OnPropertyChanged(nameof(Icon)); }
        public void RefreshInlines() { OnPropertyChanged(nameof(Inlines)); }

        /// <summary>
        /// Navigates to the masked id and tells the callback whether the item is a folder.
        /// </summary>
        public virtual bool DoAction()
        {
            frtree?.frt_callback?.GotoReference(RefId_clean, IsFolder);
            return true;
        }

        /// <summary>
        /// Opening a context menu on the item selects it first.
        /// </summary>
        void OnContextMenuOpening(object sender, ContextMenuEventArgs e) => IsSelected = true;
    }
}
