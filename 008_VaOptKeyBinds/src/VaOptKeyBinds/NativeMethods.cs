/*
 * Wraps user32 calls so WPF code can ask whether the cursor is over a native window or its
 * descendants, whether a handle is the active window, and whether any mouse capture is held.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Input;

namespace VaOptKeyBinds
{
  class NativeMethods
  {
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetCursorPos(out Point lpPoint);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr WindowFromPoint(Point p);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern Boolean IsChild(IntPtr hWndParent, IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern IntPtr GetCapture();

    [DllImport("user32.dll")]
    private static extern IntPtr GetActiveWindow();

    /// <summary>
    /// True when the window under the cursor is hWnd or a descendant; false if the cursor position
    /// cannot be read.
    /// </summary>
    public static bool IsMouseOverNativeWindow(IntPtr hWnd)
    {
      Point p;
      if (GetCursorPos(out p))
      {
        IntPtr at_point = WindowFromPoint(p);
        return ((at_point == hWnd) || IsChild(hWnd, at_point));
      }
      return false;
    }

    public static bool IsActiveWindow(IntPtr hWnd)
    {
      return (hWnd == GetActiveWindow());
    }

    public static bool IsMouseCaptured
    {
      get
      {
        return ((Mouse.Captured != null) || (GetCapture() != IntPtr.Zero));
      }
    }
  }
}
