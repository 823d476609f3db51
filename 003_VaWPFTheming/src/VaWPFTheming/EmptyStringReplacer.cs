/*
 * Shows a placeholder, passed as the converter parameter, in place of a null or empty string, and
 * maps the placeholder back to an empty string on edit.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;


namespace VaWPFTheming
{
    [ValueConversion(typeof(string), typeof(string))]
    public class EmptyStringReplacer : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-string values also count as empty here, because the as-cast yields null.
            if (String.IsNullOrEmpty(value as string))
            {
                return parameter;
            }
            else
            {
                return value;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // With parameter "(none)", typing "(none)" stores an empty string; any other text
            // passes through unchanged.
            if (String.Equals(value as string, parameter as string))
            {
                return String.Empty;
            }
            else
            {
                return value;
            }
        }

        #endregion
    }
}
