/*
 * Draws a one-device-pixel outline, in the focused text box's selection brush, around the text
 * lines covered by the caret or selection, spanning the adorned box's width and clipped to its
 * scroll viewport. Selection, size, focus and scroll events on both the adorned and the secondary
 * box all go through DoUpdate. DoUpdate sets visibility from focus and queues UpdateOuter at
 * ContextIdle priority, which calls InvalidateVisual so that OnRender runs. OnRender reads caret
 * geometry from whichever text box has keyboard focus, positions it against the adorned box's
 * scroll viewer, and leaves out any edge cut off by the viewport.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Input;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer
{
    public class CurrentLineAdorner : Adorner
    {
        private ScrollViewer _scrollViewer;
        /// <summary>
        /// Taken once from the adorned element and applied to each rectangle just before it is
        /// drawn.
        /// </summary>
        private Func<Rect, Rect> _pixelAligner;

        public CurrentLineAdorner(TextBox adornedElement, TextBox secondaryElem)
            : base(adornedElement)
        {
            // Mouse input passes through the outline to the text box underneath.
            IsHitTestVisible = false;
            adornedElement.SelectionChanged += DoUpdate;
            secondaryElem.SelectionChanged += DoUpdate;
            adornedElement.SizeChanged += DoUpdate;
            secondaryElem.SizeChanged += DoUpdate;
            adornedElement.LostFocus += DoUpdate;
            secondaryElem.LostFocus += DoUpdate;
            adornedElement.GotFocus+= DoUpdate;
            secondaryElem.GotFocus += DoUpdate;
            // ScrollChanged bubbles up from the ScrollViewer inside each box's template, so a
            // handler on the box itself receives it.
            adornedElement.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
            secondaryElem.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
            _pixelAligner = VaWPFTheming.Extensions.GetRectPixelAligner(AdornedElement);
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The adorned element is passed as sender, so the visibility test in DoUpdate depends
            // only on its focus.
            DoUpdate(AdornedElement, e);
        }

        private void DoUpdate(object sender, RoutedEventArgs e)
        {
            Action action = UpdateOuter;

            // The outline is hidden only when neither the box that raised the event nor the
            // adorned box has keyboard focus within it.
            if (!(sender as TextBox).IsKeyboardFocusWithin && !AdornedElement.IsKeyboardFocusWithin) Visibility = Visibility.Hidden;
            else Visibility = Visibility.Visible;

            // The redraw is queued below render priority, so OnRender reads character rectangles
            // after pending layout has been applied.
            Dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.ContextIdle, null);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            try
            {

                // Nothing is drawn while focus is outside any TextBox.
                TextBox textBox = Keyboard.FocusedElement as TextBox;

                if (textBox == null) return;

                Matrix m = PresentationSource.FromVisual(textBox).CompositionTarget.TransformToDevice;
                // This is one device pixel in DIPs: at 150% scaling M11 is 1.5, giving about
                // 0.667.
                var pixelWidth = 1.0 / m.M11;
                _scrollViewer = ToolUtilities.FindChild<ScrollViewer>(AdornedElement, null);
                if (_scrollViewer == null) return;
                // This is the scroll viewer's origin in adorned-element coordinates, used as the
                // left and top of the drawing area.
                var offset = _scrollViewer.TranslatePoint(new Point(0, 0), AdornedElement);

                var startRect = textBox.GetRectFromCharacterIndex(textBox.SelectionStart);
                var endRect = textBox.GetRectFromCharacterIndex(textBox.SelectionStart + textBox.SelectionLength);


                // Left and right come from the start caret, and top and bottom cover both ends. A
                // start line at y 16–32 and an end line at 48–64 give a band from 16 to 64.
                var selectionRect = new Rect(new Point(startRect.Left, Math.Min(startRect.Top, endRect.Top)),
                                          new Point(startRect.Right, Math.Max(startRect.Bottom, endRect.Bottom)));

                // The width is the vertical scrollbar's width, for example 300 − 283 = 17, which
                // is taken off the outline's width.
                var scrollbarWidth = _scrollViewer.ActualWidth - _scrollViewer.ViewportWidth;
                var textBoxRect = new Rect(offset.X, selectionRect.Top, textBox.ActualWidth - scrollbarWidth + textBox.Padding.Left + textBox.Padding.Right, selectionRect.Height);
                var vpsvRect = new Rect(offset.X + textBox.Padding.Left, offset.Y + textBox.Padding.Top, _scrollViewer.ViewportWidth + textBox.Padding.Right + textBox.Padding.Left, _scrollViewer.ViewportHeight);
                // The clip area reaches one device pixel above and below the viewport.
                vpsvRect.Inflate(0, pixelWidth);

                var h = textBoxRect.Height;
                if (!textBoxRect.IntersectsWith(vpsvRect))
                    return;
                textBoxRect.Intersect(vpsvRect);
                // Clipping is detected by comparing heights. A 16-unit line that starts 4 units
                // above the clip area ends up 12 high, so it counts as clipped.
                var clipped = h != textBoxRect.Height;
                var pen = new Pen(textBox.SelectionBrush, pixelWidth);

                if (!clipped)
                {
                    // The line lies fully inside the clip area, so the full rectangle is drawn.
                    textBoxRect = _pixelAligner(textBoxRect);
                    drawingContext.DrawRectangle(null, pen, textBoxRect);
                }
                else if (vpsvRect.Top == textBoxRect.Top && vpsvRect.Bottom == textBoxRect.Bottom)
                {
                    // Both top and bottom are cut off, so only the side edges are drawn.
                    textBoxRect = _pixelAligner(textBoxRect);
                    drawingContext.DrawLine(pen, textBoxRect.TopRight, textBoxRect.BottomRight);
                    drawingContext.DrawLine(pen, textBoxRect.BottomLeft, textBoxRect.TopLeft);
                }
                else if (vpsvRect.Top == textBoxRect.Top)
                {
                    // Only the top is cut off, so every edge except the top is drawn.
                    textBoxRect = _pixelAligner(textBoxRect);
                    drawingContext.DrawLine(pen, textBoxRect.TopRight, textBoxRect.BottomRight);
                    drawingContext.DrawLine(pen, textBoxRect.BottomRight, textBoxRect.BottomLeft);
                    drawingContext.DrawLine(pen, textBoxRect.BottomLeft, textBoxRect.TopLeft);
                }
                else if (vpsvRect.Bottom == textBoxRect.Bottom)
                {
                    // Only the bottom is cut off, so every edge except the bottom is drawn.
                    textBoxRect = _pixelAligner(textBoxRect);
                    drawingContext.DrawLine(pen, textBoxRect.TopLeft, textBoxRect.TopRight);
                    drawingContext.DrawLine(pen, textBoxRect.TopRight, textBoxRect.BottomRight);
                    drawingContext.DrawLine(pen, textBoxRect.BottomLeft, textBoxRect.TopLeft);
                }
                else
                {
                    // The cut was horizontal only, so the full rectangle is still drawn.
                    textBoxRect = _pixelAligner(textBoxRect);
                    drawingContext.DrawRectangle(null, pen, textBoxRect);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs from the dispatcher queue set up in DoUpdate. Invalidating the visual makes WPF
        /// call OnRender again.
        /// </summary>
        private void UpdateOuter()
        {
            try
            {

                InvalidateVisual();
            }
            catch {}
        }
    }

}
