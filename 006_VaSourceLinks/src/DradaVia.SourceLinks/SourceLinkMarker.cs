/*
 * Holds the brushes, style, corner radius and stroke thickness for one kind of link marker, and
 * builds a WPF element sized to the text it marks. CreateVisual picks the shape from the style.
 * The squiggle style uses a tiled pattern brush that is cached until the stroke brush changes.
 */
namespace DradaVia.SourceLinks
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Media;
	using System.Windows.Shapes;

	/// <summary>
	/// Represents how to draw the text highlight or surround box for my tags.
	/// </summary>
	internal class SourceLinkMarker
	{
		private Brush _fill;
		private Brush _stroke;
		private MarkerStyle _style;
		/// <summary>
		/// Cached squiggle brush built from _stroke. It is reset to null whenever the stroke
		/// changes.
		/// </summary>
		private Brush _patternBrush;
		private Size _cornerRadius;
		private double _strokeThickness;

		public SourceLinkMarker()
		{
			SetStyle(MarkerStyle.Box);
			SetStroke(null);
			SetFill(null);
			SetCornerRadius(new Size());
			SetStrokeThickness(1);
		}

		public MarkerStyle GetStyle()
		{
			return _style;
		}

		public void SetStyle(MarkerStyle value)
		{
			_style = value;
		}

		public Brush GetFill()
		{
			return _fill;
		}

		public void SetFill(Brush value)
		{
			_fill = value;
		}

		public Brush GetStroke()
		{
			return _stroke;
		}

		public void SetStroke(Brush value)
		{
			// Compares by reference, so setting the same brush again keeps the cached pattern.
			if (_stroke != value)
			{
				_stroke = value;
				_patternBrush = null;
			}
		}

		public Size GetCornerRadius()
		{
			return _cornerRadius;
		}

		public void SetCornerRadius(Size value)
		{
			_cornerRadius = value;
		}

		public double GetStrokeThickness()
		{
			return _strokeThickness;
		}

		public void SetStrokeThickness(double value)
		{
			_strokeThickness = value;
		}


		/// <summary>
		/// Builds one zigzag tile 6 units wide, drawn with the current stroke brush, and repeats it
		/// along the fill. The viewport width matches the path width so the tiles join end to end.
		/// Everything is frozen and cached until SetStroke receives a different brush.
		/// </summary>
		public Brush GetPatternBrush()
		{
			if (null != _patternBrush) return _patternBrush;

			Pen p = new Pen
			{
				Brush = GetStroke(),
				EndLineCap = PenLineCap.Square,
				LineJoin = PenLineJoin.Round,
				MiterLimit = 10,
				StartLineCap = PenLineCap.Square,
				Thickness = 0.8
			};
			var geo = new GeometryDrawing { Geometry = Geometry.Parse("M0,0 L1.5,-1.5 4.5,1.5 6,0"), Pen = p };
			var drawingBrush = new DrawingBrush
			{
				Stretch = Stretch.None,
				TileMode = TileMode.Tile,
				Viewport = new Rect(0, -0.6, 6, 4.3),
				ViewportUnits = BrushMappingMode.Absolute,
				Drawing = geo
			};

			p.Freeze();
			geo.Freeze();
			drawingBrush.Freeze();
			_patternBrush = drawingBrush;
			return _patternBrush;
		}

		/// <summary>
		/// For Line, a 30 by 16 text size with thickness 1 gives a stroke from (1, 15) to (31, 15).
		/// Squiggle is a 3-pixel strip whose top sits 2 pixels above the text bottom, shifted 1
		/// pixel right. Box and unknown styles build the same rectangle.
		/// </summary>
		public UIElement CreateVisual(Size textSize)
		{
			switch (GetStyle())
			{
				case MarkerStyle.Line:
					return new Line()
					{
						HorizontalAlignment = HorizontalAlignment.Left,
						VerticalAlignment = VerticalAlignment.Top,
						X1 = 1,
						Y1 = textSize.Height - GetStrokeThickness(),
						X2 = textSize.Width + 1,
						Y2 = textSize.Height - GetStrokeThickness(),
						Stroke = GetStroke()
					};
				case MarkerStyle.Squiggle:
					return new Rectangle()
					{
						HorizontalAlignment = HorizontalAlignment.Left,
						VerticalAlignment = VerticalAlignment.Top,
						Width = textSize.Width,
						Height = 3,
						Margin = new Thickness(1, textSize.Height - 2, 0, 0),
						Fill = GetPatternBrush()
					};
				case MarkerStyle.Box:
					return new Rectangle()
					{
						HorizontalAlignment = HorizontalAlignment.Left,
						VerticalAlignment = VerticalAlignment.Top,
						Width = textSize.Width,
						Height = textSize.Height,
						Fill = GetFill(),
						Stroke = GetStroke(),
						StrokeThickness = this.GetStrokeThickness(),
						RadiusX = GetCornerRadius().Width,
						RadiusY = GetCornerRadius().Height
					};
				default:
					return new Rectangle()
					{
						HorizontalAlignment = HorizontalAlignment.Left,
						VerticalAlignment = VerticalAlignment.Top,
						Width = textSize.Width,
						Height = textSize.Height,
						Fill = GetFill(),
						Stroke = GetStroke(),
						StrokeThickness = this.GetStrokeThickness(),
						RadiusX = GetCornerRadius().Width,
						RadiusY = GetCornerRadius().Height
					};
			}
		}

		/// <summary>
		/// Box is 0, the default value of this enum.
		/// </summary>
		public enum MarkerStyle
		{
			Box = 0,
			Line = 1,
			Squiggle = 2
		}
	}

}
