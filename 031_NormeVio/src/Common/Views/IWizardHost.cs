using System;
using System.Collections;
using System.Collections.Generic;

namespace NormeVio.Common.Views
{
    /// <summary>
    /// The setup wizard window: choice of the sync folder and of the folders to sync.
    /// </summary>
    public interface IWizardHost : IView
    {
        event ActionDelegate NextClick;
        event ActionDelegate BackClick;
        event ActionDelegate CloseClick;

        /// <summary>
        /// The folder-choice page asks for its data.
        /// </summary>
        event ActionDelegate OnInitCustomFolder;

        /// <summary>
        /// The user asks to change the sync folder; the page passes the folder it shows.
        /// </summary>
        event Action<string> ChangeSyncFolderClick;

        void SetPageList(Dictionary<PageType, PageParams> listPage);

        void SetPage(int type);

        /// <summary>
        /// Shows the current page again, with the data it reads back.
        /// </summary>
        void UpdatePage();

        void ShowMessageToUser(string message);

        /// <summary>
        /// Passes SyncFolder to the folder-choice page.
        /// </summary>
        void InitCustomSyncFolder();

        /// <summary>
        /// The cloud folder tree as JSON.
        /// </summary>
        string SyncFolder { set; }

        /// <summary>
        /// Folders that are never synced and cannot be chosen.
        /// </summary>
        ArrayList DisabledFolders { set; }

        /// <summary>
        /// Folders the user excluded from sync.
        /// </summary>
        ArrayList UnSyncFolders { get; set; }

        ArrayList SyncFolders { get; }
    }
}
