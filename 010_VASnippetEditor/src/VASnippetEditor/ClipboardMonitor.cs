/*
 * Puts a window into the Win32 clipboard viewer chain and raises ClipboardContentChanged, deferred
 * to application idle, whenever the clipboard changes. Attach hooks the window's message loop and
 * registers it in the chain. Detach, which also runs when the window closes, leaves the chain,
 * removes the hook and releases the helpers. The hook passes chain messages on to the next viewer
 * so that other viewers keep getting notified.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace VASnippetEditor
{
	internal class ClipboardMonitor
	{
		#region Win32 calls
		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern IntPtr SetClipboardViewer(IntPtr hWndNewViewer);

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool ChangeClipboardChain(IntPtr hWndRemove, IntPtr hWndNewNext);

		[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern bool SendNotifyMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);
		#endregion

		private Window m_wnd;
		/// <summary>
		/// Next window in the clipboard chain, as returned by SetClipboardViewer; chain messages
		/// not meant for this window are passed on to it.
		/// </summary>
		IntPtr hWndNextViewer;
		HwndSource hWndSource;
		private DelayedInvoke m_delayInvoke;

		internal const int WM_DRAWCLIPBOARD = 0x308;
		internal const int WM_CHANGECBCHAIN = 0x030D;
		
		internal event EventHandler ClipboardContentChanged;

		internal void Attach(Window wnd)
		{
			m_wnd = wnd;
			m_wnd.Closed += Window_Closed;

			WindowInteropHelper wih = new WindowInteropHelper(m_wnd);
			m_delayInvoke = new DelayedInvoke(m_wnd.Dispatcher, DispatcherPriority.ApplicationIdle);

			// The window must already have a native handle; otherwise FromHwnd finds no source and
			// AddHook fails.
			hWndSource = HwndSource.FromHwnd(wih.Handle);
			hWndSource.AddHook(new HwndSourceHook(this.WndProc));
			hWndNextViewer = SetClipboardViewer(hWndSource.Handle);
		}

		internal bool IsAttached()
		{
			return hWndSource != null && m_wnd != null;
		}


		internal void Detach()
		{
			if (hWndSource != null && !hWndSource.IsDisposed)
			{
				// Leaves the chain while the handle is still valid, before the source is disposed.
				ChangeClipboardChain(hWndSource.Handle, hWndNextViewer);
				hWndNextViewer = IntPtr.Zero;
				hWndSource.RemoveHook(this.WndProc);
				hWndSource.Dispose();
				hWndSource = null;
			}
			if (m_delayInvoke != null)
			{
				m_delayInvoke.Cleanup();
				m_delayInvoke = null;
			}
			if (m_wnd != null)
			{
				m_wnd.Closed -= Window_Closed;
				m_wnd = null;
			}
		}

		IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			switch(msg)
			{
				case WM_DRAWCLIPBOARD:
					if (m_delayInvoke != null && ClipboardContentChanged != null)
					{
						m_delayInvoke.BeginAction(5, () =>
							{
								// Checked again because handlers may be removed before the
								// deferred action runs.
								if (ClipboardContentChanged != null)
									ClipboardContentChanged(this, EventArgs.Empty); 
							});
					}
					SendNotifyMessage(hWndNextViewer, msg, wParam, lParam);
					break;

				case WM_CHANGECBCHAIN:
					// The window leaving the chain is the next one, so this links past it to the
					// window that followed it.
					if (wParam == hWndNextViewer)
						hWndNextViewer = lParam;
					else if (hWndNextViewer != IntPtr.Zero)
						SendNotifyMessage(hWndNextViewer, msg, wParam, lParam);
					break;
			}
			return IntPtr.Zero;
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			Detach();
		}

	}
}
