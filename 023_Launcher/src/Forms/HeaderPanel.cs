using System;
using System.Drawing;
using System.Windows.Forms;

namespace Launcher.Forms
{
    /// <summary>
    /// Header of the borderless windows: the caption on the left with the work status picture
    /// after it, and the close button on the right. Forms add their own buttons to it.
    /// </summary>
    public class HeaderPanel : Panel
    {
        public event EventHandler CaptionTextClicked;
        public event EventHandler CloseButtonClicked;

        public string CaptionText
        {
            get { return captionLabel.Text; }
            set { captionLabel.Text = value; }
        }

        public HeaderPanel()
        {
            InitializeComponent();
        }

        public void SetCaptionLabelAutoSize(bool autoSize)
        {
            captionLabel.AutoSize = autoSize;
        }

        /// <summary>
        /// Only takes effect while the label is not auto-sized; a longer caption ends in an
        /// ellipsis.
        /// </summary>
        public void SetCaptionLabelWidth(int width)
        {
            captionLabel.Width = width;
        }

        public Font GetCaptionLabelFont()
        {
            return captionLabel.Font;
        }

        /// <summary>
        /// Acts as a press of the close button, so the form decides what closing means.
        /// </summary>
        public void Close()
        {
            if (CloseButtonClicked != null)
            {
                CloseButtonClicked(this, EventArgs.Empty);
            }
        }

        private void captionLabel_Click(object sender, EventArgs e)
        {
            if (CaptionTextClicked != null)
            {
                CaptionTextClicked(this, EventArgs.Empty);
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        // The status picture follows the caption, whatever its width.
        private void captionLabel_SizeChanged(object sender, EventArgs e)
        {
            pictureBox.Left = captionLabel.Right + 6;
        }

        #region Windows.Forms
        private System.ComponentModel.IContainer components = null;
        private Label captionLabel;
        private CloseButton closeButton;
        public PictureBox pictureBox;
        public ToolTip toolTipForWorkplacePicture;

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
            this.components = new System.ComponentModel.Container();
            this.captionLabel = new Label();
            this.closeButton = new CloseButton();
            this.pictureBox = new PictureBox();
            this.toolTipForWorkplacePicture = new ToolTip(this.components);
            this.SuspendLayout();
            // 
            // captionLabel
            // 
            this.captionLabel.AutoEllipsis = true;
            this.captionLabel.Font = new Font("Tahoma", 12F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
            this.captionLabel.ForeColor = Color.White;
            this.captionLabel.Location = new Point(10, 10);
            this.captionLabel.Name = "captionLabel";
            this.captionLabel.Size = new Size(200, 20);
            this.captionLabel.TextAlign = ContentAlignment.MiddleLeft;
            this.captionLabel.Click += new EventHandler(this.captionLabel_Click);
            this.captionLabel.SizeChanged += new EventHandler(this.captionLabel_SizeChanged);
            // 
            // pictureBox
            // 
            this.pictureBox.Location = new Point(216, 12);
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.Size = new Size(16, 16);
            this.pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            this.pictureBox.Visible = false;
            // 
            // closeButton
            // 
            this.closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.closeButton.Location = new Point(334, 8);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new Size(30, 24);
            this.closeButton.TabStop = false;
            this.closeButton.Click += new EventHandler(this.closeButton_Click);
            // 
            // HeaderPanel
            // 
            this.Controls.Add(this.captionLabel);
            this.Controls.Add(this.pictureBox);
            this.Controls.Add(this.closeButton);
            this.Size = new Size(364, 40);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
