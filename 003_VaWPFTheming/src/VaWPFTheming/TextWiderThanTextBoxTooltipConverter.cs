/*
 * Returns a TextBox's own text as a tooltip only when that text, measured in the box's font, is
 * wider than the box. In every other case it returns null, which leaves no tooltip.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace VaWPFTheming
{
    [ValueConversion(typeof(string), typeof(string))]
    public class TextWiderThanTextBoxTooltip : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The TextBox must come as the converter parameter; the bound value is ignored, so the
            // text measured is the box's current Text.
            if (parameter is TextBox)
            {
                TextBox tb = parameter as TextBox;
                var typeface = new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch);
                var formattedText = new FormattedText(tb.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, tb.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(tb).PixelsPerDip);
                // Comparing against ActualWidth means a box that has not been laid out yet, with
                // width zero, shows the tooltip for any non-empty text.
                if (formattedText.Width > tb.ActualWidth)
                {
                    return tb.Text;
                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        #endregion
    }
}
