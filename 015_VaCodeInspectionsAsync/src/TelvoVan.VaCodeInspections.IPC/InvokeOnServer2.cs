/*
 * Wraps InvokeOnServer so that a call made on the UI thread runs on a separate long-running task
 * while the UI thread blocks until it finishes; calls from any other thread go straight through.
 * The shorter overloads funnel into the instance-and-reply form, one discarding the reply and one
 * using the default instance.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using VaWPFTheming.ThreadSafe;
using vaIPCnet;

namespace TelvoVan.VaCodeInspections.IPC
{
    /// <summary>
    /// Workaround to fix vaIPCnet deadlock on main thread.
    /// </summary>
    class InvokeOnServer2
    {
        public static void invoke<M>(M msg, string instance = null, bool no_exceptions = true) where M : InvokeMessage
        {
            invoke(msg, instance, out Reply reply, no_exceptions);
        }

        public static void invoke<R,M>(M msg, out R ret, bool no_exceptions = true) where R : Reply where M : InvokeMessage
        {
            invoke(msg, null, out ret, no_exceptions);
        }

        public static void invoke<R,M>(M msg, string instance, out R ret, bool no_exceptions = true) where R : Reply where M : InvokeMessage
        {
            if (ThreadHelper.IsUIThread)
            {
                // The lambda cannot capture the out parameter, so the reply goes through this
                // local and is copied to ret after the wait.
                R result = null;
                var cts = new CancellationTokenSource();
                var task = new Task(() =>
                {
                    InvokeOnServer.invoke(msg, instance, out result, no_exceptions);
                }, cts.Token, TaskCreationOptions.LongRunning);
                task.Start();
                // Blocks the UI thread until the call returns; an exception thrown inside the task
                // surfaces here wrapped in an AggregateException.
                task.Wait();
                ret = result;
            }
            else
            {
                InvokeOnServer.invoke(msg, instance, out ret, no_exceptions);
            }
        }

        public static bool is_server_running<M>(string instance = null)
            where M : InvokeMessage
        {
            return InvokeOnServer.is_server_running<M>(instance);
        }
    }
}
