// Parameter blocks the native VA core passes when it opens the editor windows (MainWindow, UserInputWindow);
// fields as the windows read and write them.
using System.Runtime.InteropServices;

namespace VASnippetEditor
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal class EditorParams
	{
		public long mParentWnd;
		public string mAutotextFileDirectory;
		public string mSharedAutotextFileDirectory;
		public string mFontFace;
		public int mFontSize;
		public int mRestrictToPrimaryLangs;
		public int mRootSnippetLanguage = -1;
		public int mSnippetSelectionIndex = -1;
		public int mSnippetFilter;
		public string mNewSnippetText;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal class UserInputParams
	{
		public long hWndParent;
		public int snippetLanguage;
		public string sTitleOfAutotext;
		public string sExpandedCode;
		public string sArgLabel0, sArgLabel1, sArgLabel2, sArgLabel3, sArgLabel4, sArgLabel5, sArgLabel6, sArgLabel7;
		public string sArgValue0, sArgValue1, sArgValue2, sArgValue3, sArgValue4, sArgValue5, sArgValue6, sArgValue7;
		public string sClipboard0, sClipboard1, sClipboard2, sClipboard3, sClipboard4, sClipboard5, sClipboard6, sClipboard7;
	}
}
