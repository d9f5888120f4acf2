/*
 * Flat, borderless button that shows one of two resource images. It switches to the second image
 * on hover and back to the first on leave, shows a hand cursor while hovered and draws no focus
 * rectangle.
 */
namespace Launcher.Forms {
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;

    public class CloseButton : Button {
        private IContainer components;

        public CloseButton() {
            this.InitializeComponent();
            var resources = new ComponentResourceManager(typeof(CloseButton));
            this.ImageList = new ImageList();
            this.ImageList.ImageSize = new System.Drawing.Size(30, 24);
            this.ImageList.ColorDepth = ColorDepth.Depth32Bit;
            // Order matters: index 0 is the normal image and index 1 the hovered one, as the mouse
            // handlers expect.
            this.ImageList.Images.Add((System.Drawing.Image)resources.GetObject("Close"));
            this.ImageList.Images.Add((System.Drawing.Image)resources.GetObject("CloseHovered"));
            this.ImageIndex = 0;
        }
        private void closeButton_MouseEnter(object sender, EventArgs e) {
            this.ImageIndex = 1;
            Cursor = Cursors.Hand;
        }

        private void closeButton_MouseLeave(object sender, EventArgs e) {
            this.ImageIndex = 0;
            Cursor = Cursors.Default;
        }

        protected override bool ShowFocusCues {
            get {
                return false; // убираем пунктирную рамку фокуса
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The transparent hover and press colours stop the flat button from painting a highlight
        /// over its image.
        /// </summary>
        private void InitializeComponent() {
            this.SuspendLayout();

            this.FlatAppearance.BorderSize = 0;
            this.FlatAppearance.MouseDownBackColor = System.Drawing.Color.Transparent;
            this.FlatAppearance.MouseOverBackColor = System.Drawing.Color.Transparent;
            this.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.MouseEnter += new System.EventHandler(this.closeButton_MouseEnter);
            this.MouseLeave += new System.EventHandler(this.closeButton_MouseLeave);

            this.ResumeLayout(false);
        }
    }
}
