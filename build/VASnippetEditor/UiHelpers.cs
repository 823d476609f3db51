// Small UI helpers of the snippet editor that are used in 010 and defined nowhere in the tree,
// written from their callers (SnippetsManager, HLTextBox, UserInputWindow, MainWindow, SnippetBindingList).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace VASnippetEditor
{
	/// <summary>Reorders snippets by dragging them in the list.</summary>
	internal class ListBoxDragDrop
	{
		ListBox m_list;
		SnippetsManager m_manager;
		Point m_start;
		Snippet m_dragged;

		internal ListBoxDragDrop(ListBox list, SnippetsManager manager)
		{
			m_list = list;
			m_manager = manager;
			m_list.AllowDrop = true;
			m_list.PreviewMouseLeftButtonDown += OnMouseDown;
			m_list.PreviewMouseMove += OnMouseMove;
			m_list.Drop += OnDrop;
		}

		internal bool IsEnabled { get; set; } = true;

		internal void Cleanup()
		{
			if (m_list == null)
				return;
			m_list.PreviewMouseLeftButtonDown -= OnMouseDown;
			m_list.PreviewMouseMove -= OnMouseMove;
			m_list.Drop -= OnDrop;
			m_list = null;
			m_manager = null;
		}

		Snippet SnippetAt(Point pt)
		{
			var item = VaWPFTheming.WindowHelp.GetContainerAtPoint<ListBoxItem>(m_list, pt);
			return item == null ? null : m_list.ItemContainerGenerator.ItemFromContainer(item) as Snippet;
		}

		void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			m_start = e.GetPosition(m_list);
			m_dragged = IsEnabled && !m_manager.IsReadOnlyFile ? SnippetAt(m_start) : null;
		}

		void OnMouseMove(object sender, MouseEventArgs e)
		{
			if (m_dragged == null || e.LeftButton != MouseButtonState.Pressed)
				return;
			var d = e.GetPosition(m_list) - m_start;
			if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance)
				return;
			var what = m_dragged;
			m_dragged = null;
			DragDrop.DoDragDrop(m_list, new DataObject(typeof(Snippet), what), DragDropEffects.Move);
		}

		void OnDrop(object sender, DragEventArgs e)
		{
			var what = e.Data.GetData(typeof(Snippet)) as Snippet;
			var where = SnippetAt(e.GetPosition(m_list));
			if (what == null || where == null || what == where || !IsEnabled)
				return;
			m_manager.ReorderItems(what, where);
			m_manager.CurrentFile.IsDirty = true;
			e.Handled = true;
		}
	}

	/// <summary>Paints the matches of a search filter behind the text of a TextBox.</summary>
	internal class HLRender
	{
		readonly SF_Searching m_filter;

		internal HLRender(SF_Searching filter) { m_filter = filter; }

		internal Brush BGBrush { get; set; }
		internal Brush TextBoxBGBrush { get; set; }

		internal void Render(DrawingContext dc, TextBox tb, bool outline, bool clip)
		{
			if (m_filter == null || BGBrush == null || string.IsNullOrEmpty(tb.Text))
				return;
			var area = new Rect(tb.RenderSize);
			var pen = outline ? new Pen(BGBrush, 1) : null;
			for (var m = m_filter.GetMatch(tb.Text, 0); m != null && m.Success; m = m_filter.GetNextMatch(tb.Text, m))
			{
				Rect a = tb.GetRectFromCharacterIndex(m.Index), b = tb.GetRectFromCharacterIndex(m.Index + m.Length);
				if (a.IsEmpty || b.IsEmpty)
					continue;
				var r = new Rect(a.TopLeft, new Point(Math.Max(b.Left, a.Left + 2), a.Bottom));
				if (clip)
					r.Intersect(area);
				if (!r.IsEmpty)
					dc.DrawRectangle(BGBrush, pen, r);
			}
		}
	}

	/// <summary>Red frame around an element that is in error; blinks on demand.</summary>
	internal class RedAdorner : Adorner
	{
		static readonly Pen s_pen = CreatePen();
		bool m_visible;

		static Pen CreatePen()
		{
			var pen = new Pen(Brushes.Red, 2);
			pen.Freeze();
			return pen;
		}

		internal RedAdorner(UIElement adornedElement, bool visible) : base(adornedElement)
		{
			IsHitTestVisible = false;
			m_visible = visible;
		}

		internal bool Visible
		{
			get { return m_visible; }
			set { m_visible = value; InvalidateVisual(); }
		}

		protected override void OnRender(DrawingContext dc)
		{
			if (m_visible)
				dc.DrawRectangle(null, s_pen, new Rect(AdornedElement.RenderSize));
		}

		static RedAdorner Attach(UIElement elm)
		{
			var layer = AdornerLayer.GetAdornerLayer(elm);
			if (layer == null)
				return null;
			var ad = new RedAdorner(elm, true);
			layer.Add(ad);
			return ad;
		}

		static void Detach(RedAdorner ad)
		{
			AdornerLayer.GetAdornerLayer(ad.AdornedElement)?.Remove(ad);
		}

		/// <summary>Shows the frame <paramref name="count"/> times for <paramref name="interval"/> ms.</summary>
		internal static void BlinkElement(UIElement elm, int interval, int count)
		{
			var ad = Attach(elm);
			if (ad == null)
				return;
			int ticks = 0;
			var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(interval) };
			timer.Tick += (s, e) =>
			{
				if (++ticks >= count * 2)
				{
					timer.Stop();
					Detach(ad);
				}
				else
					ad.Visible = !ad.Visible;
			};
			timer.Start();
		}

		/// <summary>Pulses the frame (opacity along a sine) until the result is disposed.</summary>
		internal IDisposable DisposableSineBlink(int interval, int steps)
		{
			bool was_visible = Visible;
			Visible = true;
			int step = 0;
			var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(interval) };
			timer.Tick += (s, e) => Opacity = 0.5 + 0.5 * Math.Sin(2 * Math.PI * (++step % steps) / steps);
			timer.Start();
			return new Ending(() =>
			{
				timer.Stop();
				Opacity = 1;
				Visible = was_visible;
			});
		}

		internal static IDisposable BeginSineBlinkElements(UIElement[] elms, int interval, int steps)
		{
			var ads = elms.Where(e => e != null).Select(Attach).Where(a => a != null).ToList();
			var blinks = ads.Select(a => a.DisposableSineBlink(interval, steps)).ToList();
			return new Ending(() =>
			{
				blinks.ForEach(b => b.Dispose());
				ads.ForEach(Detach);
			});
		}

		sealed class Ending : IDisposable
		{
			Action m_action;
			internal Ending(Action action) { m_action = action; }
			public void Dispose() { m_action?.Invoke(); m_action = null; }
		}
	}

	/// <summary>Keeps the selection a TextBox had when its context menu opened, and gives it back on use.</summary>
	internal class TextBoxSelectionSaver
	{
		readonly TextBox m_tb;
		readonly int m_start, m_length;

		internal TextBoxSelectionSaver(TextBox tb)
		{
			m_tb = tb;
			m_start = tb.SelectionStart;
			m_length = tb.SelectionLength;
		}

		internal TextBox TextBox
		{
			get
			{
				m_tb.Select(m_start, m_length);
				return m_tb;
			}
		}
	}

	internal static class EventHelper
	{
		/// <summary>Removes every handler of the named event of <paramref name="obj"/> (field-backed events).</summary>
		internal static void RemoveEventHandler(object obj, string eventName)
		{
			for (var t = obj.GetType(); t != null; t = t.BaseType)
			{
				var field = t.GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
					?? t.GetField("on" + eventName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
				if (field != null && typeof(Delegate).IsAssignableFrom(field.FieldType))
				{
					field.SetValue(obj, null);
					return;
				}
			}
		}
	}
}
