namespace NormeVio.Common
{
    public interface IView
    {
        void Show();

        void Close();
    }

    /// <summary>
    /// Opens the sync folder of an account.
    /// </summary>
    public interface ISyncFolderView : IView
    {
        string SyncFolder { set; }
    }
}
