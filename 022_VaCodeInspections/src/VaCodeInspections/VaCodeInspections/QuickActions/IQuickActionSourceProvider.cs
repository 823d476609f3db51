using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace TelvoVan.VaCodeInspections.QuickActions {
    /// <summary>
    /// Export a <see cref="IQuickActionSourceProvider"/>, which returns an <see cref="IQuickActionSource"/>.
    /// One per text view.
    /// </summary>
    interface IQuickActionSourceProvider {
        IQuickActionSource TryCreateQuickActionSource(ITextBuffer textBuffer);
    }
}
