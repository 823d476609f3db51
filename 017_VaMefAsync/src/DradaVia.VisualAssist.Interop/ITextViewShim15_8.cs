using Microsoft.VisualStudio.Text.Editor;

namespace DradaVia.VisualAssist.Interop
{
    // Visual Studio 16.8 or higher required

    // interface is the contract between the Managed/CLR (C#) code and the Native (C++) code

    public interface ITextViewShim15_8
    {
        void Init(IWpfTextView wpfTxtView);
        int TextViewHasMultipleSelections();
        void TextViewClosed();
    };
}
