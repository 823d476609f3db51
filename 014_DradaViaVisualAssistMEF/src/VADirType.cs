/*
 * Numbered kinds of directory, dll through PackageSolution, with fixed values.
 */
namespace DradaVia.VisualAssist.Interop
{
    public enum VADirType
    {
        dll = 0,
        user = 1,
        userlocal = 2,
        db = 3,
        history = 4,
        PackageSolution = 5,
    }
}
