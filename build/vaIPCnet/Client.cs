// The client half of vaIPCnet that was native (ipccli64): a managed transport over loopback TCP.
// A server instance listens on 127.0.0.1 and writes "<port> <pid>" to %TEMP%/vaIPCnet/<instance>.port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace vaIPCnet
{
    public static class vaIPC
    {
        public static class simulation
        {
            // 0: server process, 1: server registered in this process, 2: server main run on a thread of this process
            public static int type = 0;
        }
    }

    public static class SendToServerSimulator
    {
        public static Action<string[]> main__simulation_2;
    }

    // ConnectionPool's counters (native ipccli64 kept them for its own diagnostics): nothing in managed code reads them.
    internal static class stats
    {
        public static void add_pool_reuse(string server_instance, string connection_name) { }
        public static void add_pool_launch(string server_instance, string connection_name) { }
        public static void update_pool_count(string server_instance, string connection_name, int free, int used) { }
    }

    public class ConnectionHandle
    {
        public ClientConnection ClientConnection;
    }

    public class PooledConnection : ConnectionHandle
    {
        public string server_instance;
        public string connection_name;
        public string connection_instance;
    }

    public class ClientConnection
    {
        internal const byte Request = 1, Notify = 2, Stop = 3;
        readonly TcpClient tcp;
        readonly NetworkStream stream;

        internal ClientConnection(TcpClient tcp)
        {
            this.tcp = tcp;
            stream = tcp.GetStream();
        }

        public bool IsThreadLoopRunning()
        {
            try
            {
                var s = tcp.Client;
                return s != null && s.Connected && !(s.Poll(0, SelectMode.SelectRead) && s.Available == 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal string Send(byte kind, string msg, int timeout_ms)
        {
            byte[] data = Encoding.UTF8.GetBytes(msg);
            var frame = new byte[5 + data.Length];
            frame[0] = kind;
            BitConverter.GetBytes(data.Length).CopyTo(frame, 1);
            data.CopyTo(frame, 5);
            stream.Write(frame, 0, frame.Length);
            if (kind == Notify)
                return null;
            stream.ReadTimeout = timeout_ms;
            byte[] len = ReadExactly(stream, 4);
            return Encoding.UTF8.GetString(ReadExactly(stream, BitConverter.ToInt32(len, 0)));
        }

        internal static byte[] ReadExactly(Stream s, int count)
        {
            var buf = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = s.Read(buf, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException("Connection closed");
                read += n;
            }
            return buf;
        }

        internal void Close()
        {
            tcp.Close();
        }
    }

    public static class Client
    {
        static readonly Dictionary<string, ClientConnection> connections = new Dictionary<string, ClientConnection>();
        static readonly Dictionary<string, List<DateTime>> crashes = new Dictionary<string, List<DateTime>>();
        static readonly HashSet<string> served = new HashSet<string>();

        internal static string PortFile(string server_instance)
        {
            return Path.Combine(Path.GetTempPath(), "vaIPCnet", server_instance + ".port");
        }

        static TcpClient Connect(string server_instance)
        {
            try
            {
                var parts = File.ReadAllText(PortFile(server_instance)).Split(' ');
                var tcp = new TcpClient();
                tcp.NoDelay = true;
                tcp.Connect(IPAddress.Loopback, int.Parse(parts[0]));
                return tcp;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsServerRunning(string server_instance)
        {
            var tcp = Connect(server_instance);
            if (tcp == null)
                return false;
            tcp.Close();
            return true;
        }

        internal static void ServerCrashed(string server_instance)
        {
            lock (crashes)
            {
                List<DateTime> times;
                if (!crashes.TryGetValue(server_instance, out times))
                    crashes[server_instance] = times = new List<DateTime>();
                times.Add(DateTime.Now);
            }
        }

        static bool LaunchServer(string server_instance)
        {
            bool crashed;
            lock (connections) // it served us and did not end by Shutdown/StopServerInstance (they delete the port file)
                crashed = served.Contains(server_instance) && File.Exists(PortFile(server_instance));
            if (crashed)
                ServerCrashed(server_instance);
            DateTime[] times = null;
            lock (crashes)
            {
                List<DateTime> list;
                if (crashes.TryGetValue(server_instance, out list))
                    times = list.ToArray();
            }
            if (times != null && !InvokeOnServer.should_restart(server_instance, times))
                return false;

            // "<exe>[$suffix]_<service>_<n>": the server is started by its exe name, from the folder of this library (its CodeBase: hosts may run a shadow copy)
            string exe = server_instance.Substring(0, server_instance.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4);
            Process process = null;
            if (vaIPC.simulation.type == 2)
            {
                var thread = new Thread(InvokeOnServer.CallMain__simulation_2) { IsBackground = true };
                thread.Start(new[] { server_instance });
            }
            else
            {
                string path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Client).Assembly.CodeBase).LocalPath), exe);
                var psi = new ProcessStartInfo(path, "\"" + server_instance + "\"") { UseShellExecute = false, CreateNoWindow = true };
                process = Process.Start(psi);
            }

            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 30000; Thread.Sleep(50))
            {
                if (IsServerRunning(server_instance))
                {
                    if (times != null) // restarted: null tells the callback to reinitialize the client state
                        InvokeOnServer.should_restart(server_instance, null);
                    return true;
                }
                if (process != null && process.HasExited)
                    return false;
            }
            return false;
        }

        public static T LaunchConnectionInstance<T>(string server_instance, string connection_instance) where T : ConnectionHandle, new()
        {
            var tcp = Connect(server_instance);
            if (tcp == null && LaunchServer(server_instance))
                tcp = Connect(server_instance);
            if (tcp == null)
                return null;

            var ret = new T();
            ret.ClientConnection = new ClientConnection(tcp);
            lock (connections)
            {
                connections[server_instance + "|" + connection_instance] = ret.ClientConnection;
                served.Add(server_instance);
            }
            return ret;
        }

        public static void StopConnectionInstance(string server_instance, string connection_instance)
        {
            ClientConnection c;
            lock (connections)
            {
                string key = server_instance + "|" + connection_instance;
                if (!connections.TryGetValue(key, out c))
                    return;
                connections.Remove(key);
            }
            c.Close();
        }

        public static void StopServerInstance(string server_instance, bool wait4server)
        {
            List<string> mine = new List<string>();
            lock (connections)
                foreach (var key in connections.Keys)
                    if (key.StartsWith(server_instance + "|"))
                        mine.Add(key.Substring(server_instance.Length + 1));
            foreach (var ci in mine)
                StopConnectionInstance(server_instance, ci);

            var tcp = Connect(server_instance);
            if (tcp == null)
                return;
            try
            {
                new ClientConnection(tcp).Send(ClientConnection.Stop, "", 10000);
                for (var sw = Stopwatch.StartNew(); wait4server && sw.ElapsedMilliseconds < 10000 && File.Exists(PortFile(server_instance)); )
                    Thread.Sleep(50);
            }
            catch (Exception)
            {
            }
            finally
            {
                tcp.Close();
            }
        }
    }
}
