/*
 * Supplies the helpers behind the file plugin's WPF previews and tooltips. These include a
 * GUID-to-tooltip converter, a case- and separator-insensitive path key, a keyboard-aware context
 * menu that fades while Ctrl is held, shell interop to reveal a file or open the Open With dialog,
 * and theme-aware brushes. HtmlToImageConverter renders a local HTML page or image on its own STA
 * thread and hands back a frozen BitmapSource. ImageViewer builds on ZoomableViewer, whose zoom
 * combo box keeps the current zoom, content and scroller in its Tag, while RtfViewer shows rich
 * text at a chosen line. WheelHandler tracks the element under the mouse so TextEditorHandler can
 * resize an editor with the wheel, storing the height in MarkerSettings' static per-marker state,
 * which ApplyContext must refresh before settings are read or written. TooltipCache keeps a few
 * built tooltip elements keyed by path and anchor, and discards them when a file's write time, the
 * theme or two plugin settings change.
 */
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Document;
using mshtml;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using DW = System.Windows;
using Microsoft.VisualStudio.Shell;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio;
using System.Xaml;
using System.Windows.Interop;
using Microsoft.VisualStudio.PlatformUI;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Security.Policy;
using System.Globalization;
using System.Linq.Expressions;
using DradaVia.SourceLinks;
using VaWPFTheming;

namespace FilePlugin
{
    /// <summary>
    /// Holds static helpers and nested helper types; its only state of its own is the lazily
    /// created converter.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Created on the first read of IdToContentConverter and shared by every binding after
        /// that.
        /// </summary>
        static IValueConverter _idConverter;
        /// <summary>
        /// The bound value is ignored by this converter; only the ConverterParameter, a GUID
        /// string, decides the result.
        /// </summary>
        public static IValueConverter IdToContentConverter
        {
            get
            {
                if (_idConverter == null)
                    _idConverter = new IdConverter();
                return _idConverter;
            }

        }
        /// <summary>
        /// Converts one way only: Convert parses a GUID from the converter parameter and returns
        /// that plugin instance's tooltip content from FilePlugin.FindInstance.
        /// </summary>
        private class IdConverter : IValueConverter
        {

            public object Convert(object value, Type targetType, object parameter,
                System.Globalization.CultureInfo culture)
            {
                // A null or non-string parameter yields null, so the binding target shows nothing.
                string strId = parameter as string;
                if (strId == null) return null;
                Guid guid;
                // A string that does not parse as a GUID returns null, as does a GUID for which
                // FindInstance returns null, through the null-conditional call.
                if (System.Guid.TryParse(strId, out guid))
                    return FilePlugin.FindInstance(guid)?.GetToolTipContent();
                return null;
            }

            /// <summary>
            /// Always returns null; values never flow back from the target.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter,
                System.Globalization.CultureInfo culture)
            {
                return null;
            }
        }


        /// <summary>
        /// Builds a comparison key character by character: ASCII a-z are shifted to A-Z by
        /// arithmetic, '/' becomes '\' (the alternate and primary separators on Windows), and
        /// characters above 0x7F go through Char.ToUpper. For example "c:/Src/ä.cs" becomes
        /// "C:\SRC\Ä.CS". Each replacement is one character, so the key is always as long as the
        /// path.
        /// </summary>
        internal static string KeyFromPath(string path)
        {
            StringBuilder sb = new StringBuilder(path);
            for (int i = 0; i < sb.Length; ++i)
            {
                char c = sb[i];
                // Characters in 0x00-0x7F other than lowercase letters and '/' (digits, uppercase,
                // punctuation) are copied unchanged.
                if (c >= 'a' && c <= 'z') // to upper case
                    sb[i] = (char)((c - 'a') + 'A');
                else if (c == Path.AltDirectorySeparatorChar)
                    sb[i] = Path.DirectorySeparatorChar;
                else if (c > 0x007F)
                    sb[i] = Char.ToUpper(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns a MyContextMenu; with themed true the menu pulls its implicit style from the
        /// theming resource dictionary.
        /// </summary>
        internal static System.Windows.Controls.ContextMenu CreateMenu(DradaVia.SourceLinks.MarkerContext ctx, bool themed)
        {
            return new MyContextMenu(ctx, themed);
        }

        /// <summary>
        /// Context menu that opens below the caret when invoked from the keyboard and focuses its
        /// first item. It records the popup window's screen position, and while open it polls the
        /// Ctrl key to fade its popup window.
        /// </summary>
        private class MyContextMenu : System.Windows.Controls.ContextMenu
        {
            /// <summary>
            /// Root visual of the popup's HwndSource; set in OnOpened, cleared in OnClosed, and
            /// faded by the timer.
            /// </summary>
            UIElement _root;
            /// <summary>
            /// Polling timer that exists only while the menu is open.
            /// </summary>
            DispatcherTimer _timer;

            internal MyContextMenu(MarkerContext ctx, bool themed)
            {
                // Merging the dictionary into this menu's own Resources before TryFindResource
                // lets the implicit ContextMenu style in it be found. If no style is found, Style
                // becomes null and the default look applies.
                if (themed)
                {
                    Resources.MergedDictionaries.Add(
                       new ResourceDictionary() { Source = new Uri("pack://application:,,,/VaWPFTheming;component/ThemedControls.xaml", UriKind.Absolute) });
                    Style = TryFindResource(typeof(System.Windows.Controls.ContextMenu)) as Style;
                }
                // Only menus opened without the mouse are repositioned; mouse-opened menus keep
                // the default placement at the pointer.
                if (ctx != null && !(bool)ctx.GetNamedProperty("IS_MOUSE_EVENT"))
                {
                    // Expects four doubles, two corners in screen coordinates (x1, y1, x2, y2).
                    // For example {100, 200, 102, 216} gives a 2x16 rectangle at (100, 200), and
                    // the menu opens just below it; any other array leaves placement unchanged.
                    double[] bounds = ctx.GetNamedProperty("CARET_BOUNDS_SCREEN") as double[];
                    if (bounds != null && bounds.Length == 4)
                    {
                        PlacementRectangle = new Rect(new Point(bounds[0], bounds[1]), new Point(bounds[2], bounds[3]));
                        Placement = PlacementMode.Bottom;
                    }
                }
            }

            /// <summary>
            /// Screen position of the popup window's top-left corner, captured in OnOpened; stays
            /// null until GetWindowRect succeeds once.
            /// </summary>
            internal Point? LastLocation { get; private set; }

            protected override void OnOpened(RoutedEventArgs e)
            {
                base.OnOpened(e);
                // Focusing the first item, expected to be a MenuItem, puts keyboard focus inside
                // the menu as soon as it opens.
                if (Items.Count > 0)
                    ((MenuItem)Items[0])?.Focus();
                // The popup has its own native window; its HwndSource supplies both the root
                // visual to fade and the handle passed to GetWindowRect.
                HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
                if (source != null)
                {
                    _root = source.RootVisual as UIElement;
                    if (_root != null)
                    {
                        // Each 20 ms tick moves opacity 0.1 toward its target, so a full fade from
                        // 1.0 down to 0.2 takes 8 ticks, about 160 ms.
                        _timer = new DispatcherTimer();
                        _timer.Interval = TimeSpan.FromMilliseconds(20);
                        _timer.Tick += _timer_Tick;
                        _timer.Start();
                    }
                    NativeMethods.RECT rect;
                    // GetWindowRect reports screen pixels; if it fails, LastLocation keeps its
                    // previous value.
                    if (NativeMethods.GetWindowRect(source.Handle, out rect))
                        LastLocation = new Point(rect.Left, rect.Top);
                }
            }

            /// <summary>
            /// Unhooks and stops the timer before dropping it, so no tick runs against a closed
            /// menu, then releases the root visual.
            /// </summary>
            protected override void OnClosed(RoutedEventArgs e)
            {
                base.OnClosed(e);
                if (_timer != null)
                {
                    _timer.Tick -= _timer_Tick;
                    _timer.Stop();
                    _timer = null;
                }
                _root = null;
            }

            /// <summary>
            /// While Ctrl is held, opacity drops by 0.1 per tick to a floor of 0.2, so the menu
            /// stays faintly visible; when released it climbs back to 1.0. From 1.0, three ticks
            /// with Ctrl give 0.7. HasFlag means Ctrl together with other modifiers also counts.
            /// </summary>
            private void _timer_Tick(object sender, EventArgs e)
            {
                if (_root != null)
                {
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                        _root.Opacity = Math.Max(_root.Opacity - 0.1, 0.2);
                    else
                        _root.Opacity = Math.Min(_root.Opacity + 0.1, 1.0);
                }
            }
        }


        /// <summary>
        /// Win32 declarations from user32, gdi32 and shell32 used by the menu, by the bitmap
        /// conversion and by the shell helpers.
        /// </summary>
        private static class NativeMethods
        {
            /// <summary>
            /// Fills RECT with the window's bounds in screen coordinates; SetLastError lets
            /// Marshal.GetLastWin32Error read the failure code.
            /// </summary>
            [DllImport("user32.dll", SetLastError = true)]
            public static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

            /// <summary>
            /// Sequential layout matches the native RECT: four 32-bit ints in left, top, right,
            /// bottom order, which must not be rearranged.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct RECT
            {
                public int Left;        // x position of upper-left corner  
                public int Top;         // y position of upper-left corner  
                public int Right;       // x position of lower-right corner  
                public int Bottom;      // y position of lower-right corner  
            }

            /// <summary>
            /// Frees an item ID list returned by ILCreateFromPathW; each non-zero pidl needs
            /// exactly one call.
            /// </summary>
            [DllImport("shell32.dll", ExactSpelling = true)]
            public static extern void ILFree(IntPtr pidlList);

            /// <summary>
            /// Frees a GDI object such as the HBITMAP produced by Bitmap.GetHbitmap, which the
            /// garbage collector does not release.
            /// </summary>
            [DllImport("gdi32.dll")]
            [return: MarshalAs(UnmanagedType.Bool)]
            public static extern bool DeleteObject(IntPtr hObject);

            /// <summary>
            /// Turns a file system path into a shell item ID list and returns IntPtr.Zero when the
            /// shell cannot parse the path; with ExactSpelling, the W entry point needs the Unicode
            /// marshalling set here.
            /// </summary>
            [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
            public static extern IntPtr ILCreateFromPathW(string pszPath);

            /// <summary>
            /// With cild 0 and no children array, the pidl itself is the item whose folder is
            /// opened and which gets selected; returns an HRESULT.
            /// </summary>
            [DllImport("shell32.dll", ExactSpelling = true)]
            public static extern int SHOpenFolderAndSelectItems(IntPtr pidlList, uint cild, IntPtr children, uint dwFlags);

            /// <summary>
            /// Shows the shell's Open With dialog for sFilename, owned by hwndParent. The flags
            /// show the "always use" checkbox and run the file with the chosen program.
            /// </summary>
            internal static void DoOpenFileWith(IntPtr hwndParent, string sFilename)
            {
                tagOPENASINFO oOAI = new tagOPENASINFO();
                oOAI.cszFile = sFilename;
                oOAI.cszClass = string.Empty;
                oOAI.oaifInFlags = tagOPEN_AS_INFO_FLAGS.OAIF_ALLOW_REGISTRATION | tagOPEN_AS_INFO_FLAGS.OAIF_EXEC;
                SHOpenWithDialog(hwndParent, ref oOAI);
            }

            /// <summary>
            /// Mirrors the native OPENASINFO: two wide-string pointers followed by the flags as a
            /// 32-bit int, and the field order must match it.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct tagOPENASINFO
            {
                [MarshalAs(UnmanagedType.LPWStr)]
                public string cszFile;
                [MarshalAs(UnmanagedType.LPWStr)]
                public string cszClass;
                [MarshalAs(UnmanagedType.I4)]
                public tagOPEN_AS_INFO_FLAGS oaifInFlags;
            }

            /// <summary>
            /// Bit flags combined with |; DoOpenFileWith passes ALLOW_REGISTRATION | EXEC, which is
            /// 0x1 | 0x4 = 5.
            /// </summary>
            [Flags]
            private enum tagOPEN_AS_INFO_FLAGS
            {
                OAIF_ALLOW_REGISTRATION = 0x00000001,   // Show "Always" checkbox
                OAIF_REGISTER_EXT = 0x00000002,   // Perform registration when user hits OK
                OAIF_EXEC = 0x00000004,   // Exec file after registering
                OAIF_FORCE_REGISTRATION = 0x00000008,   // Force the Always... check
                OAIF_HIDE_REGISTRATION = 0x00000020,   // vista: hide the "always use..." checkbox
                OAIF_URL_PROTOCOL = 0x00000040,   // vista: the "file" is actually a url protocol (e.g. "http:")
                OAIF_FILE_IS_URI = 0x00000080,   // win8: the location pointed to by the pcszFile parameter 
                                                 //       points to an asset located in a winstore container
                                                 //       and the app should be activated via the OpenFile
                                                 //       call in the Windows::ApplicationModel::Activation
                                                 //       namespace
            }

            /// <summary>
            /// The struct goes by ref so the marshaller passes the native function a pointer to its
            /// own native copy.
            /// </summary>
            [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
            static extern int SHOpenWithDialog(IntPtr hWndParent, ref tagOPENASINFO oOAI);

        }

        /// <summary>
        /// Opens Explorer on the containing folder with the file selected. Returns true when the
        /// shell call succeeds and false when the path cannot be turned into an ID list. It throws
        /// for a null or empty path and for a failure HRESULT.
        /// </summary>
        internal static bool SelectInFileExplorer(string fullPath)
        {
            // An empty string is also rejected, and it too gets ArgumentNullException.
            if (string.IsNullOrEmpty(fullPath))
                throw new ArgumentNullException("fullPath");

            // Relative paths are resolved against the process's current directory; GetFullPath
            // throws on malformed paths.
            fullPath = Path.GetFullPath(fullPath);

            IntPtr pidl = NativeMethods.ILCreateFromPathW(fullPath);
            if (pidl != IntPtr.Zero)
            {
                try
                {
                    // ThrowExceptionForHR throws only for failure HRESULTs (negative values);
                    // success codes fall through to return true.
                    Marshal.ThrowExceptionForHR(NativeMethods.SHOpenFolderAndSelectItems(pidl, 0, IntPtr.Zero, 0));
                    return true;
                }
                finally
                {
                    // The pidl is freed on both the success and the exception path.
                    NativeMethods.ILFree(pidl);
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the Open With dialog with the application's main window as its owner, so the
        /// dialog stays in front of it.
        /// </summary>
        internal static void OpenWithDialog(string path)
        {
            IntPtr hwnd = new WindowInteropHelper(Application.Current.MainWindow).Handle;
            NativeMethods.DoOpenFileWith(hwnd, path);

        }
        /// <summary>
        /// In themed mode reads the Visual Studio command bar text color; otherwise uses the system
        /// window-text color. A Color becomes a SolidColorBrush at the given opacity (default 0.3),
        /// frozen so it can be shared and cannot be changed. A resource that is not a Color falls
        /// back to ActiveBorderBrush at full opacity, and FindResource throws if the key is absent.
        /// </summary>
        internal static Brush GetBorderBrush(bool themed, double opacity = 0.3)
        {
            // SystemColors.WindowTextColor is always a Color, so the unthemed path always builds a
            // translucent brush.
            object colorObj = themed ? Application.Current.FindResource(VsColors.CommandBarTextActiveKey) : SystemColors.WindowTextColor;
            if (colorObj is Color)
            {
                SolidColorBrush brush = new SolidColorBrush((Color)colorObj);
                brush.Opacity = opacity;
                if (brush.CanFreeze)
                    brush.Freeze();
                return brush;
            }

            return SystemColors.ActiveBorderBrush;
        }

        /// <summary>
        /// Same pattern as GetBorderBrush for backgrounds: the command bar gradient-begin color or
        /// the system window color at the given opacity, falling back to WindowBrush.
        /// </summary>
        internal static Brush GetBGBrush(bool themed, double opacity = 0.3)
        {
            object colorObj = themed ? Application.Current.FindResource(VsColors.CommandBarGradientBeginKey) : SystemColors.WindowColor;
            if (colorObj is Color)
            {
                SolidColorBrush brush = new SolidColorBrush((Color)colorObj);
                brush.Opacity = opacity;
                if (brush.CanFreeze)
                    brush.Freeze();
                return brush;
            }

            return SystemColors.WindowBrush;
        }

        /// <summary>
        /// Looks up a brush key rather than a color, so the themed brush is returned as is, without
        /// a new brush or opacity; it falls back to ControlTextBrush when unthemed or when the
        /// resource is not a Brush.
        /// </summary>
        internal static Brush GetTextBrush(bool themed)
        {
            if (themed)
            {
                object brushObj = Application.Current.FindResource(VsBrushes.CommandBarTextActiveKey);
                if (brushObj is Brush)
                    return brushObj as Brush;
            }
            return SystemColors.ControlTextBrush;
        }

        /// <summary>
        /// Computes the perceived brightness of the Visual Studio window color as sqrt(0.241 R² +
        /// 0.691 G² + 0.068 B²); the weights sum to 1, so the result stays within 0-255, and below
        /// 128 counts as dark. For example, (30, 30, 30) gives 30, which is dark, and (245, 245,
        /// 245) gives 245, which is light. A value that is not a Color, or any exception, returns
        /// false.
        /// </summary>
        internal static bool IsDarkTheme
        {
            get
            {
                try
                {
                    object windowColor = Application.Current.FindResource(VsColors.WindowKey);
                    if (windowColor is Color)
                    {
                        Color heavyColor = (Color)windowColor;
                        // Green weighs most: pure green (0, 255, 0) scores about 212, which is
                        // light, while pure blue (0, 0, 255) scores about 66, which is dark.
                        return ( // dark color
                            128 > Math.Min(255, Math.Sqrt(
                                0.241 * heavyColor.R * heavyColor.R +
                                0.691 * heavyColor.G * heavyColor.G +
                                0.068 * heavyColor.B * heavyColor.B)));
                    }
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// StackPanel that merges the theming dictionary into its own resources, so themed controls
        /// placed inside find their implicit styles through the panel.
        /// </summary>
        internal class ToolTipPanel : StackPanel
        {
            internal ToolTipPanel(bool themed)
            {
                if (themed)
                {
                    Resources.MergedDictionaries.Add(
                       new ResourceDictionary() { Source = new Uri("pack://application:,,,/VaWPFTheming;component/ThemedControls.xaml", UriKind.Absolute) });
                }
            }
        }

        /// <summary>
        /// Hosts a Windows Forms WebBrowser inside WPF and navigates it to a local file with a
        /// fragment, so the page opens scrolled to the anchor. The browser and host are disposed on
        /// the first Unloaded, so a removed instance is not meant to be shown again.
        /// </summary>
        internal class AnchorBrowser : WindowsFormsHost
        {
            internal AnchorBrowser(string anchor, string path)
            {
                System.Windows.Forms.WebBrowser navBrowser = new System.Windows.Forms.WebBrowser();
                this.Child = navBrowser;

                navBrowser.ScriptErrorsSuppressed = true;
                this.Unloaded += AnchorBrowser_Unloaded;
                navBrowser.Navigate(new Uri(string.Format("file:///" + path + "#" + anchor)));
            }

            /// <summary>
            /// Removes its own subscription first so it runs once, then disposes the hosted
            /// browser, clears Child and disposes the host.
            /// </summary>
            private void AnchorBrowser_Unloaded(object sender, RoutedEventArgs e)
            {
                this.Unloaded -= AnchorBrowser_Unloaded;
                System.Windows.Forms.WebBrowser navBrowser = this.Child as System.Windows.Forms.WebBrowser;
                if (navBrowser != null)
                {
                    navBrowser.Dispose();
                    this.Child = null;
                }
                this.Dispose(true);
            }
        }

        /// <summary>
        /// All rendering happens inside the constructor, which blocks on a dedicated STA thread for
        /// up to the timeout. Callers read BmpSource for the result and Error for a failure or
        /// timeout. The bitmap field is a working buffer filled by wb_DocumentCompleted, and the
        /// constructor disposes it before returning.
        /// </summary>
        internal class HtmlToImageConverter : IDisposable
        {
            /// <summary>
            /// HtmlPage navigates straight to the file; Image wraps the file in a minimal HTML page
            /// with one img element.
            /// </summary>
            internal enum PathType { HtmlPage, Image }
            string _anchor;
            int _timeout;
            int _maxSize;
            PathType _pathType;
            /// <summary>
            /// Its elapsed time is compared with _timeout by the navigation handlers, which stop
            /// the browser once the limit is reached.
            /// </summary>
            Stopwatch _sw = new Stopwatch();

            /// <summary>
            /// Written by wb_DocumentCompleted on the rendering thread and read by the constructor
            /// after that thread ends or is aborted.
            /// </summary>
            internal System.Drawing.Bitmap bitmap;
            /// <summary>
            /// Frozen WPF copy of the rendered bitmap; stays null when nothing was rendered.
            /// </summary>
            internal BitmapSource BmpSource;
            /// <summary>
            /// Holds the exception raised while rendering, or a timeout exception; null after a
            /// clean render.
            /// </summary>
            internal Exception Error;
            /// <summary>
            /// maxSize is in 96-DPI units and is scaled to device pixels on the rendering thread;
            /// timeout is in milliseconds and bounds the whole render.
            /// </summary>
            internal HtmlToImageConverter(string path, PathType pathType, string anchor, int maxSize, int timeout = 2000)
            {
                _anchor = anchor;
                _timeout = timeout;
                _maxSize = maxSize;
                _pathType = pathType;
                // WebBrowser is an ActiveX control that needs an STA thread with a message loop,
                // so it lives on this thread, and Application.Run pumps messages until
                // DocumentCompleted calls ExitThread.
                System.Threading.Thread th = new System.Threading.Thread(() =>
                {
                    System.Windows.Forms.WebBrowser browser = new System.Windows.Forms.WebBrowser();
                    try
                    {
                        browser.DocumentCompleted += wb_DocumentCompleted;
                        browser.ProgressChanged += wb_ProgressChanged;
                        browser.Navigated += wb_Navigated;
                        browser.ScrollBarsEnabled = false;
                        browser.ScriptErrorsSuppressed = true;
                        // CreateControl creates the window handle, which CreateGraphics needs in
                        // order to read the DPI before sizing.
                        browser.CreateControl();
                        using (System.Drawing.Graphics gr = browser.CreateGraphics())
                        {
                            // Scales the viewport from 96-DPI units; for example, maxSize 400 at
                            // 144 DPI gives 600 device pixels on each side.
                            browser.Width = (int)(_maxSize * (gr.DpiX / 96.0));
                            browser.Height = (int)(_maxSize * (gr.DpiY / 96.0));
                        }
                        switch (_pathType)
                        {
                            case PathType.HtmlPage:
                                {
                                    browser.Navigate(new Uri(string.Format("file:///{0}", path)));
                                    break;
                                }
                            case PathType.Image:
                                {
                                    // The image URI is passed through PluginUtils.EncodeXML and
                                    // placed in an img src inside HTML given via DocumentText, so
                                    // the image is laid out and measured like a page.
                                    string imagePath = string.Format("file:///{0}", path);
                                    imagePath = PluginUtils.EncodeXML(imagePath, true);
                                    string htmlText = @"<!DOCTYPE html><body>" +
								@"<img src=""" + imagePath + @"""/>" +
                                                   @"</body></html>";
                                    browser.DocumentText = htmlText;
                                    break;
                                }
                        }
                        // Blocks in a message loop until wb_DocumentCompleted calls ExitThread or
                        // the timeout path aborts this thread.
                        System.Windows.Forms.Application.Run();
                    }
                    catch (Exception e)
                    {
                        // The abort comes from the timeout path, which has already set Error to
                        // the timeout message, so it is not recorded again.
                        if (e is System.Threading.ThreadAbortException) { }
                        else
                        {
                            Error = e;
                        }
                    }
                    finally
                    {
                        // Runs on the rendering thread: stops loading, removes all three handlers
                        // and disposes the browser on the thread that created it.
                        browser.Stop();
                        browser.Navigated -= wb_Navigated;
                        browser.ProgressChanged -= wb_ProgressChanged;
                        browser.DocumentCompleted -= wb_DocumentCompleted;
                        browser.Dispose();
                    }
                });
                try
                {
                    // The apartment state must be set before Start; SetApartmentState throws once
                    // the thread is running.
                    th.SetApartmentState(System.Threading.ApartmentState.STA);
                    th.Start();
                    // Waits at most timeout milliseconds; a thread still alive afterwards is
                    // aborted and the result is reported as a timeout.
                    th.Join(timeout);
                    if (th.IsAlive)
                    {
                        Error = new Exception("HTML rendering timed out.");
                        th.Abort();
                    }
                    // GetHbitmap makes a GDI HBITMAP copy of the GDI+ bitmap and
                    // CreateBitmapSourceFromHBitmap copies it again into WPF, so the HBITMAP is
                    // deleted right after in finally.
                    if (bitmap != null)
                    {
                        IntPtr hBitmap = bitmap.GetHbitmap();
                        try
                        {
                            // Int32Rect.Empty takes the whole bitmap, and the size options keep
                            // the source's pixel size.
                            BmpSource = Imaging.CreateBitmapSourceFromHBitmap(
                                hBitmap,
                                IntPtr.Zero,
                                Int32Rect.Empty,
                                BitmapSizeOptions.FromWidthAndHeight(bitmap.Width, bitmap.Height)
                            );
                        }
                        finally
                        {
                            NativeMethods.DeleteObject(hBitmap);
                        }
                        // Freezing makes BmpSource read-only and usable from threads other than
                        // the one that created it.
                        if (BmpSource.CanFreeze)
                            BmpSource.Freeze();
                    }
                }
                finally
                {
                    // The GDI+ bitmap is released whether or not the conversion succeeded; only
                    // BmpSource outlives the constructor.
                    if (bitmap != null)
                    {
                        bitmap.Dispose();
                        bitmap = null;
                    }
                }
            }

            /// <summary>
            /// Stops further loading once the elapsed time reaches _timeout.
            /// </summary>
            private void wb_Navigated(object sender, System.Windows.Forms.WebBrowserNavigatedEventArgs e)
            {
                if (_sw.ElapsedMilliseconds >= _timeout)
                    (sender as System.Windows.Forms.WebBrowser)?.Stop();
            }
            private void wb_ProgressChanged(object sender, System.Windows.Forms.WebBrowserProgressChangedEventArgs e)
            {
                // DoEvents pumps pending messages during progress updates; the same timeout check
                // then stops loading if the limit has been passed.
                System.Windows.Forms.Application.DoEvents();
                if (_sw.ElapsedMilliseconds >= _timeout)
                    (sender as System.Windows.Forms.WebBrowser)?.Stop();
            }

            /// <summary>
            /// Measures an element's whole scrollable content box and converts it from content to
            /// global coordinates through the document's IDisplayServices. Returns true with the
            /// rectangle when both COM interfaces are available; otherwise it returns false with an
            /// empty rectangle, for example for a null element.
            /// </summary>
            public static bool GetElemRect(System.Windows.Forms.HtmlElement elem,
                                           System.Drawing.Graphics gr,
                                           out System.Drawing.Rectangle rect)
            {
                var htmlDoc3 = elem?.Document.DomDocument as IDisplayServices;
                var htmlElem3 = elem?.DomElement as IHTMLElement2;
                if (htmlDoc3 != null && htmlElem3 != null)
                {
                    tagRECT tagElementRec = new tagRECT();
                    // The rectangle starts at the current scroll offset and spans scrollWidth by
                    // scrollHeight, so it covers the full content and not just the visible part;
                    // scrollTop 0 and scrollHeight 1200 give top 0 and bottom 1200.
                    tagElementRec.left = htmlElem3.scrollLeft;
                    tagElementRec.top = htmlElem3.scrollTop;
                    tagElementRec.right = htmlElem3.scrollLeft + htmlElem3.scrollWidth;
                    tagElementRec.bottom = htmlElem3.scrollTop + htmlElem3.scrollHeight;
                    // TransformRect rewrites the struct in place, hence ref.
                    htmlDoc3.TransformRect(ref tagElementRec, _COORD_SYSTEM.COORD_SYSTEM_CONTENT, _COORD_SYSTEM.COORD_SYSTEM_GLOBAL, htmlElem3 as IHTMLElement);
                    // Converts from left/top/right/bottom edges to x, y, width and height.
                    rect = new System.Drawing.Rectangle(
                        tagElementRec.left,
                        tagElementRec.top,
                        tagElementRec.right - tagElementRec.left,
                        tagElementRec.bottom - tagElementRec.top);
                    return true;
                }
                rect = default(System.Drawing.Rectangle);
                return false;
            }
            /// <summary>
            /// Finds the anchor, fits the viewport to the content, scrolls the anchor to the top,
            /// draws the browser into bitmap and, for images, scales it down to maxSize. The
            /// finally block always ends the message loop, so the constructor's Join returns
            /// whether this succeeds or fails.
            /// </summary>
            private void wb_DocumentCompleted(object sender, System.Windows.Forms.WebBrowserDocumentCompletedEventArgs e)
            {
                try
                {
                    System.Windows.Forms.WebBrowser browser = ((System.Windows.Forms.WebBrowser)sender);
                    System.Windows.Forms.HtmlElement elemAnchor = null;
                    // Looks first for an element whose id is the anchor, then for the first link
                    // whose Name attribute equals it exactly; with no match, elemAnchor stays null
                    // and the page is captured as if no anchor were given.
                    if (_anchor != null)
                    {
                        var en = browser.Document.GetElementById(_anchor);
                        if (en != null)
                        {
                            elemAnchor = en;
                        }
                        else
                        {
                            foreach (System.Windows.Forms.HtmlElement elem in browser.Document.Links)
                            {
                                if (_anchor.Equals(elem.GetAttribute("Name")))
                                {
                                    elemAnchor = elem;
                                    break;
                                }
                            }
                        }
                    }
                    using (System.Drawing.Graphics gr = browser.CreateGraphics())
                    {
                        System.Drawing.Rectangle bodyRect;
                        if (GetElemRect(browser.Document.Body, gr, out bodyRect))
                        {
                            if (elemAnchor != null)
                            {
                                System.Drawing.Rectangle anchorRect;
                                if (GetElemRect(elemAnchor, gr, out anchorRect))
                                {
                                    // Space needed from the anchor to the end of the body. With
                                    // body top 0 and bottom 2000 and the anchor at 1700, this
                                    // gives 300, and the viewport shrinks to 300 if it was taller,
                                    // so the capture is not padded below the document's end.
                                    int height = bodyRect.Bottom - (anchorRect.Top - bodyRect.Top);
                                    if (height < browser.Height)
                                        browser.Height = height;
                                }
                            }
                            else
                            {
                                // Without an anchor the height is bottom + top, the content plus a
                                // gap below equal to the one above; top 8 and bottom 300 give 308,
                                // and the viewport only ever shrinks here.
                                if (bodyRect.Bottom + bodyRect.Top < browser.Height)
                                {
                                    browser.Height = bodyRect.Bottom + bodyRect.Top;
                                }
                                // For images the viewport may grow past maxSize so the whole image
                                // is drawn; the result is scaled back down after drawing.
                                if (PathType.Image == _pathType)
                                {
                                    if (browser.Width < bodyRect.Right + bodyRect.Left)
                                        browser.Width = bodyRect.Right + bodyRect.Left;
                                    if (browser.Height < bodyRect.Bottom + bodyRect.Top)
                                        browser.Height = bodyRect.Bottom + bodyRect.Top;
                                }
                            }
                        }
                        // scroll to position the anchor at the top
                        elemAnchor?.ScrollIntoView(true);
                        // The bitmap takes the browser's final size and its resolution from gr.
                        bitmap = new System.Drawing.Bitmap(browser.Width, browser.Height, gr);
                        System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
                        browser.DrawToBitmap(bitmap, rect);
                        if (PathType.Image == _pathType)
                        {
                            int maxWidth = (int)(_maxSize * (gr.DpiX / 96.0));
                            int maxHeight = (int)(_maxSize * (gr.DpiY / 96.0));
                            if (bitmap.Height > maxHeight || bitmap.Width > maxWidth)
                            {
                                // The divisor is the larger of the height and width overflow
                                // ratios, so both fit and the aspect ratio is kept; 1200x600 with
                                // a 400x400 limit gives ratios 1.5 and 3, a divisor of 3, and a
                                // 400x200 result.
                                double divisor = Math.Max((double)bitmap.Height / maxHeight, (double)bitmap.Width / maxWidth);
                                // The scaled copy replaces the original, which is disposed first
                                // so only one GDI+ bitmap stays alive.
                                System.Drawing.Bitmap scaled = new System.Drawing.Bitmap(bitmap, (int)(bitmap.Width / divisor), (int)(bitmap.Height / divisor));
                                bitmap.Dispose();
                                bitmap = scaled;
                            }
                        }
                    }
                    return;
                }
                catch (Exception ex)
                {
                    Error = ex;
                    return;
                }
                finally
                {
                    // Without this, Application.Run would keep the thread alive until the timeout
                    // abort.
                    System.Windows.Forms.Application.ExitThread();
                }
            }
            /// <summary>
            /// Releases bitmap if it is still held; after construction it has normally been
            /// disposed already, and BmpSource is not affected.
            /// </summary>
            public void Dispose()
            {
                if (bitmap != null)
                {
                    bitmap.Dispose();
                    bitmap = null;
                }
            }

        }

        /// <summary>
        /// Wraps a ZoomableImage loaded from a file in ZoomableViewer and starts at 100 %.
        /// </summary>
        internal class ImageViewer : ZoomableViewer
        {

            /// <summary>
            /// Image that chooses its scaling mode from its display size: NearestNeighbor keeps
            /// pixels sharp at or above the source size, and HighQuality smooths when the image is
            /// shrunk.
            /// </summary>
            public class ZoomableImage : Image, IZoomable
            {
                protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
                {
                    if (Stretch != Stretch.None)
                    {
                        // Applies only while stretching, since with Stretch.None the mode is set
                        // by SetZoom; if either rendered dimension reaches the source's size (in
                        // DIPs), the image counts as enlarged.
                        if (sizeInfo.NewSize.Width >= Source.Width || sizeInfo.NewSize.Height >= Source.Height)
                            VisualBitmapScalingMode = BitmapScalingMode.NearestNeighbor;
                        else
                            VisualBitmapScalingMode = BitmapScalingMode.HighQuality;
                    }
                    base.OnRenderSizeChanged(sizeInfo);
                }
                /// <summary>
                /// NaN means fit: the transform is dropped and the image stretches uniformly in
                /// both directions to fill the space. A percentage renders unstretched under a
                /// LayoutTransform instead: 50 gives scale 0.5 with HighQuality, and 200 gives
                /// scale 2.0 with NearestNeighbor.
                /// </summary>
                public void SetZoom(double zoom)
                {
                    if (Double.IsNaN(zoom))
                    {
                        // Uses the size from the last layout, before the new stretch takes effect;
                        // OnRenderSizeChanged revises the mode once the new size is known.
                        if (ActualWidth >= Source.Width || ActualHeight >= Source.Height)
                            VisualBitmapScalingMode = BitmapScalingMode.NearestNeighbor;
                        else
                            VisualBitmapScalingMode = BitmapScalingMode.HighQuality;
                        LayoutTransform = null;
                        Stretch = System.Windows.Media.Stretch.Uniform;
                        StretchDirection = StretchDirection.Both;
                    }
                    else
                    {
                        Stretch = System.Windows.Media.Stretch.None;
                        LayoutTransform = new ScaleTransform(zoom / 100.0, zoom / 100.0);
                        if (zoom < 100.0)
                            VisualBitmapScalingMode = BitmapScalingMode.HighQuality;
                        else
                            VisualBitmapScalingMode = BitmapScalingMode.NearestNeighbor;
                    }
                }

            }
            /// <summary>
            /// The base constructor has already applied 100 % to the image; top-left alignment
            /// keeps a small image in the corner instead of centred.
            /// </summary>
            public ImageViewer(string path, bool tooltip, bool themed) :
                base(new ZoomableImage(), tooltip, themed)
            {
                ZoomableImage image = Content as ZoomableImage;
                image.VerticalAlignment = VerticalAlignment.Top;
                image.HorizontalAlignment = HorizontalAlignment.Left;
                // With BitmapCacheOption.OnLoad the whole stream is decoded during Create, so the
                // file is closed when using ends and stays unlocked.
                using (var sr = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    image.Source = BitmapFrame.Create(sr, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
                // Goes through the viewer's SetZoom so the combo box text and Tag agree with the
                // image; in tooltip mode this call has no effect.
                SetZoom(100.0);
            }
        }
        /// <summary>
        /// Read-only RichTextBox that shows a FlowDocument at line goTo. In tooltip mode it hides
        /// the caret and scroll bars and sizes itself to a short span starting at that line;
        /// otherwise it places the caret there and scrolls to it. It reapplies the target on layout
        /// passes until the scroll position matches.
        /// </summary>
        internal class RtfViewer : RichTextBox
        {
            bool tooltip;
            /// <summary>
            /// 1-based target line; values of 1 or below mean the first line, and outside tooltip
            /// mode 0 or less means no positioning.
            /// </summary>
            int goTo;
            /// <summary>
            /// Vertical offset last scrolled to, NaN until the first successful positioning;
            /// ApplyGoto uses it to stop repeating itself.
            /// </summary>
            double scrollTo;

            public RtfViewer(FlowDocument doc, int goTo, bool tooltip)
            {
                this.goTo = goTo;
                this.tooltip = tooltip;
                Document = doc;
                BorderThickness = new Thickness(0);
                BorderBrush = Brushes.Transparent;
                IsReadOnly = true;
                IsReadOnlyCaretVisible = !tooltip;
                VerticalScrollBarVisibility = tooltip ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Visible;
                HorizontalScrollBarVisibility = tooltip ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Visible;
                scrollTo = Double.NaN;
            }

            /// <summary>
            /// Line positions and character rectangles are only valid after layout, so this runs
            /// from ArrangeOverride and OnRenderSizeChanged instead of the constructor. It returns
            /// early once VerticalOffset equals the target, and any exception leaves the view as it
            /// was.
            /// </summary>
            private void ApplyGoto()
            {
                if (!Double.IsNaN(scrollTo) &&
                    VerticalOffset == scrollTo)
                    return;
                FlowDocument doc = Document;
                try
                {

                    if (tooltip)
                    {
                        // GetLineStartPosition(0) goes to the start of the first line, then moves
                        // goTo - 1 lines forward, so goTo 1 or less stays on the first line; a
                        // null result leaves everything unchanged.
                        var start = doc.ContentStart?.GetLineStartPosition(0)?.GetLineStartPosition(Math.Max(0, goTo - 1));
                        if (start != null)
                        {
                            // The end is five lines below the start; near the end of the document
                            // it falls back to the start of the last line.
                            var end = start.GetLineStartPosition(5) ?? doc.ContentEnd?.GetLineStartPosition(0);
                            if (end != null)
                            {
                                Rect startRect = start.GetCharacterRect(LogicalDirection.Forward);
                                Rect endRect = end.GetCharacterRect(LogicalDirection.Forward);

                                // Height spans from the top of the start line to the bottom of the
                                // end line's first character; start top 320 and end bottom 400
                                // give a height of 80.
                                Height = endRect.Bottom - startRect.Top;
                                // Gives the tooltip a width floor of 500 DIPs.
                                MinWidth = 500;
                                // The assignment inside the argument records the target, so later
                                // layout passes return early once the scroll has taken effect.
                                ScrollToVerticalOffset(scrollTo = startRect.Top);
                            }
                        }
                    }
                    else if (goTo > 0)
                    {
                        var start = doc.ContentStart?.GetLineStartPosition(0)?.GetLineStartPosition(Math.Max(0, goTo - 1));
                        if (start != null)
                        {
                            // A collapsed selection at start places the caret on the target line.
                            this.Selection.Select(start, start);
                            Rect startRect = start.GetCharacterRect(LogicalDirection.Forward);
                            ScrollToVerticalOffset(scrollTo = startRect.Top);
                        }
                    }
                }
                catch (Exception) { }
            }
            protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
            {
                base.OnRenderSizeChanged(sizeInfo);
                ApplyGoto();
            }

            /// <summary>
            /// In tooltip mode the reported arranged height is replaced by the computed Height, so
            /// the popup takes the span's size.
            /// </summary>
            protected override DW.Size ArrangeOverride(DW.Size arrangeBounds)
            {
                DW.Size size = base.ArrangeOverride(arrangeBounds);
                ApplyGoto();
                if (tooltip && !Double.IsNaN(Height))
                    size.Height = Height;
                return size;
            }

        }
        /// <summary>
        /// Grid that hosts zoomable content. In tooltip mode it holds just the content, which fills
        /// the grid's single row since no rows are defined. Otherwise row 0 holds a toolbar with an
        /// editable zoom combo box and row 1 holds a ScrollViewer around the content. The combo
        /// box's Tag is the only record of the current zoom.
        /// </summary>
        internal class ZoomableViewer : Grid
        {
            /// <summary>
            /// Content that implements this handles zoom itself; any other FrameworkElement gets a
            /// LayoutTransform from the static SetZoom.
            /// </summary>
            public interface IZoomable
            {
                void SetZoom(double zoom);
            }

            /// <summary>
            /// Combo box entry and text that stand for zoom NaN; ApplyText compares the combo text
            /// with it exactly.
            /// </summary>
            const string strZoomToFit = "Zoom to fit";
            bool _tooltip;
            public ZoomableViewer(UIElement content, bool tooltip, bool themed)
            {
                if (themed)
                    Background = Application.Current.FindResource(VsBrushes.ToolWindowBackgroundKey) as Brush;
                // The content starts at 100 %, matching the combo box's initial selection (index
                // 4, "100 %") and the 100 stored in its Tag.
                SetZoom(content, 100);
                _tooltip = tooltip;
                if (tooltip)
                {
                    Grid.SetRow(content, 1);
                    Children.Add(content);
                }
                else
                {
                    var scroller = new ScrollViewer()
                    {
                        Content = content,
                        HorizontalContentAlignment = HorizontalAlignment.Left,
                        VerticalContentAlignment = VerticalAlignment.Top,
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                        FocusVisualStyle = null
                    };
                    ComboBox zoom = new ComboBox();
                    zoom.HorizontalAlignment = HorizontalAlignment.Left;
                    zoom.Items.Add(strZoomToFit);
                    zoom.Items.Add("20 %");
                    zoom.Items.Add("50 %");
                    zoom.Items.Add("70 %");
                    zoom.Items.Add("100 %");
                    zoom.Items.Add("200 %");
                    zoom.Items.Add("400 %");
                    zoom.Items.Add("800 %");
                    // Editable, so typed values such as "150" or "150 %" are applied on Enter, on
                    // losing focus or when the drop-down closes.
                    zoom.IsEditable = true;
                    zoom.SelectedIndex = 4;
                    // Tag tuple: Item1 is the current zoom in percent (NaN for fit), Item2 the
                    // content and Item3 the scroller; tuples are immutable, so every change
                    // replaces the Tag.
                    zoom.Tag = Tuple.Create(100.0, content, scroller);
                    zoom.Margin = new Thickness(3);
                    zoom.DropDownClosed += _zoom_DropDownClosed;
                    zoom.PreviewKeyDown += _zoom_PreviewKeyDown;
                    zoom.LostFocus += _zoom_LostFocus;
                    StackPanel panel = new StackPanel();
                    panel.Orientation = Orientation.Horizontal;
                    panel.HorizontalAlignment = HorizontalAlignment.Stretch;
                    panel.Children.Add(zoom);
                    if (themed)
                        panel.Background = Application.Current.FindResource(VsBrushes.CommandBarGradientBeginKey) as Brush;
                    // An auto-height row for the toolbar, with the star row taking all remaining
                    // space.
                    RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
                    RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
                    Grid.SetRow(scroller, 1);
                    // Order matters: Zoomer reads Children[0] as the toolbar panel and Content
                    // reads Children[1] as the scroller.
                    Children.Add(panel);
                    Children.Add(scroller);
                }
            }



            /// <summary>
            /// Passes the zoom to an IZoomable, or for a plain FrameworkElement either clears the
            /// transform and stretches (NaN) or scales uniformly by zoom / 100 pinned top-left; any
            /// other object is ignored.
            /// </summary>
            private static void SetZoom(object obj, double zoom)
            {
                if (obj is IZoomable)
                {
                    ((IZoomable)obj).SetZoom(zoom);
                }
                else if (obj is FrameworkElement)
                {
                    FrameworkElement elem = obj as FrameworkElement;
                    if (Double.IsNaN(zoom))
                    {
                        elem.LayoutTransform = null;
                        elem.VerticalAlignment = VerticalAlignment.Stretch;
                        elem.HorizontalAlignment = HorizontalAlignment.Stretch;
                    }
                    else
                    {
                        elem.LayoutTransform = new ScaleTransform(zoom / 100.0, zoom / 100.0);
                        elem.VerticalAlignment = VerticalAlignment.Top;
                        elem.HorizontalAlignment = HorizontalAlignment.Left;
                    }
                }
            }

            /// <summary>
            /// Gives the canonical combo text: NaN gives the fit text, and other values are rounded
            /// to a whole percent, so 123.6 gives "124 %"; Math.Round rounds midpoints to even, so
            /// 12.5 gives "12 %".
            /// </summary>
            private static string TextForZoom(double zoom)
            {
                if (Double.IsNaN(zoom))
                    return strZoomToFit;
                return string.Format("{0} %",
                            (decimal)Math.Round(zoom));
            }
            /// <summary>
            /// Applies whatever was typed, then resets the text to the canonical form of the stored
            /// zoom, so input such as "abc" reverts to, say, "100 %".
            /// </summary>
            private static void _zoom_LostFocus(object sender, DW.RoutedEventArgs e)
            {
                ComboBox zoom = sender as ComboBox;
                ApplyText(zoom);
                var map = zoom.Tag as Tuple<double, UIElement, ScrollViewer>;
                if (map != null)
                {
                    string str = TextForZoom(map.Item1);
                    if (!zoom.Text.Equals(str))
                        zoom.Text = str;
                }
            }

            /// <summary>
            /// Enter applies the text and moves focus to the content so keys go there, and handles
            /// the event so the combo box does not act on it. Focusable is forced on just long
            /// enough for Focus() to succeed and then restored. Moving focus also raises LostFocus,
            /// which normalizes the text.
            /// </summary>
            private static void _zoom_PreviewKeyDown(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Return)
                {
                    var zoom = sender as ComboBox;
                    ApplyText(zoom);
                    var map = zoom.Tag as Tuple<double, UIElement, ScrollViewer>;
                    UIElement elem = map?.Item2;
                    if (elem != null)
                    {
                        var focusable = elem.Focusable;
                        elem.Focusable = true;
                        elem.Focus();
                        elem.Focusable = focusable;
                        e.Handled = true;
                    }
                }
            }
            /// <summary>
            /// Null in tooltip mode; otherwise the first child of the toolbar panel in Children[0].
            /// </summary>
            private ComboBox Zoomer
            {
                get
                {
                    return _tooltip ? null : ((Children[0] as StackPanel)?.Children[0] as ComboBox);
                }
            }
            /// <summary>
            /// Ctrl alone (exact equality, so Ctrl+Shift does not count) with plus or minus changes
            /// the zoom by 10 points, and Ctrl+0 resets it to 100. From fit, NaN + 10 is still NaN,
            /// so the text stays the fit text and ApplyText changes nothing; only Ctrl+0 leaves fit
            /// mode.
            /// </summary>
            protected override void OnPreviewKeyDown(KeyEventArgs e)
            {
                if (!_tooltip &&
                    Keyboard.Modifiers == ModifierKeys.Control)
                {
                    var map = Zoomer?.Tag as Tuple<double, UIElement, ScrollViewer>;
                    if (map != null)
                    {
                        switch (e.Key)
                        {
                            case Key.OemPlus:
                            case Key.Add:
                                SetZoom(map.Item1 + 10.0);
                                e.Handled = true;
                                break;
                            case Key.OemMinus:
                            case Key.Subtract:
                                SetZoom(map.Item1 - 10.0);
                                e.Handled = true;
                                break;
                            case Key.D0:
                            case Key.NumPad0:
                                SetZoom(100.0);
                                e.Handled = true;
                                break;

                        }
                    }
                }
                base.OnPreviewKeyDown(e);
            }

            private static void _zoom_DropDownClosed(object sender, EventArgs e)
            {
                ApplyText(sender as ComboBox);
            }

            /// <summary>
            /// Applies the combo box text. The fit text disables both scroll bars so the content
            /// sizes to the viewport and then applies NaN. Any other text keeps the characters
            /// before the first '%' without whitespace and parses them as a decimal; a new value
            /// re-enables automatic scroll bars and applies it. UpdateLayout applies the change at
            /// once, and any exception keeps the previous zoom.
            /// </summary>
            private static void ApplyText(ComboBox cb)
            {
                try
                {
                    if (cb == null)
                        return;
                    // Fit is applied only when the stored zoom is not already NaN, which avoids a
                    // redundant layout pass.
                    if (string.Equals(cb.Text, strZoomToFit))
                    {
                        var map = cb.Tag as Tuple<double, UIElement, ScrollViewer>;
                        if (map != null && !double.IsNaN(map.Item1))
                        {
                            map.Item3.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                            map.Item3.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                            SetZoom(map.Item2, double.NaN);
                            map.Item3.UpdateLayout();
                            cb.Tag = Tuple.Create<double, UIElement, ScrollViewer>(
                                       double.NaN, map.Item2, map.Item3);
                        }
                    }
                    else
                    {
                        StringBuilder zoom = new StringBuilder();
                        // For example, " 1 50 %" collects "150", and "2%0" stops at the '%' and
                        // collects "2".
                        foreach (var ch in cb.Text)
                        {
                            if (Char.IsWhiteSpace(ch))
                                continue;
                            else if (ch == '%')
                                break;
                            else
                                zoom.Append(ch);
                        }

                        decimal zoomValue;
                        // The current culture is tried first, so "1,5" means 1.5 where comma is
                        // the decimal separator; the invariant retry with NumberStyles.Any then
                        // accepts forms such as "1.5".
                        if (decimal.TryParse(zoom.ToString(), out zoomValue) ||
                            decimal.TryParse(zoom.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out zoomValue))
                        {
                            double dblZoom = Convert.ToDouble(zoomValue);
                            var map = cb.Tag as Tuple<double, UIElement, ScrollViewer>;
                            // When the parsed value equals the stored zoom nothing is done, so
                            // applying unchanged text costs no layout.
                            if (map != null && map.Item1 != dblZoom)
                            {
                                map.Item3.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                                map.Item3.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                                SetZoom(map.Item2, dblZoom);
                                map.Item3.UpdateLayout();
                                cb.Tag = Tuple.Create<double, UIElement, ScrollViewer>(
                                           dblZoom, map.Item2, map.Item3);
                            }
                        }
                    }
                }
                catch { }

            }
            /// <summary>
            /// Writes the canonical text for zoom into the combo box and applies it, so zoom set
            /// from code takes the same path as typed input and the two never disagree; it has no
            /// effect in tooltip mode.
            /// </summary>
            internal void SetZoom(double zoom)
            {
                if (!_tooltip)
                {
                    var cb = Zoomer;
                    if (cb != null)
                    {
                        cb.Text = TextForZoom(zoom);
                        ApplyText(cb);
                    }
                }
            }

            /// <summary>
            /// In tooltip mode this is the first child; otherwise it is the ScrollViewer's content,
            /// or null if either is not a UIElement.
            /// </summary>
            public UIElement Content
            {
                get
                {
                    return (_tooltip ? Children[0] : (Children[1] as ScrollViewer)?.Content) as UIElement;
                }
            }
        }
        /// <summary>
        /// Contract for the single active wheel handler tracked by MarkerSettings; InDetach lets a
        /// handler that is detaching avoid being detached again.
        /// </summary>
        internal interface IAttachDetach
        {
            void Attach();
            void Detach(bool doCleanup);
            bool InDetach { get; }
        }

        /// <summary>
        /// Process-wide static store for the marker now being shown. _markerInfo holds its identity
        /// (line, column, path key, marker text), and _markerSettings holds named values that are
        /// dropped when that identity changes. This lets values such as an editor height survive
        /// re-showing the same marker but not carry over to another; the class also tracks the last
        /// wheel handler.
        /// </summary>
        internal class MarkerSettings
        {
            static Dictionary<string, object> _markerSettings;
            static Tuple<int, int, string, string> _markerInfo;
            static IAttachDetach _lastWheeler;
            /// <summary>
            /// Detaches the previous handler with full cleanup when a different one becomes
            /// current, unless it is already detaching. When handler A detaches, it calls
            /// SetCurrentWheeler(null), finds itself with InDetach true, skips a second Detach and
            /// just clears _lastWheeler.
            /// </summary>
            internal static void SetCurrentWheeler(IAttachDetach currentWheeler)
            {
                if ((object)_lastWheeler != currentWheeler &&
                    _lastWheeler != null && !_lastWheeler.InDetach)
                {
                    _lastWheeler.Detach(true);
                }
                _lastWheeler = currentWheeler;
            }
            /// <summary>
            /// Call this before GetMarkerSetting or SetMarkerSetting so the stored values belong to
            /// the right marker; a null context, or any exception while building the key, clears
            /// both the identity and the settings.
            /// </summary>
            internal static void ApplyContext(MarkerContext ctx)
            {
                try
                {
                    if (ctx == null)
                    {
                        _markerInfo = null;
                        _markerSettings = null;
                    }
                    else
                    {
                        // KeyFromPath makes "c:/a.cs" and "C:\A.CS" compare equal.
                        String key = Utils.KeyFromPath(ctx.FileName);
                        // Stored settings survive only when line, column, path key and marker text
                        // all match the previous marker.
                        if (_markerInfo == null ||
                            _markerInfo.Item1 != ctx.Line ||
                            _markerInfo.Item2 != ctx.Column ||
                            !_markerInfo.Item3.Equals(key) ||
                            !_markerInfo.Item4.Equals(ctx.MarkerText))
                        {
                            _markerSettings = null;
                        }
                        // The identity is always replaced, including when it matches.
                        _markerInfo = Tuple.Create<int, int, string, string>(
                                            ctx.Line, ctx.Column, key, ctx.MarkerText);
                    }
                }
                catch
                {
                    _markerInfo = null;
                    _markerSettings = null;
                }
            }

            /// <summary>
            /// Returns false with default(T) when there is no marker identity or no value under
            /// name; the cast must match the stored type, so a boxed double read as int throws
            /// InvalidCastException.
            /// </summary>
            protected static bool GetMarkerSetting<T>(string name, out T value)
            {
                object objValue;
                if (_markerInfo != null && _markerSettings != null &&
                    _markerSettings.TryGetValue(name, out objValue))
                {
                    value = (T)objValue;
                    return true;
                }
                value = default(T);
                return false;
            }

            /// <summary>
            /// Ignored while no marker identity is set; otherwise creates the dictionary on first
            /// use and overwrites any earlier value under name.
            /// </summary>
            protected static void SetMarkerSetting<T>(string name, T value)
            {
                if (_markerInfo == null)
                    return;
                if (_markerSettings == null)
                    _markerSettings = new Dictionary<string, object>();
                _markerSettings[name] = value;
            }
        }
        /// <summary>
        /// Base for handlers bound to a target element. Once the target is loaded in a window, a 5
        /// ms timer at Input priority keeps finding the UIElement under the mouse and moves the
        /// PreviewMouseWheel subscription to it, so OnPreviewMouseWheel sees wheel events over
        /// whatever the pointer is on. Window disposal triggers full detachment.
        /// </summary>
        internal abstract class WheelHandler<T> : MarkerSettings, IAttachDetach where T : FrameworkElement
        {
            /// <summary>
            /// Attached property that stores the handler on its target, keeping it reachable from
            /// the element; each closed type WheelHandler&lt;T&gt; registers its own, since the
            /// owner type differs per T.
            /// </summary>
            public static readonly DependencyProperty WheelerHandlerProperty =
                DependencyProperty.RegisterAttached("DetectGroupHeaders", typeof(WheelHandler<T>), typeof(WheelHandler<T>));

            /// <summary>
            /// Null after Detach(true), which also makes Attach a no-op afterwards.
            /// </summary>
            protected T Target { get; private set; }
            /// <summary>
            /// The one element whose PreviewMouseWheel this handler is subscribed to, or null.
            /// </summary>
            protected UIElement MouseTarget { get; private set; }
            /// <summary>
            /// Created on the first load inside a window and kept across unload and reload until
            /// Detach(true).
            /// </summary>
            protected DispatcherTimer Timer { get; private set; }


            public static WheelHandler<T> GetWheelerHandler(DependencyObject obj)
            {
                return (WheelHandler<T>)obj.GetValue(WheelerHandlerProperty);
            }
            public static void SetWheelerHandler(DependencyObject obj, WheelHandler<T> value)
            {
                obj.SetValue(WheelerHandlerProperty, value);
            }
            protected WheelHandler(T target)
            {
                Target = target;
            }
            /// <summary>
            /// Acts only when the target sits in an HwndSource: it subscribes Cleanup to the
            /// window's Disposed event, picks the first mouse target, creates the timer once and
            /// starts it. Each load adds one Tick subscription and each unload removes one, so they
            /// stay balanced.
            /// </summary>
            protected virtual void OnTargetLoaded(object sender, RoutedEventArgs e)
            {
                HwndSource source = PresentationSource.FromVisual(Target) as HwndSource;
                if (source != null)
                {
                    source.Disposed += Cleanup;
                    UpdateMouseTarget();
                    if (Timer == null)
                    {
                        Timer = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Input);
                        Timer.Interval = TimeSpan.FromMilliseconds(5);
                    }
                    if (Timer != null)
                    {
                        Timer.Tick += Timer_Tick;
                        Timer.Start();
                    }
                }
            }
            /// <summary>
            /// Drops the mouse target, which removes its wheel subscription, and stops the timer
            /// while keeping it for the next load.
            /// </summary>
            protected virtual void OnTargetUnloaded(object sender, RoutedEventArgs e)
            {
                UpdateMouseTarget(null);
                if (Timer != null)
                {
                    Timer.Stop();
                    Timer.Tick -= Timer_Tick;
                }
            }

            /// <summary>
            /// Makes this the current handler (detaching any other), subscribes to Loaded and
            /// Unloaded and stores itself on the target. Polling starts only when Loaded is raised
            /// after this call.
            /// </summary>
            public void Attach()
            {
                if (Target != null)
                {
                    MarkerSettings.SetCurrentWheeler(this);
                    Target.Loaded += OnTargetLoaded;
                    Target.Unloaded += OnTargetUnloaded;
                    Target.SetValue(WheelHandler<T>.WheelerHandlerProperty, this);
                }
            }

            public bool InDetach { get; private set; }

            /// <summary>
            /// With doCleanup false it pauses: it stops the timer, drops the mouse target and
            /// unhooks load events, but keeps Target and Timer. With true it also unhooks window
            /// disposal, clears the current handler, removes the attached property and nulls
            /// Target. InDetach blocks re-entry for the duration and is reset in finally.
            /// </summary>
            public void Detach(bool doCleanup)
            {
                if (InDetach)
                    return;
                InDetach = true;
                try
                {
                    if (Timer != null)
                    {
                        Timer.Stop();
                        Timer.Tick -= Timer_Tick;
                        if (doCleanup)
                            Timer = null;
                    }
                    if (MouseTarget != null)
                    {
                        UpdateMouseTarget(null);
                    }
                    if (Target != null)
                    {
                        if (doCleanup)
                        {
                            HwndSource source = PresentationSource.FromVisual(Target) as HwndSource;
                            if (source != null)
                            {
                                source.Disposed -= Cleanup;
                            }
                        }
                        Target.Loaded -= OnTargetLoaded;
                        Target.Unloaded -= OnTargetUnloaded;
                        if (doCleanup)
                        {
                            // With InDetach true here, SetCurrentWheeler does not call back into
                            // Detach on this handler.
                            MarkerSettings.SetCurrentWheeler(null);
                            Target.SetValue(WheelHandler<T>.WheelerHandlerProperty, null);
                            Target = null;
                        }
                    }
                }
                finally
                {
                    InDetach = false;
                }
            }

            protected abstract void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e);

            /// <summary>
            /// Each tick re-checks which element is under the mouse.
            /// </summary>
            private void Timer_Tick(object sender, EventArgs e)
            {
                UpdateMouseTarget();
            }

            /// <summary>
            /// Acts only on a real change: it swaps the reference and lets OnMouseTargetChanged
            /// move the wheel subscription from the old element.
            /// </summary>
            protected void UpdateMouseTarget(UIElement elm)
            {
                if (elm != MouseTarget)
                {
                    UIElement old = MouseTarget;
                    MouseTarget = elm;
                    OnMouseTargetChanged(old);
                }
            }

            /// <summary>
            /// Keeps the current target while the mouse is still over it (IsMouseOver includes its
            /// descendants). Otherwise it takes Mouse.DirectlyOver, or a UIElement found from it
            /// through WindowHelp.GetParentOfType when it is not a UIElement itself, and null when
            /// the mouse is over nothing.
            /// </summary>
            protected void UpdateMouseTarget()
            {
                if (MouseTarget != null && MouseTarget.IsMouseOver)
                    return;
                UIElement elm = null;
                if (Mouse.DirectlyOver != null)
                    elm = Mouse.DirectlyOver as UIElement ??
                         WindowHelp.GetParentOfType<UIElement>(Mouse.DirectlyOver as System.Windows.DependencyObject, Int32.MaxValue, false);
                UpdateMouseTarget(elm);
            }
            /// <summary>
            /// Runs when the target's window is disposed: removes its own subscription, then
            /// detaches fully.
            /// </summary>
            protected virtual void Cleanup(object sender, EventArgs e)
            {
                (sender as HwndSource).Disposed -= Cleanup;
                Detach(true);
            }

            /// <summary>
            /// Moves the PreviewMouseWheel subscription from the old element to the new one, so at
            /// most one element is subscribed at a time.
            /// </summary>
            protected virtual void OnMouseTargetChanged(UIElement old)
            {
                if (old != null)
                    old.PreviewMouseWheel -= OnPreviewMouseWheel;
                if (MouseTarget != null)
                    MouseTarget.PreviewMouseWheel += OnPreviewMouseWheel;
            }

        }
        /// <summary>
        /// Wheel handler for an AvalonEdit TextEditor. After the first layout it sets the editor's
        /// height to a remembered height or to LinesToSee lines, and scrolls LineToScroll to the
        /// top. Each wheel notch over it grows or shrinks it by one line and stores the new height
        /// for the current marker.
        /// </summary>
        internal class TextEditorHandler : WheelHandler<TextEditor>
        {
            /// <summary>
            /// Key for the stored editor height in the marker settings.
            /// </summary>
            private const string CFG_Height = "H";

            /// <summary>
            /// 1-based line to bring to the top; 0 or a number past the last line means no
            /// scrolling.
            /// </summary>
            public int LineToScroll { get; set; }
            /// <summary>
            /// Number of lines of initial height; values below 1 still give one line.
            /// </summary>
            public int LinesToSee { get; set; }

            public TextEditorHandler(TextEditor target) : base(target)
            {
                Target.LayoutUpdated += OnLayoutUpdated;
            }
            private void OnLayoutUpdated(object sender, EventArgs e)
            {
                Target.LayoutUpdated -= OnLayoutUpdated;
                try
                {
                    TextView textView = Target.TextArea.TextView;
                    TextDocument doc = Target.Document;
                    VisualLine line = textView.GetOrConstructVisualLine(doc.GetLineByNumber(1));
                    double height;
                    if (GetMarkerSetting<double>(CFG_Height, out height))
                    {
                        Target.Height = height;
                    }
                    else 
                    {
                        // With a 16-pixel line and LinesToSee 10 this gives 160; with LinesToSee 0
                        // it gives 16.
                        Target.Height = Math.Max(line.Height, line.Height * LinesToSee);
                    }
                    // The range check keeps GetLineByNumber, which throws on an invalid number,
                    // within 1..LineCount.
                    if (LineToScroll > 0 && LineToScroll <= Target.LineCount)
                    {
                        line = textView.GetOrConstructVisualLine(doc.GetLineByNumber(LineToScroll));
                        if (line != null)
                        {
                            // VisualTop is the line's top within the document, so scrolling there
                            // puts the line at the top of the view.
                            Target.ScrollToVerticalOffset(line.VisualTop);
                        }
                    }
                }
                catch (Exception) { }
            }
            /// <summary>
            /// Also removes the one-time layout handler, in case the window goes away before the
            /// first layout pass.
            /// </summary>
            protected override void Cleanup(object sender, EventArgs e)
            {
                if (Target != null)
                    Target.LayoutUpdated -= OnLayoutUpdated;
                base.Cleanup(sender, e);
            }
            /// <summary>
            /// Acts only while visual lines are valid and present. One notch is 120 units of Delta,
            /// and integer division drops partial notches. For example, with a 16-pixel line and
            /// ActualHeight 160, Delta +240 gives 2 notches and a height of 192, and the height
            /// never drops below one line. Handling the event stops the editor from scrolling.
            /// </summary>
            protected override void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
            {
                if (Target != null &&
                    Target.TextArea.TextView.VisualLinesValid &&
                    Target.TextArea.TextView.VisualLines.Count > 0)
                {
                    double lineHeight = Target.TextArea.TextView.GetOrConstructVisualLine(Target.Document.GetLineByNumber(1)).Height;
                    int clicks = e.Delta / 120;
                    Target.Height = Math.Max(lineHeight, Target.ActualHeight + lineHeight * clicks);
                    // Stored under the current marker so re-showing the same marker restores this
                    // height in OnLayoutUpdated.
                    SetMarkerSetting(CFG_Height, Target.Height);
                    // Applies the new height immediately so the next wheel event reads an
                    // up-to-date ActualHeight.
                    Target.UpdateLayout();
                    e.Handled = true;
                }
            }
        }
        /// <summary>
        /// Small list cache of built tooltip elements keyed by (anchor, path). Each entry records
        /// the file's last write time and an increasing id. The whole cache is dropped when the
        /// dark-theme flag, PluginUtils.OpenLinkMouseAction or PluginUtils.ShowAction differ from
        /// the values captured when it was created. Over capacity, the entry with the smallest id,
        /// the oldest added or replaced, is evicted.
        /// </summary>
        internal class TooltipCache
        {
            enum Theme { None, Dark, Light }
            int _maxSize;
            /// <summary>
            /// Id given to each added or replaced entry; TryGet does not refresh it, so eviction
            /// follows insertion order, not use.
            /// </summary>
            uint _nextId;
            /// <summary>
            /// Entry layout: key, LastWriteTime ticks, element, id.
            /// </summary>
            List<Tuple<Tuple<string, string>, long, FrameworkElement, uint>> _cache;
            /// <summary>
            /// Snapshot of dark theme, open-link action and show action taken when the list is
            /// created; null while there is no list.
            /// </summary>
            object[] _settings;

            internal TooltipCache(int maxSize = 5)
            {
                _nextId = 0;
                _maxSize = maxSize;
            }
            internal bool Enabled { get { return MaxCount > 0; } }
            internal int MaxCount { get { return _maxSize; } }
            internal int Count { get { return _cache?.Count ?? 0; } }
            /// <summary>
            /// The key is (anchor, path); tuple equality compares each part with the string's
            /// default Equals, so paths must match exactly, including case.
            /// </summary>
            private Tuple<string, string> GetKey(string path, string anchor)
            {
                return new Tuple<string, string>(anchor, path);
            }
            /// <summary>
            /// Linear scan returning the index of the entry or -1. Calls ClearIfNeeded first so it
            /// never returns an index into a cache whose settings have changed.
            /// </summary>
            private int Find(Tuple<string, string> key)
            {
                ClearIfNeeded();
                if (_cache == null)
                    return -1;
                for (int i = 0; i < _cache.Count; ++i)
                {
                    var tuple = _cache[i];
                    if (key.Equals(tuple.Item1))
                    {
                        return i;
                    }
                }
                return -1;
            }
            /// <summary>
            /// Returns false when the cache is disabled or empty, the file does not exist or the
            /// key is not found. An entry is a hit only when its stored ticks equal the file's
            /// current LastWriteTime, and an out-of-date entry is removed on the spot. Any
            /// exception, for example from an invalid path, also yields false.
            /// </summary>
            internal bool TryGet(string path, string anchor, out FrameworkElement elem)
            {
                try
                {
                    ClearIfNeeded();
                    if (MaxCount == 0 || _cache == null)
                    {
                        elem = null;
                        return false;
                    }
                    FileInfo info = new FileInfo(path);
                    if (!info.Exists)
                    {
                        elem = null;
                        return false;
                    }
                    int i = Find(GetKey(path, anchor));
                    if (i >= 0)
                    {
                        var tuple = _cache[i];
                        // Compares the stored tick count with the file's current one exactly; any
                        // later write makes the entry stale.
                        if (tuple.Item2.Equals(info.LastWriteTime.Ticks))
                        {
                            elem = tuple.Item3;
                            return true;
                        }
                        else
                        {
                            elem = null;
                            _cache.RemoveAt(i);
                            return false;
                        }
                    }
                }
                catch (Exception) { }
                elem = null;
                return false;
            }
            /// <summary>
            /// Drops the list and the settings snapshot; the next Add takes a fresh snapshot.
            /// </summary>
            internal void Clear()
            {
                _cache?.Clear();
                _cache = null;
                _settings = null;
            }
            /// <summary>
            /// Compares the current theme and plugin settings with the snapshot using boxed Equals,
            /// and clears everything on any difference; IsDarkTheme performs a resource lookup on
            /// every call.
            /// </summary>
            internal void ClearIfNeeded()
            {
                if (_cache == null)
                    return;
                if (_settings != null &&
                    Utils.IsDarkTheme.Equals(_settings[0]) &&
                    PluginUtils.OpenLinkMouseAction.Equals(_settings[1]) &&
                    PluginUtils.ShowAction.Equals(_settings[2]))
                    return;
                Clear();
            }

            /// <summary>
            /// Always returns elem, so a caller can pass the element straight through. It is not
            /// stored when the cache is disabled, the file does not exist or an exception occurs.
            /// An existing key is replaced with a fresh id and write time, and at most one entry is
            /// evicted because each call adds at most one.
            /// </summary>
            internal FrameworkElement Add(string path, string anchor, FrameworkElement elem)
            {
                try
                {
                    ClearIfNeeded();
                    if (MaxCount == 0)
                    {
                        return elem;
                    }
                    FileInfo info = new FileInfo(path);
                    if (info.Exists)
                    {
                        // The snapshot is taken when the list is created, so later ClearIfNeeded
                        // calls compare against the settings in force at the first insertion.
                        if (_cache == null)
                        {
                            _cache = new List<Tuple<Tuple<string, string>, long, FrameworkElement, uint>>();
                            _settings = new object[] {
                                Utils.IsDarkTheme,
                                PluginUtils.OpenLinkMouseAction,
                                PluginUtils.ShowAction
                            };
                        }
                        var key = GetKey(path, anchor);
                        int i = Find(key);
                        if (i >= 0)
                        {
                            _cache[i] = Tuple.Create<Tuple<string, string>, long, FrameworkElement, uint>(
                                key, info.LastWriteTime.Ticks, elem, _nextId++);
                        }
                        else 
                        {
                            _cache.Add(Tuple.Create<Tuple<string, string>, long, FrameworkElement, uint>(
                                key, info.LastWriteTime.Ticks, elem, _nextId++));
                        }
                        // With maxSize 5, a sixth entry with ids 0 to 5 present removes id 0; the
                        // entry just added has the largest id, so it is not the one evicted.
                        if (_cache.Count > _maxSize)
                        {
                            uint min = UInt32.MaxValue;
                            int minIndex = -1;
                            for (int i2 = 0; i2 < _cache.Count; ++i2)
                            {
                                if (_cache[i2].Item4 < min)
                                {
                                    minIndex = i2;
                                    min = _cache[i2].Item4;
                                }
                            }
                            if (minIndex >= 0)
                                _cache.RemoveAt(minIndex);
                        }
                    }
                }
                catch (Exception) { }
                return elem;
            }
        }
    }
}
