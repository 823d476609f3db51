/*
 * Stores per-scope integer and string settings under the current user's registry hive, opening or
 * creating the scope's subkey on every call and closing it afterwards. Reads fall back to the
 * caller's default on a missing value, a wrong type or any registry error, and failed writes are
 * dropped silently. A host may substitute another store through Factory; otherwise Create returns
 * the registry-backed one.
 */
using System;
using Microsoft.Win32;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// <see cref="IPWConfigStore"/> backed by <c>HKCU\…\PWCI\{scope}</c>. Best-effort by contract:
    /// any registry error is swallowed and degrades the affected read or write to its default.
    /// </summary>
    internal sealed class RegistryPWConfigStore : IPWConfigStore
    {
        private readonly string _subKeyPath;

        public RegistryPWConfigStore(string scope)
        {
            _subKeyPath = Registry.RootKey + "\\PWCI\\" + scope;
        }

        public int GetInt(string key, int defaultValue = 0)
        {
            try
            {
                // A stored value that is not a DWORD makes the cast throw, so the catch returns
                // defaultValue.
                using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_subKeyPath))
                    return (int)(k.GetValue(key, defaultValue) ?? defaultValue);
            }
            catch { return defaultValue; }
        }

        public string GetString(string key, string defaultValue = null)
        {
            try
            {
                // A value of another kind, such as a DWORD, fails the as-cast and yields
                // defaultValue.
                using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_subKeyPath))
                    return k.GetValue(key, defaultValue) as string ?? defaultValue;
            }
            catch { return defaultValue; }
        }

        public void SetInt(string key, int value)
        {
            try
            {
                using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_subKeyPath))
                    k.SetValue(key, value, RegistryValueKind.DWord);
            }
            catch { }
        }

        public void SetString(string key, string value)
        {
            try
            {
                // Null is written as an empty string, so a later GetString returns "" rather than
                // its default.
                using (RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_subKeyPath))
                    k.SetValue(key, value ?? string.Empty, RegistryValueKind.String);
            }
            catch { }
        }
    }

    /// <summary>
    /// Host-set factory: null uses <see cref="RegistryPWConfigStore"/>.
    /// </summary>
    internal static class PWConfigStoreProvider
    {
        public static System.Func<string, IPWConfigStore> Factory { get; set; }

        public static IPWConfigStore Create(string scope)
        {
            // Factory is read once into a local, so a concurrent reset to null between the check
            // and the call cannot invoke null.
            var factory = Factory;
            return factory != null ? factory(scope) : new RegistryPWConfigStore(scope);
        }
    }
}
