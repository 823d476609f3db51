using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace VaWPFTheming.WindowGlow
{
    [Flags]
    internal enum WindowFlagsEx : uint
    {
        WS_EX_LAYERED = 0x00080000,
    }

    /// <summary>
    /// The user32/gdi32 calls, structs and constants of the glow windows and themed windows.
    /// </summary>
    public static class WinGlowAPI
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left, Top, Right, Bottom;

            public int X { get { return Left; } set { Right = value + Width; Left = value; } }
            public int Y { get { return Top; } set { Bottom = value + Height; Top = value; } }
            public int Width { get { return Right - Left; } set { Right = Left + value; } }
            public int Height { get { return Bottom - Top; } set { Bottom = Top + value; } }

            public void Deflate(int dx, int dy)
            {
                Left += dx; Right -= dx; Top += dy; Bottom -= dy;
            }

            public static explicit operator RECT(Rectangle r)
            {
                return new RECT { Left = r.Left, Top = r.Top, Right = r.Right, Bottom = r.Bottom };
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int x, y;
            public POINT(int x, int y) { this.x = x; this.y = y; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE
        {
            public int cx, cy;
            public SIZE(int cx, int cy) { this.cx = cx; this.cy = cy; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPOS
        {
            public IntPtr hwnd, hwndInsertAfter;
            public int x, y, cx, cy;
            public uint flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MINMAXINFO
        {
            public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BLENDFUNCTION
        {
            public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat;
        }

        public static class WM
        {
            public const int EXSTYLE = -20; // GWL_EXSTYLE
            public const int STYLE = -16; // GWL_STYLE
            public const int DESTROY = 0x0002;
            public const int SIZE = 0x0005;
            public const int ACTIVATE = 0x0006;
            public const int SETCURSOR = 0x0020;
            public const int GETMINMAXINFO = 0x0024;
            public const int WINDOWPOSCHANGED = 0x0047;
            public const int SYSCOMMAND = 0x0112;
            public const int TIMER = 0x0113;
            public const int MOUSEMOVE = 0x0200;
            public const int LBUTTONDOWN = 0x0201;
        }

        public static class WS_EX
        {
            public const int CONTEXTHELP = 0x00000400;
            public const int LAYERED = 0x00080000;
        }

        public static class WS
        {
            public const int MAXIMIZEBOX = 0x00010000;
            public const int MINIMIZEBOX = 0x00020000;
            public const int THICKFRAME = 0x00040000;
            public const int SYSMENU = 0x00080000;
            public const int CAPTION = 0x00C00000;
        }

        public static class LWA
        {
            public const uint ALPHA = 0x2;
        }

        [Flags]
        public enum SWP : uint
        {
            NOSIZE = 0x0001,
            NOMOVE = 0x0002,
            NOZORDER = 0x0004,
            NOACTIVATE = 0x0010,
            FRAMECHANGED = 0x0020,
        }

        public const uint SWP_NOSIZE = (uint)SWP.NOSIZE;
        public const uint SWP_NOMOVE = (uint)SWP.NOMOVE;
        public const int WM_ACTIVATE = WM.ACTIVATE;
        public const int WM_MOUSEACTIVATE = 0x0021;
        public const int MA_NOACTIVATE = 3;
        public const byte AC_SRC_OVER = 0x00;
        public const byte AC_SRC_ALPHA = 0x01;
        public const int ULW_ALPHA = 0x02;

        [DllImport("user32.dll")] public static extern IntPtr GetActiveWindow();
        [DllImport("user32.dll")] public static extern IntPtr SetActiveWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr GetParent(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] public static extern int GetWindowRgn(IntPtr hWnd, IntPtr hRgn);
        [DllImport("user32.dll")] public static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool redraw);
        [DllImport("user32.dll")] public static extern IntPtr SetTimer(IntPtr hWnd, IntPtr id, uint elapse, IntPtr timerProc);
        [DllImport("user32.dll")] public static extern bool KillTimer(IntPtr hWnd, IntPtr id);
        [DllImport("user32.dll")] public static extern IntPtr BeginDeferWindowPos(int numWindows);
        [DllImport("user32.dll")] public static extern IntPtr DeferWindowPos(IntPtr hWinPosInfo, IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SWP flags);
        [DllImport("user32.dll")] public static extern bool EndDeferWindowPos(IntPtr hWinPosInfo);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SWP flags);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr hWnd, int index, int newLong);
        [DllImport("user32.dll")] public static extern bool SetLayeredWindowAttributes(IntPtr hWnd, uint crKey, byte alpha, uint flags);
        [DllImport("user32.dll")] public static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize, IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int flags);
        [DllImport("user32.dll")] public static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);
        [DllImport("user32.dll")] public static extern bool UpdateWindow(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetThreadDpiAwarenessContext();
        [DllImport("user32.dll")] static extern int GetAwarenessFromDpiAwarenessContext(IntPtr context);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hDC);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr hObject);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hDC);
        [DllImport("gdi32.dll")] public static extern int GetDeviceCaps(IntPtr hDC, int index);

        /// <summary>Asks the window for its track sizes (WM_GETMINMAXINFO), starting from the system defaults.</summary>
        public static bool GetMinMaxInfo(IntPtr hWnd, out MINMAXINFO mmi)
        {
            mmi = new MINMAXINFO();
            mmi.ptMinTrackSize = new POINT(GetSystemMetrics(34), GetSystemMetrics(35)); // SM_CXMINTRACK, SM_CYMINTRACK
            mmi.ptMaxTrackSize = new POINT(GetSystemMetrics(59), GetSystemMetrics(60)); // SM_CXMAXTRACK, SM_CYMAXTRACK
            var ptr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MINMAXINFO)));
            try
            {
                Marshal.StructureToPtr(mmi, ptr, false);
                SendMessage(hWnd, WM.GETMINMAXINFO, IntPtr.Zero, ptr);
                mmi = (MINMAXINFO)Marshal.PtrToStructure(ptr, typeof(MINMAXINFO));
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>Converts sizes in points (1/72 inch) to pixels at the DPI of the window.</summary>
        public static void PointsToPixels(IntPtr hWnd, ref float width, ref float height)
        {
            float dpiX, dpiY;
            try
            {
                dpiX = dpiY = GetDpiForWindow(hWnd);
            }
            catch (EntryPointNotFoundException)
            {
                dpiX = dpiY = 0;
            }
            if (dpiX == 0)
            {
                var dc = GetDC(hWnd);
                dpiX = GetDeviceCaps(dc, 88); // LOGPIXELSX
                dpiY = GetDeviceCaps(dc, 90); // LOGPIXELSY
                ReleaseDC(hWnd, dc);
            }
            width = width * dpiX / 72f;
            height = height * dpiY / 72f;
        }

        /// <summary>False when the thread is per-monitor DPI aware: the glow chrome then can not follow DPI changes.</summary>
        public static bool IsPerMonitorDPIConsistent()
        {
            try
            {
                return GetAwarenessFromDpiAwarenessContext(GetThreadDpiAwarenessContext()) != 2; // DPI_AWARENESS_PER_MONITOR_AWARE
            }
            catch (EntryPointNotFoundException)
            {
                return true;
            }
        }
    }
}
