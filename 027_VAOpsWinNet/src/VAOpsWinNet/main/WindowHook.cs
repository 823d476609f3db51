using System;
using System.Windows.Forms;

namespace VAOpsWinNet
{
    class WindowHook : NativeWindow
    {
        private const int WM_DESTROY = 0x0002;

        private IWindowHook hook;

        public WindowHook(IntPtr hWnd, IWindowHook hook)
        {
            this.hook = hook;
            AssignHandle(hWnd);
        }

        public void Detach()
        {
            ReleaseHandle();
            hook = null;
        }

        protected override void WndProc(ref Message m)
        {
            if (hook == null)
            {
                base.WndProc(ref m);
                ReleaseHandle();
                return;
            }
            try
            {
                if (m.Msg == WM_DESTROY)
                {
                    ReleaseHandle();
                }

                bool handling = false;
                IntPtr result = hook?.WindowProc(m.HWnd, m.Msg, m.WParam, m.LParam, ref handling, false) ?? m.Result;
                if (handling)
                {
                    m.Result = result;
                    return;
                }
                base.WndProc(ref m);
                result = hook?.WindowProc(m.HWnd, m.Msg, m.WParam, m.LParam, ref handling, true) ?? m.Result;
                if (handling)
                {
                    m.Result = result;
                }
            }
            finally
            {
                if (m.Msg == WM_DESTROY)
                {
                    hook = null;
                }
            }
        }
    }
}
