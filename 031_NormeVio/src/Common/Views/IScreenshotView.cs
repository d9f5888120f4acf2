namespace NormeVio.Common.Views
{
    /// <summary>
    /// The screenshot window: it shows the capture, lets the user select an area and hands the
    /// result to its page.
    /// </summary>
    public interface IScreenshotView : IView
    {
        /// <summary>
        /// The user selected an area: its two corners as screen Points.
        /// </summary>
        event Action<object, object> ScreenshotArea;

        /// <summary>
        /// The captured image and the screen behind it, as base64 PNG.
        /// </summary>
        void SetScreenshotBase64(string base64, string base64Background);

        /// <summary>
        /// type is a ScreenTypes value: FullScreen and ActiveWindows show the capture, AreaScreen
        /// lays the selection overlay over the given bounds.
        /// </summary>
        void SetScreenshotParams(int type, int width, int height, int left, int top);
    }
}
