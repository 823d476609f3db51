/*
 * Looks up Visual Studio services through the global service providers, either synchronously or as
 * a task. The async path first calls GetServiceAsyncInternal to start the lookup. It then hands
 * that task to ServiceTaskTerminator, which copies the outcome into a
 * TaskCompletionSourceWithCancellation tied to the caller's token. The returned task ends canceled
 * when the token fires, when the lookup is canceled or when it faults; otherwise it carries the
 * service object.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Threading;
using System.Threading.Tasks;
namespace DradaVia.VisualAssist.MEF
{
    public class VaServiceProvider
    {
        /// <summary>
        /// One task, canceled once in the static constructor and then shared; it is returned when
        /// the token is already canceled, so no lookup starts.
        /// </summary>
        private static readonly Task<object> CanceledTask;
        private static readonly Task<object> NullTask;
        static VaServiceProvider()
        {
            CanceledTask = null;
            NullTask = null;
            var canceledSource = new TaskCompletionSource<object>();
            canceledSource.SetCanceled();
            CanceledTask = canceledSource.Task;
            var nullSource = new TaskCompletionSource<object>();
            nullSource.SetResult(null);
            NullTask = nullSource.Task;
        }
        /// <summary>
        /// Applies the same outcome mapping as GetServiceAsync: a faulted or canceled source, or a
        /// token that fires, ends the returned task canceled.
        /// </summary>
        internal static Task<TResult> AssignToCancellationToken<TResult>(Task<TResult> task, CancellationToken token)
        {
            return ServiceTaskTerminator<TResult>.GetTask(token, task);
        }

        public static bool IsAsyncSupported()
        {
            return true;
        }

        public static object GetService(Type type)
        {
            return ServiceProvider.GlobalProvider.GetService(type);
        }
        /// <summary>
        /// A null type throws here, before any task exists, so GetServiceAsync throws instead of
        /// returning a faulted task. An already canceled token yields CanceledTask, and the
        /// terminator's completion source also cancels at once in its constructor.
        /// </summary>
        private static Task<object> GetServiceAsyncInternal(Type type, CancellationToken cancellationToken)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            else if (cancellationToken.IsCancellationRequested)
            {
                return CanceledTask;
            }
            return AsyncServiceProvider.GlobalProvider.GetServiceAsync(type);
        }
        private class ServiceTaskTerminator<TResult>
        {
            /// <summary>
            /// Sets how a faulted source ends: true turns it into cancellation, false into the
            /// default value. GetTask passes true, so a lookup that throws reaches the caller as a
            /// canceled task and the exception is dropped.
            /// </summary>
            private bool _cancelOnFailure;
            private readonly VaThreadHelper.TaskCompletionSourceWithCancellation<TResult> _completionSource;
            /// <summary>
            /// Runs on the thread pool once the source finishes. The completion source uses TrySet
            /// calls, so if the token has already canceled it, these calls change nothing and
            /// cancellation wins.
            /// </summary>
            private void OnCompleted(Task<TResult> task)
            {
                if (task.IsCanceled)
                {
                    _completionSource.SetCanceled();
                }
                else if (task.IsFaulted)
                {
                    if (_cancelOnFailure)
                    {
                        _completionSource.SetCanceled();
                    }
                    else
                    {
                        _completionSource.SetResult(default);
                    }
                }
                else
                {
                    _completionSource.SetResult(task.Result);
                }
                GC.KeepAlive(this);
            }
            private ServiceTaskTerminator(CancellationToken token, Task<TResult> sourceTask, bool cancelOnFailure)
            {
                _cancelOnFailure = cancelOnFailure;
                _completionSource = new VaThreadHelper.TaskCompletionSourceWithCancellation<TResult>(token);
                // The OnCompleted delegate refers to this instance, so the source task's
                // continuation keeps the terminator reachable until the source finishes.
                sourceTask.ContinueWith(OnCompleted, TaskScheduler.Default);
                GC.KeepAlive(this);
            }
            private Task<TResult> GetTaskInternal()
            {
                var result = _completionSource.GetTask();
                GC.KeepAlive(this);
                return result;
            }
            public static Task<TResult> GetTask(CancellationToken token, Task<TResult> sourceTask)
            {
                var instance = new ServiceTaskTerminator<TResult>(token, sourceTask, true);
                var result = instance._completionSource.GetTask();
                GC.KeepAlive(instance);
                return result;
            }
        }
        public static Task<object> GetServiceAsync(Type type)
        {
            var token = CancellationToken.None;
            return ServiceTaskTerminator<object>.GetTask(token, GetServiceAsyncInternal(type, token));
        }

        public static Task<object> GetServiceAsync(Type type, CancellationToken cancellationToken)
        {
            return ServiceTaskTerminator<object>.GetTask(cancellationToken, GetServiceAsyncInternal(type, cancellationToken));
        }
    }
}
