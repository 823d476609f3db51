/*
 * Provides character-predicate search on strings, depth-first lookup of elements in a WPF visual
 * tree, and helpers that run code on the main thread. The dispatch overloads wrap the supplied
 * code so that exceptions are swallowed. They marshal it through the package's JoinableTaskFactory
 * when the package instance exists, and through the target's Dispatcher otherwise. The delayed
 * overload waits on a one-shot DispatcherTimer before handing off to the immediate overload.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;


namespace TelvoVan.VaCodeInspections {
    public static class StringExtensions {

        /// <summary>
        /// Scans forward from startIndex and returns the first index whose char satisfies
        /// predicate. An out-of-range start, including any start on an empty string, yields -1
        /// rather than throwing.
        /// </summary>
        public static int IndexOf(this string str, Func<char,bool> predicate, int startIndex = 0) {
            if (str == null) throw new ArgumentNullException(nameof(str));
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));
            if (startIndex < 0 || startIndex >= str.Length) {
                return -1;
            }
            for (int i = startIndex; i < str.Length; i++) {
                if (predicate(str[i])) return i;
            }
            return -1;
        }

        public static int LastIndexOf(this string str, Func<char, bool> predicate, int startIndex = -1) {
            if (str == null) throw new ArgumentNullException(nameof(str));
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));
            // The value -1 means start at the last char; any other negative start falls into the
            // range check and returns -1.
            int idx = startIndex == -1 ? str.Length - 1 : startIndex;
            if (idx<0 || idx >= str.Length) {
                return -1;
            }
            for (int i = idx; i >= 0; i--) {
                if (predicate(str[i])) return i;
            }
            return -1;
        }

        /// <summary>
        /// Scans backward over at most count chars ending at startIndex. For example, startIndex 5
        /// and count 3 checks indexes 5, 4 and 3. A count of 0 makes min exceed startIndex, so
        /// nothing is checked.
        /// </summary>
        public static int LastIndexOf(this string str, Func<char, bool> predicate, int startIndex, int count) {
            if (str == null) throw new ArgumentNullException(nameof(str));
            if (predicate == null) throw new ArgumentNullException(nameof(predicate));
            if (startIndex < 0 || startIndex >= str.Length || count < 0) {
                return -1;
            }
            int min = Math.Max(0, startIndex - count + 1);
            for (int i = startIndex; i >= min; i--) {
                if (predicate(str[i])) return i;
            }
            return -1;
        }

    }


    static class SharedUtils {

        /// <summary>
        /// Pre-order depth-first search that can return depObj itself when it matches, so callers
        /// get the node itself or the first matching descendant in child order. A null childName
        /// matches any element of type T.
        /// </summary>
        internal static T FindChild<T>(this DependencyObject depObj, string childName = null) where T : FrameworkElement {
            
            // Confirm obj is valid. 
            if (depObj == null) return null;

            // success case
            if (depObj is T && (childName == null || (depObj as FrameworkElement).Name == childName)) {
                return depObj as T;
            }

            // find recursively
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++) {
                // Get the child
                T obj = VisualTreeHelper.GetChild(depObj, i).FindChild<T>(childName);
                // If the child is found, break so we do not overwrite the found child. 
                if (obj != null) return obj;
            }

            return null;
        }

        /// <summary>
        /// Same traversal as the name-based overload, but matching by predicate; a null pred
        /// accepts the first T found.
        /// </summary>
        internal static T FindChild<T>(this DependencyObject depObj, Func<T, bool> pred) where T : FrameworkElement {
            // Confirm obj is valid. 
            if (depObj == null) return null;

            // success case
            if (depObj is T && (pred == null || pred((T)depObj))) {
                return depObj as T;
            }

            // find recursively
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++) {
                // Get the child
                T obj = VisualTreeHelper.GetChild(depObj, i).FindChild<T>(pred);
                // If the child is found, break so we do not overwrite the found child. 
                if (obj != null) return obj;
            }

            return null;
        }

        /// <summary>
        /// ConditionalAttribute removes every call to these methods from non-DEBUG builds.
        /// </summary>
        [Conditional("DEBUG")]
        internal static void AssertOnUIThread() {
        }

        [Conditional("DEBUG")]
        internal static void AssertNotOnUIThread() {
        }

        /// <summary>
        /// True only when the caller is on the Visual Studio main thread.
        /// </summary>
        internal static bool IsUIThread { get => ThreadHelper.CheckAccess(); }

        internal static void dispatch(DispatcherObject target, ThreadStart code, bool? run_if_null = null) {

            #region add exception catching for all
            // Exceptions from code are caught and discarded so that a failing callback cannot
            // propagate out of the dispatcher or the joinable task.
            Action try_code = () => {
                try {
                    code();
                }
                catch (Exception) {
                }
            };
            #endregion
            // The code is queued asynchronously when a target exists or no null policy is given.
            // With a null target and an explicit run_if_null, it instead runs synchronously on the
            // calling thread if true, or is dropped if false.
            if (target != null || run_if_null == null) {             
                var pkg = VaCodeInspectionsPackage.Instance;
                if (pkg != null) {                    
                    // The result is discarded, so the caller does not wait; Task.Run starts from a
                    // pool thread and then switches to the main thread before running the wrapped
                    // code.
                    _ = pkg.JoinableTaskFactory.RunAsync((Func<Task>)(() =>
                        Task.Run(async () => {
                            await pkg.JoinableTaskFactory.SwitchToMainThreadAsync();
                            try_code();
                        })
                    ));
                }
                else {
                    target.Dispatcher.BeginInvoke(DispatcherPriority.Normal, try_code);
                }
            }
            else {
                if (run_if_null.Value){
                    try_code();
                }
            }
        }

        /// <summary>
        /// Dispatch command on main thread but with delay/timeout.
        /// The target may be DispatcherObject (e.g. window) instance which lifetime implies "is on screen" notion. 
        /// If target has gone from screen by the time dispatching happens, then 
        /// then either pass null target with run_if_null set to either of value (true/false) or
        ///  make dispatcher call anyway (with target set but run_if_null being null)
        /// </summary>        
        internal static void dispatch(DispatcherObject target, uint delay_ms, ThreadStart code, bool? run_if_null = null) {
            if (delay_ms == 0) {
                dispatch(target, code, run_if_null);
            }
            else {
                // The timer is created on the calling thread's dispatcher, so Tick is raised on
                // that thread. Stopping it in the handler makes it fire exactly once.
                var waiter = new DispatcherTimer();
                waiter.Interval = TimeSpan.FromMilliseconds(delay_ms);
                waiter.Tick += (object sender, EventArgs args) => {
                    waiter.Stop();
                    dispatch(target, code, run_if_null);
                };
                waiter.Start();
            }
        }

    }


}
