using System;
using System.Runtime.InteropServices;

namespace VAOpsWinNet
{
    /// <summary>The user32 calls of the options dialog and its pages.</summary>
    internal static class NativeMethods
    {
        public const int WM_DESTROY = 0x0002;
        public const int WM_SETFOCUS = 0x0007;
        public const int WM_KILLFOCUS = 0x0008;
        public const int WM_USER = 0x0400;
        public const int GWL_EXSTYLE = -20;

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X, Y;
            public POINT(int x, int y) { X = x; Y = y; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;
            public int X => Left;
            public int Y => Top;
            public int Width => Right - Left;
            public int Height => Bottom - Top;
        }

        [DllImport("user32.dll")] public static extern IntPtr SetFocus(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);
        [DllImport("user32.dll")] public static extern IntPtr GetNextDlgTabItem(IntPtr hDlg, IntPtr hCtl, bool previous);
        [DllImport("user32.dll")] public static extern uint GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] public static extern uint SetWindowLong(IntPtr hWnd, int index, uint value);
        [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr hWnd, IntPtr parent);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool MoveWindow(IntPtr hWnd, int x, int y, int cx, int cy, bool repaint);
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(System.Drawing.Point pt);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT pt);
        [DllImport("user32.dll")] public static extern IntPtr GetCapture();
        [DllImport("user32.dll")] public static extern bool IsChild(IntPtr parent, IntPtr hWnd);
        [DllImport("user32.dll")] public static extern short GetKeyState(int key);
        [DllImport("user32.dll")] public static extern bool ScreenToClient(IntPtr hWnd, ref POINT pt);
        [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] public static extern int GetScrollPos(IntPtr hWnd, System.Windows.Forms.Orientation bar);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>True if the screen point lies over the window or one of its children.</summary>
        public static bool HitTest(IntPtr hWnd, int x, int y)
        {
            var over = WindowFromPoint(new System.Drawing.Point(x, y));
            return over != IntPtr.Zero && (over == hWnd || IsChild(hWnd, over));
        }
    }
}
