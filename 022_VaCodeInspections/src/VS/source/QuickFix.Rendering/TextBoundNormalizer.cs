/*
 * Does span arithmetic on the horizontal bounds of one text line. GetNormalizedTextBounds sorts
 * and merges raw bounds into non-overlapping spans ordered by Left. GetNormalizedTextBoundsUnion
 * and GetNormalizedTextBoundsDifference expect inputs in that form and return the same form, which
 * the renderer uses to find undrawn parts and to record what it has drawn.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Formatting;

namespace TelvoVan.VaCodeInspections.Adornments {
    internal static class TextBoundNormalizer {
        /// <summary>
        /// Padding added to both sides of each raw bound, which closes gaps of up to 0.4: [10,20]
        /// and [20.3,30] become [9.8,20.2] and [20.1,30.2], which merge to [9.8,30.2].
        /// </summary>
        private const double Overlap = 0.2;

        public static List<TextBounds> GetNormalizedTextBounds(
            ITextViewLine textLine,
            ref bool needToRenderEndOfLineSquiggle,
            List<TextBounds> nonNormalizedBounds) {
            List<TextBounds> textBoundsList = new List<TextBounds>(nonNormalizedBounds.Count);
            // Sorts the caller's list in place; the list must be non-empty because element 0 seeds
            // the current span.
            nonNormalizedBounds.Sort((tb1, tb2) => tb1.Left.CompareTo(tb2.Left));
            double left = nonNormalizedBounds[0].Left - Overlap;
            double right = nonNormalizedBounds[0].Right + Overlap;
            for (int index = 1; index < nonNormalizedBounds.Count; ++index) {
                double nextLeft = nonNormalizedBounds[index].Left - Overlap;
                double nextRight = nonNormalizedBounds[index].Right + Overlap;
                // A gap past the current right edge closes the span; overlapping bounds only
                // extend it.
                if (nextLeft > right) {
                    textBoundsList.Add(new TextBounds(left, textLine.Top, right - left, textLine.Height, textLine.TextTop, textLine.TextHeight));
                    left = nextLeft;
                    right = nextRight;
                } else
                    right = Math.Max(right, nextRight);
            }
            // Only the last, rightmost span is checked; reaching TextRight stretches it over the
            // end-of-line width and clears the flag, so the caller does not draw that area again.
            if (needToRenderEndOfLineSquiggle && right >= textLine.TextRight) {
                right = textLine.TextRight + textLine.EndOfLineWidth;
                needToRenderEndOfLineSquiggle = false;
            }
            textBoundsList.Add(new TextBounds(left, textLine.Top, right - left, textLine.Height, textLine.TextTop, textLine.TextHeight));
            return textBoundsList;
        }

        public static List<TextBounds> GetNormalizedTextBoundsUnion(
            List<TextBounds> set1,
            List<TextBounds> set2) {
            // An empty side returns the other list itself, not a copy.
            if (set1.Count == 0)
                return set2;
            if (set2.Count == 0)
                return set1;
            List<TextBounds> normalizedTextBoundsList = new List<TextBounds>();
            int index1 = 0;
            int index2 = 0;
            // A right value of double.MaxValue marks that no span is open.
            double left = -1.0;
            double right = double.MaxValue;
            while (index1 < set1.Count && index2 < set2.Count) {
                TextBounds span = set1[index1];
                TextBounds textBounds = set2[index2];
                if (span.Left < textBounds.Left) {
                    UpdateSpanUnion(span, normalizedTextBoundsList, ref left, ref right);
                    ++index1;
                } else {
                    UpdateSpanUnion(textBounds, normalizedTextBoundsList, ref left, ref right);
                    ++index2;
                }
            }
            for (; index1 < set1.Count; ++index1)
                UpdateSpanUnion(set1[index1], normalizedTextBoundsList, ref left, ref right);
            for (; index2 < set2.Count; ++index2)
                UpdateSpanUnion(set2[index2], normalizedTextBoundsList, ref left, ref right);
            // Closes the last open span, taking its vertical metrics from set1[0].
            if (right != double.MaxValue) {
                TextBounds textBounds = set1[0];
                normalizedTextBoundsList.Add(new TextBounds(left, textBounds.Top, right - left, textBounds.Height, textBounds.TextTop, textBounds.TextHeight));
            }
            return normalizedTextBoundsList;
        }

        public static List<TextBounds> GetNormalizedTextBoundsDifference(
            List<TextBounds> set1,
            List<TextBounds> set2) {
            // If either side is empty, set1 is returned unchanged.
            if (set1.Count == 0 || set2.Count == 0)
                return set1;
            List<TextBounds> normalizedTextBoundsList = new List<TextBounds>();
            int index1 = 0;
            int index2 = 0;
            // Where the last subtracted span2 ended inside the current span1; the kept remainder
            // of span1 starts no earlier than this.
            double resumeLeft = -1.0;
            do {
                TextBounds span1 = set1[index1];
                TextBounds span2 = set2[index2];
                // A zero-width span2, or one wholly left of span1, removes nothing and is skipped.
                if (span2.Width == 0.0 || span1.Left >= span2.Right)
                    ++index2;
                else if (span1.Right <= span2.Left) {
                    double left = Math.Max(resumeLeft, span1.Left);
                    normalizedTextBoundsList.Add(new TextBounds(left, span1.Top, span1.Right - left, span1.Height, span1.TextTop, span1.TextHeight));
                    ++index1;
                } else {
                    // On overlap, this keeps the piece of span1 before span2. It then drops span1
                    // if span1 ends inside span2, advances both on equal ends, or else resumes
                    // after span2. For example, [0,10] minus [3,5] emits [0,3], sets resumeLeft to
                    // 5, and the tail loop emits [5,10].
                    if (span1.Left < span2.Left) {
                        double left = Math.Max(resumeLeft, span1.Left);
                        normalizedTextBoundsList.Add(new TextBounds(left, span1.Top, span2.Left - left, span1.Height, span1.TextTop, span1.TextHeight));
                    }
                    if (span1.Right < span2.Right) {
                        ++index1;
                        continue;
                    }
                    if (span1.Right == span2.Right) {
                        ++index1;
                        ++index2;
                        continue;
                    }
                    resumeLeft = span2.Right;
                    ++index2;
                }
            } while (index1 < set1.Count && index2 < set2.Count);
            // Once set2 is used up, the remaining set1 spans are kept, and the first is clipped by
            // resumeLeft.
            for (; index1 < set1.Count; ++index1) {
                TextBounds span = set1[index1];
                double left = Math.Max(resumeLeft, span.Left);
                normalizedTextBoundsList.Add(new TextBounds(left, span.Top, span.Right - left, span.Height, span.TextTop, span.TextHeight));
            }
            return normalizedTextBoundsList;
        }

        private static void UpdateSpanUnion(
            TextBounds span,
            List<TextBounds> spans,
            ref double left,
            ref double right) {
            // A span starting strictly past the open right edge closes the open span; touching
            // spans merge, so [0,5] then [5,8] give [0,8].
            if (right < span.Left) {
                spans.Add(new TextBounds(left, span.Top, right - left, span.Height, span.TextTop, span.TextHeight));
                left = -1.0;
                right = double.MaxValue;
            }
            if (right == double.MaxValue) {
                left = span.Left;
                right = span.Right;
            } else
                right = Math.Max(right, span.Right);
        }
    }
}
