/*
 * Holds a display name for a quick-fix category.
 */
namespace TelvoVan.VaCodeInspections
{
    internal class QuickFixCategoryConfiguration
    {
        public string FriendlyName { get; set; }
    }
}
