/*
 * Debug-only checks that collect theme problems as text and show them in one internal-error
 * message. Both methods carry Conditional("DEBUG"), so in builds without that symbol the compiler
 * drops their calls entirely.
 */
using System;
using System.Text;
using System.Reflection;
using System.Windows;
using System.Diagnostics;

namespace VaWPFTheming
{
    class ThemeChecker
    {
        [Conditional("DEBUG")]
        static void CheckProperties(Type type, StringBuilder sb)
        {
            // Scans the public static properties of type and appends to sb a line for each
            // object-typed one that returns null or throws, with the exception text. The caller
            // decides how to show what was collected.
            var pro = type.GetProperties(BindingFlags.Static | BindingFlags.Public);
            foreach (var prop in pro)
            {
                if (prop.PropertyType == typeof(object))
                {
                    try
                    {
                        object value = prop.GetValue(null, null);
                        if (value == null)
                            sb.AppendLine(String.Format("Property {0} of type {1} is returning null.",
                                prop.Name, type.Name));
                    }
                    catch (Exception e)
                    {
                        sb.AppendLine(String.Format("Taking property {0} of type {1} is throwing exception.",
                            prop.Name, type.Name));
                        sb.AppendLine("EXCEPTION:");
                        sb.AppendLine(e.ToString());
                        sb.AppendLine();
                    }
                }
            }
        }

        [Conditional("DEBUG")]
        internal static void CheckThemeKeys()
        {
            StringBuilder sb = new StringBuilder();
            try
            {
            }
            finally
            {
                // The finally block reports whatever sb holds, even if the try block throws; an
                // empty sb shows nothing.
                if (sb.Length > 0)
                    MessageCenter.ShowInternalError(sb.ToString(), MessageBoxButton.OK);
            }
        }
    }
}
