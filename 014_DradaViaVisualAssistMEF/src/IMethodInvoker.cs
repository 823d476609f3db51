/*
 * Abstracts calling a method by name with boxed arguments, returning a boxed result.
 */
namespace DradaVia.VisualAssist.Interop
{
    public interface IMethodInvoker
    {
        object Invoke(string methodName, object[] args);
    }
}
