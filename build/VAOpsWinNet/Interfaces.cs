using System;
using System.Runtime.InteropServices;

namespace VAOpsWinNet
{
    /// <summary>Receives the messages of a hooked page window (same shape as HwndSourceHook).</summary>
    public interface IMessageHandler
    {
        IntPtr OnMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled);
    }

    /// <summary>A subclassing of the page's content window.</summary>
    public interface INativeWindowHook
    {
        void BeginHook();
        void EndHook();
        nint GetHandle();
    }

    /// <summary>Window procedure filter of WindowHook: called before and after the default procedure.</summary>
    public interface IWindowHook
    {
        IntPtr WindowProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled, bool afterDefault);
    }

    /// <summary>The animation a LoadingPopup shows.</summary>
    public interface ILoadingPopupAnimation
    {
        int GetUpdatePeriod();
        System.Windows.FrameworkElement CreateContent();
        void UpdateContent();
        void Close();
    }

    /// <summary>Property access shared by the data context and the pages.</summary>
    public interface IOptionsDataContext
    {
        bool TryGet(string propertyName, out object value);
        bool Set(string propertyName, object value);
    }

    /// <summary>Typed weak reference.</summary>
    public class WeakRef<T> where T : class
    {
        private readonly WeakReference<T> _ref;

        public WeakRef(T target, bool trackResurrection = false)
        {
            _ref = new WeakReference<T>(target, trackResurrection);
        }

        public T Target => _ref.TryGetTarget(out var t) ? t : null;

        public bool TryGetTarget(out T target) => _ref.TryGetTarget(out target);
    }

    /// <summary>An anchor point and its distance.</summary>
    public class Pair<TPoint, TDistance>
    {
        public Pair(TPoint point, TDistance distance)
        {
            Point = point;
            Distance = distance;
        }

        public TPoint Point { get; }
        public TDistance Distance { get; }
    }

    /// <summary>The callbacks native VA passes to Loader.ShowOptionsDialog.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NativeFunctions
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public delegate void SetValueFn([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.Struct)] object value);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I1)]
        public delegate bool TryGetValueFn([MarshalAs(UnmanagedType.LPWStr)] string name, [MarshalAs(UnmanagedType.Struct)] out object value);

        public SetValueFn SetValue;
        public TryGetValueFn TryGetValue;
    }
}
