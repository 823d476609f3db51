/*
 * TextBox that paints highlight ranges behind its text. UpdateHLRanges builds an HLRender from a
 * search filter and a brush. OnRender then paints the theme background and the highlights itself
 * before the normal text rendering. Changes to text, selection or read-only state queue a redraw
 * so the highlights follow the content.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using VaWPFTheming;
using System.Windows.Media;
using System.Windows;

namespace VASnippetEditor
{
	public class HLTextBox : TextBox
	{
		private HLRender hl_render;
		private Brush tb_bg_brush;

		/// <summary>
		/// Posts the redraw at Render priority instead of invalidating at once, and ignores any
		/// exception it throws.
		/// </summary>
		private void SafeInvalidateVisual()
		{
			Action invalidate = () =>
			{
				try { InvalidateVisual(); }
				catch { }
			};
			this.Dispatcher.BeginInvoke(invalidate, DispatcherPriority.Render);
		}

		internal void Cleanup()
		{
			hl_render = null;
			tb_bg_brush = null;
		}


		internal void UpdateHLRanges(SF_Searching filter, Brush highlight, bool force = true)
		{
			hl_render = new HLRender(filter);
			hl_render.BGBrush = highlight;
			ResetBgBrush(force);
		}

		private void ResetBgBrush(bool invalidate_visual=true)
		{
			// Read-only boxes use the disabled background; a resource that is missing or is not a
			// Brush leaves null.
			tb_bg_brush = this.IsReadOnly ? ThemeContext.FindResourceInMainWnd("VsCBDisabledBackground") as Brush
				: ThemeContext.FindResourceInMainWnd("VsCBNormalBackground") as Brush;

			if (hl_render != null)
				hl_render.TextBoxBGBrush = this.tb_bg_brush;
			if( invalidate_visual )
				SafeInvalidateVisual();
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			if (hl_render != null)
			{
				// Clears the template's background so it does not paint over the highlights drawn
				// here; the theme brush is drawn directly instead.
				this.Background = null;

				drawingContext.DrawRectangle(hl_render.TextBoxBGBrush, null, new Rect(this.RenderSize));

				hl_render.Render(drawingContext, this, false, true);
			}

			base.OnRender(drawingContext);
		}


		#region Range

		public struct Range
		{
			private int m_first;
			private int m_length;

			public int First { get { return m_first; } set { m_first = value; } }
			public int Length { get { return m_length; } set { m_length = value; } }

			public Range(int first, int length)
			{
				m_first = first;
				m_length = length;
			}

			/// <summary>
			/// Covers the span of a regex match: Index becomes First, and Length stays Length.
			/// </summary>
			public Range(System.Text.RegularExpressions.Match match) : this(match.Index, match.Length)
			{

			}
		}
		#endregion


		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property.Name == "IsReadOnly")
			{
				ResetBgBrush(true);
			}
		}

		protected override void OnSelectionChanged(RoutedEventArgs e)
		{
			base.OnSelectionChanged(e);
			SafeInvalidateVisual();
		}

		protected override void OnTextChanged(TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			SafeInvalidateVisual();
		}
	}
}
