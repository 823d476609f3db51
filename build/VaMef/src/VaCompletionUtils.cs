using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
    // VaMef's logging helper (defined nowhere in the tree): messages go to VA's log through the core.
    internal static partial class VaCompletionUtils
    {
        public static void MsgWriteLine(string message)
        {
            VaManagedService.Get()?.WriteToLog(message);
        }
    }
}
