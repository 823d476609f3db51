/*
 * Holds the drawing settings for one kind of link marker: shape, fill and stroke brushes, a Size
 * used as corner radii, and a stroke thickness. CreateVisual turns those settings into a WPF
 * element sized to a given line size. Box draws a rounded, outlined rectangle over the whole size,
 * Line draws a horizontal stroke near the bottom, and Strip draws a 3-pixel band filled with a
 * tiled zigzag brush drawn in the stroke brush. The zigzag brush is built once, frozen and cached,
 * and setting a different stroke brush discards it so the next Strip is rebuilt in the new color.
 */
#region Using Directives

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;

#endregion

namespace DradaVia.SourceLinks
{
    internal class LinkMarkerStyle
    {
        /// <summary>
        /// Cached zigzag brush from CreatePatternBrush; null means it has to be rebuilt, which
        /// SetStrokeBrush forces whenever the stroke brush instance changes.
        /// </summary>
        private Brush FPatternBrush;
        private Brush FStrokeBrush;
        private MarkerShape FShape;
        private Brush FFillBrush;
        /// <summary>
        /// Read only by the Box shape, as RadiusX (Width) and RadiusY (Height) of the rectangle's
        /// corners; the constructor's empty Size gives square corners.
        /// </summary>
        private Size FSize;
        private double FStrokeThickness;

        /// <summary>
        /// Defaults are a Box with no brushes, zero corner radii and a stroke thickness of 1, so
        /// nothing is painted until brushes are assigned.
        /// </summary>
        public LinkMarkerStyle()
        {
            SetShape(MarkerShape.Box);
            SetFillBrush(null);
            SetStrokeBrush(null);
            SetSize(new Size());
            SetStrokeThickness(1);
        }

        public enum MarkerShape
        {
            Box = 0,
            Line = 1,
            Strip = 2,
        }

        public MarkerShape GetShape()
        {
            return FShape;
        }

        public void SetShape(MarkerShape value)
        {
            FShape = value;
        }

        public Brush GetFillBrush()
        {
            return FFillBrush;
        }

        public void SetFillBrush(Brush value)
        {
            FFillBrush = value;
        }

        public Brush GetStrokeBrush()
        {
            return FStrokeBrush;
        }

        public void SetStrokeBrush(Brush value)
        {
            // Brushes are compared by reference, so passing the same instance keeps the cached
            // pattern, while a different instance drops it, even if it has the same color.
            if (FStrokeBrush != value)
            {
                FStrokeBrush = value;
                FPatternBrush = null;
            }
        }

        public Size GetSize()
        {
            return FSize;
        }

        public void SetSize(Size value)
        {
            FSize = value;
        }

        public double GetStrokeThickness()
        {
            return FStrokeThickness;
        }

        public void SetStrokeThickness(double value)
        {
            FStrokeThickness = value;
        }

        /// <summary>
        /// Returns the cached brush when present. Otherwise it strokes the path (0,0) to (1.5,-1.5)
        /// to (4.5,1.5) to (6,0), one wave 6 units wide, and tiles it through a 6 by 4.3 absolute
        /// viewport starting at y -0.6, so the wave repeats every 6 device-independent pixels
        /// without being stretched.
        /// </summary>
        public Brush CreatePatternBrush()
        {
            if (FPatternBrush != null) return FPatternBrush;
            Pen p = new Pen()
            {
                Brush = GetStrokeBrush(),
                EndLineCap = PenLineCap.Square,
                LineJoin = PenLineJoin.Round,
                MiterLimit = 10,
                StartLineCap = PenLineCap.Square,
                Thickness = 0.8
            };
            GeometryDrawing drawing = new GeometryDrawing()
            {
                Geometry = Geometry.Parse("M0,0 L1.5,-1.5 4.5,1.5 6,0"),
                Pen = p
            };
            DrawingBrush result = new DrawingBrush()
            {
                Stretch = Stretch.None,
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, -0.6, 6, 4.3),
                ViewportUnits = BrushMappingMode.Absolute,
                Drawing = drawing
            };
            // Freezing makes the pen, drawing and brush immutable, so the one cached brush can be
            // shared by every Strip element that uses it.
            p.Freeze();
            drawing.Freeze();
            result.Freeze();
            FPatternBrush = result;
            return FPatternBrush;
        }

        public UIElement CreateVisual(Size lineSize)
        {
            switch (GetShape()) {
                case MarkerShape.Line:
                    // The line is drawn GetStrokeThickness() above the bottom and shifted 1 to the
                    // right; with thickness 1 and a height of 15, both ends sit at Y 14 and X runs
                    // from 1 to width + 1.
                    return new Line()
                    {
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        X1 = 1,
                        Y1 = lineSize.Height - GetStrokeThickness(),
                        X2 = lineSize.Width + 1,
                        Y2 = lineSize.Height - GetStrokeThickness(),
                        Stroke = GetStrokeBrush()
                    };
                case MarkerShape.Strip:
                    // The top margin of Height - 2 combined with a fixed height of 3 makes the
                    // strip overhang the bottom edge by 1 pixel.
                    return new Rectangle()
                    {
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Width = lineSize.Width,
                        Height = 3,
                        Margin = new Thickness(1, lineSize.Height - 2, 0, 0),
                        Fill = CreatePatternBrush()
                    };
            }
            // Box, and any shape value not matched above, falls through to a rectangle that covers
            // the full size and uses the corner radii from GetSize().
            return new Rectangle()
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Width = lineSize.Width,
                Height = lineSize.Height,
                Fill = GetFillBrush(),
                Stroke = GetStrokeBrush(),
                StrokeThickness = GetStrokeThickness(),
                RadiusX = GetSize().Width,
                RadiusY = GetSize().Height
            };
        }
    }
}
