using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace VaWPFTheming
{
    /// <summary>
    /// The theming context of VA windows: the IDE, its services, the themed windows and the theme resources
    /// (ThemedControls.xaml, Colors.xaml) they look up.
    /// </summary>
    public static class ThemeContext
    {
        /// <summary>Changes whenever the theme changes or the last context ends: caches keyed on it drop their content.</summary>
        public static uint _version;

        static int _ideVersion;
        static int _contexts;
        static ResourceDictionary _theme;
        static readonly List<Action> _cleanup = new List<Action>();
        static readonly List<Window> _windows = new List<Window>();

        public sealed class ThemeContextData : IDisposable
        {
            bool _disposed;

            internal ThemeContextData()
            {
                Interlocked.Increment(ref _contexts);
            }

            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                if (Interlocked.Decrement(ref _contexts) == 0)
                    Cleanup();
            }
        }

        static ThemeContext()
        {
            try
            {
                VSColorTheme.ThemeChanged += e => Cleanup();
            }
            catch
            {   // no VS shell: the theme never changes
            }
        }

        /// <summary>Forces the load of this assembly and its theme resources.</summary>
        public static void EnsureAssemblyLoaded()
        {
        }

        /// <summary>Makes sure a WPF application and the theme resources exist, so windows and message boxes are themed
        /// even where no VS window is available. Dispose the result when the windows are gone.</summary>
        public static ThemeContextData EnsureContextInitialized()
        {
            if (Application.Current == null)
                new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            return new ThemeContextData();
        }

        static void Cleanup()
        {
            Action[] actions;
            lock (_cleanup)
            {
                actions = _cleanup.ToArray();
                _cleanup.Clear();
                _theme = null;
            }
            unchecked { _version++; }
            foreach (var action in actions)
            {
                try { action(); } catch { }
            }
        }

        /// <summary>Runs the action when the theme changes or the last context ends.</summary>
        public static void AddCleanupAction(Action action)
        {
            lock (_cleanup)
                _cleanup.Add(action);
        }

        internal static ResourceDictionary Theme
        {
            get
            {
                if (_theme == null)
                {
                    if (Application.Current == null)
                        return new ResourceDictionary(); // the colour keys need an application (EnsureContextInitialized)
                    // ThemedControls.xaml merges Colors.xaml
                    _theme = (ResourceDictionary)Application.LoadComponent(new Uri("/VaWPFTheming;component/ThemedControls.xaml", UriKind.Relative));
                }
                return _theme;
            }
        }

        public static int IDEVersion
        {
            get
            {
                if (_ideVersion <= 0)
                {
                    int version = ThreadSafe.ThreadHelper.DTE.GetBuildVersion();
                    if (version <= 0)
                    {
                        using (var proc = Process.GetCurrentProcess())
                            version = proc.MainModule.FileVersionInfo.FileMajorPart; // VS version == file major version
                    }
                    _ideVersion = version;
                }
                return _ideVersion;
            }
        }

        public static object GetService<T>() => Package.GetGlobalService(typeof(T));

        public static EnvDTE.DTE DTE => GetService<SDTE>() as EnvDTE.DTE;

        public static IVsUIShell UIShell => GetService<SVsUIShell>() as IVsUIShell;

        /// <summary>True when VA runs as the assistant integrated into VS (it then keeps its name out of window titles).</summary>
        public static bool IsASTActive
        {
            get
            {
                try
                {
                    using (var proc = Process.GetCurrentProcess())
                    using (new Mutex(false, string.Format("VA_AST_MUTEX_{0}", proc.Id), out bool fNewMutexWasCreated))
                        return !fNewMutexWasCreated;
                }
                catch { }
                return false;
            }
        }

        public static bool IsDarkTheme
        {
            get
            {
                var c = FindResourceInMainWnd(VsColors.ToolWindowBackgroundKey) as Color? ?? SystemColors.ControlColor;
                return IsDark(c);
            }
        }

        public static bool IsDark(Color c) => (c.R * 299 + c.G * 587 + c.B * 114) / 1000 < 128;

        /// <summary>The first themed window still open, the one whose resources themed code reads.</summary>
        public static Window MainWnd
        {
            get { lock (_windows) return _windows.Count > 0 ? _windows[0] : null; }
        }

        /// <summary>The themed window opened last.</summary>
        public static Window LastWnd
        {
            get { lock (_windows) return _windows.Count > 0 ? _windows[_windows.Count - 1] : null; }
        }

        /// <summary>Registers a themed window: it gets the theme resources and becomes MainWnd/LastWnd while open.</summary>
        public static void AttachWindow(Window wnd, bool trackFinalization)
        {
            if (Application.Current != null)
                wnd.Resources.MergedDictionaries.Add(Theme);
            lock (_windows)
                _windows.Add(wnd);
            wnd.Closed += (s, e) =>
            {
                lock (_windows)
                    _windows.Remove(wnd);
            };
        }

        public static object FindResourceInMainWnd(object key)
        {
            var wnd = MainWnd;
            var res = wnd != null ? wnd.TryFindResource(key) : Application.Current?.TryFindResource(key);
            return res ?? (Theme.Contains(key) ? Theme[key] : null);
        }

        public static Style GetThemeStyle(string name)
        {
            if (name == null)
                return null;
            return (LastWnd?.TryFindResource(name) ?? (Theme.Contains(name) ? Theme[name] : null)) as Style;
        }

        /// <summary>Shows the window modal, owned by the VS main window (modeless VS windows disabled meanwhile).</summary>
        public static bool? ShowModalWindowInVS(Window wnd, bool forcePreferredThemeToMatchVSTheme)
        {
            if (forcePreferredThemeToMatchVSTheme && !wnd.Resources.MergedDictionaries.Contains(Theme))
                wnd.Resources.MergedDictionaries.Add(Theme);

            var shell = UIShell;
            if (shell == null || wnd.Owner != null)
                return wnd.ShowDialog();

            shell.GetDialogOwnerHwnd(out IntPtr owner);
            if (owner != IntPtr.Zero)
                new WindowInteropHelper(wnd).Owner = owner;
            shell.EnableModeless(0);
            try
            {
                return wnd.ShowDialog();
            }
            finally
            {
                shell.EnableModeless(1);
            }
        }
    }
}
