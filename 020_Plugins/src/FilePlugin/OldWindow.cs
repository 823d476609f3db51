namespace FilePlugin
{
	// A WinForms owner for a native window handle (as 004 SymbolsExplorer/Utils.cs has it).
	internal class OldWindow : System.Windows.Forms.IWin32Window
	{
		private readonly System.IntPtr _handle;

		public OldWindow(System.IntPtr handle)
		{
			_handle = handle;
		}

		System.IntPtr System.Windows.Forms.IWin32Window.Handle
		{
			get { return _handle; }
		}
	}
}
