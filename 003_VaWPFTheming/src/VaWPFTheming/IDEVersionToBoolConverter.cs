/*
 * Turns a comparison written in the converter parameter, such as "GE 15" or "<= 16", into a bool.
 * The comparison is made against ThemeContext.IDEVersion, and the bound value itself is ignored.
 * Each result is cached under its parameter object, so the version is read once per distinct
 * parameter.
 */
using Microsoft.VisualStudio;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VaWPFTheming
{
    [ValueConversion(typeof(object), typeof(bool))]
    public class IDEVersionToBoolConverter : IValueConverter
    {
        /// <summary>
        /// Maps each parameter to its computed bool; it is created on first store and guarded by
        /// locking this instance.
        /// </summary>
        public Dictionary<object, object> _cache;
        private object CacheObject(object key, object val)
        {
            lock (this)
            {
                if (_cache == null)
                {
                    _cache = new Dictionary<object, object>();
                }
                _cache[key] = val;
            }
            return val;
        }
        private bool TryGetCached(object key, out object val)
        {
            lock (this)
            {
                if (_cache == null)
                {
                    val = null;
                    return false;
                }
                return _cache.TryGetValue(key, out val);
            }
        }
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws when called off the UI thread.
            Microsoft.VisualStudio.Shell.ThreadHelper.ThrowIfNotOnUIThread("Convert");
            // The helpers lock the same object again; Monitor locks are reentrant, so this does
            // not deadlock.
            lock (this)
            {
                if (parameter == null)
                {
                    return false;
                }
                object retobj;
                if (TryGetCached(parameter, out retobj))
                {
                    return retobj;
                }
                // Fewer than three characters cannot hold both an operator and a number; such
                // input and non-string parameters cache false.
                string paramstr = parameter as string;
                if (paramstr == null || paramstr.Length < 3)
                {
                    return CacheObject(parameter, false);
                }
                // The first run of digits is the version, and the trimmed text before it is the
                // operator. Text after the digits is ignored, so ">=16.5" compares against 16. A
                // digit run too large for int makes int.Parse throw before anything is cached.
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(paramstr, @"\d+");
                if (m == null || !m.Success)
                {
                    return CacheObject(parameter, false);
                }
                string opstr = paramstr.Substring(0, m.Index).Trim();
                int ver = int.Parse(m.Value);
                // Upper-casing lets "ge" match "GE". A parameter that starts with the number, such
                // as "15 GE", yields an empty operator and caches false.
                switch (opstr.ToUpper())
                {
                    case "GT":
                    case ">":
                        return CacheObject(parameter, ThemeContext.IDEVersion > ver);
                    case "GE":
                    case ">=":
                        return CacheObject(parameter, ThemeContext.IDEVersion >= ver);
                    case "LT":
                    case "<":
                        return CacheObject(parameter, ThemeContext.IDEVersion < ver);
                    case "LE":
                    case "<=":
                        return CacheObject(parameter, ThemeContext.IDEVersion <= ver);
                    case "NE":
                    case "!=":
                        return CacheObject(parameter, ThemeContext.IDEVersion != ver);
                    case "EQ":
                    case "==":
                        return CacheObject(parameter, ThemeContext.IDEVersion == ver);
                    default:
                        return CacheObject(parameter, false);
                }
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new System.InvalidOperationException("IsNullConverter can only be used OneWay.");
        }
    }
}
