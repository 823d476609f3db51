/*
 * Collects logged text in one StringBuilder; Write and WriteLine calls are compiled away unless
 * DEBUG is defined, so Text then stays empty and Length zero.
 */
namespace DradaVia.VisualAssist
{
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Text;

    // Helper for displaying useful logging.
    internal class DebugLogger
    {
        [Conditional("DEBUG")]
        public void WriteLine(string line) => sb.AppendLine(line);

        private readonly StringBuilder sb = new StringBuilder();

        [Conditional("DEBUG")]
        public void Write(string text) => sb.Append(text);

        public string Text => sb.ToString();
        public int Length => sb.Length;
    }
}
