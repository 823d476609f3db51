using Microsoft.VisualStudio.Text;

namespace DradaVia.VisualAssist.Classification
{
    // The matcher behind ClassificationProviderBase.GetMatchText (its members carry obfuscated names): finds the first
    // symbol (the last when fromEnd) in text, from start, at most maxLength characters long.
    internal sealed class PatternMatcher
    {
        internal bool g(string text, out Span span, bool fromEnd, int start, int maxLength)
        {
            span = new Span();
            if (string.IsNullOrEmpty(text) || start < 0 || start >= text.Length)
                return false;
            int i = fromEnd ? text.Length - 1 : start, step = fromEnd ? -1 : 1;
            while (i >= start && i < text.Length && !IsSym(text[i]))
                i += step;
            if (i < start || i >= text.Length)
                return false;
            int end = i;
            while (i + step >= start && i + step < text.Length && IsSym(text[i + step]))
                i += step;
            int first = fromEnd ? i : end, last = fromEnd ? end : i;
            span = new Span(first, System.Math.Min(last - first + 1, maxLength));
            return true;
        }

        private static bool IsSym(char c) => char.IsLetterOrDigit(c) || c == '_';
    }
}
