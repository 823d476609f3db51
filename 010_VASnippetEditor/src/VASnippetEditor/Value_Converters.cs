/*
 * XAML value converters: one inverts a boolean, one shows a placeholder for empty strings, one
 * adds and strips a text prefix, and one shows a tooltip only when a TextBox's text is too wide to
 * fit. Each ConvertBack undoes its Convert, except the tooltip converter's, which returns the
 * value unchanged.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media;
using VaWPFTheming;

namespace VASnippetEditor
{
	[ValueConversion(typeof(bool), typeof(bool))]
	public class InvertBooleanConverter : IValueConverter
	{

		#region IValueConverter Members

		public object Convert(object value, Type targetType
			, object parameter, System.Globalization.CultureInfo culture)
		{
			// The value must be a boxed bool; null or any other type throws.
			return !(bool)value;
		}

		public object ConvertBack(object value, Type targetType
			, object parameter, System.Globalization.CultureInfo culture)
		{
			return !(bool)value;
		}

		#endregion
	}


	[ValueConversion(typeof(string), typeof(string))]
	public class EmptyStringReplacer : IValueConverter
	{

		#region IValueConverter Members

		public object Convert(object value, Type targetType
			, object parameter, System.Globalization.CultureInfo culture)
		{
			// Null, empty or non-string values show the parameter instead, so "" with parameter
			// "(none)" displays "(none)"; ConvertBack turns that placeholder back into "".
			if (!String.IsNullOrEmpty(value as string))
				return value;
			return parameter;
		}

		public object ConvertBack(object value, Type targetType
			, object parameter, System.Globalization.CultureInfo culture)
		{
			if (String.Equals(value as string, parameter as string))
				return "";
			return value;
		}

		#endregion
	}

	[ValueConversion(typeof(string), typeof(string))]
	public class StringPrefixer : IValueConverter
	{

		#region IValueConverter Members

		public object Convert(object value, Type targetType
			, object parameter, System.Globalization.CultureInfo culture)
		{
			// A null parameter or value counts as empty; parameter "#" and value "abc" give
			// "#abc".
			return String.Concat(parameter, value);
		}

		public object ConvertBack(object value, Type targetType
			, object parameter, System.Globalization.CultureInfo culture)
		{
			var param_str = parameter as string;
			var val_str = value as string;
			if (param_str == null || val_str == null)
				return value;
			// Strips the prefix only when the string starts with it, so "#abc" becomes "abc" and
			// "abc" is returned as it is.
			if (val_str.IndexOf(param_str) == 0)
			{
				return val_str.Substring(param_str.Length);
			}
			return value;
		}

		#endregion
	}

    [ValueConversion(typeof(string), typeof(string))]
    public class TextWiderThanTextBoxTooltip : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The bound value is ignored; the parameter must be the TextBox itself, whose font and
            // current text are measured.
            if (parameter is TextBox)
            {
                var tb = parameter as TextBox;
                Typeface typeface = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);

                FormattedText ft = WindowHelp.CreateFormattedText(
                    tb.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, tb.FontSize, Brushes.Black, tb);
                // Returning null when the text fits means no tooltip is shown.
                if (ft.Width > tb.ActualWidth)
                    return tb.Text;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType
            , object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        #endregion
    }
}
