/*
 * Names the ways to open a file, one per SettingsDialog radio button.
 */
namespace FilePlugin
{
	public enum OpenActionEnum
	{
		ShellExecute = 0,
		OpenWithDialog = 1,
		OpenInIDE = 2,
		View = 3,
		OpenLocation = 4,
	}
}
