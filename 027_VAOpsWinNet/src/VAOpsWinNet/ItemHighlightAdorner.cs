/*
 * Paints a translucent system-highlight band with a dotted checkerboard border over an element,
 * covering either a target child's own row or the same height just below it. The constructor
 * attaches the adorner to the adorned element's adorner layer at once, so creating one shows it,
 * and Detach takes it off again. On each render it maps the target's position into the adorned
 * element's coordinates, fills the band with the highlight brush, then strokes it with the checker
 * brush sized for the target's display scale.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace VAOpsWinNet
{
    public class ItemHighlightAdorner : Adorner
    {
        /// <summary>
        /// Shared by all instances, built once in the static constructor and frozen.
        /// </summary>
        private static SolidColorBrush hlBrush;
        /// <summary>
        /// Static but replaced by every constructor call, so all instances stroke with the brush
        /// built for the most recently constructed target's display scale.
        /// </summary>
        private static Brush checker;
        private FrameworkElement _target;
        private bool _highlightBelow;
        private AdornerLayer _adornerLayer;

        static ItemHighlightAdorner()
        {
            hlBrush = new SolidColorBrush(SystemColors.HighlightColor);
            hlBrush.Opacity = 0.3;
            hlBrush.Freeze();
        }

        public ItemHighlightAdorner(UIElement adornedElement, FrameworkElement target, bool highlightBelow)
          : base(adornedElement)
        {
            _target = target;
            _highlightBelow = highlightBelow;

            _adornerLayer = AdornerLayer.GetAdornerLayer(AdornedElement);
            _adornerLayer.Add(this);

            checker = CreateCheckerBrush(_target);
            // Lets mouse input pass through the overlay to the element beneath.
            IsHitTestVisible = false;
        }

        /// <summary>
        /// Builds a 2x2 tile whose cells are each one device pixel by dividing one DIP by the
        /// device scale; at 150% scaling M11 is 1.5, so each cell is about 0.667 DIP and the tile
        /// 1.333 DIP. Without a presentation source the scale stays 1.
        /// </summary>
        private static Brush CreateCheckerBrush(Visual referenceVisual)
        {
            double scaleX = 1.0;
            double scaleY = 1.0;
            PresentationSource source = PresentationSource.FromVisual(referenceVisual);
            if (source != null && source.CompositionTarget != null)
            {
                System.Windows.Media.Matrix m = source.CompositionTarget.TransformToDevice;
                scaleX = m.M11;
                scaleY = m.M22;
            }

            double width = 1.0 / scaleX;
            double height = 1.0 / scaleY;
            double viewW = 2.0 * width;
            double viewH = 2.0 * height;

            DrawingGroup drawingGroup = new DrawingGroup();
            using (DrawingContext ctx = drawingGroup.Open())
            {
                // Top-left: black
                ctx.DrawRectangle(Brushes.Black, null, new Rect(0, 0, width, height));
                // Top-right: white
                ctx.DrawRectangle(Brushes.White, null, new Rect(width, 0, width, height));
                // Bottom-left: white
                ctx.DrawRectangle(Brushes.White, null, new Rect(0, height, width, height));
                // Bottom-right: black
                ctx.DrawRectangle(Brushes.Black, null, new Rect(width, height, width, height));
            }

            DrawingBrush checkerBrush = new DrawingBrush(drawingGroup);
            checkerBrush.TileMode = TileMode.Tile;
            checkerBrush.Stretch = Stretch.None;
            // Absolute units with matching viewport and viewbox keep the tile at its exact size
            // whatever rectangle it paints.
            checkerBrush.ViewportUnits = BrushMappingMode.Absolute;
            checkerBrush.ViewboxUnits = BrushMappingMode.Absolute;
            checkerBrush.Viewport = new Rect(0, 0, viewW, viewH);
            checkerBrush.Viewbox = new Rect(0, 0, viewW, viewH);
            checkerBrush.AlignmentX = AlignmentX.Left;
            checkerBrush.AlignmentY = AlignmentY.Top;

            if (checkerBrush.CanFreeze)
                checkerBrush.Freeze();

            return checkerBrush;
        }

        private void DrawFocusRect(DrawingContext dc, Rect rect)
        {
            if (checker == null) return;

            // Shrinks by half the 2-unit pen width so the centered stroke stays inside the band.
            rect.Inflate(-1, -1);
            Pen pen = new Pen(checker, 2.0);
            pen.StartLineCap = PenLineCap.Square;
            pen.EndLineCap = PenLineCap.Square;
            pen.DashCap = PenLineCap.Square;
            pen.LineJoin = PenLineJoin.Miter;
            // Guidelines at half-unit offsets snap the stroke edges to pixel boundaries so the
            // checker pattern is not blurred.
            dc.PushGuidelineSet(new GuidelineSet(
                new[] { rect.Left + 0.5, rect.Right + 0.5 },
                new[] { rect.Top + 0.5, rect.Bottom + 0.5 }));
            dc.DrawRectangle(null, pen, rect);
            dc.Pop();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (_target == null) return;

            Rect rect;
            // A target 20 high whose top maps to y 40 gives a band from 40 to 60, or from 60 to 80
            // when highlighting below.
            if (_highlightBelow)
            {
                Point bottomRight = _target.TransformToAncestor(AdornedElement).Transform(new Point(0, _target.ActualHeight));
                // The band starts at x 0 and spans the adorner's full width, ignoring the target's
                // horizontal position.
                rect = new Rect(new Point(0, bottomRight.Y), new Size(ActualWidth, _target.ActualHeight));
            }
            else
            {
                Point topLeft = _target.TransformToAncestor(AdornedElement).Transform(new Point(0, 0));
                rect = new Rect(new Point(0, topLeft.Y), new Size(ActualWidth, _target.ActualHeight));
            }

            drawingContext.DrawRectangle(hlBrush, null, rect);
            DrawFocusRect(drawingContext, rect);
        }

        /// <summary>
        /// Removes the adorner from the layer it joined in the constructor.
        /// </summary>
        public void Detach()
        {
            _adornerLayer.Remove(this);
        }
    }
}
