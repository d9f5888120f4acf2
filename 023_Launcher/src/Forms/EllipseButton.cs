using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Launcher.Forms
{
    /// <summary>
    /// Flat button with rounded ends. The corners outside the rounding are painted in OuterColor,
    /// the colour of what lies behind the button. The face takes FlatAppearance's hover and press
    /// colours, where they are not Transparent, and its border colour.
    /// </summary>
    public class EllipseButton : Button
    {
        private bool _Hovered;
        private bool _Pressed;

        /// <summary>
        /// Radius of the rounded corners in pixels; half the height or more gives round ends.
        /// </summary>
        public int BorderRadius { get; set; }

        public Color OuterColor { get; set; }

        public EllipseButton()
        {
            FlatStyle = FlatStyle.Flat;
            OuterColor = Color.Transparent;
        }

        public EllipseButton(Color foreColor, Color backColor) : this()
        {
            ForeColor = foreColor;
            BackColor = backColor;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _Hovered = true;
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _Hovered = false;
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            _Pressed = true;
            base.OnMouseDown(mevent);
        }

        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            _Pressed = false;
            base.OnMouseUp(mevent);
        }

        protected override bool ShowFocusCues
        {
            get
            {
                return false;
            }
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            Graphics g = pevent.Graphics;
            Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);

            if (OuterColor.A != 0)
            {
                using (var brush = new SolidBrush(OuterColor))
                {
                    g.FillRectangle(brush, ClientRectangle);
                }
            }

            Color face = BackColor;
            if (_Pressed && FlatAppearance.MouseDownBackColor.A != 0)
            {
                face = FlatAppearance.MouseDownBackColor;
            }
            else if (_Hovered && FlatAppearance.MouseOverBackColor.A != 0)
            {
                face = FlatAppearance.MouseOverBackColor;
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = _RoundedRectangle(bounds, Math.Min(BorderRadius, Math.Min(Width, Height) / 2)))
            {
                using (var brush = new SolidBrush(face))
                {
                    g.FillPath(brush, path);
                }
                if (FlatAppearance.BorderColor.A != 0)
                {
                    using (var pen = new Pen(FlatAppearance.BorderColor))
                    {
                        g.DrawPath(pen, path);
                    }
                }
            }

            TextRenderer.DrawText(g, Text, Font, bounds, Enabled ? ForeColor : SystemColors.GrayText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        private static GraphicsPath _RoundedRectangle(Rectangle r, int radius)
        {
            var path = new GraphicsPath();
            if (radius <= 0)
            {
                path.AddRectangle(r);
                return path;
            }

            int d = radius * 2;
            path.AddArc(r.Left, r.Top, d, d, 180, 90);
            path.AddArc(r.Right - d, r.Top, d, d, 270, 90);
            path.AddArc(r.Right - d, r.Bottom - d, d, d, 0, 90);
            path.AddArc(r.Left, r.Bottom - d, d, d, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
