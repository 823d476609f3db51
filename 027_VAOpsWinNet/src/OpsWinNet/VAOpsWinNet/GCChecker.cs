namespace VAOpsWinNet
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text;
    using System.Timers;
    using Convert = System.Convert;
    using Form = System.Windows.Forms.Form;
    using GC = System.GC;
    using IWin32Window = System.Windows.Forms.IWin32Window;
    using MessageBox = System.Windows.Forms.MessageBox;
    using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
    using MessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;
    using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
    using MessageBoxOptions = System.Windows.Forms.MessageBoxOptions;
    using Timer = System.Timers.Timer;
    using StringBuilder = System.Text.StringBuilder;
    using DialogResult = System.Windows.Forms.DialogResult;

    //
    // Basic leaks detection customized for Visual Assist
    //
    // This code is attached conditionally (DEBUG symbol)
    //
    // For usage details and other info see:
    // http://msdn.microsoft.com/en-us/library/ms182429.aspx (Weak References and Strongly Referenced Objects)
    // http://msdn.microsoft.com/en-us/library/ms182424.aspx (Finalization and Garbage Collection)
    //
    // http://connect.microsoft.com/VisualStudio/feedback/details/580736/gc-waitforpendingfinalizers-clr-limitation
    // http://connect.microsoft.com/VisualStudio/feedback/details/635188/respect-new-finalizer-rules-in-code-analysis
    // http://msdn.microsoft.com/en-us/library/system.gc.waitforpendingfinalizers.aspx
    // http://msdn.microsoft.com/en-us/library/system.gc.collect.aspx
    // http://msdn.microsoft.com/en-us/library/system.gc.waitforfullgcapproach.aspx
    // http://msdn.microsoft.com/en-us/library/system.gc.registerforfullgcnotification.aspx
    //
    public static class GCChecker
    {
        //
        // Watch a live reference of tracked object and return it's state
        //
        static List<WeakReference> _weakRefList;

        //
        // Active version, when new GC cleanup started - version increased
        // and current execution is about to be stopped
        //
        static uint _version;

        //
        // In-time and definitive proof of increasing pool of un-collected objects
        // in case of state fault due to leak of tracked object(s)
        //
        // ┌─────  ◁ Track object [Heap: N + 1]
        // │ ┌───  ◁ Track object [Heap: N + 2]
        // │ │ ┌─  ◁ Track object [Heap: N + n+1]         <- whoopsie
        // │ │ └── ◁ Check GC   [asking pool increased]   <- looping 'till a full GC collection
        // │ └──── ◁ Check GC   [asking pool increased]
        // └────── ◁ Check GC   [asking pool increased]
        static IWin32Window _mainWindow;

        static IWin32Window MainWindow
        {
            get
            {
                if (_mainWindow == null)
                {
                    //
                    // Use current process main window for stay on top behavior
                    //
                    // Usually, VS deactivates window when topmost window appears, but
                    // due to the fact that the message box task is running on another thread,
                    // it can't be done automatically, without IWin32Window implementation the
                    // message box appears behind the current main window.
                    //
                    _mainWindow = new MainWindowImpl();
                }

                return _mainWindow;
            }
        }

        [Conditional ("DEBUG")]
        public static void TrackFinalization(object obj)
        {
            if (_weakRefList == null)
            {
                _weakRefList = new List<WeakReference>();
            }

            _weakRefList.Add(new WeakReference(obj));
        }

        [Conditional("DEBUG")]
        public static void ConfirmFinalization(string title)
        {
            uint version = ++_version;
            uint execution = 0;

            // Asynchronously check state of tracking objects
            Timer timer = new Timer(500);
            ElapsedEventHandler eh = null;

            eh = delegate
            {
                timer.Stop();

                //
                // Stop periodic checks immediately if new cleanup started
                //
                if (version != _version)
                {
                    timer.Elapsed -= eh;
                    timer.Dispose();
                    timer = null;
                    eh = null;
                    return;
                }

                //
                // Check state
                //
                if (execution % 2 == 0)
                {
                    GC.Collect();
                    GC.WaitForFullGCApproach();
                    execution++;
                    timer.Start();
                    return;
                }

                //
                // Oops, try again or stop this work
                //
                try
                {
                    if (title != null && _weakRefList != null)
                    {
                        StringBuilder strBuilder = new StringBuilder();
                        int count = 0;

                        foreach (WeakReference obj in _weakRefList)
                        {
                            if (obj.IsAlive)
                            {
                                ++count;
                                strBuilder.AppendLine(Convert.ToString(obj.Target));
                            }
                        }

                        if (count != 0)
                        {
                            //
                            // For initial debug don't stop after first check - it's too optimistic,
                            // while we cannot miss a chance to azimute leak(s) far away the pool
                            //
                            if (execution < 4)
                            {
                                execution++;
                                timer.Start();
                                return;
                            }

                            string msg = String.Empty;

                            if (count == 1)
                            {
                                msg += "1 tracked object alive after full GC detected:\r\n";
                            }
                            else
                            {
                                msg += count + " tracked objects alive after full GC detected:\r\n";
                            }

                            msg += strBuilder.ToString();
                            msg += "\r\n\r\n";

                            if (execution < 1000)
                            {
                                msg += "Press the Yes button and wait if this dialog pops again.\r\n\r\n";
                            }
                            else
                            {
                                msg += "If you haven't made any changes in code,\r\n";
                                msg += "create a case with steps to reproduce the issue.\r\n";
                                msg += "Else fix your recent changes to ensure proper garbage collection.\r\n\r\n";
                            }

                            msg += "Do you want to try GC one more time to confirm state?\r\n";
                            msg += "In the case of confirmed leak, message pops again.";

                            //
                            // Show message box on the main window
                            //
                            if (DialogResult.Yes == MessageBox.Show(MainWindow, msg, title, MessageBoxButtons.YesNo, MessageBoxIcon.Error))
                            {
                                execution = 1000;
                                timer.Start();
                            }
                        }
                    }
                }
                finally
                {
                    //
                    // Finish 'till message box or timeout
                    //
                    if (timer != null && !timer.Enabled)
                    {
                        timer.Elapsed -= eh;
                        timer.Dispose();
                        timer = null;
                        eh = null;

                        if (_weakRefList != null)
                        {
                            _weakRefList.Clear();
                            _weakRefList = null;
                        }
                    }
                }
            };

            timer.Elapsed += eh;
            timer.Start();
        }

        class MainWindowImpl : IWin32Window
        {
            public IntPtr _handle;

            public MainWindowImpl()
            {
                using (Process process = Process.GetCurrentProcess())
                {
                    _handle = process.MainWindowHandle;
                }
            }

            public IntPtr Handle
            {
                get { return _handle; }
            }
        }
    }
}
