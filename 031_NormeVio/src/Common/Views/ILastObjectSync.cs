namespace NormeVio.Common.Views
{
    /// <summary>
    /// The popup with the objects synced last.
    /// </summary>
    public interface ILastObjectSync : IView
    {
        event ActionDelegate FormShow;
        event ActionDelegate FormHide;

        void SetEventType(int type);

        /// <summary>
        /// Closes without the fading.
        /// </summary>
        void FastClose();

        void RefreshPositionOfForm(int positionElementY);

        void ShowViewWithLastSynchronizedObjects(string userID, string lastSyncedObjectsAsJson, int percentOfSyncCompletion, string countOfObjectsAsString);

        void ShowEmptyView(string userID, string header, string description);

        void ShowProgressView(string userID, bool waitShow = false);
    }
}
