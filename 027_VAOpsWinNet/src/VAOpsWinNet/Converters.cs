/*
 * WPF binding converters that turn values into visibility, grid lengths, colour strings and
 * brushes for XAML. Each class stands alone except the brush converter, which relies on
 * COLORREF_To_Color_Converter for the colour maths. Most converters fall back to a fixed default
 * instead of throwing when the input has an unexpected type.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace VAOpsWinNet
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class BoolToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Null or any non-bool input counts as false, so the element is collapsed and takes no
        /// layout space.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool b;
            if (value is bool)
                b = (bool)value;
            else
                b = false;

            return b ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Hidden and Collapsed both map back to false, so a true, false, true round trip is stable
        /// but the original hiding mode is lost.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool v;
            if (value is Visibility)
            {
                v = (Visibility)value == Visibility.Visible;
            }
            else
            {
                v = false;
            }

            return v;
        }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class BoolToHiddenVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Unlike BoolToVisibilityConverter, false yields Hidden, which keeps the element's layout
        /// space while not drawing it.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool b;
            if (value is bool)
                b = (bool)value;
            else
                b = false;

            return b ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool v;
            if (value is Visibility)
            {
                v = (Visibility)value == Visibility.Visible;
            }
            else
            {
                v = false;
            }

            return v;
        }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class VisibilityToGridLengthWidthConverter : IValueConverter
    {
        /// <summary>
        /// Hidden counts as shown here, so only Collapsed shrinks the row or column to zero.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value is Visibility)
            {
                Visibility v = (Visibility)value;
                string par = parameter as string;
                if (par != null)
                {
                    // The parameter uses XAML grid length syntax, so "2*" gives two star units,
                    // "150" gives 150 pixels and "Auto" gives auto sizing.
                    GridLengthConverter lengthConverter = new GridLengthConverter();
                    object convertedLength = lengthConverter.ConvertFromString(par);

                    if (v != Visibility.Collapsed)
                        return convertedLength;
                    else
                        return new GridLength(0.0);
                }
                else
                {
                    // Without a parameter a visible element takes one star unit, sharing leftover
                    // space equally with other 1* rows or columns.
                    if (v == Visibility.Collapsed)
                        return new GridLength(0.0);
                    else
                        return new GridLength(1.0, GridUnitType.Star);
                }
            }

            // A non-Visibility value, such as null during binding setup, is treated like a visible
            // element with no parameter.
            return new GridLength(1.0, GridUnitType.Star);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    [ValueConversion(typeof(Color), typeof(string))]
    public class ColorToStringConverter : IValueConverter
    {
        /// <summary>
        /// One converter instance is shared by every ColorToStringConverter.
        /// </summary>
        private static ColorConverter converter = new ColorConverter();

        #region IValueConverter implementation
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Color)
            {
                Color color = (Color)value;
                // The resulting string includes the alpha channel, so opaque red becomes
                // "#FFFF0000".
                return converter.ConvertToString(color);
            }

            return "#000000";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string cstr = value as string;
            if(cstr != null) 
            { 
                try
                {
                    // Named colours and hex forms are accepted, and the result is boxed as object
                    // and returned as is.
                    return ColorConverter.ConvertFromString(cstr);
                }
                catch
                {
                    // Any parse failure, such as an unknown colour name, falls back to black
                    // instead of breaking the binding.
                    return Colors.Black;
                }
            }

            return Colors.Black;
        }
        #endregion
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class COLORREF_To_Brush_Converter : IValueConverter
    {
        /// <summary>
        /// The cache is static, shared across all instances and threads, and keyed by the raw uint,
        /// and its entries are never removed.
        /// </summary>
        private static Dictionary<uint, SolidColorBrush> brushes = new Dictionary<uint, SolidColorBrush>();

        #region IValueConverter implementation
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value converts to 0.
            uint colorref = System.Convert.ToUInt32(value);

            // The lock serialises the lookup and the insert so two threads cannot race on the same
            // dictionary.
            lock (brushes)
            {
                SolidColorBrush brush;

                if (brushes.TryGetValue(colorref, out brush))
                {
                    return brush;
                }
                else
                {
                    brush = new SolidColorBrush(COLORREF_To_Color_Converter.COLORREFToColor(colorref));
                    // Freezing makes the cached brush read-only, so one instance can be handed to
                    // many bindings and used from threads other than the one that created it.
                    if(brush.CanFreeze)
                        brush.Freeze();

                    brushes[colorref] = brush;
                    return brush;
                }
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            SolidColorBrush scb = value as SolidColorBrush;
            if (scb != null)
                return COLORREF_To_Color_Converter.ColorToCOLORREF(scb.Color);

            return Colors.Transparent;
        }
        #endregion
    }
}
