/*
 * Keyboard input site for an HwndSource. When WPF tab navigation runs past the last tab stop, it
 * passes focus to the next or previous Win32 dialog tab item of the hosting window.
 */
using System;using System.Windows.Input;using System.Windows.Interop;
namespace VAOpsWPF
{
    internal class KeyboardInputSite : IKeyboardInputSite
    {
        HwndSource _source;
        public KeyboardInputSite(HwndSource source)
        {
            _source = source;
        }
        public void Unregister() { }
        public bool OnNoMoreTabStops(TraversalRequest request)
        {
            // Try to focus on the next logicaltabitem in the window.
            bool forward = true;
            if (request != null)
            {
                // Directions not listed here, such as First or Last, keep the default of forward.
                switch (request.FocusNavigationDirection)
                {
                    case FocusNavigationDirection.Next:
                    case FocusNavigationDirection.Right:
                    case FocusNavigationDirection.Down:
                        forward = true;
                        break;
                    case FocusNavigationDirection.Previous:
                    case FocusNavigationDirection.Left:
                    case FocusNavigationDirection.Up:
                        forward = false;
                        break;
                }
            }
            IntPtr hWndFocusNext = FocusHandler.GetNextFocusElement(_source.Handle, forward);
            // Returning false tells WPF that no other window took focus.
            if (hWndFocusNext == IntPtr.Zero)
                return false;
            VAOpsWinNet.NativeMethods.SetFocus(hWndFocusNext);
            return true;
        }
        public IKeyboardInputSink Sink { get { return _source; } }
    }
}
