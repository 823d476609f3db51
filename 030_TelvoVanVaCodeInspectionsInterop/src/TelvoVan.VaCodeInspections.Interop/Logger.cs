using System.Runtime.InteropServices;

namespace TelvoVan.VaCodeInspections.Interop
{
    public class Logger
    {
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool OpenLogFile() { return LoggerModule.OpenLogFile(); }
        public static void CloseLogFile() { LoggerModule.CloseLogFile(); }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsActive() { return LoggerModule.IsActive(); }
    }
}
