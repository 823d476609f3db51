/*
 * Names the visual styles that a quick fix's display attributes can select.
 */
namespace TelvoVan.VaCodeInspections {
    internal enum QuickFixVisualStyle {
        None,
        Underline,
        ShortUnderline,
        Squiggle,
        Dimmed
    }
}
