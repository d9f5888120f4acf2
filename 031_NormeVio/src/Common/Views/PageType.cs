namespace NormeVio.Common.Views
{
    /// <summary>
    /// Pages of the setup wizard, in their order: Back and Next step through the values.
    /// </summary>
    public enum PageType
    {
        Welcome = 0,
        SetDownloadDir = 1,
        SynchronizedFolder = 2
    }

    /// <summary>
    /// Size and buttons of one wizard page.
    /// </summary>
    public class PageParams
    {
        public int Width;
        public int Height;
        public string NextButton;
        public bool IsBackButtonVisible;
        public bool IsLastPage;
    }
}
