// Stand-in for ICSharpCode.AvalonEdit.Rendering (AvalonEdit's TextView): positions come from the TextArea box,
// background renderers are painted under it. Line transformers are kept but not painted (plain renderer stand-in).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Rendering
{
	public enum KnownLayer { Background, Selection, Text, Caret }
	public enum VisualYPosition { LineTop, TextTop, LineBottom, TextBottom, TextMiddle, Baseline, LineMiddle }

	public interface IBackgroundRenderer
	{
		KnownLayer Layer { get; }
		void Draw(TextView textView, DrawingContext drawingContext);
	}

	public interface ITextRunConstructionContext
	{
		TextDocument Document { get; }
		TextView TextView { get; }
	}

	public interface IVisualLineTransformer { }

	public class VisualLineElementTextRunProperties
	{
		public Typeface Typeface { get; private set; }
		public void SetTypeface(Typeface typeface) => Typeface = typeface;
		public void SetForegroundBrush(Brush brush) { }
	}

	public class VisualLineElement
	{
		public VisualLineElementTextRunProperties TextRunProperties { get; } = new VisualLineElementTextRunProperties();
	}

	public abstract class DocumentColorizingTransformer : IVisualLineTransformer
	{
		protected ITextRunConstructionContext CurrentContext { get; private set; }
		protected abstract void ColorizeLine(DocumentLine line);
		protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action) { }
	}

	public class VisualLine
	{
		public double VisualTop { get; internal set; }
		public double Height { get; internal set; }
	}

	public class TextView : FrameworkElement
	{
		readonly TextEditor editor;
		readonly TextArea area;

		internal TextView(TextEditor editor, TextArea area)
		{
			this.editor = editor;
			this.area = area;
			area.TextView = this;
			AddVisualChild(area);
			area.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s, e) => InvalidateVisual()));
		}

		protected override int VisualChildrenCount => 1;
		protected override Visual GetVisualChild(int index) => area;
		protected override Size MeasureOverride(Size availableSize) { area.Measure(availableSize); return area.DesiredSize; }
		protected override Size ArrangeOverride(Size finalSize) { area.Arrange(new Rect(finalSize)); return finalSize; }

		public TextDocument Document => editor.Document;
		public IList<IVisualLineTransformer> LineTransformers { get; } = new ObservableCollection<IVisualLineTransformer>();
		public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new ObservableCollection<IBackgroundRenderer>();
		public Brush LinkTextForegroundBrush { get; set; }
		public Brush NonPrintableCharacterBrush { get; set; }
		public Pen ColumnRulerPen { get; set; }
		public Vector ScrollOffset => new Vector(area.HorizontalOffset, area.VerticalOffset);

		public void Redraw() => InvalidateVisual();
		public void Redraw(int offset, int length) => InvalidateVisual();

		protected override void OnRender(DrawingContext dc)
		{
			if (editor.Background != null)
				dc.DrawRectangle(editor.Background, null, new Rect(RenderSize));
			if (Document == null)
				return;
			foreach (var r in BackgroundRenderers)
				r.Draw(this, dc);
		}

		/// <summary>Rect of the character at offset, in view (not scrolled) coordinates.</summary>
		internal Rect CharRect(int offset)
		{
			var r = area.GetRectFromCharacterIndex(offset);
			if (r.IsEmpty)
				return r;
			return new Rect(area.TranslatePoint(r.TopLeft, this), r.Size);
		}

		public Func<Rect, Rect> GetRectPixelAligner()
		{
			var source = PresentationSource.FromVisual(this);
			if (source?.CompositionTarget == null)
				return null;
			var m = source.CompositionTarget.TransformToDevice;
			return r => new Rect(Math.Round(r.X * m.M11) / m.M11, Math.Round(r.Y * m.M22) / m.M22,
				Math.Round(r.Width * m.M11) / m.M11, Math.Round(r.Height * m.M22) / m.M22);
		}

		public TextViewPosition? GetPosition(Point visualPosition)
		{
			if (Document == null)
				return null;
			var p = TranslatePoint(visualPosition - ScrollOffset, area);
			int offset = area.GetCharacterIndexFromPoint(p, true);
			return offset < 0 ? (TextViewPosition?)null : new TextViewPosition(Document.GetLocation(offset));
		}

		public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPositionMode)
		{
			var r = CharRect(Document.GetOffset(position.Location));
			if (r.IsEmpty)
				return new Point();
			double y = yPositionMode == VisualYPosition.LineBottom || yPositionMode == VisualYPosition.TextBottom ? r.Bottom
				: yPositionMode == VisualYPosition.LineMiddle || yPositionMode == VisualYPosition.TextMiddle ? r.Top + r.Height / 2 : r.Top;
			return new Point(r.Left, y) + ScrollOffset;
		}

		public VisualLine GetOrConstructVisualLine(DocumentLine documentLine)
		{
			var r = CharRect(documentLine.Offset);
			return r.IsEmpty ? null : new VisualLine { VisualTop = r.Top + ScrollOffset.Y, Height = r.Height };
		}

		public double GetVisualTopByDocumentLine(int line) => GetOrConstructVisualLine(Document.GetLineByNumber(line))?.VisualTop ?? 0;

		public bool VisualLinesValid => Document != null && IsArrangeValid && area.GetFirstVisibleLineIndex() >= 0;

		public ReadOnlyCollection<VisualLine> VisualLines
		{
			get
			{
				var list = new List<VisualLine>();
				int first = area.GetFirstVisibleLineIndex(), last = area.GetLastVisibleLineIndex();
				for (int i = first; i >= 0 && i <= last; i++)
				{
					var l = GetOrConstructVisualLine(Document.GetLineByOffset(area.GetCharacterIndexFromLineIndex(i)));
					if (l != null)
						list.Add(l);
				}
				return list.AsReadOnly();
			}
		}
	}

	public static class BackgroundGeometryBuilder
	{
		/// <summary>One rect per line the segment covers, in view coordinates.</summary>
		public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment, bool extendToFullWidthAtLineEnd = false)
		{
			var doc = textView.Document;
			int start = segment.Offset, end = Math.Min(segment.EndOffset, doc.TextLength);
			while (start <= end)
			{
				var line = doc.GetLineByOffset(start);
				int lineEnd = Math.Min(end, line.EndOffset);
				Rect a = textView.CharRect(start), b = textView.CharRect(lineEnd);
				if (!a.IsEmpty && !b.IsEmpty)
				{
					double right = extendToFullWidthAtLineEnd && lineEnd == line.EndOffset && lineEnd < end ? textView.ActualWidth : Math.Max(a.Left, b.Left);
					yield return new Rect(new Point(a.Left, a.Top), new Point(right, a.Bottom));
				}
				if (lineEnd >= end || line.DelimiterLength == 0)
					break;
				start = line.EndOffset + line.DelimiterLength;
			}
		}
	}
}
