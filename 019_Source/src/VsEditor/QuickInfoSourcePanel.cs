using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Text;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Shell;
using System.Runtime.InteropServices;

namespace DradaVia.SourceLinks
{
    /// <summary>
    /// Represents custom content that is part of an <see cref="IQuickInfoSession"/> item.
    /// </summary>
    /// <remarks>
    /// When the element is loaded, the window the session content element appears in
    /// is checked. If its owner is a <see cref="Popup"/> and the mouse is over it, the window
    /// is moved just off the mouse.
    /// </remarks>
    class QuickInfoSourcePanel : ContentControl
    {
        /// <summary>
        ///  Holds the contentControl for the hover highlight
        /// </summary>
        private ContentControl _contentControl;
        /// <summary>
        /// Holds the stopwatch for controlling throttle
        /// </summary>
        private Stopwatch _stopWatch;
        /// <summary>
        /// Holds the tracking span for the dispaly
        /// </summary>
        private ITrackingSpan _trackingSpan;
        /// <summary>
        /// Initializes a new instance of the <see cref="QuickInfoSourcePanel"/> class.
        /// </summary>
        /// <param name="customContent">The custom content.</param>
        /// <param name="originalContent"> </param>
        /// <param name="trackingSpan"> A tracking span, to later use when we check whether this item applies at a given snapshot.</param>
        /// <param name="clampToScreen"><c>true</c> to move the tooltip window off the mouse when the item
        /// is loaded, if the mouse is over it; otherwise, <c>false</c>.</param>
        public QuickInfoSourcePanel(
            object customContent,
            object originalContent,
            ITrackingSpan trackingSpan,
            bool clampToScreen)
        {
            Initialize(customContent, originalContent, trackingSpan, clampToScreen);

        }

        private void OnHoverHighlightElementLoaded(object sender, RoutedEventArgs e)
        {
            HwndSource windowSource = PresentationSource.FromVisual(this) as HwndSource;
            if (windowSource != null && !windowSource.IsDisposed)
            {
                if ((windowSource.RootVisual as FrameworkElement)?.Parent is Popup)
                {
                    ThreadHelper.JoinableTaskFactory.Run(async () =>
                    {
                        // Switch to the UI thread.
                        await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                        // Get the position of the tooltip window in screen coordinates
                        if (NativeMethods2.GetWindowRect(windowSource.Handle, out NativeMethods2.WindowRect windowRectangle))
                        {
                            // See if the mouse is over the tooltip window.
                            System.Drawing.Point mousePosition = System.Windows.Forms.Control.MousePosition;
                            if (mousePosition.Y >= windowRectangle.Top && mousePosition.Y <= windowRectangle.Bottom && mousePosition.X >= windowRectangle.Left && mousePosition.X <= windowRectangle.Right)
                            {
                                // Move the tooltip just a little off the mouse.
                                int width = windowRectangle.Right - windowRectangle.Left;
                                int height = windowRectangle.Bottom - windowRectangle.Top;

                                // Determine what the screen the mouse is on.
                                var screen = System.Windows.Forms.Screen.FromPoint(mousePosition);

                                if (mousePosition.X + 5 + width <= screen.WorkingArea.Right)
                                {
                                    windowRectangle.Left = mousePosition.X + 5;
                                    windowRectangle.Right = windowRectangle.Left + width;
                                }
                                else if (screen.WorkingArea.Right <= windowRectangle.Right || mousePosition.X <= windowRectangle.Right && mousePosition.X > windowRectangle.Right - width)
                                {
                                    windowRectangle.Right = mousePosition.X - 5;
                                    windowRectangle.Left = windowRectangle.Right - width;
                                }

                                // Move the tooltip window to the desired position.
                                NativeMethods2.MoveWindow(windowSource.Handle, windowRectangle.Left, windowRectangle.Top, width, height, true);
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Use this to update content without the need to create a new QuickInfoSourcePanel control
        /// </summary>
        /// <param name="customContent">If QuickInfoSourcePanel should control whats placed in the Box, send here object to display</param>
        /// <param name="originalContent">If you want QuickInfoSourcePanel to wrap up standard display, send that content here</param>
        /// <param name="trackingSpan"> A tracking span, to later use when we check whether this item applies at a given snapshot.</param>
        /// <param name="clampToScreen"><c>true</c> to move the tooltip window off the mouse when the item
        /// is loaded, if the mouse is over it; otherwise, <c>false</c>.</param>
        public void Initialize(object customContent, object originalContent, ITrackingSpan trackingSpan, bool clampToScreen)
        {
            // Handle the Loaded event if clampToScreen is true
            if (clampToScreen)
            {
                this.Loaded += this.OnHoverHighlightElementLoaded;
            }
            else
            {
                this.Loaded -= this.OnHoverHighlightElementLoaded;
            }

            // Create a Grid with two rows, one for the original content and one for the custom content.

            Grid grid = new Grid()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });
            grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Auto) });

            //display the intellisense first if it's there
            if (originalContent != null)
            {
                UIElement element = originalContent as UIElement;
                if (element == null)
                {
                    // If the content is not a UIElement, create a Label to host it.

                    // If originalContent is a string then just using AddChild directly won't behave nicely (font changes appear to get ignored).
                    var label = new System.Windows.Controls.Label()
                    {
                        Content = originalContent,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        Padding = new Thickness(0)
                    };
                    label.Margin = label.Padding;
                    element = label;
                }

                Grid.SetRow(element, 0);
                grid.Children.Add(element);
            }

            // Set the custom content.
            _contentControl = new ContentControl();
            _contentControl.Content = customContent;
            Grid.SetRow(_contentControl, 1);
            grid.Children.Add(_contentControl);

            Content = grid;

            SetTrackingSpan(trackingSpan);

            if (_stopWatch == null)
            {
                _stopWatch = new Stopwatch();
            }
            _stopWatch.Restart();
        }

        /// <summary>
        /// helper function to check the timespan the control has been active for
        /// </summary>
        /// <param name="ms">number or milliseconds to check for</param>
        /// <returns>true if the elapsed time of the stopwatch is LESS then the number passed in</returns>
        public bool IsRecent(long ms = 5000)
        {
            return _stopWatch.ElapsedMilliseconds < ms;
        }

        /// <summary>
        /// Used to get the tracking span for this object
        /// </summary>
        /// <returns>ITrackingSpan to use</returns>
        public ITrackingSpan GetTrackingSpan()
        {
            return _trackingSpan;
        }

        private void SetTrackingSpan(ITrackingSpan trackingSpan)
        {
            _trackingSpan = trackingSpan;
        }

        /// <summary>
        /// Compares a given ITrackingSpan to the one in this instance to see if they are the same
        /// </summary>
        /// <param name="trackingSpan"></param>
        /// <param name="textSnapshot"></param>
        /// <returns></returns>
        public bool IsSameSpan(ITrackingSpan trackingSpan, ITextSnapshot textSnapshot)
        {
            var thisSpan = this.GetTrackingSpan().GetSpan(textSnapshot);
            var argSpan = trackingSpan.GetSpan(textSnapshot);

            bool equalTrackingSpan = thisSpan.Equals(argSpan);

            return equalTrackingSpan;
        }

        /// <summary>
        /// Removes all instances of QuickInfoSourcePanel from the content of the session
        /// </summary>
        /// <param name="quickInfoSession"></param>
		public static void RemoveFromSession(IQuickInfoSession quickInfoSession)
		{
			if (null == quickInfoSession)
			{
				return;
			}

		    int count = quickInfoSession.QuickInfoContent.Count;
            for (int i = count - 1; i >= 0; --i)
            {
                var item = quickInfoSession.QuickInfoContent[i];

                if (item is QuickInfoSourcePanel)
                {
                    quickInfoSession.QuickInfoContent.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Used to get the rectangle of the tooltip window and to move it
        /// </summary>
        internal class NativeMethods2
        {
            [DllImport("user32.dll", SetLastError = true)]
            internal static extern bool GetWindowRect(IntPtr windowHandle, out WindowRect windowRectangle);

            [DllImport("user32.dll", SetLastError = true)]
            internal static extern bool MoveWindow(IntPtr windowHandle, int left, int top, int width, int height, bool repaint);

            // RECT structure required by WinAPI
            [StructLayout(LayoutKind.Sequential)]
            internal struct WindowRect
            {
                public int Left;
                public int Top;
                public int Right;
                public int Bottom;
            }
        }

    }


}
