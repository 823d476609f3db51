/*
 * When a primary-document view is created, this listener attaches a VaAsyncCompletionService to C#
 * and Visual Basic views on IDE version 16 or later. It does so only when inline completion is not
 * supported, the reverse of the check the presenter provider requires. The service is kept in the
 * view's property bag under its type, which also stops a second attach. The entry is removed when
 * the view closes.
 */
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using VaManagedComLib64;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.LanlaRia
{
	/// <summary>Handles the creation of the async completion service.</summary>
  [Export(typeof(IWpfTextViewCreationListener))]
  [ContentType("text")]
  [TextViewRole("PRIMARYDOCUMENT")]
	internal class CompletionViewListener : IWpfTextViewCreationListener
	{
		[Import]
		private SVsServiceProvider serviceProvider;
		/// <summary>
		/// Used as the property-bag key; assigned on the first qualifying view and then reused.
		/// </summary>
		private static Type completionServiceType;

		/// <summary>Determines the type which implements the specified interface within the specified assembly</summary>
		private static bool TryFindImplementingType<TInterface>(string assemblyName, out Type implementingType)
		{
			// Load throws when the assembly cannot be found rather than returning null, and
			// GetTypes can throw when some types fail to load.
			Assembly assembly = AppDomain.CurrentDomain.Load(assemblyName);
			if (assembly != null)
			{
				Type[] types = assembly.GetTypes();
				for (int i = 0; i < types.Length; i++)
				{
					// GetInterfaces includes inherited interfaces, and the first type in assembly
					// order wins.
					Type[] interfaces = types[i].GetInterfaces();
					for (int j = 0; j < interfaces.Length; j++)
					{
						if (interfaces[j] == typeof(TInterface))
						{
							implementingType = types[i];
							return true;
						}
					}
				}
			}
			implementingType = null;
			return false;
		}

		private static bool IsManagedContentType(IContentType contentType)
		{
			string text = contentType.TypeName.ToLower();
			return text == "csharp" || text == "basic";
		}

		public void TextViewCreated(IWpfTextView textView)
		{
			// Supported views are left to the presenter path, which needs this same check to be
			// true.
			if (VaUtils.IsInlineCompletionSupported(true))
			{
				return;
			}
			((IServiceProvider)this.serviceProvider)?.GetService(typeof(SVaGlobalService));
			var managedService = VaManagedService.Get();
			// The check uses the document buffer's content type, not the view's top buffer.
			if (textView != null && managedService != null && managedService.Settings.IdeVersion >= 16 && IsManagedContentType(textView.TextDataModel.DocumentBuffer.ContentType))
			{
				if (completionServiceType == null)
				{
					completionServiceType = typeof(VaAsyncCompletionService);
				}
				// An existing entry means a service is already attached to this view.
				if (completionServiceType != null && !textView.Properties.ContainsProperty(completionServiceType))
				{
					IAsyncCompletionService asyncCompletionService = Activator.CreateInstance(completionServiceType) as IAsyncCompletionService;
					// Only a successful Attach is stored and gets the Closed handler.
					if (asyncCompletionService != null && asyncCompletionService.Attach(textView, serviceProvider))
					{
						textView.Properties[completionServiceType] = asyncCompletionService;
						textView.Closed += OnTextViewClosed;
					}
				}
			}
		}

		private void OnTextViewClosed(object sender, EventArgs e)
		{
			if (sender is IWpfTextView wpfTextView)
			{
				wpfTextView.Closed -= OnTextViewClosed;
				// Only the bag entry is removed; no other member of the service is called here.
				wpfTextView.Properties.RemoveProperty(completionServiceType);
			}
		}
	}
}
