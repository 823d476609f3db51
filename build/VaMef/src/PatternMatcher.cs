using Microsoft.VisualStudio.Text;

namespace DradaVia.VisualAssist.Classification
{
    // The matcher behind ClassificationProviderBase.GetMatchText (its members carry obfuscated names): the first word
    // of text from start, at most maxLength characters long; with directive, the word after a leading '#' ("if",
    // "elif", "else" ... of a preprocessor line), none when the line is no directive.
    internal sealed class PatternMatcher
    {
        internal bool g(string text, out Span span, bool directive, int start, int maxLength)
        {
            span = new Span();
            int i = start;
            while (i < text.Length && char.IsWhiteSpace(text[i]))
                i++;
            if (directive)
            {
                if (i >= text.Length || text[i] != '#')
                    return false;
                for (i++; i < text.Length && (text[i] == ' ' || text[i] == '\t'); i++) { }
            }
            int end = i;
            while (end < text.Length && end - i < maxLength && (char.IsLetterOrDigit(text[end]) || text[end] == '_'))
                end++;
            span = Span.FromBounds(i, end);
            return end > i;
        }
    }
}
