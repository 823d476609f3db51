/*
 * A WinForms button that, once a ContextMenuStrip is set in Menu, opens that menu just below
 * itself on click, mouse press or the Down key, and paints a downward arrow in a strip at its
 * right edge. With no menu, clicks and presses fall through to the normal Button handling. Drawing
 * sizes are scaled from one DPI value that EnsureDpi caches in _dpi: it comes from the paint
 * Graphics if painting happens first, and otherwise from the control's own graphics or the device.
 * WndProc claims the arrow keys, so OnKeyDown receives Down to open the menu and Left, Right and
 * Up to move focus.
 */
using Microsoft.VisualStudio.PlatformUI;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DradaVia.SourceLinks
{
    /// <summary>
    /// A button that shows a drop-down menu instead of raising its click when a menu is set.
    /// </summary>
    public class HwSplitButton : Button
    {
        /// <summary>
        /// Win32 message and reply code used by WndProc to ask the dialog manager for arrow keys.
        /// </summary>
        private const int WM_GETDLGCODE = 0x0087;
        private const int DLGC_WANTARROWS = 0x0001;

        /// <summary>
        /// Holds the menu shown by the button
        /// </summary>
        private ContextMenuStrip _menu;
        /// <summary>
        /// Holds the dpi of the button's device
        /// </summary>
        private SizeF? _dpi;

        /// <summary>
        /// Shown in the designer's property grid and serialized into designer code, with null as
        /// the default.
        /// </summary>
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(null)]
        public ContextMenuStrip Menu
        {
            get
            {
                return _menu;
            }
            set
            {
                _menu = value;
            }
        }

        /// <summary>
        /// Width of the part of the button that holds the arrow
        /// </summary>
        private int SplitWidthPx
        {
            get
            {
                // The integer literal selects the int overload, so at 96 dpi the strip is 96/72*20
                // = 26.67, rounded to 27 px.
                return ScaleX(20);
            }
        }

        private float ScaleX(float value)
        {
            EnsureDpi(null);
            // Treats the value as points, at 72 per inch, and converts them to pixels without
            // rounding.
            return _dpi.Value.Width / 72f * value;
        }

        /// <summary>
        /// Reads the dpi once, from the given graphics, from the control, or else from the device
        /// </summary>
        /// <param name="graphics"></param>
        private void EnsureDpi(Graphics graphics)
        {
            // The first DPI read is kept for the control's lifetime, so later paints never change
            // it.
            if (_dpi.HasValue)
            {
                return;
            }

            try
            {
                if (graphics != null)
                {
                    _dpi = new SizeF(graphics.DpiX, graphics.DpiY);
                }
                else
                {
                    if (!IsHandleCreated)
                    {
                        // Scaling can be asked for before the control is shown, so the handle is
                        // created to make CreateGraphics possible.
                        CreateHandle();
                    }

                    using (Graphics controlGraphics = CreateGraphics())
                    {
                        _dpi = new SizeF(controlGraphics.DpiX, controlGraphics.DpiY);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // Any failure above is swallowed, and the device DPI fills in whenever nothing was
                // read.
                if (!_dpi.HasValue)
                {
                    _dpi = new SizeF((float)DpiHelper.DeviceDpiX, (float)DpiHelper.DeviceDpiY);
                }
            }
        }

        /// <summary>
        /// Draws a triangle arrow in the given rectangle
        /// </summary>
        /// <param name="graphics"></param>
        /// <param name="bounds"></param>
        /// <param name="pen"></param>
        /// <param name="brush"></param>
        /// <param name="transpose">swap the axes of the arrow</param>
        /// <param name="invert">point the arrow the other way</param>
        private void DrawArrow(Graphics graphics, Rectangle bounds, Pen pen, Brush brush, bool transpose, bool invert)
        {
            Point center = new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            // Arrow size follows only the height, never below 6. For a height of 12, halfSize is
            // 6, baseY is 3 and tipY is -3, giving a triangle 12 wide and 6 tall.
            int halfSize = Math.Max(bounds.Height, 6) / 2;
            int left = -halfSize;
            int baseY = halfSize / 2;
            int tipY = baseY - halfSize;
            // Without invert the tip lies above the base, so the arrow points up. Negating both
            // offsets makes it point down.
            if (invert)
            {
                baseY = -baseY;
                tipY = -tipY;
            }

            Point[] points = new Point[4];
            points[0].X = center.X + left;
            points[0].Y = center.Y + baseY;
            points[1].X = center.X;
            points[1].Y = center.Y + tipY;
            points[2].X = center.X + halfSize;
            points[2].Y = center.Y + baseY;
            // Repeats the first point to close the outline.
            points[3].X = center.X + left;
            points[3].Y = center.Y + baseY;

            if (transpose)
            {
                // Swaps each point's x and y offsets from the center, which turns an up or down
                // arrow into a left or right one.
                for (int i = 0; i < points.Length; i++)
                {
                    Point point = points[i];
                    points[i].X = center.X + (point.Y - center.Y);
                    points[i].Y = center.Y + (point.X - center.X);
                }
            }

            SmoothingMode smoothingMode = graphics.SmoothingMode;
            try
            {
                // Smoothing is turned off for crisp edges, and the caller's mode is restored even
                // if drawing throws.
                graphics.SmoothingMode = SmoothingMode.None;
                graphics.FillPolygon(brush, points);
                graphics.DrawPolygon(pen, points);
            }
            finally
            {
                graphics.SmoothingMode = smoothingMode;
            }
        }

        private int ScaleX(int value)
        {
            EnsureDpi(null);
            // Rounds to whole pixels and never returns less than 1. At 96 dpi, ScaleX(6) gives 8.
            return Math.Max(1, (int)Math.Round(_dpi.Value.Width / 72f * value));
        }

        private int ScaleY(int value)
        {
            EnsureDpi(null);
            return Math.Max(1, (int)Math.Round(_dpi.Value.Height / 72f * value));
        }

        protected override void OnClick(EventArgs e)
        {
            if (Menu == null)
            {
                base.OnClick(e);
                return;
            }

            ShowMenu();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // With a menu set, base handling is skipped and the menu opens on the press itself.
            if (Menu == null)
            {
                base.OnMouseDown(e);
                return;
            }

            ShowMenu();
        }

        /// <summary>
        /// Shows the menu below the button
        /// </summary>
        /// <returns>true if the menu was shown</returns>
        protected bool ShowMenu()
        {
            if (Menu != null && Menu.Items.Count > 0)
            {
                // Selecting the first item lets arrow keys work in the menu at once.
                Menu.Items[0].Select();
                // (0, Height) in client coordinates is the button's bottom-left corner.
                Menu.Show(this, 0, Height);
                return true;
            }

            return false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Called before any scaling below, so the paint surface's DPI is used if none has been
            // cached yet.
            EnsureDpi(e.Graphics);

            if (Menu != null)
            {
                Rectangle arrowBounds = new Rectangle(ClientRectangle.Right - SplitWidthPx, ClientRectangle.Top, SplitWidthPx, ClientSize.Height);
                // At 96 dpi, this trims 8 px from each side of the 27 px strip. For a 30 px tall
                // button that leaves a 11 by 14 box, so the arrow is 14 wide.
                arrowBounds.Inflate(-ScaleX(6), -ScaleY(6));
                DrawArrow(e.Graphics, arrowBounds,
                    Enabled ? SystemPens.ControlText : SystemPens.GrayText,
                    Enabled ? SystemBrushes.ControlText : SystemBrushes.GrayText,
                    false, true);
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Ask for the arrow keys when a key message is passed along
            if (m.Msg == WM_GETDLGCODE && m.LParam != IntPtr.Zero)
            {
                // Replaces the base reply, and only for messages that carry a key message in
                // LParam.
                m.Result = new IntPtr(DLGC_WANTARROWS);
                return;
            }

            base.WndProc(ref m);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Down)
            {
                ShowMenu();
                return;
            }

            if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Left || e.KeyCode == Keys.Up)
            {
                // Right moves forward through tab stops, while Left and Up move backward. Nested
                // containers are included, and focus wraps at the ends.
                Parent?.SelectNextControl(this, e.KeyCode == Keys.Right, true, true, true);
                return;
            }

            base.OnKeyDown(e);
        }
    }
}
