/*
 * Draws quick-fix adornments for one formatted text line into an editor adornment layer, as
 * squiggles, solid underlines or dotted underlines. RenderAdornmentBounds merges the caller's
 * bounds through TextBoundNormalizer, then RenderEachAdornment draws only the parts not yet in
 * _renderedBounds and adds them to it, so repeated calls on one renderer do not stack the same
 * adornment twice. Every shape is added against the line's Extent and IdentityTag.
 * GetSquiggleStyle builds the tiled zig-zag fill that squiggle rectangles use.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;

namespace TelvoVan.VaCodeInspections.Adornments {
    internal sealed class QuickFixAdornmentRenderer {
        private const double AdornmentGap = 2.0;
        private readonly IAdornmentLayer _adornmentLayer;
        private readonly ITextViewLine _textLine;
        /// <summary>
        /// Sorted, merged spans already drawn on this line; it grows with each RenderEachAdornment
        /// call.
        /// </summary>
        private List<TextBounds> _renderedBounds = new List<TextBounds>();

        public QuickFixAdornmentRenderer(IAdornmentLayer adornmentLayer, ITextViewLine textLine) {
            _adornmentLayer = adornmentLayer;
            _textLine = textLine;
        }

        public void RenderAdornmentBounds(
            QuickFixDisplayAttributes displayAttributes,
            bool shouldDrawEndOfLineSquiggle,
            List<TextBounds> bounds,
            Brush brush,
            Style style) {
            // Normalizing reads the first bound, so an empty list skips it; the end-of-line
            // squiggle can still be drawn below.
            if (bounds.Count > 0) {
                // May clear shouldDrawEndOfLineSquiggle when the last merged span reaches
                // TextRight, having already stretched that span over the end-of-line width.
                List<TextBounds> any = TextBoundNormalizer.GetNormalizedTextBounds(_textLine, ref shouldDrawEndOfLineSquiggle, bounds);
                RenderEachAdornment(displayAttributes, brush, style, any);
            }
            if (!shouldDrawEndOfLineSquiggle)
                return;
            // A single bound covering the end-of-line area, from TextRight across EndOfLineWidth,
            // diffed against drawn spans like any other.
            List<TextBounds> textBoundsList = new List<TextBounds>(1) {
                new TextBounds(_textLine.TextRight, _textLine.Top, _textLine.EndOfLineWidth, _textLine.Height, _textLine.TextTop, _textLine.TextHeight)
            };
            RenderEachAdornment(displayAttributes, brush, style, textBoundsList);
        }

        /// <summary>
        /// Returns a style whose Fill is a tiled zig-zag; every WPF object in it is frozen so the
        /// style can be shared.
        /// </summary>
        public static Style GetSquiggleStyle(Brush brush) {
            Pen pen = new Pen {
                Brush = brush,
                EndLineCap = PenLineCap.Square,
                LineJoin = PenLineJoin.Round,
                MiterLimit = 10.0,
                StartLineCap = PenLineCap.Square,
                Thickness = 0.8
            };
            pen.Freeze();
            // The path spans x from 0 to 6, matching the 6-unit-wide viewport, so the tiles join
            // into one continuous zig-zag.
            Geometry geometry = Geometry.Parse("M0,0 L1.5,-1.5 4.5,1.5 6,0");
            RenderOptions.SetEdgeMode(geometry, EdgeMode.Aliased);
            geometry.Freeze();
            GeometryDrawing geometryDrawing = new GeometryDrawing {
                Geometry = geometry,
                Pen = pen
            };
            geometryDrawing.Freeze();
            DrawingBrush drawingBrush = new DrawingBrush {
                Stretch = Stretch.None,
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, -0.6, 6, 4.3),
                ViewportUnits = BrushMappingMode.Absolute,
                Drawing = geometryDrawing
            };
            drawingBrush.Freeze();
            Setter setter = new Setter {
                Property = Shape.FillProperty,
                Value = drawingBrush
            };
            return new Style {
                Setters = {
                    setter
                }
            };
        }

        private void RenderEachAdornment(
            QuickFixDisplayAttributes displayAttributes,
            Brush brush,
            Style style,
            List<TextBounds> normalizedBounds) {
            // Only the parts of the new bounds not already drawn are rendered.
            List<TextBounds> normalizedBoundsDifference = TextBoundNormalizer.GetNormalizedTextBoundsDifference(normalizedBounds, _renderedBounds);
            foreach (TextBounds textBounds in normalizedBoundsDifference) {
                switch (displayAttributes.VisualStyle) {
                    case QuickFixVisualStyle.Squiggle:
                    AddSquiggleAdornment(_textLine, textBounds, brush, style);
                    continue;
                    case QuickFixVisualStyle.Underline:
                    case QuickFixVisualStyle.ShortUnderline:
                    if (displayAttributes.IsDotted) {
                        AddDottedUnderlineAdornment(_textLine, textBounds, brush, style);
                        continue;
                    } else {
                        AddSolidUnderlineAdornment(_textLine, textBounds, brush, style);
                        continue;
                    }
                    // None draws nothing, but its spans still join _renderedBounds; Dimmed and
                    // unknown styles throw before _renderedBounds changes.
                    case QuickFixVisualStyle.Dimmed:
                    default:
                    throw new ArgumentOutOfRangeException();
                    case QuickFixVisualStyle.None:
                    continue;
                }
            }
            _renderedBounds = TextBoundNormalizer.GetNormalizedTextBoundsUnion(normalizedBoundsDifference, _renderedBounds);
        }

        private void AddSolidUnderlineAdornment(
            ITextViewLine formattedLine,
            TextBounds textBounds,
            Brush brush,
            Style style) {
            // One unit above the bound's bottom; for example, Top 10 and Height 16 give y = 25.
            double d = textBounds.Top + textBounds.Height - 1.0;
            Line line = new Line {
                X1 = textBounds.Left,
                X2 = textBounds.Right,
                Y1 = d,
                Y2 = d,
                Stroke = brush,
                SnapsToDevicePixels = true
            };
            // Aliased edges with pixel snapping keep the one-pixel line sharp.
            RenderOptions.SetEdgeMode(line, EdgeMode.Aliased);
            this._adornmentLayer.AddAdornment(
                    formattedLine.Extent,
                    formattedLine.IdentityTag,
                    line);
        }

        private void AddDottedUnderlineAdornment(
            ITextViewLine formattedLine,
            TextBounds textBounds,
            Brush brush,
            Style style) {
            // Two units above the bottom and inset one unit at each end; the dash array 2,2 gives
            // equal dashes and gaps, measured in stroke-thickness units.
            double d = textBounds.Top + textBounds.Height - 2.0;
            Line line = new Line {
                X1 = textBounds.Left + 1.0,
                X2 = textBounds.Right - 1.0,
                Y1 = d,
                Y2 = d,
                StrokeDashArray = new DoubleCollection { 2, 2 },
                Stroke = brush,
                SnapsToDevicePixels = true
            };
            RenderOptions.SetEdgeMode(line, EdgeMode.Aliased);
            this._adornmentLayer.AddAdornment(
                    formattedLine.Extent,
                    formattedLine.IdentityTag,
                    line);
        }

        private void AddSquiggleAdornment(
            ITextViewLine formattedLine,
            TextBounds textBounds,
            Brush brush,
            Style style) {
            // Zero-width bounds are skipped, both before and after trimming.
            double left = textBounds.Left;
            double textBottom = textBounds.TextBottom;
            double width = textBounds.Width;
            if (width <= 0.0)
                return;
            // A span that ends within the text is shortened by 2 to leave a gap: Left 40, Width 30
            // and TextRight 100 draw from 41 to 69. A span that reaches into the end-of-line area
            // keeps its full width.
            if (left + width <= formattedLine.TextRight)
                width -= 2.0;
            if (width <= 0.0)
                return;
            // A 3-unit-tall rectangle whose top sits 2 above the text bottom, filled by the
            // squiggle style's tiled brush.
            Rectangle rectangle = new Rectangle {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Width = width,
                Height = 3.0,
                Style = style,
                Margin = new Thickness(left + 1.0, textBottom - 2.0, 0.0, 0.0)
            };
            this._adornmentLayer.AddAdornment(
                    formattedLine.Extent,
                    formattedLine.IdentityTag,
                    rectangle);
        }
    }
}
