/*
 * Decides whether a file path under a sync root may be synchronized, and keeps the fixed relative
 * paths of the system folders inside that root. A black list and a white list are built either
 * from two path arrays or from FileListItem entries split by IsAllowed. AbsolutePathIsAllowed
 * rejects any path the black list matches and otherwise allows only what the white list matches.
 * The item getters turn list entries back into FileListItem objects, leaving out the entries of
 * each list's default set. Static helpers resolve system folder paths and create the folders,
 * hiding the database folder.
 */
using System.Linq;
using NormeVio.Common;
using NormeVio.DomainModel.Models;
using System.IO;
using System.Collections.Generic;

namespace NormeVio.DomainModel.Logic
{
    /// <summary>
    /// Класс описывает строгие значения полных относительных путей от корня синхронизации к системным папкам.
    /// </summary>
    public class FilePathChecker
    {
        /// <summary>
        /// Словарь проставляет связи пути к папке от корня синхронизации к конкретной системной папке.
        /// </summary>
        static Dictionary<SysFolder, string> DictionarySysFoldersToRelativePath = new Dictionary<SysFolder, string>
        {
            {SysFolder.DBFolder, @".TORVOVIADisk\"},
            {SysFolder.ScreenshotsFolder, @"Скриншоты\"},
        };

        /// <summary>
        /// Пути к папкам от корня синхронизации.
        /// </summary>
        public static List<string> RelativePathOfSysFolders = new List<string>(DictionarySysFoldersToRelativePath.Values);

        /// <summary>
        /// Declared as FilesListFilter, but GetWhitePathItems casts it to WhiteList, so assigning
        /// any other filter type makes that method throw InvalidCastException.
        /// </summary>
        public FilesListFilter WhiteList { get; set; }

        /// <summary>
        /// GetBlackPathItems casts this to BlackList, so it must hold a BlackList (or a subclass)
        /// when that method is called.
        /// </summary>
        public FilesListFilter BlackList { get; set; }

        public FilePathChecker(string syncPath, string[] blackPaths, string[] whitePaths)
        {
            SyncPath = syncPath;
            WhiteList = new WhiteList(syncPath, whitePaths);
            BlackList = new BlackList(syncPath, blackPaths);
        }

        public FilePathChecker(string syncPath, List<FileListItem> fileListItems)
        {
            SyncPath = syncPath;
            // A null list is treated as empty, which gives filters built from empty arrays. Items
            // with IsAllowed true go to the white list and all others go to the black list.
            fileListItems = fileListItems ?? new List<FileListItem>();
            var allowItems = fileListItems.FindAll(c => c.IsAllowed).ConvertAll(c => c.Path).ToArray();
            var rejectItems = fileListItems.FindAll(c => !c.IsAllowed).ConvertAll(c => c.Path).ToArray();
            WhiteList = new WhiteList(syncPath, allowItems);
            BlackList = new BlackList(syncPath, rejectItems);
        }

        /// <summary>
        /// Returns only the black-list entries added beyond the defaults for SyncPath. Each entry
        /// found in GetDefaultList is skipped, and each remaining entry is turned back into a plain
        /// path by GetPathFromRegex, with IsAllowed false.
        /// </summary>
        public List<FileListItem> GetBlackPathItems()
        {
            var defaultValues = ((BlackList)BlackList).GetDefaultList(SyncPath);
            return BlackList
                    .FindAll(c => !defaultValues.Contains(c))
                    .ConvertAll(c => new FileListItem() {Path = FilesListFilter.GetPathFromRegex(c), IsAllowed = false});
        }

        /// <summary>
        /// Mirrors GetBlackPathItems for the white list. Default entries are dropped and the rest
        /// become items with IsAllowed true.
        /// </summary>
        public List<FileListItem> GetWhitePathItems()
        {
            var defaultValues = ((WhiteList)WhiteList).GetDefaultList(SyncPath);
            return WhiteList
                    .FindAll(c => !defaultValues.Contains(c))
                    .ConvertAll(c => new FileListItem() {Path = FilesListFilter.GetPathFromRegex(c), IsAllowed = true});
            
        }

        public bool RelativePathIsAllowed(string relativePath)
        {
            // The relative path is resolved against SyncPath before the allow check.
            var absolutePath = FileHelper.GetAbsolutePath(relativePath, SyncPath);
            return AbsolutePathIsAllowed(absolutePath);
        }

        public bool AbsolutePathIsAllowed(string absolutePath)
        {
            // The lists hold the sync path followed by backslash-separated parts; a path under the
            // sync path is put in that form (on Linux the system gives '/' between its parts, and
            // the root's '/' before a name there, so the names are matched after a backslash too).
            string relativePath = FileHelper.GetRelativePath(absolutePath, SyncPath, false);
            if (relativePath != absolutePath)
                absolutePath = relativePath.GetAbsolutePath(SyncPath);
            // A trailing backslash is always added, so "C:\Sync\Docs" is tested as
            // "C:\Sync\Docs\". A path that already ends with one is left as is.
            absolutePath = absolutePath.EndsWith(@"\") ? absolutePath : absolutePath + @"\";
            bool isAllowed = false;
            // The black list is checked first, so a path matched by both lists is rejected. A null
            // black list rejects nothing.
            if (BlackList != null && (BlackList.IsMatch(absolutePath) || BlackList.IsMatch(@"\" + relativePath)))
                return false;

            // With a null white list, isAllowed stays false, so no path is allowed.
            if (WhiteList != null)
                isAllowed = WhiteList.IsMatch(absolutePath);

            return isAllowed;
        }

        public string SyncPath { get; set; }

        public static string GetRelativePath(SysFolder sysFolder)
        {
            // The dictionary indexer throws KeyNotFoundException for any SysFolder value that is
            // not among its two keys.
            return DictionarySysFoldersToRelativePath[sysFolder];
        }

        public static string GetAbsolutePath(SysFolder sysFolder, string syncFolder)
        {
            return FileHelper.GetAbsolutePath(DictionarySysFoldersToRelativePath[sysFolder], syncFolder);
        }

        public static bool IsHiddentFolder(SysFolder sysFolder)
        {
            // Only the database folder counts as hidden; the screenshots folder stays visible.
            return sysFolder == SysFolder.DBFolder;
        }

        /// <summary>
        /// Проверяет и создает системные папки.
        /// </summary>
        /// <param name="syncPath">Путь до папки синхронизации.</param>
        /// <returns></returns>
        public static bool CheckAndCreateSysFolders(string syncPath)
        {
            bool result = false;
            foreach (var key in DictionarySysFoldersToRelativePath.Keys)
            {
                // Each call's result replaces the previous one, so the returned value tells only
                // whether the last folder enumerated was created.
                result = CreateSysFolder(key, syncPath);
            }
            return result;
        }


        /// <summary>
        /// Returns true only when the folder did not exist and was created now; an existing folder
        /// gives false and its attributes are left alone.
        /// </summary>
        public static bool CreateSysFolder(SysFolder key, string syncPath)
        {
            bool result = false;
            string absolutePath = FileHelper.GetAbsolutePath(DictionarySysFoldersToRelativePath[key], syncPath);
            if (!Directory.Exists(absolutePath))
            {
                var di = Directory.CreateDirectory(absolutePath);
                if (IsHiddentFolder(key))
                    di.Attributes = FileAttributes.Hidden | FileAttributes.Directory;

                result = true;
            }
            return result;
        }
    }
}
