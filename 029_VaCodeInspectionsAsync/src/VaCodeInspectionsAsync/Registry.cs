/*
 * Records a registry root path. Initialize creates that key under HKEY_CURRENT_USER if missing and
 * derives its parent path.
 */
using System;

namespace TelvoVan.VaCodeInspections
{
    using Microsoft.Win32;

    static class Registry
    {
        public static void Initialize(string root)
        {
            RootKey = root;
            // Fully qualified because this class's own name hides Microsoft.Win32.Registry. The
            // key is created only to ensure it exists.
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey(root).Close();

            // For example, "A\\B/C" gives the parent "A\\B", while a root without any slash is its
            // own parent.
            var lastSlash = root.LastIndexOfAny(new[] { '\\', '/' });
            if (lastSlash != -1)
                RootKey_parent = root.Substring(0, lastSlash);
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
