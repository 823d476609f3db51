using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
    // "filenamepart" of the Debug Text Analysis XAML: the file name of a module path.
    [ValueConversion(typeof(string), typeof(string))]
    public class FileNamePartConverter : IValueConverter
    {
        public object Convert (object value, Type targetType, object parameter, CultureInfo culture) {
            return Path.GetFileName(value as string ?? "");
        }

        public object ConvertBack (object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException ();
        }
    }
}
