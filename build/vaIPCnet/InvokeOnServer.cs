// The half of InvokeOnServer that moved bytes (native in ipccli64), written over the managed Client.
using System;
using System.Threading;

namespace vaIPCnet
{
    public partial struct InvokeOnServer
    {
        static readonly object pool_lock = new object();

        internal static bool should_restart(string server_instance, DateTime[] times)
        {
            return new RestartCallbackAdapter(server_instance).Invoke(times);
        }

        public static string get_instance_name<M>(string instance) where M : InvokeMessage
        {
            Target target = GetTarget<M>();
            if (target_modifier != null)
                target_modifier(ref target);
            return Module1.BuildSuffixedName(target.server, target.service, instance);
        }

        public static bool is_server_running<M>(string instance) where M : InvokeMessage
        {
            if (vaIPC.simulation.type == 1)
                return true;
            return Client.IsServerRunning(get_instance_name<M>(instance));
        }

        static int timeout_ms(TimeoutType type)
        {
            switch (type)
            {
                case TimeoutType.Quick: return 60000;
                case TimeoutType.Lengthy: return 600000;
                default: return Timeout.Infinite;
            }
        }

        public static void invoke_ll<R, M>(M msg, String instance, out R ret, bool no_exceptions, bool async)
            where R : Reply
            where M : InvokeMessage
        {
            ret = null;
            try
            {
                Target target = GetTarget<M>();
                if (target_modifier != null)
                    target_modifier(ref target);
                msg.message = "invoke";
                msg._class = target._class;
                msg.method = target.method;

                string reply;
                if (vaIPC.simulation.type == 1)
                {
                    reply = Dispatcher.Dispatch(target.server, target.service, JSON.Serialize(msg), async);
                }
                else
                {
                    string server_instance = Module1.BuildSuffixedName(target.server, target.service, instance);
                    ConnectionHandle connection;
                    lock (pool_lock)
                        connection = ConnectionPool.AcquireConnection(server_instance, target.service);
                    if (connection == null)
                        throw new IPCException("Cannot connect to " + server_instance);
                    try
                    {
                        reply = connection.ClientConnection.Send(async ? ClientConnection.Notify : ClientConnection.Request, JSON.Serialize(msg), timeout_ms(target.timeout_type));
                    }
                    catch (Exception e)
                    {
                        lock (pool_lock)
                            ConnectionPool.DiscardConnection(server_instance, target.service, connection);
                        Client.StopConnectionInstance(server_instance, ((PooledConnection)connection).connection_instance);
                        if (!Client.IsServerRunning(server_instance))
                        {
                            throw new ServerCrashedIPCException(server_instance + " crashed: " + e.Message);
                        }
                        throw new IPCException(e.Message);
                    }
                    lock (pool_lock)
                        ConnectionPool.ReturnConnection(server_instance, target.service, connection);
                }

                if (async || reply == null)
                    return;
                var r = (Reply)JSON.Deserialize(target.return_type, reply);
                if (!string.IsNullOrEmpty(r.error_message))
                    throw new ServerException(r.error_message);
                ret = r as R;
            }
            catch (Exception) when (no_exceptions)
            {
                ret = null;
            }
        }
    }
}
