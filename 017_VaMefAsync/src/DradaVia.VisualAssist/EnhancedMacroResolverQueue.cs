/*
 * Runs Func<T> jobs one at a time on a single background thread that starts lazily, and stores
 * each result under an integer token until the caller takes it. Enqueue returns the token, and
 * callers poll TryTakeResult. All mutable state is guarded by m_lock, and Monitor.Wait and Pulse
 * wake the worker. An idle worker exits after 30 s and a later Enqueue starts a new one. Stop ends
 * the worker but leaves the queue usable, while Dispose ends it for good and drops pending jobs
 * and results.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace DradaVia.VisualAssist
{
    internal sealed class EnhancedMacroResolverQueue<T> : IDisposable
    {
        private readonly object m_lock = new object();
        private readonly Queue<Tuple<int, Func<T>>> m_queueWork = new Queue<Tuple<int, Func<T>>>();
        private readonly Dictionary<int, T> m_dictResults = new Dictionary<int, T>();
        private static readonly TimeSpan m_idleTime = TimeSpan.FromSeconds(30);

        /// <summary>
        /// This is static, so all instances for the same T share the counter and tokens never
        /// repeat across them. Interlocked is needed because each instance locks its own m_lock.
        /// </summary>
        private static int m_nextToken;
        private Thread m_worker;
        private bool m_disposed;
        private bool m_exit;

        public int Enqueue(Func<T> workItem, bool removePrevious = false)
        {
            if (workItem == null)
                throw new ArgumentNullException("workItem");

            lock (m_lock)
            {
                CheckDisposed();

                // This clears stored results as well as queued jobs, so earlier tokens can no
                // longer be redeemed.
                if (removePrevious)
                    ClearPending();

                var token = Interlocked.Increment(ref m_nextToken);
                m_queueWork.Enqueue(Tuple.Create(token, workItem));
                EnsureWorkerStarted();
                Monitor.Pulse(m_lock);

                return token;
            }
        }

        /// <summary>
        /// Returns false when disposed or not finished yet. A job that threw still stores
        /// default(T), so its token reports true with a default result.
        /// </summary>
        public bool TryTakeResult(int token, out T result, bool removeResult = false)
        {
            result = default(T);

            lock (m_lock)
            {
                if (m_disposed)
                    return false;

                if (m_dictResults.TryGetValue(token, out result))
                {
                    if (removeResult)
                        m_dictResults.Remove(token);

                    return true;
                }

                return false;
            }
        }

        public bool TryRemoveResult(int token)
        {
            var ignored = default(T);
            return TryTakeResult(token, out ignored, true);
        }

        public void Stop()
        {
            CheckDisposed();
            StopWorker(false);
        }

        public void Dispose()
        {
            StopWorker(true);
        }

        public void ClearPending()
        {
            lock (m_lock)
            {
                m_queueWork.Clear();
                m_dictResults.Clear();
            }
        }

        /// <summary>
        /// Setting m_exit and calling PulseAll wakes a waiting worker. The join happens outside the
        /// lock, because the worker needs m_lock to leave Wait. The worker only checks m_exit
        /// between jobs, so the join waits for a running job to finish. A second Dispose returns
        /// early.
        /// </summary>
        private void StopWorker(bool disposing)
        {
            var worker = default(Thread);

            var lockTaken = false;
            try
            {
                Monitor.Enter(m_lock, ref lockTaken);

                if (disposing)
                {
                    if (m_disposed)
                        return;

                    m_disposed = true;
                }

                if (m_worker == null)
                {
                    if (disposing)
                    {
                        ClearPending();
                    }

                    return;
                }

                // Wake up the worker
                m_exit = true;
                Monitor.PulseAll(m_lock);
                worker = m_worker;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(m_lock);
            }

            // Ensure that we don't wait on ourselves if the work completes the object
            if (worker != null && worker != Thread.CurrentThread)
            {
                try
                {
                    worker.Join();
                }
                catch (ThreadStateException)
                {
                }
            }

            lockTaken = false;
            try
            {
                Monitor.Enter(m_lock, ref lockTaken);

                m_worker = null;

                if (disposing)
                {
                    ClearPending();
                }
                else
                {
                    // After Stop, m_exit is reset and queued jobs stay put; they run once a later
                    // Enqueue starts a new worker.
                    m_exit = false;
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(m_lock);
            }
        }

        private void EnsureWorkerStarted()
        {
            lock (m_lock)
            {
                // A live worker is reused. A new one is a background thread, so it does not keep
                // the process alive.
                if (m_worker?.IsAlive ?? false)
                    return;

                m_exit = false;
                m_worker = new Thread(RunWorker)
                {
                    IsBackground = true,
                    Name = "VA EnhancedMacroResolverQueue"
                };

                m_worker.Start();
            }
        }

        private void RunWorker()
        {
            try
            {
                while (true)
                {
                    // Get the next item from the queue
                    var current = default(Tuple<int, Func<T>>);
                    lock (m_lock)
                    {
                        while (!m_exit && !m_disposed && m_queueWork.Count == 0)
                        {
                            // Wait returns false on timeout. If the queue is still empty, the
                            // worker clears its slot and exits after 30 s idle.
                            if (!Monitor.Wait(m_lock, m_idleTime) && m_queueWork.Count == 0)
                            {
                                m_worker = null;
                                return;
                            }
                        }

                        // Stop and Dispose are checked before dequeuing, so no new job starts
                        // after either one.
                        if (m_exit || m_disposed)
                            return;

                        current = m_queueWork.Dequeue();
                    }

                    var result = default(T);
                    try
                    {
                        // The job runs outside the lock, so Enqueue and TryTakeResult are not
                        // blocked during a slow parse.
                        result = current.Item2();
                    }
                    catch (Exception exc)
                    {
                        EnhancedMacroResolver.LogError($"ERROR: {nameof(EnhancedMacroResolverQueue<T>)} job {current.Item1} threw: {exc}");
                    }

                    lock (m_lock)
                    {
                        // The result is dropped after Dispose. A ClearPending during the job does
                        // not stop its result being stored here.
                        if (!m_disposed)
                            m_dictResults[current.Item1] = result;
                    }
                }
            }
            finally
            {
                lock (m_lock)
                {
                    // The slot is cleared only if it still holds this thread. A newer worker
                    // started after an idle exit is not forgotten.
                    if (m_worker == Thread.CurrentThread)
                        m_worker = null;
                }
            }
        }

        private void CheckDisposed()
        {
            if (m_disposed)
                throw new ObjectDisposedException(nameof(EnhancedMacroResolverQueue<T>));
        }
    }
}
