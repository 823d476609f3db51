/*
 * Style data for one span of display text: colours, brushes, bold and flag state, and its range.
 */
using System.Windows.Media;
using Microsoft.VisualStudio.Text;

namespace DradaVia.VisualAssist.Classification
{
    internal class ClassifiedSpan
    {
        public Color ForegroundColor;
        public Color BackgroundColor;
        public Brush ForegroundBrush;
        public Brush BackgroundBrush;

        public bool IsBold;
        public bool IsFlagged;
        public Span Span;
        public OptionFlags Flags;

        /// <summary>
        /// Shallow copy, so a clone shares brush objects with the original.
        /// </summary>
        public ClassifiedSpan Clone() => (ClassifiedSpan) MemberwiseClone();
    }
}
