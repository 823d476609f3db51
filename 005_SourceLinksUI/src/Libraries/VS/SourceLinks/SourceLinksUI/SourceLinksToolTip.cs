/*
 * Hosts Quick Info content for a text span in a WPF control. A grid stacks optional summary
 * content above the main content, and the control keeps the span it describes plus a stopwatch
 * restarted at each Initialize. Callers compare spans with IsSameSpan, check elapsed time with
 * IsWithinDisplayTime, and hide every such control in a Quick Info session with CollapseAll. When
 * asked to, it handles its own Loaded event by moving the hosting popup window sideways off the
 * mouse pointer through Win32 GetWindowRect and MoveWindow.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;

namespace DradaVia.SourceLinks
{
	class SourceLinkTooltip : ContentControl
	{
		ContentControl mc_ToolTipControl;
        Stopwatch m_LastInteraction;
        ITrackingSpan m_TrackingSpan;

		public SourceLinkTooltip(object A_StoryboardContent, object A_CollapsedContent, ITrackingSpan A_TrackingSpan, bool A_AlwaysRepositionOnScreen)
		{
            this.Initialize(
                A_StoryboardContent,
                A_CollapsedContent,
                A_TrackingSpan,
                A_AlwaysRepositionOnScreen);
		}

        /// <summary>
        /// Acts only when the root visual is held by a Popup. The Win32 calls run on the UI thread
        /// through JoinableTaskFactory.Run, which blocks until they finish.
        /// </summary>
        void OnToolTipLoaded(object A_Sender, RoutedEventArgs A_Args)
        {
            var source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null && !source.IsDisposed && source.RootVisual is FrameworkElement element && element.Parent is Popup)
            {
                ThreadHelper.JoinableTaskFactory.Run(async () =>
                {
                    await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
                    if (NativeMethods.GetWindowRect(source.Handle, out NativeMethods.NativeRect windowRect))
                    {
                        System.Drawing.Point mousePos = System.Windows.Forms.Control.MousePosition;
                        // Nothing moves unless the pointer lies inside the window's screen
                        // rectangle.
                        if ((mousePos.Y >= windowRect.Top) &&
                            (mousePos.Y <= windowRect.Bottom) &&
                            (mousePos.X >= windowRect.Left) &&
                            (mousePos.X <= windowRect.Right))
                        {
                            int uiWidth = windowRect.Right - windowRect.Left;
                            int uiHeight = windowRect.Bottom - windowRect.Top;

                            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromPoint(mousePos);
                            // A spot 5 pixels right of the pointer is preferred. E.g. pointer X
                            // 500, width 300, work area right 1920: 500 + 5 + 300 = 805 fits, so
                            // the window spans 505 to 805.
                            if (mousePos.X + 5 + uiWidth <= screen.WorkingArea.Right)
                            {
                                windowRect.Left = mousePos.X + 5;
                                windowRect.Right = windowRect.Left + uiWidth;
                            }
                            else if ((screen.WorkingArea.Right <= windowRect.Right) ||
                                ((mousePos.X <= windowRect.Right) && (mousePos.X > (windowRect.Right - uiWidth))))
                            {
                                // Otherwise the window ends 5 pixels left of the pointer when it
                                // reaches the work area's right edge or the pointer is within its
                                // horizontal span. E.g. pointer X 1800 and width 300 give 1495 to
                                // 1795. If neither holds, the unchanged rectangle is still passed
                                // to MoveWindow.
                                windowRect.Right = mousePos.X - 5;
                                windowRect.Left = windowRect.Right - uiWidth;
                            }

                            // MoveWindow takes width and height rather than right and bottom; the
                            // top edge is never changed.
                            NativeMethods.MoveWindow(source.Handle, windowRect.Left, windowRect.Top, uiWidth, uiHeight, true);
                        }
                    }
                });
            }
        }

        internal class NativeMethods
        {
            [DllImport("user32.dll", EntryPoint = "GetWindowRect", SetLastError = true)]
            internal static extern bool GetWindowRect(IntPtr A_WndHandle, out NativeRect A_Rect);

            [DllImport("user32.dll", EntryPoint = "MoveWindow", SetLastError = true)]
            internal static extern bool MoveWindow(IntPtr A_WndHandle, int A_X, int A_Y, int A_Width, int A_Height, bool A_Repaint);

            /// <summary>
            /// Field order matches the Win32 RECT layout of left, top, right, bottom, filled in
            /// screen coordinates.
            /// </summary>
            internal struct NativeRect
            {
                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
            }
        }

		/// <summary>
		/// Can run again on an existing instance: the Loaded handler is attached or detached per
		/// the flag, the content grid is rebuilt, and the stopwatch restarts.
		/// </summary>
		public void Initialize(object A_StoryboardContent, object A_CollapsedContent, ITrackingSpan A_TrackingSpan, bool A_AlwaysRepositionOnScreen)
		{
			if (A_AlwaysRepositionOnScreen)
			{
				this.Loaded += this.OnToolTipLoaded;
			}
			else
			{
				this.Loaded -= this.OnToolTipLoaded;
			}

			var grid = new Grid();
			grid.VerticalAlignment = VerticalAlignment.Stretch;
			grid.HorizontalAlignment = HorizontalAlignment.Stretch;
			// Both rows size to their content, so the summary row takes only the height it needs.
			grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
			grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });

			if (A_CollapsedContent != null)
			{
				// Content that is not already a UIElement is wrapped in a Label with zero padding
				// and margin, so the wrapper adds no spacing of its own.
				if (!(A_CollapsedContent is UIElement collapsedControl))
				{
					var label = new Label();
					label.Content = A_CollapsedContent;
					label.HorizontalContentAlignment = HorizontalAlignment.Stretch;
					label.VerticalContentAlignment = VerticalAlignment.Stretch;
					label.Padding = new Thickness(0);
					label.Margin = label.Padding;

					collapsedControl = label;
				}

				Grid.SetRow(collapsedControl, 0);
				grid.Children.Add(collapsedControl);
			}

			this.mc_ToolTipControl = new ContentControl();
			this.mc_ToolTipControl.Content = A_StoryboardContent;
			Grid.SetRow(this.mc_ToolTipControl, 1);

			grid.Children.Add(this.mc_ToolTipControl);

			this.Content = grid;
			this.SetTrackingSpan(A_TrackingSpan);

            // The stopwatch is created once and restarted on each Initialize, so elapsed time
            // counts from the latest call.
            if (m_LastInteraction == null)
            {
                m_LastInteraction = new Stopwatch();
            }
            m_LastInteraction.Restart();
		}

        /// <summary>
        /// True while fewer than the threshold milliseconds, 5000 by default, have passed since the
        /// last Initialize.
        /// </summary>
        public bool IsWithinDisplayTime(long A_MillisecondThreshold = 5000)
        {
            return (m_LastInteraction.ElapsedMilliseconds < A_MillisecondThreshold);
        }

		public ITrackingSpan GetTrackingSpan()
		{
			return m_TrackingSpan;
		}

		private void SetTrackingSpan(ITrackingSpan A_TrackingSpan)
		{
			m_TrackingSpan = A_TrackingSpan;
		}

		/// <summary>
		/// Maps both tracking spans onto the same snapshot and compares start and length; both
		/// spans must be non-null.
		/// </summary>
		public bool IsSameSpan(ITrackingSpan A_TrackingSpan, ITextSnapshot A_Snapshot)
		{
			var span = this.GetTrackingSpan().GetSpan(A_Snapshot);
			var span2 = A_TrackingSpan.GetSpan(A_Snapshot);
			return span.Equals(span2);
		}

		/// <summary>
		/// A null session is ignored. Only SourceLinkTooltip items in the session content are
		/// collapsed, and other content is left as it is.
		/// </summary>
		public static void CollapseAll(IAsyncQuickInfoSession A_Session)
		{
			if (A_Session == null)
			{
				return;
			}

			foreach (var content in A_Session.Content)
			{
				if (content is SourceLinkTooltip popup)
				{
					popup.Visibility = Visibility.Collapsed;
				}
			}
		}
	}
}
