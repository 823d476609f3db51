using System.Collections.Generic;

namespace TelvoVan.VaCodeInspections.QuickActions {
    using Microsoft.VisualStudio.Text.Classification;
    using Microsoft.VisualStudio.Utilities;

    /// <summary>
    /// IContentTypeMetadata
    /// </summary>
    public interface IContentTypeMetadata {
        /// <summary>
        /// ContentTypes
        /// </summary>
        IEnumerable<string> ContentTypes { get; }
    }
}
