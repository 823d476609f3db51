/*
 * Wraps vaIPCnet.InvokeOnServer in overloads that fill in defaults. The one-argument form discards
 * a Reply result, and the instance-less form passes a null instance. Every invoke overload ends in
 * the same library call, and the server check is forwarded as is.
 */
using vaIPCnet;
using InvokeOnServer = vaIPCnet.InvokeOnServer;

namespace TelvoVan.VaCodeInspections.IPC
{
    internal class InvokeOnServer2
    {
        public static void invoke<M>(M msg, string instance = null, bool no_exceptions = true)
            where M : InvokeMessage
        {
            // Uses the base Reply type as R because the result is thrown away through the discard.
            invoke<Reply, M>(msg, instance, out _, no_exceptions);
        }

        // No instance
        public static void invoke<R, M>(M msg, out R ret, bool no_exceptions = true)
            where R : Reply
            where M : InvokeMessage
        {
            invoke<R, M>(msg, null, out ret, no_exceptions);
        }

        public static void invoke<R, M>(M msg, string instance, out R ret, bool no_exceptions = true)
            where R : Reply
            where M : InvokeMessage
        {
            InvokeOnServer.invoke<R, M>(msg, instance, out ret, no_exceptions);
        }

        // Check if server is running
        public static bool is_server_running<M>(string instance = null) where M : InvokeMessage
        {
            return InvokeOnServer.is_server_running<M>(instance);
        }
    }
}
