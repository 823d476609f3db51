/*
 * Constant key names: one flag key plus prefixes for link and id entries.
 */
namespace DradaVia.SourceLinks
{
    class LinkStorageKeys
    {
        internal const string CreatedDefaultLinks = "CreatedDefaultLinks";
        internal const string LinkPrefix = "Link-";
        internal const string IdPrefix = "ID-";
    }

}
