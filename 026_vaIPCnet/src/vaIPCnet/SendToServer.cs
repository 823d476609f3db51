/*
 * Sends message objects to a server process and routes server-restart notifications to registered
 * callbacks. Every invoke overload funnels into invoke_ll and fills in defaults: no instance
 * (null), exceptions suppressed (no_exceptions true), and a synchronous call. The invoke_async
 * overloads make the same call asynchronously and discard the reply. GetTarget turns the
 * attributes of a message type, and of the type it is nested in, into a Target naming server,
 * service, class, method, reply type and timeout, and caches the result per type. Restart
 * callbacks are registered per server instance and reached through RestartCallbackAdapter.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace vaIPCnet
{
    public partial struct InvokeOnServer
    {
        public static void set_target_modifier(TargetModifierDelegate modifier)
        {
            target_modifier = modifier;
        }

        public static void clear_target_modifier()
        {
            target_modifier = null;
        }

        /// <summary>
        /// ThreadStatic, so set_target_modifier and clear_target_modifier affect only the calling
        /// thread, and each thread starts with null.
        /// </summary>
        [ThreadStatic]
        public static TargetModifierDelegate target_modifier = null;

        public static void invoke<R, M>(M msg, String instance, out R ret, bool no_exceptions)
            where R : Reply
            where M : InvokeMessage
        {
            invoke_ll(msg, instance, out ret, no_exceptions, false);
        }
        public static void invoke<R, M>(M msg, out R ret, bool no_exceptions)
            where R : Reply
            where M : InvokeMessage
        {
            invoke(msg, null, out ret, no_exceptions);
        }
        public static void invoke<R, M>(M msg, String instance, out R ret)
            where R : Reply
            where M : InvokeMessage
        {
            invoke(msg, instance, out ret, true);
        }
        public static void invoke<R, M>(M msg, out R ret)
            where R : Reply
            where M : InvokeMessage
        {
            invoke(msg, out ret, true);
        }
        /// <summary>
        /// Reply is passed as R, so the reply is received but not handed back to the caller.
        /// </summary>
        public static void invoke<M>(M msg, String instance, bool no_exceptions)
            where M : InvokeMessage
        {
            Reply ret = null;
            invoke(msg, instance, out ret, no_exceptions);
        }
        public static void invoke<M>(M msg, bool no_exceptions)
            where M : InvokeMessage
        {
            Reply ret = null;
            invoke(msg, out ret, no_exceptions);
        }
        public static void invoke<M>(M msg, String instance)
            where M : InvokeMessage
        {
            invoke(msg, instance, true);
        }
        public static void invoke<M>(M msg)
            where M : InvokeMessage
        {
            invoke(msg, true);
        }
        public static void invoke_async<M>(M msg, String instance, bool no_exceptions)
            where M : InvokeMessage
        {
            Reply ret = null;
            invoke_ll(msg, instance, out ret, no_exceptions, true);
        }
        public static void invoke_async<M>(M msg, bool no_exceptions)
            where M : InvokeMessage
        {
            invoke_async(msg, null, no_exceptions);
        }
        public static void invoke_async<M>(M msg, String instance)
            where M : InvokeMessage
        {
            invoke_async(msg, instance, true);
        }
        public static void invoke_async<M>(M msg)
            where M : InvokeMessage
        {
            invoke_async(msg, true);
        }

        public static void CallMain__simulation_2(object data)
        {
            SendToServerSimulator.main__simulation_2.Invoke((String[])data);
        }
        /// <summary>
        /// Carries a server instance name so that Invoke can forward to restart_callback for that
        /// instance; a result without a value is treated as false.
        /// </summary>
        private class RestartCallbackAdapter
        {
            public readonly String ServerInstance;
            public RestartCallbackAdapter(String server_instance)
            {
                this.ServerInstance = server_instance;
            }

            public bool Invoke(DateTime[] times)
            {
                bool ret;
                bool? val = InvokeOnServer.restart_callback(ServerInstance, times);
                if(val.HasValue)
                {
                    ret = val.Value;
                }
                else
                {
                    ret = false;
                }

                GC.KeepAlive(this);

                return ret;
            }
        }

        /// <summary>
        /// Holds one entry per server instance; registering again under the same name replaces the
        /// previous callback.
        /// </summary>
        private static readonly Dictionary<String, Tuple<Func<DateTime[], bool>, int>> restart_callbacks = new Dictionary<string, Tuple<Func<DateTime[], bool>, int>>();

        /// <summary>
        /// Null is cached as well, so a type missing required attributes is inspected once and then
        /// fails with the same IPCException on every later call.
        /// </summary>
        public static readonly Dictionary<Type, Target?> attr_cache = new Dictionary<Type, Target?>();

        private static bool? restart_callback(String server_instance, DateTime[] times)
        {
            Tuple<Func<DateTime[], bool>, int> tuple = null;
            Monitor.Enter(restart_callbacks);
            try
            {
                tuple = null;
                restart_callbacks.TryGetValue(server_instance, out tuple);
            }
            finally
            {
                Monitor.Exit(restart_callbacks);
            }

            // With no callback registered for the instance, the answer is false. The callback runs
            // after the lock is released, so the lock is not held while caller-supplied code
            // executes.
            if (tuple == null)
            {
                return false;
            }
            return tuple.Item1.Invoke(times);
        }

        public static void RegisterServerRestartingCallback(String server_instance, Func<DateTime[], bool> restart_callback)
        {
            Monitor.Enter(restart_callbacks);
            try
            {
                restart_callbacks[server_instance] = Tuple.Create<Func<DateTime[], bool>, int>(restart_callback, 0);
            }
            finally
            {
                Monitor.Exit(restart_callbacks);
            }
        }

        public static void UnregisterServerRestartingCallback(String server_instance)
        {
            Monitor.Enter(restart_callbacks);
            try
            {
                restart_callbacks.Remove(server_instance);
            }
            finally
            {
                Monitor.Exit(restart_callbacks);
            }
        }


        public static Target GetTarget<M>()
        {
            // The lock is held across the reflection in GetTarget_nocache, so two threads never
            // compute an entry for the same type at once.
            Monitor.Enter(attr_cache);
            try
            {
                Target? val;
                val = null;
                if (!attr_cache.TryGetValue(typeof(M), out val))
                {
                    val = GetTarget_nocache<M>();
                    attr_cache[typeof(M)] = val;
                }

                if (!val.HasValue)
                {
                    throw new IPCException(typeof(M).Name + " doesn't contain required attributes!");
                }

                return val.Value;
            }
            finally
            {
                Monitor.Exit(attr_cache);
            }
        }

        public static Target? GetTarget_nocache<M>()
        {
            List<object> attrs;
            Type tm = typeof(M);
            attrs = new List<object>();
            // The message type's own attributes come first, then its declaring type's, and
            // GetByType returns the first match, so a message-level attribute overrides a
            // class-level one of the same kind. For example, FileParser.DumpAll has none of its
            // own, so its server, service and class all come from FileParser.
            attrs.AddRange(tm.GetCustomAttributes(true));

            if (tm.IsNested && tm.DeclaringType != null)
            {
                Type tc = tm.DeclaringType;
                attrs.AddRange(tc.GetCustomAttributes(true));
            }

            // Server, Service and Class are mandatory; if any one is missing the result is null,
            // which GetTarget turns into an IPCException.
            ServerAttribute server = GetByType<ServerAttribute>(attrs);
            if (server == null)
            {
                return null;
            }
            ServiceAttribute service = GetByType<ServiceAttribute>(attrs);
            if (service == null)
            {
                return null;
            }
            ClassAttribute _class = GetByType<ClassAttribute>(attrs);
            if (_class == null)
            {
                return null;
            }

            MethodAttribute method = GetByType<MethodAttribute>(attrs);
            if (method == null)
            {
                // Without a Method attribute, the type name is the method name, e.g.
                // "ClaimReplacementsNew".
                method = new MethodAttribute(tm.Name);
            }

            ReturnValueTypeAttribute return_value_attr = GetByType<ReturnValueTypeAttribute>(attrs);
            // The reply type is resolved in this order: an explicit ReturnValueType attribute,
            // then the first nested class or non-primitive struct marked with
            // ReturnValueAttribute, and finally NoReturnValueAttribute when neither exists.
            if (return_value_attr == null)
            {
                Type[] nested_classes = tm.GetNestedTypes();
                for (int i = 0; i < nested_classes.Length; ++i)
                {
                    Type t = nested_classes[i];
                    // Because inherit is true, an inheritable ReturnValueAttribute declared on a
                    // base class of the nested type also counts.
                    if ((t.GetCustomAttributes(typeof(ReturnValueAttribute), true).Length > 0) && ((t.IsClass || (t.IsValueType && !t.IsPrimitive))))
                    {
                        return_value_attr = new ReturnValueTypeAttribute(t);
                        break;
                    }
                }

                if (return_value_attr == null)
                {
                    return_value_attr = new NoReturnValueAttribute();
                }
            }

            TimeoutAttribute timeout = GetByType<TimeoutAttribute>(attrs);
            if (timeout == null)
            {
                //default to infinite
                timeout = new InfiniteCallAttribute();
            }

            Target target = default(Target);

            target.server = server.server;
            target.service = service.service;
            target._class = _class._class;
            target.method = method.method;
            target.return_type = return_value_attr.type;

            target.timeout_type = timeout.type;

            return target;
        }

        //like GetCustomAttributes, but searching in the list of attributes instead of in the type-object
        public static T GetByType<T>(IEnumerable<object> list) where T : class
        {
            // Derived types match too, since IsInstanceOfType accepts subclasses; a null list or
            // no match gives null.
            if (list == null)
            {
                return null;
            }

            Type t = typeof(T);
            foreach (var obj in list)
            {
                try
                {
                    if (!t.IsInstanceOfType(obj))
                    {
                        continue;
                    }

                    return (T)obj;
                }
                catch (InvalidCastException) { };
            }

            return null;
        }
    }
}
