/*
 * A modal dialog edits a GitHubConfigData object in place. The constructor copies the object's
 * fields into the controls. Each radio change re-runs UpdateGUI so that only the inputs for the
 * chosen options are enabled. Only the OK handler writes the controls back into the same object,
 * so cancelling or closing the window leaves it as it was.
 */
using System;
using System.Windows.Forms;

namespace GitHubPlugin
{
    public partial class GitHubConfigDlg : Form
    {
        public class GitHubConfigData
        {
            public enum AuthenticationType
            {
                unauthenticated,
                username_password,
                token
            }

            public AuthenticationType authentication_type;
            public string token;
            public string url;

            public enum RepositoryLocation
            {
                url,
                git
            }

            /// <summary>
            /// A new config defaults to git, so the remote is read with the git command unless the
            /// user picks a URL.
            /// </summary>
            public RepositoryLocation repository_location = RepositoryLocation.git;

            /// <summary>
            /// git_command starts from this value, and the Default button restores it.
            /// </summary>
            public static readonly string git_command_default = "git.exe remote get-url origin";
            public string git_command = git_command_default;

            public bool show_last_comment;
        };

        /// <summary>
        /// Opens the dialog modally on the caller's object. A true result means button_ok_Click has
        /// already written the new values into config.
        /// </summary>
        static public bool Show(GitHubConfigData config)
        {
            GitHubConfigDlg dlg = new GitHubConfigDlg(config);

            return DialogResult.OK == dlg.ShowDialog();
        }

        /// <summary>
        /// This is the caller's own instance, which is edited directly.
        /// </summary>
        GitHubConfigData config;
        public GitHubConfigDlg(GitHubConfigData config)
        {
            InitializeComponent();

            this.config = config;

            // A config holding username_password has no matching radio button, so neither
            // authentication radio starts checked.
            radio_at_unauthenticated.Checked = config.authentication_type == GitHubConfigData.AuthenticationType.unauthenticated;
            radio_at_token.Checked = config.authentication_type == GitHubConfigData.AuthenticationType.token;
            textBox_token.Text = config.token;

            radio_rl_url.Checked = config.repository_location == GitHubConfigData.RepositoryLocation.url;
            textBox_url.Text = config.url;

            radio_rl_git.Checked = config.repository_location == GitHubConfigData.RepositoryLocation.git;
            textBox_git.Text = config.git_command;

            checkBox_show_last_comment.Checked = config.show_last_comment;

            // Syncs the enabled states with the loaded values, whichever CheckedChanged events
            // fired above.
            UpdateGUI();
        }

        /// <summary>
        /// Each text box is enabled only while its radio is selected, and the Default button
        /// follows the git command box.
        /// </summary>
        void UpdateGUI()
        {
            textBox_token.Enabled = radio_at_token.Checked;
            textBox_url.Enabled = radio_rl_url.Checked;
            textBox_git.Enabled = button_git_default.Enabled = radio_rl_git.Checked;
        }

        private void radio_CheckedChanged(object sender, EventArgs e)
        {
            UpdateGUI();
        }

        private void button_git_default_Click(object sender, EventArgs e)
        {
            textBox_git.Text = GitHubConfigData.git_command_default;

            UpdateGUI();
        }

        private void button_cancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void button_ok_Click(object sender, EventArgs e)
        {
            // This is set before Close so that ShowDialog returns OK to Show.
            DialogResult = DialogResult.OK;

            // If neither radio is checked, authentication_type keeps its previous value.
            if ( radio_at_unauthenticated.Checked )
            {
                config.authentication_type = GitHubConfigData.AuthenticationType.unauthenticated;
            }
            else if ( radio_at_token.Checked )
            {
                config.authentication_type = GitHubConfigData.AuthenticationType.token;
            }
            // The token is saved even when unauthenticated is chosen, so it is kept if the user
            // later switches back.
            config.token = textBox_token.Text;

            config.url = textBox_url.Text;
            if ( radio_rl_url.Checked )
            {
                config.repository_location = GitHubConfigData.RepositoryLocation.url;

                config.url = textBox_url.Text;
                if (-1 == config.url.IndexOf("://"))
                {
                    config.url = "https://" + config.url;
                }
            }
            else if (radio_rl_git.Checked)
            {
                config.repository_location = GitHubConfigData.RepositoryLocation.git;
            }
            config.git_command = textBox_git.Text;

            config.show_last_comment = checkBox_show_last_comment.Checked;

            Close();
        }
    }
}
