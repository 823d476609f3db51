using System;
using System.Reflection;

namespace VaWPFTheming
{
    /// <summary>
    /// Base of the colour-key tables: a key of the VS colour table of the same name
    /// (Microsoft.VisualStudio.PlatformUI.&lt;T&gt;) when the IDE has one, else the system key.
    /// </summary>
    public class ColorsBase<T>
    {
        protected static object GetColor(object fallbackKey, string name, string vsColorName, string vs2013Name = null)
        {
            if (ThemeContext.IDEVersion > 10)
            {
                object key = (vs2013Name != null ? GetColorVS2013<T>.GetColor(vs2013Name) : null) ?? GetColorVS2013<T>.GetColor(name);
                if (key != null)
                    return key;
            }
            return fallbackKey;
        }
    }

    /// <summary>Reads a key by name from the VS 2012+ colour table that has the name of T.</summary>
    public static class GetColorVS2013<T>
    {
        static Type _type;

        public static object GetColor(string name)
        {
            try
            {
                if (_type == null)
                {
                    foreach (Assembly item in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        _type = item.GetType("Microsoft.VisualStudio.PlatformUI." + typeof(T).Name);
                        if (_type != null)
                            break;
                    }
                }
                return _type?.GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null, null);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>What the themed message boxes ask of a VA window.</summary>
    public interface IVaWPFWindow
    {
        bool IsClosed { get; }
    }
}
