/*
 * Runs delegates on the Visual Studio UI thread through ThreadHelper.Generic.BeginInvoke and hands
 * back tasks that report when they finished. It also wraps existing tasks so that a caller's token
 * can end the wait. Each BeginInvokeAsync overload checks its delegate, builds an invoker that
 * stores the delegate and its arguments, and calls GetTask, which queues the invoker's Worker. The
 * invoker's TaskCompletionSourceWithCancellation is the shared state: Worker completes it with a
 * result, a thrown exception cancels it, and the token cancels it through a registration,
 * whichever happens first. When ThreadHelper.Generic is null, the task is canceled at once.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.Threading;
using System.Threading.Tasks;
namespace DradaVia.VisualAssist.MEF
{
    public class VaThreadHelper
    {
        /// <summary>
        /// Returns whether the delegate was queued; it returns false when ThreadHelper.Generic is
        /// null, and the invokers turn that into a canceled task.
        /// </summary>
        internal static bool BeginInvokeWithStatus(Action action)
        {
            if (ThreadHelper.Generic != null)
            {
                ThreadHelper.Generic.BeginInvoke(action);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ends a wait on a task early when a token fires, without stopping the task itself: the
        /// wrapped task keeps running, and only the continuation handed back is canceled.
        /// </summary>
        internal class TaskWithCancellation<TValue>
        {
            /// <summary>
            /// One pre-canceled task for each TValue, shared by every wrapper of that type.
            /// </summary>
            private static readonly Task<TValue> CanceledTask;

            static TaskWithCancellation()
            {
                TaskCompletionSource<TValue> tcs;
                tcs = new TaskCompletionSource<TValue>();
                tcs.SetCanceled();
                CanceledTask = tcs.Task;
            }
            /// <summary>
            /// Returns the result when the task is a Task&lt;TValue&gt; that ran to completion, and
            /// default otherwise. For a plain Task, which GetWithCancellation(Task) passes with
            /// TValue bool, the value is false.
            /// </summary>
            private TValue Continuation(Task task)
            {
                var typedTask = task as Task<TValue>;
                TValue value;
                value = default;
                if (!task.IsCanceled &&
                    !task.IsFaulted &&
                    typedTask != null)
                {
                    value = typedTask.Result;
                }
                return value;
            }
            /// <summary>
            /// A task that has already finished is returned as is, even if the token is canceled,
            /// so completion wins over cancellation. Otherwise the continuation, created with the
            /// token and OnlyOnRanToCompletion, ends canceled in three cases: the source faults,
            /// the source is canceled, or the token fires before the continuation runs. A fault
            /// therefore reaches the caller as cancellation.
            /// </summary>
            public Task<TValue> WrapTask(Task<TValue> taskToWrap, CancellationToken token)
            {
                Task<TValue> result;
                if (taskToWrap.IsCompleted)
                {
                    result = taskToWrap;
                    return result;
                }
                else if (token.IsCancellationRequested)
                {
                    return CanceledTask;
                }
                else
                {
                    result = ((Task)taskToWrap).ContinueWith(new Func<Task, TValue>(Continuation), token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
                    GC.KeepAlive(this);
                    return result;
                }
            }
            /// <summary>
            /// Follows the same rules as the generic overload; the continuation's value is default,
            /// so only the completion state of the returned task matters.
            /// </summary>
            public Task WrapTask(Task taskToWrap, CancellationToken token)
            {
                Task result;
                if (taskToWrap.IsCompleted)
                {
                    result = taskToWrap;
                    return result;
                }
                else if (token.IsCancellationRequested)
                {
                    return CanceledTask;
                }
                else
                {
                    result = taskToWrap.ContinueWith(new Func<Task, TValue>(Continuation), token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
                    GC.KeepAlive(this);
                    return result;
                }
            }
        }
        /// <summary>
        /// Wraps a TaskCompletionSource whose task ends canceled when the token fires. Every
        /// completion goes through a TrySet call, so whichever of result, cancellation or token
        /// comes first wins and later calls are ignored. Each completion also drops the token
        /// registration.
        /// </summary>
        internal class TaskCompletionSourceWithCancellation<TValue>
        {
            private CancellationToken _token;
            private readonly TaskCompletionSource<TValue> _tcs;
            /// <summary>
            /// Null until the constructor registers with a token that can be canceled;
            /// UnregisterCancellation disposes it, and the type test skips a null value.
            /// </summary>
            private CancellationTokenRegistration? _registration;
            private TValue Continuation(Task<TValue> task)
            {
                var result = task.Result;
                GC.KeepAlive(this);
                return result;
            }
            public bool IsCompleted()
            {
                var result = _tcs.Task.IsCompleted;
                GC.KeepAlive(this);
                return result;
            }
            public void SetResult(TValue result)
            {
                try
                {
                    _tcs.TrySetResult(result);
                }
                finally
                {
                    UnregisterCancellation();
                }
            }
            public void SetCanceled()
            {
                try
                {
                    _tcs.TrySetCanceled();
                }
                finally
                {
                    UnregisterCancellation();
                }
            }
            public void UnregisterCancellation()
            {
                if (_registration is IDisposable registration)
                    registration.Dispose();
                _registration = default(CancellationTokenRegistration);
                GC.KeepAlive(this);
            }
            /// <summary>
            /// Callers on the UI thread get a continuation task instead of the source's own task.
            /// That continuation is queued to the default scheduler, so the thread that sets the
            /// result does not run it inline. It is also canceled if the source is canceled or the
            /// token fires before it runs. Off the UI thread, or once the source has finished, the
            /// source's own task is returned.
            /// </summary>
            public Task<TValue> GetTask(bool as_continuation)
            {
                Task<TValue> result;
                if (_tcs.Task.IsCompleted)
                {
                    result = _tcs.Task;
                    GC.KeepAlive(this);
                    return result;
                }
                else if (as_continuation)
                {
                    result = _tcs.Task.ContinueWith(new Func<Task<TValue>, TValue>(Continuation), _token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
                    GC.KeepAlive(this);
                    return result;
                }
                else
                {
                    result = _tcs.Task;
                    GC.KeepAlive(this);
                    return result;
                }
            }
            /// <summary>
            /// Chooses the form with CheckAccess, so one source can hand out different task objects
            /// depending on the calling thread.
            /// </summary>
            public Task<TValue> GetTask()
            {
                var result = GetTask(CheckAccess());
                GC.KeepAlive(this);
                return result;
            }
            /// <summary>
            /// An already canceled token cancels the task at once and registers nothing.
            /// CancellationToken.None cannot be canceled, so it registers nothing either, and the
            /// task then finishes only through SetResult or SetCanceled.
            /// </summary>
            public TaskCompletionSourceWithCancellation(CancellationToken cancellationToken)
            {
                _token = cancellationToken;
                _tcs = new TaskCompletionSource<TValue>();
                if (cancellationToken.IsCancellationRequested)
                {
                    SetCanceled();
                }
                else if (cancellationToken.CanBeCanceled)
                {
                    _registration = cancellationToken.Register(SetCanceled);
                }
                GC.KeepAlive(this);
            }
        }
        private static void RequiresNotNull(object value, string paramName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(paramName);
            }
        }

        /// <summary>
        /// Tells whether the calling thread is the UI thread;
        /// TaskCompletionSourceWithCancellation.GetTask uses it to choose which task to return.
        /// </summary>
        public static bool CheckAccess()
        {
            return ThreadHelper.CheckAccess();
        }

        /// <summary>
        /// A token that cannot be canceled, such as CancellationToken.None, gets the task itself
        /// back. Any other token wraps it with TValue bool, so the result carries only the
        /// completion state.
        /// </summary>
        public static Task GetWithCancellation(Task task, CancellationToken cancellationToken)
        {
            Task result;
            if (!cancellationToken.CanBeCanceled)
            {
                result = task;
                return result;
            }
            else
            {
                var wrapper = new VaThreadHelper.TaskWithCancellation<bool>();
                return wrapper.WrapTask(task, cancellationToken);
            }
        }

        public static Task<TValue> GetWithCancellation<TValue>(Task<TValue> task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled)
            {
                return task;
            }
            else
            {
                var wrapper = new VaThreadHelper.TaskWithCancellation<TValue>();
                return wrapper.WrapTask(task, cancellationToken);
            }
        }

        /// <summary>
        /// Base for the action invokers: it holds the completion source, and its GetTask queues
        /// Worker on the UI thread.
        /// </summary>
        private abstract class ActionInvokerBase
        {
            private readonly TaskCompletionSourceWithCancellation<bool> _tcs;
            public abstract void Invoke();
            /// <summary>
            /// Runs on the UI thread. If the token canceled the source while Worker waited in the
            /// queue, the action is skipped. For example, a token canceled right after
            /// BeginInvokeAsync returns fires the registration and the task ends canceled; Worker
            /// then returns without calling Invoke. An exception cancels the task and is rethrown
            /// out of Worker, so the caller sees cancellation rather than the fault.
            /// </summary>
            private void Worker()
            {
                if (_tcs.IsCompleted())
                {
                    return;
                }
                try
                {
                    Invoke();
                }
                catch
                {
                    _tcs.SetCanceled();
                    throw;
                }
                _tcs.SetResult(true);
            }
            public ActionInvokerBase(CancellationToken cancellationToken)
            {
                _tcs = new TaskCompletionSourceWithCancellation<bool>(cancellationToken);
            }
            /// <summary>
            /// Queues Worker only while the source is unfinished, and cancels the task when nothing
            /// could be queued. Each call made while the source is unfinished queues another
            /// Worker, so the overloads call it once, right after construction.
            /// </summary>
            public Task GetTask()
            {
                Task<bool> result;
                if (!_tcs.IsCompleted() &&
                    !BeginInvokeWithStatus(Worker))
                {
                    _tcs.SetCanceled();
                }
                result = _tcs.GetTask();
                GC.KeepAlive(this);
                return result;
            }
        }
        /// <summary>
        /// Keeps one argument with its action until Worker calls Invoke on the UI thread; the two-
        /// and three-argument invokers work the same way.
        /// </summary>
        private class ActionInvoker1<TValue> : ActionInvokerBase
        {
            private Action<TValue> _action;
            private TValue _value;

            public override void Invoke()
            {
                _action(_value);
                GC.KeepAlive(this);
            }

            public ActionInvoker1(Action<TValue> action, TValue value, CancellationToken cancellationToken) 
                : base(cancellationToken)
            {
                _action = action;
                _value = value;
            }
        }
        private class ActionInvoker2<TValue1, TValue2> : ActionInvokerBase
        {
            private Action<TValue1, TValue2> _action;
            private TValue1 _value1;
            private TValue2 _value2;

            public override void Invoke()
            {
                _action(_value1, _value2);
                GC.KeepAlive(this);
            }

            public ActionInvoker2(Action<TValue1, TValue2> action, TValue1 value1, TValue2 value2, CancellationToken cancellationToken) : 
                base(cancellationToken)
            {
                _action = action;
                _value1 = value1;
                _value2 = value2;
            }
        }
        private class ActionInvoker3<TValue1, TValue2, TValue3> : ActionInvokerBase
        {
            private Action<TValue1, TValue2, TValue3> _action;
            private TValue1 _value1;
            private TValue2 _value2;
            private TValue3 _value3;

            public override void Invoke()
            {
                _action(_value1, _value2, _value3);
                GC.KeepAlive(this);
            }

            public ActionInvoker3(Action<TValue1, TValue2, TValue3> action,
                TValue1 value1, TValue2 value2, TValue3 value3, CancellationToken cancellationToken) : 
                base(cancellationToken)
            {
                _action = action;
                _value1 = value1;
                _value2 = value2;
                _value3 = value3;
            }
        }
        /// <summary>
        /// Base for the func invokers; it follows the same flow as ActionInvokerBase but completes
        /// with the delegate's return value.
        /// </summary>
        private abstract class FuncInvokerBase<TResult>
        {
            protected readonly TaskCompletionSourceWithCancellation<TResult> _tcs;

            protected abstract TResult Invoke();

            protected FuncInvokerBase(CancellationToken token)
            {
                _tcs = new TaskCompletionSourceWithCancellation<TResult>(token);
            }

            /// <summary>
            /// Unlike the action path, Worker does not check whether the source has already
            /// finished. The delegate runs even after the token has canceled the task, and its
            /// return value is then dropped because TrySetResult on a finished source has no
            /// effect. An exception cancels the task and is rethrown out of Worker.
            /// </summary>
            protected void Worker()
            {
                try
                {
                    _tcs.SetResult(Invoke());
                }
                catch
                {
                    _tcs.SetCanceled();
                    throw;
                }
                GC.KeepAlive(this);
            }

            /// <summary>
            /// Follows the same queueing rule as ActionInvokerBase.GetTask: when
            /// ThreadHelper.Generic is null, the task is canceled immediately and the delegate
            /// never runs.
            /// </summary>
            public Task<TResult> GetTask()
            {
                Task<TResult> result;
                if (!_tcs.IsCompleted() &&
                    !BeginInvokeWithStatus(Worker))
                {
                    _tcs.SetCanceled();
                }
                result = _tcs.GetTask();
                GC.KeepAlive(this);
                return result;
            }
        }
        private class FuncInvoker<TResult> : FuncInvokerBase<TResult>
        {
            private Func<TResult> _func;

            protected override TResult Invoke()
            {
                var result = _func();
                GC.KeepAlive(this);
                return result;
            }

            public FuncInvoker(Func<TResult> func, CancellationToken token) : 
                base(token)
            {
                _func = func;
            }
        }
        private class FuncInvoker1<TValue, TResult> : FuncInvokerBase<TResult>
        {
            private Func<TValue, TResult> _func;
            private TValue _value;

            protected override TResult Invoke()
            {
                var result = _func(_value);
                GC.KeepAlive(this);
                return result;
            }

            public FuncInvoker1(Func<TValue, TResult> func, TValue value, CancellationToken token) : base(token)
            {
                _func = func;
                _value = value;
            }
        }
        private class FuncInvoker2<TValue1, TValue2, TResult> : FuncInvokerBase<TResult>
        {
            private Func<TValue1, TValue2, TResult> _func;
            private TValue1 _value1;
            private TValue2 _value2;
            protected override TResult Invoke()
            {
                var result = _func(_value1, _value2);
                GC.KeepAlive(this);
                return result;
            }
            public FuncInvoker2(Func<TValue1, TValue2, TResult> func, TValue1 value1, TValue2 value2, CancellationToken token) : base(token)
            {
                _func = func;
                _value1 = value1;
                _value2 = value2;
            }
        }
        private class FuncInvoker3<TValue1, TValue2, TValue3, TResult> : FuncInvokerBase<TResult>
        {
            private Func<TValue1, TValue2, TValue3, TResult> _func;
            private TValue1 _value1;
            private TValue2 _value2;
            private TValue3 _value3;
            protected override TResult Invoke()
            {
                var result = _func(_value1, _value2, _value3);
                GC.KeepAlive(this);
                return result;
            }
            public FuncInvoker3(Func<TValue1, TValue2, TValue3, TResult> func, TValue1 value1, TValue2 value2, TValue3 value3, CancellationToken token) : 
                base(token)
            {
                _func = func;
                _value1 = value1;
                _value2 = value2;
                _value3 = value3;
            }
        }

        /// <summary>
        /// Fire and forget: when ThreadHelper.Generic is null, the action is dropped without any
        /// status being returned.
        /// </summary>
        public static void BeginInvoke(Action action)
        {
            if (ThreadHelper.Generic is object)
            {
                ThreadHelper.Generic.BeginInvoke(action);
            }
        }

        /// <summary>
        /// These overloads without a token check the delegate and forward with
        /// CancellationToken.None. Their tasks end only when the delegate returns or throws, or
        /// when nothing could be queued.
        /// </summary>
        public static Task<TResult> BeginInvokeAsync<TValue1, TValue2, TValue3, TResult>(Func<TValue1, TValue2, TValue3, TResult> func, TValue1 arg1, TValue2 arg2, TValue3 arg3)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }
            return BeginInvokeAsync<TValue1, TValue2, TValue3, TResult>(func, arg1, arg2, arg3, CancellationToken.None);
        }
        public static Task<TResult> BeginInvokeAsync<TValue1, TValue2, TResult>(Func<TValue1, TValue2, TResult> func, TValue1 arg1, TValue2 arg2)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }
            return BeginInvokeAsync<TValue1, TValue2, TResult>(func, arg1, arg2, CancellationToken.None);
        }
        public static Task<TResult> BeginInvokeAsync<TValue, TResult>(Func<TValue, TResult> func, TValue arg)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }
            return BeginInvokeAsync<TValue, TResult>(func, arg, CancellationToken.None);
        }

        public static Task<TResult> BeginInvokeAsync<TResult>(Func<TResult> func)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }
            return BeginInvokeAsync(func, CancellationToken.None);
        }

        /// <summary>
        /// Builds the invoker and queues it at once. The returned task completes with the func's
        /// value, or ends canceled when the func throws, the token fires or nothing could be
        /// queued.
        /// </summary>
        public static Task<TResult> BeginInvokeAsync<TValue1, TValue2, TValue3, TResult>(Func<TValue1, TValue2, TValue3, TResult> func, TValue1 arg1, TValue2 arg2, TValue3 arg3, CancellationToken cancellationToken)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }
            return new VaThreadHelper.FuncInvoker3<TValue1, TValue2, TValue3, TResult>(func, arg1, arg2, arg3, cancellationToken).GetTask();
        }

        public static Task<TResult> BeginInvokeAsync<TValue1, TValue2, TResult>(Func<TValue1, TValue2, TResult> func, TValue1 arg1, TValue2 arg2, CancellationToken cancellationToken)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }
            return new VaThreadHelper.FuncInvoker2<TValue1, TValue2, TResult>(func, arg1, arg2, cancellationToken).GetTask();
        }

        public static Task<TResult> BeginInvokeAsync<TValue, TResult>(Func<TValue, TResult> func, TValue arg, CancellationToken cancellationToken)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }
            return new VaThreadHelper.FuncInvoker1<TValue, TResult>(func, arg, cancellationToken).GetTask();
        }

        public static Task<TResult> BeginInvokeAsync<TResult>(Func<TResult> func, CancellationToken cancellationToken)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }
            return new VaThreadHelper.FuncInvoker<TResult>(func, cancellationToken).GetTask();
        }

        /// <summary>
        /// The action overloads complete their source with true internally and return it as a plain
        /// Task. ActionInvokerBase.Worker skips the action if the token canceled the task before
        /// the UI thread ran it.
        /// </summary>
        public static Task BeginInvokeAsync<TValue1, TValue2, TValue3>(Action<TValue1, TValue2, TValue3> action, TValue1 arg1, TValue2 arg2, TValue3 arg3, CancellationToken cancellationToken)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            return new VaThreadHelper.ActionInvoker3<TValue1, TValue2, TValue3>(action, arg1, arg2, arg3, cancellationToken).GetTask();
        }

        public static Task BeginInvokeAsync<TValue1, TValue2>(Action<TValue1, TValue2> action, TValue1 arg1, TValue2 arg2, CancellationToken cancellationToken)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            return new VaThreadHelper.ActionInvoker2<TValue1, TValue2>(action, arg1, arg2, cancellationToken).GetTask();
        }

        public static Task BeginInvokeAsync<TValue>(Action<TValue> action, TValue arg, CancellationToken cancellationToken)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            return new VaThreadHelper.ActionInvoker1<TValue>(action, arg, cancellationToken).GetTask();
        }

        /// <summary>
        /// Passes CancellationToken.None to the same invokers, so once Worker is queued the action
        /// always runs.
        /// </summary>
        public static Task BeginInvokeAsync<TValue1, TValue2, TValue3>(Action<TValue1, TValue2, TValue3> action, TValue1 arg1, TValue2 arg2, TValue3 arg3)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            return new VaThreadHelper.ActionInvoker3<TValue1, TValue2, TValue3>(action, arg1, arg2, arg3, CancellationToken.None).GetTask();
        }
        public static Task BeginInvokeAsync<TValue1, TValue2>(Action<TValue1, TValue2> action, TValue1 arg1, TValue2 arg2)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            return new VaThreadHelper.ActionInvoker2<TValue1, TValue2>(action, arg1, arg2, CancellationToken.None).GetTask();
        }
        public static Task BeginInvokeAsync<TValue>(Action<TValue> action, TValue arg)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            return new VaThreadHelper.ActionInvoker1<TValue>(action, arg, CancellationToken.None).GetTask();
        }
    }
}
