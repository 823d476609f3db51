using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using DradaVia.VisualAssist.Interop;

#pragma warning disable VSTHRD010
namespace DradaVia.VisualAssist.LanlaRia
{
	public sealed class VaAsyncCompletionService : IAsyncCompletionService
	{
		#region Private Data Members
		private ITextView m_textView;
		private IVsImageService2 m_pVsImageService2;
		private IComponentModel m_componentModel;
		private VaSettings m_settings;

		// This is for the currently or last attached session state
		private CompletionSessionState m_sessionView;

		private JoinableTaskContext m_joinableTaskContext;
		private IAsyncCompletionBroker m_completionBroker;
		private List<Lazy<IAsyncCompletionCommitManager>> m_asyncCompletionCommitManagers;
		private ContentKind m_contentKind;
		#endregion

		#region IAsyncCompletionService Interface Methods
		public bool Attach(IWpfTextView textView, IServiceProvider serviceProvider)
		{
			try
			{
				ThreadHelper.ThrowIfNotOnUIThread(nameof(Attach));

				if (textView == null || textView.TextBuffer == null || textView.IsClosed || serviceProvider == null)
				{
					return false;
				}

				m_pVsImageService2 = serviceProvider.GetService(typeof(SVsImageService)) as IVsImageService2;

				m_componentModel = serviceProvider.GetService(typeof(SComponentModel)) as IComponentModel;

				VaManagedService serviceInstance = VaManagedService.Get();
				m_settings = serviceInstance?.Settings;
				m_contentKind = GetVAType(textView.TextDataModel.DocumentBuffer.ContentType);

				if (m_componentModel != null && m_pVsImageService2 != null && m_settings != null)
				{
					m_textView = textView;

					// We set MOST of the subscriptions here to ensure we only set it ONCE
					m_textView.Closed += TextView_Closed;
					m_textView.GotAggregateFocus += TextView_GotAggregateFocus;
					m_textView.LostAggregateFocus += TextView_LostAggregateFocus;

					// Visual Basic: dismiss the completion when the user selects text
					if (m_contentKind == ContentKind.Basic)
					{
						m_textView.Selection.SelectionChanged += Selection_SelectionChanged;
					}

					return true;
				}
			}
			catch (Exception ex)
			{
				LogException(ex);
			}

			return false;
		}
		#endregion

		#region Private Methods - mostly triggered from Events
		private static ContentKind GetVAType(IContentType contentType)
		{
			return contentType?.TypeName?.ToLower() switch
			{
				"basic" => ContentKind.Basic,
				"csharp" => ContentKind.CSharp,
				_ => ContentKind.Default,
			};
		}
		private enum ContentKind
		{
			Default,
			Basic,
			CSharp
		}

		// When we intercept 'GotAggregateFocus', we should hook up to the 'CompletionBroker' and 'AsyncCompletionCommitManagers'
		private bool EnsureCompletionBroker()
		{
			if (m_textView != null && m_completionBroker != null && m_joinableTaskContext != null &&
				m_asyncCompletionCommitManagers != null && PopupHelper.HasRegisteredHandler)
			{
				return true;
			}

			if (m_componentModel == null) return false;

			if (!PopupHelper.TryRegisterPresenter(m_componentModel)) return false;

			m_completionBroker = m_componentModel.GetService<IAsyncCompletionBroker>();
			if (m_completionBroker == null) return false;

			m_joinableTaskContext = m_componentModel.GetService<JoinableTaskContext>();
			if (m_joinableTaskContext == null) return false;

			IEnumerable<IAsyncCompletionCommitManagerProvider> commitManagerProviders = m_componentModel.GetExtensions<IAsyncCompletionCommitManagerProvider>();
			if (commitManagerProviders == null) return false;

			m_asyncCompletionCommitManagers = new List<Lazy<IAsyncCompletionCommitManager>>();
			var wrvTextView = new WeakReference<ITextView>(m_textView);
			foreach (IAsyncCompletionCommitManagerProvider commit in commitManagerProviders)
			{
				m_asyncCompletionCommitManagers.Add(new Lazy<IAsyncCompletionCommitManager>(() =>
						{

							if (!wrvTextView.TryGetTarget(out ITextView target) || target.IsClosed)
							{
								return null;
							}

							return commit?.GetOrCreate(target);
						}));
			}

			return true;
		}

		// Called when the VA settings change; deactivates the session state when the feature got disabled
		private void CompletionSource_IsEnabledChanged(object sender, EventArgs e)
		{
			if (!IsEnabled)
			{
				m_sessionView?.Deactivate();
			}
		}

		// 'LostAggregateFocus' is when the Visual Studio widget (such as text doc) LOSES focus
		// When this happens we ...
		//	1) Unhook the 'CompletionTriggered' from m_completionBroker
		//	2) Unhook the 'OnSettingsChanged' for IsEnabled check
		private void TextView_LostAggregateFocus(object sender, EventArgs e)
		{
			if (m_completionBroker != null)
			{
				m_completionBroker.CompletionTriggered -= CompletionSource_CompletionTriggered;
			}

			if (m_settings != null)
			{
				m_settings.OnSettingsChanged -= CompletionSource_IsEnabledChanged;
			}
		}

		// 'GotAggregateFocus' is when the Visual Studio widget (such as text doc) GAINS focus
		// When this happens we ...
		//	1) Create the CommitManager for the given m_textView context
		//	2) Hook up to the m_completionBroker 'CompletionTriggered' Event (later we also check for IsEnabled)
		//	3) Subscribe to the VAX Settings 'CompletionSource_IsEnabledChanged' which gets fired every time the VAX settings modifes
		private void TextView_GotAggregateFocus(object sender, EventArgs e)
		{
			if (EnsureCompletionBroker())
			{
				if (m_completionBroker != null)
				{
					m_completionBroker.CompletionTriggered += CompletionSource_CompletionTriggered;
				}

				if (m_settings != null)
				{
					m_settings.OnSettingsChanged += CompletionSource_IsEnabledChanged;
				}
			}
		}

		private void TextView_Closed(object sender, EventArgs e)
		{
			// These we set on 'TextView_GotAggregateFocus'
			if (m_completionBroker != null)
			{
				 m_completionBroker.CompletionTriggered -= CompletionSource_CompletionTriggered;
				 m_completionBroker = null;
			}

			if (m_textView != null)
			{
				m_textView.Closed -= TextView_Closed;
				m_textView.GotAggregateFocus -= TextView_GotAggregateFocus;
				m_textView.LostAggregateFocus -= TextView_LostAggregateFocus;
				m_textView.Selection.SelectionChanged -= Selection_SelectionChanged;

				m_textView = null;
			}

			if (m_settings != null)
			{
				m_settings.OnSettingsChanged -= CompletionSource_IsEnabledChanged;
				m_settings = null;
			}

			m_sessionView = null;
		}

		private void Selection_SelectionChanged(object sender, EventArgs e)
		{
			// Dismisses the completion when the user selects text in stream mode
			if (sender is ITextSelection sel &&
				!sel.IsEmpty &&
				sel.Mode == TextSelectionMode.Stream)
			{
				m_completionBroker?.GetSession(sel.TextView)?.Dismiss();
			}
		}

		private bool IsEnabled
		{
			get
			{
				try
				{
					VaManagedService pVaManagedService = VaManagedService.Get();
					if (m_textView == null || m_completionBroker == null || m_settings == null)
					{
						return false;
					}

					return pVaManagedService != null && pVaManagedService.Settings.VaEnabled && pVaManagedService.GetDwordState("ShouldOverrideDefaultIntellisense") != 0;
				}
				catch (Exception ex)
				{
					LogException(ex);
				}
				return false;
			}
		}

		// Creates and shows our VA Listbox
		private void ShowVAListbox(AsyncCompletionSet.CompletionItemList selectedItems, IAsyncCompletionSession session)
		{
			try
			{
				ThreadHelper.ThrowIfNotOnUIThread(nameof(ShowVAListbox));

				var managedService = VaManagedService.Get();
				if (managedService != null)
				{
					AsyncCompletionSet data = new AsyncCompletionSet(this, session, selectedItems, m_joinableTaskContext, m_asyncCompletionCommitManagers, m_pVsImageService2);

					var sessionRef = new WeakReference<IAsyncCompletionSession>(session);

					// Pass the completion set to COM
					IntPtr unknownPtr = Marshal.GetIUnknownForObject(data);

					if (managedService.ShowVACompletionSet(unknownPtr))
					{
						managedService.OnSessionDismissed += HandleDismiss;
					}
					else
					{
						// Release the pointer since the list could not be shown
						ReleaseUnknown();

						// Restore the default IntelliSense popup
						m_sessionView?.HidePopup();
					}

					void ReleaseUnknown()
					{
						try
						{
							if (unknownPtr != IntPtr.Zero)
							{
								Marshal.Release(unknownPtr);
								unknownPtr = IntPtr.Zero;
							}
						}
						catch (Exception ex)
						{
							LogException(ex);
						}
					}

					void HandleDismiss(object dSender, EventArgs dE)
					{
						try
						{
							// The list was closed, we can release too
							managedService.OnSessionDismissed -= HandleDismiss;
							ReleaseUnknown();

							if (sessionRef.TryGetTarget(out IAsyncCompletionSession session1) && !session1.IsDismissed)
							{
								session1.Dismiss();
							}
						}
						catch (Exception ex)
						{
							LogException(ex);
						}
					}
				}
			}
			catch (Exception exception)
			{
				LogException(exception);
			}
		}

		// This 'CompletionSource_CompletionTriggered' is where we hook the session whose items feed our VA Listbox
		private void CompletionSource_CompletionTriggered(object sender, CompletionTriggeredEventArgs rv)
		{
			// Check we triggered to correct view
			if (rv?.TextView != m_textView)
			{
				return;
			}

			try
			{
				if (!IsEnabled)
				{
					return;
				}
				
				m_sessionView = CompletionSessionState.GetOrCreate2(rv.CompletionSession);
				m_sessionView?.Activate();

				// Add data updated hook
				rv.CompletionSession.ItemsUpdated += CompletionSource_VaAutocompleteData_Changed;
				rv.CompletionSession.Dismissed += CompletionSource_VaAutocompleteData_Dismissed;
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
		}

		// Unhooks the session events once the session is dismissed
		private void CompletionSource_VaAutocompleteData_Dismissed(object sender, EventArgs e)
		{
			if (sender is IAsyncCompletionSession session)
			{
				session.ItemsUpdated -= CompletionSource_VaAutocompleteData_Changed;
				session.Dismissed -= CompletionSource_VaAutocompleteData_Dismissed;
			}
		}

		// Shows the VA Listbox once, with the first computed items of the session
		private void CompletionSource_VaAutocompleteData_Changed(object sender, ComputedCompletionItemsEventArgs args)
		{
			try
			{
				if (sender is IAsyncCompletionSession session)
				{
					session.ItemsUpdated -= CompletionSource_VaAutocompleteData_Changed;

					m_joinableTaskContext.Factory.Run(async () =>
					{
						await m_joinableTaskContext.Factory.SwitchToMainThreadAsync();

						// Wrap the computed items
						AsyncCompletionSet.CompletionItemList selectedArgs = new AsyncCompletionSet.CompletionItemList(args.Items);

						// Show the Visual Assist ListBox
						ShowVAListbox(selectedArgs, session);
					});
				}
			}
			catch (Exception ex)
			{
				LogException(ex);
			}
		}
		#endregion

		#region Static Helpers
		private static void LogException(Exception exception)
		{
			string message = "ERROR: VaAsyncCompletionService Exception Caught:\n" + exception.Message + "\n" +
				"Callstack:\n" + exception.StackTrace + "\n";

			VaManagedService.Get()?.WriteToLog(message);
		}

		#endregion

		#region CompletionSessionState

		// Per text view session state
		private class CompletionSessionState
		{
			private volatile bool m_enableType;
			private ITextView m_closedSession;
			private IAsyncCompletionSession m_session;
			private Popup m_popup;

			// Returns the state for the text view of this session, also ensures it tracks the LATEST session [called from CompletionSource_CompletionTriggered]
			public static CompletionSessionState GetOrCreate2(IAsyncCompletionSession session)
			{
				ITextView pTextView = session.TextView;
				if (pTextView.Properties.TryGetProperty(typeof(CompletionSessionState), out CompletionSessionState sessionView))
				{
					sessionView.UpdateSelf(session);
					return sessionView;
				}

				sessionView = new CompletionSessionState(session);
				pTextView.Properties[typeof(CompletionSessionState)] = sessionView;
				return sessionView;
			}

			// Call this the first time, or subsequent times to "refresh" the current member state
			private void UpdateSelf(IAsyncCompletionSession session)
			{
				SetSession(session);
				m_session.Dismissed += SessionView_Dismissed;
				
				// If we changed the textview, we want avoid attaching the Closed twice
				if (m_session.TextView != m_closedSession)
				{
					if (m_closedSession != null)
					{
						m_closedSession.Closed -= ResourceControl_Closed;
					}
					m_closedSession = m_session.TextView;
					m_closedSession.Closed += ResourceControl_Closed;
				}
			}

			private CompletionSessionState(IAsyncCompletionSession session)
			{
				UpdateSelf(session);

				// These are raised whenever the source for the completion presenter changes.
				PopupHelper.PopupSourceChanged += OnPopupSourceChanged;
			}

			#region Event handlers
			// It can only happen once since the event gets unsubscribed
			private void ResourceControl_Closed(object sender, EventArgs e)
			{
				ThreadHelper.ThrowIfNotOnUIThread("SessionView_Closed");
				Deactivate();
				PopupHelper.PopupSourceChanged -= OnPopupSourceChanged;
				if (sender is ITextView textView)
				{
					textView.Properties.RemoveProperty(typeof(CompletionSessionState));
					textView.Closed -= ResourceControl_Closed;
				}
			}

			// Deactivates the state when the tracked session gets dismissed
			private void SessionView_Dismissed(object sender, EventArgs e)
			{
				ThreadHelper.ThrowIfNotOnUIThread("Session_Dismissed");

				IAsyncCompletionSession session = sender as IAsyncCompletionSession;
				if (sender as IAsyncCompletionSession == m_session)
				{
					Deactivate();
				}
				session.Dismissed -= SessionView_Dismissed;
			}
			#endregion
			#region Properties
			public IAsyncCompletionSession GetSession2()
			{
				return m_session;
			}

			private void SetSession(IAsyncCompletionSession value)
			{
				m_session = value;
			}

			public bool IsSessionActive => m_enableType && IsEnabledCore && (m_session != null && !m_session.IsDismissed);

			private void SetActive(bool value)
			{
				if (m_enableType == value)
				{
					return;
				}
				m_enableType = value;
			}

			private static bool IsEnabledCore
			{
				get
				{
					var serviceInstance = VaManagedService.Get();
					return serviceInstance != null && serviceInstance.Settings.VaEnabled && serviceInstance.GetDwordState("ShouldOverrideDefaultIntellisense") != 0;
				}
			}
			#endregion
			#region Public Methods
			public void Activate()
			{
				SetActive(true);
				ClearPopup();
			}
			public void Deactivate()
			{
				SetActive(false);
			}
			internal Popup GetPopup()
			{
				return m_popup;
			}
			private void SetPopup(Popup popup)
			{
				m_popup = popup;
			}
			internal void ClearPopup()
			{
				SetPopup(null);
			}
			internal void HidePopup()
			{
				ThreadHelper.ThrowIfNotOnUIThread("ShowDismissedPopup");
				Deactivate();

				if (GetPopup() == null) return;
				PopupHelper.SetPopupSuppressed(GetPopup(), false);
				GetPopup().InvalidateVisual();
				GetPopup().UpdateLayout();
			}
			#endregion
			#region Private Methods
			// Shrinks the default popup and follows it while it stays open
			internal void TrackPopup(Popup popup, UserControl resourceControl)
			{
				if (popup == null || resourceControl == null) return;
				ThreadHelper.ThrowIfNotOnUIThread("DismissPopup");

				WeakReference<CompletionSessionState> sessionStateRef = new WeakReference<CompletionSessionState>(this);
				WeakReference<UserControl> userControlRef = new WeakReference<UserControl>(resourceControl);
				WeakReference<Popup> popupRef = new WeakReference<Popup>(popup);

				// Shrink the original popup
				PopupHelper.SetPopupSuppressed(popup, true);

				PopupHelper.DismissToolTip(resourceControl);

				// Listen for when the completion popup opens or closes
				ms_isOpenDescriptor.AddValueChanged(popup, HandlePopupIsOpenChanged);

				// Stop listening once the control unloads
				resourceControl.Unloaded += HandleUnloaded;

				SetPopup(popup);

				void HandleUnloaded(object sender, RoutedEventArgs e)
				{
					try
					{
						if (sender is FrameworkElement element)
						{
							element.Unloaded -= HandleUnloaded;
						}

						if (popupRef.TryGetTarget(out Popup target))
						{
							ms_isOpenDescriptor.RemoveValueChanged(target, HandlePopupIsOpenChanged);
						}
					}
					catch (Exception ex)
					{
						LogException(ex);
					}
				}

				void HandlePopupIsOpenChanged(object sender, EventArgs e)
				{
					try
					{
						Popup target = sender as Popup;
						bool show = target.IsOpen && sessionStateRef.TryGetTarget(out CompletionSessionState state) && state.IsSessionActive;
						PopupHelper.SetPopupSuppressed(target, show);

						if (show && userControlRef.TryGetTarget(out UserControl control))
						{
							// Hack: IntelliCode popup is a little bit later than the IntelliSense popup.
							DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Input, control.Dispatcher)
							{
								Interval = TimeSpan.FromMilliseconds(200)
							};
							timer.Tick += HandleRefreshTick;
							timer.Start();
						}

						if (!show)
						{
							ms_isOpenDescriptor.RemoveValueChanged(target, HandlePopupIsOpenChanged);
						}
					}
					catch (Exception ex)
					{
						LogException(ex);
					}
				}

				void HandleRefreshTick(object sender, EventArgs e)
				{
					if (sender is DispatcherTimer timer)
					{
						timer.Tick -= HandleRefreshTick;
						timer.Stop();
					}

					if (userControlRef.TryGetTarget(out UserControl control) && control.IsLoaded)
					{
						PopupHelper.DismissToolTip(control);
					}
				}
			}
			private void OnPopupSourceChanged(object sender, PopupHelper.PopupSourceChangedArgs e)
			{
				try
				{
					ThreadHelper.ThrowIfNotOnUIThread(nameof(OnPopupSourceChanged));

					// Ignore canceled or destroyed sessions.
					if (m_session == null || m_session.TextView == null || m_session.IsDismissed)
						return;

					// Ignore changes resulting from loss of window focus.
					if (!m_session.TextView.HasAggregateFocus)
						return;

					if (IsSessionActive && e.sourceArgs.NewSource != null)
						TrackPopup(e.popup, e.userControl);
				}
				catch (Exception ex)
				{
					LogException(ex);
				}
			}
			private static readonly DependencyPropertyDescriptor ms_isOpenDescriptor = DependencyPropertyDescriptor.FromProperty(Popup.IsOpenProperty, typeof(Popup));
			#endregion
		}
		#endregion

		#region PopupHelper
		internal static class PopupHelper
		{
			private static Type ms_sourceChangedType;
			private static MethodInfo ms_pDismissToolTip;

			public static event EventHandler<PopupSourceChangedArgs> PopupSourceChanged;

			private static bool ms_allowPopupRebind;

			internal static void RegisterSourceChanged(Type type)
			{
				if (ms_sourceChangedType != null)
				{
					return;
				}

				foreach (RoutedEvent rv in EventManager.GetRoutedEventsForOwner(typeof(PresentationSource)))
				{
					if (rv.Name == "SourceChanged")
					{
						EventManager.RegisterClassHandler(type, rv, new RoutedEventHandler(SourceChanged));
						ms_sourceChangedType = type;
						return;
					}
				}
			}

			internal static bool HasRegisteredHandler => ms_sourceChangedType != null && ms_pDismissToolTip != null;

			internal static bool TryRegisterPresenter(IComponentModel p)
			{
				// Previously hooked up
				if (ms_sourceChangedType != null)
				{
					return true;
				}
				try
				{
					if (p != null)
					{
						foreach (Lazy<ICompletionPresenterProvider, IOrderable> presenter in Orderer.Order(p.DefaultExportProvider.GetExports<ICompletionPresenterProvider, IOrderable>()))
						{
							if ("DefaultCompletionPresenter".Equals(presenter.Metadata.Name))
							{
								if (presenter.Value is ICompletionPresenterProvider presenterProvider)
								{
									return Load(presenterProvider.GetType().Assembly);
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					LogException(e);
				}
				return false;
			}
			private static bool Load(Assembly assembly)
			{
				try
				{
					if (ms_sourceChangedType != null)
					{
						return true;
					}

					// Check directly for the expected class name
					if (Validate(assembly.GetType("Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Implementation.CompletionUI.DefaultCompletionControl", false)))
					{
						return true;
					}

					// Search all classes for it
					foreach (Type rv in assembly.GetTypes())
					{
						if (Validate(rv))
						{
							return true;
						}
					}
				}
				catch (Exception e)
				{
					LogException(e);
				}
				return false;
			}
			private static bool Validate(Type type)
			{
				if (type == null)
				{
					return false;
				}

				if (type.Name.Equals("DefaultCompletionControl"))
				{
					RegisterSourceChanged(type);
					ms_pDismissToolTip ??= type.GetMethod("DismissToolTip", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

					return ms_pDismissToolTip != null;
				}
				
				return false;
			}

			internal static bool DismissToolTip(UserControl u_c)
			{
				try
				{
					if (ms_pDismissToolTip != null && u_c != null)
					{
						ms_pDismissToolTip.Invoke(u_c, null);
						return true;
					}
				}
				catch (Exception e)
				{
					LogException(e);
				}
				return false;
			}
			internal static void SetPopupSuppressed(Popup popup, bool forceDismissed)
			{
				try
				{
					if (forceDismissed) // Shrink to zero size
					{
						popup.Width = 0;
						popup.Height = 0;
					}
					else // Restore automatic sizing
					{
						popup.Height = Double.NaN;
						popup.Width = Double.NaN;
					}
				}
				catch (Exception e)
				{
					LogException(e);
				}
			}

			public static bool GetAllowPopupRebind()
			{
				return ms_allowPopupRebind;
			}
			public static void SetAllowPopupRebind(bool value)
			{
				ms_allowPopupRebind = value;
			}

			public static Popup FindAncestorPopup(DependencyObject dependencyObject)
			{
				if (dependencyObject is null)
				{
					return null;
				}

				var parent = LogicalTreeHelper.GetParent(dependencyObject);
				if (parent is null)
				{
					return null;
				}

				if (parent is Popup popup)
				{
					return popup;
				}

				// Continue with the parent of the current element
				return FindAncestorPopup(parent);
			}
			public static Popup FindPopupFromSource(PresentationSource current)
			{
				if (current?.RootVisual is FrameworkElement rootVisual)
				{
					if (rootVisual.Parent is Popup popup)
					{
						return popup;
					}
				}

				return null;
			}
			private static void OnSourceChangedCleanup(object sender, SourceChangedEventArgs e)
			{
				if (IsSourceRemoved(e))
				{
					PresentationSource.RemoveSourceChangedHandler(sender as IInputElement, OnSourceChangedCleanup);
				}
			}
			public static bool IsSourceAdded(SourceChangedEventArgs e) //The control has just been loaded, no old source
			{
				return (e?.NewSource != null) && (e.OldSource == null);
			}
			public static bool IsSourceReplaced(SourceChangedEventArgs e) //The control moved from one source to another
			{
				return (e?.NewSource != null) && (e.OldSource != null);
			}
			public static bool IsSourceRemoved(SourceChangedEventArgs e) //The control has just been unloaded, no new source
			{
				return (e?.OldSource != null) && (e.NewSource == null);
			}

			// Forwards the source changes of the completion control together with its popup
			private static void SourceChanged(object sender, RoutedEventArgs e)
			{
				try
				{
					if (PopupSourceChanged != null && e is SourceChangedEventArgs sourceChanged)
					{
						if (sender is UserControl userControl)
						{
							if (IsSourceAdded(sourceChanged))
							{
								if (GetAllowPopupRebind())
								{
									PresentationSource.AddSourceChangedHandler(userControl, OnSourceChangedCleanup);
								}
							}
							else if (IsSourceRemoved(sourceChanged))
							{
								if (!GetAllowPopupRebind())
								{
									return;
								}
							}

							// Get popup whether the u_c is a direct child or a few levels up
							var popup = FindPopupFromSource(sourceChanged.NewSource) ?? FindAncestorPopup(userControl);

							if (popup != null)
							{
								PopupSourceChanged?.Invoke(sender, new PopupSourceChangedArgs(sourceChanged, popup, userControl));
							}
						}
					}
				}
				catch (Exception ex)
				{
					LogException(ex);
				}
			}

			public class PopupSourceChangedArgs : RoutedEventArgs
			{
				public readonly SourceChangedEventArgs sourceArgs;
				public readonly Popup popup;
				public readonly UserControl userControl;

				public PopupSourceChangedArgs(SourceChangedEventArgs e, Popup p, UserControl u)
				{
					sourceArgs = e;
					popup = p;
					userControl = u;
				}
			}
		}
		#endregion
	}
}
#pragma warning restore VSTHRD010
