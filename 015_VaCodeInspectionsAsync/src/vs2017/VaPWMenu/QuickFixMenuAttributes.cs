/*
 * Groups a quick fix's level, visual style and dotted flag.
 */
namespace TelvoVan.VaCodeInspections
{
    internal struct QuickFixDisplayAttributes
    {
        public QuickFixLevel Level { get; set; }

        public QuickFixVisualStyle VisualStyle { get; set; }

        public bool IsDotted { get; set; }
    }
}
