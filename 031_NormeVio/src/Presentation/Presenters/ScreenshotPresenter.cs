using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using NormeVio.Common.Views;
using NormeVio.Presentation.Common;
using NormeVio.Screenshot;

namespace NormeVio.Presentation.Presenters
{
    /// <summary>
    /// Takes a screenshot of the type given as the first parameter (a ScreenTypes value) and
    /// passes it to the screenshot window: the whole screen, the active window, or an area that
    /// the user selects on the window over the captured screen.
    /// </summary>
    public class ScreenshotPresenter : IPresenter<List<object>>
    {
        private readonly IScreenshotView _view;

        /// <summary>
        /// The screen as it was when the screenshot was asked for, and where it lies.
        /// </summary>
        private Bitmap _screen;
        private Rectangle _screenBounds;

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        public ScreenshotPresenter(IApplicationController controller, IScreenshotView view)
        {
            _view = view;
            _view.ScreenshotArea += View_ScreenshotArea;
        }

        public void Run(List<object> parameters)
        {
            var type = (ScreenTypes)Convert.ToInt32(parameters[0]);
            _screenBounds = SystemInformation.VirtualScreen;
            _screen = Capture(_screenBounds);
            string background = ToBase64(_screen);

            if (type == ScreenTypes.AreaScreen)
            {
                _view.Show();
                _view.SetScreenshotParams((int)type, _screenBounds.Width, _screenBounds.Height, _screenBounds.Left, _screenBounds.Top);
                return;
            }

            string image = background;
            if (type == ScreenTypes.ActiveWindows)
            {
                Rectangle window = GetActiveWindowBounds();
                if (!window.IsEmpty)
                    image = ToBase64(Crop(window));
            }
            _view.SetScreenshotBase64(image, background);
            _view.Show();
            _view.SetScreenshotParams((int)type, _screenBounds.Width, _screenBounds.Height, _screenBounds.Left, _screenBounds.Top);
        }

        private void View_ScreenshotArea(object begin, object end)
        {
            Point first = (Point)begin;
            Point second = (Point)end;
            var area = Rectangle.FromLTRB(Math.Min(first.X, second.X), Math.Min(first.Y, second.Y),
                                          Math.Max(first.X, second.X), Math.Max(first.Y, second.Y));
            _view.SetScreenshotBase64(ToBase64(Crop(area)), ToBase64(_screen));
        }

        private static Bitmap Capture(Rectangle bounds)
        {
            var bitmap = new Bitmap(bounds.Width, bounds.Height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            }
            return bitmap;
        }

        /// <summary>
        /// The part of the captured screen inside the screen rectangle.
        /// </summary>
        private Bitmap Crop(Rectangle area)
        {
            area.Intersect(_screenBounds);
            area.Offset(-_screenBounds.Left, -_screenBounds.Top);
            if (area.Width <= 0 || area.Height <= 0)
                return _screen;
            return _screen.Clone(area, _screen.PixelFormat);
        }

        /// <summary>
        /// The bounds of the foreground window; empty where the system cannot tell them.
        /// </summary>
        private static Rectangle GetActiveWindowBounds()
        {
            try
            {
                RECT rect;
                if (GetWindowRect(GetForegroundWindow(), out rect))
                    return Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
            }
            catch (Exception)
            {
            }
            return Rectangle.Empty;
        }

        private static string ToBase64(Image image)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }
}
