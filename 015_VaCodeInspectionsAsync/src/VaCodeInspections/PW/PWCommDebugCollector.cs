using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Windows;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// Collects PW IPC debug replies per channel and hands the enabled ones to the
    /// debug control, when one is open.
    /// </summary>
    internal static class PWCommDebugCollector
    {
        // Flags
        public static bool LogQueue = false;
        public static bool LogResults = false;
        public static bool LogStats = false;
        public static bool LogLogMessages = false;

        // Window Instance
        internal static PWCommDebugControl Control = null;

        /// <summary>Collects one (sent, received) debug reply pair.</summary>
        public static void Collect(DebugChannel channel, string sentMessage, string debugReply)
        {
            if (IsEnabled(channel))
            {
                Control?.AddEntry(channel, sentMessage, debugReply);
            }
        }

        private static bool IsEnabled(DebugChannel channel)
        {
            switch (channel)
            {
                case DebugChannel.Queue: return LogQueue;
                case DebugChannel.Results: return LogResults;
                case DebugChannel.Stats: return LogStats;
                case DebugChannel.LogMessages: return LogLogMessages;
                default: return true;
            }
        }
    }
}
