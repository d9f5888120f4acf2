using Launcher.Utilities;
using Lib;

namespace Launcher.Forms
{
  partial class FormSettings
  {
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
      this.saveButton = new EllipseButton();
      this.headerPanel.SuspendLayout();
      this.SuspendLayout();
      //
      // headerPanel
      //
      this.headerPanel.Controls.Add(this.saveButton);
      this.headerPanel.Size = new System.Drawing.Size(682, 40);
      //
      // saveButton
      //
      this.saveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.saveButton.AutoEllipsis = true;
      this.saveButton.BackColor = System.Drawing.Color.White;
      this.saveButton.BorderRadius = 20;
      this.saveButton.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(255, 112, 51);
      this.saveButton.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
      this.saveButton.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(253, 236, 217);
      this.saveButton.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
      this.saveButton.Location = new System.Drawing.Point(558, 8);
      this.saveButton.Name = "saveButton";
      this.saveButton.OuterColor = System.Drawing.Color.FromArgb(7, 54, 82);
      this.saveButton.Size = new System.Drawing.Size(90, 24);
      this.saveButton.TabIndex = 1;
      this.saveButton.TabStop = false;
      this.saveButton.Text = "Сохранить";
      this.saveButton.UseVisualStyleBackColor = false;
      this.saveButton.Click += new System.EventHandler(this.saveButton_Click);
      //
      // FormSettings
      //
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(770, 550);
      this.MinimumSize = new System.Drawing.Size(770, 550);
      this.Name = "FormSettings";
      this.ShowInTaskbar = true;
      this.headerPanel.ResumeLayout(false);
      this.headerPanel.PerformLayout();
      this.ResumeLayout(false);
    }

    #endregion

    private EllipseButton saveButton;
  }
}
