/*
 * Exported through MEF as the signature help source provider for buffers of the "code" content
 * type, ordered ahead of the default provider. It hands out a new SignatureHelpSource for each
 * non-null buffer and returns null for a null one, so no source is attached then.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;

namespace DradaVia.VisualAssist.WTQuickInfo
{
    [Export(typeof(ISignatureHelpSourceProvider))]
    [Order(Before = "default")]
    [Name("VASignatureHelpProvider")]
    [ContentType("code")]
    sealed class VaSignatureHelpProvider : ISignatureHelpSourceProvider
    {

        #region ISignatureHelpSourceProvider Members

        public ISignatureHelpSource TryCreateSignatureHelpSource(ITextBuffer textBuffer)
        {
            if (textBuffer == null)
            {
                return null;
            }
            return new SignatureHelpSource();
        }

        #endregion
    }
}
