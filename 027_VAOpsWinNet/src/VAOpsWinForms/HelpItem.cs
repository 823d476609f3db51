/*
 * Links a Windows Forms control to a help file for the shared HtmlHelpItem handling. The
 * constructor stores the control and file name and subscribes the base class's focus handlers to
 * the control's focus events. Cleanup removes those handlers and clears the target, after which
 * Focus, IsFocusVisible and IsMouseOver report false and Target is null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using VAOpsWinNet;

namespace VAOpsWinForms
{
    public class HelpItem : VAOpsWinNet.HtmlHelpItem
    {

        private string m_file_name;
        private Control m_target = null;




        /// <summary>
        /// Initializes a new instance of the HelpItem class.
        /// </summary>
        /// <param name="ctl">The control that will be connected to the specified help topic.</param>
        /// <param name="helpFile">The html helpfile to use with the specified control.</param>
        public HelpItem(Control ctl, string helpFile) : base()
        {
            m_target = ctl;
            m_file_name = helpFile;

            // A null ctl fails here, since the events are subscribed on it at once; they stay
            // attached until Cleanup runs.
            m_target.GotFocus += OnGotKeyboardFocus;
            m_target.LostFocus += OnLostKeyboardFocus;
        }

        protected internal override void Cleanup()
        {
            if (m_target != null)
            {
                m_target.GotFocus -= OnGotKeyboardFocus;
                m_target.LostFocus -= OnLostKeyboardFocus;
                m_target = null;
            }

            base.Cleanup();
        }

        public override bool Focus()
        {
            return m_target != null && m_target.Focus();
        }

        public override string FileName => m_file_name;

        /// <summary>
        /// True only while the control has focus and the reply to message 297, sent to its handle,
        /// has its lowest bit clear.
        /// </summary>
        public override bool IsFocusVisible =>
            m_target != null && m_target.Focused && 
            !((((int)NativeMethods.SendMessage(m_target.Handle, 297u, IntPtr.Zero, IntPtr.Zero)) & 1) == 1);

        public override bool IsMouseOver
        {
            get
            {
                if (m_target == null || !m_target.Visible) 
                    return false;

                Point p0 = m_target.PointToClient(Control.MousePosition);

                if (m_target.ClientRectangle.Contains(p0))
                {
                    // Inside the client rectangle, the window under the cursor decides. The
                    // control itself counts. When the control is enabled, any child window of it
                    // counts. When it is disabled, a window that contains the control counts
                    // instead.
                    nint hw_over = NativeMethods.WindowFromPoint(Control.MousePosition);

                    if (m_target.Handle == hw_over)
                        return true;
                    else if (m_target.Enabled)
                        return NativeMethods.IsChild(m_target.Handle, hw_over);
                    else
                        return NativeMethods.IsChild(hw_over, m_target.Handle);
                }

                return false;
            }
        }

        public override object Target => m_target;


    }
}
