/*
 * Debounces an action: each BeginAction call stops the dispatcher timer, replaces the pending
 * action and restarts the countdown, so only the latest action runs, once, on the dispatcher
 * thread. A null action cancels, and after Cleanup, BeginAction does nothing. Static properties
 * turn the system keyboard repeat settings into milliseconds, cached after the first read.
 */
using System.Windows.Threading;
using System;
using System.Windows;

namespace VASnippetEditor
{
    class DelayedInvoke
    {
        object m_mutex;
        DispatcherTimer m_timer;
        Action m_action;
        /// <summary>
        /// With no dispatcher given, binds to the calling thread's dispatcher; by default the timer
        /// ticks only once the application is idle.
        /// </summary>
        public DelayedInvoke(Dispatcher dispatcher=null,DispatcherPriority disp_priority=DispatcherPriority.ApplicationIdle)
        {
            if(dispatcher==null)
                dispatcher=Dispatcher.CurrentDispatcher;

            m_mutex=new object();
            m_timer=new DispatcherTimer(disp_priority,dispatcher);
            m_timer.Tick+=timer_Tick;
        }
        static int? m_key_repeat_delay;
        public static int KeyRepeatDelay
        {
            get
            {
                if(m_key_repeat_delay.HasValue)
                    return m_key_repeat_delay.Value;
                int t=SystemParameters.KeyboardDelay;
                if(t<0||t>3)
                    t=0;
                // Maps setting 0..3 to 250..1000 ms, e.g. 2 gives 750; out-of-range values fall
                // back to 250.
                m_key_repeat_delay=(t+1)*250;
                return m_key_repeat_delay.Value;
            }
        }
        static int? m_key_repeat_speed;
        public static int KeyRepeatSpeed
        {
            get
            {
                /* http://msdn.microsoft.com/en-us/library/system.windows.systemparameters.keyboardspeed.aspx*
                 * 0==slowest
                 * 31==fastest
                 * 33-400 ms interval for repeats
                 */
                if(m_key_repeat_speed.HasValue)
                    return m_key_repeat_speed.Value;
                int t=SystemParameters.KeyboardSpeed;
                if(t<0||t>31)
                    t=31;
                // Integer maths inverts speed into an interval: 31 gives 33 ms, 0 gives 400, 15
                // gives 16*367/31+33 = 222.
                m_key_repeat_speed=(31-t)*(400-33)/31+33;
                return m_key_repeat_speed.Value;
            }
        }
        void timer_Tick(object sender,EventArgs e)
        {
            lock ( m_mutex )
            {
                m_timer.Stop();
                if(m_action!=null)
                {
                    // The action is cleared before it runs, so a BeginAction call made from inside
                    // it schedules a new action instead of being wiped.
                    Action a=m_action;
                    m_action=null;
                    a();
                }
            }
        }
        internal void Cleanup()
        {
            lock ( m_mutex )
            {
                if(m_timer!=null)
                {
                    m_timer.Stop();
                    m_timer.Tick-=timer_Tick;
                    m_timer=null;
                }
                m_action=null;
            }
        }
        public void BeginAction(int delay,Action a)
        {
            lock ( m_mutex )
            {
                // the timer might have beend stopped while waiting on m_mutex
                if(m_timer!=null)
                {
                    m_timer.Stop();
                    m_timer.Interval=TimeSpan.FromMilliseconds(delay);
                    m_action=a;
                    if(m_action!=null)
                        m_timer.Start();
                }
            }
        }
        public void CancelPendingAction()
        {
            // A null action just stops the timer and drops whatever was pending.
            BeginAction(0,null);
        }
    }
}
