/*
 * Keeps WPF keyboard focus in step with the Win32 focus of the window that hosts a WPF element.
 * Focus events on the child record the last WPF element that held focus inside it. Window messages
 * passed to OnMessage restore that element when the native window gains focus and clear WPF focus
 * when the native window loses it. If WPF focus drops to nothing while the native window still has
 * focus, it is put back on the remembered element. WM_DESTROY triggers Cleanup, which unsubscribes
 * the handlers and releases the references.
 */
using System;using System.Windows;using System.Windows.Input;using VAOpsWinNet;
namespace VAOpsWPF
{
    internal class FocusHandler : IMessageHandler
    {
        UIElement m_child;
        /// <summary>
        /// The last focused element inside m_child. OnSetFocus and the lost-focus handler both
        /// restore focus to it.
        /// </summary>
        IInputElement m_last_focus;
        KeyboardFocusChangedEventHandler m_got_focus_eh;
        KeyboardFocusChangedEventHandler m_lost_focus_eh;
        /// <summary>
        /// Set on WM_SETFOCUS and cleared on WM_KILLFOCUS. It decides whether a loss of WPF focus
        /// should be undone.
        /// </summary>
        bool m_has_native_focus = false;

        #region constructor and cleanup

        /// <summary>Constructor</summary>
        public FocusHandler(UIElement ctl)
        {
            m_child = ctl;

            m_got_focus_eh = new KeyboardFocusChangedEventHandler(OnGotKeyboardFocus);
            m_lost_focus_eh = new KeyboardFocusChangedEventHandler(OnLostKeyboardFocus);

            // The final true subscribes with handledEventsToo, so the handlers still run when
            // another handler has already marked the event handled.
            m_child.AddHandler(UIElement.GotKeyboardFocusEvent, m_got_focus_eh, true);
            m_child.AddHandler(UIElement.LostKeyboardFocusEvent, m_lost_focus_eh, true);
        }
        /// <summary>Cleanup resources</summary>
        internal void Cleanup()
        {
            if (m_child != null)
            {
                // unsubscribe to events
                if (m_got_focus_eh != null)
                {
                    m_child.RemoveHandler(UIElement.GotKeyboardFocusEvent, m_got_focus_eh);
                    m_got_focus_eh = null;
                }
                if (m_lost_focus_eh != null)
                {
                    m_child.RemoveHandler(UIElement.LostKeyboardFocusEvent, m_lost_focus_eh);
                    m_lost_focus_eh = null;
                }
                m_child = null;
            }
            if (m_last_focus != null)
                m_last_focus = null;
        }
        #endregion

        /// <summary>
        /// Finds the Win32 window that should receive focus next, starting from the ancestor of
        /// handle that GetAncestor returns for flag 2. GetNextDlgTabItem takes a "previous" flag,
        /// which is why forward is negated. The result is zero when there is no ancestor.
        /// </summary>
        internal static IntPtr GetNextFocusElement(IntPtr handle, bool forward)
        {
            // find parent window
            IntPtr hWndParent = NativeMethods.GetAncestor(handle, 2);
            if (hWndParent != IntPtr.Zero)
                return NativeMethods.GetNextDlgTabItem(hWndParent, handle, !forward);
            return IntPtr.Zero;
        }

        private bool IsWPFFocusWithin
        {
            get
            {
                return (Keyboard.FocusedElement != null && Keyboard.FocusedElement is DependencyObject &&
                        (m_child == Keyboard.FocusedElement || IsWithinChild(
                            Keyboard.FocusedElement as DependencyObject)));
            }
        }

        private bool IsWithinChild(DependencyObject d)
        {
            // A focused ContentElement is not a Visual, and IsAncestorOf needs one. The loop
            // therefore climbs the logical tree to the nearest Visual or Visual3D before testing
            // whether it lies in m_child.
            while (d != null && !(d is System.Windows.Media.Visual) && !(d is System.Windows.Media.Media3D.Visual3D))
                d = LogicalTreeHelper.GetParent(d);
            return d != null && (d == m_child || m_child.IsAncestorOf(d));
        }

        private void OnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (IsWPFFocusWithin)
                m_last_focus = Keyboard.FocusedElement;
        }
        private void OnLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // check if there isn't any element in WPF having the focus
            if (e.NewFocus == null && m_has_native_focus && m_last_focus != null)
                Keyboard.Focus(m_last_focus);   // put back focus on the last WPF element having the focus
        }

        #region IMessageHandler Members

        /// <summary>
        /// Never sets handled and always returns zero, so every message still reaches the rest of
        /// the window's processing.
        /// </summary>
        public IntPtr OnMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // check for standard windows message we're interested in
            switch (msg)
            {
                case NativeMethods.WM_DESTROY:
                    Cleanup();
                    break;
                case NativeMethods.WM_SETFOCUS:
                    {
                        m_has_native_focus = true;
                        if (m_last_focus != null)
                            Keyboard.Focus(m_last_focus);   // put back focus on the last WPF element having the focus
                    }
                    break;
                case NativeMethods.WM_KILLFOCUS:
                    {
                        m_has_native_focus = false;
                        // Clears focus only when it lies inside this child, so focus held
                        // elsewhere in WPF is left alone.
                        if (IsWPFFocusWithin)
                            Keyboard.ClearFocus();
                    }
                    break;
            }
            return IntPtr.Zero;
        }

        #endregion
    }
}
