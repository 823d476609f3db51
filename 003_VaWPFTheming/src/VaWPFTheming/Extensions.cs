/*
 * Static extension helpers for WPF visuals and list controls fall into three groups. The first
 * converts between device-independent units and physical pixels and snaps points or rectangles to
 * pixel centers. The second holds small lookups on ComboBox and AdornerDecorator plus a clamped
 * list insert. The third reads item ranges from a ListBox's VirtualizingStackPanel or centers an
 * item in its viewport; the centering path walks up from the item container to its
 * ScrollContentPresenter and sets the vertical offset of whichever IScrollInfo owns the offsets.
 * No method keeps state between calls.
 */
namespace VaWPFTheming {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Interop;
    using System.Windows.Media;
    public static class Extensions {
        public static double GetPixelsPerDip(this Visual visual) {
            return VisualTreeHelper.GetDpi(visual).PixelsPerDip;
        }

        /// <summary>
        /// Scales by the diagonal of the device transform of the visual's presentation source. When
        /// the visual is not connected to one, a temporary HwndSource supplies the default
        /// transform and is disposed at once. Example: at scale 1.5, unitX 10 gives pixelX 15, and
        /// unitX 7 gives Round(10.5), which is 10 under the default to-even rounding.
        /// </summary>
        public static void TransformToPixels(this Visual visual, double unitX, double unitY, out int pixelX, out int pixelY) {
            Matrix m = default(Matrix);
            var pc1 = PresentationSource.FromVisual(visual);
            if(pc1 != null) {
                m = pc1.CompositionTarget.TransformToDevice;
            } else {
                using(HwndSource source = new HwndSource(new HwndSourceParameters())) {
                    m = source.CompositionTarget.TransformToDevice;
                }
            }
            pixelX = (int)System.Math.Round(m.M11 * unitX);
            pixelY = (int)System.Math.Round(m.M22 * unitY);
        }

        /// <summary>
        /// Inverse of TransformToPixels, using TransformFromDevice with the same fallback, but the
        /// result is not rounded: 15 pixels at scale 1.5 gives 10.0 units.
        /// </summary>
        public static void TransformToUnits(this Visual visual, int pixelX, int pixelY, out double unitX, out double unitY) {
            Matrix m = default(Matrix);
            var pc1 = PresentationSource.FromVisual(visual);
            if(pc1 != null) {
                m = pc1.CompositionTarget.TransformFromDevice;
            } else {
                using(HwndSource source = new HwndSource(new HwndSourceParameters())) {
                    m = source.CompositionTarget.TransformFromDevice;
                }
            }
            unitX = pixelX * m.M11;
            unitY = pixelY * m.M22;
        }

        /// <summary>
        /// Returns a function that moves a point to the center of the device pixel it falls in,
        /// measured in this visual's units. The pixel size comes from TransformFromDevice and stays
        /// 1x1 without a presentation source. Only the fractional part of the visual's offset is
        /// subtracted. Example: pixel width 1, offset 10.25 and pnt.X 3.2 give Round(3.7) - 0.5 =
        /// 3.5, minus 0.25, which is 3.25.
        /// </summary>
        public static Func<Point, Point> GetPointPixelAligner(this Visual visual) {
            var vis_offset = VisualTreeHelper.GetOffset(visual);
            var pix_size = new Size(1d, 1d);
            var source = PresentationSource.FromVisual(visual);
            if(source != null) {
                var tm = source.CompositionTarget.TransformFromDevice;
                pix_size.Width = tm.M11;
                pix_size.Height = tm.M22;
            }
            vis_offset.X -= Math.Floor(vis_offset.X);
            vis_offset.Y -= Math.Floor(vis_offset.Y);
            return (pnt) => new Point(pix_size.Width * (Math.Round(pnt.X / pix_size.Width + 0.5) - 0.5) - vis_offset.X,
                      pix_size.Height * (Math.Round(pnt.Y / pix_size.Height + 0.5) - 0.5) - vis_offset.Y);
        }
        /// <summary>
        /// Only the top-left corner goes through the point aligner. Width and height are rounded to
        /// whole units rather than to pixels, so at scale 1.5 a width of 10.4 becomes 10.
        /// </summary>
        public static Func<Rect, Rect> GetRectPixelAligner(this Visual visual) {
            var aligner = GetPointPixelAligner(visual);
            return (rect) => {
                var pnt = aligner(rect.TopLeft);
                return new Rect(pnt.X, pnt.Y, Math.Round(rect.Width), Math.Round(rect.Height));
            };
        }
        /// <summary>
        /// returns the child TextBox of a ComboBox or null if not found
        /// </summary>
        public static TextBox GetTextBox(this ComboBox cb) {
            return WindowHelp.GetChildOfType<TextBox>(cb);
        }
        /// <summary>
        /// returns all adorners of the child element or an empty list
        /// </summary>
        public static Adorner[] GetChildAdorners(this AdornerDecorator decor) {
            return decor.AdornerLayer.GetAdorners(decor.Child);
        }
        /// <summary>
        /// returns the first adorner of the child element or null if no adorner found
        /// </summary>
        public static TAdorner GetChildAdorner<TAdorner>(this AdornerDecorator decor) where TAdorner : Adorner {
            // The null check covers the case where no adorner array is returned, and the first
            // adorner of type TAdorner in array order wins.
            var ads = decor.GetChildAdorners();
            if(ads != null) {
                foreach(var a in ads) {
                    if(a is TAdorner match) {
                        return match;
                    }
                }
            }
            return default(TAdorner);
        }

        /// <summary>
        /// Clamps the position instead of throwing. A negative index inserts at the front, and any
        /// index at or past Count appends, so with Count 3 both index 3 and index 9 leave the item
        /// last.
        /// </summary>
        public static void SafeInsert(this IList items, int index, object item) {
            if(index >= 0 && index < items.Count) {
                items.Insert(index, item);
            } else if(index < 0) {
                items.Insert(0, item);
            } else {
                items.Add(item);
            }
        }
        /// <summary>
        /// Returns the first and last selected items index into the call params, returns false if no selection exists
        /// </summary>
        public static bool GetSelectionRange(this ListBox lb, out int first, out int last) {
            first = last = -1;
            if(lb.Items.Count == 0) {
                return false;
            }

            // Each selected item is looked up with IndexOf, so the cost grows with selection size
            // times item count. Example: selected indices 4, 1 and 7 give first 1 and last 7. An
            // empty selection leaves both values at -1 and returns false.
            foreach(object selitm in lb.SelectedItems) {
                int ix = lb.Items.IndexOf(selitm);
                if(first == -1 || first > ix) {
                    first = ix;
                }

                if(last == -1 || last < ix) {
                    last = ix;
                }
            }

            return first > -1 && last > -1;
        }
        /// <summary>
        /// Get the index of first and last visible items to the selected indices
        /// </summary>
        public static bool GetVisibleRange(this ListBox lb, out int first, out int last) {
            first = last = -1;
            if(lb.Items.Count == 0) {
                return false;
            }
            // Assumes item-based scrolling, where the panel's offset and viewport are counted in
            // items. Example: offset 12.6 and viewport 8.4 give first 12 and last 12 + 8 - 1 = 19,
            // and last is not bounded by Items.Count - 1.
            var panel = WindowHelp.GetChildOfType<VirtualizingStackPanel>(lb);
            if(panel != null) {
                double first_visible = panel.VerticalOffset,
                    view_height = panel.ViewportHeight;
                first = (int)first_visible;
                last = first + (int)view_height - 1;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Center the Viewport on the items index
        /// </summary>
        public static bool ScrollToItem(this ListBox lb, Object item) {
            if(lb.Items.Count == 0) {
                return false;
            }
            int index = lb.Items.IndexOf(item);
            var panel = WindowHelp.GetChildOfType<VirtualizingStackPanel>(lb);
            if(panel != null) {
                // Places the item half a viewport below the top, so index 50 with a 10-item
                // viewport scrolls to offset 45. An item not in the list has index -1.
                double focus = index - panel.ViewportHeight / 2;
                panel.SetVerticalOffset(focus);
                return true;
            }
            return false;
        }
        public static bool IsItemVisible(this ListBox lb, int Index) {
            if(lb.Items.Count == 0 || Index < 0 || Index >= lb.Items.Count) {
                return false;
            }
            var panel = WindowHelp.GetChildOfType<VirtualizingStackPanel>(lb);
            if(panel != null) {
                int _first = (int)panel.VerticalOffset,
                    _vieport_height = (int)panel.ViewportHeight;
                // The window includes first + viewport, so offset 12 and viewport 8 count indices
                // 12 through 20 as visible, which is one past the last index GetVisibleRange
                // reports.
                bool result = Index >= _first && !(Index > (_first + _vieport_height));
                return result;
            }
            return false;
        }
        /// <summary>
        /// Scroll to the center of the viewport for the specified item.
        /// Simply using TargetElement.BringIntoView() will bring the item into view but does not scroll.
        /// </summary>
        public static void ScrollToCenterOfView(this System.Windows.Controls.ItemsControl itemsControl, object item) {
            // Scroll immediately if possible
            if(!TryScrollToCenterOfView(itemsControl, item)) {
                // Otherwise wait until everything is loaded, then scroll
                if(itemsControl is ListBox lb) lb.ScrollIntoView(item);
                // Runs at Loaded priority, after layout, so the ScrollIntoView call above has had
                // a chance to generate the container. The result of this retry is ignored and
                // there is no further attempt.
                itemsControl.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() => {
                    TryScrollToCenterOfView(itemsControl, item);
                }));
            }
        }


        /// <summary>
        /// Returns the object whose offsets drive scrolling. With content scrolling on, that is the
        /// presenter's content or the first visual child of its ItemsPresenter, if either
        /// implements IScrollInfo; otherwise it is the ScrollContentPresenter itself. Returns null
        /// when no ScrollContentPresenter is found.
        /// </summary>
        public static System.Windows.Controls.Primitives.IScrollInfo GetScrollInfo(this System.Windows.Controls.ItemsControl itemsControl) {
            var scp = WindowHelp.GetChildOfType<System.Windows.Controls.ScrollContentPresenter>(itemsControl);
            if(scp == null) return null;
            if(scp.CanContentScroll) // use ItemHeight as VirtualizingStackPanel.Offset measures items
                return ((scp.Content as System.Windows.Controls.Primitives.IScrollInfo) ??
                                                        FirstVisualChild(scp.Content as System.Windows.Controls.ItemsPresenter) as System.Windows.Controls.Primitives.IScrollInfo)
                                                           as System.Windows.Controls.Primitives.IScrollInfo ?? scp;
            // otherwise its the ScrollContentPresenter that provides offset
            return scp;
        }

        #region internal

        /// <summary>
        /// Returns false when the item's container does not exist yet or when any step throws. It
        /// uses the nearest ScrollContentPresenter above the container and picks the IScrollInfo
        /// the same way as GetScrollInfo. It then converts the container's center into that
        /// object's coordinates and adds the current offsets to get a position within the full
        /// extent.
        /// </summary>
        static bool TryScrollToCenterOfView(this System.Windows.Controls.ItemsControl itemsControl, object item, double preffered_offset = double.NaN) {
            try {
                var UElement = itemsControl.ItemContainerGenerator.ContainerFromItem(item) as UIElement;
                if(UElement == null) return false;
                // Find the right ScrollContentPresenter
                System.Windows.Controls.ScrollContentPresenter scp = null;
                for(System.Windows.Media.Visual vis = UElement; vis != null && vis != itemsControl;
                     vis = System.Windows.Media.VisualTreeHelper.GetParent(vis) as System.Windows.Media.Visual)
                    if((scp = vis as System.Windows.Controls.ScrollContentPresenter) != null)
                        break;
                if(scp == null) return false;
                // Find the IScrollInfo (either the container itself, or its content (in the case of VirtualizingStackPanel)
                System.Windows.Controls.Primitives.IScrollInfo _is = scp.CanContentScroll ?
                              (scp.Content as System.Windows.Controls.Primitives.IScrollInfo ?? FirstVisualChild(scp.Content as System.Windows.Controls.ItemsPresenter) as System.Windows.Controls.Primitives.IScrollInfo)
                                           as System.Windows.Controls.Primitives.IScrollInfo ?? scp : scp;
                // Figure out where in the viewport the center of the UElement is, and adjust by current ScollOffset
                var rs = UElement.RenderSize;
                var center = UElement.TransformToAncestor((System.Windows.Media.Visual)_is)
                                     .Transform(new Point(rs.Width / 2, rs.Height / 2));
                center.Y += _is.VerticalOffset;
                center.X += _is.HorizontalOffset;
                // Is this a VirtualizingStackPanel or StackPanel? If so, ajust center by ItemOffset
                if(_is is System.Windows.Controls.StackPanel || _is is System.Windows.Controls.VirtualizingStackPanel) {
                    // Stack panels scroll by item, so the pixel center is replaced by the item
                    // index plus half an item: container index 30 gives 30.5 on the stacking axis.
                    double itmOffset = itemsControl.ItemContainerGenerator.IndexFromContainer(UElement) + 0.5;
                    if((_is is System.Windows.Controls.StackPanel ? ((System.Windows.Controls.StackPanel)_is).Orientation :
                                 ((System.Windows.Controls.VirtualizingStackPanel)_is).Orientation) == System.Windows.Controls.Orientation.Horizontal)
                        center.X = itmOffset;
                    else
                        center.Y = itmOffset;
                }

                // Update the vertical, if it can be scrolled, center
                if(_is.CanVerticallyScroll) {
                    // Example: center 30.5, viewport 10 and extent 100 give min(90, max(0, 25.5))
                    // = 25.5, which leaves the item in the middle of the view.
                    _is.SetVerticalOffset(CenteringOffset(center.Y, _is.ViewportHeight, _is.ExtentHeight));
                }
                return true;
            } catch { }

            return false;
        }

        /// <summary>
        /// Clamps the centering offset to 0 at the top and to extent - viewport at the bottom, so
        /// items near either end are not forced to the middle.
        /// </summary>
        static double CenteringOffset(double center, double viewport, double extent) {
            return System.Math.Min(extent - viewport, System.Math.Max(0, center - viewport / 2));
        }

        static DependencyObject FirstVisualChild(Visual visual) {
            if(visual == null) return null;
            if(VisualTreeHelper.GetChildrenCount(visual) == 0) return null;
            return VisualTreeHelper.GetChild(visual, 0);
        }
        #endregion


    }
}
