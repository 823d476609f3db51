/*
 * Defines the exceptions raised when a C++ module fails to load, plus a process-wide stack of
 * callbacks run at shutdown. ModuleLoadException carries the primary failure; its subclass also
 * keeps a nested exception thrown while that failure was being handled, and both serializes it and
 * prints it. ModuleUninitializer exists once, built by its static constructor, whose private
 * constructor hooks a single handler to both AppDomain.DomainUnload and ProcessExit; code
 * registers callbacks through AddHandler, and that hook later runs them under the same lock.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;

namespace b
{
    [Serializable]
    internal class ModuleLoadException : Exception
    {
        /// <summary>
        /// Shared message text describing a failure that follows the primary load failure.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public ModuleLoadException(string message) : base(message)
        {
        }
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        /// <summary>
        /// Slots: 0 exception type, 1 message, 2 primary (inner) exception text, 3 nested exception
        /// text; ToString fills all four.
        /// </summary>
        private const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        private Exception _nestedException;

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Reads back the value GetObjectData stored under the same key, so renaming the key on
            // one side breaks the round trip.
            this.NestedException = (Exception)info.GetValue("NestedException", typeof(Exception));
            GC.KeepAlive(this);
        }

        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            this.NestedException = nestedException;
        }

        public Exception NestedException
        {
            get
            {
                return _nestedException;
            }
            set
            {
                _nestedException = value;
            }
        }

        public override string ToString()
        {
            // A missing inner or nested exception prints as an empty section, e.g. no nested
            // exception leaves nothing between its start and end markers.
            string innerText = (this.InnerException != null) ? this.InnerException.ToString() : string.Empty;
            string nestedText = (this.NestedException != null) ? this.NestedException.ToString() : string.Empty;
            object[] args = new object[4];
            args[0] = GetType();
            args[1] = (Message != null) ? Message : string.Empty;
            args[2] = (innerText != null) ? innerText : string.Empty;
            args[3] = (nestedText != null) ? nestedText : string.Empty;
            string text = string.Format(formatString, args);
            // Keeps this instance reachable until the formatted text is built.
            GC.KeepAlive(this);
            return text;
        }

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored as type Exception so the deserialization constructor can read it back as the
            // same type.
            info.AddValue("NestedException", this.NestedException, typeof(Exception));
            GC.KeepAlive(this);
        }
    }

    internal class ModuleUninitializer : Stack
    {
        /// <summary>
        /// Guards the stack during both registration and the shutdown walk.
        /// </summary>
        private static object lockObject;

        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            // Marks the following try so its finally is prepared ahead of time and the lock
            // release can still run under resource pressure.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // lockTaken becomes true only once the lock is held, so the finally exits only a
                // lock this call owns.
                Monitor.Enter(lockObject, ref lockTaken);
                // Prepares the handler's code in advance so invoking it at shutdown needs no
                // further compilation.
                RuntimeHelpers.PrepareDelegate(handler);
                // Pushed onto a stack, so handlers later run last-registered first: registering A
                // then B runs B, then A.
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // Assigned before the singleton is built; the static constructor completes before any
            // AddHandler call, so the lock always exists when used.
            lockObject = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One delegate instance is subscribed to both shutdown events.
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(lockObject, ref lockTaken);
                // Walks the stack top to bottom; a throwing handler stops the walk, while the
                // finally blocks still dispose the enumerator and release the lock. Handlers must
                // not call AddHandler: the lock is reentrant on this thread, and pushing during
                // the walk makes the next MoveNext throw.
                IEnumerator enumerator = GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current).Invoke(source, arguments);
                    }
                }
                finally
                {
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lockObject);
                }
            }
        }
    }
}
