/*
 * Exposes static logging calls that each forward directly to LoggerModule.
 */
using System;
using System.Runtime.InteropServices;

namespace TelvoVan.VaCodeInspections
{
    public class Logger
    {
        /// <summary>
        /// The bool return is marshaled as a single byte for native callers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool OpenLogFile() { return LoggerModule.OpenLogFile(); }
        public static void CloseLogFile() { LoggerModule.CloseLogFile(); }
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsActive() { return LoggerModule.IsActive(); }
        public static void Log(string message) { LoggerModule.Log(message); }
        /// <summary>
        /// Logs the exception's full ToString text, including its stack trace; a null exception
        /// throws here.
        /// </summary>
        public static void Log(Exception e) { LoggerModule.Log(e.ToString()); }
    }
}
