/*
 * Provides WPF pieces for the debug text analysis view: value converters that turn a Module into
 * display values, and an adorner that outlines the current line. The converters read a Module's
 * address or nullable usepdb and return null when the value is not a Module. The adorner listens
 * to selection, size, focus and scroll changes on two text boxes. It then shows or hides itself
 * and queues a redraw at idle priority. Its drawing takes the selection of the focused text box,
 * clips that line to the adorned box's viewport and outlines it, leaving open any edge cut off by
 * scrolling.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VaWPFTheming;

namespace DradaVia.VaDebuggerTools.SymbolsExplorer {

    [ValueConversion(typeof(DebugTextAnalysisControl.Module), typeof(string))]
    public class DebugTextAnalysisBaseAddressTypeConverter : IValueConverter
    {
        public DebugTextAnalysisBaseAddressTypeConverter() { }
        /// <summary>
        /// Formats the address as at least eight lowercase hex digits after 0x, so an address of
        /// 4096 becomes 0x00001000.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                var bav = (DebugTextAnalysisControl.Module)value;
                return string.Format("0x{0:x8}", bav.address);
            }
            catch (Exception) { return null; }

        }

        /// <summary>
        /// One-way binding only: converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) { throw new NotImplementedException(); }
    }


    /// <summary>
    /// converts the Module.usepdb to a bool
    /// </summary>
    [ValueConversion(typeof(DebugTextAnalysisControl.Module), typeof(bool))]
    public class DebugTextAnalysisUsePdbTypeConverter : IValueConverter
    {
        public DebugTextAnalysisUsePdbTypeConverter() { }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // A null usepdb gives false, so "not set" and "off" look the same here; the
                // visibility converters tell them apart.
                return ((DebugTextAnalysisControl.Module)value).usepdb.GetValueOrDefault();
            }
            catch (Exception) { return null; }

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    /// <summary>
    /// converts the Module.usepdb to a visible or collapsed
    /// </summary>
    [ValueConversion(typeof(DebugTextAnalysisControl.Module), typeof(System.Windows.Visibility))]
    public class DebugTextAnalysisUsePdbVisibilityTypeConverter : IValueConverter
    {
        public DebugTextAnalysisUsePdbVisibilityTypeConverter() { }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Visible when usepdb is true or false, collapsed when it is null.
                return ((DebugTextAnalysisControl.Module)value).usepdb.HasValue ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            }
            catch (Exception) { return null; }

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    /// <summary>
    /// converts the Module.usepdb to a visible or collapsed
    /// </summary>
    [ValueConversion(typeof(DebugTextAnalysisControl.Module), typeof(System.Windows.Visibility))]
    public class DebugTextAnalysisUsePdbNAVisibilityTypeConverter : IValueConverter
    {
        public DebugTextAnalysisUsePdbNAVisibilityTypeConverter() { }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // The inverse of DebugTextAnalysisUsePdbVisibilityTypeConverter: visible only when
                // usepdb is null.
                return ((DebugTextAnalysisControl.Module)value).usepdb.HasValue ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
            catch (Exception) { return null; }

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Draws a one-device-pixel outline around the lines of the current selection, in the selection
    /// brush of whichever text box has keyboard focus, over the adorned text box.
    /// </summary>
    public class CurrentLineAdorner : Adorner
    {
        ScrollViewer scrollViewer;
        /// <summary>
        /// Snaps a rectangle to device pixels for the adorned element, so the one-pixel lines stay
        /// sharp.
        /// </summary>
        private Func<Rect, Rect> PixelAligner;

        public CurrentLineAdorner(TextBox adornedElement, TextBox secondaryElem) : base(adornedElement)
        {
            // The adorner sits over the text and must not take mouse input away from it.
            IsHitTestVisible = false;
            adornedElement.SelectionChanged += DoUpdate;
            secondaryElem.SelectionChanged += DoUpdate;

            adornedElement.SizeChanged += DoUpdate;
            secondaryElem.SizeChanged += DoUpdate;

            adornedElement.LostFocus += DoUpdate;
            secondaryElem.LostFocus += DoUpdate;
            adornedElement.GotFocus += DoUpdate;
            secondaryElem.GotFocus += DoUpdate;
            
            // Scroll events are routed events from the inner ScrollViewer, so they are caught with
            // AddHandler on the text boxes.
            adornedElement.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
            secondaryElem.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged));
            PixelAligner = VaWPFTheming.Extensions.GetRectPixelAligner(this.AdornedElement);
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Passes the adorned box as sender so the focus check in DoUpdate has a TextBox to
            // test.
            DoUpdate(AdornedElement, e);
        }

        /// <summary>
        /// The outline is hidden when neither the sender nor the adorned box holds keyboard focus.
        /// The redraw is queued at ContextIdle, so it runs after layout and after the selection has
        /// settled.
        /// </summary>
        private void DoUpdate(object sender, RoutedEventArgs e)
        {
            Action action = DoInvalidate;
            if (!(sender as TextBox).IsKeyboardFocusWithin && !AdornedElement.IsKeyboardFocusWithin) Visibility = System.Windows.Visibility.Hidden;
            else Visibility = System.Windows.Visibility.Visible;
            Dispatcher.BeginInvoke(action, DispatcherPriority.ContextIdle, null);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            try
            {
                //get textbox reference
                TextBox tb = Keyboard.FocusedElement as TextBox;
                if (tb == null) return;

                //determine magic pixel offsets
                Matrix m = PresentationSource.FromVisual(tb).CompositionTarget.TransformToDevice;
                // The device transform's scale gives one device pixel in layout units, for example
                // 1 / 1.5 ≈ 0.667 at 150% scaling. This is used for the pen width and the viewport
                // margin.
                double pixelHeight = 1 / m.M11;

                //get scrollviewer to calculate relative text position to screen position
                scrollViewer = ToolUtilities.FindDescendant<ScrollViewer>(AdornedElement, null);
                if (scrollViewer == null) return;

                //get screen position of scrollviewer as a reference
                Point scrollPos = scrollViewer.TranslatePoint(new Point(0, 0), AdornedElement);

                //get absolut position of current line
                var selpos = tb.GetRectFromCharacterIndex(tb.SelectionStart);
                // Taking the character rectangles at both ends of the selection spans every line
                // it covers, top to bottom.
                var selpos1 = tb.GetRectFromCharacterIndex(tb.SelectionStart + tb.SelectionLength);

                var posY = Math.Min(selpos.Top, selpos1.Top);
                var posY2 = Math.Max(selpos.Bottom, selpos1.Bottom);

                var selectedRect = new Rect(new Point(selpos.Left, posY), new Point(selpos.Right, posY2));                
                
                //adjust position by comparing it to the scrollViewer offset
                double scrollHorzDiff = scrollViewer.ActualWidth - scrollViewer.ViewportWidth;
                var textBoxx = AdornedElement as TextBox;

                // The outline starts at the scroll viewer's left edge and spans the text box width
                // rather than the selected text, so it marks the whole line.
                Rect adjustedActiveLine = new Rect(scrollPos.X, selectedRect.Top,
                    textBoxx.ActualWidth - scrollHorzDiff + textBoxx.Padding.Left + textBoxx.Padding.Right, selectedRect.Height);
                
                //absolut scrollviewer dimensions and position
                Rect scrollViewerArea = new Rect(scrollPos.X + textBoxx.Padding.Left, scrollPos.Y + textBoxx.Padding.Top,
                     scrollViewer.ViewportWidth + textBoxx.Padding.Right + textBoxx.Padding.Left, scrollViewer.ViewportHeight);

                //viewport = client area + padding
                scrollViewerArea.Inflate(0, pixelHeight);

                // Comparing heights after the intersect shows whether scrolling cut the line off.
                double oldheight = adjustedActiveLine.Height; 
                // A line scrolled fully out of view draws nothing.
                if (!adjustedActiveLine.IntersectsWith(scrollViewerArea)) return;
                
                //intersect actual line with viewport
                adjustedActiveLine.Intersect(scrollViewerArea);
                
                //create rectangle pen
                Pen p = new Pen(tb.SelectionBrush, pixelHeight);

                // Unchanged height means the line is fully visible, so a closed rectangle is
                // drawn.
                if (oldheight == adjustedActiveLine.Height)
                {
                    adjustedActiveLine = PixelAligner(adjustedActiveLine);
                    drawingContext.DrawRectangle(null, p, adjustedActiveLine);
                }
                else if (scrollViewerArea.Top == adjustedActiveLine.Top && scrollViewerArea.Bottom == adjustedActiveLine.Bottom)
                {
                    adjustedActiveLine = PixelAligner(adjustedActiveLine);
                    drawingContext.DrawLine(p, adjustedActiveLine.TopRight, adjustedActiveLine.BottomRight);
                    drawingContext.DrawLine(p, adjustedActiveLine.BottomLeft, adjustedActiveLine.TopLeft);
                }
                else if (scrollViewerArea.Top == adjustedActiveLine.Top)
                {
                    adjustedActiveLine = PixelAligner(adjustedActiveLine);
                    drawingContext.DrawLine(p, adjustedActiveLine.TopRight, adjustedActiveLine.BottomRight);
                    drawingContext.DrawLine(p, adjustedActiveLine.BottomRight, adjustedActiveLine.BottomLeft);
                    drawingContext.DrawLine(p, adjustedActiveLine.BottomLeft, adjustedActiveLine.TopLeft);
                }
                else if (scrollViewerArea.Bottom == adjustedActiveLine.Bottom)
                {
                    adjustedActiveLine = PixelAligner(adjustedActiveLine);
                    drawingContext.DrawLine(p, adjustedActiveLine.TopLeft, adjustedActiveLine.TopRight);
                    drawingContext.DrawLine(p, adjustedActiveLine.TopRight, adjustedActiveLine.BottomRight);
                    drawingContext.DrawLine(p, adjustedActiveLine.BottomLeft, adjustedActiveLine.TopLeft);
                }
                else
                {
                    //draw adjusted rectangle
                    adjustedActiveLine = PixelAligner(adjustedActiveLine);
                    drawingContext.DrawRectangle(null, p, adjustedActiveLine);
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Called from the dispatcher queue, so any exception from InvalidateVisual is dropped
        /// there instead of escaping into the dispatcher.
        /// </summary>
        private void DoInvalidate()
        {
            try
            {
                InvalidateVisual();
            }
            catch { }
        }
    }
}
