/*
 * Draws quick-fix adornments for one formatted editor line into an adornment layer, as squiggles
 * or as solid or dotted underlines. RenderAdornmentBounds normalises the incoming text bounds
 * through TextBoundNormalizer, adds an end-of-line area when requested, and hands each batch to
 * RenderEachAdornment. That method draws only the parts the difference helper returns against
 * _renderedBounds, then stores the union back, so the recorded set grows with every call on one
 * instance. GetSquiggleStyle builds the tiled wave fill that QuickFixAdornmentGraphicsCache stores
 * and the squiggle rectangles use. Every shape is tied to the line's extent and identity tag.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TelvoVan.VaCodeInspections.Adornments
{
    internal sealed class QuickFixAdornmentRenderer
    {
        #region Private fields

        /// <summary>
        /// Subtracted from a squiggle's width when it ends at or before the line's TextRight, so
        /// neighbouring squiggles stay apart: a width of 10 becomes 8.
        /// </summary>
        private const double AdornmentGap = 2.0;
        private readonly ITextViewLine _textLine;
        private readonly IAdornmentLayer _adornmentLayer;
        /// <summary>
        /// Replaced, not mutated, after each batch with the union of what was just drawn and what
        /// was drawn before.
        /// </summary>
        private List<TextBounds> _renderedBounds = new List<TextBounds>();

        #endregion

        #region Constructor

        public QuickFixAdornmentRenderer(IAdornmentLayer adornmentLayer, ITextViewLine textLine)
        {
            _adornmentLayer = adornmentLayer;
            _textLine = textLine;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The squiggle flag is passed by reference to the normaliser, which may change it before
        /// the end-of-line check reads it.
        /// </summary>
        public void RenderAdornmentBounds(QuickFixDisplayAttributes displayAttributes, bool shouldDrawEndOfLineSquiggle,
            List<TextBounds> bounds, Brush brush, Style style)
        {
            // With no bounds, normalisation is skipped, but an end-of-line squiggle can still be
            // drawn.
            if (bounds.Count > 0)
            {
                List<TextBounds> normalizedBounds = TextBoundNormalizer.GetNormalizedTextBounds(_textLine,
                    ref shouldDrawEndOfLineSquiggle, bounds);
                RenderEachAdornment(displayAttributes, brush, style, normalizedBounds);
            }

            if (shouldDrawEndOfLineSquiggle)
            {
                // Covers the space after the last character, from TextRight across EndOfLineWidth,
                // with the line's own vertical metrics.
                var eolBounds = new List<TextBounds>(1)
                {
                    new TextBounds(_textLine.TextRight, _textLine.Top, _textLine.EndOfLineWidth, _textLine.Height,
                        _textLine.TextTop, _textLine.TextHeight)
                };
                // Goes through the same difference step, so an area already drawn is not drawn
                // again.
                RenderEachAdornment(displayAttributes, brush, style, eolBounds);
            }
        }

        /// <summary>
        /// Returns a style that fills a Shape with a repeating zig-zag drawn in the given brush;
        /// every piece is frozen before use.
        /// </summary>
        public static Style GetSquiggleStyle(Brush brush)
        {
            Pen pen = new Pen
            {
                Brush = brush,
                EndLineCap = PenLineCap.Square,
                LineJoin = PenLineJoin.Round,
                MiterLimit = 10.0,
                StartLineCap = PenLineCap.Square,
                Thickness = 0.8
            };
            pen.Freeze();

            // One wave period runs from x 0 to 6; the viewport below is also 6 wide, so tiled
            // periods join end to end.
            Geometry geometry = Geometry.Parse("M0,0 L1.5,-1.5 4.5,1.5 6,0");
            // Aliased edges keep the thin stroke from being blurred by anti-aliasing.
            RenderOptions.SetEdgeMode(geometry, EdgeMode.Aliased);
            geometry.Freeze();

            var drawing = new GeometryDrawing {Geometry = geometry, Pen = pen};
            drawing.Freeze();

            var drawingBrush = new DrawingBrush
            {
                Stretch = Stretch.None,
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, -0.6, 6, 4.3),
                ViewportUnits = BrushMappingMode.Absolute,
                Drawing = drawing
            };

            drawingBrush.Freeze();

            // Setting Shape.FillProperty lets the style apply to the Rectangle that
            // AddSquiggleAdornment creates.
            var setter = new Setter {Property = Shape.FillProperty, Value = drawingBrush};
            var style = new Style {Setters = {setter}};

            return style;
        }

        #endregion

        #region Private methods

        private void RenderEachAdornment(QuickFixDisplayAttributes displayAttributes, Brush brush,
            Style style, List<TextBounds> normalizedBounds)
        {
            List<TextBounds> nonRenderedBounds =
                TextBoundNormalizer.GetNormalizedTextBoundsDifference(normalizedBounds, _renderedBounds);

            // Only the bounds not yet drawn are visited; the brush and style are the same for all
            // of them.
            foreach (TextBounds textBounds in nonRenderedBounds)
            {
                switch (displayAttributes.VisualStyle)
                {
                    // Skipped bounds are still added to _renderedBounds by the union below.
                    case QuickFixVisualStyle.None:
                        // Nothing has to be rendered.
                        continue;

                    case QuickFixVisualStyle.Squiggle:
                        AddSquiggleAdornment(_textLine, textBounds, brush, style);
                        continue;

                    case QuickFixVisualStyle.ShortUnderline:
                    case QuickFixVisualStyle.Underline:
                        // Underline and ShortUnderline are treated the same here; IsDotted alone
                        // picks the line kind.
                        if (displayAttributes.IsDotted)
                        {
                            AddDottedUnderlineAdornment(_textLine, textBounds, brush, style);
                        }
                        else
                        {
                            AddSolidUnderlineAdornment(_textLine, textBounds, brush, style);
                        }
                        break;

                    case QuickFixVisualStyle.Dimmed:
                    default:
                        // Throwing mid-loop leaves shapes already added in the layer and leaves
                        // _renderedBounds unchanged.
                        throw new ArgumentOutOfRangeException();
                }
            }

            _renderedBounds = TextBoundNormalizer.GetNormalizedTextBoundsUnion(nonRenderedBounds, _renderedBounds);
        }

        private void AddSolidUnderlineAdornment(ITextViewLine formattedLine, TextBounds textBounds, Brush brush,
            Style style)
        {
            // The line sits one unit above the bottom of the bounds: Top 100 and Height 16 give y
            // 115.
            var line = new Line
            {
                X1 = textBounds.Left,
                X2 = textBounds.Right,
                Y1 = textBounds.Top + textBounds.Height - 1,
                Y2 = textBounds.Top + textBounds.Height - 1,
                Stroke = brush,
                SnapsToDevicePixels = true
            };

            RenderOptions.SetEdgeMode(line, EdgeMode.Aliased);
            _adornmentLayer.AddAdornment(formattedLine.Extent, formattedLine.IdentityTag, line);
        }

        private void AddDottedUnderlineAdornment(ITextViewLine formattedLine, TextBounds textBounds, Brush brush, Style style)
        {
            // Inset one unit at each end and drawn two units above the bottom, in dashes two units
            // on and two off.
            var line = new Line
            {
                X1 = textBounds.Left + 1,
                X2 = textBounds.Right - 1,
                Y1 = textBounds.Top + textBounds.Height - 2,
                Y2 = textBounds.Top + textBounds.Height - 2,
                StrokeDashArray = new DoubleCollection(new double[] {2, 2}),
                Stroke = brush,
                SnapsToDevicePixels = true
            };

            RenderOptions.SetEdgeMode(line, EdgeMode.Aliased);
            _adornmentLayer.AddAdornment(formattedLine.Extent, formattedLine.IdentityTag, line);
        }


        private void AddSquiggleAdornment(ITextViewLine formattedLine, TextBounds textBounds, Brush brush, Style style)
        {
            // The squiggle hangs from TextBottom rather than from the full line bounds.
            double adjustedLeft = textBounds.Left;
            double top = textBounds.TextBottom;
            double width = textBounds.Width;

            if (width <= 0)
                return;

            // leave a gap between this adornment and last adornment otherwise they merge together
            if ((adjustedLeft + width) <= formattedLine.TextRight)
                width -= AdornmentGap;

            // The gap can consume a narrow range: a width of 1.5 becomes -0.5 and nothing is
            // drawn.
            if (width <= 0)
                return;

            // Three units tall, shifted one unit right and starting two units above the text
            // bottom; the fill comes from the squiggle style.
            var rect = new Rectangle
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Width = width,
                Height = 3,
                Style = style,
                Margin = new Thickness(adjustedLeft + 1, top - 2, 0, 0)
            };

            _adornmentLayer.AddAdornment(formattedLine.Extent, formattedLine.IdentityTag, rect);
        }

        #endregion
    }
}
