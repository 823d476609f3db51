using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Utilities;

namespace TelvoVan.VaCodeInspections.QuickActions {
    /// <summary>
    /// Provides wrappers for various operations that will guard against exceptions
    /// that occur while calling extension code.
    /// </summary>
    internal static class GuardedOperations {
        /// <summary>
        /// From the given list of lazy-loaded factories, instantiates each extension factory
        /// and invokes the <paramref name="getter"/> function on it, returning a list of all non-null
        /// instances of the extension. If the lazy invocation or the getter function throws an exception,
        /// that exception is logged using the provided <paramref name="errorSource"/>.
        /// </summary>
        /// <typeparam name="TExtensionInstance">The type of the instances that will be returned.</typeparam>
        /// <typeparam name="TExtensionFactory">The type of the extension factory provided by the extension</typeparam>
        /// <typeparam name="TMetadataView">The type of the extension factory's metadata</typeparam>
        /// <param name="lazyFactories">The list of lazy-loaded extension factories.</param>
        /// <param name="getter">A method that extracts from the extension factory the instance desired.</param>
        /// <param name="dataContentType">The content type of the data for which the extension is being used.</param>
        /// <param name="errorSource">The object instantiating the the extension factories.</param>
        /// <returns>A list of all desired instances from all the given content-type-compatible extension factories.</returns>
        public static List<TExtensionInstance> InvokeMatchingFactories<TExtensionInstance, TExtensionFactory, TMetadataView>(
            IEnumerable<Lazy<TExtensionFactory, TMetadataView>> lazyFactories,
            Func<TExtensionFactory, TExtensionInstance> getter,
            IContentType dataContentType,
            object errorSource)
            where TExtensionInstance : class
            where TExtensionFactory : class
            where TMetadataView : IContentTypeMetadata {
            var instances = new List<TExtensionInstance>();
            foreach (var lazyFactory in lazyFactories) {
                if (ExtensionSelector.ContentTypeMatch(dataContentType, lazyFactory.Metadata.ContentTypes))
                {
                    try {
                        var factory = lazyFactory.Value;
                        if (factory != null) {
                            var instance = getter(factory);
                            if (instance != null)
                                instances.Add(instance);
                        }
                    } catch (Exception e) {
                        HandleException(errorSource, e);
                    }
                }
            }
            return instances;
        }

        public static TExtension InstantiateExtension<TExtension>(object errorSource, Lazy<TExtension> provider) {
            try {
                return provider.Value;
            } catch (Exception e) {
                HandleException(errorSource, e);
                return default(TExtension);
            }
        }

        public static TExtension InstantiateExtension<TExtension, TMetadata>(object errorSource, Lazy<TExtension, TMetadata> provider) {
            try {
                return provider.Value;
            } catch (Exception e) {
                HandleException(errorSource, e);
                return default(TExtension);
            }
        }

        public static TExtensionInstance InstantiateExtension<TExtension, TMetadata, TExtensionInstance>(
            object errorSource,
            Lazy<TExtension, TMetadata> provider,
            Func<TExtension, TExtensionInstance> getter) {
            try {
                return getter(provider.Value);
            } catch (Exception e) {
                HandleException(errorSource, e);
                return default(TExtensionInstance);
            }
        }

        public static void HandleException(object errorSource, Exception e) {
            Logger.Log(e);
        }
    }
}
