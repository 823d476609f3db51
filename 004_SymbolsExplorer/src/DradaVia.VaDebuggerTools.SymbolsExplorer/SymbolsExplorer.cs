/*
 * Client side of an out-of-process PDB symbol server. It starts the server executable found next
 * to this assembly, connects to it through a WCF named pipe, and forwards symbol queries to it.
 * One shared instance holds the child Process and the channel proxy. Each public query first calls
 * CreateChannel, which restarts an exited server and reconnects as needed. Symbol lists arrive in
 * fixed-size byte chunks that are joined and deserialized from XML. Query failures become null
 * results rather than exceptions, and KillChannel or Exit end the server and clear both fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.VisualStudio.Shell.Interop;
using DradaVia.PdbSymbolServer;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
    public class SymbolsExplorer
    {
        public SymbolsExplorer()
        {
        }

        static SymbolsExplorer singleton = null;
        /// <summary>
        /// Created on first access and then returned on every later access.
        /// </summary>
        public static SymbolsExplorer instance
        {
            get
            {
                if (singleton == null)
                {
                    singleton = new SymbolsExplorer();
                }
                return singleton;
            }
        }

        private Process symbolsserver_process = null;

        /// <summary>
        /// Drops the handle of a process that has exited, then starts a new server from this
        /// assembly's folder with no window and redirected streams. Starting a new process also
        /// clears the channel, since a proxy to the previous server cannot be reused.
        /// </summary>
        private bool start_process()
        {
            if (symbolsserver_process != null && symbolsserver_process.HasExited)
            {
                symbolsserver_process = null;
            }
            if (symbolsserver_process == null)
            {
                // Start process

                chanel = null;

                string dir = Path.GetDirectoryName(GetType().Assembly.Location);

                var si = new ProcessStartInfo(Path.Combine(dir, SymbolsServerConstants.symbolsserver_exe), "");
                si.CreateNoWindow = true;
                si.RedirectStandardError = true;
                si.RedirectStandardInput = true;
                si.RedirectStandardOutput = true;
                si.UseShellExecute = false;
                si.WorkingDirectory = dir;

                symbolsserver_process = Process.Start(si);
            }
            return symbolsserver_process != null;
        }

        /// <summary>
        /// A live channel is reused after a CheckServiceConnection round trip, and a failed check
        /// shuts it down and discards it. Otherwise up to connect_retries attempts open a new
        /// proxy, because a server that was just started may not be listening yet.
        /// </summary>
        public bool CreateChannel()
        {
            if (start_process() == false)
            {
                return false;
            }

            if (chanel != null)
            {
                try
                {
                    chanel.CheckServiceConnection();  // Let's just make sure the chanel is still open..
                }
                catch (Exception)
                {
                    try
                    {
                        chanel.Shutdown();
                    }
                    catch (Exception)
                    {
                    }
                    chanel = null;
                }

                if (chanel != null)
                    return true;
            }

            for (int r = 0; r < SymbolsServerConstants.connect_retries; ++r)
            {
                try
                {
                    var b = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                    b.TransferMode = TransferMode.Streamed;
                    b.ReceiveTimeout = new TimeSpan(0, 2, 0);
                    // Allows 1 MiB per message. MaxArrayLength is half of that, 524288 bytes,
                    // which equals the 512 × 1024 chunk size that GetAllSymbols requests.
                    b.MaxReceivedMessageSize = 1048576;
                    b.ReaderQuotas.MaxArrayLength = (int) b.MaxReceivedMessageSize / 2;
                    b.SendTimeout = new TimeSpan(0, 2, 0);
                    b.ReceiveTimeout = new TimeSpan(0, 2, 0);

                    // The pipe address is the base name followed by this process's id, for example
                    // the base name plus "1234".
                    EndpointAddress ep = new EndpointAddress(SymbolsServerConstants.symbolsserver_pipe_name_base + Process.GetCurrentProcess().Id.ToString());
                    IPdbSymbolsServer x = ChannelFactory<IPdbSymbolsServer>.CreateChannel(b, ep);
                    // The proxy is stored only after a round trip succeeds, so an unanswered
                    // channel never reaches the field.
                    x.CheckServiceConnection();
                    chanel = x;

                    x.CloseConsoleWindow();

                    break;
                }
                catch (EndpointNotFoundException)
                {
                    // Only a missing endpoint pauses before the next try; other exceptions retry
                    // at once. If every attempt fails, chanel stays null and false is returned.
                    Thread.Sleep(SymbolsServerConstants.connect_retry_pause_ms);
                    continue;
                }
                catch (Exception)
                {
                }
            }

            return chanel != null;
        }

        /// <summary>
        /// Forcibly ends a running server. The fields are cleared only when there was a live
        /// process to kill.
        /// </summary>
        public void KillChannel()
        {
            if (symbolsserver_process != null && !symbolsserver_process.HasExited)
            {
                try
                {
                    symbolsserver_process.Kill();
                }
                catch (Exception)
                {
                }
                finally
                {
                    symbolsserver_process = null;
                    chanel = null;
                }
            }
        }
        private IPdbSymbolsServer chanel = null;

        public Symbols GetAllSymbols(string pdb, bool usepdb, Microsoft.VisualStudio.Shell.Interop.IVsDebugger vsdebugger)
        {
            try
            {
                if (CreateChannel() == false)
                {
                    return null;
                }

                // The debugger's current symbol search paths are sent before every request.
                chanel.SetSymbolsDirectories(Browse.GetSymbolPaths(vsdebugger));
                uint chunk_size = 512 * 1024;
                var stream = new MemoryStream();
                // Chunk n is requested until one comes back shorter than chunk_size. For example,
                // 1,200,000 bytes arrive as 524288 + 524288 + 151424, and the short third chunk
                // ends the loop. A zero-length chunk also ends it.
                for (uint n = 0; ; ++n)
                {
                    var chunk = chanel.GetAllSymbols(pdb, usepdb, n, chunk_size);
                    stream.Write(chunk, 0, chunk.Length);
                    if (chunk.Length != chunk_size)
                        break;
                }
                // Rewinds the buffer so the serializer reads from the start.
                stream.Position = 0;

                XmlSerializer xs = new XmlSerializer(typeof(Symbols));
                var x = (Symbols)xs.Deserialize(stream);
                return x;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public ulong? GetImageBaseAddress(string pe)
        {
            try
            {
                if (CreateChannel() == false)
                {
                    return null;
                }

                return chanel.GetImageBaseAddress(pe);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Updates the server's symbol paths, then passes the lookup table to it unchanged. Returns
        /// null when the server can't be reached or the call throws.
        /// </summary>
        public List<Tuple<string, Symbol, ulong>> FindAddresses(Dictionary<Tuple<string, bool?>, List<Tuple<string, ulong, string>>> addresses, Microsoft.VisualStudio.Shell.Interop.IVsDebugger vsdebugger)
        {
            try
            {
                if (CreateChannel() == false)
                {
                    return null;
                }

                chanel.SetSymbolsDirectories(Browse.GetSymbolPaths(vsdebugger));
                return chanel.FindAddresses(addresses);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the server to shut down and kills it only if that call throws. Does nothing when no
        /// server is running.
        /// </summary>
        public void Exit()
        {
            if (symbolsserver_process == null || symbolsserver_process.HasExited == true)
            {
                return;
            }
            try
            {
                chanel.Shutdown();
            }
            catch (Exception)
            {
                symbolsserver_process.Kill();
            }
            symbolsserver_process = null;
            chanel = null;
        }

    }
}
