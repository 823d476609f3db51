using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// Colours the symbols of Find Results lines ("path(line): text"), after the location.
    /// </summary>
    internal sealed class FindResultsClassifier : ThemedVaClassifier
    {
        internal FindResultsClassifier(IClassificationTypeRegistryService registry) : base(registry) { }

        public override IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan lineSpan)
        {
            List<ClassificationSpan> list = new List<ClassificationSpan>();
            VaSettings settings = VaManagedService.Get()?.Settings;
            if (settings == null || !settings.VaEnabled || !settings.ColorFindResults)
                return list;

            string text = lineSpan.GetText();
            int start = text.IndexOf("):");
            ClassifySpan(list, lineSpan, start < 0 ? 0 : start + 2, text.Length, ClassificationContext.FindResults, true, settings.MaxLineClassifyLength);
            return list;
        }
    }

    /// <summary>
    /// Colours the symbols of quick info and signature help texts.
    /// </summary>
    internal sealed class ToolTipClassifier : ThemedVaClassifier
    {
        private readonly bool isSignatureHelp;

        internal ToolTipClassifier(IClassificationTypeRegistryService registry, bool isSignatureHelp) : base(registry)
        {
            this.isSignatureHelp = isSignatureHelp;
        }

        public override IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan lineSpan)
        {
            List<ClassificationSpan> list = new List<ClassificationSpan>();
            VaSettings settings = VaManagedService.Get()?.Settings;
            if (settings == null || !settings.VaEnabled || !settings.ActiveSyntaxColoring)
                return list;

            ClassifySpan(list, lineSpan, 0, lineSpan.Length, isSignatureHelp ? ClassificationContext.ParamInfo : ClassificationContext.QuickInfo, true);
            return list;
        }
    }
}
