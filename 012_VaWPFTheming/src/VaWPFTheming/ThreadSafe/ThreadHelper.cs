/*
 * Runs delegates on the WPF UI thread and turns failures into null or default results instead of
 * exceptions. Each public InvokeOnUIThread overload returns at once on a null delegate, calls it
 * directly when IsUIThread says the caller is already on the UI thread, and otherwise passes it to
 * UIThreadInvokePrivate. That method uses the application dispatcher, or the Visual Studio shell's
 * generic thread helper when there is no application. Func overloads pass the boxed result through
 * ToResult, so a shutdown, failure or mismatched type gives default(TResult).
 */
using EnvDTE;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace VaWPFTheming.ThreadSafe
{
    // Based on Microsoft.VisualStudio.Shell.ThreadHelper but does NOT throw exceptions
    public static class ThreadHelper
    {
        static ThreadHelper()
        {
            ThemeContext.EnsureAssemblyLoaded(); // Makes sure we load because may be called before anything else
        }

        public static bool IsUIThread
        {
            get
            {
                // With a WPF application, the caller's access to the dispatcher decides. Without
                // one, any current SynchronizationContext is taken as proof of being on the UI
                // thread.
                if (Application.Current?.Dispatcher != null)
                {
                    return Application.Current.Dispatcher.CheckAccess();
                }
                else
                {
                    return SynchronizationContext.Current != null;
                }
            }
        }
        public static ThreadSafeDTE DTE
        {
            get
            {
                // Each access builds a new wrapper. Its DTE cache is per instance, but all
                // wrappers share the static weak reference.
                return new ThreadSafeDTE();
            }
        }

        /// <summary>
        /// Returns null on a null delegate, once dispatcher shutdown has begun, or on any
        /// exception; callers cannot tell these cases from a genuine null result.
        /// </summary>
        private static object UIThreadInvokePrivate(Delegate function, params object[] args)
        {
            if (function == null) 
                return null;

            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    if (dispatcher.HasShutdownStarted)
                        return null; // Appears signaling dispatcher abort changes the state

                    if (!dispatcher.CheckAccess())
                    {
                        try
                        {
                            // The handler is attached only for this cross-thread call and marks
                            // dispatcher exceptions as handled. The finally detaches it so it does
                            // not stay subscribed.
                            dispatcher.UnhandledException += OnUnhandledExceptionDuringInvoke;
                            return Application.Current.Dispatcher.Invoke(function, args);
                        }
                        finally
                        {
                            dispatcher.UnhandledException -= OnUnhandledExceptionDuringInvoke;
                        }
                    }
                    else
                    {
                        // Already on the dispatcher thread, the late-bound DynamicInvoke wraps any
                        // thrown exception, which the outer catch then swallows.
                        return function.DynamicInvoke(args);
                    }
                }
                else
                {
                    // With no WPF dispatcher, this falls back to the shell helper and returns
                    // whatever its Invoke returns, or null when Generic is null.
                    var task = Microsoft.VisualStudio.Shell.ThreadHelper.Generic?.Invoke(() => {
                        return function.DynamicInvoke(args);
                    });

                    return task;
                }
            }
            catch (Exception)
            { /* No dispatcher so must be running outside UI  */ }

            return null;
        }

        private static void OnUnhandledExceptionDuringInvoke(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// The `is` test does no conversion: a null or a boxed int requested as long both yield
        /// default, that is 0L.
        /// </summary>
        private static TResult ToResult<TResult>(object value)
        {
            return value is TResult ? (TResult)value : default(TResult);
        }

        public static void InvokeOnUIThread(Action action)
        {
            if (action == null)
                return;

            // On the UI thread the delegate runs directly, so its exceptions reach the caller;
            // only the marshaled path swallows them.
            if (IsUIThread)
                action();
            else
                UIThreadInvokePrivate(action);
        }
        public static void InvokeOnUIThread<T>(Action<T> action, T arg)
        {
            if (action == null)
                return;

            if (IsUIThread)
                action(arg);
            else
                UIThreadInvokePrivate(action, arg);
        }
        public static void InvokeOnUIThread<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2)
        {
            if (action == null)
                return;

            if (IsUIThread)
                action(arg1, arg2);
            else
                UIThreadInvokePrivate(action, arg1, arg2);
        }
        public static void InvokeOnUIThread<T1, T2, T3>(Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3)
        {
            if (action == null)
                return;

            if (IsUIThread)
                action(arg1, arg2, arg3);
            else
                UIThreadInvokePrivate(action, arg1, arg2, arg3);
        }

        /// <summary>
        /// A marshaled call that fails returns default(TResult), for example false for bool, so
        /// callers should pick results where default means failure.
        /// </summary>
        public static TResult InvokeOnUIThread<TResult>(Func<TResult> func)
        {
            if (func == null)
                return default(TResult);

            if (IsUIThread)
                return func();

            return ToResult<TResult>(UIThreadInvokePrivate(func));
        }
        public static TResult InvokeOnUIThread<TResult, T>(Func<T, TResult> func, T arg)
        {
            if (func == null)
                return default(TResult);

            if (IsUIThread)
                return func(arg);

            return ToResult<TResult>(UIThreadInvokePrivate(func, arg));
        }
        public static TResult InvokeOnUIThread<TResult, T1, T2>(Func<T1, T2, TResult> func, T1 arg1, T2 arg2)
        {
            if (func == null)
                return default(TResult);

            if (IsUIThread)
                return func(arg1, arg2);

            return ToResult<TResult>(UIThreadInvokePrivate(func, arg1, arg2));
        }
        public static TResult InvokeOnUIThread<TResult, T1, T2, T3>(Func<T1, T2, T3, TResult> func, T1 arg1, T2 arg2, T3 arg3)
        {
            if (func == null)
                return default(TResult);

            if (IsUIThread)
                return func(arg1, arg2, arg3);

            return ToResult<TResult>(UIThreadInvokePrivate(func, arg1, arg2, arg3));
        }
    }
}
