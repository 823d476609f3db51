/*
 * Turns a WinForms button into a drop-down button. Once Menu holds a ContextMenuStrip, clicks,
 * mouse presses and the Down key open that menu below the button instead of the normal click
 * handling, and painting adds a downward arrow in a strip at the right edge. Sizes for that strip
 * are given in points and turned into pixels through a DPI pair cached in sc_DpiScaleFactors. The
 * paint pass or the first size lookup fills that cache once. The control also claims arrow keys
 * from the dialog manager, so Left, Up and Right move focus to neighbouring controls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.ComponentModel;

namespace DradaVia.SourceLinks
{
    public class HwSplitButton : Button
    {
        private ContextMenuStrip menu;

        /// <summary>
        /// Visible serialization with a null default lets the designer write an assigned menu into
        /// generated code and leave the property out when none is set.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(null)]
        [Browsable(true)]
        public ContextMenuStrip Menu { get => menu; set => menu = value; }

        /// <summary>
        /// Null until UpdateDpiSettings first runs; afterwards it holds horizontal and vertical DPI
        /// and is never reset, so the first captured pair is used for the control's lifetime.
        /// </summary>
        private SizeF? sc_DpiScaleFactors;
        /// <summary>
        /// Width of the arrow strip as 20 points in pixels, e.g. 20 × 96 / 72 ≈ 26.67, rounded to
        /// 27 at 96 DPI.
        /// </summary>
        private int SplitWidthPx => this.PixelsWithDpi(20);

        /// <summary>
        /// Converts a point value to pixels by horizontal DPI / 72 with no rounding or clamping,
        /// e.g. 6 at 144 DPI gives 12.
        /// </summary>
        private float GetDpiScalableValue(float A_Value)
        {
            this.UpdateDpiSettings(null);
            return (this.sc_DpiScaleFactors.Value.Width / 72f) * A_Value;
        }

        /// <summary>
        /// Captures DPI from the given Graphics when there is one, otherwise from a Graphics made
        /// on the control's own window, creating the handle first since CreateGraphics needs one.
        /// </summary>
        private void UpdateDpiSettings(Graphics A_Graphics)
        {
            try
            {
                if (this.sc_DpiScaleFactors != null)
                {
                    return;
                }

                if (A_Graphics != null)
                {
                    this.sc_DpiScaleFactors = new SizeF(A_Graphics.DpiX, A_Graphics.DpiY);
                }
                else
                {
                    if (!this.IsHandleCreated)
                    {
                        this.CreateHandle();
                    }

                    using (Graphics g = this.CreateGraphics())
                    {
                        this.sc_DpiScaleFactors = new SizeF(g.DpiX, g.DpiY);
                    }
                }
            }
            catch
            {
                // can't set default until we've captured scale factors
            }
            finally
            {
                // Whatever failed above, the pair is filled here from the Visual Studio device
                // DPI, so callers reading .Value after this call always find one.
                if (this.sc_DpiScaleFactors == null)
                {
                    this.sc_DpiScaleFactors = new SizeF(
                        Microsoft.VisualStudio.PlatformUI.DpiHelper.DeviceDpiX,
                        Microsoft.VisualStudio.PlatformUI.DpiHelper.DeviceDpiY);
                }
            }
        }

        /// <summary>
        /// Centres a triangle in the rectangle and sizes it from the height alone. E.g. height 10
        /// gives halfHeight 5 and offsets 2 and -3: (cx-5, cy+2), (cx, cy-3), (cx+5, cy+2) points
        /// up. A_FlipVertical turns this into (cx-5, cy-2), (cx, cy+3), (cx+5, cy-2), pointing
        /// down.
        /// </summary>
        private void DrawDropDownArrow(Graphics A_Graphics, Rectangle A_ArrowRect, Pen A_OutlinePen, Brush A_FillBrush, bool A_ReflectAlongDiagonal, bool A_FlipVertical)
        {
            var rectangleCenter = new Point(
                A_ArrowRect.Left + (A_ArrowRect.Width / 2),
                A_ArrowRect.Top + (A_ArrowRect.Height / 2));
            // Heights under 6 are raised to 6, so the arrow's base is never narrower than 6
            // pixels.
            var halfHeight = Math.Max(A_ArrowRect.Height, 6) / 2;
            var negHalfWidth = -halfHeight;
            var halfHeightOffset = halfHeight / 2;
            var negHalfHeightOffset = halfHeightOffset - halfHeight;

            if (A_FlipVertical)
            {
                halfHeightOffset = -halfHeightOffset;
                negHalfHeightOffset = -negHalfHeightOffset;
            }

            Point[] arrowShape = new Point[4];

            arrowShape[0].X = rectangleCenter.X + negHalfWidth;
            arrowShape[0].Y = rectangleCenter.Y + halfHeightOffset;
            arrowShape[1].X = rectangleCenter.X;
            arrowShape[1].Y = rectangleCenter.Y + negHalfHeightOffset;
            arrowShape[2].X = rectangleCenter.X + halfHeight;
            arrowShape[2].Y = rectangleCenter.Y + halfHeightOffset;
            // The fourth point repeats the first, closing the outline.
            arrowShape[3].X = rectangleCenter.X + negHalfWidth;
            arrowShape[3].Y = rectangleCenter.Y + halfHeightOffset;

            // Swapping each point's X and Y offsets from the centre mirrors the shape across the
            // diagonal, turning an up or down arrow into a left or right one.
            if (A_ReflectAlongDiagonal)
            {
                for (int i = 0; i < arrowShape.Length; i++)
                {
                    // A copy is read because the X assignment would otherwise change the value the
                    // Y line uses.
                    var p = arrowShape[i];
                    arrowShape[i].X = rectangleCenter.X + (p.Y - rectangleCenter.Y);
                    arrowShape[i].Y = rectangleCenter.Y + (p.X - rectangleCenter.X);
                }
            }

            var existingMode = A_Graphics.SmoothingMode;
            try
            {
                // Anti-aliasing is off for crisp edges on the small shape, and the caller's mode
                // is restored even if drawing throws.
                A_Graphics.SmoothingMode = SmoothingMode.None;

                A_Graphics.FillPolygon(A_FillBrush, arrowShape);
                A_Graphics.DrawPolygon(A_OutlinePen, arrowShape);
            }
            finally
            {
                A_Graphics.SmoothingMode = existingMode;
            }
        }

        /// <summary>
        /// Scales points to pixels with horizontal DPI, rounding to the nearest pixel and never
        /// returning less than 1.
        /// </summary>
        private int PixelsWithDpi(int A_Value)
        {
            this.UpdateDpiSettings(null);
            return Math.Max(1, (int)Math.Round((float)(A_Value * (this.sc_DpiScaleFactors.Value.Width / 72f))));
        }

        /// <summary>
        /// Same as PixelsWithDpi but uses vertical DPI.
        /// </summary>
        private int PixelsWithDpiVertical(int A_Value)
        {
            this.UpdateDpiSettings(null);
            return Math.Max(1, (int)Math.Round((float)(A_Value * (this.sc_DpiScaleFactors.Value.Height / 72f))));
        }

        public HwSplitButton()
        {
        }

        /// <summary>
        /// With a menu assigned, the base handler, which raises the Click event, is skipped and the
        /// menu opens instead.
        /// </summary>
        protected override void OnClick(EventArgs e)
        {
            if (this.Menu == null)
            {
                base.OnClick(e);
            }
            else
            {
                this.ShowMenu();
            }
        }

        /// <summary>
        /// A press opens the menu at once, before any click completes; without a menu the normal
        /// press handling runs.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (this.Menu == null)
            {
                base.OnMouseDown(e);
            }
            else
            {
                this.ShowMenu();
            }
        }

        /// <summary>
        /// Selects the first item so keyboard navigation starts there, then shows the menu under
        /// the button's bottom-left corner. Returns false and shows nothing when there is no menu
        /// or it has no items.
        /// </summary>
        protected bool ShowMenu()
        {
            if (this.Menu != null && this.Menu.Items.Count > 0)
            {
                this.Menu.Items[0].Select();
                this.Menu.Show(this, 0, this.Height);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The base button is painted first and the arrow on top; this Graphics also supplies DPI
        /// if none was captured yet. At 96 DPI the strip is 27 pixels wide and inset 8 pixels on
        /// every side, leaving an 11-pixel-wide rectangle. Grey pens and brushes mark a disabled
        /// button.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            this.UpdateDpiSettings(e.Graphics);

            if (this.Menu != null)
            {
                Rectangle arrowRect = new Rectangle(this.ClientRectangle.Right - this.SplitWidthPx, this.ClientRectangle.Top, this.SplitWidthPx, this.ClientSize.Height);
                arrowRect.Inflate(-this.PixelsWithDpi(6), -this.PixelsWithDpiVertical(6));
                this.DrawDropDownArrow(
                    e.Graphics,
                    arrowRect,
                    this.Enabled ? SystemPens.ControlText : SystemPens.GrayText,
                    this.Enabled ? SystemBrushes.ControlText : SystemBrushes.GrayText,
                    false,
                    true);
            }
        }

        protected override void WndProc(ref Message m)
        {
            const int kWM_GETDLGCODE = 0x0087;

            // ask for the arrow keys when a key message is passed along, so OnKeyDown can handle navigation
            if (m.Msg == kWM_GETDLGCODE && m.LParam != IntPtr.Zero)
            {
                // 1 is the Win32 DLGC_WANTARROWS code, and it replaces whatever the base would
                // answer for this message.
                m.Result = new IntPtr(1);
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Down opens the menu. Right moves focus to the next tab stop and Left or Up to the
        /// previous one, wrapping around and entering nested containers. Other keys get default
        /// handling.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Down)
            {
                this.ShowMenu();
            }
            else if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Left || e.KeyCode == Keys.Up)
            {
                this.Parent?.SelectNextControl(this, e.KeyCode == Keys.Right, true, true, true);
            }
            else
            {
                base.OnKeyDown(e);
            }
        }
    }
}
