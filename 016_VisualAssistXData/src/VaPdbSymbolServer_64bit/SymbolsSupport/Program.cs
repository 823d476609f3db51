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
                uint? nullable = null;
                string scope = @"root\CIMV2";
                string str2 = "SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = ";
                int id = Process.GetCurrentProcess().Id;
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, string.Format(str2 + id.ToString(), new object[0]));
                foreach (ManagementObject obj2 in searcher.Get())
                {
                    nullable = (uint)obj2["ParentProcessId"];
                    break;
                }
                if (nullable.HasValue)
                {
                    m_visual_assist_process = Process.GetProcessById((int)nullable.Value);
                    if (m_visual_assist_process != null)
                    {
                        string str3 = m_visual_assist_process.MainModule.ModuleName.ToLower();
                        if ((str3 != "explorer.exe") && (str3 != "powershell.exe") && (str3 != "cmd.exe"))
                        {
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
            return false;
        }
    }
}
