/*
 * Adds the converter parameter in front of the bound value for display and strips it again when
 * the edited text comes back.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;


namespace VaWPFTheming
{
    [ValueConversion(typeof(string), typeof(string))]
    public class StringPrefixer : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Concat treats null as empty, so parameter "ID: " and value 5 give "ID: 5", and a
            // null parameter shows the value alone.
            return string.Concat(parameter, value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string prefix = parameter as string;
            string valstr = value as string;
            if (prefix == null || valstr == null)
            {
                return value;
            }
            else
            {
                // Only a prefix at position zero is removed: "ID: 5" returns "5", while "5 ID: "
                // is returned unchanged.
                if (valstr.IndexOf(prefix) == 0)
                {
                    return valstr.Substring(prefix.Length);
                }
                else
                {
                    return value;
                }
            }
        }

        #endregion
    }
}
