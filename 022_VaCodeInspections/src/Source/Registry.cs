using System;
using Microsoft.Win32;

namespace TelvoVan.VaCodeInspections
{
    // This helper class provides the main registry settings root key read by the various
    // configuration functions in the plugin.
    internal static class Registry
    {
        public static void Initialize(string root)
        {
            RootKey = root;
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(root).Close();

            int n = root.LastIndexOfAny(new char[] { '\\', '/' });
            if (n != -1)
                RootKey_parent = root.Substring(0, n);
            else
                RootKey_parent = RootKey;
        }

        public static void Shutdown()
        {
        }

        public static string RootKey { get; private set; }
        public static string RootKey_parent { get; private set; }
    }
}
