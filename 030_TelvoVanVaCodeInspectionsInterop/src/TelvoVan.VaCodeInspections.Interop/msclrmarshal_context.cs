/*
 * Mirrors a marshal context that owns the objects added to _clean_up_list and disposes them
 * together when the context itself is disposed.
 */
using System;
using System.Collections.Generic;

namespace msclr.interop
{
    internal class context_node_base
    {
        public static bool _Needs_Context = true;
    }

    internal class marshal_context : IDisposable
    {
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context()
        {
        }

        /// <summary>
        /// Entries that are not IDisposable are skipped, and disposable ones are disposed in list
        /// order.
        /// </summary>
        private void cleanup()
        {
            foreach (object ptr in _clean_up_list)
            {
                IDisposable d = ptr as IDisposable;
                if (d != null)
                {
                    d.Dispose();
                }
            }
        }

        /// <summary>
        /// With disposing false nothing is released, so cleanup runs only through the public
        /// Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                cleanup();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
