/*
 * A WinForms button that, once a ContextMenuStrip is assigned to Menu, opens that menu below
 * itself instead of acting as a plain button, and paints a downward arrow in a strip at its right
 * edge. Pixel sizes come from point values scaled by a DPI cached in m_Dpi. That DPI is read from
 * the paint Graphics, or else from a Graphics created on the control's own handle, or else from
 * DpiHelper's device DPI. The button also claims the arrow keys: Down opens the menu, and Left,
 * Right and Up move focus among its siblings.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DradaVia.SourceLinks {
    public class HwSplitButton : Button {
        private const int WM_GETDLGCODE = 0x0087;
        private const int DLGC_WANTARROWS = 0x0001;

        private ContextMenuStrip m_Menu;
        /// <summary>
        /// Set at most once by EnsureDpi, which returns at once while a value is held, so every
        /// later scaling call reuses the first DPI found.
        /// </summary>
        private SizeF? m_Dpi;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue((string)null)]
        [Browsable(true)]
        public ContextMenuStrip Menu
        {
            get { return m_Menu; }
            set { m_Menu = value; }
        }

        private int SplitWidthPx
        {
            // 20 points wide; at 96 DPI, 96 / 72 * 20 = 26.67, which rounds to 27 px.
            get { return ScaleX(20); }
        }

        public HwSplitButton()
        {
        }

        /// <summary>
        /// Same formula as ScaleX, but without rounding and without the 1 px minimum.
        /// </summary>
        private float ScaleXExact(float points)
        {
            EnsureDpi(null);
            return m_Dpi.Value.Width / 72f * points;
        }

        private void EnsureDpi(Graphics graphics)
        {
            if (m_Dpi.HasValue)
                return;

            try {
                if (graphics != null) {
                    m_Dpi = new SizeF(graphics.DpiX, graphics.DpiY);
                } else {
                    if (!IsHandleCreated) {
                        // Makes sure a window handle exists before a Graphics is created for the
                        // control.
                        CreateHandle();
                    }
                    using (Graphics g = CreateGraphics()) {
                        m_Dpi = new SizeF(g.DpiX, g.DpiY);
                    }
                }
            } catch {
                // Fall back to the device DPI below
            } finally {
                // Both branches above set a value when they succeed, so this fallback is used only
                // when one of them threw.
                if (!m_Dpi.HasValue) {
                    m_Dpi = new SizeF((float)Microsoft.VisualStudio.PlatformUI.DpiHelper.DeviceDpiX, (float)Microsoft.VisualStudio.PlatformUI.DpiHelper.DeviceDpiY);
                }
            }
        }

        private void DrawArrow(Graphics graphics, Rectangle bounds, Pen pen, Brush brush, bool horizontal, bool pointDown)
        {
            Point center = new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
            // Size follows the bounds height, with a floor of 6. For a height of 14: half = 7,
            // baseY = 3, tipY = -4, so the base sits 3 px below centre and the tip 4 px above,
            // pointing up. pointDown negates both values to point the arrow down.
            int half = Math.Max(bounds.Height, 6) / 2;
            int left = -half;
            int baseY = half / 2;
            int tipY = baseY - half;
            if (pointDown) {
                baseY = -baseY;
                tipY = -tipY;
            }

            Point[] points = new Point[4];
            points[0].X = center.X + left;
            points[0].Y = center.Y + baseY;
            points[1].X = center.X;
            points[1].Y = center.Y + tipY;
            points[2].X = center.X + half;
            points[2].Y = center.Y + baseY;
            // The fourth point repeats the first to close the outline.
            points[3].X = center.X + left;
            points[3].Y = center.Y + baseY;

            if (horizontal) {
                for (int i = 0; i < points.Length; i++) {
                    Point pt = points[i];
                    // Swapping the x and y offsets reflects the triangle across the diagonal, so
                    // it points left or right instead.
                    points[i].X = center.X + (pt.Y - center.Y);
                    points[i].Y = center.Y + (pt.X - center.X);
                }
            }

            SmoothingMode oldMode = graphics.SmoothingMode;
            try {
                // The triangle is drawn without anti-aliasing, and the caller's mode is restored
                // even if drawing throws.
                graphics.SmoothingMode = SmoothingMode.None;
                graphics.FillPolygon(brush, points);
                graphics.DrawPolygon(pen, points);
            } finally {
                graphics.SmoothingMode = oldMode;
            }
        }

        private int ScaleX(int points)
        {
            EnsureDpi(null);
            // Results are never below 1 px; for example, 6 points at 96 DPI gives 8 px.
            return Math.Max(1, (int)Math.Round((double)(m_Dpi.Value.Width / 72f * points)));
        }

        private int ScaleY(int points)
        {
            EnsureDpi(null);
            return Math.Max(1, (int)Math.Round((double)(m_Dpi.Value.Height / 72f * points)));
        }

        protected override void OnClick(EventArgs e)
        {
            // While a menu is set, the base handler is skipped, so Click handlers are not raised.
            if (Menu == null) {
                base.OnClick(e);
                return;
            }
            ShowMenu();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (Menu == null) {
                base.OnMouseDown(e);
                return;
            }
            ShowMenu();
        }

        protected bool ShowMenu()
        {
            if (Menu != null && Menu.Items.Count > 0) {
                // Puts keyboard selection on the first item; an empty or missing menu shows
                // nothing and returns false.
                Menu.Items[0].Select();
                // Opens the menu at the button's bottom-left corner, in client coordinates.
                Menu.Show(this, 0, Height);
                return true;
            }
            return false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            EnsureDpi(e.Graphics);
            if (Menu != null) {
                Rectangle arrowBounds = new Rectangle(ClientRectangle.Right - SplitWidthPx, ClientRectangle.Top, SplitWidthPx, ClientSize.Height);
                // At 96 DPI the 27 px strip shrinks by 8 px on each side, leaving an 11 px width
                // and the client height minus 16 px.
                arrowBounds.Inflate(-ScaleX(6), -ScaleY(6));
                DrawArrow(e.Graphics, arrowBounds,
                    Enabled ? SystemPens.ControlText : SystemPens.GrayText,
                    Enabled ? SystemBrushes.ControlText : SystemBrushes.GrayText,
                    false, true);
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Take the arrow keys when asked during keyboard message processing
            if (m.Msg == WM_GETDLGCODE && m.LParam != IntPtr.Zero) {
                // Answers with only the arrow-key flag and skips base handling, so arrow keys
                // reach OnKeyDown.
                m.Result = (IntPtr)DLGC_WANTARROWS;
                return;
            }
            base.WndProc(ref m);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Down) {
                ShowMenu();
                return;
            }
            if (e.KeyCode == Keys.Right || e.KeyCode == Keys.Left || e.KeyCode == Keys.Up) {
                // Right moves forward and Left or Up move backward, among tab-stop controls only,
                // into nested containers, and wrapping at the ends.
                if (Parent != null) {
                    Parent.SelectNextControl(this, e.KeyCode == Keys.Right, true, true, true);
                }
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
