/*
 * Provides three small helpers for guarding against repeated or re-entrant work. ArgsComparer
 * remembers the last argument array and reports whether a new one differs, element by element.
 * CallCounter counts nesting depth through disposable tokens that all share one counter object,
 * and remembers whether the latest entry happened while another was still active, so a stored
 * callback can be run again once the depth returns to zero. OptionSwitch holds an option
 * dictionary plus a lock count, raising Lock when the first lock is taken and Unlock when the last
 * one is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Collections;

namespace VASnippetEditor
{
    /// <summary>
    /// Stores one argument array and compares later arrays against it, with object.Equals per
    /// element or, when given, a comparer where a result of 0 counts as equal.
    /// </summary>
    class ArgsComparer
    {
        object[] m_args;
        IComparer<object> m_comparer;
        public ArgsComparer(params object[] args)
        {
            m_args=args;
            m_comparer=null;
        }
        public ArgsComparer(IComparer<object> comparer,params object[] args)
        {
            m_args=args;
            m_comparer=comparer;
        }
        public bool Equals(params object[] args)
        {
            // A reference match, including both arrays being null, is equal before any element is
            // looked at.
            if(args==m_args)
                return true;
            if(args==null)
                return false;
            if(m_args==null)
                return false;
            // Arrays of different length are never equal, so the loops below can index both arrays
            // with the same bound.
            if(args.Length!=m_args.Length)
                return false;

            if(m_comparer!=null)
                for(int i=0,i_c=args.Length;i<i_c;++i)
                {
                    if(m_comparer.Compare(args[i],m_args[i])!=0)
                        return false;
                }
            else
                for(int i=0,i_c=args.Length;i<i_c;++i)
                {
                    if(!object.Equals(args[i],m_args[i]))
                        return false;
                }
            return true;
        }
        public void Set(params object[] args)
        {
            m_args=args;
        }
        /// <summary>
        /// Stores the arrays only when they differ from the stored ones. For example, with (1,"a")
        /// stored, passing (1,"a") returns false and keeps the old array, while (2,"a") replaces it
        /// and returns true.
        /// </summary>
        public bool SetAndContinue(params object[] args)
        {
            if(!Equals(args))
            {
                Set(args);
                return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Each token from GetDisposable raises the shared count when created and lowers it on Dispose,
    /// so a using block marks one active call.
    /// </summary>
    class CallCounter<TFunc>
    {
        /// <summary>
        /// Held by reference in both the counter and every token, so all tokens update the same
        /// count and flags.
        /// </summary>
        class val
        {
            internal int v;
            internal bool reinvoke;
            internal bool disabled;
            /// <summary>
            /// Reinvoke reflects only the most recent entry. Starting from 0, an outer token makes
            /// v 1 and reinvoke false, a nested one makes v 2 and reinvoke true, and the flag stays
            /// true after both are disposed.
            /// </summary>
            internal void Increase()
            {
                if(!disabled)
                {
                    reinvoke=( ++v>1 );
                }
            }
            internal void Decrease()
            {
                if(!disabled)
                {
                    --v;
                }
            }
        }
        val m_val;
        internal TFunc Func { get; set; }
        /// <summary>
        /// True only when not disabled, every token has been disposed, the last entry was nested,
        /// and a non-default Func has been stored to run again.
        /// </summary>
        internal bool ReInvoke { get { return !m_val.disabled&&m_val.v==0&&m_val.reinvoke&&!EqualityComparer<TFunc>.Default.Equals(default(TFunc),Func); } }

        /// <summary>
        /// Resets before setting the flag, because Increase and Decrease do nothing once disabled
        /// and the count would otherwise stay at its last value.
        /// </summary>
        internal void Disable()
        {
            Reset(0);
            m_val.disabled=true;
        }
        internal bool IsNested { get { return m_val.v>1;} }
        /// <summary>
        /// Also clears reinvoke and Func, so any pending re-run is dropped.
        /// </summary>
        internal void Reset(int val)
        {
            m_val.v=val;
            m_val.reinvoke=false;
            Func=default(TFunc);
        }

        class disp:IDisposable
        {
            val m_val;
            internal disp(val v)
            {
                m_val=v;
                m_val.Increase();
            }
            public void Dispose()
            {
                m_val.Decrease();
            }
        }

        /// <summary>
        /// A nonzero starting count shifts the nesting threshold: starting at 1, the very first
        /// token brings v to 2 and sets reinvoke.
        /// </summary>
        internal CallCounter(int val)
        {
            m_val=new val { v=val };
            m_val.reinvoke=false;
        }
        internal IDisposable GetDisposable()
        {
            return new disp(m_val);
        }

        internal int Count { get { return m_val.v; } }
    }
    class OptionSwitch
    {
        /// <summary>
        /// Make sure you cast the value-types
        /// </summary>
        public Dictionary<string,object> Options { get { return m_opts; } }

        /// <summary>
        /// Fired only upon the final unlocking.
        /// It is impossible to set back the locked state from the sub-locks, because listeners can only be called once per event.
        /// </summary>
        public event EventHandler Unlock;

        /// <summary>
        /// Fired only upon the first-time locking.
        /// It is impossible to lock for the sub-locks, because listeners can only be called once per event.
        /// </summary>
        public event EventHandler Lock;

        int m_locks;

        void IncrLocks()
        {
            // Post-increment means Lock fires only when the count was 0 before this lock.
            if(m_locks++==0&&Lock!=null)
                Lock(this,EventArgs.Empty);
        }

        void DecrLocks()
        {
            // Unlock fires only when the count comes back to exactly 0.
            if(--m_locks==0&&Unlock!=null)
                Unlock(this,EventArgs.Empty);
        }

        /// <summary>
        /// Drops every subscriber of both events.
        /// </summary>
        public void Cleanup()
        {
            Unlock=null;
            Lock=null;
        }

        Dictionary<string,object> m_opts=new Dictionary<string,object>();
        public bool Locked { get { return m_locks!=0; } }

        /// <summary>
        /// Takes a lock when constructed and releases it on Dispose, so a using block keeps the
        /// switch locked for its scope.
        /// </summary>
        class disp_lock:IDisposable
        {
            OptionSwitch m_parent;
            public disp_lock(OptionSwitch parent)
            {
                m_parent=parent;
                m_parent.IncrLocks();
            }
            public void Dispose()
            {
                m_parent.DecrLocks();
            }
        }
        public IDisposable CreateLock()
        {
            return new disp_lock(this);
        }
    }
}
