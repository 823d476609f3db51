using System;
using Microsoft.Win32;

namespace TelvoVan.VaCodeInspections {
    // Handle all the registry interactions
    internal static class Registry {
        // Must be called when the Options page is loaded (VsPackage.cs)
        public static void Initialize(String root) {
            RootKey = root;
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(root).Close();

            int slashIndex = root.LastIndexOfAny(new char[] { '\\', '/' });
            if (slashIndex != -1)
                RootKey_parent = root.Substring(0, slashIndex);
            else
                RootKey_parent = RootKey;
        }

        // Root key has to be known to do any other operation in Registry class, shutdown would in practice never be called
        public static void Shutdown() {
        }

        public static String RootKey { get; private set; }
        public static String RootKey_parent { get; private set; }
    }
}
