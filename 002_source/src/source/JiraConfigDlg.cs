using System;
using System.Windows.Forms;

namespace JiraPlugin
{
    // Configuration dialog of the Jira plugin, modelled on the GitHub plugin's GitHubConfigDlg.
    public class JiraConfigDlg : Form
    {
        public class JiraConfigData
        {
            public string server;
            public string username;
            public string password;
            public string projectKey;
            public string url;
        };

        static public bool Show(JiraConfigData config)
        {
            JiraConfigDlg dlg = new JiraConfigDlg(config);

            return DialogResult.OK == dlg.ShowDialog();
        }

        JiraConfigData config;
        readonly TextBox textBox_server, textBox_username, textBox_password, textBox_projectKey, textBox_url;

        public JiraConfigDlg(JiraConfigData config)
        {
            this.config = config;

            Text = "Jira plugin";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(420, 180);

            textBox_server = AddField("Server:", config.server, 0);
            textBox_username = AddField("User name:", config.username, 1);
            textBox_password = AddField("Password:", config.password, 2);
            textBox_password.UseSystemPasswordChar = true;
            textBox_projectKey = AddField("Project key:", config.projectKey, 3);
            textBox_url = AddField("URL:", config.url, 4);

            var button_ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 256, Top = 148 };
            var button_cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 337, Top = 148 };
            button_ok.Click += button_ok_Click;
            Controls.AddRange(new Control[] { button_ok, button_cancel });
            AcceptButton = button_ok;
            CancelButton = button_cancel;
        }

        TextBox AddField(string label, string value, int row)
        {
            var textBox = new TextBox { Text = value, Left = 96, Top = 8 + row * 27, Width = 316 };
            Controls.Add(new Label { Text = label, Left = 8, Top = 11 + row * 27, AutoSize = true });
            Controls.Add(textBox);
            return textBox;
        }

        private void button_ok_Click(object sender, EventArgs e)
        {
            config.server = textBox_server.Text;
            config.username = textBox_username.Text;
            config.password = textBox_password.Text;
            config.projectKey = textBox_projectKey.Text;
            config.url = textBox_url.Text;
        }
    }
}
