/*
 * Keeps a pool of launched PooledConnection instances for each server instance and connection
 * name, so callers can reuse them instead of launching one per call. AcquireConnection hands out a
 * live free connection or launches a new one, ReturnConnection puts it back on the free list, and
 * DiscardConnection drops it from the pool without stopping it. Acquire and Return both check
 * liveness and collect dead or surplus instance names. In their finally blocks they report pool
 * counts to stats and then stop those instances on the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace vaIPCnet
{
    internal class ConnectionPool
    {
        /// <summary>
        /// Key is (server_instance, connection_name). Item1 is the free list, taken from the front
        /// and appended at the back, and Item2 is the set of connections currently handed out; a
        /// connection belongs in at most one of the two.
        /// </summary>
        static protected Dictionary<Tuple<string, string>, Tuple<LinkedList<PooledConnection>, HashSet<PooledConnection>>> pools = new Dictionary<Tuple<string, string>, Tuple<LinkedList<PooledConnection>, HashSet<PooledConnection>>>();

        public static ConnectionHandle AcquireConnection(string server_instance, string connection_name)
        {
            PooledConnection ret;
            LinkedList<String> to_stop = new LinkedList<string>();

            Module1.ClearNativeCache();
            var pair = GetOrCreatePool(server_instance, connection_name);

            try
            {
                // Dead free connections are dropped and queued for stopping until a live one is
                // found; if none is found, the free list ends up empty.
                while (pair.Item1.Count > 0)
                {
                    PooledConnection c = pair.Item1.First.Value;
                    pair.Item1.RemoveFirst();

                    if (IsConnectionAlive(c))
                    {
                        stats.add_pool_reuse(server_instance, connection_name);
                        pair.Item2.Add(c);
                        return c;
                    }
                    else
                    {
                        to_stop.AddLast(c.connection_instance);
                        continue;
                    }
                }

                // The free list is empty at this point, so this equals the handed-out count. With
                // 10 already out, null is returned and nothing is launched.
                int pool_used = pair.Item2.Count + pair.Item1.Count;

                if (pool_used >= 10)
                {
                    return null;
                }

                Guid guid = Guid.NewGuid();
                // The GUID suffix gives each launched instance a distinct name, which
                // StopConnections later uses to stop exactly that instance.
                var instname = connection_name + "__pool__" + guid;
                ret = Client.LaunchConnectionInstance<PooledConnection>(server_instance, instname);
                if (ret != null)
                {
                    stats.add_pool_launch(server_instance, connection_name);
                    ret.server_instance = server_instance;
                    ret.connection_name = connection_name;
                    ret.connection_instance = instname;
                    //checking, just to be sure
                    if (!IsConnectionAlive(ret))
                    {
                        to_stop.AddLast(ret.connection_instance);
                        ret = null;
                    }
                    else
                    {
                        pair.Item2.Add(ret);
                    }
                }
                return ret;
            }
            finally
            {
                int used = pair.Item2.Count;
                int free = pair.Item1.Count;
                stats.update_pool_count(server_instance, connection_name, free, used);

                // Stopping comes last and also runs when the try block throws, so dead instances
                // found before the failure are still shut down.
                Module1.DisposeNativeHandles();
                StopConnections(server_instance, to_stop);
            }
        }

        public static void ReturnConnection(string server_instance, string connection_name, ConnectionHandle connection)
        {
            LinkedList<string> to_stop = new LinkedList<string>();

            Module1.ClearNativeCache();
            var pair = GetOrCreatePool(server_instance, connection_name);

            LinkedList<PooledConnection> bad = null;
            PooledConnection t;
            try
            {
                // Throws InvalidCastException if the handle is not a PooledConnection; the finally
                // block still reports counts and stops queued instances.
                t = (PooledConnection)connection;
                pair.Item1.AddLast(t);
                pair.Item2.Remove(t);

                bad = new LinkedList<PooledConnection>();

                // Dead connections are gathered into a separate list first, because removing from
                // pair.Item1 while enumerating it would throw.
                foreach (var c in pair.Item1)
                {
                    if (!IsConnectionAlive(c))
                    {
                        to_stop.AddLast(c.connection_instance);
                        bad.AddLast(c);
                    }
                }
                foreach (var c in bad)
                {
                    pair.Item1.Remove(c);
                }

                // Trims the free list to 3 from the back. If a returned connection raises the
                // count to 4, that connection is the one stopped, and the longer-idle ones at the
                // front stay to be reused first.
                while (pair.Item1.Count > 3)
                {
                    to_stop.AddLast(pair.Item1.Last.Value.connection_instance);
                    pair.Item1.RemoveLast();
                }
            }
            finally
            {
                int used = pair.Item2.Count;
                int free = pair.Item1.Count;
                stats.update_pool_count(server_instance, connection_name, free, used);

                Module1.DisposeNativeHandles();
                StopConnections(server_instance, to_stop);
            }
        }

        /// <summary>
        /// Only removes the handle from the pool's bookkeeping; unlike the other two paths, it does
        /// not stop the server instance.
        /// </summary>
        public static void DiscardConnection(string server_instance, string connection_name, ConnectionHandle connection)
        {
            Module1.ClearNativeCache();
            try
            {
                PooledConnection t = (PooledConnection)connection;
                var pair = GetOrCreatePool(server_instance, connection_name);

                //we don't know if it came from the free or the used list
                if (!pair.Item1.Remove(t))
                {
                    pair.Item2.Remove(t);
                }
            }
            finally
            {
                Module1.DisposeNativeHandles();
            }
        }

        protected static Boolean IsConnectionAlive(PooledConnection c)
        {
            var cc = c.ClientConnection;
            return cc != null && cc.IsThreadLoopRunning();
        }

        protected static Tuple<LinkedList<PooledConnection>, HashSet<PooledConnection>> GetOrCreatePool(string server_instance, string connection_name)
        {
            Tuple<LinkedList<PooledConnection>, HashSet<PooledConnection>> val = null;
            Tuple<string, string> key = Tuple.Create(server_instance, connection_name);

            val = null;
            if (!pools.TryGetValue(key, out val))
            {
                HashSet<PooledConnection> used = new HashSet<PooledConnection>();
                val = Tuple.Create(new LinkedList<PooledConnection>(), used);
                pools[key] = val;
            }

            return val;
        }

        /// <summary>
        /// Errors are ignored for each instance separately, so one failing stop does not prevent
        /// the rest.
        /// </summary>
        protected static void StopConnections(string server_instance, LinkedList<string> to_stop)
        {
            foreach(var ci in to_stop)
            {
                try
                {
                    Client.StopConnectionInstance(server_instance, ci);
                }
                catch (Exception)
                {

                }
            }
        }
    }
}
