using System;
using System.Windows.Forms;
using VAOpsWinNet;
using WinForms = System.Windows.Forms;

namespace VAOpsWinForms
{
    /// <summary>
    /// This class is the base class for derived, concrete option pages. It has to 
    /// be derived to implement the CreateControl-method that has to be used to create the
    /// specific Control that will be embedded into the page.
    /// </summary>
    public abstract class VaOpsPage : VaOpsPageBase
    {

        #region internal members

        private WinForms.Control m_ctl;

        #endregion

        #region implementations

        /// <summary>
        /// Inherited classes have to implement this method to create and initialize the
        /// actual control that will be displayed as page content window.
        /// </summary>
        /// <returns>A System.Windows.Forms.Control derived control.</returns>
        protected abstract WinForms.Control CreateControl();

        protected override INativeWindowHook HookContent(nint content)
        {
            return new ControlHook(content, this);
        }

        /// <summary>
        /// This method will be called from VaOpsPageBase inside the CreateWindow method.
        /// We simply create the control here and reparent it to the given parent window.
        /// </summary>
        protected override nint CreateContent(nint parent)
        {
            m_ctl = CreateControl();
            m_ctl.CreateControl();
            NativeMethods.SetParent(m_ctl.Handle, parent);

            return m_ctl.Handle;
        }

        /// <summary>
        /// Only provided for dialog mode, usually never called - use that method to associate
        /// help with a specific WinForms based control that's part of the page.
        /// </summary>
        /// <param name="ctl">The control the corresponding help item shall be assigned to.</param>
        /// <param name="helpFile">The relative file name of the chm file. We only support chm type help files.</param>
        public void SetHelpForControl(WinForms.Control ctl, string helpFile)
        {
            AddHelpItem(new HelpItem(ctl, helpFile));
        }

        public override void OnPageCleanup(object sender, EventArgs args)
        {
            m_ctl = null;
            base.OnPageCleanup(sender, args);
        }

        #endregion

        #region class VaOpsPage
        protected class ControlHook : WinForms.NativeWindow, INativeWindowHook
        {
            private const int WM_DESTROY = 0x0002;

            private nint m_hwnd;
            private IMessageHandler m_handler;

            internal ControlHook(nint hWnd, IMessageHandler handler)
            {
                m_hwnd = hWnd;
                m_handler = handler;
            }

            public void BeginHook()
            {
                AssignHandle(m_hwnd);
            }

            public void EndHook()
            {
                ReleaseHandle();
            }

            public nint GetHandle()
            {
                return m_hwnd;
            }

            protected override void WndProc(ref Message m)
            {
                if (m_handler != null)
                {
                    bool h = false;
                    nint r = m_handler.OnMessage(m.HWnd, m.Msg, m.WParam, m.LParam, ref h);

                    if (h && (m.Msg != WM_DESTROY))
                    {
                        m.Result = r;
                        return;
                    }
                }

                if (m.Msg == WM_DESTROY)
                {
                    ReleaseHandle();
                    m_handler = null;
                }

                base.WndProc(ref m);
            }
        }

        public WinForms.Control Content => m_ctl;

        /// <summary>
        /// Initializes a new instance of the VAOpsPage class.
        /// </summary>
        protected VaOpsPage() : base()
        { }

        #endregion
    }
}
