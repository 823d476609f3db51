// The server loop of vaIPCnet that was native: listens on 127.0.0.1, one thread per client connection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace vaIPCnet
{
    public partial class Server
    {
        static readonly ManualResetEvent stop_event = new ManualResetEvent(false);
        static volatile bool stop_requested;

        // Ends the server once the request being handled has been answered.
        public static void RequestStop()
        {
            stop_requested = true;
        }

        public static void RunServer(string serviceName, IIpcServerProcessCallback server, string[] args)
        {
            string instance = args != null && args.Length > 0 ? args[0]
                : Module1.BuildSuffixedName(Path.GetFileName(Assembly.GetEntryAssembly().Location), serviceName, null);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string port_file = Client.PortFile(instance);
            Directory.CreateDirectory(Path.GetDirectoryName(port_file));
            File.WriteAllText(port_file, ((IPEndPoint)listener.LocalEndpoint).Port + " " + System.Diagnostics.Process.GetCurrentProcess().Id);
            stop_event.Reset();
            stop_requested = false;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var tcp = listener.AcceptTcpClient();
                        var ct = new ConnectionThread(tcp, server);
                        new Thread(ct.Loop) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();

            stop_event.WaitOne();
            listener.Stop();
            File.Delete(port_file);
            server.OnEndProcess();
        }

        class ConnectionThread : IIpcServerConnectionThread
        {
            readonly TcpClient tcp;
            readonly NetworkStream stream;
            readonly IIpcServerProcessCallback server;
            readonly MemoryStream pending = new MemoryStream();
            volatile bool running = true;

            public ConnectionThread(TcpClient tcp, IIpcServerProcessCallback server)
            {
                this.tcp = tcp;
                this.server = server;
                stream = tcp.GetStream();
            }

            public void Loop()
            {
                var callback = server.CreateCallbackInstance();
                callback.OnThreadStart(this);
                try
                {
                    while (running)
                    {
                        byte kind = ClientConnection.ReadExactly(stream, 1)[0];
                        byte[] data = ClientConnection.ReadExactly(stream, BitConverter.ToInt32(ClientConnection.ReadExactly(stream, 4), 0));
                        if (kind == ClientConnection.Request)
                            callback.OnRequest(data);
                        else if (kind == ClientConnection.Notify)
                            callback.OnNotify(data);
                        else if (kind == ClientConnection.Stop)
                        {
                            WriteToClient(new byte[0], true);
                            stop_requested = true;
                        }
                        if (stop_requested)
                            stop_event.Set();
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
                catch (Exception e)
                {
                    callback.OnError(e.Message);
                }
                finally
                {
                    running = false;
                    tcp.Close();
                    callback.OnThreadEnd();
                    server.ReleaseConnection(callback);
                }
            }

            public void StopConnection()
            {
                running = false;
                tcp.Close();
            }

            public bool WriteToClient(byte[] data, bool finished)
            {
                try
                {
                    pending.Write(data, 0, data.Length);
                    if (!finished)
                        return true;
                    byte[] payload = pending.ToArray();
                    pending.SetLength(0);
                    stream.Write(BitConverter.GetBytes(payload.Length), 0, 4);
                    stream.Write(payload, 0, payload.Length);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public bool IsThreadLoopRunning()
            {
                return running;
            }
        }
    }
}
