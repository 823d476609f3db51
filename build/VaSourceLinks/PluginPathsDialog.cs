// The plugin search paths dialog (006 HwOptionsCtrl, SourceLinksViewModelService; 019 HwOptionsCtrl), missing from the
// tree: edits the ';'-separated PluginPaths value one folder per line.
using System;
using System.Linq;
using System.Windows.Forms;

namespace DradaVia.SourceLinks
{
	internal class PluginPathsDialog : Form
	{
		private readonly TextBox txt_Paths = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, AcceptsReturn = true };

		public PluginPathsDialog()
		{
			Text = "Source Links Plugin Paths";
			Width = 520; Height = 300;
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = MaximizeBox = ShowInTaskbar = false;
			var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			buttons.Controls.AddRange(new Control[] { cancel, ok });
			Controls.Add(txt_Paths);
			Controls.Add(new Label { Text = "One folder per line; %ENV% variables are expanded. *.slp plugins are searched in each.", Dock = DockStyle.Top, AutoSize = true });
			Controls.Add(buttons);
			AcceptButton = ok; CancelButton = cancel;
		}

		/// <summary>The ';'-separated folder list.</summary>
		public string Paths
		{
			get { return string.Join(";", txt_Paths.Lines.Select(l => l.Trim()).Where(l => l.Length > 0)); }
			set { txt_Paths.Lines = (value ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries); }
		}
	}
}
