using System;
using System.Drawing;
using System.Windows.Forms;

namespace Launcher.Forms
{
    /// <summary>
    /// Asked when an update is ready but requests are still running: try again, install now and
    /// break them off, or install later. Closing the window means later.
    /// </summary>
    public class FormInstallUpdateLater : Form
    {
        public enum ResultType
        {
            InstallLater,
            TryInstall,
            ForceInstall
        }

        public ResultType Result { get; private set; }

        public FormInstallUpdateLater()
        {
            InitializeComponent();
            Result = ResultType.InstallLater;
            Text = Application.ProductName;
            messageLabel.Text = String.Format(
                "Готово обновление {0}, но выполняются операции, которые оно прервёт. " +
                "Повторите попытку, когда они завершатся, установите обновление сейчас или отложите установку.",
                Application.ProductName);
        }

        private void tryButton_Click(object sender, EventArgs e)
        {
            Result = ResultType.TryInstall;
            Close();
        }

        private void forceButton_Click(object sender, EventArgs e)
        {
            Result = ResultType.ForceInstall;
            Close();
        }

        private void laterButton_Click(object sender, EventArgs e)
        {
            Result = ResultType.InstallLater;
            Close();
        }

        #region Windows.Forms
        private System.ComponentModel.IContainer components = null;
        private Label messageLabel;
        private Button tryButton;
        private Button forceButton;
        private Button laterButton;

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
            this.tryButton = new Button();
            this.forceButton = new Button();
            this.laterButton = new Button();
            this.SuspendLayout();
            // 
            // messageLabel
            // 
            this.messageLabel.Location = new Point(12, 12);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new Size(416, 60);
            // 
            // tryButton
            // 
            this.tryButton.Location = new Point(12, 84);
            this.tryButton.Name = "tryButton";
            this.tryButton.Size = new Size(130, 23);
            this.tryButton.TabIndex = 0;
            this.tryButton.Text = "Повторить";
            this.tryButton.Click += new EventHandler(this.tryButton_Click);
            // 
            // forceButton
            // 
            this.forceButton.Location = new Point(155, 84);
            this.forceButton.Name = "forceButton";
            this.forceButton.Size = new Size(130, 23);
            this.forceButton.TabIndex = 1;
            this.forceButton.Text = "Установить сейчас";
            this.forceButton.Click += new EventHandler(this.forceButton_Click);
            // 
            // laterButton
            // 
            this.laterButton.Location = new Point(298, 84);
            this.laterButton.Name = "laterButton";
            this.laterButton.Size = new Size(130, 23);
            this.laterButton.TabIndex = 2;
            this.laterButton.Text = "Позже";
            this.laterButton.Click += new EventHandler(this.laterButton_Click);
            // 
            // FormInstallUpdateLater
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.laterButton;
            this.ClientSize = new Size(440, 119);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.tryButton);
            this.Controls.Add(this.forceButton);
            this.Controls.Add(this.laterButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormInstallUpdateLater";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ResumeLayout(false);
        }
        #endregion
    }
}
