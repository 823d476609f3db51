/*
 * Draws a soft glow strip along one side of an owner window and lets the user drag that strip to
 * resize the owner. The glow is a borderless, layered, non-activating form. UpdateGlow paints a
 * gradient, plus cached corner bitmaps for the top and bottom strips, into a bitmap and pushes it
 * to the screen with per-pixel alpha. GetPlacement turns the owner's rectangle into this strip's
 * rectangle. The mouse handlers work in three steps: mouse down captures the cursor and snapshots
 * the owner rectangle, each move recomputes the owner rectangle within its min/max track sizes,
 * and mouse up resets that state. The owner is reached through a weak reference, and the current
 * drag side is shared with it through its _actualDrag field.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Security.Permissions;

namespace VaWPFTheming.WindowGlow
{
    [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
    internal class GlowForm : Form
    {
        /// <summary>
        /// Weak, so the glow form does not keep its GlowNativeWindow alive; OwnerGlow returns null
        /// once it has been collected.
        /// </summary>
        private WeakReference _ownerWeakRef;
        private Color _innerColor;
        private Color _outerColor;
        private Position _pos;
        private int _weight;
        /// <summary>
        /// Width (X) and height (Y) of the corner hit zones that GetDragPosition measures from the
        /// owner's window edges.
        /// </summary>
        private Point _cornerSizerWeight;
        private IntPtr _ownerHandle;
        private bool _dragResize;
        private int _borderWeight;
        private Point _dragPoint;
        /// <summary>
        /// DragPos.None means no resize is in progress; OnMouseMove uses this to choose between
        /// resizing the owner and only updating the hover cursor.
        /// </summary>
        private DragPos _dragPosition;
        /// <summary>
        /// Cached interpolation blend for the side gradient; UpdateGlow(Color, int, int, bool)
        /// clears it when the colors or sizes change.
        /// </summary>
        private ColorBlend _borderBlend;
        /// <summary>
        /// Miter makes DrawCorner flatten the quarter-circle corner into straight segments; Round
        /// keeps the arc.
        /// </summary>
        private CornerCup _cornerCup;
        /// <summary>
        /// Top-left corner image (bottom-left for a Bottom strip), built lazily by DrawCorner and
        /// disposed when the handle is destroyed or the glow is updated.
        /// </summary>
        private Bitmap _cornerBitmapLeft;
        private Bitmap _cornerBitmapRight;
        /// <summary>
        /// Owner window rectangle captured at mouse down; every move applies the total cursor
        /// offset to this snapshot rather than to the live rectangle.
        /// </summary>
        private WinGlowAPI.RECT _dragOwnerRect;

        public GlowForm(GlowNativeWindow owner, Color innerColor, Color outerColor, Position position, int weight, int borderWeight,
            CornerCup cornerCup, Point cornerSizerWeight, bool allowResize)
        {
            // The handle is read eagerly, so native calls keep working without dereferencing the
            // weak reference.
            _ownerHandle = owner.Handle;
            _ownerWeakRef = new WeakReference(owner);
            
            InitializeComponent();

            _outerColor = outerColor;
            _innerColor = innerColor;
            _pos = position;
            _weight = weight;
            _cornerSizerWeight = cornerSizerWeight;
            _dragResize = allowResize;
            _borderWeight = borderWeight;
            _dragPoint = new Point();
            _dragPosition = DragPos.None;
            _dragOwnerRect = new WinGlowAPI.RECT();
            _cornerCup = cornerCup;
            // Window title is the side followed by the owner handle as eight hex digits, for
            // example "LeftGlow" followed by the handle, so each glow window gets a distinct name.
            Text = string.Format("{0}Glow{1}", _pos, _ownerHandle.ToString("X8"));
        }

        /// <summary>
        /// Single-color form: the outer color is Transparent, which makes GetColorBlend fade the
        /// given color out in ten alpha steps instead of blending two colors.
        /// </summary>
        public GlowForm(GlowNativeWindow owner, Color color, Position position, int weight, int borderWeight, CornerCup cornerCup, Point cornerSizerWeight, bool resize = true)
            : this(owner, color, Color.Transparent, position, weight, borderWeight, cornerCup, cornerSizerWeight, resize)
        {
        }

        /// <summary>
        /// Sets up a borderless, zero-size, manually placed window with no taskbar entry;
        /// UpdateGlow later paints it at whatever Bounds the caller gives it.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();

            StartPosition = FormStartPosition.Manual;
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(0, 0);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "GlowForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;

            ResumeLayout(false);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The cached corner bitmaps are released with the handle; DrawCorner rebuilds them on
            // the next paint.
            base.OnHandleDestroyed(e);
            if (_cornerBitmapLeft != null)
            {
                _cornerBitmapLeft.Dispose();
                _cornerBitmapLeft = null;
            }
            if (_cornerBitmapRight != null)
            {
                _cornerBitmapRight.Dispose();
                _cornerBitmapRight = null;
            }
        }

        internal static IntPtr _defaultPerent = IntPtr.Zero;

        /// <summary>
        /// Maps the cursor's resize zone to the glow side that owns it. Corner zones count as Top
        /// or Bottom, because only those strips draw the corners.
        /// </summary>
        internal Position GetDragFormPosition()
        {
            var cp = Cursor.Position;
            var pos = GetDragPosition(cp.X, cp.Y);
            switch (pos)
            {
                case DragPos.Bottom:
                case DragPos.RightBottom:
                case DragPos.LeftBottom:
                    return Position.Bottom;
                case DragPos.LeftTop:
                case DragPos.RightTop:
                case DragPos.Top:
                    return Position.Top;
                case DragPos.Left:
                    return Position.Left;
                case DragPos.Right:
                    return Position.Right;
                default:
                    return Position.None;
            }
        }

        public enum CursorType { Default, SizeNS, SizeWE, SizeNESW, SizeNWSE }

        /// <summary>
        /// With specificForThis set, a resize cursor is returned only when the zone belongs to this
        /// strip. For example, the LeftTop corner gives SizeNWSE over the Top glow but Default over
        /// the Left glow. When resizing is disabled, the result is always Default.
        /// </summary>
        internal CursorType GetResizeCursor(bool specificForThis = true)
        {
            if (_dragResize)
            {
                var cp = Cursor.Position;
                var pos = GetDragPosition(cp.X, cp.Y);
                if (!specificForThis)
                    return GetResizeCursor(pos);
                switch (_pos)
                {
                    case Position.Left:
                        if (pos == DragPos.Left)
                            return GetResizeCursor(pos);
                        break;
                    case Position.Top:
                        if (pos == DragPos.Top || pos == DragPos.LeftTop || pos == DragPos.RightTop)
                            return GetResizeCursor(pos);
                        break;
                    case Position.Right:
                        if (pos == DragPos.Right)
                            return GetResizeCursor(pos);
                        break;
                    case Position.Bottom:
                        if (pos == DragPos.Bottom || pos == DragPos.LeftBottom || pos == DragPos.RightBottom)
                            return GetResizeCursor(pos);
                        break;
                }
            }
            return CursorType.Default;
        }
        /// <summary>
        /// Translates a resize zone into the cursor shape for that direction; None gives Default.
        /// </summary>
        internal static CursorType GetResizeCursor(DragPos pos)
        {
            switch (pos)
            {
                case DragPos.Bottom:
                case DragPos.Top:
                    return CursorType.SizeNS;
                case DragPos.Left:
                case DragPos.Right:
                    return CursorType.SizeWE;
                case DragPos.LeftBottom:
                case DragPos.RightTop:
                    return CursorType.SizeNESW;
                case DragPos.LeftTop:
                case DragPos.RightBottom:
                    return CursorType.SizeNWSE;
                default:
                    return CursorType.Default;
            }
        }

        /// <summary>
        /// Begins a resize: it records the start point and zone, tells the owner which side is
        /// being dragged, snapshots the owner rectangle, gives activation back to the owner, and
        /// captures the mouse so moves keep arriving outside this form. It sets both the WinForms
        /// cursor and the WPF override cursor.
        /// </summary>
        internal void StartDragResize()
        {
            if (_dragResize)
            {
                _dragPoint = Cursor.Position;
                _dragPosition = GetDragPosition(_dragPoint.X, _dragPoint.Y);
                var owner = OwnerGlow;
                if (owner != null)
                    owner._actualDrag = _dragPosition;
                WinGlowAPI.GetWindowRect(_ownerHandle, out _dragOwnerRect);
                WinGlowAPI.SetActiveWindow(_ownerHandle);
                Capture = true;
                switch (GetResizeCursor(_dragPosition))
                {
                    case CursorType.SizeWE:
                        Cursor = Cursors.SizeWE;
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.SizeWE;
                        break;
                    case CursorType.SizeNS:
                        Cursor = Cursors.SizeNS;
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.SizeNS;
                        break;
                    case CursorType.SizeNWSE:
                        Cursor = Cursors.SizeNWSE;
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.SizeNWSE;
                        break;
                    case CursorType.SizeNESW:
                        Cursor = Cursors.SizeNESW;
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.SizeNESW;
                        break;
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            StartDragResize();
        }

        /// <summary>
        /// Ends the resize by releasing the capture and the WPF override cursor, then resetting the
        /// drag state so later moves only update the hover cursor.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_dragResize)
            {
                Capture = false;
                System.Windows.Input.Mouse.OverrideCursor = null;
                _dragPoint = new Point();
                _dragPosition = DragPos.None;
                _dragOwnerRect = new WinGlowAPI.RECT();
                var owner = OwnerGlow;
                if (owner != null)
                    owner._actualDrag = _dragPosition;
                WinGlowAPI.SetActiveWindow(_ownerHandle);
            }
        }

        /// <summary>
        /// While dragging, the new owner rectangle is the mouse-down snapshot moved by the total
        /// cursor offset, with the dragged edge clamped to the owner's min/max track sizes. When
        /// not dragging, only the hover cursor is updated.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            if(_dragResize)
            {
                var p = Cursor.Position;
                if (_dragPosition != DragPos.None)
                {
                    WinGlowAPI.MINMAXINFO mmi;
                    WinGlowAPI.RECT rect;
                    if (WinGlowAPI.GetMinMaxInfo(_ownerHandle, out mmi) && WinGlowAPI.GetWindowRect(_ownerHandle, out rect))
                    {
                        var pointDrag = new Point(p.X - _dragPoint.X, p.Y - _dragPoint.Y);
                        // A zero offset means the cursor is back at the start point, so no move is
                        // needed.
                        if (!pointDrag.IsEmpty)
                        {
                            var newRect = _dragOwnerRect;
                            if (_dragPosition.HasFlag(DragPos.Top))
                            {
                                // Clamping the top edge: with bottom 400, min height 200, max
                                // height 1000 and a drag of +150 from top 100, top+dy is 250, then
                                // min(200, 250) gives 200, then max(-600, 200) gives 200, so the
                                // height stops at the 200 minimum.
                                newRect.Top = Math.Max(newRect.Bottom - mmi.ptMaxTrackSize.y, Math.Min(newRect.Bottom - mmi.ptMinTrackSize.y, newRect.Top + pointDrag.Y));
                            }
                            else if (_dragPosition.HasFlag(DragPos.Bottom))
                            {
                                newRect.Bottom = Math.Min(newRect.Top + mmi.ptMaxTrackSize.y, Math.Max(newRect.Top + mmi.ptMinTrackSize.y, newRect.Bottom + pointDrag.Y));
                            }
                            // Vertical and horizontal edges are handled independently, so corner
                            // zones (for example LeftTop = Left|Top) adjust two edges in one move.
                            if (_dragPosition.HasFlag(DragPos.Left))
                            {
                                newRect.Left = Math.Max(newRect.Right - mmi.ptMaxTrackSize.x, Math.Min(newRect.Right - mmi.ptMinTrackSize.x, newRect.Left + pointDrag.X));
                            }
                            else if (_dragPosition.HasFlag(DragPos.Right))
                            {
                                newRect.Right = Math.Min(newRect.Left + mmi.ptMaxTrackSize.x, Math.Max(newRect.Left + mmi.ptMinTrackSize.x, newRect.Right + pointDrag.X));
                            }
                            // MoveWindow and UpdateWindow are called only when the clamped
                            // rectangle differs from the owner's current one, which avoids
                            // repainting when the drag is pinned at a size limit.
                            if (!rect.Equals(newRect))
                            {
                                WinGlowAPI.MoveWindow(_ownerHandle, newRect.X, newRect.Y, newRect.Width, newRect.Height, true);
                                WinGlowAPI.UpdateWindow(_ownerHandle);
                            }
                        }
                    }
                }
                else
                {
                    // Not dragging, so only the hover cursor changes; a position outside every
                    // zone leaves the current cursor as it is.
                    var pos = GetDragPosition(p.X, p.Y);
                    switch (pos)
                    {
                        case DragPos.Left:
                        case DragPos.Right:
                            Cursor = Cursors.SizeWE;
                            break;
                        case DragPos.Top:
                        case DragPos.Bottom:
                            Cursor = Cursors.SizeNS;
                            break;
                        case DragPos.LeftTop:
                        case DragPos.RightBottom:
                            Cursor = Cursors.SizeNWSE;
                            break;
                        case DragPos.RightTop:
                        case DragPos.LeftBottom:
                            Cursor = Cursors.SizeNESW;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        protected override CreateParams CreateParams
        {
            // WS_EX_LAYERED lets the glow be drawn with per-pixel alpha
            // through UpdateLayeredWindow.
            get
            {
                CreateParams windowParams = base.CreateParams;
                windowParams.ExStyle = windowParams.ExStyle | (int)WindowFlagsEx.WS_EX_LAYERED;

                return windowParams;
            }
        }

        /// <summary>
        /// Returns null once the owner has been collected, so callers check the result before use.
        /// </summary>
        internal GlowNativeWindow OwnerGlow
        {
            get
            {
                if (_ownerWeakRef != null)
                    return _ownerWeakRef.Target as GlowNativeWindow;
                return null;
            }
        }

        /// <summary>
        /// Switches the owner's _traceMessages flag when the owner is still alive; otherwise it
        /// does nothing.
        /// </summary>
        private void EnableOwnerMessageTracing(bool enable)
        {
            var owner = OwnerGlow;
            if (owner != null)
                owner._traceMessages = enable;
        }

        /// <summary>
        /// Linear per-channel blend: the result moves from backColor at 0 to frontColor at 1. For
        /// black to white at 0.25, each color channel is 255 * 0.25 = 63.75, truncated to 63.
        /// </summary>
        private static Color InterpolateColor(Color backColor, float fraction, Color frontColor)
        {
            if (fraction == 1f)
            {
                return frontColor;
            }
            if (fraction == 0f)
            {
                return backColor;
            }
            var temp = (1f - fraction);
            var alpha = (int)((backColor.A * temp) + (frontColor.A * fraction));
            var red = (int)((backColor.R * temp) + (frontColor.R * fraction));
            var green = (int)((backColor.G * temp) + (frontColor.G * fraction));
            var blue = (int)((backColor.B * temp) + (frontColor.B * fraction));
            return Color.FromArgb(alpha, red, green, blue);
        }

        /// <summary>
        /// Ten stops, two fully opaque base colors followed by alphas 65, 46, 30, 19, 11, 8, 5 and
        /// 2. Reversing puts the faint end first for gradients that start at the outer edge.
        /// </summary>
        private static Color[] GetGlowColors(Color baseColor, bool reversed)
        {
            var colors = new[] { baseColor, baseColor, Color.FromArgb(65, baseColor), Color.FromArgb(46, baseColor), Color.FromArgb(30, baseColor),
                Color.FromArgb(19, baseColor), Color.FromArgb(11, baseColor), Color.FromArgb(8, baseColor), Color.FromArgb(5, baseColor), Color.FromArgb(2, baseColor) };
            if (reversed)
            {
                Array.Reverse(colors);
            }
            return colors;
        }

        /// <summary>
        /// Builds the gradient stops. If either color is Transparent, the other color fades out
        /// over ten alpha steps; otherwise three stops make a solid band of width border at the
        /// inner side. Inverted mirrors the positions so they still rise from 0 to 1. Power scales
        /// every stop's alpha.
        /// </summary>
        private static ColorBlend GetColorBlend(Color c0, Color c1, float border, bool inverted, float power = 1f)
        {
            var result = new ColorBlend();

            if (Color.Transparent.Equals(c0))
            {
                result.Colors = GetGlowColors(c1, true);
            }
            else if (Color.Transparent.Equals(c1))
            {
                result.Colors = GetGlowColors(c0, false);
            }
            else
            {

                // Three-color case: positions come out as [0, border, 1], or [0, 1-border, 1]
                // after inversion. Either way the solid band lies on the inner side.
                result.Colors = inverted ? new[] { c0, c1, c1 } : new[] { c0, c0, c1 };
            }

            if (power != 1f)
            {
                for (var i = 0; i < result.Colors.Length; i++)
                {
                    result.Colors[i] = Color.FromArgb((int)(result.Colors[i].A * power), result.Colors[i]);
                }
            }

            // Worked example with ten colors and border 0.1: p[1] and p[2] are about 0.1, pp =
            // 0.9/9 = 0.1, and p[3..8] are 0.2 to 0.7 with p[9] = 1. Inverted and reversed, this
            // gives [0, 0.3, 0.4, ..., 0.8, 0.9, 0.9, 1], so the last tenth stays at full color.
            var p = new float[result.Colors.Length];
            p[0] = 0f;
            p[1] = border + float.Epsilon;
            p[2] = p[1] + float.Epsilon;
            var pp = (1 - p[2]) / (p.Length - 1);
            for (var i = 3; i < p.Length - 1; i++)
            {
                p[i] = pp + p[i - 1];
            }
            p[p.Length - 1] = 1f;
            if (inverted)
            {
                for (var i = 0; i < p.Length; i++)
                {
                    p[i] = 1f - p[i];
                }
                Array.Reverse(p);
            }
            result.Positions = p;
            return result;
        }

        /// <summary>
        /// Midpoint of the given rectangle edge; None or any other value throws.
        /// </summary>
        private static Point GetRectSidePoint(Rectangle r, Position pos)
        {
            switch (pos)
            {
                case Position.Top:
                    return new Point(r.Left + (r.Width / 2), r.Top);
                case Position.Bottom:
                    return new Point(r.Left + (r.Width / 2), r.Bottom);
                case Position.Left:
                    return new Point(r.Left, r.Top + (r.Height / 2));
                case Position.Right:
                    return new Point(r.Right, r.Top + (r.Height / 2));
                default:
                    throw new InvalidOperationException("Not supported position!");
            }
        }

        enum Corner { LT, RT, RB, LB };
        /// <summary>
        /// Corner images are built once and then reused. The quarter pie from 180 to 270 degrees of
        /// a 2w-by-2w square fills a w-by-w bitmap whose gradient center is its bottom-right pixel.
        /// The right image is a horizontal mirror of the left one, and for a Bottom strip both are
        /// also flipped vertically.
        /// </summary>
        private void DrawCorner(Graphics gr, Corner corner)
        {
            if (_cornerBitmapLeft != null && _cornerBitmapRight != null)
            {
                var r = ClientRectangle;
                switch (corner)
                {
                    case Corner.LT:
                        gr.DrawImageUnscaled(_cornerBitmapLeft, r.Location);
                        break;
                    case Corner.RT:
                        // Right-hand corners sit in the last _weight pixels of the strip, matching
                        // the gap UpdateGlow leaves at each end of a Top or Bottom strip.
                        r.X = (r.Right - _weight);
                        gr.DrawImage(_cornerBitmapRight, r.Location);
                        break;
                    case Corner.LB:
                        r.Y = (r.Bottom - _weight);
                        gr.DrawImageUnscaled(_cornerBitmapLeft, r.Location);
                        break;
                    case Corner.RB:
                        r.Y = (r.Bottom - _weight);
                        r.X = (r.Right - _weight);
                        gr.DrawImageUnscaled(_cornerBitmapRight, r.Location);
                        break;
                }
            }
            else
            {
                using (var gp = new GraphicsPath())
                {
                    var r = ClientRectangle;
                    r.Width = _weight * 2;
                    r.Height = _weight * 2;

                    gp.AddPie(r, 180, 90);
                    if (_cornerCup == CornerCup.Miter)
                        gp.Flatten(new Matrix(), _weight / 2);

                    using (var pgb = new PathGradientBrush(gp))
                    {
                        pgb.CenterPoint = new PointF(r.X + (r.Width / 2), r.Y + (r.Height / 2));
                        pgb.CenterColor = _innerColor;
                        pgb.SurroundColors = new[] { _outerColor };
                        pgb.InterpolationColors = GetColorBlend(_outerColor, _innerColor, BorderBlendPos, true);
                        _cornerBitmapLeft = new Bitmap(_weight, _weight);
                        using (var cgr = Graphics.FromImage(_cornerBitmapLeft))
                        {
                            cgr.PixelOffsetMode = PixelOffsetMode.Half;
                            cgr.FillPath(pgb, gp);
                            using (var br = CreateSolidBrush(_innerColor))
                            {
                                // Fills the inner borderWeight square in solid color so the corner
                                // meets the solid bands of the adjacent strips.
                                cgr.FillRectangle(br, _weight - _borderWeight, _weight - _borderWeight, _borderWeight, _borderWeight);
                            }
                        }
                        _cornerBitmapRight = _cornerBitmapLeft.Clone() as Bitmap;
                        _cornerBitmapRight.RotateFlip(RotateFlipType.RotateNoneFlipX);
                        if (_pos == Position.Bottom)
                        {
                            _cornerBitmapLeft.RotateFlip(RotateFlipType.Rotate180FlipX);
                            _cornerBitmapRight.RotateFlip(RotateFlipType.Rotate180FlipX);
                        }
                        // With both bitmaps now cached, the recursive call takes the first branch
                        // and draws them.
                        DrawCorner(gr, corner);
                    }
                }
            }
        }

        public Color InnerColor { get { return _innerColor; } }
        public Color OuterColor { get { return _outerColor; } }
        public int Weight { get { return _weight; } }

        /// <summary>
        /// Does nothing when the size, weight, color and border are all unchanged. Otherwise it
        /// discards the cached blend and corner images so the repaint rebuilds them with the new
        /// values.
        /// </summary>
        public void UpdateGlow(Color newColor, int newWeight, int newBorderWeight, bool sizeChanged)
        {
            if (!sizeChanged && _weight == newWeight && _innerColor == newColor && _borderWeight == newBorderWeight)
                return;
            _weight = newWeight;
            _innerColor = newColor;
            _borderWeight = newBorderWeight;
            _borderBlend = null;
            if (_cornerBitmapLeft != null)
            {
                _cornerBitmapLeft.Dispose();
                _cornerBitmapLeft = null;
            }
            if (_cornerBitmapRight != null)
            {
                _cornerBitmapRight.Dispose();
                _cornerBitmapRight = null;
            }
            UpdateGlow();
        }

        /// <summary>
        /// Forces native window creation without showing the form, so Handle is available for
        /// UpdateLayeredWindow.
        /// </summary>
        public void EnsureHandle()
        {
            if (!IsHandleCreated)
                CreateHandle();
        }

        /// <summary>
        /// Fills with color c by tiling a 1x1 bitmap through a TextureBrush.
        /// </summary>
        private Brush CreateSolidBrush(Color c)
        {
            using (var bmp = new Bitmap(1, 1))
            {
                bmp.SetPixel(0, 0, c);
                return new TextureBrush(bmp);
            }
        }

        /// <summary>
        /// Fraction of the strip covered by the solid border, for example borderWeight 1 over
        /// weight 10 gives 0.1.
        /// </summary>
        private float BorderBlendPos
        {
            get
            {
                return ((float)_borderWeight / _weight);
            }
        }

        /// <summary>
        /// Renders the whole strip into an ARGB bitmap, then copies it through a memory DC to the
        /// layered window at (Left, Top). The cleanup in finally runs even when drawing throws.
        /// </summary>
        public void UpdateGlow()
        {
            var screenDc = WinGlowAPI.GetDC(IntPtr.Zero);

            var dc = WinGlowAPI.CreateCompatibleDC(screenDc);
            var hbitmap = IntPtr.Zero;
            var oldSelectedObject = IntPtr.Zero;

            try
            {
                using (var bmp = new Bitmap(Width, Height))
                {
                    using (var gr = Graphics.FromImage(bmp))
                    {
                        gr.PixelOffsetMode = PixelOffsetMode.Half;
                        var rc = ClientRectangle;
                        switch (_pos)
                        {
                            case Position.Left:
                                using (var lgb = new LinearGradientBrush(rc, _outerColor, _innerColor, LinearGradientMode.Horizontal))
                                {
                                    // Left and Top strips run from the outer color at the far edge
                                    // to the inner color next to the owner. Right and Bottom
                                    // strips swap the colors and use non-inverted stops.
                                    lgb.InterpolationColors = _borderBlend ?? (_borderBlend = GetColorBlend(_outerColor, _innerColor, BorderBlendPos, true));
                                    gr.FillRectangle(lgb, rc);
                                }
                                break;
                            case Position.Right:
                                using (var lgb = new LinearGradientBrush(rc, _innerColor, _outerColor, LinearGradientMode.Horizontal))
                                {
                                    lgb.InterpolationColors = _borderBlend ?? GetColorBlend(_innerColor, _outerColor, BorderBlendPos, false);
                                    gr.FillRectangle(lgb, rc);
                                }
                                break;
                            case Position.Top:
                                // Top and Bottom strips stretch _weight past each side of the
                                // owner (see CalcGlowPlacement), so the gradient is inset by that
                                // much at each end and DrawCorner fills the two ends.
                                rc.X += _weight;
                                rc.Width -= 2 * _weight;
                                using (var lgb = new LinearGradientBrush(rc, _outerColor, _innerColor, LinearGradientMode.Vertical))
                                {
                                    lgb.InterpolationColors = _borderBlend ?? GetColorBlend(_outerColor, _innerColor, BorderBlendPos, true);
                                    gr.FillRectangle(lgb, rc);
                                }
                                DrawCorner(gr, Corner.LT);
                                DrawCorner(gr, Corner.RT);
                                break;
                            case Position.Bottom:
                                rc.X += _weight;
                                rc.Width -= 2 * _weight;
                                using (var lgb = new LinearGradientBrush(rc, _innerColor, _outerColor, LinearGradientMode.Vertical))
                                {
                                    lgb.InterpolationColors = _borderBlend ?? GetColorBlend(_innerColor, _outerColor, BorderBlendPos, false);
                                    gr.FillRectangle(lgb, rc);
                                }
                                DrawCorner(gr, Corner.LB);
                                DrawCorner(gr, Corner.RB);
                                break;
                        }
                    }

                    // The bitmap passed has to be a 32bit depth with alpha channel
                    hbitmap = bmp.GetHbitmap(Color.FromArgb(0));

                    // This call associates the specified GDI object with the specified device context 
                    oldSelectedObject = WinGlowAPI.SelectObject(dc, hbitmap);

                    // The size of our window (in pixels)
                    var size = new WinGlowAPI.SIZE(Width, Height);

                    // The source of the GlowForm window (our bitmap)
                    var sourceLocation = new WinGlowAPI.POINT(0, 0);

                    // The destination for the GlowForm window (the screen)
                    var topPos = new WinGlowAPI.POINT(Left, Top);

                    // Fill in the blending structure
                    var blend = new WinGlowAPI.BLENDFUNCTION();
                    // SourceConstantAlpha 255 with AC_SRC_ALPHA makes the bitmap's own per-pixel
                    // alpha alone decide the transparency.
                    blend.BlendOp = WinGlowAPI.AC_SRC_OVER;
                    blend.BlendFlags = 0;
                    blend.SourceConstantAlpha = 255;
                    blend.AlphaFormat = WinGlowAPI.AC_SRC_ALPHA;

                    // Update the window
                    WinGlowAPI.UpdateLayeredWindow(Handle, screenDc, ref topPos, ref size, dc, ref sourceLocation, 0, ref blend, WinGlowAPI.ULW_ALPHA);
                }
            }
            finally
            {
                WinGlowAPI.ReleaseDC(IntPtr.Zero, screenDc);
                if (hbitmap != IntPtr.Zero)
                {
                    // The previous object is selected back before DeleteObject, because a GDI
                    // bitmap must not be deleted while it is selected into a DC.
                    WinGlowAPI.SelectObject(dc, oldSelectedObject);
                    WinGlowAPI.DeleteObject(hbitmap);
                }
                WinGlowAPI.DeleteDC(dc);
            }
        }

        /// <summary>
        /// Classifies a screen point against the owner's window rectangle. The four corner zones
        /// are tested first, then the rectangle is deflated by the corner sizes and a point beyond
        /// an edge gives that side. For owner (100,100)-(500,400) with corners (8,8), the point
        /// (105,105) gives LeftTop and (300,95) gives Top. Points inside the deflated rectangle, or
        /// a failed GetWindowRect, give None.
        /// </summary>
        private DragPos GetDragPosition(int x, int y)
        {
            WinGlowAPI.RECT r;
            if (WinGlowAPI.GetWindowRect(_ownerHandle, out r))
            {
                if (x < r.Left + _cornerSizerWeight.X && y < r.Top + _cornerSizerWeight.Y)
                {
                    return DragPos.LeftTop;
                }
                if (x > r.Right - _cornerSizerWeight.X && y < r.Top + _cornerSizerWeight.Y)
                {
                    return DragPos.RightTop;
                }
                if (x < r.Left + _cornerSizerWeight.X && y > r.Bottom - _cornerSizerWeight.Y)
                {
                    return DragPos.LeftBottom;
                }
                if (x > r.Right - _cornerSizerWeight.X && y > r.Bottom - _cornerSizerWeight.Y)
                {
                    return DragPos.RightBottom;
                }

                r.Deflate(_cornerSizerWeight.X, _cornerSizerWeight.Y);
                if (x < r.Left)
                {
                    return DragPos.Left;
                }
                if (x > r.Right)
                {
                    return DragPos.Right;
                }
                if (y < r.Top)
                {
                    return DragPos.Top;
                }
                if (y > r.Bottom)
                {
                    return DragPos.Bottom;
                }

            }
            return DragPos.None;
        }

        /// <summary>
        /// Sides are single bits and corners combine two, so HasFlag(Top) is true for Top, LeftTop
        /// and RightTop.
        /// </summary>
        [Flags]
        public enum DragPos
        {
            None = 0,
            Left = 1,
            Right = 2,
            Top = 4,
            Bottom = 8,
            LeftTop = Left | Top,
            RightTop = Right | Top,
            LeftBottom = Left | Bottom,
            RightBottom = Right | Bottom
        }

        public enum CornerCup
        {
            Miter = 0,
            Round = 1
        }

        public enum Position
        {
            None = -1,
            Left = 0,
            Top = 1,
            Right = 2,
            Bottom = 3
        }

        /// <summary>
        /// Computes this strip's screen rectangle from the owner's rectangle. While another side is
        /// being dragged, the Left or Right strip keeps its current X and width when the opposite
        /// horizontal edge moves, and the Top or Bottom strip keeps its Y and height when the
        /// opposite vertical edge moves.
        /// </summary>
        public WinGlowAPI.RECT GetPlacement(WinGlowAPI.RECT rect, DragPos actualDrag = DragPos.None)
        {
            CalcGlowPlacement(ref rect, _pos, _weight);
            var currentRect = (WinGlowAPI.RECT)Bounds;
            if (actualDrag != DragPos.None && _dragPosition != actualDrag)
            {
                if ((_pos == Position.Left && actualDrag.HasFlag(DragPos.Right)) || (_pos == Position.Right && actualDrag.HasFlag(DragPos.Left)))
                {
                    rect.X = currentRect.Left;
                    rect.Width = currentRect.Width;
                }
                else if ((_pos == Position.Top && actualDrag.HasFlag(DragPos.Bottom)) || (_pos == Position.Bottom && actualDrag.HasFlag(DragPos.Top)))
                {
                    rect.Y = currentRect.Top;
                    rect.Height = currentRect.Height;
                }
            }
            return rect;
        }

        /// <summary>
        /// Turns the owner rectangle into the strip just outside it. Top and Bottom are widened by
        /// weight on both ends to cover the corners. With owner (100,100)-(500,400) and weight 10:
        /// Top gives (90,90)-(510,100), Bottom gives (90,400)-(510,410), Left gives
        /// (90,100)-(100,400) and Right gives (500,100)-(510,400). A None position leaves the
        /// rectangle unchanged.
        /// </summary>
        private static void CalcGlowPlacement(ref WinGlowAPI.RECT rect, Position pos, int weight)
        {
            switch (pos)
            {
                case Position.Top:
                    rect.Top -= weight;
                    rect.Bottom = rect.Top + weight;
                    rect.Left -= weight;
                    rect.Right += weight;
                    break;
                case Position.Bottom:
                    rect.Top = rect.Bottom;
                    rect.Bottom = rect.Top + weight;
                    rect.Left -= weight;
                    rect.Right += weight;
                    break;
                case Position.Left:
                    rect.Left -= weight;
                    rect.Right = rect.Left + weight;
                    break;
                case Position.Right:
                    rect.Right += weight;
                    rect.Left = rect.Right - weight;
                    break;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Clicking the glow must not activate it, so mouse activation is answered with
            // MA_NOACTIVATE.
            if (m.Msg == WinGlowAPI.WM_MOUSEACTIVATE)
            {
                m.Result = new IntPtr(WinGlowAPI.MA_NOACTIVATE);
                return;
            }

            // A nonzero wParam means this form is being activated; activation is passed to the
            // owner instead.
            if (m.Msg == WinGlowAPI.WM_ACTIVATE && m.WParam != IntPtr.Zero)
            {
                WinGlowAPI.SetActiveWindow(_ownerHandle);
                m.Result = IntPtr.Zero;
                return;
            }

            base.WndProc(ref m);
        }
    }
}
