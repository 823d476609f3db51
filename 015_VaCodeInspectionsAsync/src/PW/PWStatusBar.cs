using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelvoVan.VaCodeInspections.IPC;
using TelvoVan.VaCodeInspections.IPC.Messages;
using TelvoVan.VaCodeInspections.Controls;

namespace TelvoVan.VaCodeInspections.PW
{
    /// <summary>
    /// PreWarm's status output on the shared status-bar control: messages and
    /// the queue's run state.
    /// </summary>
    internal static class PWStatusBar
    {
        private static int _supportDumpsInFlight;

        /// <summary>True while at least one support dump has been started and
        /// not yet finished.</summary>
        internal static bool SupportDumpInFlight { get { return Volatile.Read(ref _supportDumpsInFlight) > 0; } }

        internal static void BeginSupportDump() { Interlocked.Increment(ref _supportDumpsInFlight); }
        internal static void EndSupportDump() { Interlocked.Decrement(ref _supportDumpsInFlight); }

        /// <summary>The shared bar, or null when none is attached.</summary>
        internal static QuickFixListControl Host { get; private set; }

        /// <summary>
        /// Adopts the shared bar as PreWarm's own.
        /// </summary>
        internal static void Attach(QuickFixListControl bar)
        {
            Host = bar;
        }

        /// <summary>
        /// Called by a view losing the bar: only clears PW's active bar if it
        /// still is the adopted one.
        /// </summary>
        internal static void Detach(QuickFixListControl bar)
        {
            if (ReferenceEquals(Host, bar))
                Host = null;
        }

        /// <summary>
        /// Returns <paramref name="content"/> after emptying <paramref name="host"/>
        /// and removing it from its parent panel — WPF allows a UIElement one
        /// parent only.
        /// </summary>
        internal static FrameworkElement DetachContent(Decorator host, FrameworkElement content)
        {
            if (host == null)
                return content;
            host.Child = null;
            (host.Parent as Panel)?.Children.Remove(host);
            return content;
        }

        /// <summary>
        /// PreWarm's message channel: null clears whatever it set. Always lands
        /// on the UI thread.
        /// </summary>
        internal static void ShowMessage(string text, bool isError = false)
        {
            QuickFixListControl bar = Host;
            if (bar == null)
            {
                if (!string.IsNullOrEmpty(text))
                    Trace.WriteLine("VA: [PWStatusBar] no status bar to show message on: " + text);
                return;
            }

            if (!bar.Dispatcher.CheckAccess())
            {
                bar.Dispatcher.BeginInvoke(new System.Action(() => bar.SetStatusMessage(text, isError)));
                return;
            }

            bar.SetStatusMessage(text, isError);
        }

        /// <summary>Clears a PW-set message.</summary>
        internal static void ClearMessage() => ShowMessage(null);

        /// <summary>
        /// Re-derives and displays the run state; a null runState means the
        /// server is not running. <paramref name="runningTaskNames"/> feeds the
        /// banner's hover popup (null/empty hides it).
        /// </summary>
        internal static void SetRunState(PWQueueRunState? runState, int runningTasks, int pendingTasks,
                                         bool stepping, bool isEmpty, List<string> runningTaskNames = null)
        {
            QuickFixListControl bar = Host;
            if (bar == null)
                return;
            string text;
            Brush brush;
            FormatRunState(runState, runningTasks, pendingTasks, stepping, isEmpty, out text, out brush);
            bar.SetStatusRunState(text, brush, FormatRunningTasks(runningTaskNames));
        }

        /// <summary>
        /// Text for the running banner's hover popup: one task name per line, at
        /// most 12 listed. Null (no popup) when there is nothing running.
        /// </summary>
        internal static string FormatRunningTasks(List<string> names)
        {
            if (names == null || names.Count == 0)
                return null;
            const int max = 12;
            List<string> shown = names.Count > max ? names.GetRange(0, max) : names;
            string text = "Running now:\n  " + string.Join("\n  ", shown);
            if (names.Count > shown.Count)
                text += string.Format("\n  … and {0} more", names.Count - shown.Count);
            return text;
        }

        internal static readonly TimeSpan MessageDuration = TimeSpan.FromSeconds(8);

        /// <summary>
        /// How long error messages stay shown; longer than ordinary messages so
        /// their text can be read.
        /// </summary>
        internal static readonly TimeSpan ErrorMessageDuration = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The banner text <see cref="SetRunState"/> writes, kept pure so its
        /// precedence (running state &gt; stepping &gt; a task still running)
        /// stays unit-testable.
        /// </summary>
        internal static void FormatRunState(PWQueueRunState? runState, int runningTasks, int pendingTasks,
                                            bool stepping, bool isEmpty, out string text, out Brush brush)
        {
            if (runState == null)
            {
                bool off = VaPWClangPkg.IsCurrentTargetDisabled;
                text = off ? "Off for " + PWTarget.Display(VaPWClangPkg.CurrentTarget) : "Server not running";
                brush = off ? Brushes.Gray : Brushes.Red;
            }
            else if (runState == PWQueueRunState.Running)
            {
                text = isEmpty ? "All done" : "Running" + Counts(runningTasks, pendingTasks);
                brush = Brushes.LimeGreen;
            }
            else if (stepping)
            {
                text = "Stepping" + Counts(runningTasks, pendingTasks);
                brush = Brushes.DarkOrange;
            }
            else if (runningTasks > 0)
            {
                text = "Pausing" + Counts(runningTasks, pendingTasks);
                brush = Brushes.DarkOrange;
            }
            else
            {
                text = pendingTasks > 0 ? string.Format("Paused ({0} pending)", pendingTasks) : "Paused";
                brush = Brushes.Orange;
            }
            // When the target is locked, say which target the state belongs to.
            if (runState != null && VaPWClangPkg.IsTargetLocked)
                text += " - frozen at " + PWTarget.Display(VaPWClangPkg.DbTarget);
        }

        private static string Counts(int running, int pending)
        {
            return pending > 0 ? string.Format(" ({0}; {1} pending)", running, pending) : string.Format(" ({0})", running);
        }
    }
}
