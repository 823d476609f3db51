/*
 * Filters MEF extension handles to those whose metadata names a content type that the data's
 * content type is or inherits from, with each overload reducing to IContentType.IsOfType.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Microsoft.VisualStudio.Utilities;

namespace TelvoVan.VaCodeInspections.QuickActions {
    internal static class ExtensionSelector {
        public static List<System.Lazy<TProvider, TMetadataView>> SelectMatchingExtensions<TProvider, TMetadataView>([NotNull] IEnumerable<System.Lazy<TProvider, TMetadataView>> providerHandles, [NotNull] IContentType dataContentType)
            where TMetadataView : IContentTypeMetadata
        {
            // Only Metadata is read, so the filtered providers are not created; the result is a
            // new list, empty when nothing matches.
            return providerHandles.Where(providerHandle => ContentTypeMatch(dataContentType, providerHandle.Metadata.ContentTypes)).ToList();
        }

        public static bool ContentTypeMatch([NotNull] IContentType dataContentType, [NotNull] IEnumerable<string> extensionContentTypes) {
            // An empty list of extension types never matches.
            return extensionContentTypes.Any(dataContentType.IsOfType);
        }

        public static bool ContentTypeMatch([NotNull] IEnumerable<IContentType> dataContentTypes, [NotNull] IEnumerable<string> extensionContentTypes) {
            // True if any one of several data types matches; an empty sequence gives false.
            return dataContentTypes.Any(dataContentType => ContentTypeMatch(dataContentType, extensionContentTypes));
        }
    }
}
