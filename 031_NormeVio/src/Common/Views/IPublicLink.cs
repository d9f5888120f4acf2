namespace NormeVio.Common.Views
{
    /// <summary>
    /// The window that follows the making of a public link to a file or folder.
    /// </summary>
    public interface IPublicLink : IView
    {
        void SetGuid(string guid);

        void SetFileName(string fileName, bool isFolder);
    }
}
