using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Lib;

namespace Launcher.Forms
{
    /// <summary>
    /// Warning shown when the launcher cannot start: the message, a link to help and what the
    /// buttons do. ShowDialog gives Retry or Cancel; closing the window counts as Cancel.
    /// </summary>
    public class LauncherStartFailMessage : Form
    {
        private readonly string _Uri;

        public LauncherStartFailMessage(string message, string linkText, string uri, string decision)
        {
            InitializeComponent();
            _Uri = uri;
            Text = Application.ProductName;
            messageLabel.Text = message;
            linkLabel.Text = linkText;
            decisionLabel.Text = decision;
        }

        private void linkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start(_Uri);
            }
            catch (Exception ex)
            {
                Log.WriteError("Не удалось открыть ссылку " + _Uri + ": " + ex);
            }
        }

        #region Windows.Forms
        private System.ComponentModel.IContainer components = null;
        private Label messageLabel;
        private LinkLabel linkLabel;
        private Label decisionLabel;
        private Button retryButton;
        private Button cancelButton;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.messageLabel = new Label();
            this.linkLabel = new LinkLabel();
            this.decisionLabel = new Label();
            this.retryButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // messageLabel
            // 
            this.messageLabel.Location = new Point(12, 12);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new Size(416, 90);
            // 
            // linkLabel
            // 
            this.linkLabel.AutoSize = true;
            this.linkLabel.Location = new Point(12, 104);
            this.linkLabel.Name = "linkLabel";
            this.linkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel_LinkClicked);
            // 
            // decisionLabel
            // 
            this.decisionLabel.Location = new Point(12, 130);
            this.decisionLabel.Name = "decisionLabel";
            this.decisionLabel.Size = new Size(416, 32);
            // 
            // retryButton
            // 
            this.retryButton.DialogResult = DialogResult.Retry;
            this.retryButton.Location = new Point(272, 170);
            this.retryButton.Name = "retryButton";
            this.retryButton.Size = new Size(75, 23);
            this.retryButton.TabIndex = 0;
            this.retryButton.Text = "Повтор";
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(353, 170);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Отмена";
            // 
            // LauncherStartFailMessage
            // 
            this.AcceptButton = this.retryButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(440, 205);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.linkLabel);
            this.Controls.Add(this.decisionLabel);
            this.Controls.Add(this.retryButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LauncherStartFailMessage";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
