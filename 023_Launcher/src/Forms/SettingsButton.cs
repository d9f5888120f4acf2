/*
 * A flat, borderless 24x24 button that shows one of two 20x20 images from its resource file: image
 * 0 normally and image 1 while the mouse is over it. A hand cursor is shown during hover. Focus
 * rectangles are suppressed, and the hover and pressed backgrounds are transparent, so only the
 * image changes.
 */
using System.Windows.Forms;
using System.Drawing;
using System;

namespace Launcher.Forms
{
    public class SettingsButton : Button
    {
        public SettingsButton() : base()
        {
            InitializeComponent();
            System.ComponentModel.ComponentResourceManager resources =
                new System.ComponentModel.ComponentResourceManager(typeof(SettingsButton));
            ImageList = new ImageList();
            ImageList.ImageSize = new Size(20, 20);
            ImageList.ColorDepth = ColorDepth.Depth32Bit;
            // The order of these two images fixes the indexes used by the mouse handlers.
            ImageList.Images.Add((System.Drawing.Image)resources.GetObject("Settings"));
            ImageList.Images.Add((System.Drawing.Image)resources.GetObject("SettingsHovered"));
            ImageIndex = 0;
        }

        private void SettingsButton_MouseEnter(object sender, EventArgs e)
        {
            ImageIndex = 1;
            Cursor = Cursors.Hand;
        }

        private void SettingsButton_MouseLeave(object sender, EventArgs e)
        {
            ImageIndex = 0;
            Cursor = Cursors.Default;
        }

        protected override bool ShowFocusCues
        {
            get
            {
                return false;
            }
        }

        #region Windows.Forms
        private System.ComponentModel.IContainer components = null;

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
            this.SuspendLayout();
            this.FlatAppearance.BorderSize = 0;
            this.FlatAppearance.MouseDownBackColor = Color.Transparent;
            this.FlatAppearance.MouseOverBackColor = Color.Transparent;
            this.FlatStyle = FlatStyle.Flat;
            this.Size = new Size(24, 24);
            this.MouseEnter += new EventHandler(SettingsButton_MouseEnter);
            this.MouseLeave += new EventHandler(SettingsButton_MouseLeave);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
