using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Data;
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
    internal struct Message
    {
        public string href { get; set; }
    }

    public class ForTest_SyncProviderFactory : ISyncProviderFactory
    {
        /// <summary>
        /// Метод получения объекта слоя синхронизации по типу
        /// </summary>
        /// <param name="type">Тип слоя синхронизации</param>
        /// <returns>Готовый к работе объект слоя синхронизации</returns>
        public ISyncProvider GetSyncProvider(SyncProviderType type)
        {
            switch (type)
            {
                case SyncProviderType.Remote:
                    // The remote side is locked to a fixed local folder, so the account settings
                    // passed to Init cannot redirect it.
                    return new FakeRemoteSyncProvider(@"c:\tmp\RemoteSync\", true);
                case SyncProviderType.Local:
                    return new FileSyncProvider();
            }

            // Any other provider type yields null, which callers must handle.
            return null;
        }
    }

    public class FakeRemoteSyncProvider : ISyncProvider
    {
        private string SyncPath;

        /// <summary>
        /// When set, Init keeps the constructor path instead of the account's sync path.
        /// </summary>
        public bool lockPath;

        /// <summary>
        /// Класс для проверки путей к файлам и директориям
        /// </summary>
        private FilePathChecker FilePathChecker
        {
            get; set;
        }

        /// <summary>
        /// Without a path, SyncPath stays null until Init sets it from the account settings, and
        /// only if lockPath is false.
        /// </summary>
        public FakeRemoteSyncProvider()
        {
        }

        public FakeRemoteSyncProvider(string path, bool lockPath = false)
        {
            SyncPath = path;
            this.lockPath = lockPath;
        }

        /// <summary>
        /// Метод инициализации объекта слоя синхронизации
        /// </summary>
        /// <param name="accountSettings">Данные об аккаунте пользователя</param>
        /// <param name="globalSettings">Глобальные настройки программы</param>
        /// <param name="syncRepository">Репозиторий для хранения данных о состоянии синхронизации</param>
        /// <param name="filePathChecker">Класс для проверки путей к файлам и директориям</param>
        public void Init(TORVOVIADiskAccountInfo accountSettings, TORVOVIADiskGlobalSettings globalSettings,
            LastSyncRepository syncRepository, FilePathChecker filePathChecker)
        {
            // All three of these must be non-null or the provider stays uninitialised and every
            // operation returns -1 or null. filePathChecker is not checked and may be stored as
            // null.
            if (accountSettings != null && globalSettings != null && syncRepository != null)
            {
                AccountSettings = accountSettings;
                GlobalSettings = globalSettings;
                SyncRepository = syncRepository;
                FilePathChecker = filePathChecker;
                // A provider built with lockPath keeps the folder given to its constructor, so
                // tests can point it at a fixed folder instead of the account's sync path.
                if (!lockPath)
                {
                    SyncPath = accountSettings.SyncPath;
                }
                IsInit = true;
            }
        }

        /// <summary>
        /// Проверяет путь checkPath на вхождение в директорию синхронизации 
        /// </summary>
        /// <param name="checkPath">Путь к директории или файлу</param>
        /// <returns>Находится ли путь внутри папки синхронизации или нет</returns>
        private bool IsValidPath(string checkPath)
        {
            // Both non-empty checks guard IndexOf, which throws on a null argument. The strict
            // length check keeps the sync root itself out. With SyncPath "c:\tmp\RemoteSync\",
            // "c:\tmp\RemoteSync\a.txt" passes, but "c:\tmp\RemoteSync\" does not. The comparison
            // is an ordinal-style prefix match with no case folding.
            return IsInit
                && !string.IsNullOrEmpty(checkPath)
                && !string.IsNullOrEmpty(SyncPath)
                && checkPath.Length > SyncPath.Length
                && checkPath.IndexOf(SyncPath) == 0;
        }

        /// <summary>
        /// Метод получения списка всех файлов и папок по адресу поставщика синхронизации
        /// </summary>
        /// <param name="folderInfo">Если дано <c>folderInfo</c> - возвращает содержимое папки, если <c>null</c> - возвращает содержимое всей папки синхронизации</param>
        /// <returns>Возвращает список объектов файловой системы</returns>
        public List<FileSystemObjectMetaData> GetAllFileSystemObject(FileSystemObjectMetaData folderInfo = null)
        {
            var fileSystemObjects = new List<FileSystemObjectMetaData>();

            if (!IsInit)
            {
                return null;
            }

            var searchPath = SyncPath;

            // A folder that does not exist locally falls back to listing the whole sync root
            // rather than returning an empty list.
            if (folderInfo != null
                && Directory.Exists(FileHelper.GetAbsolutePath(folderInfo.RelativePath, SyncPath)))
            {
                searchPath = FileHelper.GetAbsolutePath(folderInfo.RelativePath, SyncPath);
            }

            var localFileSystemObjects = FileHelper.GetAllFileSystemInfo(searchPath);
            if (localFileSystemObjects != null)
            {
                foreach (var fileSystemObject in localFileSystemObjects)
                {
                    // Relative paths are always built against SyncPath, not searchPath, so items
                    // from a subfolder still carry paths from the sync root.
                    var item = new FileSystemObjectMetaData(fileSystemObject, SyncPath, "");

                    if (item.FileObjectType == FileSystemObjectType.File)
                    {

                        // Each file is hashed in full on every listing, so the cost grows with the
                        // total size of the files listed.
                        var hash = FileHelper.GetMd5Hash(FileHelper.GetAbsolutePath(item.RelativePath, SyncPath));
                        // The range covers the whole file, from its size and one hash, matching
                        // what the remote reports for an unchunked upload.
                        item.RangeMD5 = FileSystemObjectMetaData.FormatFullMD5Range(item.Size, hash);
                    }
                    else
                    {
                        // Folders carry an empty range so they compare equal regardless of
                        // content.
                        item.RangeMD5 = string.Empty;
                    }
                    fileSystemObjects.Add(item);
                }
            }

            return fileSystemObjects;
        }

        /// <summary>
        /// Метод заполнения LSR-дерева данными
        /// по адресу поставщика синхронизации
        /// </summary>
        /// <param name="LSRTree">Ссылка на дерево для заполнения</param>
        /// <param name="nodeType">Тип узлов дерева, которые необходимо создать</param> 
        /// <returns>Статус заполнения дерева</returns>
        public bool MapFileSystemObjectsOnTree(LSRTree LSRTree,
            DomainModel.Models.LSRNodeType nodeType, CacheFileMetaDataController cacheController, ref long fullSize)
        {
            if (!IsInit
                || LSRTree == null)
            {
                return false;
            }

            // The tree is filled from the local sync folder, the same way the local provider would
            // fill it, so both sides describe the folder with one routine.
            LSRTreeHelper.FillLSRTreeByLocalSystemInfo(SyncPath, LSRTree, nodeType, FilePathChecker, new CacheFileMetaDataController(), ref fullSize);
            return true;
        }

        /// <summary>
        /// Метод создания папки по заданному пути
        /// </summary>
        /// <param name="folderInfo">Путь к папке и всякие дополнительные 
        /// данные, которые надо зафиксировать во внутренних контрактах</param>
        /// <returns>
        /// -1 - ошибка инициализации или неверные параметры
        /// </returns>
        public int AddFolder(ref FileSystemObjectMetaData folderInfo)
        {
            if (!IsInit || folderInfo == null)
            {
                return -1;
            }

            var sourcePath = FileHelper.GetAbsolutePath(folderInfo.RelativePath, SyncPath);
            // Creating a folder that already exists is treated as success, and metadata is still
            // rebuilt from disk.
            if (!Directory.Exists(sourcePath))
            {
                Directory.CreateDirectory(sourcePath);
            }

            var di = new DirectoryInfo(sourcePath);
            // The caller's object is replaced with metadata read back from disk, so it reflects
            // the real state rather than the request.
            folderInfo = new FileSystemObjectMetaData(di, SyncPath, "");

            return 0;
        }

        /// <summary>
        /// Метод создания файла в заданном каталоге
        /// </summary>
        /// <param name="fileInfo">Путь к папке и файлу и всякие дополнительные 
        /// данные, которые надо зафиксировать во внутренних контрактах</param>
        /// <param name="content">Содержимое файла</param>
        /// <returns>
        /// -1 - ошибка инициализации или неверные параметры
        /// </returns>
        public int AddFile(ref FileSystemObjectMetaData fileInfo, byte[] content)
        {
            if (!IsInit
                || fileInfo == null
                || content == null)
            {
                return -1;
            }

            var path = FileHelper.GetAbsolutePath(fileInfo.RelativePath, SyncPath);

            // An existing file is never overwritten here. Its timestamps are still reset and its
            // metadata returned, so a repeated add is idempotent.
            if (!File.Exists(path))
            {
                File.WriteAllBytes(path, content);
            }

            // Timestamps are set after writing because writing the content updates the last-write
            // time. Doing it the other way round would leave the write time of the copy instead of
            // the requested one.
            File.SetCreationTimeUtc(path, fileInfo.CreationDate);

            File.SetLastWriteTimeUtc(path, fileInfo.ModifyDate);

            var fi = new FileInfo(path);

            // The hash is taken from the bytes now on disk. For an existing file, that may differ
            // from the content passed in.
            var md5Hash = FileHelper.GetMd5Hash(path);

            fileInfo = new FileSystemObjectMetaData(fi, SyncPath, md5Hash);

            return 0;
        }

        /// <summary>
        /// Метод создания файла в заданном каталоге
        /// </summary>
        /// <param name="fileInfo">Путь к папке и файлу и всякие дополнительные 
        /// данные, которые надо зафиксировать во внутренних контрактах</param>
        /// <param name="stream">Поток данных для чтения</param>
        /// <returns>
        /// -1 - ошибка инициализации или неверные параметры
        /// </returns>
        public int AddFile(ref FileSystemObjectMetaData fileInfo, System.IO.Stream stream)
        {
            if (!IsInit
                || fileInfo == null
                || stream == null)
            {
                return -1;
            }

            var path = FileHelper.GetAbsolutePath(fileInfo.RelativePath, SyncPath);

            // A stream add follows the same rule as the byte add: an existing file is kept and the
            // stream is not read.
            if (!File.Exists(path))
            {
                FileHelper.CopyFileFromStream(stream, path);
            }

            File.SetCreationTimeUtc(path, fileInfo.CreationDate);

            File.SetLastWriteTimeUtc(path, fileInfo.ModifyDate);

            var fi = new FileInfo(path);

            var md5Hash = FileHelper.GetMd5Hash(path);

            fileInfo = new FileSystemObjectMetaData(fi, SyncPath, md5Hash);

            return 0;
        }

        /// <summary>
        /// Метод получения содержимого файла
        /// </summary>
        /// <param name="fileInfo">Данные о файле</param>
        /// <returns>Содержимое файла или <c>null</c>, если ошибка</returns>
        public byte[] GetContentOfFile(FileSystemObjectMetaData fileInfo)
        {
            if (!IsInit
                || fileInfo == null)
            {
                return null;
            }

            var path = FileHelper.GetAbsolutePath(fileInfo.RelativePath, SyncPath);

            if (File.Exists(path))
            {
                var content = File.ReadAllBytes(path);
                return content;
            }

            return null;
        }

        /// <summary>
        /// Метод сохранения файла, который был изменен
        /// </summary>
        /// <param name="before">Данные о файле до изменения</param>
        /// <param name="after">Данные о файле ПОСЛЕ изменения</param>
        /// <param name="content">Содержимое файла</param>
        /// <returns>Статус выполнения операции</returns>
        public int ChangeFile(FileSystemObjectMetaData before,
            ref FileSystemObjectMetaData after, byte[] content)
        {
            if (!IsInit
                || after == null)
            {
                return -1;
            }

            var path = FileHelper.GetAbsolutePath(after.RelativePath, SyncPath);

            // Content is always written, replacing any existing file.
            File.WriteAllBytes(path, content);

            // When the previous state is known, its dates are kept, so a content change does not
            // alter the file's recorded creation and modify times.
            if (before != null)
            {
                File.SetCreationTimeUtc(path, before.CreationDate);

                File.SetLastWriteTimeUtc(path, before.ModifyDate);
            }
            else
            {
                File.SetCreationTimeUtc(path, after.CreationDate);

                File.SetLastWriteTimeUtc(path, after.ModifyDate);
            }

            var fi = new FileInfo(path);

            var md5Hash = FileHelper.GetMd5Hash(path);

            after = new FileSystemObjectMetaData(fi, SyncPath, md5Hash);

            return 0;
        }

        /// <summary>
        /// Метод сохранения файла, который был изменен
        /// </summary>
        /// <param name="before">Данные о файле до изменения</param>
        /// <param name="after">Данные о файле ПОСЛЕ изменения</param>
        /// <param name="stream">Поток типа System.IO.Stream для чтения содержимого файла</param>
        /// <returns>Статус выполнения операции</returns>
        public int ChangeFile(FileSystemObjectMetaData before,
            ref FileSystemObjectMetaData after, System.IO.Stream stream)
        {
            if (!IsInit
                || after == null
                || stream == null)
            {
                return -1;
            }

            var path = FileHelper.GetAbsolutePath(after.RelativePath, SyncPath);

            // The file is rewritten from the stream in full, with no append or partial update.
            FileHelper.CopyFileFromStream(stream, path);

            if (before != null)
            {
                File.SetCreationTimeUtc(path, before.CreationDate);

                File.SetLastWriteTimeUtc(path, before.ModifyDate);
            }
            else
            {
                File.SetCreationTimeUtc(path, after.CreationDate);

                File.SetLastWriteTimeUtc(path, after.ModifyDate);
            }

            var fi = new FileInfo(path);

            var md5Hash = FileHelper.GetMd5Hash(path);

            after = new FileSystemObjectMetaData(fi, SyncPath, md5Hash);

            return 0;
        }

        /// <summary>
        /// Метод сохранения папки, которая была изменена
        /// </summary>
        /// <param name="before">Данные о папке до изменения</param>
        /// <param name="after">Данные о папке ПОСЛЕ изменения</param>
        /// <returns>Статус операции</returns>
        public int ChangeFolder(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after)
        {
            if (!IsInit)
            {
                return -1;
            }

            // Only timestamps change here. The folder is neither renamed nor moved, so
            // after.RelativePath must name an existing folder.
            var path = FileHelper.GetAbsolutePath(after.RelativePath, SyncPath);

            if (before != null)
            {
                Directory.SetCreationTimeUtc(path, before.CreationDate);

                Directory.SetLastWriteTimeUtc(path, before.ModifyDate);
            }
            else
            {
                Directory.SetCreationTimeUtc(path, after.CreationDate);

                Directory.SetLastWriteTimeUtc(path, after.ModifyDate);
            }

            return 0;
        }

        /// <summary>
        /// Метод удаления файла
        /// </summary>
        /// <param name="fileInfo">Данные о файле, которые надо удалить</param>
        /// <returns>Статус операции</returns>
        public int DeleteFile(ref FileSystemObjectMetaData fileInfo)
        {
            if (!IsInit
                || fileInfo == null)
            {
                return -1;
            }

            var path = FileHelper.GetAbsolutePath(fileInfo.RelativePath, SyncPath);

            // Deleting a missing file still reports success, so repeated deletes are harmless.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            // The caller's reference is cleared to signal that the object no longer exists.
            fileInfo = null;

            return 0;
        }

        /// <summary>
        /// Метод удаления папки
        /// </summary>
        /// <param name="folderInfo">Данные о папке, которую надо удалить</param>
        /// <returns>Статус операции</returns>
        public int DeleteFolder(ref FileSystemObjectMetaData folderInfo)
        {
            if (!IsInit
                || folderInfo == null)
            {
                return -1;
            }

            var path = FileHelper.GetAbsolutePath(folderInfo.RelativePath, SyncPath);

            if (Directory.Exists(path))
            {
                // The delete is recursive, so all contents go with the folder.
                Directory.Delete(path, true);
            }

            folderInfo = null;

            return 0;
        }

        /// <summary>
        /// Метод переноса файла
        /// </summary>
        /// <param name="before">Данные о файле до переноса</param>
        /// <param name="after">Данные о файле ПОСЛЕ переноса</param>
        /// <returns>Статус операции</returns>
        public int MoveFile(FileSystemObjectMetaData before,
            ref FileSystemObjectMetaData after)
        {
            if (!IsInit
                || before == null
                || after == null)
            {
                return -1;
            }

            var sourcePath = FileHelper.GetAbsolutePath(before.RelativePath, SyncPath);
            var destPath = FileHelper.GetAbsolutePath(after.RelativePath, SyncPath);

            // The move happens only if the source exists and the destination's parent folder
            // already exists. No parent folders are created.
            if (File.Exists(sourcePath) && Directory.Exists(FileHelper.GetAbsolutePath(after.ParentRelativePath, SyncPath)))
            {
                // File.Move throws if destPath already exists.
                File.Move(sourcePath, destPath);
            }

            // The moved file keeps the source's dates, so a move is not seen as a modification.
            if (before != null)
            {
                File.SetCreationTimeUtc(destPath, before.CreationDate);

                File.SetLastWriteTimeUtc(destPath, before.ModifyDate);
            }
            else
            {
                File.SetCreationTimeUtc(destPath, after.CreationDate);

                File.SetLastWriteTimeUtc(destPath, after.ModifyDate);
            }

            var fi = new FileInfo(destPath);

            var md5Hash = FileHelper.GetMd5Hash(destPath);

            // Metadata is rebuilt from destPath and hashed there, so it describes the file at its
            // new location.
            after = new FileSystemObjectMetaData(fi, SyncPath, md5Hash);

            return 0;
        }

        /// <summary>
        /// Метод переноса папки
        /// </summary>
        /// <param name="before">Данные о папке до переноса</param>
        /// <param name="after">Данные о папке ПОСЛЕ переноса</param>
        /// <returns>0 в случае успешного переноса. <c>-1</c>, если возникла ошибка</returns>
        public int MoveFolder(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after)
        {
            if (!IsInit
                || before == null
                || after == null)
            {
                return -1;
            }

            var sourcePath = FileHelper.GetAbsolutePath(before.RelativePath, SyncPath);
            var destPath = FileHelper.GetAbsolutePath(after.RelativePath, SyncPath);

            // The destination parent must already exist, and Directory.Move throws if destPath
            // exists.
            if (Directory.Exists(sourcePath) && Directory.Exists(FileHelper.GetAbsolutePath(after.ParentRelativePath, SyncPath)))
            {
                Directory.Move(sourcePath, destPath);
            }

            if (before != null)
            {
                Directory.SetCreationTimeUtc(destPath, before.CreationDate);

                Directory.SetLastWriteTimeUtc(destPath, before.ModifyDate);
            }
            else
            {
                Directory.SetCreationTimeUtc(destPath, after.CreationDate);

                Directory.SetLastWriteTimeUtc(destPath, after.ModifyDate);
            }

            var di = new DirectoryInfo(destPath);

            after = new FileSystemObjectMetaData(di, SyncPath, "");

            return 0;
        }

        /// <summary>
        /// Метод переименования файла
        /// </summary>
        /// <param name="before">Данные о файле до переименования</param>
        /// <param name="after">Данные о файле ПОСЛЕ переименования</param>
        /// <returns>0 в случае успешного переименования. <c>-1</c>, если возникла ошибка</returns>
        public int RenameFile(FileSystemObjectMetaData before,
            ref FileSystemObjectMetaData after)
        {
            if (!IsInit
                || before == null
                || after == null)
            {
                return -1;
            }

            var sourcePath = FileHelper.GetAbsolutePath(before.RelativePath, SyncPath);
            var destPath = FileHelper.GetAbsolutePath(after.RelativePath, SyncPath);

            // The rename is skipped when the target name is taken, so an existing file at destPath
            // is never replaced. That file then receives the source's dates.
            if (File.Exists(sourcePath) && !File.Exists(destPath))
            {
                File.Move(sourcePath, destPath);
            }

            if (before != null)
            {
                File.SetCreationTimeUtc(destPath, before.CreationDate);

                File.SetLastWriteTimeUtc(destPath, before.ModifyDate);
            }
            else
            {
                File.SetCreationTimeUtc(destPath, after.CreationDate);

                File.SetLastWriteTimeUtc(destPath, after.ModifyDate);
            }

            var fi = new FileInfo(destPath);

            var md5Hash = FileHelper.GetMd5Hash(destPath);

            after = new FileSystemObjectMetaData(fi, SyncPath, md5Hash);

            return 0;
        }

        /// <summary>
        /// Метод переименования папки
        /// </summary>
        /// <param name="before">Данные о папке до переименования</param>
        /// <param name="after">Данные о папке ПОСЛЕ переименования</param>
        /// <returns>0 в случае успешного переименования. <c>-1</c>, если возникла ошибка</returns>
        public int RenameFolder(FileSystemObjectMetaData before,
            ref FileSystemObjectMetaData after)
        {
            if (!IsInit
                || before == null
                || after == null)
            {
                return -1;
            }

            var sourcePath = FileHelper.GetAbsolutePath(before.RelativePath, SyncPath);
            var destPath = FileHelper.GetAbsolutePath(after.RelativePath, SyncPath);

            // As with files, an existing folder at the new name is left in place rather than
            // overwritten.
            if (Directory.Exists(sourcePath) && !Directory.Exists(destPath))
            {
                Directory.Move(sourcePath, destPath);
            }

            if (before != null)
            {
                Directory.SetCreationTimeUtc(destPath, before.CreationDate);

                Directory.SetLastWriteTimeUtc(destPath, before.ModifyDate);
            }
            else
            {
                Directory.SetCreationTimeUtc(destPath, after.CreationDate);

                Directory.SetLastWriteTimeUtc(destPath, after.ModifyDate);
            }

            var di = new DirectoryInfo(destPath);

            after = new FileSystemObjectMetaData(di, SyncPath, "");

            return 0;
        }

        /// <summary>
        /// Метод копирования файла
        /// </summary>
        /// <param name="before">Данные об исходном файле</param>
        /// <param name="after">Данные о копии файла</param>
        /// <returns>0 в случае успешного копирования. <c>-1</c>, если возникла ошибка</returns>
        public int CopyFile(FileSystemObjectMetaData before,
            ref FileSystemObjectMetaData after)
        {
            if (!IsInit
                || before == null
                || after == null)
            {
                return -1;
            }

            var sourcePath = FileHelper.GetAbsolutePath(before.RelativePath, SyncPath);
            var destPath = FileHelper.GetAbsolutePath(after.RelativePath, SyncPath);

            // A copy needs an existing source, a free destination name and an existing destination
            // parent. Otherwise nothing is copied.
            if (File.Exists(sourcePath) && !File.Exists(destPath) && Directory.Exists(FileHelper.GetAbsolutePath(after.ParentRelativePath, SyncPath)))
            {
                File.Copy(sourcePath, destPath);
            }

            if (before != null)
            {
                // The copy takes the source's dates, because File.Copy gives the new file its own
                // creation time.
                File.SetCreationTimeUtc(destPath, before.CreationDate);

                File.SetLastWriteTimeUtc(destPath, before.ModifyDate);
            }
            else
            {
                File.SetCreationTimeUtc(destPath, after.CreationDate);

                File.SetLastWriteTimeUtc(destPath, after.ModifyDate);
            }

            var fi = new FileInfo(destPath);

            var md5Hash = FileHelper.GetMd5Hash(destPath);

            after = new FileSystemObjectMetaData(fi, SyncPath, md5Hash);

            return 0;
        }

        /// <summary>
        /// Метод копирования папки
        /// </summary>
        /// <param name="before">Данные об исходной папке</param>
        /// <param name="after">Данные о копии папки</param>
        /// <returns>0 в случае успешного копирования. <c>-1</c>, если возникла ошибка</returns>
        public int CopyFolder(FileSystemObjectMetaData before,
            ref FileSystemObjectMetaData after)
        {
            if (!IsInit
                || before == null
                || after == null)
            {
                return -1;
            }

            var sourcePath = FileHelper.GetAbsolutePath(before.RelativePath, SyncPath);
            var destPath = FileHelper.GetAbsolutePath(after.RelativePath, SyncPath);

            // Unlike CopyFile, this does not check whether destPath already exists. What happens
            // then depends on FileHelper.CopyDirectory.
            if (Directory.Exists(sourcePath) && Directory.Exists(FileHelper.GetAbsolutePath(after.ParentRelativePath, SyncPath)))
            {
                FileHelper.CopyDirectory(sourcePath, destPath);
            }

            if (before != null)
            {
                // Dates are set only on the top folder, not on the copied contents.
                Directory.SetCreationTimeUtc(destPath, before.CreationDate);

                Directory.SetLastWriteTimeUtc(destPath, before.ModifyDate);
            }
            else
            {
                Directory.SetCreationTimeUtc(destPath, after.CreationDate);

                Directory.SetLastWriteTimeUtc(destPath, after.ModifyDate);
            }

            var di = new DirectoryInfo(destPath);

            after = new FileSystemObjectMetaData(di, SyncPath, "");

            return 0;
        }

        /// <summary>
        /// Метод получения размера доступного под заливку данных рабочего объема
        /// в байтах.
        /// </summary>
        /// <returns>Размер доступного под заливку данных рабочего объема в байтах</returns>
        public long GetMaxAllowedSizeOfStorage()
        {
            // The largest long value reports an unlimited quota, so size checks in sync logic
            // always pass.
            return Int64.MaxValue;
        }

        /// <summary>
        /// Метод получения размера заполненного данными рабочего объема в байтах
        /// </summary>
        public long GetCurrentSizeOfStorage()
        {
            // Usage is always reported as zero, regardless of what the folder holds.
            return 0L;
        }

        /// <summary>
        /// Данные аккаунта пользователя
        /// </summary>
        public TORVOVIADiskAccountInfo AccountSettings
        {
            get; set;
        }

        /// <summary>
        /// Глобальные настройки программы
        /// </summary>
        public TORVOVIADiskGlobalSettings GlobalSettings
        {
            get; set;
        }

        /// <summary>
        /// Флаг, сообщающий объекту его готовность возвращать все нужные данные
        /// </summary>
        public bool IsInit
        {
            get; set;
        }

        /// <summary>
        /// Репозиторий синхронизации
        /// </summary>
        public LastSyncRepository SyncRepository
        {
            get; set;
        }

        /// <summary>
        /// Метод получения потока данных файла для чтения
        /// </summary>
        /// <param name="fileInfo">Информация о файле</param>
        /// <param name="offset">Смещение от начала файла</param>
        /// <returns>Поток данных</returns>
        public Stream GetStreamOfFile(FileSystemObjectMetaData fileInfo, long? offset = null)
        {
            if (!IsInit || fileInfo == null)
            {
                return null;
            }

            var path = FileHelper.GetAbsolutePath(fileInfo.RelativePath, SyncPath);

            if (File.Exists(path))
            {
                // FileShare.ReadWrite and Delete let other code write, rename or delete the file
                // while this stream is open. The caller owns the stream and must dispose it.
                Stream stream = System.IO.LongPath.File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

                // The offset is applied only to seekable streams. Otherwise reading starts at the
                // beginning.
                if (offset != null && stream != null && stream.CanSeek)
                {
                    stream.Position = (long)offset;
                }

                return stream;
            }

            return null;
        }

        /// <summary>
        /// Метод получения информации о файловом объекте по его относительному пути.
        /// Если объекта не существует, возвращает null.
        /// </summary>
        /// <param name="relativePath">Относительный путь к файлу</param>
        /// <returns>Информация о файле или null в случае ошибки</returns>
        public FileSystemObjectMetaData GetFileSystemObjectMetaDataByRelativePath(string relativePath, bool fillAdditionalHashes = false)
        {
            // This method does not check IsInit, so the path is built from whatever SyncPath
            // currently holds.
            FileSystemObjectMetaData metaData = null;

            var path = FileHelper.GetAbsolutePath(relativePath, SyncPath);

            FileSystemInfo fso = null;

            if (File.Exists(path))
            {
                fso = new FileInfo(path);
            }

            // The directory check runs second, so if both checks succeed the directory info is
            // used.
            if (Directory.Exists(path))
            {
                fso = new DirectoryInfo(path);
            }

            if (fso != null)
            {
                metaData = new FileSystemObjectMetaData(fso, SyncPath, "");
                var hash = FileHelper.GetMd5Hash(path);

                // Only files get a range. Folders get an empty one, as in GetAllFileSystemObject.
                if (fso is FileInfo)
                {
                    metaData.RangeMD5 = FileSystemObjectMetaData.FormatFullMD5Range(metaData.Size, hash);
                }
                else
                {
                    metaData.RangeMD5 = string.Empty;
                }
            }

            return metaData;
        }

        public FileSystemObjectMetaData GetRefreshedFileSystemObjectMetaData(FileSystemObjectMetaData prevValue)
        {
            return GetFileSystemObjectMetaDataByRelativePath(prevValue.RelativePath);
        }

        /// <summary>
        /// The file read from the first byte of the range.
        /// </summary>
        public Stream GetStreamOfFile(FileSystemObjectMetaData fileInfo, Range rangeInfo)
        {
            return GetStreamOfFile(fileInfo, rangeInfo == null ? (long?)null : rangeInfo.StartIndex);
        }

        /// <summary>
        /// No rights are kept on this side: every object has the default rights.
        /// </summary>
        public int UpdateAccessRights(string relativePath, int accessRightsAsInt)
        {
            return (int)Constants.DEFAULT_RIGHTS_VALUE;
        }

        /// <summary>
        /// Метод проверки файла по списку исключений
        /// </summary>
        public bool IsAllowed(FileSystemObjectMetaData fileSystemObjectMetaData)
        {
            // Nothing is excluded on this side. All filtering is left to the caller.
            return true;
        }

        /// <summary>
        /// No chunk history is kept, so every file looks as if it was never synced before.
        /// </summary>
        public ChunkedFileMetaData GetPrevSyncMetaData(FileSystemObjectMetaData fileInfo)
        {
            return null;
        }
    }
}
