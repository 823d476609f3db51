using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using VaWPFTheming.WindowGlow;

namespace VaWPFTheming
{
    /// <summary>WPF tree and Win32 window helpers of the VA windows.</summary>
    public static class WindowHelp
    {
        /// <summary>A window with its own help (F1, caption help button).</summary>
        public interface IHelpWindow
        {
            bool ShowHelp();
        }

        static DependencyObject GetParent(DependencyObject obj, bool visualTreeOnly)
        {
            DependencyObject parent = obj is Visual || obj is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(obj) : null;
            if (parent == null && !visualTreeOnly)
                parent = LogicalTreeHelper.GetParent(obj);
            return parent;
        }

        public static T GetParentOfType<T>(this DependencyObject child, int maxLevels = int.MaxValue, bool visualTreeOnly = false) where T : DependencyObject
        {
            for (var obj = child == null ? null : GetParent(child, visualTreeOnly); obj != null && maxLevels-- > 0; obj = GetParent(obj, visualTreeOnly))
            {
                if (obj is T t)
                    return t;
            }
            return null;
        }

        public static DependencyObject GetParentIf(DependencyObject child, Func<DependencyObject, bool> predicate)
        {
            for (var obj = child == null ? null : GetParent(child, false); obj != null; obj = GetParent(obj, false))
            {
                if (predicate(obj))
                    return obj;
            }
            return null;
        }

        public static bool IsParentOf(DependencyObject parent, DependencyObject child)
        {
            if (parent == null)
                return false;
            for (var obj = child; obj != null; obj = GetParent(obj, false))
            {
                if (obj == parent)
                    return true;
            }
            return false;
        }

        /// <summary>Walks the visual descendants of type T (breadth first) while the action returns true.</summary>
        public static void ForeachChildOfType<T>(DependencyObject parent, Func<T, bool> action) where T : DependencyObject
        {
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(parent);
            while (queue.Count > 0)
            {
                var obj = queue.Dequeue();
                if (!(obj is Visual || obj is System.Windows.Media.Media3D.Visual3D))
                    continue;
                for (int i = 0, n = VisualTreeHelper.GetChildrenCount(obj); i < n; i++)
                {
                    var ch = VisualTreeHelper.GetChild(obj, i);
                    if (ch is T t && !action(t))
                        return;
                    queue.Enqueue(ch);
                }
            }
        }

        public static DependencyObject GetChildOfType(DependencyObject parent, Type type)
        {
            DependencyObject res = null;
            if (parent != null)
                ForeachChildOfType<DependencyObject>(parent, ch => { if (type.IsInstanceOfType(ch)) res = ch; return res == null; });
            return res;
        }

        public static T GetChildOfType<T>(this DependencyObject parent) where T : DependencyObject
        {
            return GetChildOfType(parent, typeof(T)) as T;
        }

        public static T GetContainerAtPoint<T>(UIElement element, Point point) where T : DependencyObject
        {
            var hit = element.InputHitTest(point) as DependencyObject;
            return hit as T ?? GetParentOfType<T>(hit);
        }

        public static bool ContainsFocus(DependencyObject element, Window wnd)
        {
            var focused = wnd != null ? FocusManager.GetFocusedElement(wnd) : Keyboard.FocusedElement;
            return IsParentOf(element, focused as DependencyObject);
        }

        public static void ClickButton(ButtonBase button)
        {
            if (button == null || !button.IsEnabled)
                return;
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
            if (button.Command != null && button.Command.CanExecute(button.CommandParameter))
                button.Command.Execute(button.CommandParameter);
        }

        /// <summary>Animates the window's Width and Height to the given values.</summary>
        public static void AnimateWindowSize(this Window window, double width, double height)
        {
            var duration = new Duration(TimeSpan.FromMilliseconds(200));
            window.BeginAnimation(FrameworkElement.WidthProperty, new System.Windows.Media.Animation.DoubleAnimation(width, duration) { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
            window.BeginAnimation(FrameworkElement.HeightProperty, new System.Windows.Media.Animation.DoubleAnimation(height, duration) { FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop });
            window.Width = width;
            window.Height = height;
        }

        public static void MakeTextBoxAutoselectOnFocus(this TextBox textBox, bool enable)
        {
            textBox.GotKeyboardFocus -= TextBox_GotKeyboardFocus;
            textBox.PreviewMouseLeftButtonDown -= TextBox_PreviewMouseLeftButtonDown;
            if (enable)
            {
                textBox.GotKeyboardFocus += TextBox_GotKeyboardFocus;
                textBox.PreviewMouseLeftButtonDown += TextBox_PreviewMouseLeftButtonDown;
            }
        }

        static void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }

        static void TextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox tb && !tb.IsKeyboardFocusWithin)
            {
                tb.Focus();
                e.Handled = true;
            }
        }

        public static void AttachPropertyChangedHandler(DependencyObject obj, EventHandler handler, params Tuple<DependencyProperty, Type>[] props)
        {
            AttachPropertyChangedHandler(obj, handler, (IEnumerable<Tuple<DependencyProperty, Type>>)props);
        }

        public static void AttachPropertyChangedHandler(DependencyObject obj, EventHandler handler, IEnumerable<Tuple<DependencyProperty, Type>> props)
        {
            if (obj != null)
                foreach (var p in props)
                    DependencyPropertyDescriptor.FromProperty(p.Item1, p.Item2)?.AddValueChanged(obj, handler);
        }

        public static void DetachPropertyChangedHandler(DependencyObject obj, EventHandler handler, params Tuple<DependencyProperty, Type>[] props)
        {
            DetachPropertyChangedHandler(obj, handler, (IEnumerable<Tuple<DependencyProperty, Type>>)props);
        }

        public static void DetachPropertyChangedHandler(DependencyObject obj, EventHandler handler, IEnumerable<Tuple<DependencyProperty, Type>> props)
        {
            if (obj != null)
                foreach (var p in props)
                    DependencyPropertyDescriptor.FromProperty(p.Item1, p.Item2)?.RemoveValueChanged(obj, handler);
        }

        /// <summary>Runs the action on the dispatcher (the current one if null) after the delay.</summary>
        public static void DelayInvoke(TimeSpan delay, Dispatcher dispatcher, Action action)
        {
            dispatcher = dispatcher ?? Dispatcher.CurrentDispatcher;
            if (delay <= TimeSpan.Zero)
            {
                dispatcher.BeginInvoke(action, DispatcherPriority.Background);
                return;
            }
            var timer = new DispatcherTimer(delay, DispatcherPriority.Background, null, dispatcher);
            timer.Tick += (s, e) => { timer.Stop(); action(); };
            timer.Start();
        }

        /// <summary>Lets the dispatcher process its pending work (the WPF DoEvents).</summary>
        public static void DoWPFEvents(Dispatcher dispatcher)
        {
            dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }

        public static FormattedText CreateFormattedText(string text, CultureInfo culture, FlowDirection flowDirection,
            Typeface typeface, double emSize, Brush foreground, Visual visual)
        {
            return new FormattedText(text ?? string.Empty, culture, flowDirection, typeface, emSize, foreground,
                VisualTreeHelper.GetDpi(visual).PixelsPerDip);
        }

        static ToggleButton GetExpanderToggle(Expander expander) => GetChildOfType<ToggleButton>(expander);

        public static void SetExpanderToggleVisibility(Expander expander, bool visible)
        {
            var toggle = GetExpanderToggle(expander);
            if (toggle != null)
                toggle.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
        }

        public static double GetExpanderToggleWidth(Expander expander)
        {
            var toggle = GetExpanderToggle(expander);
            return toggle != null ? toggle.ActualWidth : 0.0;
        }

        static IntPtr Handle(Window wnd) => new WindowInteropHelper(wnd).Handle;

        static void ChangeStyle(Window wnd, int index, int add, int remove)
        {
            var hwnd = Handle(wnd);
            if (hwnd == IntPtr.Zero)
                return;
            int style = WinGlowAPI.GetWindowLong(hwnd, index);
            WinGlowAPI.SetWindowLong(hwnd, index, (style | add) & ~remove);
            WinGlowAPI.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, WinGlowAPI.SWP.NOMOVE | WinGlowAPI.SWP.NOSIZE
                | WinGlowAPI.SWP.NOZORDER | WinGlowAPI.SWP.NOACTIVATE | WinGlowAPI.SWP.FRAMECHANGED);
        }

        public static void SetSysMenu(Window wnd, bool minimize, bool maximize)
        {
            ChangeStyle(wnd, WinGlowAPI.WM.STYLE,
                (minimize ? WinGlowAPI.WS.MINIMIZEBOX : 0) | (maximize ? WinGlowAPI.WS.MAXIMIZEBOX : 0),
                (minimize ? 0 : WinGlowAPI.WS.MINIMIZEBOX) | (maximize ? 0 : WinGlowAPI.WS.MAXIMIZEBOX));
        }

        public static void ToggleSysMenu(Window wnd, bool show)
        {
            ChangeStyle(wnd, WinGlowAPI.WM.STYLE, show ? WinGlowAPI.WS.SYSMENU : 0, show ? 0 : WinGlowAPI.WS.SYSMENU);
        }

        public static void MakeBorderLess(Window wnd)
        {
            ChangeStyle(wnd, WinGlowAPI.WM.STYLE, 0, WinGlowAPI.WS.CAPTION | WinGlowAPI.WS.THICKFRAME);
        }

        public static void ShowTaskBarButton(Window wnd, bool show)
        {
            wnd.ShowInTaskbar = show;
        }

        /// <summary>Puts the "?" button in the caption; it calls the window's IHelpWindow.ShowHelp.</summary>
        public static void SetWindowHelpCaption(Window wnd)
        {
            ChangeStyle(wnd, WinGlowAPI.WM.EXSTYLE, WinGlowAPI.WS_EX.CONTEXTHELP, 0);
            SetSysMenu(wnd, false, false);
            HwndSource.FromHwnd(Handle(wnd))?.AddHook((IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) =>
            {
                const int SC_CONTEXTHELP = 0xF180;
                if (msg == WinGlowAPI.WM.SYSCOMMAND && (wParam.ToInt64() & 0xFFF0) == SC_CONTEXTHELP && wnd is IHelpWindow help)
                    handled = help.ShowHelp();
                return IntPtr.Zero;
            });
        }

        /// <summary>Width of the sizing frame of a window, in pixels.</summary>
        public static int GetBorderSize()
        {
            return WinGlowAPI.GetSystemMetrics(32) + WinGlowAPI.GetSystemMetrics(92); // SM_CXSIZEFRAME + SM_CXPADDEDBORDER
        }
    }
}

namespace VaWPFTheming
{
    /// <summary>Shows a cursor over the application until disposed (the previous one comes back).</summary>
    public sealed class DispCursor : System.IDisposable
    {
        readonly System.Windows.Input.Cursor previous;

        DispCursor(System.Windows.Input.Cursor cursor)
        {
            previous = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = cursor;
        }

        public static DispCursor Create(System.Windows.Input.Cursor cursor) => new DispCursor(cursor);

        public void Dispose()
        {
            System.Windows.Input.Mouse.OverrideCursor = previous;
        }
    }
}
