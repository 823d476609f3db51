/*
 * Two enumerations with explicit numeric values: the kinds of strings, and the kinds of tree
 * items, in find-references results.
 */
namespace DradaVia.VisualAssist
{
    public enum FindReferenceStringType : uint
    {
        project = 0,
        @file = 1,
        lntext = 2,
        reference_tooltip = 3,
    }

    public enum FindReferenceTreeItemType
    {
        root = 0,
        project = 1,
        @file = 2,
        reference = 3,
        special__search_solution = 4,
    }
}
