// The C++/CLI <Module> globals of vaIPCnet: the native handle cache has no managed counterpart, so nothing is held.
internal sealed partial class Module1
{
    internal static void ClearNativeCache()
    {
    }

    internal static void DisposeNativeHandles()
    {
    }
}
