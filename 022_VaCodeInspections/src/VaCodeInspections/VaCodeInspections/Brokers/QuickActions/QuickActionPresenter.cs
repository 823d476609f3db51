using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using TelvoVan.VaCodeInspections.QuickActions.Controls;

namespace TelvoVan.VaCodeInspections.QuickActions {
    /// <summary>
    /// This is essentially is just a wrapper around a popup control that is displayed
    /// in Visual Studio for QuickInfo and SmartTags.
    /// </summary>
    /// <remarks>
    /// <para>There are instances when a user activates the mouse, when the smart
    /// tag should be ignored. Some of these instances are when a user interacts with
    /// the smart tags popup window with the mouse, and the mouse leaves the boundary
    /// of the main Visual Studio window. When this happens a WPF <see cref="CaptureMode"/> 
    /// is put on the mouse, and the QuickInfo popup is dismissed by VS, which
    /// calls DetachFromSession.</para>
    /// <para>
    /// This may also happen when the QuickInfo popup is moved off the main window
    /// to below the bottom of the main Visual Studio window, when there is more
    /// than one monitor.</para>
    /// <para>
    /// We need to monitor for this status and call Dismiss on VS' quick info session.
    /// </para>
    /// </remarks>
    internal sealed class QuickActionPresenter
        : IIntellisenseCommandTarget, IMultiSessionIntellisensePresenter<IQuickActionSession>, IDisposable
    {
        /// <summary>
        /// Vertical offset of the popup's top left corner from the bottom of the selected token.
        /// </summary>
        private const int ToolTipVerticalOffset = 1;

        private enum PopupPositioning
        {
            /// <summary>
            /// Legacy positioning mode. Shows the popup under the span and moves other
            /// quick info popups and drop down help so that they don't conflict.
            /// </summary>
            LegacyAndMoveOthers,

            /// <summary>
            /// Shows the quick info popup under the span, and moves other
            /// quick info popups and drop down help so that they don't conflict.
            /// <para>This is used with Visual Studio 2015.</para>
            /// </summary>
            HoldPreferredAndMoveOthers,

            /// <summary>
            /// Shows the popup under the span.
            /// <para>This is used with command sessions.</para>
            /// </summary>
            Preferred
        }

        /// <summary>
        /// <para>
        /// The visual snapshot point and approximate pixel location where the
        /// presentation will be displayed. We hang on to these to avoid the
        /// need to constantly compute them.
        /// </para>
        /// </summary>
        private ITrackingSpan _visualSpan;
        /// <summary>
        /// Special container used to trigger dismissal of the popup when the mouse leaves the WPF
		/// visual element.
        /// </summary>
        private FrameworkElement _mouseContainer;
        /// <summary>
        /// Manages the interaction with all other extensions that provide quick info presentations
		/// to this text buffer.
        /// </summary>
        private readonly QuickActionPresenterProvider _componentContext;

        /// <summary>
        /// The view model used to display the session.
        /// </summary>
        private QuickActionSessionView _sessionView;

        /// <summary>
        /// The popup that was created by the session provider.
        /// </summary>
        private readonly QuickActionPopup _presenterControl;

        /// <summary>
        /// The session providing the presentation.
        /// </summary>
        private IQuickActionSession _quickActionSession;

        /// <summary>
        /// The adornment layer that will contain the popup.
        /// </summary>
        private IAdornmentLayer _layer;

        private uint _getPopupLocationCall;
        private uint _movingPopups;

        private QuickActionQuickInfoWatcher _watcher;

        #region ICustomIntellisensePresenter interface

        /// <summary>
        /// Dismisses the <see cref="Session"/> if the <paramref name="command"/> is <see cref="IntellisenseKeyboardCommand.Enter"/>.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns>True if the command has been executed by this method, else false.</returns>
        /// <seealso cref="IIntellisenseCommandTarget"/>
        public bool ExecuteKeyboardCommand(IntellisenseKeyboardCommand command) {
            if (command == IntellisenseKeyboardCommand.Enter && Session != null) {
                Session.Dismiss();
                return true;
            }
            return false;
        }

        #endregion // ICustomIntellisensePresenter interface

        #region ICustomIntellisenseSource interface

        /// <summary>
        /// Checks if the <see cref="SessionView"/> is attached to a session.
        /// </summary>
        /// <remarks>VS will call DetachFromSession on us before replacing or dismissing a session.</remarks>
        public bool IsAttachedToSession {
            get {
                return _sessionView != null;
            }
        }


        /// <summary>
        /// Attaches session view to the tooltip.
        /// </summary>
        /// <param name="session">The session.</param>
        public void AttachToSession(IQuickActionSession session) {
            if (session == null)
                throw new ArgumentNullException("session");

            if (IsAttachedToSession)
                DetachFromSession();

            _quickActionSession = session; // need this immediately for the presentation span

            // Add event handlers to quick info session
            _quickActionSession.ApplicableToSpanChanged += OnSession_ApplicableToSpanChanged;
            _quickActionSession.Dismissed += OnSession_Dismissed;

            // Create view model then attach to view.
            // Need to create the view model on demand because the view model is created based on settings values
            _sessionView = new QuickActionSessionView(_componentContext, _quickActionSession);
            _presenterControl.DataContext = _sessionView;

            session.TextView.TextBuffer.Properties.TryGetProperty<QuickActionQuickInfoWatcher>(typeof(QuickActionQuickInfoWatcher), out _watcher);
            if (_watcher != null) {
                _watcher.QuickInfoMoved += OnQuickInfoMoved;
            }

            _presenterControl.Session = session;

            // Get the presentation span and add it, hide for now until we get the display point
            _visualSpan = PresentationSpan;

            // Layout changed is used to move the quick info with the scroll event, or any other instance where the text bounds/line rectangles change
            if (_quickActionSession.TextView != null) {
                _quickActionSession.TextView.LayoutChanged += TextView_LayoutChanged;
				_quickActionSession.TextView.LostAggregateFocus += TextView_LostAggregateFocus;
            }

            // Place the popup control in the QuickActionPresenterAdornmentLayer layer - this will handle WPF clipping issues when near the view's edge 
            _layer = WpfTextView.GetAdornmentLayer("QuickActionPresenterAdornmentLayer");
            if (_layer != null)
                _layer.AddAdornment(AdornmentPositioningBehavior.OwnerControlled, null, null, _presenterControl, null);
        }

		private void OnQuickInfoMoved(object sender, EventArgs e) {
			var control = _presenterControl;
			if (control?.Visibility == Visibility.Visible && !_presenterControl.IsUserInteractionActive && _movingPopups == 0)
				DisplayPopup();
		}

		private void TextView_LostAggregateFocus(object sender, EventArgs e) {
			if (_presenterControl != null && !_presenterControl.IsUserInteractionActive) {
				_quickActionSession?.Dismiss();
			}
		}

		/// <summary>
		/// Detaches the <see cref="SessionView"/> from its session.
		/// </summary>
		/// <remarks>VS will call this method before replacing or dismissing a session.</remarks>
		public void DetachFromSession() {
            // unwire the watcher
            if (_watcher != null) {
                _watcher.QuickInfoMoved -= OnQuickInfoMoved;
                _watcher = null;
            }

            // unhook UI
            if (_presenterControl != null) {
                _presenterControl.DataContext = null;
            }

            // Remove quick info handlers and others
            if (_quickActionSession != null) {
                if (_quickActionSession.TextView != null) {
                    _quickActionSession.TextView.LayoutChanged -= TextView_LayoutChanged;
				    _quickActionSession.TextView.LostAggregateFocus -= TextView_LostAggregateFocus;
                }
                _quickActionSession.Dismissed -= OnSession_Dismissed;
                _quickActionSession.ApplicableToSpanChanged -= OnSession_ApplicableToSpanChanged;
                _quickActionSession = null;
            }

            // Release view model connection
            if (_sessionView != null) {
                _sessionView.Dispose();
                _sessionView = null;
            }

            Hide();

            if (_layer != null) {
                _layer.RemoveAllAdornments();
                _layer = null;
            }

            // unhook mouse move handler if still hooked
            if (_mouseContainer != null) {
                _mouseContainer.MouseLeave -= OnMouseLeaveContainer;
                _mouseContainer.MouseMove -= OnMouseMoveContainer;
                _mouseContainer = null;
            }

            _visualSpan = null;
        }

        /// <summary>
        /// The QuickInfo Intellisense session.
        /// </summary>
        public IIntellisenseSession Session {
            get { return _quickActionSession; }
        }
        #endregion // ICustomIntellisenseSource interface

        #region Rendering

        /// <summary>
        /// Renders the quick info popup in the adornment layer.
        /// </summary>
        public void Render() {
            //	The span may not be visible after rendering - QI appears above the text.
            if (Session?.TextView?.InLayout != false)
                return;

            if (_quickActionSession == null)	// Dismissed? Since we are being called on TextView.LayoutChanged...
                return;

            var rc = GetViewSpanRect(_visualSpan);
            if (rc == null) {
                // Dismiss the session if we don't have a valid display position - this
                // may happen when the user requests a quick info session, typically they would
                // use CTRL+K+I to select on language element or mouse hovering over an element
                // but no session will be presented because they were not positioned over an area
                // where a session should be displayed (for example, whitespace before line contents
                // or in empty lines).
                Session.Dismiss();
                return;
            }
            ViewSpanRect = rc.Value;

            if (_quickActionSession.SessionTrigger == SessionTrigger.Mouse && DismissIfMouseOutsideOfVisualSpan())
                return;

            // Wire the mouse move to dismiss quick info handler up to the VS feedback window, so that it's easier to move the mouse
            // over the quick info window
            _mouseContainer = WpfTextView.VisualElement;
            if (_mouseContainer != null) {
                _mouseContainer.MouseLeave += OnMouseLeaveContainer;
                _mouseContainer.MouseMove += OnMouseMoveContainer;
            }

            if (_presenterControl != null) {
                DisplayPopup();
                if (IsCommandSession)
                    _presenterControl.DisplayContextMenu(_quickActionSession.SessionTrigger == SessionTrigger.MouseCommand);
            }
        }

        #endregion

        /// <summary>
        /// Gets the area of text in WPF view coordinates over which the presenter
        /// should take effect.
        /// </summary>
        public Rect ViewSpanRect { get; internal set; }

        private PopupPositioning DefaultPositioning {
            get {
                if (IsCommandSession)
                    return PopupPositioning.Preferred;

                return VaCodeInspectionsPackage.VsVersion < 14 ? PopupPositioning.LegacyAndMoveOthers : PopupPositioning.HoldPreferredAndMoveOthers;
            }
        }

        private Point? GetPopupLocation(PopupPositioning positioning)
        {
			try {
				//This method is called from methods that do not wait for the call to return
				//and also from TextView_LayoutChanged so the position may change as the popup
				//is placed. Thus we use this count to check to see if this call is still
				//current
				uint c = ++_getPopupLocationCall;

				//The computations rely on the size of the popup and the placement rectangle both of
				//which may not yet be filled. If so, no location is returned.

				if (positioning == PopupPositioning.Preferred)
					return new Point(ViewSpanRect.Left - 3, ViewSpanRect.Top + ViewSpanRect.Height);

				if (_presenterControl == null)
					return null;

				var popupSize = _presenterControl.PlacementSize;
				if (popupSize.Width <= 0 || popupSize.Height <= 0 || ViewSpanRect.Width <= 0 || ViewSpanRect.Height <= 0)
					return null;

				var vw = WpfTextView;
				if (!PopupTools.IsTextViewValid(vw))
					return null;

				//Get a convenient cache of information about the editor window and Visual Studio windows
				var popupTools = new PopupTools(WpfTextView, ViewSpanRect, popupSize);
				if (positioning == PopupPositioning.LegacyAndMoveOthers) {
					var r = new Rect(popupTools.OptimalLeft(), popupSize);
					PopupTools.MoveIntoView(ref r, vw);

					if (c == _getPopupLocationCall)
						PopupTools.MovePopups(vw, r, ref _movingPopups);
					return r.TopLeft;
				}
				else
				{
					var r = popupTools.GetBestToMoveOthers();
					if (r != null && c == _getPopupLocationCall)
						PopupTools.MovePopups(vw, r.Value, ref _movingPopups);
					return r?.TopLeft;
				}
			} catch (Exception e) {
				Logger.Log(e);
			}
			return null;
		}

		/// <summary>
		/// Displays the quick info popup
		/// </summary>
		private bool DisplayPopup(Point location) {
			try {
				var vw = WpfTextView;
				if (PopupTools.IsTextViewValid(vw) && _presenterControl != null) {
					_presenterControl.Opacity = IsCommandSession ? 0 : 1;
					_presenterControl.Visibility = Visibility.Visible;
					_presenterControl.Location = location;
                    _presenterControl.MenuSetup = null;

					if (location.Y < ViewSpanRect.Bottom) {	//May hide the context menu
						Rect placeRect = ViewSpanRect;
						placeRect.Offset(-vw.ViewportLeft, -vw.ViewportTop);
                        WeakReference vwRef = new WeakReference(vw);
                        _presenterControl.MenuSetup = (ContextMenu menu) => {
                            IWpfTextView ivw = vwRef.Target as IWpfTextView;
                            if (ivw != null && PopupTools.IsTextViewValid(ivw)) {
                                menu.PlacementTarget = ivw.VisualElement;
                                menu.PlacementRectangle = placeRect;
                                menu.Placement = PlacementMode.Bottom;
                                return true;
                            }
                            return false;
                        };
					}

                    _captureWatcher?.Start();
                    return true;
				}
			} catch (Exception e) {
				Logger.Log(e);
			}
			Hide();
            return false;
        }

        private void DisplayPopup() {
			try {
				if (_presenterControl != null) {
					_presenterControl.Visibility = Visibility.Visible;
					var rc = GetPopupLocation(DefaultPositioning);
					if (rc != null) {
						DisplayPopup(rc.Value);
						return;
					}
				}
			} catch (Exception e) {
				Logger.Log(e);
			}

			Hide();
		}
		private System.Windows.Threading.DispatcherTimer _captureWatcher = new System.Windows.Threading.DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(250) };
		private void CaptureWatcher_Tick(object sender, EventArgs e) {
            if (
                (Mouse.Captured != null || NativeMethods.GetCapture() != IntPtr.Zero) &&
                _presenterControl != null && !_presenterControl.IsUserInteractionActive
                ) {
				Session?.Dismiss();
			}
		}

        public void Dispose()
        {
            if (_sessionView != null)
            {
                _sessionView.Dispose();
                _sessionView = null;
            }
            if (_captureWatcher != null) {
                _captureWatcher.Tick -= CaptureWatcher_Tick;
                _captureWatcher = null;
            }
        }

        private bool IsSessionVisible {
            get {
                return
                    Session?.IsDismissed == false &&
                    Session.TextView?.IsClosed == false;
            }
        }

        private bool IsCommandSession {
            get { return _quickActionSession != null && (_quickActionSession.SessionTrigger == SessionTrigger.Command || _quickActionSession.SessionTrigger == SessionTrigger.MouseCommand); }
        }

        internal QuickActionPresenter(QuickActionPresenterProvider componentContext) {
            _componentContext = componentContext;
            _presenterControl = new QuickActionPopup();

            TextOptions.SetTextFormattingMode(_presenterControl, TextFormattingMode.Display);
            _captureWatcher.Tick += CaptureWatcher_Tick;
        }

        /// <summary>
        /// Gets the presentation span.
        /// </summary>
        private ITrackingSpan PresentationSpan {
            get {
                if (_quickActionSession?.ApplicableToSpan == null)
                    return null;

                var trackingMode = _quickActionSession.ApplicableToSpan.TrackingMode;

                var mappedSpans = _quickActionSession.TextView.BufferGraph.MapUpToBuffer(_quickActionSession.ApplicableToSpan.GetSpan(_quickActionSession.ApplicableToSpan.TextBuffer.CurrentSnapshot),   // must call GetSpan on an ITextSnapshot
                    trackingMode,
                    _quickActionSession.TextView.TextBuffer);

                if (mappedSpans.Count > 0) {
                    return mappedSpans[0].Snapshot.CreateTrackingSpan(mappedSpans[0], trackingMode);
                }

                return null;
            }
        }

        private IWpfTextView WpfTextView {
            get { return Session?.TextView as IWpfTextView; }
        }

        /// <summary>
        /// Returns true if mouse is over presentation popup, or over the visible span that caused the
        /// popup to be displayed.
        /// </summary>
        public bool IsMouseOverAggregated
        {
            get
            {
                try {
                    var vw = WpfTextView;
                    if (vw == null)
                        return false;	//Something wrong

                    var ve = vw.VisualElement;
                    if (ve == null)
                        return false;	//Something wrong

                    var source = PresentationSource.FromVisual(ve);
                    if (source == null)
                        return false;

                    if (_presenterControl == null)
                        return false;
                    if (_presenterControl.IsMouseOver)
                        return true;

                    if (_presenterControl.IsUserInteractionActive) {
                        return true;
                    }

                    var span = ViewSpanRect;
                    if (span.IsEmpty)
                        return false;

                    var mousePos = Mouse.GetPosition(ve);
                    mousePos.Offset(vw.ViewportLeft, vw.ViewportTop);
                    span.Height *= 2;

                    //This popup has a spate expanded area over the underlying text. May need to add that
                    if (_presenterControl.Visibility == Visibility.Visible && _presenterControl.ActualWidth > 0) {
                        var p = _presenterControl.PointToScreen(new Point(0, 0));
                        var p2 = _presenterControl.PointToScreen(new Point(_presenterControl.ActualWidth, _presenterControl.ActualHeight));
                        Rect popupRect = new Rect(ve.PointFromScreen(p), ve.PointFromScreen(p2));
                        popupRect.Offset(vw.ViewportLeft, vw.ViewportTop);
                        span = Rect.Union(span, popupRect);
                    }

                    return span.Contains(mousePos);
                }
                catch (Exception e) {
                    Logger.Log(e);
                }
                return false;
            }
        }

        private void OnSession_ApplicableToSpanChanged(object sender, EventArgs e) {
        }

        private void OnSession_Dismissed(object sender, EventArgs e) {
            DetachFromSession();
            _presenterControl?.OnSessionDismissed();
		}

		private void TextView_LayoutChanged(object sender, TextViewLayoutChangedEventArgs e) {
			//Check for after move or scroll operation or after adding/deleting the annotation...
			if (_presenterControl?.IsUserInteractionActive == false) {
				var rc = GetViewSpanRect(_visualSpan);
				if (rc != null) {
					ViewSpanRect = rc.Value;
					DisplayPopup();
				}
			}
		}

		private void OnMouseLeaveContainer(object sender, MouseEventArgs e) {
            // If the user moves away from the VS window while interacting with the popup, do
            // not dismiss it
            DismissIfMouseOutsideOfVisualSpan(e);
        }

        private void OnMouseMoveContainer(object sender, MouseEventArgs e) {
            DismissIfMouseOutsideOfVisualSpan(e);
        }

        private bool ShouldClearToolTipOnMouseMove() {
            if (_quickActionSession == null)
                return true;

            if (WpfTextView == null || WpfTextView.IsClosed)
                return true;

            if (IsMouseOverAggregated)
                return false;

            return true;
        }

        private bool DismissIfMouseOutsideOfVisualSpan(MouseEventArgs e = null) {
            if (Session == null || Session.IsDismissed)
                return true;

            if (_quickActionSession.SessionTrigger != SessionTrigger.Mouse)
                return false;

            if (!ShouldClearToolTipOnMouseMove())
                return false;

            Session.Dismiss();
            return true;
        }

        /// <summary>
        /// Hides the presenter if it's already displayed.
        /// </summary>
        private void Hide() {
            if (_presenterControl != null) {
                _presenterControl.Visibility = Visibility.Collapsed;
            }
            ViewSpanRect = Rect.Empty;

            _captureWatcher?.Stop();
        }

        internal Rect? GetViewSpanRect(ITrackingSpan viewSpan) {
            var vw = WpfTextView;
            if (viewSpan == null || vw == null || vw.InLayout || vw.IsClosed || vw.TextViewLines == null || !vw.TextViewLines.IsValid)
                return null;

            SnapshotSpan span = viewSpan.GetSpan(vw.TextSnapshot);
            Rect? spanRect = null;
            if (span.Length > 0) {
                double left = Double.MaxValue;
                double top = Double.MaxValue;
                double right = Double.MinValue;
                double bottom = Double.MinValue;

                foreach (var b in vw.TextViewLines.GetNormalizedTextBounds(span)) {
                    left = Math.Min(left, b.Left);
                    top = Math.Min(top, b.TextTop);
                    right = Math.Max(right, b.Right);
                    bottom = Math.Max(bottom, b.TextBottom + 1);    //+1 to account roung-up issules in screen coordinates - the height grows on each render
                }

                //Ignore leading whitespace when no visual object present - also applies to tokens that extend beyond viewport
                ITextViewLine beginLine = vw.TextViewLines.GetTextViewLineContainingBufferPosition(span.Start);
                if (beginLine != null) {
                    TextBounds beginBounds = beginLine.GetExtendedCharacterBounds(span.Start);
                    if (beginBounds.Left < right && beginBounds.Left >= vw.ViewportLeft && beginBounds.Left < vw.ViewportRight) {
                        left = beginBounds.Left;
                    }
                }

                //Make sure the bottom is taken into account when tokens spans multiple lines
                ITextViewLine endLine = vw.TextViewLines.GetTextViewLineContainingBufferPosition(span.End);
                if (endLine != null
                    && endLine.Start == span.End    //Token at line start => virtual space
                    )
                {
                    bottom = Math.Max(bottom, endLine.TextBottom + 1);  //+1 to account roung-up issules in screen coordinates - the height grows on each render
                }

                if (left < right) {
                    spanRect = new Rect(left, top, right - left, bottom - top);
                }
            } else {  // empty span
                ITextViewLine line = vw.TextViewLines.GetTextViewLineContainingBufferPosition(span.Start);
                if (line != null) {
                    TextBounds bounds = line.GetCharacterBounds(span.Start);
                    spanRect = new Rect(bounds.Left, bounds.TextTop, 0, bounds.TextHeight + 1);
                }
            }

            if (spanRect == null || spanRect.Value.IsEmpty)
                return null;

            return spanRect;
        }

        /// <summary>
        /// Returns screen coordinates from the text-view coordinates
        /// </summary>
        /// <param name="x">Text view x-coordinate</param>
        /// <param name="y">Text view y-coordinate</param>
        /// <returns>Screen coordinates</returns>
        private Point GetScreenPointFromTextXY(double x, double y) {
            var vw = WpfTextView;
            return vw.VisualElement.PointToScreen(new Point(x - vw.ViewportLeft, y - vw.ViewportTop));
        }
    }
}
