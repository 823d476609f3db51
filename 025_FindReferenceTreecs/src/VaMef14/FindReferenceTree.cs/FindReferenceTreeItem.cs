/*
 * Holds one row of a find-references tree and turns its marked-up text into styled WPF runs.
 * FindReferenceTreeItem keeps tree links, filter state and counters in step with its owning
 * FindReferenceTree, and builds its Inlines, Icon and ToolTip lazily for binding, announcing
 * changes through PropertyChanged. To build Inlines it calls
 * FindReferenceVaClassifier.GetClassificationSpans. That method strips marker characters 1 to 7
 * from the text and records where they were, adds ranges for filter keyword highlights and
 * tokenizes the text for syntax colors. It then splits the color spans at each marker and applies
 * bold and background overrides. The stripped text is written back to Text, while the marked text
 * stays in TextWithMarkers for later rebuilds.
 */
using Community.VisualStudio.Toolkit;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DradaVia.VisualAssist.Classification;


namespace DradaVia.VisualAssist
{
    /// <summary>
    /// Also implements IChildren so it can act as a Parent; FilteredOutChildrenCount counts
    /// children whose IsFilteredOut is true and is kept in step by UpdateAndPropagateIsFilteredOut
    /// and DeleteItem.
    /// </summary>
    public class FindReferenceTreeItem : INotifyPropertyChanged, IChildren<FindReferenceTreeItem>
    {
        public readonly FindReferenceTree frtree;
        public readonly uint RefID;
        /// <summary>
        /// RefId_clean clears this same top bit using int.MaxValue (0x7FFFFFFF), so a RefID of
        /// 0x80000005 becomes 5 before it reaches the callbacks.
        /// </summary>
        protected const uint kFileRefBit = 0x80000000;
        protected string TextWithMarkers = null;  // Filled in FindReferenceTreeStorage once


        /// <summary>
        /// Runs for the unselected state without keyword highlights; rebuilt only when the text
        /// instance or the tree's color_generation changes.
        /// </summary>
        protected IEnumerable<Inline> inlines_cache_unselected = null;
        /// <summary>
        /// Typed object so the check in Inlines compares string references, not contents: a new
        /// string with equal characters still triggers a rebuild.
        /// </summary>
        protected object inlines_cache_text = null;
        protected uint inlines_cache_color_generation = 0;
        /// <summary>
        /// Separate cache used while keyword highlighting is active; it stays valid while
        /// inlines_filter_highlight_words_text is the same list instance as
        /// frtree.filter_highlight_words.
        /// </summary>
        protected IEnumerable<Inline> inlines_cache_unselected_filter_highlight = null;
        protected List<string> inlines_filter_highlight_words_text = null;


        private bool _isSelected = false;


        public FindReferenceTreeItem ParentItem => Parent as FindReferenceTreeItem;
        public int? ParentIndex => Utils.IndexToNullable(Parent.Children.IndexOf(this));
        public FindReferenceTreeItem NextSiblingItem => Parent.Children.ElementAtOrDefault2(ParentIndex + 1);
        public FindReferenceTreeItem PrevSiblingItem => Parent.Children.ElementAtOrDefault2(ParentIndex - 1);
        public FindReferenceTreeItemType Type { get; }

        public bool IsReference => Type == FindReferenceTreeItemType.reference;
        public virtual bool IsFolder => false;
        public virtual bool IsSpecial => false;


        public ObservableCollection<FindReferenceTreeItem> Children { get; protected set; }


        public string Text { get; set; } = "";      // Required in Textbox
        public int GhostChildrenCount { get; set; } = 0;

        public IChildren<FindReferenceTreeItem> Parent { get; set; }
        public virtual ICollectionView FilteredChildren { get; }
        public bool IsFilteredOut { get; set; }
        public int FilteredOutChildrenCount { get; set; }
        /// <summary>
        /// False when Children is null, because the count then falls back to 0; three children with
        /// two filtered out gives true.
        /// </summary>
        public bool AnyVisibleChildren => FilteredOutChildrenCount < (Children?.Count ?? 0);


        public uint RefId_clean => RefID & int.MaxValue;
        /// <summary>
        /// Counts only ancestors that are tree items, so an item whose Parent is not a
        /// FindReferenceTreeItem is level 0.
        /// </summary>
        public uint Level => ParentItem == null ? 0 : (ParentItem.Level + 1);

        public int IconIndex = -1;  // Must be public for quick access

        protected bool _isExpanded = true;


        public virtual bool IsWalkingItem => !IsFilteredOut;
        public virtual bool IsCounted => true;
        public virtual bool IsColored => true;


        public FindReferenceTreeItem(FindReferenceTree frtree, FindReferenceTreeItemType type, uint refid)
        {
            this.frtree = frtree;
            Type = type;
            RefID = refid;
        }


        /// <summary>
        /// Call after Parent is set, because the folder override of InitIsExpanded builds its key
        /// from the ancestor chain.
        /// </summary>
        public virtual void FinishConstruct()
        {
            InitIsExpanded();
        }


        public TreeViewItem tvitem
        {
            get
            {
                try
                {
                    // Resolves the WPF container recursively: the parent's container is found
                    // first, and the tree control is used for top-level items. Yields null when a
                    // container on the path is not generated yet or when the lookup throws.
                    var parent_item = ParentItem?.tvitem;
                    ItemsControl parent = (parent_item != null) ? parent_item : (ItemsControl)frtree.tree;
                    return parent?.ItemContainerGenerator?.ContainerFromItem(this) as TreeViewItem;
                }
                catch
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// Efficiently removes item from tree.
        /// Warning: don't use it for enumerating and removing items.
        /// </summary>
        public void DeleteItem()
        {
            // Update counters
            frtree.total_items_count--;
            // Only a filtered-out item contributes to the filtered counters, so only then are they
            // decremented.
            if (IsFilteredOut)
            {
                Parent.FilteredOutChildrenCount--;
                frtree.total_filtered_out_items_count--;
            }

            // Remove item
            Parent.Children.Remove(this);

            // Propagate parent
            ParentItem?.UpdateAndPropagateIsFilteredOut();
        }


        /// <summary>
        /// Sub-classes should use own parameters and counters.
        /// </summary>
        public virtual void UpdateIsFilteredOut()
        {
            // With no filter function set, the item counts as visible.
            IsFilteredOut = frtree.current_filter_out_func?.Invoke(this) ?? false;
        }


        /// <summary>
        /// After loading item from persistent storage/updating collapsed storage/{filtering+grouping}.
        /// </summary>
        public virtual void UpdateGlobalItemCounters()
        {
            // Adds to the same totals that DeleteItem subtracts from; folders override this so
            // that only leaf items are counted.
            frtree.total_items_count++;
            if (IsFilteredOut)
                frtree.total_filtered_out_items_count++;
        }


        /// <summary>
        /// With initial, the item starts as not filtered out, so a filtered result adds one to the
        /// parent's FilteredOutChildrenCount and the parent is re-evaluated once. Otherwise the
        /// walk climbs only while an item's state actually flips; hiding the last visible child of
        /// a folder flips the folder, which then updates its own parent.
        /// </summary>
        public void UpdateAndPropagateIsFilteredOut(bool initial = false)
        {
            if (initial)
                IsFilteredOut = false;

            var old_filtered_out = IsFilteredOut;
            UpdateIsFilteredOut();
            if (old_filtered_out != IsFilteredOut)
                Parent.FilteredOutChildrenCount += IsFilteredOut ? 1 : -1;

            if (initial || old_filtered_out != IsFilteredOut)
                ParentItem?.UpdateAndPropagateIsFilteredOut();
        }


        public virtual void RefreshFilter()
        {
        }


        /// <summary>
        /// out_text receives in_text with its markers stripped, and each classification span
        /// becomes one Run over that stripped text. For a selected row no brushes are set on the
        /// runs, so they take the colors of the surrounding element; otherwise a span with no
        /// foreground brush falls back to the tree's foreground.
        /// </summary>
        protected IEnumerable<Inline> GenerateInlines(string in_text, out string out_text, bool isSelected, bool isColored, List<string> additionalHighlight = null)
        {
            out_text = in_text;

            var vaClassifications = new FindReferenceVaClassifier().GetClassificationSpans(ref out_text, isColored, frtree.do_highlight, additionalHighlight);
            var inlines = new List<Inline>(vaClassifications.Count);
            foreach (var vaClassification in vaClassifications)
            {
                var run = new Run(out_text.Substring(vaClassification.span.Start, vaClassification.span.Length));
                if (vaClassification.bold)
                    run.FontWeight = FontWeights.Bold;
                if (vaClassification.italic)
                    run.FontStyle = FontStyles.Italic;
                if (!isSelected)
                {
                    run.Foreground = vaClassification.fg_brush ?? frtree.tree.Foreground;
                    run.Background = vaClassification.bg_brush;
                }

                inlines.Add(run);
            }

            return inlines;
        }


        /// <summary>
        /// When no marked text is stored yet, this first runs PrecacheInlines, which treats the
        /// current Text as marked text and replaces Text with the stripped version before it is
        /// returned.
        /// </summary>
        protected string TextWithNoMarkers // For fast get
        {
            get
            {
                if (TextWithMarkers == null)
                    PrecacheInlines();

                return Text;
            }
        }


        public IEnumerable<Inline> Inlines
        {
            get
            {
                try
                {
                    // Without marked text from storage, the current Text becomes the marked
                    // source.
                    if (TextWithMarkers == null)
                        TextWithMarkers = Text; // No colors, no highlights. Not SetText because we must not overwrite Text here. 

                    // Fill cache, if necessary.
                    if (inlines_cache_color_generation != frtree.color_generation || inlines_cache_text != TextWithMarkers || inlines_cache_unselected == null)
                    {
                        // Rebuilt on first use, after a tree-wide color regeneration or when
                        // TextWithMarkers is a different string instance; Text is then
                        // overwritten, so it holds the marker-free string from here on.
                        inlines_cache_unselected = GenerateInlines(TextWithMarkers, out var finalText, false, IsColored);
                        Text = finalText;

                        inlines_cache_text = TextWithMarkers;
                        inlines_cache_color_generation = frtree.color_generation;
                    }

                    // Return
                    if (!frtree.is_filter_keywords_highlighter_active)  // Fastest path
                        return IsSelected ? GenerateInlines(TextWithMarkers, out var _, true, IsColored) : inlines_cache_unselected;
                    else
                    {
                        // The word list is compared by reference, so a new list instance from the
                        // tree rebuilds the highlighted cache even when its words are equal.
                        if (inlines_filter_highlight_words_text != frtree.filter_highlight_words) // Another way to check
                        {
                            inlines_filter_highlight_words_text = frtree.filter_highlight_words;    // Store a link to a shared immutable collection
                            inlines_cache_unselected_filter_highlight = GenerateInlines(TextWithMarkers, out var _, false, IsColored, inlines_filter_highlight_words_text);
                        }
                        // Selected rows are not cached, on this path or the fast one: their runs
                        // are generated on every read, without brushes.
                        return IsSelected ? GenerateInlines(TextWithMarkers, out var _, true, IsColored, inlines_filter_highlight_words_text) : inlines_cache_unselected_filter_highlight;
                    }
                }
                catch
                {
                    // Any failure while building runs yields null to the binding.
                    return null;
                }
            }
        }


        /// <summary>
        /// Bugfix: precache and refresh UI for inline runs BEFORE creating UI control (e.g. to fix vertical scroll bars when !items_are_trimmed or !selected_items_are_wider)
        /// </summary>
        public void PrecacheInlines(bool force = false)
        {
            // force discards only the plain unselected cache; the keyword-highlight cache is kept
            // because it is keyed on the word list instead.
            if (force)
                inlines_cache_unselected = null;

            // Reading the property does all the work; the result is discarded.
            _ = Inlines; // PrecacheInlines
        }


        public BitmapSource Icon
        {
            get
            {
                try
                {
                    // -1 means the item has no icon.
                    if (IconIndex == -1)
                        return null;

                    // Throws off the UI thread; the catch below turns that into a null icon.
                    Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread();

                    Microsoft.VisualStudio.Shell.ThemeResourceKey background_key;
                    // If the container is not realized, a selected item is drawn against the
                    // active selection color.
                    if (IsSelected)
                        background_key = (tvitem?.IsSelectionActive ?? true)
                            ? Microsoft.VisualStudio.PlatformUI.TreeViewColors.SelectedItemActiveColorKey
                            : Microsoft.VisualStudio.PlatformUI.TreeViewColors.SelectedItemInactiveColorKey;
                    else
                        background_key = Microsoft.VisualStudio.PlatformUI.TreeViewColors.BackgroundColorKey;

                    return frtree.GetIcon(IconIndex, background_key);
                }
                catch
                {
                    return null;
                }
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        internal virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value != _isSelected)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                    // Selection changes both the run brushes and the icon background, so both
                    // bindings are told to re-read.
                    RefreshInlines();
                    RefreshIcon();
                }
            }
        }
        /// <summary>
        /// Setting true walks up and sets every ancestor expanded, even when this item was already
        /// expanded; setting false leaves ancestors alone.
        /// </summary>
        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (value != _isExpanded)
                {
                    _isExpanded = value;
                    // The subclass hook sees the new state before bindings are notified.
                    OnIsExpandedChanged();
                    OnPropertyChanged(nameof(IsExpanded));
                }

                // Expand all parents
                if (_isExpanded && ParentItem != null)
                    ParentItem.IsExpanded = true;
            }
        }


        /// <summary>
        /// Empty in the base item; the folder subclass overrides both hooks.
        /// </summary>
        protected virtual void InitIsExpanded()
        {
        }
        protected virtual void OnIsExpandedChanged()
        {
        }


        public double ItemHeight
        {
            get
            {
                // Measured height of the tree's sample label, or NaN when that label is absent.
                double height = frtree.dummy_item_label?.DesiredSize.Height ?? double.NaN;

                // Car-cass in case of dummy not loaded
                if (height == 0 || double.IsNaN(height))
                {
                    // Get the height from the font size (valid only for single-line rows!)
                    height = frtree.dummy_item_label?.FontSize ?? 12;
                    height += 4; // Vertical margins around TextBlock are 2. https://docs.microsoft.com/en-us/dotnet/framework/wpf/controls/textblock-overview
                }

                // A measured 15.5 rounds to 16; with no label at all, 12 + 4 gives 16.
                height = Math.Round(height, MidpointRounding.AwayFromZero);

                return height;
            }
        }


        /// <summary>
        /// Compared by reference in UpdateToolTip: the real tooltip is fetched only while _toolTip
        /// is still this exact instance.
        /// </summary>
        protected const string _toolTip_uninitialized = "";
        protected string _toolTip = _toolTip_uninitialized;
        public string ToolTip
        {
            get
            {
                return _toolTip;
            }
            set
            {
                if (value != _toolTip)
                {
                    _toolTip = value;
                    OnPropertyChanged(nameof(ToolTip));
                }
            }
        }


        protected virtual string RealToolTip => frtree.frt_callback?.GetReferenceString(RefId_clean, FindReferenceStringType.reference_tooltip); // Only for references


        /// <summary>
        /// Accessed from XAML for workaround uninitialized VSTS async dictionary.
        /// </summary>
        internal void UpdateToolTip()
        {
            // Once _toolTip holds any other value, including null after a failed fetch, later
            // calls do nothing.
            if (ReferenceEquals(_toolTip, _toolTip_uninitialized))
            {
                try
                {
                    ToolTip = RealToolTip;
                }
                catch
                {
                    ToolTip = null;
                }
            }
        }


        public void RefreshIcon()
        {
            OnPropertyChanged(nameof(Icon));
        }


        public void RefreshInlines()
        {
            OnPropertyChanged(nameof(Inlines));
        }


        public virtual bool DoAction()
        {
            // Passes the cleaned id and whether this is a folder; returns true whether or not a
            // callback exists.
            frtree?.frt_callback?.GotoReference(RefId_clean, IsFolder);

            return true;
        }


        private void tree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Selects the item when its context menu opens, so the row shows as selected while the
            // menu is open.
            IsSelected = true;
        }
    }
}


namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// One styled range of the stripped text, together with the marker flags that apply to it.
    /// </summary>
    internal class FindReferenceClassificationSpan
    {
        public Color fg;
        public Color bg;
        public Brush fg_brush;
        public Brush bg_brush;
        public bool bold;
        public bool italic;
        public Microsoft.VisualStudio.Text.Span span;

        public MARKER_FLAGS marker_flags;


        /// <summary>
        /// Shallow copy: the Span value is copied with the object, while the brushes stay shared.
        /// </summary>
        public FindReferenceClassificationSpan Clone()
        {
            return (FindReferenceClassificationSpan)MemberwiseClone();
        }
    }


    internal sealed class FindReferenceVaClassifier : VaClassifierBase<FindReferenceClassificationSpan>
    {
        /// <summary>
        /// lineText comes in with markers and goes out without them, and every returned span
        /// indexes the stripped text. If the VA service is unavailable, it returns an empty list
        /// before stripping and leaves lineText unchanged.
        /// </summary>
        public IList<FindReferenceClassificationSpan> GetClassificationSpans(ref string lineText, bool isColored, bool doHighlight, List<string> additionalHighlight = null)
        {
            List<FindReferenceClassificationSpan> classificationSpans = new List<FindReferenceClassificationSpan>();

            var VA = Interop.VaManagedService.Get();
            if (VA == null)
                return classificationSpans;
            var vaSettings = VA.Settings;

            // Some settings are accessed directly from XAML a lot of times (Item_MouseEnter etc)
            bool forcedPlainText = false;
            // When coloring is off in the settings, the output becomes plain, but forcedPlainText
            // still lets keyword highlights through; a caller that passes isColored false while
            // coloring is enabled gets no keyword highlights.
            if (!vaSettings.VaEnabled || !vaSettings.ActiveSyntaxColoring || !vaSettings.ColorFindResults)
            {
                isColored = false;
                forcedPlainText = true;
            }

            // Parse and remove VA markers from text
            var positionMarkers = new List<Tuple<int, MARKER_FLAGS>>();
            var line = new System.Text.StringBuilder(lineText.Length);
            int j = 0;
            int j_no_markers = 0;
            // Each character 1 to 7 is removed and recorded at its index in the stripped text; a,
            // char 3, b, c becomes abc with a marker at position 1 carrying bit 1 << 2.
            while (j < lineText.Length)
            {
                char ch = lineText[j];
                if (1 <= ch && ch <= 7)
                {
                    // Merge flags on the same position
                    MARKER_FLAGS add_flags = MARKER_FLAGS.NONE;
                    // A marker at a new position starts from the previous marker's flags, so flags
                    // carry forward; a previous marker at the same position is removed and
                    // replaced.
                    if (positionMarkers.Count > 0)
                    {
                        if (positionMarkers.Last().Item1 == j_no_markers)
                            positionMarkers.RemoveAt(positionMarkers.Count - 1);
                        else
                            add_flags = positionMarkers.Last().Item2;
                    }

                    // Add new bit. Warning: ch !in [1, 7]!
                    if (ch == 1)
                        add_flags = 0;  // zero flag
                    else
                        add_flags = add_flags | (MARKER_FLAGS)(1 << ((int)ch - 1));

                    // Char 1 clears all flags, and chars 2 to 7 set bits 1 to 6. Positions are
                    // appended in increasing order, which keeps the list sorted for InsertSorted's
                    // binary search.
                    positionMarkers.Add(new Tuple<int, MARKER_FLAGS>(j_no_markers, add_flags));
                }
                else // Wipe marker
                {
                    line.Append(ch);
                    j_no_markers++;
                }

                j++;
            }


            lineText = line.ToString();


            // Highlights
            if (isColored || forcedPlainText)
            {
                if ((additionalHighlight?.Count ?? 0) > 0)
                {
                    // Sweep counts: +1 where a keyword match starts and -1 where it ends, sorted
                    // by position, so overlapping or touching matches merge into one range.
                    var highlight_counts = new SortedDictionary<int, int>();
                    foreach (var keyword in additionalHighlight)
                    {
                        if (!string.IsNullOrEmpty(keyword))
                        {
                            int index = 0;
                            // Matching ignores case and resumes after each match, so matches of
                            // one keyword never overlap each other.
                            while ((index = lineText.IndexOf(keyword, index, StringComparison.OrdinalIgnoreCase)) != -1)
                            {
                                highlight_counts.TryGetValue(index, out int count);
                                highlight_counts[index] = count + 1;

                                index += keyword.Length;

                                highlight_counts.TryGetValue(index, out count);
                                highlight_counts[index] = count - 1;
                            }
                        }
                    }

                    // Keywords ab and bc in abcd give 0:+1, 1:+1, 2:-1, 3:-1; the running count
                    // leaves 0 at position 0 and returns to 0 at 3, giving one range from 0 to 3.
                    // ab in abab gives 0:+1, 2:0, 4:-1, and the zero entry is skipped.
                    int overlap_cnt = 0;
                    foreach (var highlight in highlight_counts)
                    {
                        if (highlight.Value != 0)
                        {
                            int new_overlap_cnt = overlap_cnt + highlight.Value;

                            if (overlap_cnt == 0 && new_overlap_cnt > 0)
                                InsertSorted(positionMarkers, highlight.Key, MARKER_FLAGS.HIGHLIGHT_MARKER_BEGIN);
                            else if (overlap_cnt > 0 && new_overlap_cnt == 0)
                                InsertSorted(positionMarkers, highlight.Key, MARKER_FLAGS.HIGHLIGHT_MARKER_END);

                            overlap_cnt = new_overlap_cnt;
                        }
                    }
                }
            }


            // Cut Eol on sel:% to be compatible with Roslyn classifier for coloring Search in hints.
            if (positionMarkers.Count > 0 && positionMarkers.Last().Item1 == lineText.Length)
                positionMarkers.RemoveAt(positionMarkers.Count - 1);


            // Colored text
            if (isColored)
            {
                // When the line starts with the tree's start-position marker, that prefix gets its
                // own span in color slot 0 and tokenizing begins after it.
                j = 0;

                // Set prototype color of sel:% indicator
                if (lineText.StartsWith(FindReferenceTree.findref_start_position_marker, StringComparison.OrdinalIgnoreCase))
                {
                    j += FindReferenceTree.findref_start_position_marker.Length;
                    classificationSpans.Add(new FindReferenceClassificationSpan()
                    {
                        fg = vaSettings.VAColors[0].Item1,
                        fg_brush = vaSettings.VAColorBrushes[0].Item1,
                        span = new Microsoft.VisualStudio.Text.Span(0, FindReferenceTree.findref_start_position_marker.Length)
                    });
                }

                // Tokens that carry a color attribute take its color and bold; tokens without one
                // take the default slot.
                base.ClassifyText(classificationSpans, lineText, j, lineText.Length, ClassificationContext.kFindReference, (vaClassifications, _ci, tokenSpan, context) =>
                {
                    if (_ci != null)
                    {
                        VAMEF_ColorAttribute ci = _ci.Value;
                        vaClassifications.Add(
                            new FindReferenceClassificationSpan
                            {
                                fg = vaSettings.VAColors[(int)ci.ColorID].Item1,
                                fg_brush = vaSettings.VAColorBrushes[(int)ci.ColorID].Item1,
                                bold = ci.Bold,
                                span = tokenSpan
                            });
                    }
                    else
                    {
                        // Default item color is sky blue (for filenames, comments etc)
                        vaClassifications.Add(
                            new FindReferenceClassificationSpan
                            {
                                fg = vaSettings.VAColors[14].Item1,
                                fg_brush = vaSettings.VAColorBrushes[14].Item1,
                                span = tokenSpan
                            });
                    }
                });
            }
            else // Add a single span for the whole thing
            {
                // One uncolored span covers the whole stripped text, so the marker split below
                // still has something to cut.
                classificationSpans.Add(new FindReferenceClassificationSpan
                {
                    span = new Microsoft.VisualStudio.Text.Span(0, lineText.Length)
                });
            }


            // Keeps the list ordered by position; a marker already at that position gets the new
            // flags ORed in instead of a second entry.
            void InsertSorted(List<Tuple<int, MARKER_FLAGS>> list, int key, MARKER_FLAGS value)
            {
                var new_elem = new Tuple<int, MARKER_FLAGS>(key, value);
                int idx = list.BinarySearch(new_elem, new Utils.TupleFirstItemComparer<int, MARKER_FLAGS>());
                if (idx < 0)
                {
                    idx = ~idx;
                    list.Insert(idx, new_elem);
                }
                else
                {
                    var lower = list[idx];
                    list[idx] = new Tuple<int, MARKER_FLAGS>(key, lower.Item2 | value);
                }
            }


            // Splits spans by position markers
            j = 0;
            // Markers come in position order and j only moves forward, so each span is scanned
            // once. A marker inside a span splits it into left and right clones, and j ends on the
            // span that starts at the marker; a span 0..10 with a marker at 4 becomes 0..4 and
            // 4..10, with j on 4..10.
            foreach (var pm in positionMarkers)
            {
                var (pos, flags) = pm;
                for (; j < classificationSpans.Count; j++)
                {
                    if (classificationSpans[j].span.Contains(pos))
                    {
                        if (classificationSpans[j].span.Start == pos)
                            break;
                        classificationSpans.Insert(j + 1, classificationSpans[j].Clone());
                        classificationSpans[j] = classificationSpans[j].Clone();
                        classificationSpans[j].span = Microsoft.VisualStudio.Text.Span.FromBounds(classificationSpans[j].span.Start, pos);
                        classificationSpans[j + 1].span = Microsoft.VisualStudio.Text.Span.FromBounds(pos, classificationSpans[j + 1].span.End);
                        j++;  // Skip right span

                        break;
                    }
                }

                // Once a position lies beyond every span, this marker and all later ones are
                // dropped.
                if (j >= classificationSpans.Count)
                    break; // because tokenizer misses some spans

                // A pure highlight boundary tags only the span starting there, replacing any
                // earlier begin or end flag on it.
                if (flags == MARKER_FLAGS.HIGHLIGHT_MARKER_BEGIN || flags == MARKER_FLAGS.HIGHLIGHT_MARKER_END)
                {
                    var c = classificationSpans[j].Clone();
                    c.marker_flags &= ~(MARKER_FLAGS.HIGHLIGHT_MARKER_BEGIN | MARKER_FLAGS.HIGHLIGHT_MARKER_END);
                    classificationSpans[j] = c;
                    classificationSpans[j].marker_flags = classificationSpans[j].marker_flags | flags;
                }
                else
                {
                    // Fill spans after marker position
                    var wflags = flags;
                    // Other markers set the flags of every span from here to the end, so
                    // formatting lasts until a later marker overrides it; highlight bits in a
                    // combined marker stay on the first span only.
                    for (int i = j; i < classificationSpans.Count; i++)
                    {
                        var c = classificationSpans[i].Clone();
                        c.marker_flags = wflags; // Fill right part of span by marker's flags
                        wflags &= ~(MARKER_FLAGS.HIGHLIGHT_MARKER_BEGIN | MARKER_FLAGS.HIGHLIGHT_MARKER_END); // Clear highlight marker, if any, for right parts of fitting spans
                        classificationSpans[i] = c;
                    }
                }
            }


            // Override colors by highlight
            // (after split by position markers)
            bool overlap = false;
            // In span order, a begin flag turns the highlight background on from that span, and an
            // end flag turns it off from that span onward.
            j = 0;
            for (; j < classificationSpans.Count; j++)
            {
                var c = classificationSpans[j];

                // Detect overlapping
                var flags = c.marker_flags;
                if (flags.HasFlag(MARKER_FLAGS.HIGHLIGHT_MARKER_BEGIN))
                    overlap = true;
                if (flags.HasFlag(MARKER_FLAGS.HIGHLIGHT_MARKER_END))
                    overlap = false;

                // Bold by marker. Must happen 1st, to allow highlight override.
                if (flags.HasFlag(MARKER_FLAGS.BOLD))
                    c.bold = true;

                // Override colors by highlight
                if (doHighlight)
                {
                    // Reference and assignment markers affect the look only when the tree has
                    // highlighting enabled, and the keyword highlight background applied below
                    // replaces theirs.
                    if (flags.HasFlag(MARKER_FLAGS.REF))
                    {
                        c.bold = true;
                        c.bg = vaSettings.VAColors[16].Item2;
                        c.bg_brush = vaSettings.VAColorBrushes[16].Item2;
                    }
                    else if (flags.HasFlag(MARKER_FLAGS.ASSIGN))
                    {
                        c.bold = true;
                        c.bg = vaSettings.VAColors[17].Item2;
                        c.bg_brush = vaSettings.VAColorBrushes[17].Item2;
                    }
                }

                if (overlap)
                {
                    c.bg = vaSettings.VAColors[18].Item2;
                    c.bg_brush = vaSettings.VAColorBrushes[18].Item2;
                }

                classificationSpans[j] = c;
            }


            return classificationSpans;
        }
    }
}
