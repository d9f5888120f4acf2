namespace NormeVio.Common.Views
{
    /// <summary>
    /// States of the public-link window, as UpdatePublicLinkStatus passes them: 2 when the link is
    /// made and copied, 3 when a screenshot went to the clipboard; -1 is an error.
    /// </summary>
    public enum TypeStatePublicLink
    {
        Copy = 0,
        SaveAs = 1,
        Ready = 2,
        SaveScreenshot = 3,
        Close = 4
    }
}
