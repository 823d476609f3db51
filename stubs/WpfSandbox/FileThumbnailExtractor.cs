// Stands in for WpfSandbox.FileThumbnailExtractor (not in the tree): the Windows shell's thumbnail or icon
// of a file (IShellItemImageFactory) as a WPF ImageSource; null where the shell gives none.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WpfSandbox
{
    public static class FileThumbnailExtractor
    {
        [Flags]
        public enum GetThumbnailFlags
        {
            ResizeToFit = 0,
            BiggerSizeOk = 1,
            MemoryOnly = 2,
            IconOnly = 4,
            ThumbnailOnly = 8,
            InCacheOnly = 16,
        }

        public static ImageSource GetThumbnail(string fileName, int width, int height, GetThumbnailFlags flags)
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            if (SHCreateItemFromParsingName(fileName, IntPtr.Zero, ref iid, out var factory) != 0)
                return null;
            var hBitmap = IntPtr.Zero;
            try
            {
                if (factory.GetImage(new SIZE { cx = width, cy = height }, flags, out hBitmap) != 0)
                    return null;
                var source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally
            {
                if (hBitmap != IntPtr.Zero)
                    DeleteObject(hBitmap);
                Marshal.ReleaseComObject(factory);
            }
        }

        [ComImport, Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            [PreserveSig]
            int GetImage(SIZE size, GetThumbnailFlags flags, out IntPtr phbm);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SIZE
        {
            public int cx;
            public int cy;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, out IShellItemImageFactory factory);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
    }
}
