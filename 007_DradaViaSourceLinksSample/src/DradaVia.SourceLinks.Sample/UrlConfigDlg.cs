using System;
using System.Windows.Forms;

namespace UrlPlugin {
    // Configuration dialog of the URL plugin: the prefixes (besides http/ftp) that start a link.
    internal class UrlConfigDlg : Form {
        private readonly TextBox _prefixes = new TextBox();

        public UrlConfigDlg() {
            Text = "URL plugin";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ClientSize = new System.Drawing.Size(360, 96);

            var label = new Label { Text = "Prefixes (separated by ';'):", Left = 8, Top = 8, AutoSize = true };
            _prefixes.SetBounds(8, 28, 344, 20);
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 196, Top = 62 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 277, Top = 62 };
            Controls.AddRange(new Control[] { label, _prefixes, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string Prefixes {
            get { return _prefixes.Text; }
            set { _prefixes.Text = value; }
        }
    }
}
