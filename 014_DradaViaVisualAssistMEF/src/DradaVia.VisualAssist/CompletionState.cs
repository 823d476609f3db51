/*
 * Lifecycle states of a completion session, carried by CompletionChangedEventArgs.
 */
namespace DradaVia.VisualAssist.Interop
{
    public enum CompletionState
    {
        None = 0,

        Started = 1,

        ItemAutoSelected = 2,

        ItemUserSelected = 3,

        Closed = 4
    }
}
