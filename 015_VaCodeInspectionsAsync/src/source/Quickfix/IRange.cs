/*
 * A span with settable start and length and a read-only end.
 */
namespace TelvoVan.VaCodeInspections
{
    public interface IRange
    {
        int start { get; set; }
        int length { get; set; }
        int end { get; }
    }
}
