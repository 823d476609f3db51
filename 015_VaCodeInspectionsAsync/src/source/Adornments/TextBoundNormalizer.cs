using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Formatting;

namespace TelvoVan.VaCodeInspections.Adornments
{
    internal static class TextBoundNormalizer
    {
        #region Private Fields

        private const double Overlap = 0.2;

        #endregion

        #region Public methods

        public static List<TextBounds> GetNormalizedTextBounds(ITextViewLine textLine, 
            ref bool needToRenderEndOfLineSquiggle, List<TextBounds> nonNormalizedBounds)
        {
            var normalizedBounds = new List<TextBounds>(nonNormalizedBounds.Count);

            // Sort all the spans by their left values
            nonNormalizedBounds.Sort((tb1, tb2) => tb1.Left.CompareTo(tb2.Left));

            double left = nonNormalizedBounds[0].Left - Overlap;
            double right = nonNormalizedBounds[0].Right + Overlap;

            for (int i = 1; i < nonNormalizedBounds.Count; i++)
            {
                double nextLeft = nonNormalizedBounds[i].Left - Overlap;
                double nextRight = nonNormalizedBounds[i].Right + Overlap;

                if (nextLeft > right)
                {
                    // By the definition of TextBounds and the way that we actually create tagged spans in the error
                    // service, the tagged span should be contained in one line. However, if the span crosses line
                    // boundaries, we wouldn't use ITextViewLine.Extent as the tagged span. It should use at most
                    // ITextViewLine.ExtentIncludingLineBreak of the _line.
                    normalizedBounds.Add(new TextBounds(left, textLine.Top, right - left, textLine.Height,
                        textLine.TextTop, textLine.TextHeight));

                    left = nextLeft;
                    right = nextRight;
                    continue;
                }

                right = System.Math.Max(right, nextRight);
            }

            if (needToRenderEndOfLineSquiggle && right >= textLine.TextRight)
            {
                right = textLine.TextRight + textLine.EndOfLineWidth;
                needToRenderEndOfLineSquiggle = false; // reset if extended
            }

            normalizedBounds.Add(new TextBounds(left, textLine.Top, right - left, textLine.Height,
                textLine.TextTop, textLine.TextHeight));

            return normalizedBounds;
        }

        public static List<TextBounds> GetNormalizedTextBoundsUnion(List<TextBounds> set1, List<TextBounds> set2)
        {
            // Do not try to find union if one of the set is empty
            if (set1.Count == 0)
                return set2;

            if (set2.Count == 0)
                return set1;

            var union = new List<TextBounds>();

            int i = 0;
            int j = 0;

            // Keeps track of the current span that we are building
            double left = -1;
            double right = double.MaxValue;

            while ((i < set1.Count) && (j < set2.Count))
            {
                TextBounds tb1 = set1[i];
                TextBounds tb2 = set2[j];

                if (tb1.Left < tb2.Left)
                {
                    UpdateSpanUnion(tb1, union, ref left, ref right);
                    i++;
                }
                else
                {
                    UpdateSpanUnion(tb2, union, ref left, ref right);
                    j++;
                }
            }

            while (i < set1.Count)
            {
                UpdateSpanUnion(set1[i], union, ref left, ref right);
                i++;
            }

            while (j < set2.Count)
            {
                UpdateSpanUnion(set2[j], union, ref left, ref right);
                j++;
            }

            if (right != double.MaxValue)
                union.Add(new TextBounds(left, set1[0].Top, right - left, set1[0].Height, set1[0].TextTop,
                    set1[0].TextHeight));

            return union;
        }

        public static List<TextBounds> GetNormalizedTextBoundsDifference(List<TextBounds> set1, List<TextBounds> set2)
        {
            // Assumes set1 and set2 are normalized

            // Do not try to find difference if one of the set is empty
            if ((set1.Count == 0) || (set2.Count == 0))
                return set1;

            var nonOverlapping = new List<TextBounds>();

            int i = 0;
            int j = 0;

            double left = -1;
            TextBounds tb1;
            TextBounds tb2;
            double adjustedLeft;

            while ((i < set1.Count) && (j < set2.Count))
            {
                tb1 = set1[i];
                tb2 = set2[j];

                if ((tb2.Width == 0) || (tb1.Left >= tb2.Right))
                    j++;
                else if (tb1.Right <= tb2.Left)
                {
                    adjustedLeft = System.Math.Max(left, tb1.Left);
                    nonOverlapping.Add(new TextBounds(adjustedLeft, tb1.Top, tb1.Right - adjustedLeft, tb1.Height,
                        tb1.TextTop, tb1.TextHeight));
                    i++;
                }
                else
                {
                    if (tb1.Left < tb2.Left)
                    {
                        adjustedLeft = System.Math.Max(left, tb1.Left);
                        nonOverlapping.Add(new TextBounds(adjustedLeft, tb1.Top, tb2.Left - adjustedLeft, tb1.Height,
                            tb1.TextTop, tb1.TextHeight));
                    }

                    if (tb1.Right < tb2.Right)
                        i++;
                    else if (tb1.Right == tb2.Right)
                    {
                        i++;
                        j++;
                    }
                    else
                    {
                        left = tb2.Right;
                        j++;
                    }
                }
            }

            while (i < set1.Count)
            {
                tb1 = set1[i++];
                adjustedLeft = System.Math.Max(left, tb1.Left);
                nonOverlapping.Add(new TextBounds(adjustedLeft, tb1.Top, tb1.Right - adjustedLeft, tb1.Height,
                    tb1.TextTop, tb1.TextHeight));
            }

            return nonOverlapping;
        }


        #endregion

        #region Private methods

        private static void UpdateSpanUnion(TextBounds span, List<TextBounds> spans, ref double left,
            ref double right)
        {
            // Case I: the current created span does not overlap with the next span.
            // Add the current created span to the spans and start a new one from the next span.
            if (right < span.Left)
            {
                // We split the span and avoid changing the TextBounds because we did that by hand in the
                // GetNormalizedTextBounds method.
                spans.Add(new TextBounds(left, span.Top, right - left, span.Height, span.TextTop, span.TextHeight));

                left = -1;
                right = double.MaxValue;
            }

            // Case II: the current created span does overlap with the next span
            if (right == double.MaxValue)
            {
                // Handles the beginning of a sequence of overlapping spans and the beginning of a
                // non-overlapping sequence of spans
                left = span.Left;
                right = span.Right;
            }
            else
            {
                // Handles the inside case of a sequence of overlapping spans
                right = System.Math.Max(right, span.Right);
            }
        }
        #endregion
    }
}
