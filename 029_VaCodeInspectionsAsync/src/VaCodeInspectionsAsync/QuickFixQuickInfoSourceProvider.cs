/*
 * Exports a quick-info source provider for C/C++ buffers through MEF, ordered before "default".
 * The editor services it imports are read by each QuickFixQuickInfoSource through its factory
 * reference.
 */
namespace TelvoVan.VaCodeInspections;

using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

[Export(typeof(IAsyncQuickInfoSourceProvider))]
[ContentType("C/C++")]
[Name("QuickFixQuickInfoSourceProvider")]
[Order(Before = "default")]
internal class QuickFixQuickInfoSourceProvider : IAsyncQuickInfoSourceProvider
{
    [Import]
    internal ITextStructureNavigatorSelectorService NavigatorService;

    [Import]
    internal IViewTagAggregatorFactoryService TagAggregatorFactoryService;

    [Import]
    internal IClassificationFormatMapService ClassificationFormatMapService;

    /// <summary>
    /// Makes sure the package is loaded, then returns null when either needed service import is
    /// missing or the buffer is null. Otherwise it creates a new source for the buffer.
    /// </summary>
    public IAsyncQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
    {
        // Loads the package first, so the settings read by the source are available.
        VaCodeInspectionsPackage.EnsureLoaded();
        if (TagAggregatorFactoryService == null)
            return null;
        if (ClassificationFormatMapService == null)
            return null;
        if (textBuffer == null)
            return null;
        return new QuickFixQuickInfoSource(textBuffer, this);
    }
}
