using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using static VaWPFTheming.WindowGlow.GlowForm;

namespace VaWPFTheming.WindowGlow
{
    /// <summary>
    /// A <see cref="NativeWindow"/> implementation that hooks onto the window and draws glow on its edges
    /// </summary>
    public class GlowNativeWindow : NativeWindow
    {
        private GlowForm[] _forms;

        private Color _activeColor;
        private Color _inactiveColor;

        private bool _isActive;

        private int _activeWeight;
        private int _inactiveWeight;

        private int _activeBorderWeight;
        private int _inactiveBorderWeight;

        private float _opacity;
        private float _opacityStep;
        private IntPtr _savedRegion;
        private InitialState _initState = InitialState.Normal;

        private bool _dragResizeOverlap; // fix drag-resizing when overlapping the target window

        /// <summary>
        /// Don't draw glow until some <see cref="Opacity"/> setter is called
        /// </summary>
        public enum InitialState
        {
            Normal = 0,
            ZeroOpacity = 1,
            EmptyRegion = 2,
        };

        /// <summary>
        /// Creates and initializes a new object of type <see cref="GlowNativeWindow"/>
        /// </summary>
        /// <param name="hwnd">Window handle. Can be obtained from Window.Handle or HwndSource.Handle</param>
        /// <param name="activeColor">Color of the active glow</param>
        /// <param name="activeWeight">Width of the active glow</param>
        /// <param name="activeBorderWeight">Represents the border weight of active glow</param>
        /// <param name="inactiveColor">Color of the inactive glow</param>
        /// <param name="inactiveWeight">Width of the inactive glow</param>
        /// <param name="inactiveBorderWeight">Represents the border weight of inactive glow</param>
        /// <param name="cornerSizerWeight">Specify the width of certain parts of the glow window for corner sizing</param>
        /// <param name="resize">If set to true, then this glow supports resizing</param>
        public GlowNativeWindow(IntPtr hwnd, Color activeColor, int activeWeight, int activeBorderWeight, Color inactiveColor, int inactiveWeight, int inactiveBorderWeight, Point cornerSizerWeight, bool resize, InitialState initState = InitialState.Normal, bool dragResizeOverlap = false)
        {
            _initState = initState;
            _savedRegion = IntPtr.Zero;
            _opacityStep = 0.0f;
            _opacity = initState == InitialState.Normal ? 1.0f : 0.0f;

            _activeColor = activeColor;
            _activeWeight = activeWeight;

            _inactiveColor = inactiveColor;
            _inactiveWeight = inactiveWeight;

            _activeBorderWeight = activeBorderWeight;
            _inactiveBorderWeight = inactiveBorderWeight;

            _dragResizeOverlap = dragResizeOverlap;

            _isActive = (WinGlowAPI.GetActiveWindow() == hwnd);

            _actualDrag = DragPos.None;

            AssignHandle(hwnd);

            Color color = _isActive ? _activeColor : _inactiveColor;
            int weight = _isActive ? _activeWeight : _inactiveWeight;
            int borderWeight = _isActive ? _activeBorderWeight : _inactiveBorderWeight;

            CornerCup cornerCup = CornerCup.Miter;

            try
            {
                GlowForm._defaultPerent = WinGlowAPI.GetParent(hwnd);

                // create our glow forms
                _forms = new GlowForm[]
                {
                    new GlowForm(this, color, Position.Left,   weight, borderWeight, cornerCup, cornerSizerWeight, resize),
                    new GlowForm(this, color, Position.Top,    weight, borderWeight, cornerCup, cornerSizerWeight, resize),
                    new GlowForm(this, color, Position.Right,  weight, borderWeight, cornerCup, cornerSizerWeight, resize),
                    new GlowForm(this, color, Position.Bottom, weight, borderWeight, cornerCup, cornerSizerWeight, resize)
                };
            }
            finally
            {
                GlowForm._defaultPerent = IntPtr.Zero;
            }

            // update our glow to the current location/rectangle
            if (WinGlowAPI.GetWindowRect(hwnd, out WinGlowAPI.RECT windowRect))
            {
                foreach (var form in _forms)
                    form.EnsureHandle();

                foreach (GlowForm form in _forms)
                {
                    var placement = form.GetPlacement(windowRect, DragPos.None);
                    form.Show(new HWNDWrapper(hwnd));
                    form.SetBounds(placement.Left, placement.Top, placement.Width, placement.Height);
                    form.UpdateGlow();
                }
            }

            if (_initState == InitialState.EmptyRegion)
            {
                _savedRegion = WinGlowAPI.CreateRectRgn(0, 0, 0, 0);
                if (WinGlowAPI.GetWindowRgn(Handle, _savedRegion) == 0)
                {
                    WinGlowAPI.DeleteObject(_savedRegion);
                    _savedRegion = IntPtr.Zero;
                }
                var noRegion = WinGlowAPI.CreateRectRgn(0, 0, 0, 0);
                WinGlowAPI.SetWindowRgn(Handle, noRegion, true);
            }

            // This fixes the reported bug when navigating between the same
            // editor window and another window via the keyboard and the
            // Glowing Windows would sometimes appear without any color because
            // they were not set as top level windows.
            WinGlowAPI.SetActiveWindow(hwnd);
        }

        internal bool IsValid => (Handle != IntPtr.Zero && HaveGlowForms);

        internal GlowForm.DragPos _actualDrag;
        internal void SetActualDrag(GlowForm.DragPos dragPos)
        {
            _actualDrag = dragPos;
        }

        bool HaveGlowForms => (null != _forms && 4 == _forms.Length);
        GlowForm GetGlowForm(GlowForm.Position pos) => HaveGlowForms ? _forms[(int)pos] : null;

        private void Cleanup()
        {
            WinGlowAPI.KillTimer(Handle, _dimmTimer);

            if(_forms != null)
            {
                foreach (Form form in _forms)
                {
                    form.TopLevel = false;
                    form.Close();
                    if (!form.IsDisposed)
                        form.Dispose();
                }
                _forms = null;
            }

            if (_savedRegion != IntPtr.Zero)
            {
                WinGlowAPI.DeleteObject(_savedRegion);
                _savedRegion = IntPtr.Zero;
            }
        }

        internal bool _traceMessages;

        private void UpdateGlow(WinGlowAPI.RECT rect, bool size_changed)
        {
            if (HaveGlowForms)
            {
                var hGroup = WinGlowAPI.BeginDeferWindowPos(4);
                try
                {
                    for (int i = 0; i < _forms.Length; i++)
                    {
                        var form = _forms[i];
                        WinGlowAPI.RECT placement = form.GetPlacement(rect, _actualDrag);
                        WinGlowAPI.DeferWindowPos(hGroup, form.Handle, Handle, placement.X, placement.Y, placement.Width, placement.Height, WinGlowAPI.SWP.NOACTIVATE);
                    }
                }
                finally
                {
                    WinGlowAPI.EndDeferWindowPos(hGroup);
                    UpdateGlowWindows(size_changed);
                }
            }
        }

        /// <summary>
        /// Animates the opacity of the glow see <seealso cref="Opacity"/>
        /// </summary>
        /// <param name="opacityStep">The OpacityStep parameter passed here is an amount to increment or decrement the opacity of the glow per timer tick.Sign determines the direction of animation</param>
        /// <param name="tick_ms">The tick parameter passed here is the number of milliseconds for each tick</param>
        public void AnimateOpacity(float opacityStep, uint tick_ms = 20)
        {
            _opacityStep = opacityStep;

            if (_opacityStep == 0.0f)
                WinGlowAPI.KillTimer(Handle, _dimmTimer);
            else
                WinGlowAPI.SetTimer(Handle, _dimmTimer, tick_ms, IntPtr.Zero);
        }

        static IntPtr _dimmTimer = new IntPtr(BitConverter.ToInt32(new[] { (byte)'D', (byte)'I', (byte)'M', (byte)'M' }, 0));

        void OnDimmTimer()
        {
            if (_opacityStep < 0.0f && _opacity > 0f)
            {
                Opacity = Math.Max(0.0f, _opacity + _opacityStep);
            }
            else if (_opacityStep > 0.0f && _opacity < 1f)
            {
                Opacity = Math.Min(1.0f, _opacity + _opacityStep);
            }

            if (_opacity == 0.0f || _opacity == 1.0f || _opacityStep == 0.0f)
            {
                WinGlowAPI.KillTimer(Handle, _dimmTimer);
                _opacityStep = 0.0f;
            }
        }

        /// <summary>
        /// Gets and Sets the opacity of the glow
        /// </summary>
        public float Opacity
        {
            get { return _opacity; }
            set
            {
                _opacity = value;

                var flags = WinGlowAPI.SWP.NOMOVE | WinGlowAPI.SWP.NOSIZE | WinGlowAPI.SWP.NOZORDER | WinGlowAPI.SWP.NOACTIVATE | WinGlowAPI.SWP.FRAMECHANGED;

                if (_opacity < 1.0f)
                {
                    int exStyle = WinGlowAPI.GetWindowLong(Handle, WinGlowAPI.WM.EXSTYLE);
                    exStyle |= WinGlowAPI.WS_EX.LAYERED;
                    WinGlowAPI.SetWindowLong(Handle, WinGlowAPI.WM.EXSTYLE, exStyle);

                    WinGlowAPI.SetLayeredWindowAttributes(Handle, 0, (byte)(_opacity * 255), WinGlowAPI.LWA.ALPHA);

                    if (_opacity != 0.0f && _initState == InitialState.EmptyRegion)
                    {
                        RestoreSavedRegion();
                    }

                    WinGlowAPI.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, flags);
                }
                else
                {
                    int exStyle = WinGlowAPI.GetWindowLong(Handle, WinGlowAPI.WM.EXSTYLE);
                    exStyle &= ~WinGlowAPI.WS_EX.LAYERED;
                    WinGlowAPI.SetWindowLong(Handle, WinGlowAPI.WM.EXSTYLE, exStyle);

                    if (_initState == InitialState.EmptyRegion)
                    {
                        RestoreSavedRegion();
                    }

                    WinGlowAPI.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, flags);
                }

                UpdateGlowWindows(false);
            }
        }

        private void RestoreSavedRegion()
        {
            WinGlowAPI.SetWindowRgn(Handle, _savedRegion, true);
            _savedRegion = IntPtr.Zero;
            _initState = InitialState.Normal;
        }

        void UpdateGlowWindows(bool size_changed)
        {
            if (HaveGlowForms)
            {
                Color color = _isActive ? _activeColor : _inactiveColor;
                int weight = _isActive ? _activeWeight : _inactiveWeight;
                int borderWeight = _isActive ? _activeBorderWeight : _inactiveBorderWeight;

                color = Color.FromArgb((int)(color.A * _opacity), color);

                //glow forms
                foreach (GlowForm form in _forms)
                    if (form.IsHandleCreated)
                        if (form.Visible)
                            form.UpdateGlow(color, weight, borderWeight, size_changed);
            }
        }

        /// <summary>
        /// Handles the messages of the original Window
        /// </summary>
        /// <param name="m">The <see cref="Message"/> parameter can't be null</param>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WinGlowAPI.WM.DESTROY: // we need to make sure we get rid of all sub windows
                    Cleanup();
                    ReleaseHandle();
                    break;

                case WinGlowAPI.WM.TIMER: // we get a timer notification when dimming/normal
                    if (m.WParam == _dimmTimer)
                        OnDimmTimer();
                    break;

                case WinGlowAPI.WM.ACTIVATE:
                    _isActive = m.WParam != IntPtr.Zero;
                    UpdateGlowWindows(true);
                    break;

                case WinGlowAPI.WM.SIZE:
                    {
                        if (m.WParam != IntPtr.Zero) // use actual window rect for actual_drag
                        if (WinGlowAPI.GetWindowRect(m.HWnd, out WinGlowAPI.RECT rect))
                            UpdateGlow(rect, true);
                        break;
                    }

                case WinGlowAPI.WM.WINDOWPOSCHANGED: // this is the final postion don't really need this because
                                          // WINDOWPOSCHANGING is better as far as refresh is concerned, but 
                                          // this msg is triggered in scenarios that WINDOWPOSCHANGING doesn't
                    {
                        WinGlowAPI.WINDOWPOS wp = (WinGlowAPI.WINDOWPOS)Marshal.PtrToStructure(m.LParam, typeof(WinGlowAPI.WINDOWPOS));

                        bool size_changed = (wp.flags & WinGlowAPI.SWP_NOSIZE) != WinGlowAPI.SWP_NOSIZE;
                        bool position_changed = (wp.flags & WinGlowAPI.SWP_NOMOVE) != WinGlowAPI.SWP_NOMOVE;

                        if ((position_changed || size_changed) &&
                             WinGlowAPI.GetWindowRect(m.HWnd, out WinGlowAPI.RECT pos))
                        {
                            if (position_changed && size_changed)
                            {
                                pos.Left = wp.x;
                                pos.Top = wp.y;
                                pos.Right = pos.Left + wp.cx;
                                pos.Bottom = pos.Top + wp.cy;
                            }
                            else if (position_changed)
                            {
                                pos.Right = wp.x + pos.Width;
                                pos.Bottom = wp.y + pos.Height;
                                pos.Left = wp.x;
                                pos.Top = wp.y;
                            }
                            else if (size_changed)
                            {
                                pos.Right = pos.Left + wp.cx;
                                pos.Bottom = pos.Top + wp.cy;
                            }

                            UpdateGlow(pos, size_changed);
                        }
                    }
                    break;

            }

            if (_dragResizeOverlap) // fix drag-resizing when overlapping the target window
            {
                if (m.Msg == WinGlowAPI.WM.MOUSEMOVE || m.Msg == WinGlowAPI.WM.SETCURSOR)
                {
                    if (HaveGlowForms)
                    {
                        base.WndProc(ref m);
                        var cursorType = _forms[0].GetResizeCursor(false);

                        if (Cursor.Current == Cursors.Default)
                            switch (cursorType)
                            {
                                case CursorType.SizeNS:
                                    Cursor.Current = Cursors.SizeNS;
                                    m.Result = new IntPtr(1);
                                    break;
                                case CursorType.SizeWE:
                                    Cursor.Current = Cursors.SizeWE;
                                    m.Result = new IntPtr(1);
                                    break;
                                case CursorType.SizeNESW:
                                    Cursor.Current = Cursors.SizeNESW;
                                    m.Result = new IntPtr(1);
                                    break;
                                case CursorType.SizeNWSE:
                                    Cursor.Current = Cursors.SizeNWSE;
                                    m.Result = new IntPtr(1);
                                    break;
                            }
                        return;
                    }
                }
                else if (m.Msg == WinGlowAPI.WM.LBUTTONDOWN)
                {
                    if (HaveGlowForms && Cursor.Current != Cursors.Default)
                    {
                        int index = (int)_forms[0].GetDragFormPosition();
                        if (index >= 0 && index < _forms.Length)
                        {
                            _forms[index].StartDragResize();
                            return;
                        }
                    }
                }
            }

            base.WndProc(ref m);
        }

        class HWNDWrapper : IWin32Window
        {
            IntPtr hWnd;
            public HWNDWrapper(IntPtr hWnd) { this.hWnd = hWnd; }

            #region IWin32Window Members

            public IntPtr Handle { get { return hWnd; } }

            #endregion
        }
    }
}
