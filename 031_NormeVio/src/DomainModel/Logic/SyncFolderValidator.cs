/*
 * Decides whether a directory may be chosen as a sync folder by looking for other sync setups
 * around it. CheckIntersectedFolder reads the sync database stored beside the directory's parent
 * and removes stale leftovers where it can. It also fills in the owner, path and domain of another
 * user, and FormatIntersectError turns these into a message. IsDirIntersectWithOtherSyncDir
 * searches the directory, every ancestor with its entries, and then the whole subtree for
 * ".TORVOVIADisk" folders or paths ending like a known sync path. HasReadWriteRights tests access
 * by writing and deleting a throwaway file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NormeVio.Common;
using System.IO;
using NormeVio.DomainModel.Data;
using NormeVio.DomainModel.Models.Common;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using NormeVio.DomainModel.Logic.Common;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
    public class SyncFolderValidator
    {
        /// <summary>
        /// Paths of other sync folders; a directory or entry whose path ends with any of them
        /// counts as an intersection. The constructor replaces this with the caller's list
        /// instance, so later changes to that list are seen here.
        /// </summary>
        private List<string> _otherPathSync = new List<string>();
        /// <summary>
        /// Account ID of the current user, compared in CheckIntersectedFolder with the account that
        /// owns an existing sync database.
        /// </summary>
        private string _currentTorvoviaDiskAccountID = string.Empty;

        public SyncFolderValidator(string currentTorvoviaDiskAccountID, List<string> otherPathSync)
        {
            _otherPathSync = otherPathSync;
            _currentTorvoviaDiskAccountID = currentTorvoviaDiskAccountID;
        }

        /// <summary>
        /// Returns true when the directory's parent may be used for syncing, and false when it is,
        /// or may be, held by another sync setup. All three ref strings are cleared first and then
        /// set from stored sync info, so on false they carry whatever owner, path and domain were
        /// found, possibly empty.
        /// </summary>
        public bool CheckIntersectedFolder(string existedDirecotory, ref string pathOfAnotherUser, ref string ownerOfDirectory, ref string domainOfAnotherUser)
        {
            ownerOfDirectory = domainOfAnotherUser = pathOfAnotherUser = string.Empty;
            string parentFolder = FileHelper.GetParentPath(existedDirecotory);
            string torvoviaDiskAccountID = string.Empty;
            string myAccountID = _currentTorvoviaDiskAccountID;
            string dataBaseFileName = LastSyncRepository.GetPathOfDataBase(parentFolder);
            // The special folder is the parent path with ".TORVOVIADisk" appended; it holds the
            // lock file and the database that TryToDeleteFiles removes.
            string specialFolder = FileHelper.GetCanonicalPathFromPathString(parentFolder) + ".TORVOVIADisk";
            
            #region от некорректного спец путя
            // A null or empty parent skips every check and falls through to return false.
            parentFolder = parentFolder ?? "";
            if(!string.IsNullOrEmpty(parentFolder))
            {
            // An unreadable database is deleted together with the lock file before the emptiness
            // check. A special folder that held only those two files then counts as empty, and the
            // folder is accepted.
            if (System.IO.LongPath.File.Exists(dataBaseFileName) && !this.DBIsValid(parentFolder))
                this.TryToDeleteFiles(specialFolder);

            if (IsEmptyFolder(specialFolder))
                return true;

            // Reads owner, account ID, path and domain from the database. When there is no last
            // name or the read fails, all three stay empty and the folder is accepted.
            ownerOfDirectory = this.TryToGetOwnerOfSyncDir(parentFolder, ref torvoviaDiskAccountID, ref pathOfAnotherUser, ref domainOfAnotherUser);
            
            if (string.IsNullOrEmpty(ownerOfDirectory) && string.IsNullOrEmpty(pathOfAnotherUser) &&
                string.IsNullOrEmpty(torvoviaDiskAccountID))
                return true;
            
            #region проверяем наличие лока
            // If the account list is null, or the database belongs to any account other than the
            // current one with a known UUID, the result stays false.
            if(TORVOVIAPluginGlobalContext.Instance.Accounts != null)
            {
                TORVOVIADiskAccountInfo user = TORVOVIAPluginGlobalContext.Instance.Accounts.Find(c =>
                        c.TORVOVIADiskAccountID() == torvoviaDiskAccountID && !string.IsNullOrEmpty(c.UUID));
                if (user != null && user.TORVOVIADiskAccountID() == myAccountID)
                {
                    string specialFolderAnotherUser = FileHelper.GetAbsolutePath(".TORVOVIADisk", pathOfAnotherUser);
                    string lockFile = string.Format("{0}{1}\\{2}", FileHelper.GetCanonicalPathFromPathString(pathOfAnotherUser), ".TORVOVIADisk", "lock");
                    // If the stored path is this account's own sync path and the account's running
                    // sync context can take its lock, the folder is treated as its own and
                    // accepted.
                    if (pathOfAnotherUser == user.SyncPath && !String.IsNullOrEmpty(user.SyncPath)
                        && TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts[myAccountID] != null
                        && TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts[myAccountID].FileLock != null
                        && TORVOVIAPluginGlobalContext.Instance.DicTORVOVIADiskAccountIDToSyncContexts[myAccountID].FileLock.Lock())
                    {
                        return true;
                    }

                    // Otherwise the lock file inside the stored path's special folder is tried. If
                    // it can be taken, it is released at once, that special folder is deleted, and
                    // the result follows the deletion. If the lock cannot be taken, the method
                    // returns false.
                    FileLock fileLock = new FileLock(lockFile);
                    bool isLocked = fileLock.Lock();
                    if (isLocked)
                    {
                        fileLock.Unlock();
                        if(!FileHelper.TryToDeleteFolder(specialFolderAnotherUser))
                            return false;
                        return true;
                    }
                }
            }
            #endregion
            }
            #endregion
            return false;
        }

        /// <summary>
        /// Deletes the lock file and TorvoviaDiskDB.db3 inside the given special folder when they
        /// exist. Any failure except a thread abort is swallowed, so the caller goes on to the
        /// emptiness check either way.
        /// </summary>
        private void TryToDeleteFiles(string pathToSpecialFolder)
        {
            try
            {
                string specialFolder = FileHelper.GetCanonicalPathFromPathString(pathToSpecialFolder);
                string lockFile = specialFolder + "lock";
                string db = specialFolder + "TorvoviaDiskDB.db3";
                
                if (System.IO.LongPath.File.Exists(lockFile))
                {
                    System.IO.LongPath.File.Delete(lockFile, false);
                }

                if (System.IO.LongPath.File.Exists(db))
                {
                    System.IO.LongPath.File.Delete(db, false);
                }
            }
            catch (ThreadAbortException) { throw; }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns true for a missing folder or one with no entries. An error while listing counts
        /// as not empty, so CheckIntersectedFolder never accepts a folder it could not inspect.
        /// </summary>
        private bool IsEmptyFolder(string syncDirName)
        {
            try
            {
                if (System.IO.LongPath.Directory.Exists(syncDirName))
                {
                    var file = System.IO.LongPath.Directory.GetFileSystemEntries(syncDirName);
                    if (file != null && file.Length > 0)
                        return false; 
                }
                return true;
            }
            catch (ThreadAbortException) { throw; }
            catch (Exception) 
            {
                return false;
            }
        }

        /// <summary>
        /// The database counts as valid only if it yields sync info for the path; a null result or
        /// any exception makes it invalid.
        /// </summary>
        private bool DBIsValid(string syncDirName)
        {
            try
            {
                LastSyncRepository lastSyncRepository = LastSyncRepository.CreateSyncRepositoryForSyncPath(syncDirName);
                SyncInfo syncInfo = lastSyncRepository.GetSyncInfoByPath(syncDirName);
                if (syncInfo == null)
                    return false;
                return true;
            }
            catch (ThreadAbortException) { throw; }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the owner's full name and fills the three ref values only when sync info exists
        /// with a non-empty last name. Otherwise it returns null and leaves them as they were; an
        /// exception also gives null.
        /// </summary>
        private string TryToGetOwnerOfSyncDir(string syncDirName, ref string torvoviaDiskAccountID, ref string path, ref string domain)
        {
            try
            {
                string owner = null;

                LastSyncRepository lastSyncRepository = LastSyncRepository.CreateSyncRepositoryForSyncPath(syncDirName);
                SyncInfo syncInfo = lastSyncRepository.GetSyncInfoByPath(syncDirName);
                if (syncInfo != null && !string.IsNullOrEmpty(syncInfo.UserLastName))
                {
                    owner = TORVOVIADiskAccountInfo.GetFullName(syncInfo.UserFirstName, syncInfo.UserMiddleName, syncInfo.UserLastName);
                    torvoviaDiskAccountID = TORVOVIADiskAccountInfo.GetTORVOVIADiskAccountID(syncInfo.UserUUID, syncInfo.Domain, syncInfo.IsPersonalCabinet);
                    path = syncInfo.AbsoluteSyncPath;
                    domain = syncInfo.Domain;
                    
                }
                return owner;
            }
            catch (ThreadAbortException) { throw; }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the message for a folder already used by another user. The parenthetical with
        /// user, site and sync folder is added only when an owner name is known.
        /// </summary>
        public string FormatIntersectError(string ownerOfDirectory, string syncDirName, string domain)
        {
            string properties = !string.IsNullOrEmpty(ownerOfDirectory) 
                                ? string.Format(" (пользователь: {0}, сайт: {1}, папка синхронизации: {2} )", ownerOfDirectory, domain, syncDirName)
                                : string.Empty;
            string error = string.Format(@"Нельзя выбрать указанную директорию, т.к. она уже выбрана в качестве синхронизируемой другим пользователем{0}. Пожалуйста, выберите другую директорию.", properties);
            return error;
        }

        /// <summary>
        /// Tests access by creating a GUID-named subfolder, appending a short text to a GUID-named
        /// file inside it, and then deleting both. Any failure except a thread abort yields false.
        /// </summary>
        public bool HasReadWriteRights(string dir)
        {
            try
            {
                string tempDir = FileHelper.GetCanonicalPathFromPathString(dir) + Guid.NewGuid().ToString() + "\\";
                System.IO.LongPath.Directory.Create(tempDir);
                string file = FileHelper.GetCanonicalPathFromPathString(tempDir) + Guid.NewGuid().ToString();
                using (System.IO.FileStream fs = System.IO.LongPath.File.Open(file, FileMode.Append, FileAccess.Write,
                                                                              FileShare.ReadWrite | FileShare.Delete))
                {
                    byte [] byteToWrite = System.Text.Encoding.Default.GetBytes("it could never be the same");
                    fs.Write(byteToWrite, 0, byteToWrite.Length);
                }
                System.IO.LongPath.File.Delete(file, false);
                System.IO.LongPath.Directory.Delete(tempDir, false);
                return true;
            }
            catch (ThreadAbortException) { throw; }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when dir conflicts with a sync setup, and checkedDirs, always replaced by a
        /// new list, holds what matched. The upward search stops at the first hit; only when none
        /// is found is the whole subtree scanned. Listing errors are not caught here and reach the
        /// caller.
        /// </summary>
        public bool IsDirIntersectWithOtherSyncDir(string dir, ref List<string> checkedDirs)
        {
            checkedDirs = new List<string>();
            string parentDir = dir;
            #region если корень в котором делается попыдка создать папку
            // A path ending in ".TORVOVIADisk" or in any known sync path conflicts at once. For
            // example, with "D:\Sync" in the list, "D:\Sync" itself returns true and is recorded.
            if(dir.EndsWith(".TORVOVIADisk"))
            {
                checkedDirs.Add(dir);
                return true;
            }

            foreach (string syncName in _otherPathSync)
            {
                if (dir.EndsWith(syncName))
                {
                    checkedDirs.Add(dir);
                    return true;
                }
            }
            #endregion

            // Climbs from dir itself to the root, testing each level by name and then each of its
            // entries. A special folder or sync folder sitting beside any ancestor therefore also
            // counts. A ".TORVOVIADisk" hit records the matching path, while a sync-path hit
            // records dir.
            do
            {
                if(parentDir.EndsWith(".TORVOVIADisk"))
                {
                    checkedDirs.Add(parentDir);
                    return true;
                }
                
                foreach (string syncName in _otherPathSync)
                {
                    if (parentDir.EndsWith(syncName))
                    {
                        checkedDirs.Add(dir);
                        return true;
                    }
                }

                foreach (string file in System.IO.LongPath.Directory.GetFileSystemEntries(parentDir))
                {
                    if (file.EndsWith(".TORVOVIADisk"))
                    {
                        checkedDirs.Add(file);
                        return true;
                    }

                    foreach (string syncName in _otherPathSync)
                    {
                        if (file.EndsWith(syncName))
                        {
                            checkedDirs.Add(dir);
                            return true;
                        }
                    }
                }
                // The loop stops once GetParentPath returns null.
                parentDir = FileHelper.GetParentPath(parentDir);
            } while (parentDir != null);

            // Nothing matched on the way up, so every entry beneath dir is collected; any hit
            // makes the result true.
            CollectSyncInfoFolders(dir, ref checkedDirs);
            return checkedDirs.Count > 0;
        }

        /// <summary>
        /// Walks the subtree depth first. An entry ending with a sync path is added, and if it is a
        /// directory it is still descended into. A ".TORVOVIADisk" entry is added but not descended
        /// into. An entry matching several names is added once per match.
        /// </summary>
        private void CollectSyncInfoFolders(string dir, ref List<string> needToCheckDirectories)
        {
            if(needToCheckDirectories == null)
                needToCheckDirectories =  new List<string>();
            foreach (var directory in System.IO.LongPath.Directory.GetFileSystemEntries(dir))
            {
                foreach (string syncName in _otherPathSync)
                {
                    if (directory.EndsWith(syncName))
                    {
                        needToCheckDirectories.Add(directory);
                    }
                }

                if(directory.EndsWith(".TORVOVIADisk"))
                {
                    needToCheckDirectories.Add(directory);
                }
                else if (System.IO.LongPath.Directory.Exists(directory))
                    CollectSyncInfoFolders(directory, ref needToCheckDirectories);
            }
        }
    }
}
