/*
 * WPF value converters that turn Symbol objects from the PDB symbol server into the text and
 * formatted inlines shown for each symbol in the explorer. Each Convert casts or pattern-matches
 * the bound value and catches every exception. On failure it hands the input back, or null for the
 * tooltip, so nothing is thrown into the binding engine. The address and name converters read
 * static state on ExploreControl, a shared base address and a strip flag, so their output follows
 * that state. Every ConvertBack throws, so these converters only serve one-way bindings. A few
 * null-tolerant string extension helpers close the file.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Annotations.Storage;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Threading;
using DradaVia.PdbSymbolServer;
using DradaVia.VaDebuggerTools.SymbolsExplorer;
using static Microsoft.VisualStudio.VSConstants;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
    [ValueConversion(typeof(Symbol), typeof(string))]
    public class ExtractSymbolAddressConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        { 
            try
            {
                Symbol s = (Symbol)value;
                // The address is formatted relative to ExploreControl.baseAddress, one static
                // value shared by every row, so all rows shift together when that value changes
                // and the binding is re-evaluated.
                return s.address.offset_address_string(ExploreControl.baseAddress);
            }
            catch (Exception)
            {
                // A non-Symbol value, or a Symbol whose address is null, ends up here, and the
                // value is returned unchanged.
                return value;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Combine the display name parts into an inline, alternating normal and bold text
    /// </summary>
    [ValueConversion(typeof(Symbol), typeof(Inline))]
    public class ExtractSymbolNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                Symbol s = (Symbol)value;

                // With the strip option set, the plain sort name is shown instead of the formatted
                // parts, and the cache below is neither read nor built.
                if (ExploreControl.explore_strip_is_checked2)
                {
                    return new Span(new Run(s.sort_name));
                }

                // display_name_cache starts as an array of name parts. On the first conversion it
                // is replaced by the Span built from them, so later calls skip this block and
                // return that same Span.
                if (s.display_name_cache is string[])
                {
                    var r = new Span();

                    // Despite its name, the flag starts false, so parts at positions 0, 2, 4… are
                    // normal and parts at 1, 3, 5… are bold. For example {"void ", "Foo", "(int)"}
                    // gives normal, bold, normal.
                    bool is_first = false;
                    foreach (string new_name in (string[]) s.display_name_cache)
                    {
                        r.Inlines.Add(new Run(new_name) { FontWeight = is_first ? FontWeights.Bold : FontWeights.Normal });
                        is_first = !is_first;
                    }

                    s.display_name_cache = r;
                }

                // If the cache holds some type other than a string array or a Span, this cast
                // throws and the catch returns the Symbol itself.
                return (Span)s.display_name_cache;
            }
            catch (Exception)
            {
                return value;
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    [ValueConversion(typeof(Symbol), typeof(string))]
    public class ExtractSymbolLengthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Only sized symbols have a length, returned as its numeric value. Every other
                // value, including null, yields an empty string.
                if (value is SizedUndecoratedSymbol s)
                {
                    return s.length;
                }
                return "";
            }
            catch (Exception)
            {
                return value;
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    [ValueConversion(typeof(Symbol), typeof(string))]
    public class ExtractSymbolTypeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                Symbol s = (Symbol)value;
                string all = s.GetType().ToString();
                // Keeps the text after the last dot of the full type name, so
                // DradaVia.PdbSymbolServer.Function becomes Function. A name without a dot is
                // returned whole, because LastIndexOf gives -1 and Substring starts at 0.
                return all.Substring(all.LastIndexOf('.') + 1);
            }
            catch (Exception)
            {
                return value;
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    [ValueConversion(typeof(Symbol), typeof(string))]
    public class ExtractSymbolUnitConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value is Symbol s)
                {
                    // The server's unit_none marker is shown as an empty cell, the same as any
                    // non-Symbol value.
                    return s.unitname != SymbolsServerConstants.unit_none ? s.unitname : "";
                }
                return "";
            }
            catch (Exception)
            {
                return value;
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    [ValueConversion(typeof(Symbol), typeof(string))]
    public class SymbolTooltipConverter : IValueConverter
    {
        /// <summary>
        /// Bit flags for dbghelp's UnDecorateSymbolName. Only Complete, whose value is zero and
        /// which asks for full undecoration, is passed below.
        /// </summary>
        [Flags]
        private enum UnDecorateFlags
        {
            Complete = 0x0000,  // Enable full undecoration
            NoLeadingUnderscores = 0x0001,  // Remove leading underscores from MS extended keywords
            NoMsKeywords = 0x0002,  // Disable expansion of MS extended keywords
            NoFunctionReturns = 0x0004,  // Disable expansion of return type for primary declaration
            NoAllocationModel = 0x0008,  // Disable expansion of the declaration model
            NoAllocationLanguage = 0x0010,  // Disable expansion of the declaration language specifier
            NoMsThisType = 0x0020,  // Disable expansion of MS keywords on the 'this' type for primary declaration
            NoCvThisType = 0x0040,  // Disable expansion of CV modifiers on the 'this' type for primary declaration
            NoThisType = 0x0060,  // Disable all modifiers on the 'this' type
            NoAccessSpecifiers = 0x0080,  // Disable expansion of access specifiers for members 
            NoThrowSignatures = 0x0100,  // Disable expansion of 'throw-signatures' for functions and pointers to functions
            NoMemberType = 0x0200,  // Disable expansion of 'static' or 'virtual'ness of members
            NoReturnUdtModel = 0x0400,  // Disable expansion of MS model for UDT returns
            Decode32Bit = 0x0800,  // Undecorate 32-bit decorated names
            NameOnly = 0x1000,  // Crack only the name for primary declaration;
                                // return just [scope::]name.  Does expand template params
            NoArguments = 0x2000,  // Don't undecorate arguments to function
            NoSpecialSymbols = 0x4000,  // Don't undecorate special names (v-table, vcall, vector xxx, metatype, etc)
        }

        /// <summary>
        /// P/Invoke into dbghelp.dll with ANSI strings. The function writes the result into the
        /// StringBuilder and returns the number of characters written, or zero on failure.
        /// </summary>
        [DllImport("dbghelp.dll", SetLastError = true, PreserveSig = true,
        CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Ansi)]
        static extern int UnDecorateSymbolName(
            [In][MarshalAs(UnmanagedType.LPStr)] string decoratedName,
            [Out] StringBuilder name,
            [In][MarshalAs(UnmanagedType.U4)] int nameSize,
            [In][MarshalAs(UnmanagedType.U4)] SymbolTooltipConverter.UnDecorateFlags flags);

        /// <summary>
        /// Builds a multi-line tooltip from several parts: the undecorated name when it differs
        /// from the raw one, then the unit and the runtime type name. After those come fields that
        /// only thunks, sized symbols, data and functions have. Each line is added only when its
        /// value is present.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                Symbol s = (Symbol)value;

                var sb = new StringBuilder();
                // The undecoration step has its own catch, so a failure there, such as dbghelp not
                // loading, drops only that line and the rest of the tooltip is still built.
                try
                {
                    var name = new StringBuilder(1024);

                    string symbolname = s.name;
                    // Everything from the first " @ " onward is cut off before undecoration. For
                    // example "abc @ xyz" becomes "abc".
                    int at = symbolname.IndexOf(" @ ");
                    if (at != -1)
                    {
                        symbolname = symbolname.Substring(0, at);
                    }

                    // A positive return means success. The output is limited to the buffer's
                    // 1024-character capacity, which is passed as the size.
                    if (0 < UnDecorateSymbolName(symbolname, name, name.Capacity, UnDecorateFlags.Complete))
                    {
                        // Names that undecorate to themselves, such as undecorated C names, add no
                        // line.
                        if (name.ToString() != symbolname)
                            sb.AppendLine("Undecorated name: " + name.ToString());
                    }
                }
                catch (Exception)
                {
                }
                if (!stringutils.IsNullOrEmpty(s.unitname))
                {
                    sb.AppendLine("Unit: " + s.unitname);
                }
                sb.AppendLine("Symbol type: " + s.GetType().Name);
                // Several of the blocks below can apply to one symbol, since each test is made on
                // its own.
                if (s is Thunk)
                {
                    sb.AppendLine("Thunk target address: " + (s as Thunk).target_address.absolute_address_string);
                }
                if (s is SizedUndecoratedSymbol)
                {
                    SizedUndecoratedSymbol ss = (SizedUndecoratedSymbol)s;
                    if (ss.length > 0)
                        sb.AppendLine("Length: " + ss.length.ToString());
                }
                if (s is Data)
                {
                    Data ss = (Data)s;
                    if (!stringutils.IsNullOrEmpty(ss.kind))
                    {
                        sb.AppendLine("Kind: " + ss.kind);
                    }
                    // A location of zero is treated as unset and left out.
                    if (ss.location != 0)
                    {
                        sb.AppendLine("Location: " + ss.location.ToString());
                    }
                    // A type of "?" is treated as unknown and left out, like an empty one.
                    if (!stringutils.IsNullOrEmpty(ss.type) && ss.type != "?")
                    {
                        sb.AppendLine("Type: " + ss.type);
                    }
                }
                if (s is Function)
                {
                    Function ss = (Function)s;

                    if (ss.flags != 0)
                    {
                        // Where ToString lists several values separated by ", ", each value after
                        // the first is moved onto its own tab-indented line under "Flags:".
                        sb.AppendLine("Flags: " + ss.flags.ToString().Replace(", ", "," + Environment.NewLine + "\t"));
                    }
                    if (!stringutils.IsNullOrEmpty(ss.source_filename))
                    {
                        sb.AppendLine("Source filename: " + ss.source_filename);
                    }
                    string cconv = null;
                    // Only these six conventions get a label. Any other value leaves cconv null,
                    // and no line is written.
                    switch (ss.calling_convention)
                    {
                        case CV_call_e.CV_CALL_NEAR_C: cconv = "cdecl"; break;
                        case CV_call_e.CV_CALL_NEAR_FAST: cconv = "fastcall"; break;
                        case CV_call_e.CV_CALL_NEAR_STD: cconv = "stdcall"; break;
                        case CV_call_e.CV_CALL_NEAR_SYS: cconv = "syscall"; break;
                        case CV_call_e.CV_CALL_THISCALL: cconv = "thiscall"; break;
                        case CV_call_e.CV_CALL_CLRCALL: cconv = "clrcall"; break;
                    }
                    if (cconv != null)
                    {
                        sb.AppendLine("Calling convention: " + cconv);
                    }

                    string access = null;
                    // Only the three listed access levels are labelled. Any other value writes no
                    // Access line.
                    switch (ss.access)
                    {
                        case CV_access_e.CV_private: access = "private"; break;
                        case CV_access_e.CV_protected: access = "protected"; break;
                        case CV_access_e.CV_public: access = "public"; break;
                    }
                    if (access != null)
                    {
                        sb.AppendLine("Access: " + access);
                    }
                    if (!stringutils.IsNullOrEmpty(ss.@params))
                    {
                        sb.AppendLine("Params: " + ss.@params);
                    }
                }
                // TrimEnd drops the line break left by the last AppendLine.
                return sb.ToString().TrimEnd();
            }
            catch (Exception)
            {
                // A failure outside the undecoration step, such as a non-Symbol value, gives no
                // tooltip at all.
                return null;
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    [ValueConversion(typeof(ExploreControl.UnitListBoxItem), typeof(string))]
    public class UnitTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Always returns null, so unit list items get no tooltip through this converter.
            return null;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    // Simple string extension helpers
    internal static class stringutils
    {
        public static bool IsEmpty(this string s)
        {
            return s == "";
        }
        public static bool IsNull(this string s)
        {
            return s == null;
        }
        /// <summary>
        /// These are extension methods on string, so they can be called on a null receiver.
        /// IsNullOrEmpty(null) returns true without throwing.
        /// </summary>
        public static bool IsNullOrEmpty(this string s)
        {
            return IsNull(s) || IsEmpty(s);
        }
        public static string NullIfEmpty(this string s)
        {
            // Maps "" to null and returns any other string unchanged, whitespace included.
            return (s != null && s != "") ? s : null;
        }
    }
}
