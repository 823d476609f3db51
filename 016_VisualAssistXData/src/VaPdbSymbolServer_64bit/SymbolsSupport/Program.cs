/*
 * Runs a named-pipe WCF host for the symbol server only when its parent process is not Explorer,
 * PowerShell or cmd, and keeps it open until that parent exits. FindVisualAssistProcess must run
 * first: it sets the static parent process that Main uses to build the endpoint address, and it
 * hooks the parent's Exited event. That event calls SignalShutdown, which sets the shared reset
 * event that Main blocks on before closing the host.
 */
namespace DradaVia.PdbSymbolServer
{
    using System;
    using System.Diagnostics;
    using System.Management;
    using System.ServiceModel;
    using System.Threading;

    internal class SymbolServerHost
    {
        private static ManualResetEvent m_exit_event = new ManualResetEvent(false);
        private static Process m_visual_assist_process;

        private static void Main(string[] args)
        {
            if (FindVisualAssistProcess())
            {
                ServiceHost host = new ServiceHost(typeof(PdbSymbolServerImpl), new Uri[0]);
                NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
                {
                    TransferMode = TransferMode.Streamed
                };
                // Appending the parent's id gives each parent its own pipe address; parent id 1234
                // yields the base name followed by 1234.
                string baseAdress = SymbolsServerConstants.symbolsserver_pipe_name_base;
                baseAdress += m_visual_assist_process.Id.ToString();
                host.AddServiceEndpoint(typeof(IPdbSymbolsServer), binding, baseAdress);
                try
                {
                    host.Open();
                    m_exit_event.WaitOne();
                    host.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        internal static void SignalShutdown()
        {
            m_exit_event.Set();
        }

        private static bool FindVisualAssistProcess()
        {
            try
            {
                uint? parentProcessId = null;
                string scope = @"root\CIMV2";
                string query = "SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = ";
                int id = Process.GetCurrentProcess().Id;
                // WMI query for the current process's ParentProcessId; the loop reads only the
                // first result.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, string.Format(query + id.ToString(), new object[0]));
                foreach (ManagementObject wmiProcess in searcher.Get())
                {
                    parentProcessId = (uint)wmiProcess["ParentProcessId"];
                    break;
                }
                if (parentProcessId.HasValue)
                {
                    m_visual_assist_process = Process.GetProcessById((int)parentProcessId.Value);
                    if (m_visual_assist_process != null)
                    {
                        string parentModuleName = m_visual_assist_process.MainModule.ModuleName.ToLower();
                        // A parent that is Explorer or a shell is rejected, so the host runs only
                        // when another program started it.
                        if ((parentModuleName != "explorer.exe") && (parentModuleName != "powershell.exe") && (parentModuleName != "cmd.exe"))
                        {
                            // Exited is raised only when EnableRaisingEvents is true, so without
                            // this line the host would wait forever.
                            m_visual_assist_process.EnableRaisingEvents = true;
                            m_visual_assist_process.Exited += delegate (object sender, EventArgs e)
                            {
                                SignalShutdown();
                            };
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Any exception is swallowed and the result is false, including an unreadable
            // MainModule or a parent that has already exited.
            return false;
        }
    }
}
