/*
 * Provides WPF helpers: depth-first visual-tree searches for a child by type plus a name or
 * predicate, a check for whether the caller is on the application's dispatcher thread, and posting
 * code to an element's dispatcher, optionally after a delay. Exceptions thrown by dispatched code
 * are caught and discarded.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Windows.Threading;

namespace TelvoVan.VaCodeInspections
{
	static class SharedUtils
	{

		/// <summary>
		/// Find by type and optionally by name
		/// </summary>
		internal static T FindChild<T>(this DependencyObject depObj, string childName = null) where T : FrameworkElement
		{
			// The search is pre-order and includes depObj itself, so the object passed in can be
			// returned, and the first match in child order wins.
			if (depObj == null) return default(T);

			if (depObj is T)
			{
				if (childName == null || (depObj as FrameworkElement).Name == childName) return depObj as T;
			}

			// Each child's whole subtree is searched before the next sibling is visited; names are
			// compared with exact string equality.
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
			{
				var child = VisualTreeHelper.GetChild(depObj, i);
				var result = FindChild<T>(child, childName);

				if (result != null) return result;
			}
			return default(T);
		}

		/// <summary>
		/// Find by type and optional predicate
		/// </summary>
		internal static T FindChild<T>(this DependencyObject depObj, Func<T, bool> pred) where T : FrameworkElement
		{
			if (depObj == null) return default(T);

			if (depObj is T)
			{
				if (pred == null || pred(depObj as T)) return depObj as T;
			}

			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
			{
				var child = VisualTreeHelper.GetChild(depObj, i);
				var result = FindChild<T>(child, pred);

				if (result != null) return result;
			}
			return default(T);
		}

		// UI
		[Conditional("DEBUG")]
		internal static void AssertOnUIThread()
		{
		}

		[Conditional("DEBUG")]
		internal static void AssertNotOnUIThread()
		{
		}

		internal static bool IsUIThread
		{
			// True only when the calling thread owns the dispatcher of the current WPF
			// Application.
			get { return Application.Current.Dispatcher.CheckAccess (); }
		}

		/// <summary>
		/// With a target, the code is queued at Normal priority and the call returns at once; with
		/// no target, run_if_null true runs it inline and false drops it.
		/// </summary>
		internal static void dispatch(DispatcherObject target, ThreadStart code, bool? run_if_null = null)
		{
			var action = new Action(() =>
			{
				try
				{
					code();
				}
				catch(Exception)
				{ }
			});

			if (target != null || !run_if_null.HasValue)
				target.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
			else if(run_if_null.Value)
				action();
		}

		internal static void dispatch(DispatcherObject target, uint delay_ms, ThreadStart code, bool? run_if_null = null)
		{
			if (delay_ms == 0)
				dispatch(target, code, run_if_null);
			else
			{
				// The timer is tied to the calling thread's dispatcher, and the handler stops it
				// first so the code is queued only once; a delay of 0 skips the timer.
				DispatcherTimer timer = new DispatcherTimer();
				timer.Interval = TimeSpan.FromMilliseconds(delay_ms);

				timer.Tick += ((sender, args) =>
				{
					timer.Stop();
					dispatch(target, code, run_if_null);
				});
				timer.Start();
			}
		}
	}
}
