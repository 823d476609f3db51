/*
 * Starts Quick Info sessions on mouse hover in editor views. A MEF creation listener attaches one
 * VaQuickInfoTrigger per text view, stored in the view's property bag, and the trigger subscribes
 * to the view's hover and close events. On hover, when the editor's own hover Quick Info option is
 * off and the VA service allows augmentation, it replaces the pending cancellation source and
 * waits 50 ms off the UI thread. It then returns to the UI thread and asks the broker for a
 * mouse-tracking session at the hovered point, unless the mouse is over an existing session.
 * Closing the view unhooks events, removes the property, cancels pending work and dismisses any
 * open session.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Documents;

using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Threading;

using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist
{
	/// <summary>
	/// Necessary Quick Info Triggers
	/// </summary>
	[TextViewRole(PredefinedTextViewRoles.CodeDefinitionView),
	Export(typeof(ITextViewCreationListener)),
	ContentType( "text" ),
	TextViewRole(PredefinedTextViewRoles.Editable),
	TextViewRole(PredefinedTextViewRoles.EmbeddedPeekTextView)]
	internal sealed class VaQuickInfoTriggerViewCreationListener : ITextViewCreationListener
	{
		[Import]
		internal IAsyncQuickInfoBroker quickInfoBroker = default;
		[Import]
		internal IEditorOptionsFactoryService editorOptionsService = default;
		[Import]
		internal JoinableTaskContext joinableTaskContext = default;

		public void TextViewCreated( ITextView textView )
		{
			// With no view or broker, it only logs and attaches no trigger.
			if (textView == null || quickInfoBroker == null)
			{
				String msg = "ERROR: VaMef Initialization Error in VaQuickInfoTrigger.VsTextViewCreated";
				VaManagedService.Get()?.WriteToLog( msg );
				return;
			}

			ThreadHelper.ThrowIfNotOnUIThread( nameof( TextViewCreated ) );

			// Instantiate our singleton trigger and store it in the ITextView Properties collection.
			textView.Properties.GetOrCreateSingletonProperty( () => new VaQuickInfoTrigger( textView, quickInfoBroker, joinableTaskContext, editorOptionsService.GlobalOptions ) );
		}
	}

	/// <summary>
	/// Handles mouse-hover from ITextView and asks the IAsyncQuickInfoBroker to trigger
	/// QuickInfo sessions.
	/// </summary>
	internal sealed class VaQuickInfoTrigger
	{
		#region Member Variables

		readonly IAsyncQuickInfoBroker m_quickInfoBroker;
		readonly JoinableTaskContext m_joinableTaskContext;
		readonly ITextView m_textView;
		readonly IEditorOptions m_editorOptions;
		/// <summary>
		/// Holds the cancellation source of the one pending hover trigger. It is replaced through
		/// ResetCancellation on each hover and cleared when that hover's work ends or the view
		/// closes.
		/// </summary>
		CancellationTokenSource mTriggerQuickInfoTimerCancellationTokenSource;

		#endregion Member Variables

		#region Constructors and Destructor

		public VaQuickInfoTrigger( ITextView textView, IAsyncQuickInfoBroker quickInfoBroker, JoinableTaskContext context, IEditorOptions editorOptions )
		{
			ThreadHelper.ThrowIfNotOnUIThread( ".ctor" );
			m_quickInfoBroker = quickInfoBroker;
			m_joinableTaskContext = context;
			m_editorOptions = editorOptions;

			m_textView = textView;
			// These subscriptions are removed in OnViewClosed.
			m_textView.Closed += this.OnViewClosed;
			m_textView.MouseHover += this.OnMouseHover;
		}

		#endregion Constructors and Destructor

		#region View Closed

		private void OnViewClosed( object sender, EventArgs e )
		{
			ThreadHelper.ThrowIfNotOnUIThread( nameof( OnViewClosed ) );

			m_textView.Closed -= this.OnViewClosed;
			m_textView.MouseHover -= this.OnMouseHover;
			//
			// Remove property associated with this instance of the trigger
			//
			m_textView.Properties.RemoveProperty( typeof( VaQuickInfoTrigger ) );
			//
			// Cancel any in-progress trigger
			//
			ResetCancellation();
			//
			// Dismiss it as well before the view closes.
			//
			VsTaskLibraryHelper.FileAndForget( m_joinableTaskContext.Factory.RunAsync( dismissSession ), "VA/DismissQuickInfo" );
		}
		#endregion View Closed

		/// <summary>
		/// By default, cancels and disposes the current source, then installs newToken and returns
		/// its token. A null newToken clears the field and returns CancellationToken.None. Cancel
		/// runs before Dispose because a disposed source cannot be cancelled.
		/// </summary>
		public CancellationToken ResetCancellation(
				bool cancelExistingToken = true,
				bool disposeExistingToken = true,
				CancellationTokenSource newToken = null )
		{
			if ( cancelExistingToken )
				mTriggerQuickInfoTimerCancellationTokenSource?.Cancel();

			if ( disposeExistingToken )
				mTriggerQuickInfoTimerCancellationTokenSource?.Dispose();

			mTriggerQuickInfoTimerCancellationTokenSource = newToken;
			return newToken?.Token ?? CancellationToken.None;
		}

		/// <summary>
		/// Finds the trigger that TextViewCreated stored under the type key. Returns false when the
		/// owner or its properties are null or no trigger is stored.
		/// </summary>
		public static bool TryGetFrom( IPropertyOwner propertyOwner, out VaQuickInfoTrigger trigger )
		{
			if ( propertyOwner?.Properties != null )
				return propertyOwner.Properties.TryGetProperty( typeof( VaQuickInfoTrigger ), out trigger );

			trigger = null;
			return false;
		}

		private async Task tryTriggeringQuickInfoOnMouseHoverAsync( ITextView textView, CancellationToken cancellationToken,
																	SnapshotPoint snapshotPoint )
		{
			try
			{
				//
				// We have to switch to the UI thread to track the point and see if we still should trigger.
				//
				await m_joinableTaskContext.Factory.SwitchToMainThreadAsync();
				//
				// Create a tracking point from the current snapshot of our textView.
				//
				ITrackingPoint trackingPoint = textView?.TextSnapshot?.CreateTrackingPoint( (int)snapshotPoint, PointTrackingMode.Positive );
				if ( trackingPoint != null )
				{
					// ConfigureAwait(false) is harmless here because nothing after the await needs
					// the UI thread.
					await m_quickInfoBroker.TriggerQuickInfoAsync(
						textView,
						trackingPoint,
						QuickInfoSessionOptions.TrackMouse,
						cancellationToken ).ConfigureAwait( false );

				}
			}
			catch ( OperationCanceledException )
			{
			}
			catch ( AggregateException ae )
			{
				// Handle rethrows the aggregate if it contains anything other than cancellation,
				// so only abandoned hovers end quietly.
				ae.Handle( ( t ) => t is OperationCanceledException );
			}
			finally
			{
			}
		}

		/// <summary>
		/// Trigger a Hover EventArgs (MouseHover)
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>

		private void OnMouseHover( object sender, MouseHoverEventArgs e )
		{
			try
			{
				// Returns when the editor's own hover Quick Info option is on; sessions are
				// started here only when that option is off.
				if ( m_editorOptions.GetOptionValue( DefaultLanguageOptions.ShowQuickInfoOnMouseHoverId ) )
				{
					return;
				}


				var service = VaManagedService.Get();

				if ( service is null || !service.Settings.VaEnabled || !service.ShouldAttemptQuickInfoAugmentation() )
				{
					return;
				}

				ThreadHelper.ThrowIfNotOnUIThread( nameof( OnMouseHover ) );


				// find the mouse position by mapping down to the subject buffer
				SnapshotPoint? position = e.TextPosition.GetPoint( m_textView.TextBuffer, PositionAffinity.Predecessor );

				if ( position.HasValue )
				{
					// No new session starts while the mouse is over the current session's span or
					// its interactive content.
					if ( isMouseOverLargeQI( position.Value ) )
					{
						return;
					}

					// Replacing the source cancels the previous hover's pending delay, so rapid
					// hovers collapse into the latest one. For two hovers 20 ms apart, the first
					// delay is cancelled and only the second triggers.
					var tokenSource = new CancellationTokenSource();
					var cancellationToken = ResetCancellation( true, true, tokenSource );

					//
					// Wait briefly off the UI thread, then trigger QuickInfo for the hovered position.
					//
					VsTaskLibraryHelper.FileAndForget( m_joinableTaskContext.Factory.RunAsync( async () =>
						{
							await TaskScheduler.Default;
							// When cancelled, the delay throws OperationCanceledException, which
							// ends this hover's work.
							await Task.Delay( 50, cancellationToken );
							await m_joinableTaskContext.Factory.SwitchToMainThreadAsync();

							// Checked again after the delay, since a newer hover or a session may
							// have appeared meanwhile.
							if ( VaQuickInfoUtils.IsCancelled( cancellationToken ) || isMouseOverLargeQI( position.Value ) )
								return;

							await tryTriggeringQuickInfoOnMouseHoverAsync( e.View, cancellationToken, position.Value );
							// Clears the field only if no newer hover replaced it, so a later
							// hover's pending token is left alone.
							if ( mTriggerQuickInfoTimerCancellationTokenSource == tokenSource )
								ResetCancellation( true, true, null );
						} ), "VA/TriggerQuickInfo" );
				}
			}
			catch ( OperationCanceledException )
			{
			}
			catch ( AggregateException ae )
			{
				ae.Handle( ( t ) => t is OperationCanceledException );
			}
			finally
			{
			}
		}

		/// <summary>
		/// True when the open session's span, mapped to the hovered snapshot, meets the point,
		/// including at its ends. Also true when the session is interactive and some content asks
		/// to stay open or has the mouse over it.
		/// </summary>
		bool isMouseOverLargeQI( SnapshotPoint snapshotPointUnderMouse )
		{
			IAsyncQuickInfoSession qiSession = m_quickInfoBroker.GetSession( m_textView );
			if ( qiSession is not null )
			{
				// GetSpan needs a snapshot of the span's own buffer, so other buffers skip this
				// test.
				if ( qiSession.ApplicableToSpan?.TextBuffer == snapshotPointUnderMouse.Snapshot.TextBuffer )
				{
					if ( qiSession.ApplicableToSpan.GetSpan( snapshotPointUnderMouse.Snapshot ).IntersectsWith( new Microsoft.VisualStudio.Text.Span( snapshotPointUnderMouse.Position, 0 ) ) )
						return true;
				}

				if ( qiSession.HasInteractiveContent )
				{
					// This is an interactive Quick Info.  If the mouse is over any content whose KeepQuickInfoOpen is set to true, don't dismiss.
					foreach ( var qiContent in qiSession.Content )
					{
						if ( qiContent is IInteractiveQuickInfoContent interactiveQIContent )
						{
							if ( interactiveQIContent.KeepQuickInfoOpen || interactiveQIContent.IsMouseOverAggregated )
							{
								return true;
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Runs from OnViewClosed through the joinable task factory and does nothing when no
		/// session is open.
		/// </summary>
		async Task dismissSession()
		{
			var session = m_quickInfoBroker.GetSession( m_textView );
			if ( session is not null )
			{
				await session.DismissAsync();
			}
		}
	}
}
