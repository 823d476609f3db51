/*
 * Exports an async completion presenter provider for editable code views, ordered before the
 * default presenter so the editor asks it first. For each view it picks one source in this order:
 * a presenter stored under "VaAsyncCompletionPresenter"; VA's own CompletionPresenter for C# or
 * Visual Basic, used when inline completion is supported and the override state is nonzero; a
 * provider cached on the view earlier; or the first other matching export. Each pick is reported
 * to IVaCompletionManagedService so it knows whether a VA presenter is active. The export helpers
 * reach the component model through a global service and must run on the UI thread.
 */
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion;
using Microsoft.VisualStudio.Language.Intellisense.AsyncCompletion.Data;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using DradaVia.VisualAssist.Interop;
using DradaVia.VisualAssist.MEF;

namespace DradaVia.VisualAssist.LanlaRia
{
	[Export(typeof(ICompletionPresenterProvider))]
	[Name("VA Async Completion Presenter")]
	[ContentType("code")]
	[TextViewRole("EDITABLE")]
	[Order(Before = "DefaultCompletionPresenter")]
	[Order(Before = "Lowest Priority")]
	internal sealed class CompletionPresenterProvider : ICompletionPresenterProvider
	{
		[Import]
		internal IVaCompletionManagedService vaCompletionService;
		private readonly CompletionPresenterOptions options = new CompletionPresenterOptions(10);
		/// <summary>
		/// Resolved on first access and reused afterwards; the factory asserts it runs on the UI
		/// thread.
		/// </summary>
		private static Lazy<IComponentModel> componentModel = new Lazy<IComponentModel>(() =>
		{
			ThreadHelper.ThrowIfNotOnUIThread("s_componenentModel");
			return GetGlobalService<SComponentModel, IComponentModel>();
		});

		public CompletionPresenterOptions Options => options;

		public ICompletionPresenter GetOrCreate(ITextView textView)
		{
			// Resetting first means a null result below leaves no stale presenter recorded in the
			// service.
			vaCompletionService?.ActivePresenterChanged(null, isAsync: true, isVaPresenter: false);
			// A presenter already stored under this key wins over every other branch and is
			// reported as non-VA.
			if (textView.Properties.TryGetProperty("VaAsyncCompletionPresenter", out ICompletionPresenter value))
			{
				vaCompletionService?.ActivePresenterChanged(value, isAsync: true, isVaPresenter: false);
				return value;
			}
			if (IsManagedContentType(textView.TextBuffer.ContentType) && VaUtils.IsInlineCompletionSupported(true) && ShouldOverrideDefaultIntellisense)
			{
				// Keyed by the CompletionPresenter type, so repeated calls for one view return the
				// same VA presenter.
				CompletionPresenter vaPresenter = textView.Properties.GetOrCreateSingletonProperty(() => new CompletionPresenter(textView, this));
				vaCompletionService?.ActivePresenterChanged(vaPresenter, isAsync: true, isVaPresenter: true);
				return vaPresenter;
			}
			// A provider cached by an earlier fallback search is tried before the exports are
			// enumerated again.
			if (textView.Properties.TryGetProperty("VaDefaultCompletionPresenterProvider", out ICompletionPresenterProvider defaultProvider) && defaultProvider.GetOrCreate(textView) is ICompletionPresenter result)
			{
				vaCompletionService?.ActivePresenterChanged(result, isAsync: true, isVaPresenter: false);
				return result;
			}
			// Orderer.Order sorts exports by their Order attributes; FilterByContentType then
			// keeps those whose content types match a buffer in the view.
			IList<Lazy<ICompletionPresenterProvider, IOrderableContentTypeMetadata>> orderedProviders = Orderer.Order(GetExports<ICompletionPresenterProvider, IOrderableContentTypeMetadata>());
			IEnumerator<Lazy<ICompletionPresenterProvider, IOrderableContentTypeMetadata>> enumerator = FilterByContentType(textView, orderedProviders).GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					Lazy<ICompletionPresenterProvider, IOrderableContentTypeMetadata> lazyProvider = enumerator.Current;
					ICompletionPresenterProvider provider = lazyProvider.Value;
					// Skipping this provider prevents GetOrCreate from recursing into itself.
					if (provider != this && provider.GetOrCreate(textView) is ICompletionPresenter completionPresenter)
					{
						// Caching the winner lets the next call take the shortcut above.
						textView.Properties["VaDefaultCompletionPresenterProvider"] = provider;
						vaCompletionService?.ActivePresenterChanged(completionPresenter, isAsync: true, isVaPresenter: false);
						return completionPresenter;
					}
				}
				// Null when no other provider returns a presenter for this view.
				return null;
			}
			finally
			{
				// The finally block disposes the iterator on the early return, the null return or
				// an exception.
				enumerator.Dispose();
			}
		}

		/// <summary>
		/// Returns null when the component model or the export is unavailable.
		/// </summary>
		private static TInterface GetExport<TInterface>() where TInterface : class
		{
			ThreadHelper.ThrowIfNotOnUIThread("GetExport");
			IComponentModel value = componentModel.Value;
			if (value == null)
			{
				return null;
			}
			Lazy<TInterface> service = value.DefaultExportProvider.GetExport<TInterface>();
			if (service != null)
			{
				return service.Value;
			}
			return null;
		}

		private static IEnumerable<Lazy<TInterface, TMetadata>> GetExports<TInterface, TMetadata>() where TInterface : class
		{
			ThreadHelper.ThrowIfNotOnUIThread("GetExports");
			// The null-conditional gives null when the component model could not be obtained.
			return componentModel.Value?.DefaultExportProvider.GetExports<TInterface, TMetadata>();
		}

		private static TInterface GetGlobalService<TService, TInterface>() where TInterface : class
		{
			ThreadHelper.ThrowIfNotOnUIThread("GetService");
			return ServiceExtensions.GetService<TService, TInterface>(ServiceProvider.GlobalProvider);
		}

		private static bool IsManagedContentType(IContentType contentType)
		{
			// Lowercasing makes the match case-insensitive, e.g. "CSharp" becomes "csharp"; only
			// these two exact names match, not types derived from them.
			string text = contentType.TypeName.ToLower();
			return text == "csharp" || text == "basic";
		}

		private static IEnumerable<Lazy<T0, IOrderableContentTypeMetadata>> FilterByContentType<T0>(ITextView textView, IList<Lazy<T0, IOrderableContentTypeMetadata>> sourceList)
		{
			// The predicate accepts every buffer, so projection and source buffers of the view are
			// all checked.
			System.Collections.ObjectModel.Collection<ITextBuffer> textBuffers = textView.BufferGraph.GetTextBuffers((ITextBuffer buffer) => true);
			foreach (Lazy<T0, IOrderableContentTypeMetadata> lazy in sourceList)
			{
				foreach (ITextBuffer current in textBuffers)
				{
					// A provider is yielded once per matching buffer and content type pair, so it
					// may be tried again after failing once.
					foreach (string contentType in lazy.Metadata.ContentTypes)
					{
						if (current.ContentType.IsOfType(contentType))
						{
							yield return lazy;
						}
					}
				}
			}
		}

		private bool ShouldOverrideDefaultIntellisense
		{
			get
			{
				// False when the VA service is missing or VA is disabled; otherwise any nonzero
				// stored state enables the override.
				if (VaManagedService.TryGet(out VaManagedService service) && service.Settings.VaEnabled)
				{
					return service.GetDwordState("ShouldOverrideDefaultIntellisense") != 0;
				}
				return false;
			}
		}
	}
}
