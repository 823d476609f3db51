namespace GitHubPlugin
{
    partial class GitHubConfigDlg
    {
        /// <summary>
        ///  Erforderliche Designervariable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Verwendete Ressourcen bereinigen.
        /// </summary>
        /// <param name="disposing">True, wenn verwaltete Ressourcen gelöscht werden sollen; andernfalls False.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        ///  Erforderliche Methode für die Designerunterstützung.
        ///  Der Inhalt der Methode darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GitHubConfigDlg));
            this.radio_at_unauthenticated = new System.Windows.Forms.RadioButton();
            this.radio_at_token = new System.Windows.Forms.RadioButton();
            this.textBox_token = new System.Windows.Forms.TextBox();
            this.gbAuthType = new System.Windows.Forms.GroupBox();
            this.tableAuthType = new System.Windows.Forms.TableLayoutPanel();
            this.gbReposLoc = new System.Windows.Forms.GroupBox();
            this.tableReposLoc = new System.Windows.Forms.TableLayoutPanel();
            this.radio_rl_url = new System.Windows.Forms.RadioButton();
            this.radio_rl_git = new System.Windows.Forms.RadioButton();
            this.textBox_url = new System.Windows.Forms.TextBox();
            this.textBox_git = new System.Windows.Forms.TextBox();
            this.button_git_default = new System.Windows.Forms.Button();
            this.checkBox_show_last_comment = new System.Windows.Forms.CheckBox();
            this.button_ok = new System.Windows.Forms.Button();
            this.button_cancel = new System.Windows.Forms.Button();
            this.tableMain = new System.Windows.Forms.TableLayoutPanel();
            this.panelOKCancel = new System.Windows.Forms.Panel();
            this.gbAuthType.SuspendLayout();
            this.tableAuthType.SuspendLayout();
            this.gbReposLoc.SuspendLayout();
            this.tableReposLoc.SuspendLayout();
            this.tableMain.SuspendLayout();
            this.panelOKCancel.SuspendLayout();
            this.SuspendLayout();
            // 
            // radio_at_unauthenticated
            // 
            this.radio_at_unauthenticated.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right))));
            this.radio_at_unauthenticated.AutoSize = true;
            this.tableAuthType.SetColumnSpan(this.radio_at_unauthenticated, 2);
            this.radio_at_unauthenticated.Location = new System.Drawing.Point(2, 5);
            this.radio_at_unauthenticated.Margin = new System.Windows.Forms.Padding(2);
            this.radio_at_unauthenticated.Name = "radio_at_unauthenticated";
            this.radio_at_unauthenticated.Size = new System.Drawing.Size(492, 17);
            this.radio_at_unauthenticated.TabIndex = 0;
            this.radio_at_unauthenticated.TabStop = true;
            this.radio_at_unauthenticated.Text = "Un&authenticated";
            this.radio_at_unauthenticated.UseVisualStyleBackColor = true;
            this.radio_at_unauthenticated.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
            // 
            // radio_at_token
            // 
            this.radio_at_token.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right))));
            this.radio_at_token.AutoSize = true;
            this.radio_at_token.Location = new System.Drawing.Point(2, 32);
            this.radio_at_token.Margin = new System.Windows.Forms.Padding(2);
            this.radio_at_token.Name = "radio_at_token";
            this.radio_at_token.Size = new System.Drawing.Size(76, 17);
            this.radio_at_token.TabIndex = 2;
            this.radio_at_token.TabStop = true;
            this.radio_at_token.Text = "&Token:";
            this.radio_at_token.UseVisualStyleBackColor = true;
            this.radio_at_token.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
            // 
            // textBox_token
            // 
            this.textBox_token.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right))));
            this.textBox_token.Location = new System.Drawing.Point(82, 30);
            this.textBox_token.Margin = new System.Windows.Forms.Padding(2);
            this.textBox_token.Name = "textBox_token";
            this.textBox_token.Size = new System.Drawing.Size(412, 20);
            this.textBox_token.TabIndex = 6;
            // 
            // gbAuthType
            // 
            this.gbAuthType.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.gbAuthType.Controls.Add(this.tableAuthType);
            this.gbAuthType.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gbAuthType.Location = new System.Drawing.Point(2, 2);
            this.gbAuthType.Margin = new System.Windows.Forms.Padding(2);
            this.gbAuthType.Name = "gbAuthType";
            this.gbAuthType.Padding = new System.Windows.Forms.Padding(5, 2, 2, 2);
            this.gbAuthType.Size = new System.Drawing.Size(503, 71);
            this.gbAuthType.TabIndex = 0;
            this.gbAuthType.TabStop = false;
            this.gbAuthType.Text = "Authentication Type";
            // 
            // tableAuthType
            // 
            this.tableAuthType.AutoSize = true;
            this.tableAuthType.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.tableAuthType.ColumnCount = 2;
            this.tableAuthType.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 80F));
            this.tableAuthType.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableAuthType.Controls.Add(this.radio_at_unauthenticated, 0, 0);
            this.tableAuthType.Controls.Add(this.radio_at_token, 0, 1);
            this.tableAuthType.Controls.Add(this.textBox_token, 1, 1);
            this.tableAuthType.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableAuthType.Location = new System.Drawing.Point(5, 15);
            this.tableAuthType.Name = "tableAuthType";
            this.tableAuthType.RowCount = 2;
            this.tableAuthType.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableAuthType.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableAuthType.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableAuthType.Size = new System.Drawing.Size(496, 54);
            this.tableAuthType.TabIndex = 0;
            // 
            // gbReposLoc
            // 
            this.gbReposLoc.Controls.Add(this.tableReposLoc);
            this.gbReposLoc.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gbReposLoc.Location = new System.Drawing.Point(2, 77);
            this.gbReposLoc.Margin = new System.Windows.Forms.Padding(2);
            this.gbReposLoc.Name = "gbReposLoc";
            this.gbReposLoc.Padding = new System.Windows.Forms.Padding(5, 2, 2, 2);
            this.gbReposLoc.Size = new System.Drawing.Size(503, 71);
            this.gbReposLoc.TabIndex = 1;
            this.gbReposLoc.TabStop = false;
            this.gbReposLoc.Text = "Repository Location";
            // 
            // tableReposLoc
            // 
            this.tableReposLoc.ColumnCount = 4;
            this.tableReposLoc.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 80F));
            this.tableReposLoc.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 76F));
            this.tableReposLoc.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableReposLoc.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            this.tableReposLoc.Controls.Add(this.radio_rl_url, 0, 0);
            this.tableReposLoc.Controls.Add(this.radio_rl_git, 0, 1);
            this.tableReposLoc.Controls.Add(this.textBox_url, 1, 0);
            this.tableReposLoc.Controls.Add(this.textBox_git, 2, 1);
            this.tableReposLoc.Controls.Add(this.button_git_default, 3, 1);
            this.tableReposLoc.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableReposLoc.Location = new System.Drawing.Point(5, 15);
            this.tableReposLoc.Name = "tableReposLoc";
            this.tableReposLoc.RowCount = 2;
            this.tableReposLoc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableReposLoc.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableReposLoc.Size = new System.Drawing.Size(496, 54);
            this.tableReposLoc.TabIndex = 0;
            // 
            // radio_rl_url
            // 
            this.radio_rl_url.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.radio_rl_url.AutoSize = true;
            this.radio_rl_url.Location = new System.Drawing.Point(2, 5);
            this.radio_rl_url.Margin = new System.Windows.Forms.Padding(2);
            this.radio_rl_url.Name = "radio_rl_url";
            this.radio_rl_url.Size = new System.Drawing.Size(41, 17);
            this.radio_rl_url.TabIndex = 0;
            this.radio_rl_url.TabStop = true;
            this.radio_rl_url.Text = "&Url:";
            this.radio_rl_url.UseVisualStyleBackColor = true;
            this.radio_rl_url.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
            // 
            // radio_rl_git
            // 
            this.radio_rl_git.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.radio_rl_git.AutoSize = true;
            this.tableReposLoc.SetColumnSpan(this.radio_rl_git, 2);
            this.radio_rl_git.Location = new System.Drawing.Point(2, 32);
            this.radio_rl_git.Margin = new System.Windows.Forms.Padding(2);
            this.radio_rl_git.Name = "radio_rl_git";
            this.radio_rl_git.Size = new System.Drawing.Size(149, 17);
            this.radio_rl_git.TabIndex = 1;
            this.radio_rl_git.TabStop = true;
            this.radio_rl_git.Text = "Try to obtain from &solution:";
            this.radio_rl_git.UseVisualStyleBackColor = true;
            this.radio_rl_git.CheckedChanged += new System.EventHandler(this.radio_CheckedChanged);
            // 
            // textBox_url
            // 
            this.textBox_url.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right))));
            this.tableReposLoc.SetColumnSpan(this.textBox_url, 3);
            this.textBox_url.Location = new System.Drawing.Point(82, 3);
            this.textBox_url.Margin = new System.Windows.Forms.Padding(2);
            this.textBox_url.Name = "textBox_url";
            this.textBox_url.Size = new System.Drawing.Size(412, 20);
            this.textBox_url.TabIndex = 2;
            // 
            // textBox_git
            // 
            this.textBox_git.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right))));
            this.textBox_git.Location = new System.Drawing.Point(158, 30);
            this.textBox_git.Margin = new System.Windows.Forms.Padding(2);
            this.textBox_git.Name = "textBox_git";
            this.textBox_git.Size = new System.Drawing.Size(277, 20);
            this.textBox_git.TabIndex = 3;
            // 
            // button_git_default
            // 
            this.button_git_default.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right))));
            this.button_git_default.Location = new System.Drawing.Point(439, 29);
            this.button_git_default.Margin = new System.Windows.Forms.Padding(2, 1, 1, 1);
            this.button_git_default.Name = "button_git_default";
            this.button_git_default.Size = new System.Drawing.Size(56, 22);
            this.button_git_default.TabIndex = 4;
            this.button_git_default.Text = "&Default";
            this.button_git_default.UseVisualStyleBackColor = true;
            this.button_git_default.Click += new System.EventHandler(this.button_git_default_Click);
            // 
            // checkBox_show_last_comment
            // 
            this.checkBox_show_last_comment.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.checkBox_show_last_comment.AutoSize = true;
            this.checkBox_show_last_comment.Location = new System.Drawing.Point(9, 152);
            this.checkBox_show_last_comment.Margin = new System.Windows.Forms.Padding(9, 2, 2, 2);
            this.checkBox_show_last_comment.Name = "checkBox_show_last_comment";
            this.checkBox_show_last_comment.Size = new System.Drawing.Size(350, 17);
            this.checkBox_show_last_comment.TabIndex = 2;
            this.checkBox_show_last_comment.Text = "Show most recent &comment from GitHub issue in Source Links tooltip";
            this.checkBox_show_last_comment.UseVisualStyleBackColor = true;
            // 
            // button_ok
            // 
            this.button_ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button_ok.Location = new System.Drawing.Point(317, 4);
            this.button_ok.Margin = new System.Windows.Forms.Padding(2);
            this.button_ok.Name = "button_ok";
            this.button_ok.Size = new System.Drawing.Size(90, 27);
            this.button_ok.TabIndex = 0;
            this.button_ok.Text = "OK";
            this.button_ok.UseVisualStyleBackColor = true;
            this.button_ok.Click += new System.EventHandler(this.button_ok_Click);
            // 
            // button_cancel
            // 
            this.button_cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button_cancel.Location = new System.Drawing.Point(412, 4);
            this.button_cancel.Margin = new System.Windows.Forms.Padding(5, 2, 2, 2);
            this.button_cancel.Name = "button_cancel";
            this.button_cancel.Size = new System.Drawing.Size(90, 27);
            this.button_cancel.TabIndex = 1;
            this.button_cancel.Text = "Cancel";
            this.button_cancel.UseVisualStyleBackColor = true;
            this.button_cancel.Click += new System.EventHandler(this.button_cancel_Click);
            // 
            // tableMain
            // 
            this.tableMain.ColumnCount = 1;
            this.tableMain.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableMain.Controls.Add(this.gbAuthType, 0, 0);
            this.tableMain.Controls.Add(this.gbReposLoc, 0, 1);
            this.tableMain.Controls.Add(this.checkBox_show_last_comment, 0, 2);
            this.tableMain.Controls.Add(this.panelOKCancel, 0, 3);
            this.tableMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableMain.Location = new System.Drawing.Point(3, 3);
            this.tableMain.Name = "tableMain";
            this.tableMain.RowCount = 4;
            this.tableMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableMain.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableMain.Size = new System.Drawing.Size(507, 218);
            this.tableMain.TabIndex = 0;
            // 
            // panelOKCancel
            // 
            this.panelOKCancel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelOKCancel.Controls.Add(this.button_ok);
            this.panelOKCancel.Controls.Add(this.button_cancel);
            this.panelOKCancel.Location = new System.Drawing.Point(0, 183);
            this.panelOKCancel.Margin = new System.Windows.Forms.Padding(0);
            this.panelOKCancel.Name = "panelOKCancel";
            this.panelOKCancel.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            this.panelOKCancel.Size = new System.Drawing.Size(507, 35);
            this.panelOKCancel.TabIndex = 3;
            // 
            // GitHubConfigDlg
            // 
            this.AcceptButton = this.button_ok;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.button_cancel;
            this.ClientSize = new System.Drawing.Size(513, 224);
            this.Controls.Add(this.tableMain);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(392, 251);
            this.Name = "GitHubConfigDlg";
            this.Padding = new System.Windows.Forms.Padding(3);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "GitHub Plugin Configuration";
            this.gbAuthType.ResumeLayout(false);
            this.gbAuthType.PerformLayout();
            this.tableAuthType.ResumeLayout(false);
            this.tableAuthType.PerformLayout();
            this.gbReposLoc.ResumeLayout(false);
            this.tableReposLoc.ResumeLayout(false);
            this.tableReposLoc.PerformLayout();
            this.tableMain.ResumeLayout(false);
            this.tableMain.PerformLayout();
            this.panelOKCancel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion
        private System.Windows.Forms.RadioButton radio_at_unauthenticated;
        private System.Windows.Forms.RadioButton radio_at_token;
        private System.Windows.Forms.TextBox textBox_token;
        private System.Windows.Forms.GroupBox gbAuthType;
        private System.Windows.Forms.GroupBox gbReposLoc;
        private System.Windows.Forms.RadioButton radio_rl_url;
        private System.Windows.Forms.RadioButton radio_rl_git;
        private System.Windows.Forms.TextBox textBox_git;
        private System.Windows.Forms.TextBox textBox_url;
        private System.Windows.Forms.Button button_git_default;
        private System.Windows.Forms.CheckBox checkBox_show_last_comment;
        private System.Windows.Forms.Button button_ok;
        private System.Windows.Forms.Button button_cancel;
        private System.Windows.Forms.TableLayoutPanel tableAuthType;
        private System.Windows.Forms.TableLayoutPanel tableReposLoc;
        private System.Windows.Forms.TableLayoutPanel tableMain;
        private System.Windows.Forms.Panel panelOKCancel;
    }
}
