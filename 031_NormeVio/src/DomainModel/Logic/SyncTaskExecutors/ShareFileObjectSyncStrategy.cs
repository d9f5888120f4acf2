/*
 * Shares a remote disk object for one sync task and reports the outcome to the user. SyncNodes
 * reads three task parameters and fails early if the first linked node has no remote metadata. It
 * then calls ShareFileSystemObject on the whole linked-node list. When notifications are allowed,
 * it opens a public-link status window only if no form GUID is stored yet, saves that GUID back
 * into the task, and updates the window with the result. On success it also copies the shared URL
 * to the clipboard. Apart from sharing, it may add the file to a buffer through the remote
 * controller, but the returned status depends only on the share result.
 */
using System;
using System.Linq;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Data;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.SyncTaskExecutors
{
    /// <summary>
    /// Click right mouse button, and share TORVOVIA Disk object
    /// </summary>
    public class ShareFileObjectSyncStrategy : BaseSyncStrategy
    {
        public override SyncTaskStatus SyncNodes(SyncTask task)
        {
            // These direct casts need the task to hold each parameter with exactly this type.
            bool notificationAllowed =
                (bool)task.GetAdditionalParameter(SyncTaskAdditionalParameters.NotificationAllowed);
            
            bool needToUploadInBuffer =
                (bool)task.GetAdditionalParameter(SyncTaskAdditionalParameters.NeedToUploadInTORVOVIABuffer);

            string formGUID =
                (string)task.GetAdditionalParameter(SyncTaskAdditionalParameters.FormGUID);

            // Only the first linked node is checked and used for the name, type and UUID below.
            FileSystemObjectMetaData remoteObjectMetaData =
                task.LinkedNodes[0][LSRNodeType.Remote];

            if (remoteObjectMetaData == null)
            {
                LogWriter.Instance.Write($"Не удалось получить remote значение объекта ({task.LinkedNodes[0].NodeID})", LogType.ErrorSyncProb);//200
                return SyncTaskStatus.Failed;
            }
            // Sharing runs whether or not notifications are on, and its result alone decides the
            // returned status.
            bool shareFSO = ShareFileSystemObject(task.LinkedNodes, task.LSRTree);
            if (notificationAllowed)
            {
                // A stored GUID means the status window already exists, so a repeated run reuses
                // it instead of opening a second one.
                if (string.IsNullOrEmpty(formGUID))
                {
                    //изначально показываем окно статуса публичной ссылки с типом "создания" и возвращаем его guid формы
                    formGUID = TORVOVIAPluginGlobalContext.Instance.RunPublicLinkStatus(remoteObjectMetaData.Name,
                        remoteObjectMetaData.FileObjectType == FileSystemObjectType.Folder);
                    task.SetAdditionalParameter(SyncTaskAdditionalParameters.FormGUID, formGUID);
					System.Threading.Thread.Sleep(1000);
                }
                if (shareFSO)       //если успешно получилось создать
                {
                    CopySharedURLInClipboard(remoteObjectMetaData);   //копируем ссылку в буфер обмена (должно работать на Win7)
                    TORVOVIAPluginGlobalContext.Instance.UpdatePublicLinkStatus(2, remoteObjectMetaData.Name, formGUID);   //меняем статус-окно
                }
                else
                {
                    TORVOVIAPluginGlobalContext.Instance.UpdatePublicLinkStatus(-1, remoteObjectMetaData.Name, formGUID);   //ошибку рисуем
                }
            }
            // The buffer upload depends only on the flag and a non-empty FileUUID, not on whether
            // sharing succeeded.
            if (needToUploadInBuffer && !string.IsNullOrEmpty(remoteObjectMetaData.FileUUID))
            {
                // The upload is skipped without logging unless the remote provider is a disk
                // provider whose controller is the API remote.
                if (SyncTaskEnvironment.SyncProviders[SyncProviderType.Remote] is TORVOVIADiskSyncProvider &&
                (SyncTaskEnvironment.SyncProviders[SyncProviderType.Remote] as TORVOVIADiskSyncProvider).RemoteController != null &&
                (SyncTaskEnvironment.SyncProviders[SyncProviderType.Remote] as TORVOVIADiskSyncProvider).RemoteController is TorvoviaDiskApiRemote)
                {
                    ((SyncTaskEnvironment.SyncProviders[SyncProviderType.Remote] as TORVOVIADiskSyncProvider).RemoteController as TorvoviaDiskApiRemote).AddFileToTORVOVIABuffer(remoteObjectMetaData.FileUUID, (remoteObjectMetaData.FileObjectType == FileSystemObjectType.Folder) ? true : false);
                }
            }
            return (!shareFSO ? SyncTaskStatus.Failed : SyncTaskStatus.SuccessfulCompleteTask);
        }

        /// <summary>
        /// Копируем шаренную ссылку в буфер обмена.
        /// </summary>
        /// <param name="fileSystemObjectMetaData">Метаданные объекта на удалённой стороне.</param>
        private void CopySharedURLInClipboard(FileSystemObjectMetaData fileSystemObjectMetaData)
        {
            //дополняем объект, если по нему что-то не пришло
            FileSystemObjectMetaData newMeta =
                fileSystemObjectMetaData != null && string.IsNullOrEmpty(fileSystemObjectMetaData.ObjectUUID)
                    ? SyncTaskEnvironment.SyncProviders[SyncProviderType.Remote]
                        .GetFileSystemObjectMetaDataByRelativePath(fileSystemObjectMetaData.RelativePath, false)
                    : fileSystemObjectMetaData;

            // If ObjectUUID is still empty after the lookup by relative path, nothing is copied
            // and no error is reported.
            if (newMeta != null && !string.IsNullOrEmpty(newMeta.ObjectUUID)) //файл есть
            {
                string url =
                    $"https://{SyncTaskEnvironment.AccountSettings.Domain}/shared/disk/{newMeta.ObjectUUID}";

                // Clipboard access needs an STA thread, so the copy runs on its own thread instead
                // of the caller's.
                var thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        System.Windows.Forms.Clipboard.SetText(url);
                    }
                    catch (Exception e)
                    {
                        // Clipboard failures are only logged, so a failed copy never changes the
                        // task status.
                        LogWriter.Instance.Write(e);
                    } 
                });
                // As a background thread it cannot keep the process alive if the clipboard call
                // hangs.
                thread.IsBackground = true;
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                //Start the thread 
                thread.Start();
                // Waits at most ten seconds, then returns even if the copy has not finished.
                thread.Join(10000); //Wait for the thread to end
            }
        }
    }
}
