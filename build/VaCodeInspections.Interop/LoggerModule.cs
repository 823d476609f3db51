// The native LoggerModule of VaCodeInspections.Interop (C++): a log file in %TEMP%, written while open.
using System;
using System.IO;

namespace TelvoVan.VaCodeInspections
{
    internal static class LoggerModule
    {
        static readonly object sync = new object();
        static StreamWriter writer;

        public static bool OpenLogFile()
        {
            lock (sync)
            {
                if (writer == null)
                    writer = new StreamWriter(Path.Combine(Path.GetTempPath(), "VaCodeInspections.log"), true) { AutoFlush = true };
                return true;
            }
        }

        public static void CloseLogFile()
        {
            lock (sync)
            {
                writer?.Dispose();
                writer = null;
            }
        }

        public static bool IsActive()
        {
            return writer != null;
        }

        public static void Log(string message)
        {
            lock (sync)
                writer?.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + message);
        }
    }
}
