/*
 * Defines the string and node kinds used in a find-references result tree, and the contract each
 * node meets: a parent link, observable children, a ghost-child count and filter state with a
 * filtered-out child counter.
 */
using System.Collections.ObjectModel;

namespace DradaVia.VisualAssist
{
    /// <summary>
    /// The uint base makes these values 0 to 3 as unsigned.
    /// </summary>
    public enum FindReferenceStringType : uint
    {
        project,
        file,
        lntext,
        reference_tooltip
    }

    public enum FindReferenceTreeItemType
    {
        root,
        project,
        file,
        reference,
        special__search_solution,
    };

    public interface IChildren<T>
    {
        ObservableCollection<T> Children { get; }
        int GhostChildrenCount { get; set; }
        IChildren<T> Parent { get; set; }
        FindReferenceTreeItemType Type { get; }
        bool IsFilteredOut { get; set; }
        int FilteredOutChildrenCount { get; set; }
        bool IsReference { get; }
        /// <summary>
        /// Expected to recompute IsFilteredOut and FilteredOutChildrenCount.
        /// </summary>
        void RefreshFilter();
    }
}
