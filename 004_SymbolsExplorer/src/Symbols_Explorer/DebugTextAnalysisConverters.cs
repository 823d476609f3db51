/*
 * Four one-way WPF binding converters each turn a DebugTextAnalysisControl.Module into a display
 * value: a hex base-address string, a usepdb flag as a bool, and two opposite visibilities that
 * depend on whether usepdb is set. Each Convert returns null when the value cannot be read as a
 * Module, for example when it is null or of another type. ConvertBack always throws, so these
 * converters support one-way bindings only.
 */
using System;
using System.Windows.Data;

using System.Globalization;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
    [ValueConversion(typeof(DebugTextAnalysisControl.Module), typeof(string))]
    public class DebugTextAnalysisBaseAddressTypeConverter : IValueConverter
    {
        public object Convert (object value, Type targetType, object parameter, CultureInfo culture) {
            try {
                var dtac_module = (DebugTextAnalysisControl.Module)value;
                // The address is written with at least eight lowercase hex digits, zero-padded:
                // 0x1A2B becomes "0x00001a2b", and larger values keep all their digits.
                return String.Format (@"0x{0:x8}", dtac_module.address);
            }
            catch (Exception) {
                return null;
            }
        }

        public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException ();
        }
    }

    [ValueConversion(typeof(DebugTextAnalysisControl.Module), typeof(bool))]
    public class DebugTextAnalysisUsePdbTypeConverter : IValueConverter
    {
        public object Convert (object value, Type targetType, object parameter, CultureInfo culture) {
            try {
                var dtac_module = (DebugTextAnalysisControl.Module)value;
                // An unset usepdb reads as false, so the bound control shows unchecked instead of
                // an indeterminate state.
                return dtac_module.usepdb.GetValueOrDefault();
            }
            catch (Exception) {
                return null;
            }
        }

        public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException ();
        }
    }

    [ValueConversion(typeof(DebugTextAnalysisControl.Module), typeof(System.Windows.Visibility))]
    public class DebugTextAnalysisUsePdbVisibilityTypeConverter : IValueConverter
    {
        public object Convert (object value, Type targetType, object parameter, CultureInfo culture) {
            try {
                var dtac_module = (DebugTextAnalysisControl.Module)value;
                // The element is visible only when usepdb has a value. Collapsed also frees the
                // element's layout space.
                return dtac_module.usepdb.HasValue ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            catch (Exception) {
                return null;
            }
        }

        public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException ();
        }
    }

    [ValueConversion(typeof(DebugTextAnalysisControl.Module), typeof(System.Windows.Visibility))]
    public class DebugTextAnalysisUsePdbNAVisibilityTypeConverter : IValueConverter
    {
        public object Convert (object value, Type targetType, object parameter, CultureInfo culture) {
            try {
                var dtac_module = (DebugTextAnalysisControl.Module)value;
                // This is the inverse of the converter above, so of two elements bound with the
                // pair, exactly one is shown.
                return dtac_module.usepdb.HasValue ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            catch (Exception) {
                return null;
            }
        }

        public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException ();
        }
    }
}
