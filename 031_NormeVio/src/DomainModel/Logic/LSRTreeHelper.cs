using System;
using System.Threading;
using NormeVio.DomainModel.Models;
using NormeVio.Common;
using System.IO.LongPath;

namespace NormeVio.DomainModel.Logic
{
    public class LSRTreeHelper
    {
        /// <summary>
        /// Получить файлы и папки из файловой системы пользователя и наполнить ими LSRTree
        /// </summary>
        public static void FillLSRTreeByLocalSystemInfo(string syncPath, LSRTree tree, LSRNodeType nodeType, FilePathChecker filePathChecker, CacheFileMetaDataController cacheController, ref long fullSize)
        {
            //сделаем обход по папкам и файлам в каталоге пользователя
            if ((tree != null) && (!(String.IsNullOrEmpty(syncPath))))
            {
                // The canonical form of syncPath is what gets scanned, while the raw syncPath is
                // passed on as the base for the metadata of each item.
                FillLSRTreeByLocalSystemInfo(tree, FileHelper.GetCanonicalPathFromPathString(syncPath), nodeType, filePathChecker, syncPath, cacheController, ref fullSize);
            }
        }

        /// <summary>
        /// Получить файлы и папки из файловой системы пользователя и наполнить ими LSRTree
        /// </summary>
        private static void FillLSRTreeByLocalSystemInfo(LSRTree tree, string path, LSRNodeType nodeType, FilePathChecker filePathChecker, string syncPath, CacheFileMetaDataController cacheController, ref long fullSize)
        {
            try
            {
                foreach (var tempDiskItem in Directory.GetFileSystemEntries(path))
                {
                    // Long-path aware types are used here, so entries deeper than the classic path
                    // length limit can still be read.
                    FileSystemInfo tempFileSystemInfo = FileSystemInfo.GetFileInfo(tempDiskItem);

                    LongPathFileAttributes fileAttributes = LongPathCommon.GetLongPathFileAttributes(tempDiskItem);
                    bool isReadOnly = ((fileAttributes & LongPathFileAttributes.ReadOnly) != 0);

                    bool isHardLink = FileHelper.IsHardLink(fileAttributes);

                    // Hard links are left out of the tree entirely, with no node and no recursion.
                    if (isHardLink == false)
                    {

                        //если хотим включить в дерево только определенные файлы
                        if (((filePathChecker != null) && (filePathChecker.AbsolutePathIsAllowed(tempFileSystemInfo.FullName)))
                            || (filePathChecker == null))
                        {
                            var fileMetaData = new Models.FileSystemObjectMetaData(tempFileSystemInfo, syncPath, "");
                            // Read-only items get read access only. All others get the default
                            // rights value.
                            fileMetaData.AccessRightType = (isReadOnly) ? (long)AccessRightType.Read : Constants.DEFAULT_RIGHTS_VALUE;

                            //для файлов в кэше хранится информации по свойствам файлов, используем эту информацию, иначе говоря, 
                            //не будем считать данный контрольный сумм по файлу (он может быть довольно большим)
                            //    если произошло изменение файла это можно отследить по другому параметру filesize и не только
                            string key = cacheController.GetKey(fileMetaData);
                            object cachedData = null;

                            // A null key means no cache lookup, so MD5 and RangeMD5 stay as the
                            // metadata constructor left them.
                            if (key != null)
                            {
                                cachedData = cacheController.GetObjectByKey(key);
                            }

                            if (cachedData != null)
                            {
                                // Reusing cached hashes avoids reading the whole file here. The
                                // cached entry must be a CachedFileMetaData, or the next line
                                // throws.
                                Models.CachedFileMetaData cachedFileMetaData = cachedData as Models.CachedFileMetaData;

                                fileMetaData.MD5 = cachedFileMetaData.MD5;
                                fileMetaData.RangeMD5 = cachedFileMetaData.RangeMD5;
                            }

                            // The node is added before recursing, so a folder always precedes its
                            // contents in the tree.
                            tree.AddValueToNode(fileMetaData, nodeType);
                            fullSize += fileMetaData.Size;

                            if (fileMetaData.FileObjectType == Models.FileSystemObjectType.Folder)
                            {
                                FillLSRTreeByLocalSystemInfo(tree, FileHelper.GetCanonicalPathFromPathString(tempDiskItem)
                                    , nodeType, filePathChecker, syncPath, cacheController, ref fullSize);
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // Rethrown so that aborting the thread is not logged as an ordinary error.
                throw;
            }
            catch (Exception ex)
            {
                // A failure only stops the scan of this one folder. The caller's loop continues
                // with its next entry.
                LogWriter.Instance.Write(ex);
            }
        }
    }
}
