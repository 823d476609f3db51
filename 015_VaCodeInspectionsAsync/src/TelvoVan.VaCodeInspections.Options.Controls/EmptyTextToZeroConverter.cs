/*
 * Shows the bound value as text, with null as empty, and turns edited text back into an int,
 * treating blank text as zero: "  " gives 0 and " 12 " gives 12.
 */
namespace TelvoVan.VaCodeInspections.Options.Controls {
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Data;

    internal class EmptyTextToZeroConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            string text = value?.ToString() ?? string.Empty;
            return text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
            string text = (value as string)?.Trim();
            if (string.IsNullOrEmpty(text)) return 0;
            // Non-numeric text such as "abc" returns UnsetValue, so the binding leaves the source
            // value as it was.
            if (!int.TryParse(text, out int i)) return DependencyProperty.UnsetValue;
            return i;
        }
    }
}
