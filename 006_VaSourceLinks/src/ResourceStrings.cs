/*
 * Loads localized strings and an icon from the DradaVia.SourceLinks.VSPackage resources of this
 * assembly. GetResourceManager creates the ResourceManager on first use and caches it in a static
 * field. Each getter asks it for a fixed resource name using the culture last given to
 * SetResourceCulture; a null culture, the initial value, makes the manager use the current UI
 * culture.
 */
namespace DradaVia.SourceLinks
{
    [System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class ResourceStrings
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ResourceStrings() { }

        internal static global::System.Resources.ResourceManager GetResourceManager()
        {
            if ((resourceMan == null))
            {
                global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DradaVia.SourceLinks.VSPackage", typeof(ResourceStrings).Assembly);
                resourceMan = temp;
            }
            return resourceMan;
        }

        internal static global::System.Globalization.CultureInfo GetResourceCulture()
        {
            return resourceCulture;
        }

        internal static void SetResourceCulture(global::System.Globalization.CultureInfo value)
        {
            resourceCulture = value;
        }

        internal static string GetString110()
        {
            return GetResourceManager().GetString("110", resourceCulture);
        }

        internal static string GetString112()
        {
            return GetResourceManager().GetString("112", resourceCulture);
        }

        internal static System.Drawing.Icon GetIcon()
        {
            // GetObject yields null when the name is missing, which the cast passes through as a
            // null Icon; an object of another type makes the cast throw.
            object obj = GetResourceManager().GetObject("400", resourceCulture);
            return ((System.Drawing.Icon)(obj));
        }
    }
}
