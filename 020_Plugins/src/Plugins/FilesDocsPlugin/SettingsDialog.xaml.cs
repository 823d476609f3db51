/*
 * Modal WPF dialog that edits a keyword string and an open action, exposing both as properties
 * that read and write the controls directly. The open action is held only as which radio button is
 * checked, so the getter tests the buttons in a fixed order. Button labels come from
 * OpenActionString, which can also return a label without access-key underscores.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VaWPFTheming;

namespace FilePlugin
{
	public partial class SettingsDialog : Window
	{
		public String Keywords
		{ get { return txtKeywords.Text; } set { txtKeywords.Text = value; } }

		public OpenActionEnum OpenAction
		{
			get
			{

				if (rbShell.IsChecked == true) return OpenActionEnum.ShellExecute;
				if (rbOpenWith.IsChecked == true) return OpenActionEnum.OpenWithDialog;
				if (rbOpenInIDE.IsChecked == true) return OpenActionEnum.OpenInIDE;
				if (rbOpenLocation.IsChecked == true) return OpenActionEnum.OpenLocation;
				// No button checked also yields View, so the getter always returns a value.
				return OpenActionEnum.View;
			}

			set
			{
				switch (value)
				{
					case OpenActionEnum.ShellExecute: rbShell.IsChecked = true; break;
					case OpenActionEnum.OpenWithDialog: rbOpenWith.IsChecked = true; break;
					case OpenActionEnum.OpenInIDE: rbOpenInIDE.IsChecked = true; break;
					case OpenActionEnum.OpenLocation: rbOpenLocation.IsChecked = true; break;
					// Any value outside the four named cases, including View and undefined casts,
					// checks rbView.
					default: rbView.IsChecked = true; break;
				}
			}
		}

		public SettingsDialog()
		{
			InitializeComponent();
			// Both buttons share one handler, which tells them apart by sender.
			btnOK.Click += new RoutedEventHandler(BtnOKCancel_Click);
			btnCancel.Click += new RoutedEventHandler(BtnOKCancel_Click);

			rbShell.Content = OpenActionString(OpenActionEnum.ShellExecute, true);
			rbOpenWith.Content = OpenActionString(OpenActionEnum.OpenWithDialog, true) + "...";
			rbOpenInIDE.Content = OpenActionString(OpenActionEnum.OpenInIDE, true);
			rbOpenLocation.Content = OpenActionString(OpenActionEnum.OpenLocation, true);
			rbView.Content = OpenActionString(OpenActionEnum.View, true);

			// Treats the label's XAML text as a format string and fills its placeholder with the
			// mouse action text from PluginUtils.
			lblExec.Content = String.Format(lblExec.Content.ToString(), DradaVia.SourceLinks.PluginUtils.OpenLinkMouseAction);
		}

		void BtnOKCancel_Click(object sender, RoutedEventArgs e)
		{
			// OK yields true and Cancel false, so the code that showed the dialog can tell them
			// apart.
			DialogResult = sender == btnOK;
			Close();
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			WindowHelp.SetSysMenu(this, false, false);
		}

		protected override void OnClosed(EventArgs e)
		{
			// Removes the handlers added in the constructor; a new delegate to the same method and
			// target compares equal, so -= finds them.
			btnOK.Click -= new RoutedEventHandler(BtnOKCancel_Click);
			btnCancel.Click -= new RoutedEventHandler(BtnOKCancel_Click);
			base.OnClosed(e);
		}

		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			// Focuses the first checked radio button, trying View first; if none is checked, focus
			// is left unchanged.
			foreach (var rb in new RadioButton[] { rbView, rbShell, rbOpenWith, rbOpenInIDE, rbOpenLocation })
				if (rb.IsChecked == true) { rb.Focus(); return; }
		}


		public static String OpenActionString(OpenActionEnum value, bool accessKey = true)
		{
			String s = null;
			switch (value)
			{
				case OpenActionEnum.ShellExecute: s = "_Open with Shell"; break;
				case OpenActionEnum.OpenWithDialog: s = "Open _with"; break;
				case OpenActionEnum.OpenInIDE: s = "Open in Visual _Studio"; break;
				case OpenActionEnum.OpenLocation: s = "Open _Containing Folder"; break;
				default: s = "_View"; break;
			}
			// With accessKey false, underscores are stripped, e.g. "Open _with" becomes "Open
			// with"; otherwise WPF shows the character after the underscore as the access key.
			if (!accessKey) return s.Replace("_", "");
			return s;
		}

	}
}
