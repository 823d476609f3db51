using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// The types of an assembly that load. QuickFixCT and QuickFixCatalog look for the [Check] classes among all types
    /// of this assembly; one type that fails to load (here: the WPF ones, where WPF is absent) must not lose them all.
    /// </summary>
    internal static class LoadableTypes
    {
        public static IEnumerable<Type> Of(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
