/*
 * Provides three helpers for a Visual Studio tool window: a one-way cancel flag, a queue that runs
 * actions one after another on the thread pool, and a handler that hooks the tooltip-opening event
 * of WPF buttons found around a pane's content. TaskQueue keeps its tail task under a lock and
 * chains each new action onto it, so an action starts only after the one queued before it has
 * finished. ToolbarButtonsHandler scans when the pane content first loads or when Rescan is
 * called, and Cleanup unhooks every button it recorded.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace TelvoVan.VaCodeInspections
{
    /// <summary>
    /// A flag that Cancel sets and IsCancellationRequested reads; nothing in this class resets it
    /// once set.
    /// </summary>
    class CancellationCookie
    {
        private bool _isCancelled = false;
        public bool IsCancellationRequested
        {
            get
            {
                return _isCancelled;
            }
        }

        public void Cancel()
        {
            _isCancelled = true;
        }
    }

    class TaskQueue
    {
        /// <summary>
        /// Static, so it is shared by all queues and gives each queue a distinct id for its log
        /// lines.
        /// </summary>
        private static int _queueCounter = 0;
        public readonly int _queueId = 0;
        private int _taskCounter = 0;

        private readonly object _lock;
        private Task _currentTask;
        private bool _taskRunning;

        public TaskQueue()
        {
            _queueId = Interlocked.Increment(ref _queueCounter);
            _lock = new object();
            // An already-started empty task gives the first QueueTask call something to continue
            // from.
            _currentTask = Task.Factory.StartNew(() => { });
        }

        public void QueueTask(Action action, string name, TaskContinuationOptions continuation_options = TaskContinuationOptions.None)
        {
            // Appending under the lock means each caller continues from the latest tail, so two
            // callers cannot chain onto the same task and run in parallel.
            lock (_lock)
            {
                _currentTask = _currentTask.ContinueWith(previousTask =>
                {
                    try
                    {
                        _taskRunning = true;
                        // The counter is only touched inside continuations, which run one at a
                        // time, so ids are sequential per queue; for example, the third action on
                        // queue 2 logs "[BegTask 2.3]".
                        var taskId = ++_taskCounter;
                        Logger.Log($"[BegTask {_queueId}.{taskId}] {name}");
                        var sw = new Stopwatch();
                        sw.Start();

                        action.Invoke();

                        sw.Stop();
                        Logger.Log($"[EndTask {_queueId}.{taskId}] {sw.ElapsedMilliseconds}ms");
                    }
                    catch (Exception ex)
                    {
                        // The exception is swallowed here, so the continuation still completes
                        // normally and later queued actions still run.
                        Logger.Log(ex);
                    }
                    finally
                    {
                        _taskRunning = false;
                    }
                }, CancellationToken.None, continuation_options, TaskScheduler.Default);
            }
        }
    }

    class ToolbarButtonsHandler
    {
        protected ToolWindowPane _pane;
        protected List<System.Windows.Controls.Button> _buttons;
        protected Action<System.Windows.Controls.Button> _ttAction;
        /// <summary>
        /// Null leaves each button's Focusable as it is, while true or false forces that value; the
        /// constructor defaults it to false.
        /// </summary>
        protected bool? _focusable;

        public ToolbarButtonsHandler(ToolWindowPane pane, Action<System.Windows.Controls.Button> ttAction, bool? focusable = false)
        {
            _pane = pane;
            _ttAction = ttAction;
            _focusable = focusable;
            // If the content is not a FrameworkElement, no scan happens until Rescan is called.
            var content = pane.Content as System.Windows.FrameworkElement;
            if (content != null)
            {
                content.Loaded += ContentLoaded;
            }
        }

        public virtual void Cleanup()
        {
            if (_buttons != null)
            {
                foreach (var btn in _buttons)
                {
                    // Unhooks only the tooltip handler; Focusable keeps whatever value the scan
                    // set.
                    ModifyButton(btn, true);
                }
                _buttons.Clear();
                _buttons = null;
            }
        }

        protected virtual void OnButtonToolTipOpening(object sender, System.Windows.Controls.ToolTipEventArgs e)
        {
            _ttAction?.Invoke(sender as System.Windows.Controls.Button);
        }

        protected virtual void ModifyButton(System.Windows.Controls.Button button, bool isCleanup)
        {
            if (button != null)
            {
                if (isCleanup)
                {
                    button.ToolTipOpening -= OnButtonToolTipOpening;
                }
                else
                {
                    if (_focusable != null)
                    {
                        button.Focusable = (bool)_focusable;
                    }
                    button.ToolTipOpening += OnButtonToolTipOpening;
                }
            }
        }

        public virtual void Rescan()
        {
            // Clearing first keeps a button from being subscribed twice; the new scan runs only if
            // the content is already loaded.
            Cleanup();
            var content = _pane?.Content as System.Windows.FrameworkElement;
            if (content != null && content.IsLoaded)
            {
                ScanButtons(content);
            }
        }

        private void ContentLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var ctl = sender as System.Windows.FrameworkElement;
            // Loaded can fire again whenever the element re-enters the tree, so detaching keeps
            // this automatic scan to a single run.
            ctl.Loaded -= ContentLoaded;
            ScanButtons(ctl);
        }

        private void ScanButtons(System.Windows.FrameworkElement ctl)
        {
            System.Windows.Controls.ContentPresenter cp = null;
            System.Windows.DependencyObject p = ctl;
            // Walks up the visual tree to the first ContentPresenter that is not the one directly
            // holding ctl, so the scan covers an enclosing area beyond the content itself. If no
            // such presenter exists, cp is null when the loop ends and nothing is scanned.
            while (p != null)
            {
                p = System.Windows.Media.VisualTreeHelper.GetParent(p);
                cp = p as System.Windows.Controls.ContentPresenter;
                if (cp != null)
                {
                    if (cp.Content == ctl)
                    {
                        cp = null;
                    }
                    else
                    {
                        break;
                    }
                }
            }
            if (cp != null)
            {
                // Depth-first walk: buttons are recorded and hooked but not descended into, and
                // ctl's own subtree is never pushed, so buttons inside the pane content are
                // excluded.
                var stack = new Stack<System.Windows.DependencyObject>();
                stack.Push(cp);
                System.Windows.DependencyObject n = null;
                while (stack.Count > 0)
                {
                    n = stack.Pop();
                    var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(n);
                    for (int i = 0; i < count; i++)
                    {
                        var child = System.Windows.Media.VisualTreeHelper.GetChild(n, i);
                        if (child is System.Windows.Controls.Button btn)
                        {
                            ModifyButton(btn, false);
                            if (_buttons == null)
                                _buttons = new List<System.Windows.Controls.Button>();
                            _buttons.Add(btn);
                        }
                        else if (child != ctl)
                        {
                            stack.Push(child);
                        }
                    }
                }
            }
        }
    }
}
