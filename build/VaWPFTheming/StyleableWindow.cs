using System;
using System.Runtime.InteropServices;

namespace VaWPFTheming
{
    public static class StyleableWindow
    {
        public static class SystemMenuManager
        {
            /// <summary>True while a window's system menu is open on the calling thread.</summary>
            public static bool IsShowingMenu
            {
                get
                {
                    var info = new GUITHREADINFO { cbSize = Marshal.SizeOf(typeof(GUITHREADINFO)) };
                    return GetGUIThreadInfo(GetCurrentThreadId(), ref info) && (info.flags & GUI_SYSTEMMENUMODE) != 0;
                }
            }

            const int GUI_SYSTEMMENUMODE = 0x00000008;

            [StructLayout(LayoutKind.Sequential)]
            struct GUITHREADINFO
            {
                public int cbSize, flags;
                public IntPtr hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
                public int left, top, right, bottom;
            }

            [DllImport("user32.dll")]
            static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO info);

            [DllImport("kernel32.dll")]
            static extern uint GetCurrentThreadId();
        }
    }
}
