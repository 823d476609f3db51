/*
 * Tracks which async and legacy completion presenters are current and whether each belongs to VA,
 * and keeps at most one completion session whose Dismissed event it handles. The MEF-created
 * instance stores itself in a static field when constructed, so TryGetInstance can hand it out,
 * asking VaExportProvider only when nothing is stored yet. Presenter providers report each choice
 * through ActivePresenterChanged. AttachToSession detaches any previous session before subscribing
 * the new one. GetActiveCompletionList reads from the active session's property bag, and
 * TryGetProposalInfo asks the view's ProposalMonitor.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;
using DradaVia.VisualAssist.Interop;
using DradaVia.VisualAssist.MEF;

namespace DradaVia.VisualAssist.LanlaRia
{
	[Export(typeof(IVaCompletionManagedService))]
	internal sealed class CompletionManagedService : IVaCompletionManagedService
	{
		/// <summary>
		/// Set by the constructor and read by TryGetInstance.
		/// </summary>
		private static CompletionManagedService instance;
		/// <summary>
		/// AllowDefault leaves this null when no broker is exported, which
		/// IsAsyncCompletionSupported checks before use.
		/// </summary>
		[Import(AllowDefault = true)]
		private IAsyncCompletionBroker asyncCompletionBroker;
		[Import(AllowDefault = true)]
		private ICompletionBroker completionBroker;
		/// <summary>
		/// Async and legacy presenters live in separate slots, each paired with a flag saying
		/// whether it is VA's own.
		/// </summary>
		private object asyncPresenter;
		private bool isAsyncVaPresenter;
		private object legacyPresenter;
		private bool isLegacyVaPresenter;
		/// <summary>
		/// The one session whose Dismissed event is subscribed; null when none is attached.
		/// </summary>
		private object activeSession;

		private CompletionManagedService()
		{
			instance = this;
		}

		private bool IsVaPresenterActive
		{
			get
			{
				// A VA flag only counts when its slot also holds a presenter, so reporting null
				// clears the flag in effect.
				if ((asyncPresenter != null && isAsyncVaPresenter) || (legacyPresenter != null && isLegacyVaPresenter))
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Overwrites only the slot chosen by isAsync. CompletionPresenterProvider passes null
		/// first to reset the async slot before choosing.
		/// </summary>
		public void ActivePresenterChanged(object presenter, bool isAsync, bool isVaPresenter)
		{
			if (isAsync)
			{
				asyncPresenter = presenter;
				isAsyncVaPresenter = isVaPresenter;
			}
			else
			{
				legacyPresenter = presenter;
				isLegacyVaPresenter = isVaPresenter;
			}
		}

		public void AttachToSession(object session)
		{
			// Sessions are only tracked while inline completion is supported.
			if (!VaUtils.IsInlineCompletionSupported(true))
			{
				return;
			}
			// Returning here keeps the same session from subscribing Dismissed twice.
			if (activeSession == session)
			{
				return;
			}
			if (activeSession != null)
			{
				DetachSession(activeSession);
			}
			// A session of neither type is not tracked, and activeSession stays null after the
			// detach above.
			if (session is IAsyncCompletionSession asyncCompletionSession)
			{
				activeSession = session;
				asyncCompletionSession.Dismissed += OnSessionDismissed;
				return;
			}
			if (session is IIntellisenseSession intellisenseSession)
			{
				activeSession = session;
				intellisenseSession.Dismissed += OnSessionDismissed;
			}
		}

		/// <summary>
		/// Clears activeSession only when it matches, but always unsubscribes, so a late Dismissed
		/// from an old session cannot wipe a newer one.
		/// </summary>
		private void DetachSession(object dismissedSession)
		{
			if (dismissedSession == activeSession)
			{
				activeSession = null;
			}
			if (dismissedSession is IAsyncCompletionSession asyncCompletionSession)
			{
				asyncCompletionSession.Dismissed -= OnSessionDismissed;
			}
			else if (dismissedSession is IIntellisenseSession intellisenseSession)
			{
				intellisenseSession.Dismissed -= OnSessionDismissed;
			}
		}

		private void OnSessionDismissed(object sender, EventArgs e)
		{
			DetachSession(sender);
		}

		private void OnCompletionInfoExchange(object sender, CompletionInfoExchangeEventArgs e)
		{
			if (e.IsCompletionTrigger)
			{
				e.GetTextView();
			}
		}

		public bool IsAsyncCompletionSupported(IContentType contentType, ITextViewRoleSet roles)
		{
			// Copied to a local so the null check and the call use the same value.
			IAsyncCompletionBroker broker = asyncCompletionBroker;
			if (broker == null)
			{
				return false;
			}
			return broker.IsCompletionSupported(contentType, roles);
		}

		public static bool TryGetInstance(out CompletionManagedService service)
		{
			if (instance == null)
			{
				// The out argument writes straight into the static field, so a successful lookup
				// is cached for later calls.
				VaExportProvider.TryGetService<CompletionManagedService>(out instance);
			}
			service = instance;
			return service != null;
		}

		public IVaCompletionList GetActiveCompletionList()
		{
			// Yields null when no session is active, the session has no property bag, or nothing
			// is stored under the IVaCompletionList key.
			if (activeSession is IPropertyOwner propertyOwner && propertyOwner.Properties.TryGetProperty(typeof(IVaCompletionList), out IVaCompletionList result))
			{
				return result;
			}
			return null;
		}

		public bool TryGetProposalInfo(IVsTextView textView, out VaProposalInfo proposalInfo)
		{
			GhostTextListener.ProposalMonitor monitor;
			// Views without a monitor report no proposal and a null proposalInfo.
			if (GhostTextListener.ProposalMonitor.TryGetMonitor(textView.ToIWpfTextView(), out monitor))
			{
				return monitor.TryGetDisplayedProposalInfo(out proposalInfo);
			}
			proposalInfo = null;
			return false;
		}
	}
}
