/*
 * Provides help metadata for one WPF input element, a help file name and focus and mouse state, to
 * an HtmlHelpItem base. The constructor forwards the target's keyboard focus events to the base
 * class handlers. Cleanup detaches them and drops the target before running the base cleanup.
 */
using System.Windows;
using System.Windows.Input;
using VAOpsWinNet;

namespace VAOpsWPF
{
    public class HelpItem : HtmlHelpItem
    {
        private string m_file_name;
        private IInputElement m_target;

        public HelpItem(IInputElement ctl, string helpFile)
        {
            m_target = ctl;
            m_file_name = helpFile;

            m_target.GotKeyboardFocus += new KeyboardFocusChangedEventHandler(TargetGotKeyboardFocus);
            m_target.LostKeyboardFocus += new KeyboardFocusChangedEventHandler(TargetLostKeyboardFocus);
        }
        protected internal override void Cleanup()
        {
            if (m_target != null)
            {
                // Removal works with a new delegate because delegates compare equal when they have
                // the same target and method.
                m_target.GotKeyboardFocus -= new KeyboardFocusChangedEventHandler(TargetGotKeyboardFocus);
                m_target.LostKeyboardFocus -= new KeyboardFocusChangedEventHandler(TargetLostKeyboardFocus);
                m_target = null;
            }
            base.Cleanup();
        }
        public override string FileName { get { return m_file_name; } }
        /// <summary>
        /// True only while the target has keyboard focus and the most recent input came from the
        /// keyboard, so focus gained by a mouse click does not count.
        /// </summary>
        public override bool IsFocusVisible { get { return m_target != null && Keyboard.FocusedElement == m_target && InputManager.Current.MostRecentInputDevice is KeyboardDevice; } }
        public override bool IsMouseOver { get { return m_target != null && m_target.IsMouseOver; } }
        public override object Target { get { return m_target; } }
        private void TargetGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            OnGotKeyboardFocus(sender, e);
        }
        private void TargetLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            OnLostKeyboardFocus(sender, e);
        }
        /// <summary>
        /// Returns false once Cleanup has cleared the target, as well as when the element refuses
        /// focus.
        /// </summary>
        public override bool Focus()
        {
            return m_target != null && m_target.Focus();
        }
    }
}
