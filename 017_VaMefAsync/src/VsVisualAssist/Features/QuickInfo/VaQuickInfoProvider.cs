/*
 * Registers a Quick Info source provider for "code" content, ordered after the default providers,
 * and gathers other C/C++ Quick Info source providers. At construction, GetVCProviders scans
 * exports of IAsyncQuickInfoSourceProvider through VaExportProvider. It keeps those whose export
 * type identity starts with "Microsoft." and whose ContentTypes include "C/C++", compared
 * case-insensitively. TryCreateQuickInfoSource records the imported broker in a static field and
 * passes the buffer and this provider to a new VaQuickInfoSource, so GetVCSources can supply one
 * source from each gathered provider.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

using System.Collections.Immutable;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Collections.Generic;
using System;
using DradaVia.VisualAssist.MEF;

namespace DradaVia.VisualAssist
{
	/// <summary>
	/// Provides Quick Info  after default providers.
	/// </summary>
	[Export( typeof( IAsyncQuickInfoSourceProvider ) )]
	[Name( nameof( VaQuickInfoProvider ) )]
	[ContentType( "code" )]
	[Order( After = "default" )]
	internal sealed class VaQuickInfoProvider : IAsyncQuickInfoSourceProvider
	{
		#region Fields and Autoproperties

		/// <summary>
		/// Created eagerly; its constructor fills its own imports.
		/// </summary>
		internal readonly VaQuickInfoContentFactory ContentFactory = new VaQuickInfoContentFactory();
		[Import]
		internal IAsyncQuickInfoBroker QuickInfoBroker = default;
		[Import]
		internal ITextBufferFactoryService TextBufferFactoryService = default;
		[Import]
		internal IContentTypeRegistryService ContentTypeRegistryService = default;
		/// <summary>
		/// Filled once in the constructor and read by GetVCSources.
		/// </summary>
		internal readonly IAsyncQuickInfoSourceProvider[] VcItemSourceProviders;
		/// <summary>
		/// Static, so it is shared by all instances and holds the broker seen by the latest
		/// TryCreateQuickInfoSource call.
		/// </summary>
		internal static IAsyncQuickInfoBroker gQuickInfoBroker;
		#endregion // Fields and Autoproperties

		#region Constructor, Destructor, Initializer

		internal VaQuickInfoProvider()
		{
			VcItemSourceProviders = GetVCProviders<IAsyncQuickInfoSourceProvider>();
		}

		private T[] GetVCProviders<T>()
		{
			var list = new List<T>();
			IEnumerable<Export> exports = VaExportProvider.GetExports( typeof( T ),
																		null,
																		ImportCardinality.ZeroOrMore );
			if (exports != null)
			{
				foreach ( var ex in exports)
				{
					// A failure on one export, such as creating its Value, is skipped so the
					// remaining exports are still checked.
					try
					{
						if (ex?.Metadata != null )
						{
							if (ex.Metadata.TryGetValue( "ExportTypeIdentity", out object vcProvider) && (vcProvider != null) &&
								vcProvider.ToString().StartsWith( "Microsoft." ) &&
								ex.Metadata.TryGetValue( "ContentTypes", out object contentTypeObj ))
							{

								string[] contentTypes = contentTypeObj as string[];

								if (contentTypes != null)
								{
									bool hasCPPContentType = false;
									foreach (string contentType in contentTypes)
									{
										if (string.Compare( "C/C++", contentType, ignoreCase: true ) == 0)
										{
											hasCPPContentType = true;
											break;
										}
									}

									if (hasCPPContentType)
									{
										// Value yields the exported object; an object that is not
										// a T is dropped.
										var filteredProvider = ex.Value;
										if (filteredProvider is T provider)
											list.Add( provider );
									}
								}
							}
						}
					}
					catch
					{ }
				}
			}

			return list.ToArray();
		}

		/// <summary>
		/// Lazy iterator: each provider is called only when enumeration reaches it, and a null
		/// source is yielded as is.
		/// </summary>
		public IEnumerable<IAsyncQuickInfoSource> GetVCSources( ITextBuffer textBuffer)
		{
			foreach (var vcItemSourceProvider in VcItemSourceProviders)
			{
				yield return vcItemSourceProvider.TryCreateQuickInfoSource( textBuffer );
			}
		}

		#endregion // Constructor, Destructor, Initializer

		#region Implements IAsyncQuickInfoSourceProvider

		/// <summary>
		/// Get a QISource from the TextBuffer
		/// </summary>
		/// <param name="textBuffer">Associated Text Buffer</param>
		/// <returns>IAsyncQuickInfoSource</returns>
		public IAsyncQuickInfoSource TryCreateQuickInfoSource( ITextBuffer textBuffer )
		{
			if (gQuickInfoBroker != QuickInfoBroker)
				gQuickInfoBroker = QuickInfoBroker;

			// Returning null means no source is offered for this buffer.
			if (textBuffer == null || TextBufferFactoryService == null || ContentTypeRegistryService == null)
				return null;

			return new VaQuickInfoSource( textBuffer, this );
		}
		#endregion // Implements IAsyncQuickInfoSourceProvider
	}
}
