using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NormeVio.Common;
using NormeVio.Common.Views;
using NormeVio.DomainModel;
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Models;
using NormeVio.Presentation.Common;

namespace NormeVio.Presentation.Presenters
{
    /// <summary>
    /// The sync folder page of the setup wizard: the user picks a folder, the presenter checks it
    /// and hands it to the account.
    /// </summary>
    public class SettingsPresenter
    {
        /// <summary>
        /// The account of the open wizard with the folder chosen so far as SyncPath; the page reads
        /// it through GuiGateway.GetSyncPathSettingForm. The account itself keeps its folder until
        /// ResumeAccountSync.
        /// </summary>
        public static TORVOVIADiskAccountInfo _user;

        private readonly IWizardHost _view;
        private readonly TORVOVIADiskAccountInfo _account;

        public SettingsPresenter(IApplicationController controller, IWizardHost view, TORVOVIADiskAccountInfo account)
        {
            _view = view;
            _account = account;
            _user = new TORVOVIADiskAccountInfo(account.UUID, account.SID, account.Domain, account.LastName, account.FirstName, account.MiddleName, account.IsPersonalCabinet)
            {
                SyncPath = string.IsNullOrEmpty(account.SyncPath)
                    ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "СБИС.Диск")
                    : account.SyncPath
            };
            _view.ChangeSyncFolderClick += View_ChangeSyncFolderClick;
        }

        /// <summary>
        /// Lets the user pick the folder, starting from the one the page shows.
        /// </summary>
        private void View_ChangeSyncFolderClick(string path)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = string.IsNullOrEmpty(path) ? _user.SyncPath : path;
                dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    _user.SyncPath = dialog.SelectedPath;
                    _view.UpdatePage();
                }
            }
        }

        /// <summary>
        /// The chosen folder can be synced: it is the account's own, or it belongs to no other
        /// account, holds no other sync folder and can be written. Otherwise the page shows why.
        /// </summary>
        public bool IsFolderOk()
        {
            string path = _user.SyncPath;
            if (string.IsNullOrEmpty(path))
            {
                _view.ShowMessageToUser("Выберите папку для синхронизации.");
                return false;
            }
            if (path == _account.SyncPath)
                return true;

            string accountID = _account.TORVOVIADiskAccountID();
            List<string> otherSyncPaths = TORVOVIAPluginGlobalContext.Instance.Accounts
                .FindAll(c => c.TORVOVIADiskAccountID() != accountID && !string.IsNullOrEmpty(c.SyncPath))
                .ConvertAll(c => c.SyncPath);
            var validator = new SyncFolderValidator(accountID, otherSyncPaths);

            string pathOfAnotherUser = string.Empty, owner = string.Empty, domain = string.Empty;
            if (!validator.CheckIntersectedFolder(FilePathChecker.GetAbsolutePath(SysFolder.DBFolder, path), ref pathOfAnotherUser, ref owner, ref domain))
            {
                _view.ShowMessageToUser(validator.FormatIntersectError(owner, pathOfAnotherUser, domain));
                return false;
            }

            try
            {
                System.IO.Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                _view.ShowMessageToUser(string.Format("Не удалось создать папку {0}.", path));
                return false;
            }

            var intersectedDirs = new List<string>();
            if (validator.IsDirIntersectWithOtherSyncDir(path, ref intersectedDirs))
            {
                _view.ShowMessageToUser(validator.FormatIntersectError(null, path, null));
                return false;
            }

            if (!validator.HasReadWriteRights(path))
            {
                _view.ShowMessageToUser(string.Format("Нет прав на запись в папку {0}.", path));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gives the account the chosen folder (init, when it is a new one) and starts its sync
        /// (run), as TORVOVIAPluginGlobalContext.UpdateAcccountSyncPath does.
        /// </summary>
        public void ResumeAccountSync(bool run, bool init)
        {
            if (string.IsNullOrEmpty(_user.SyncPath))
                return;
            TORVOVIAPluginGlobalContext.Instance.UpdateAcccountSyncPath(_account.TORVOVIADiskAccountID(), _user.SyncPath, run,
                init && _user.SyncPath != _account.SyncPath);
        }

        /// <summary>
        /// Closing the first setup before its end leaves the account unconnected.
        /// </summary>
        public void DisconnectFromTORVOVIADiskButtonClick()
        {
            string accountID = _account.TORVOVIADiskAccountID();
            TORVOVIAPluginGlobalContext.Instance.DeleteShortCutIcons(accountID);
            TORVOVIAPluginGlobalContext.Instance.DisconnectAccountFromTORVOVIADisk(accountID);
        }
    }
}
