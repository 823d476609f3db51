using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("VisualAssist.Tests")]

namespace DradaVia.VaDebuggerTools.SpotTheSymbol
{
    // Address text of call stacks, debugger values and memory views, written from its callers.
    internal static class AddressParser
    {
        // "0x00007ff6`12345678", "1234abcdh", "1234abcd" (hex when assumeHex, else decimal); the first word of a
        // debugger value ("0x00401000 {app.exe!main(void)}") counts. Null if it is no number.
        internal static ulong? Parse(string text, bool assumeHex)
        {
            if (text == null)
                return null;
            string s = text.Trim();
            int end = s.IndexOfAny(new[] { ' ', '\t', '{' });
            if (end >= 0)
                s = s.Substring(0, end);
            s = s.Replace("`", "");
            bool hex = assumeHex;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(2);
                hex = true;
            }
            else if (s.EndsWith("h", StringComparison.OrdinalIgnoreCase))
            {
                s = s.Substring(0, s.Length - 1);
                hex = true;
            }
            ulong value;
            if (ulong.TryParse(s, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture, out value))
                return value;
            return null;
        }

        internal static ulong? a(string text, bool assumeHex)
        {
            return Parse(text, assumeHex);
        }

        // A symbol as the expression evaluator takes it: "func(int) + 0x10" -> "func".
        internal static string b(string symbol)
        {
            int end = symbol.IndexOfAny(new[] { '(', ' ' });
            return end > 0 ? symbol.Substring(0, end) : symbol;
        }

        // The symbol a pointer value names: "0x00401000 {app.exe!main(void)}" -> "main(void)"; null if it names none.
        internal static string d(string pointerValue)
        {
            int open = pointerValue.IndexOf('{'), close = pointerValue.LastIndexOf('}');
            if (open < 0 || close <= open)
                return null;
            string inner = pointerValue.Substring(open + 1, close - open - 1);
            return inner.Substring(inner.IndexOf('!') + 1);
        }

        // The bytes of a value as text, low byte first, '.' for what does not print.
        internal static string f(ulong value, bool is64)
        {
            var sb = new StringBuilder("'");
            for (int i = 0; i < (is64 ? 8 : 4); ++i)
            {
                char c = (char)((value >> (8 * i)) & 0xff);
                sb.Append(c >= ' ' && c < 0x7f ? c : '.');
            }
            return sb.Append('\'').ToString();
        }

        // A window of count bytes centered on address, kept inside [min, max].
        internal static void g(ulong min, ulong max, ulong count, ulong address, out ulong start, out ulong byteCount)
        {
            start = address - min < count / 2 ? min : address - count / 2;
            if (max - start < count - 1)
                start = max - (count - 1);
            byteCount = count;
        }

        // The ancestor of the given type within depth levels.
        internal static DependencyObject j(DependencyObject element, Type type, int depth)
        {
            for (; element != null && depth >= 0; --depth, element = VisualTreeHelper.GetParent(element))
                if (type.IsInstanceOfType(element))
                    return element;
            return null;
        }

        // An address aligned down to the element size (8 or 4 bytes).
        internal static ulong vm(ulong address, bool is64)
        {
            return address & ~(is64 ? 7ul : 3ul);
        }
    }
}
