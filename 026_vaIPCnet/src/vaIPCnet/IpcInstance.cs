/*
 * Maps local objects to GUID-based Instance handles, so a serializable handle can stand in for an
 * object. Add stores the object under a fresh GUID, Get looks it up again, and Remove forgets it.
 * All access to the shared dictionary is serialized with Monitor on the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Threading;

namespace vaIPCnet
{
    [DataContract]
    public class Instance
    {
        /// <summary>
        /// Only this GUID is serialized, so a handle resolves through Instances only in the process
        /// whose static registry holds the entry.
        /// </summary>
        [DataMember]
        internal Guid Identifier;

        public Instance(Guid guid)
        {
            Identifier = guid;
        }

		public override String ToString()
		{
			var ret = Identifier.ToString();
			GC.KeepAlive(this);
			return ret;
		}
    }

    public static class Instances
    {
        static readonly Dictionary<Guid, object> instances = new Dictionary<Guid, object>();

        public static Instance Add(object instance)
        {
            // Null is never stored; the caller gets a null handle instead.
            if (instance == null)
            {
                return null;
            }

            var guid = Guid.NewGuid();
            Monitor.Enter(instances);

            Instance ret;
            try
            {
                instances[guid] = instance;
                ret = new Instance(guid);
            }
            finally
            {
                Monitor.Exit(instances);
            }

            return ret;
        }

        public static void Remove(Instance instance)
        {
            if (instance != null)
            {
                Monitor.Enter(instances);
                try
                {
                    instances.Remove(instance.Identifier);
                }
                finally
                {
                    Monitor.Exit(instances);
                }
            }
        }

        /// <summary>
        /// Returns null both when the handle is unknown and when the stored object is not an O, so
        /// callers cannot tell the two cases apart.
        /// </summary>
        public static O Get<O>(Instance instance) where O : class
        {
            var value = Get(instance);
            if (value == null)
            {
                return null;
            }

            O ret;
            try
            {
                ret = (O)value;
            }
            catch (InvalidCastException)
            {
                ret = null;
            }
            return ret;
        }

        public static object Get(Instance instance)
        {
            object ret = null;
            if (instance == null)
            {
                return null;
            }

            Monitor.Enter(instances);
            try
            {
                ret = null;
                instances.TryGetValue(instance.Identifier, out ret);
            }
            finally
            {
                Monitor.Exit(instances);
            }

            return ret;
        }
    }
}
