/*
 * Implements the sync provider on top of a local folder: every operation maps a relative path from
 * FileSystemObjectMetaData onto SyncPath, rejects paths outside that root, and touches the disk
 * through long-path File and Directory helpers. Init must run first, because nearly every public
 * method returns -1, null or false while IsInit is false. Write operations run their disk work
 * inside Execute, which clears the read-only flag before the work and reapplies the saved flags
 * afterwards; on success they replace the caller's metadata with a fresh reading of the object.
 * Stream downloads go through CopyFileFromStream, which writes to a temp file, saves progress
 * checkpoints in SyncRepository so an interrupted transfer can resume, then moves the finished
 * file into place.
 */
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Data;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;
using NormeVio.Presentation.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
// Задействуем префиксы библиотеки длинных путей
using File = System.IO.LongPath.File;
using Directory = System.IO.LongPath.Directory;
using FileSystemInfo = System.IO.LongPath.FileSystemInfo;
using LongPathFileAttributes = System.IO.LongPath.LongPathFileAttributes;
using LongPathCommon = System.IO.LongPath.LongPathCommon;
using System.Windows.Forms;

namespace NormeVio.DomainModel.Logic
{
    /// <summary>
    /// Поставщик данных для файловой синхронизации
    /// </summary>
    public class FileSyncProvider : ISyncProvider
    {
        /// <summary>
        /// Настройки аккаунта
        /// </summary>
        public TORVOVIADiskAccountInfo AccountSettings { get; set; }

        /// <summary>
        /// Инициализированы ли все переменные?
        /// </summary>
        public bool IsInit { get; set; }

        /// <summary>
        /// Глобальные настройки
        /// </summary>
        public TORVOVIADiskGlobalSettings GlobalSettings { get; set; }

        /// <summary>
        /// Репозиторий поставщика данных синхранизации
        /// </summary>
        public LastSyncRepository SyncRepository { get; set; }

        /// <summary>
        /// Пусть синхронизации
        /// </summary>
        private string SyncPath;

        /// <summary>
        /// Указывает, что фиксирован ли путь синхронизации
        /// </summary>
        public bool lockPath;

        /// <summary>
        /// Проверка локального пути
        /// </summary>
        public FilePathChecker FilePathChecker { get; set; }

        /// <summary>
        /// Инициализация поставщика данных
        /// </summary>
        /// <param name="accountSettings">Параметры аккаунта</param>
        /// <param name="globalSettings">Глобальные настройки</param>
        /// <param name="syncRepository">Репозиторий синхронизации</param>
        public void Init(TORVOVIADiskAccountInfo accountSettings, TORVOVIADiskGlobalSettings globalSettings, LastSyncRepository syncRepository, FilePathChecker filePathChecker)
        {
            // Nothing is stored unless all three of account settings, global settings and
            // repository are non-null, so IsInit stays false and the provider keeps refusing work;
            // the path checker itself may be null here.
            if ((accountSettings != null) && (globalSettings != null) && (syncRepository != null))
            {
                this.AccountSettings = accountSettings;
                this.GlobalSettings = globalSettings;
                this.SyncRepository = syncRepository;
                FilePathChecker = filePathChecker;
                // A path fixed by the constructor with lockPath set wins over the account's path,
                // so such a provider keeps working in its own folder.
                if (!lockPath)
                {
                    SyncPath = accountSettings.SyncPath;
                }
                IsInit = true;
            }
        }

        /// <summary>
        /// Leaves SyncPath unset; Init later takes it from the account settings.
        /// </summary>
        public FileSyncProvider()
        {

        }

        /// <summary>
        /// With lockPath true, later Init calls keep this path instead of the account's SyncPath.
        /// </summary>
        public FileSyncProvider(string path, bool lockPath = false)
        {
            SyncPath = path;
            this.lockPath = lockPath;
        }

        /// <summary>
        /// Указывает, что путь проверки является производным от пути для синхронизации
        /// </summary>
        /// <param name="checkPath"></param>
        /// <returns></returns>
        private bool IsValidPath(string checkPath)
        {
            // Accepts only paths strictly below the root, never the root itself: with SyncPath
            // "C:\Sync\" both "C:\Sync" and "C:\Sync\" trim to 7 characters and fail, while
            // "C:\Sync\a" (9 characters) passes; with no SyncPath only the segment check applies.
            return IsWithinSyncPath(checkPath) &&
                   (String.IsNullOrEmpty(this.SyncPath) ||
                    checkPath.TrimEnd('\\', '/').Length > this.SyncPath.TrimEnd('\\', '/').Length);
        }

        /// <summary>
        /// Указывает, что путь совпадает с путем для синхронизации или лежит внутри него
        /// </summary>
        private bool IsWithinSyncPath(string checkPath)
        {
            // An uninitialised provider treats every path as outside its root, which also makes
            // UpdateAccessRights skip its work.
            if ((IsInit == false) || String.IsNullOrEmpty(checkPath))
            {
                return false;
            }
            string remainder = checkPath;
            if (!String.IsNullOrEmpty(this.SyncPath))
            {
                string basePath = this.SyncPath.TrimEnd('\\', '/');
                // The prefix test ignores case, matching Windows path rules, so "c:\sync\a" is
                // accepted for a root of "C:\Sync".
                if (!checkPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                // Stops a sibling folder sharing the prefix from passing: for root "C:\Sync",
                // "C:\Sync2\a" matches the prefix but the next character is '2', so it is
                // rejected.
                if ((checkPath.Length > basePath.Length) &&
                    (checkPath[basePath.Length] != '\\') && (checkPath[basePath.Length] != '/'))
                {
                    return false;
                }
                remainder = checkPath.Substring(basePath.Length);
            }
            // Only the part after the root is split, so segments of the root itself are not
            // checked.
            foreach (string segment in remainder.Split('\\', '/'))
            {
                // Rejects a segment made only of dots and trailing spaces that contains "..", such
                // as "..", "..." or ".. "; a name like "a..b" keeps letters after trimming and is
                // allowed.
                if ((segment.IndexOf("..", StringComparison.Ordinal) >= 0) && (segment.TrimEnd('.', ' ').Length == 0))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Lists the entries of one folder, or of the sync root, as metadata with relative paths.
        /// </summary>
        public List<FileSystemObjectMetaData> GetAllFileSystemObject(FileSystemObjectMetaData folderInfo = null)
        {
            List<FileSystemObjectMetaData> result = new List<FileSystemObjectMetaData>();
            // The empty list allocated above is not returned here; callers see null for an
            // uninitialised provider and an empty list for an empty folder.
            if (!IsInit)
            {
                return null;
            }
            string path = SyncPath;
            // If the requested folder no longer exists on disk, the listing silently falls back to
            // the sync root instead of failing.
            if ((folderInfo != null) &&
                (Directory.Exists(FileHelper.GetAbsolutePath(folderInfo.RelativePath, this.SyncPath))))
            {
                path = FileHelper.GetAbsolutePath(folderInfo.RelativePath, this.SyncPath);
            }
            List<FileSystemInfo> fileSystemInfos = FileHelper.GetAllFileSystemInfo(path);

            if (fileSystemInfos != null)
            {
                foreach (FileSystemInfo fileSystemInfo in fileSystemInfos)
                {
                    // Entries are built with an empty MD5, so this listing never reads file
                    // contents.
                    result.Add(new FileSystemObjectMetaData(fileSystemInfo, this.SyncPath, String.Empty));
                }
            }
            return result;
        }

        /// <summary>
        /// Hands the whole sync root to LSRTreeHelper, which fills the tree and adds to fullSize;
        /// false only means the provider is not ready or no tree was given.
        /// </summary>
        public bool MapFileSystemObjectsOnTree(LSRTree LSRTree, LSRNodeType nodeType, CacheFileMetaDataController cacheController, ref long fullSize)
        {
            if ((!IsInit) || (LSRTree == null))
            {
                return false;
            }

            // The path checker and cache controller are passed through, so filtering and cached
            // hashes are decided by the helper, not here.
            LSRTreeHelper.FillLSRTreeByLocalSystemInfo(SyncPath, LSRTree, nodeType, FilePathChecker, cacheController, ref fullSize);
            return true;
        }

        /// <summary>
        /// Creates a folder at the metadata's relative path; returns 0 on success or when the
        /// folder already exists, -1 on refusal.
        /// </summary>
        public int AddFolder(ref FileSystemObjectMetaData folderInfo)
        {
            if (!IsInit || (folderInfo == null))
            {
                return -1;
            }
            string path = folderInfo.RelativePath;
            // The absolute path is built and checked before any disk work, so a path outside the
            // root is rejected without touching rights or files.
            if (!IsValidPath(FileHelper.GetAbsolutePath(path, this.SyncPath)))
            {
                return -1;
            }
            // Execute clears read-only on the parent and target before the delegate runs and
            // reapplies the saved flags afterwards, even if the delegate throws.
            int result = Execute(folderInfo,
                                 delegate
                                 {
                                     string absolutePath = FileHelper.GetAbsolutePath(path, this.SyncPath);
                                     if (!Directory.Exists(absolutePath))
                                     {
                                         Directory.Create(absolutePath);
                                     }
                                     return 0;
                                 });
            if (result == 0)
            {
                // The caller's reference is replaced with metadata read back from disk, so it
                // reflects real timestamps rather than the requested ones.
                folderInfo = GetRefreshedFileSystemObjectMetaData(folderInfo);
            }
            return result;
        }

        /// <summary>
        /// Writes a whole file from a byte array and stamps it with the requested creation and
        /// modification times.
        /// </summary>
        public int AddFile(ref FileSystemObjectMetaData fileInfo, byte[] content)
        {
            if (!IsInit || (fileInfo == null) || (content == null))
            {
                return -1;
            }
            string fileRelativePath = fileInfo.RelativePath;
            if (!IsValidPath(FileHelper.GetAbsolutePath(fileRelativePath, this.SyncPath)))
            {
                return -1;
            }
            // The dates are copied into locals before the delegate so the closure does not read
            // them through the ref parameter.
            DateTime fileCreationDate = fileInfo.CreationDate;
            DateTime fileModifyDate = fileInfo.ModifyDate;
            int result = Execute(fileInfo,
                                 delegate
                                 {
                                     string filePath = FileHelper.GetAbsolutePath(fileRelativePath, this.SyncPath);
                                     // An existing file is left untouched, so its content is kept
                                     // and only its timestamps are changed below.
                                     if (!System.IO.File.Exists(filePath))
                                     {
                                         System.IO.File.WriteAllBytes(filePath, content);
                                     }
                                     // Times are applied in both cases, so an existing file still
                                     // ends up with the dates from the metadata.
                                     File.SetFileTime(filePath, fileCreationDate, fileModifyDate);
                                     return 0;
                                 }
                                 );
            if (result == 0)
            {
                fileInfo = GetRefreshedFileSystemObjectMetaData(fileInfo);
            }
            return result;
        }

        /// <summary>
        /// Stream variant of AddFile; with no previous state the resumable copy skips the overwrite
        /// conflict check.
        /// </summary>
        public int AddFile(ref FileSystemObjectMetaData fileInfo, Stream stream)
        {
            if (!IsInit || (fileInfo == null) || (stream == null))
            {
                return -1;
            }

            // Passing null as the previous state tells CopyFileFromStream there is no local
            // version whose hash must be compared.
            return CopyFileFromStream(null, ref fileInfo, stream);
        }

        /// <summary>
        /// Копирует файл из потока. Если не удалось скопировать файл в один поток, то
        /// временный файл сохраняется, и в следующий раз если файл для копирования не изменился,
        /// то докачка файла продолжится с момента обрыва
        /// </summary>
        /// <param name="after">Состояние файла после изменений</param>
        /// <param name="stream">Поток с данными файла</param>
        /// <returns>Результат выполнения операции</returns>
        protected int CopyFileFromStream(FileSystemObjectMetaData beforeUpdate, ref FileSystemObjectMetaData after, Stream stream)
        {
            // A ref parameter cannot be captured by an anonymous method, so a plain local copy is
            // used inside the delegate and the ref is updated only after Execute returns.
            FileSystemObjectMetaData withoutRefFileInfo = after;
            int result = Execute(withoutRefFileInfo,
                                 delegate
                                 {
                                     FileStream absoluteDestinationFileStream = null;
                                     try
                                     {
                                         // The check runs inside the try, so the finally below
                                         // still closes the caller's stream when the path is
                                         // refused.
                                         if (!IsValidPath(FileHelper.GetAbsolutePath(withoutRefFileInfo.RelativePath, SyncPath)))
                                         {
                                             return -1;
                                         }
                                         using (PerformanceLogger logger = new PerformanceLogger())
                                         {
                                             AppendByteHandler absoluteDestinationAppendByteHandler = null;
                                             AppendByteHandler relativeDestinationAppendByteHandler = null;

                                             // A saved checkpoint is reused only when its MD5
                                             // matches the incoming file; otherwise
                                             // GetPrevSyncMetaData deletes it and a new one is
                                             // started.
                                             ChunkedFileMetaData currentChunkedFile = GetPrevSyncMetaData(withoutRefFileInfo);
                                             if (currentChunkedFile == null)
                                             {
                                                 // A new checkpoint records a download direction
                                                 // (remote to local) and a random temp name, so
                                                 // several downloads never share a temp file.
                                                 currentChunkedFile = new ChunkedFileMetaData(withoutRefFileInfo);
                                                 currentChunkedFile.MetaDataCreateDate = DateTime.UtcNow;
                                                 currentChunkedFile.IsFromLocalToRemote = false;
                                                 currentChunkedFile.AbsoluteSyncPath = SyncPath;
                                                 currentChunkedFile.TempFileName = System.IO.Path.GetRandomFileName();
                                                 // The temp file lives in the ".TORVOVIADisk" folder
                                                 // under the sync root. This keeps the final Move on
                                                 // the same volume as the destination.
                                                 currentChunkedFile.TempFileRelativePath =
                                                     String.Format("{0}\\{1}", ".TORVOVIADisk", currentChunkedFile.TempFileName);
                                             }

                                             // The temp file path is resolved under the sync root,
                                             // which places it inside the ".TORVOVIADisk" folder;
                                             // that folder must exist for the open below to
                                             // succeed.
                                             string absoluteDestinationFilePath = FileHelper.GetAbsolutePath(currentChunkedFile.TempFileRelativePath, SyncPath);
                                             Stream absoluteSourceFileStream = stream;

                                             // OpenOrCreate keeps any bytes from an earlier
                                             // interrupted attempt, which is what allows the copy
                                             // to resume at the saved offset.
                                             absoluteDestinationFileStream =
                                                 File.Open(
                                                            absoluteDestinationFilePath,
                                                            FileMode.OpenOrCreate,
                                                            FileAccess.ReadWrite,
                                                            FileShare.Read | FileShare.Write | FileShare.Delete
                                                          );
                                             bool isDownloaded = true;
                                             // The byte count saved before this attempt is the
                                             // base that both progress handlers add to, since
                                             // CopyStream reports bytes appended in this call
                                             // only.
                                             long prevValueOfDownloadedBytes = currentChunkedFile.SizeOfDownloadedBytes;
                                             // Скачан ли уже файл, если нет, то докачиваем его, иначе просто выполняем перемещение и удаление мета-данных
                                             if (currentChunkedFile.SizeOfDownloadedBytes != currentChunkedFile.Size)
                                             {
                                                 isDownloaded = false;
                                                 // Устанавливаем указатели на позицию обрыва, чтобы докачать с этого момента
                                                 FileHelper.SetPositionOnStream(absoluteSourceFileStream, prevValueOfDownloadedBytes);
                                                 // Both streams are moved to the same offset so the
                                                 // source bytes after the break land at the matching
                                                 // place in the temp file; the source must therefore
                                                 // support seeking or skipping.
                                                 FileHelper.SetPositionOnStream(absoluteDestinationFileStream, prevValueOfDownloadedBytes);

                                                 // Создаем обработчик, который сохраняет токущий прогресс скачивания абсолютного временного файла каждые 20 мб
                                                 #region Код обработчика который сохраняет токущий прогресс скачивания абсолютного временного файла каждые 20 мб
                                                 if (absoluteDestinationAppendByteHandler == null)
                                                 {
                                                     absoluteDestinationAppendByteHandler =
                                                         delegate(long appendedBytes, string path)
                                                         {
                                                             // Total progress is the earlier count plus this
                                                             // run's bytes, e.g. 30 MB saved before plus 5 MB
                                                             // appended gives 35 MB.
                                                             long fullSizeFileDownload = appendedBytes + prevValueOfDownloadedBytes;
                                                             // Saves only when the total crosses a 20 MiB
                                                             // (20971520-byte) boundary: with 25 MB stored,
                                                             // reaching 39 MB keeps the quotient 1 and skips the
                                                             // save, while 41 MB gives 2 and saves, limiting
                                                             // repository writes on large files.
                                                             if (SyncRepository != null &&
                                                                 fullSizeFileDownload / 20971520L != currentChunkedFile.SizeOfDownloadedBytes / 20971520L)
                                                             {
                                                                 currentChunkedFile.SizeOfDownloadedBytes = fullSizeFileDownload;
                                                                 SyncRepository.SaveChunkedFileMetaData(currentChunkedFile);
                                                             }
                                                         };
                                                 }
                                                 #endregion

                                                 // Создаем обработчик, который сохраняет токущий прогресс скачивания относительного временного файла
                                                 #region Код обработчика который сохраняет токущий прогресс скачивания относительного временного файла
                                                 if (relativeDestinationAppendByteHandler == null)
                                                 {
                                                     // This handler saves progress on every call, without
                                                     // the 20 MiB throttle used by the first one.
                                                     relativeDestinationAppendByteHandler =
                                                         delegate(long appendedBytes, string path)
                                                         {
                                                             long fullSizeFileDownload = appendedBytes + prevValueOfDownloadedBytes;
                                                             if (SyncRepository != null)
                                                             {
                                                                 currentChunkedFile.SizeOfDownloadedBytes = fullSizeFileDownload;
                                                                 SyncRepository.SaveChunkedFileMetaData(currentChunkedFile);
                                                             }
                                                             // Marks the file complete once the stored size is
                                                             // reached; the value set here is overwritten right
                                                             // after CopyStream returns.
                                                             isDownloaded = currentChunkedFile.Size <= fullSizeFileDownload;
                                                         };
                                                 }
                                                 #endregion
                                                 // Синхронно выполняем копирование
                                                 int copyStreamResult = FileHelper.CopyStream(absoluteSourceFileStream, absoluteDestinationFileStream, absoluteDestinationAppendByteHandler, relativeDestinationAppendByteHandler);
                                                 // The final decision comes from CopyStream's return
                                                 // code alone: 0 means complete, anything else leaves
                                                 // the temp file for a later resume.
                                                 isDownloaded = (copyStreamResult == 0);
                                             }

                                             // When the checkpoint already showed all bytes
                                             // downloaded, the copy above was skipped and
                                             // execution comes straight here to finish the move.
                                             if (isDownloaded)
                                             {
                                                 // Проверяем, чтобы не перезаписать файл, изменение над которым еще не обработаны
                                                 if (beforeUpdate != null && !String.IsNullOrEmpty(beforeUpdate.MD5))
                                                 {
                                                     // The current local file is hashed and compared with
                                                     // the hash the caller saw before the update; this
                                                     // path is resolved against AccountSettings.SyncPath,
                                                     // not SyncPath, and the two differ only when the
                                                     // constructor locked the path.
                                                     string md5OfPathBeforeUpdate = FileHelper.GetMd5Hash(FileHelper.GetAbsolutePath(beforeUpdate.RelativePath, AccountSettings.SyncPath));
                                                     if (md5OfPathBeforeUpdate != beforeUpdate.MD5)
                                                     {
                                                         // A mismatch means the local file changed after the
                                                         // caller read it, so the download is not moved over
                                                         // it and the conflict exception escapes to the
                                                         // caller.
                                                         throw new TORVOVIADiskConflictException(String.Format("FileSyncProvider->CopyFileFromStream возникло исключение (TORVOVIADiskConflictException,  ExpectedMD5HashValue={0},  ActualMD5HashValue={1})!", beforeUpdate.MD5, md5OfPathBeforeUpdate));
                                                     }
                                                 }
                                                 // The temp file keeps its own creation date but
                                                 // takes the remote modification date, so the moved
                                                 // file shows the server's modify time.
                                                 File.SetFileTime(
                                                                   absoluteDestinationFilePath,
                                                                   FileSystemInfo.GetFileInfo(absoluteDestinationFilePath).createDate,
                                                                   withoutRefFileInfo.ModifyDate
                                                                 );
                                                 // Перемещаем файл
                                                 string absoluteSourceFilePath = FileHelper.GetAbsolutePath(currentChunkedFile.RelativePath, SyncPath);
                                                 // The variable named as the source is the final
                                                 // destination: the temp file is moved onto the real
                                                 // relative path of the synced file.
                                                 File.Move(absoluteDestinationFilePath, absoluteSourceFilePath);


                                                 if (SyncRepository != null)
                                                 {
                                                     // The checkpoint is removed only after a successful
                                                     // move, so a failed move leaves it for the next
                                                     // attempt.
                                                     SyncRepository.DeleteChunkedFileMetaData(currentChunkedFile.RelativePath, currentChunkedFile.IsFromLocalToRemote);
                                                 }
                                                 return 0;
                                             }
                                             else
                                             {
                                                 if (SyncRepository != null)
                                                 {
                                                     // An incomplete download saves the checkpoint with
                                                     // its last recorded byte count, so the next call
                                                     // with the same MD5 resumes from there.
                                                     SyncRepository.SaveChunkedFileMetaData(currentChunkedFile);
                                                 }
                                                 return -1;
                                             }
                                         }
                                     }
                                     catch (ThreadAbortException)
                                     {
                                         // Thread aborts are rethrown so cancelling a sync thread
                                         // is not turned into an ordinary -1 result.
                                         throw;
                                     }
                                     catch (TORVOVIADiskConflictException)
                                     {
                                         // Conflicts are rethrown so the caller can handle the
                                         // clash instead of seeing a plain failure code.
                                         throw;
                                     }
                                     catch (Exception exception)
                                     {
                                         // Any other error is logged and reported as -1, leaving
                                         // the checkpoint and temp file from the last save in
                                         // place.
                                         LogWriter.Instance.Write(exception);
                                         return -1;
                                     }
                                     finally
                                     {
                                         // Both streams are closed on every exit path, including
                                         // the caller's source stream, so the caller must not use
                                         // that stream after this call.
                                         FileHelper.CloseStreams(new Stream[] { stream , absoluteDestinationFileStream });
                                     }
                                 });
            // Metadata is refreshed only on success, so on failure the caller keeps the metadata
            // it passed in.
            if (result == 0)
            {
                after = GetRefreshedFileSystemObjectMetaData(after);
            }
            return result;
        }

        /// <summary>
        /// Возвращает информацию о том, что был ли стандартный механизм не обработанным и 
        /// требует ли он докачки
        /// </summary>
        /// <param name="fileInfo">Состояние файла после изменений</param>
        /// <returns>Результат операции</returns>
        public ChunkedFileMetaData GetPrevSyncMetaData(FileSystemObjectMetaData fileInfo)
        {
            // The constant is passed to ChunkedFileMetaData so the global setting is honoured when
            // looking up a checkpoint.
            const bool ignoreGlobalSettingStatus = false;
            ChunkedFileMetaData result = null;
            if (fileInfo != null)
            {
                // With null input no lookup happens, result stays null, and the hash check below
                // is skipped.
                result = ChunkedFileMetaData.GetPrevSyncMetaData(SyncRepository, AccountSettings.SyncPath, fileInfo.RelativePath, ignoreGlobalSettingStatus);
            }

            // Если хэш-сумма не совпадает, у нас осталась информация о сохранении предыдущей чекпоинта
            if (result != null && result.MD5 != fileInfo.MD5)
            {
                // A checkpoint whose MD5 differs from the incoming file belongs to an older
                // version; it is deleted so its partial bytes are never mixed into the new
                // content.
                ChunkedFileMetaData.Delete(SyncRepository, AccountSettings.SyncPath, result);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Получает массив байт потока
        /// </summary>
        /// <param name="stream"> Входной поток </param>
        /// <returns> Массив прочитанных байт </returns>
        static private byte[] GetStreamBytes(Stream stream)
        {
            // Обнуляем текущий указатель
            stream.Position = 0;

            // Resets the position to 0, so the stream must be seekable, and returns the bytes from
            // the start regardless of where the caller left it.
            byte[] result = null;
            const int BUFFET_SIZE = 1024;    // кол-во байт считаемых за раз
            // A 1024-byte buffer is reused for every read; only full buffers are appended whole.
            byte[] readed = new byte[BUFFET_SIZE];

            // Список хранит прочитанные байты. Добавлять будем по BUFFER_SIZE,
            // при достижении конца потока добавят только оставшиеся байты
            List<byte> bytes = new List<byte>();
            long totalCount = 0;
            while (true)
            {
                // Читаем байты
                int count = stream.Read(readed, 0, readed.Length);
                // A 2048-byte file reads 1024, 1024 and then 0, ending here after two full chunks.
                if (count == 0)
                {
                    // Достигнут конец потока - выходим
                    break;
                }
                else if (count == readed.Length)
                {
                    // Необходимо считать еще байтов - добавляем
                    bytes.AddRange(readed);
                }
                else
                {
                    // Последняя порция считанных байтов - добавляем их в буфер
                    // Копируем только считанные байты,
                    // остальные в буфере от прошлого чтения - не актуальны.
                    byte[] subReaded = new byte[count];
                    // A 2500-byte file reads 1024, 1024 and then 452; only the 452 fresh bytes are
                    // copied, since the rest of the buffer still holds data from the previous
                    // read.
                    Array.Copy(readed, subReaded, count);
                    bytes.AddRange(subReaded);
                    // Any read shorter than the buffer is treated as the last one, so the loop
                    // ends without waiting for a zero-length read.
                    break;
                }
                // Увеличиваем общее количество считанных байт.
                totalCount += count;
            }
            // Преобразуем в массив byte[]
            result = bytes.ToArray();
            return result;
        }

        /// <summary>
        /// Возвращает содержимое файла, если файл не имеет содержимое, вернет массив байт с нулевой длиной
        /// </summary>
        /// <param name="fileInfo">Состояние файла после изменений</param>
        /// <returns>Содержимое файла</returns>
        public byte[] GetContentOfFile(FileSystemObjectMetaData fileInfo)
        {
            // Null is returned when the provider is not ready, the file is missing or the path is
            // outside the root; an existing empty file yields a zero-length array.
            byte[] result = null;
            if (!IsInit || (fileInfo == null))
            {
                return result;
            }
            string path = FileHelper.GetAbsolutePath(fileInfo.RelativePath, this.SyncPath);
            // Existence is checked before the path, so a missing file returns null without
            // reaching the root validation.
            if (File.Exists(path) && IsValidPath(path))
            {
                FileStream fileStream = File.Open(
                                                   path,
                                                   FileMode.Open,
                                                   FileAccess.Read,
                                                   FileShare.Read | FileShare.Write | FileShare.Delete
                                                 );
                try
                {
                    // The whole file is read into memory, so memory use grows with the file size.
                    result = GetStreamBytes(fileStream);
                }
                finally
                {
                    // The stream is closed even if reading throws, and the exception then
                    // propagates to the caller.
                    FileHelper.CloseStream(fileStream);
                }
            }
            return result;
        }

        /// <summary>
        /// Replaces a file's whole content from a byte array and then sets its timestamps.
        /// </summary>
        public int ChangeFile(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after, byte[] content)
        {
            if (!IsInit || (after == null))
            {
                return -1;
            }
            // The before state is not required here; when it is null, SetTimeParams falls back to
            // the dates in after.
            string path = FileHelper.GetAbsolutePath(after.RelativePath, this.SyncPath);
            if (!IsValidPath(path))
            {
                return -1;
            }
            // FileMode.Create truncates an existing file, so the new content fully replaces the
            // old; this write does not run inside Execute, so read-only flags are not cleared
            // first.
            using (FileStream fileStream =
                    File.Open(
                               path,
                               FileMode.Create,
                               FileAccess.ReadWrite,
                               FileShare.Read | FileShare.Write | FileShare.Delete
                             )
                  )
            {
                // Запись данных в файл
                fileStream.Write(content, 0, content.Length);
            }

            // When before is known its dates are applied, so the rewritten file keeps the original
            // creation and modification times rather than those in after.
            SetTimeParams(before, path, after.CreationDate, after.ModifyDate);
            after = GetRefreshedFileSystemObjectMetaData(after);
            return 0;
        }

        /// <summary>
        /// Изменение файла
        /// </summary>
        /// <param name="before">Состояние файла до изменений</param>
        /// <param name="after">Состояние файла после изменений</param>
        /// <param name="stream">Байты файла</param>
        /// <returns>Результат разрешения</returns>
        public int ChangeFile(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after, Stream stream)
        {
            // Unlike AddFile, a before state is required, because it supplies the hash
            // CopyFileFromStream compares to detect a local change before overwriting.
            if (!IsInit || (before == null) || (stream == null))
            {
                return -1;
            }

            return CopyFileFromStream(before, ref after, stream);
        }

        /// <summary>
        /// Разрешение изменения на запись в файл
        /// </summary>
        /// <param name="fileSystemObjectMetaData">Информация о файле</param>
        /// <param name="parentAccessRightTypeAsInt">Информация о правах родительской папки</param>
        /// <param name="accessRightTypeAsInt">Информация о доступе для исходного файла</param>
        protected void DisableReadOnly(FileSystemObjectMetaData fileSystemObjectMetaData, ref int parentAccessRightTypeAsInt, ref int accessRightTypeAsInt)
        {
            // Если что-то пойдет не так, говорим что права не обнаружены
            parentAccessRightTypeAsInt = (int)Constants.DEFAULT_RIGHTS_VALUE;
            // Both outputs start at the default value, so a null object or a failed lookup is
            // reported as rights not found.
            accessRightTypeAsInt = (int)Constants.DEFAULT_RIGHTS_VALUE;
            if (fileSystemObjectMetaData != null)
            {
                // Обновляем права родительского файла для того чтобы мы могли удалить, 
                // переименовать и переместить целевой файл
                if (!String.IsNullOrEmpty(fileSystemObjectMetaData.ParentRelativePath))
                {
                    // The parent is made writable as well as the target, because deleting,
                    // renaming or moving an entry needs write access to its folder.
                    parentAccessRightTypeAsInt = UpdateAccessRights(fileSystemObjectMetaData.ParentRelativePath, 
                        (int)(NormeVio.Common.FileSystemRights.Read | NormeVio.Common.FileSystemRights.Write));
                }
                // Обновляем права целевого объекта
                accessRightTypeAsInt = UpdateAccessRights(fileSystemObjectMetaData.RelativePath, 
                    (int)(NormeVio.Common.FileSystemRights.Read | NormeVio.Common.FileSystemRights.Write));
            }
        }

        /// <summary>
        /// Обновление прав доступа файла
        /// </summary>
        /// <param name="fileSystemObjectMetaData">Информация о файле</param>
        /// <param name="parentAccessRightTypeAsInt">Информация о правах родительской папки</param>
        /// <param name="accessRightTypeAsInt">Информация о доступе для исходного файла</param>
        protected void RestoreAccessRights(FileSystemObjectMetaData fileSystemObjectMetaData, int parentAccessRightTypeAsInt, int accessRightTypeAsInt)
        {
            // Reapplies the values DisableReadOnly returned; a null object or one without a parent
            // path skips the corresponding step.
            if (fileSystemObjectMetaData != null)
            {
                // Восстанавливаем права родительского файла для того в конечном итоге
                if (!String.IsNullOrEmpty(fileSystemObjectMetaData.ParentRelativePath))
                {
                    // UpdateAccessRights sets or clears read-only depending only on whether the
                    // Write bit is present in the value passed in.
                    UpdateAccessRights(fileSystemObjectMetaData.ParentRelativePath, parentAccessRightTypeAsInt);
                }
                // Восстанавливаем права целевого файла
                UpdateAccessRights(fileSystemObjectMetaData.RelativePath, accessRightTypeAsInt);
            }
        }

        /// <summary>
        /// Only timestamps change for a folder; nothing is renamed or moved, and when before is
        /// given its dates win over those in after.
        /// </summary>
        public int ChangeFolder(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after)
        {
            if (!IsInit)
            {
                return -1;
            }
            string folderPath = FileHelper.GetAbsolutePath(after.RelativePath, this.SyncPath);
            if (!IsValidPath(folderPath))
            {
                return -1;
            }
            // No Execute wrapper is used, so folder attributes are not touched before the dates
            // are set.
            SetTimeParams(before, folderPath, after.CreationDate, after.ModifyDate);
            return 0;
        }

        /// <summary>
        /// Выполняет действие, в т.ч.:
        /// 1. Выполняет действие в моменте, когда файл доступен на чтение и запись
        /// </summary>
        /// <param name="before">Состояние файла до изменений</param>
        /// <param name="after">Состояние файла после изменений</param>
        /// <param name="requestBody">Действие</param>
        /// <returns>Результат разрешения</returns>
        protected int Execute(FileSystemObjectMetaData before, FileSystemObjectMetaData after, 
            Function<int> requestBody)
        {
            // Two-object variant for moves and copies: rights are read and lifted from before
            // only, then the saved values are written back to both the old and the new path.
            int result = 0;
            // Значения акцес-праев родительского файла и непосредственно целевого файла
            int parentAccessRightTypeAsInt = 0;
            int accessRightTypeAsInt = 0;
            try
            {
                // Получаем доступ на ВСЕ для текущего файла
                DisableReadOnly(before, ref parentAccessRightTypeAsInt, ref accessRightTypeAsInt);
                if (requestBody != null)
                {
                    result = requestBody();
                }
            }
            finally
            {
                // После любого состояния возвращаем состояние акс-праев обратно
                RestoreAccessRights(before, parentAccessRightTypeAsInt, accessRightTypeAsInt);
                // The new path receives the rights saved from the old one, so a moved or copied
                // object keeps the source's read-only state; for a source that no longer exists,
                // UpdateAccessRights finds nothing and does nothing.
                RestoreAccessRights(after, parentAccessRightTypeAsInt, accessRightTypeAsInt);
            }
            return result;
        }

        /// <summary>
        /// Single-object variant: lifts read-only on the object and its parent, runs the body, and
        /// restores the saved flags in finally; exceptions from the body still propagate after the
        /// restore.
        /// </summary>
        protected int Execute(FileSystemObjectMetaData fileInfo,
            Function<int> requestBody)
        {
            int result = 0;
            // Значения акцес-праев родительского файла и непосредственно целевого файла
            int parentAccessRightTypeAsInt = 0;
            int accessRightTypeAsInt = 0;
            try
            {
                // Получаем доступ на ВСЕ для текущего файла
                DisableReadOnly(fileInfo, ref parentAccessRightTypeAsInt, ref accessRightTypeAsInt);
                if (requestBody != null)
                {
                    // A null body is allowed and returns 0, so only the rights are toggled and
                    // restored.
                    result = requestBody();
                }
            }
            finally
            {
                // После любого состояния возвращаем состояние акс-праев обратно
                RestoreAccessRights(fileInfo, parentAccessRightTypeAsInt, accessRightTypeAsInt);
            }
            return result;
        }


        /// <summary>
        /// Deletes a file and clears the caller's reference on success; a file that is already gone
        /// also counts as success.
        /// </summary>
        public int DeleteFile(ref FileSystemObjectMetaData fileInfo)
        {
            if ((!IsInit) || (fileInfo == null))
            {
                return -1;
            }
            string path = FileHelper.GetAbsolutePath(fileInfo.RelativePath, this.SyncPath);
            if (!IsValidPath(path))
            {
                return -1;
            }
            int result = Execute(fileInfo,
                                 delegate
                                 {
                                     if (File.Exists(path))
                                     {
                                         // Read-only was already cleared by Execute, which is
                                         // needed before a read-only file can be deleted.
                                         File.Delete(path, true);
                                     }
                                     return 0;
                                 });
            if (result == 0)
            {
                // Null in the ref tells the caller the object no longer exists locally.
                fileInfo = null;
            }
            return result;
        }

        /// <summary>
        /// Deletes a folder and everything in it; a folder that is already missing still returns 0
        /// and nulls the reference.
        /// </summary>
        public int DeleteFolder(ref FileSystemObjectMetaData folderInfo)
        {
            if ((!IsInit) || (folderInfo == null))
            {
                return -1;
            }
            string path = FileHelper.GetAbsolutePath(folderInfo.RelativePath, this.SyncPath);
            if (!IsValidPath(path))
            {
                return -1;
            }
            int result = Execute(folderInfo,
                                 delegate
                                 {
                                     // The recursive flag removes the whole subtree; Execute
                                     // cleared read-only only on this folder and its parent, not
                                     // on entries inside it.
                                     if (Directory.Exists(path))
                                     {
                                         Directory.Delete(path, true);
                                     }
                                     return 0;
                                 });
            if (result == 0)
            {
                folderInfo = null;
            }
            return result;
        }

        /// <summary>
        /// Moves a file within the sync root; both the old and the new path must pass validation
        /// before anything is done.
        /// </summary>
        public int MoveFile(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after)
        {
            if (!IsInit || (before == null) || (after == null))
            {
                return -1;
            }
            string pathBefore = FileHelper.GetAbsolutePath(before.RelativePath, this.SyncPath);
            string pathAfter = FileHelper.GetAbsolutePath(after.RelativePath, this.SyncPath);
            if (!IsValidPath(pathBefore) || !IsValidPath(pathAfter))
            {
                return -1;
            }
            // The new dates and parent path are copied to locals so the delegate does not read the
            // ref parameter.
            DateTime newCreationDate = after.CreationDate;
            DateTime newModifyDate = after.ModifyDate;
            string newParentRelativePath = after.ParentRelativePath;
            int result = Execute(before, after,
                                 delegate
                                 {

                                     // The move happens only if the source exists and the target
                                     // folder already exists; otherwise it is skipped and still
                                     // returns 0.
                                     if (File.Exists(pathBefore) && Directory.Exists(FileHelper.GetAbsolutePath(newParentRelativePath, SyncPath)))
                                     {
                                         File.Move(pathBefore, pathAfter);
                                     }
                                     // Dates are set on the new path even when the move was
                                     // skipped, so this relies on a file already being there.
                                     SetTimeParams(before, pathAfter, newCreationDate, newModifyDate);
                                     return 0;
                                 });
            if (result == 0)
            {
                after = GetRefreshedFileSystemObjectMetaData(after);
            }
            return result;
        }

        /// <summary>
        /// Picks timestamps for pathAfter: the before state wins, so moved, renamed and copied
        /// objects keep the source's dates, and the new dates are used only when before is null.
        /// </summary>
        private static void SetTimeParams(FileSystemObjectMetaData before, string pathAfter, DateTime newCreationDate, DateTime newModifyDate)
        {
            // Если известно исходное состояние, ставим его даты, иначе - новые
            if (before != null)
            {
                File.SetFileTime(
                                  pathAfter,
                                  before.CreationDate,
                                  before.ModifyDate
                                );
            }
            else
            {
                File.SetFileTime(
                                  pathAfter,
                                  newCreationDate,
                                  newModifyDate
                                );
            }
        }

        /// <summary>
        /// Moves a folder, then calls CopyFolder, which copies only if the source still exists and
        /// sets the timestamps on the new path.
        /// </summary>
        public int MoveFolder(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after)
        {
            if (!IsInit || (before == null) || (after == null))
            {
                return -1;
            }
            string pathBefore = FileHelper.GetAbsolutePath(before.RelativePath, this.SyncPath);
            string pathAfter = FileHelper.GetAbsolutePath(after.RelativePath, this.SyncPath);
            if (!IsValidPath(pathBefore) || !IsValidPath(pathAfter))
            {
                return -1;
            }
            int result = Execute(before, after,
                                 delegate
                                 {
                                     // The move is skipped when the target already exists, so an
                                     // existing folder is never overwritten or merged here.
                                     if (Directory.Exists(pathBefore) && !Directory.Exists(pathAfter))
                                     {
                                         Directory.Move(pathBefore, pathAfter);
                                     }
                                     return 0;
                                 });
            // After a successful move the old path is gone and CopyFolder copies nothing; if the
            // move was skipped and the source remains, CopyFolder copies it into the target
            // instead. CopyFolder's result is not used.
            CopyFolder(before, ref after);
            if (result == 0)
            {
                after = GetRefreshedFileSystemObjectMetaData(after);
            }
            return result;
        }

        /// <summary>
        /// Renames a file in place; an existing target is left alone and the rename is skipped.
        /// </summary>
        public int RenameFile(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after)
        {
            if (!IsInit || (before == null) || (after == null))
            {
                return -1;
            }
            string pathBefore = FileHelper.GetAbsolutePath(before.RelativePath, this.SyncPath);
            string pathAfter = FileHelper.GetAbsolutePath(after.RelativePath, this.SyncPath);
            if (!IsValidPath(pathBefore) || !IsValidPath(pathAfter))
            {
                return -1;
            }
            DateTime newCreationDate = after.CreationDate;
            DateTime newModifyDate = after.ModifyDate;
            int result = Execute(before, after,
                                 delegate
                                 {
                                     // A target that already exists blocks the move, so two files
                                     // are never merged; the dates below are still applied to the
                                     // existing target.
                                     if (File.Exists(pathBefore) && !File.Exists(pathAfter))
                                     {
                                         File.Move(pathBefore, pathAfter);
                                     }
                                     SetTimeParams(before, pathAfter, newCreationDate, newModifyDate);
                                     return 0;
                                 });
            if (result == 0)
            {
                after = GetRefreshedFileSystemObjectMetaData(after);
            }
            return result;
        }

        /// <summary>
        /// Delegates to MoveFolder and discards its result, so the caller always receives 0.
        /// </summary>
        public int RenameFolder(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after)
        {
            MoveFolder(before, ref after);
            return 0;
        }

        /// <summary>
        /// Copies a file without overwriting: the copy runs only if the source exists, the target
        /// does not, and the target's parent folder exists.
        /// </summary>
        public int CopyFile(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after)
        {
            if (!IsInit || (before == null) || (after == null))
            {
                return -1;
            }
            string pathBefore = FileHelper.GetAbsolutePath(before.RelativePath, this.SyncPath);
            string pathAfter = FileHelper.GetAbsolutePath(after.RelativePath, this.SyncPath);
            if (!IsValidPath(pathBefore) || !IsValidPath(pathAfter))
            {
                return -1;
            }
            DateTime newCreationDate = after.CreationDate;
            DateTime newModifyDate = after.ModifyDate;
            string newParentRelativePath = after.ParentRelativePath;
            int result = Execute(before, after,
                                 delegate
                                 {
                                     // Any failed condition skips the copy but still returns 0,
                                     // and timestamps are then set on whatever is at the target
                                     // path.
                                     if (File.Exists(pathBefore) && !File.Exists(pathAfter)
                                         && Directory.Exists(FileHelper.GetAbsolutePath(newParentRelativePath, SyncPath))
                                         )
                                     {
                                         File.Copy(pathBefore, pathAfter, false);
                                     }
                                     SetTimeParams(before, pathAfter, newCreationDate, newModifyDate);
                                     return 0;
                                 });
            if (result == 0)
            {
                after = GetRefreshedFileSystemObjectMetaData(after);
            }
            return result;
        }

        /// <summary>
        /// Copies a folder tree when the source exists and the target's parent exists; the target
        /// gets the source's dates and the ref is refreshed on success.
        /// </summary>
        public int CopyFolder(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after)
        {
            if (!IsInit || (before == null) || (after == null))
            {
                return -1;
            }
            string pathBefore = FileHelper.GetAbsolutePath(before.RelativePath, this.SyncPath);
            string pathAfter = FileHelper.GetAbsolutePath(after.RelativePath, this.SyncPath);
            if (!IsValidPath(pathBefore) || !IsValidPath(pathAfter))
            {
                return -1;
            }
            DateTime newCreationDate = after.CreationDate;
            DateTime newModifyDate = after.ModifyDate;
            string newParentRelativePath = after.ParentRelativePath;
            int result = Execute(before, after,
                                 delegate
                                 {
                                     // Unlike CopyFile, an existing target folder does not block
                                     // the copy; FileHelper.CopyDirectory decides what happens
                                     // with existing entries.
                                     if (Directory.Exists(pathBefore) && Directory.Exists(FileHelper.GetAbsolutePath(newParentRelativePath, SyncPath)))
                                     {
                                         FileHelper.CopyDirectory(pathBefore, pathAfter);
                                     }
                                     SetTimeParams(before, pathAfter, newCreationDate, newModifyDate);
                                     return 0;
                                 });
            if (result == 0)
            {
                after = GetRefreshedFileSystemObjectMetaData(after);
            }
            return result;
        }

        /// <summary>
        /// Возвращает максимально допустимый размер хранилища
        /// </summary>
        /// <returns>Размер хранилища</returns>
        public long GetMaxAllowedSizeOfStorage()
        {
            // A local folder has no quota of its own, so the largest long value stands for no
            // limit.
            return Int64.MaxValue;
        }

        /// <summary>
        /// Возвращает текущий размер диска
        /// </summary>
        /// <returns>Текущий размер диска</returns>
        public long GetCurrentSizeOfStorage()
        {
            // Uses the account's path, not SyncPath, and returns 0 when no path is set.
            if (!String.IsNullOrEmpty(AccountSettings.SyncPath))
            {
                List<FileSystemInfo> lSFI = new List<FileSystemInfo>();
                FileHelper.GetAllFileSystemInfos(AccountSettings.SyncPath, lSFI);
                // The sizes are summed as a double and cast back to long at the end.
                double result = 0;
                foreach (FileSystemInfo fileSystemInfo in lSFI)
                {
                    result += fileSystemInfo.Length;
                }
                return (long)result;
            }
            return 0;
        }

        /// <summary>
        /// Получает поток файла
        /// </summary>
        /// <param name="fileInfo">Информация о файле</param>
        /// <returns>Поток файла</returns>
        public Stream GetStreamOfFile(FileSystemObjectMetaData fileInfo, long? offset = null)
        {
            // The caller owns the returned stream and must close it; null means not ready,
            // missing, or outside the root.
            Stream result = null;
            if (!IsInit || (fileInfo == null))
            {
                return result;
            }
            string path = FileHelper.GetAbsolutePath(fileInfo.RelativePath, this.SyncPath);

            if (File.Exists(path) && IsValidPath(path))
            {
                result = File.Open(
                                    path,
                                    FileMode.Open,
                                    FileAccess.Read,
                                    FileShare.Read | FileShare.Write | FileShare.Delete
                                  );
                // The offset is applied only to seekable streams; otherwise the stream starts at
                // byte 0 even though an offset was asked for.
                if (offset != null && result != null && result.CanSeek)
                {
                    result.Position = offset.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// The local file read from the first byte of the range; null as for the offset overload.
        /// </summary>
        public Stream GetStreamOfFile(FileSystemObjectMetaData fileInfo, Range rangeInfo)
        {
            // A null range reads from the start; otherwise only StartIndex is used, and the end of
            // the range is not enforced on the stream.
            return GetStreamOfFile(fileInfo, rangeInfo == null ? (long?)null : rangeInfo.StartIndex);
        }

        /// <summary>
        /// Получает состояние файла по его относительному пути
        /// </summary>
        /// <param name="relativePath">Относительный путь</param>
        /// <returns>Состояние файла</returns>
        public FileSystemObjectMetaData GetFileSystemObjectMetaDataByRelativePath(string relativePath, bool fillAdditionalHashes = false)
        {
            // No root validation is done here, so any relative path is read as given.
            string path = FileHelper.GetAbsolutePath(relativePath, this.SyncPath);
            FileSystemInfo fileSystemInfo = null;
            if (File.Exists(path))
            {
                fileSystemInfo = FileSystemInfo.GetFileInfo(path);
            }
            // This runs after the file check, so if both tests succeed the directory reading is
            // the one kept.
            if (Directory.Exists(path))
            {
                fileSystemInfo = FileSystemInfo.GetFileInfo(path);
            }

            // The hash is computed before knowing whether anything exists, and a null result
            // becomes an empty string for folders or missing paths.
            string md5 = FileHelper.GetMd5Hash(path) ?? String.Empty;

            if (fileSystemInfo != null)
            {
                FileSystemObjectMetaData metaData = new FileSystemObjectMetaData(fileSystemInfo, this.SyncPath, md5);

                // Если не упали, то определяем его права 
                LongPathFileAttributes attributes = LongPathCommon.GetLongPathFileAttributes(path);
                bool isReadOnly = ((attributes & LongPathFileAttributes.ReadOnly) != 0);
                // The read-only attribute is mapped to 1; any other state gets the default rights
                // value.
                metaData.AccessRightType = isReadOnly ? 1L : Constants.DEFAULT_RIGHTS_VALUE;
                return metaData;
            }
            return null;
        }

        public bool IsAllowed(FileSystemObjectMetaData fileSystemObjectMetaData)
        {
            // Resolves against the account's SyncPath and leaves the decision to the path checker,
            // so FilePathChecker must have been set.
            string absolutePath = FileHelper.GetAbsolutePath(fileSystemObjectMetaData.RelativePath, this.AccountSettings.SyncPath);
            return FilePathChecker.AbsolutePathIsAllowed(absolutePath);
        }

        /// <summary>
        /// Обновляет состояние файла
        /// </summary>
        /// <param name="prevValue">Предыдущее состояние файла</param>
        /// <returns>Обновленное состояние файла</returns>
        public FileSystemObjectMetaData GetRefreshedFileSystemObjectMetaData(FileSystemObjectMetaData prevValue)
        {
            // Used after each successful write to replace the caller's metadata with what is
            // actually on disk.
            string path = FileHelper.GetAbsolutePath(prevValue.RelativePath, this.SyncPath);
            FileSystemInfo fileSystemInfo = FileSystemInfo.GetFileInfo(path);
            // Folders get an empty hash; files are hashed again from disk, so refreshing a large
            // file reads all its bytes.
            string md5 = (prevValue.FileObjectType == FileSystemObjectType.Folder)
                            ? String.Empty
                            : FileHelper.GetMd5Hash(path);

            return new FileSystemObjectMetaData(fileSystemInfo, this.SyncPath, md5);
        }

        /// <summary>
        /// Обновляем доступ к файлу
        /// </summary>
        /// <param name="relativePath">Относительный путь файла</param>
        /// <param name="accessRightsAsInt">Права файла</param>
        /// <returns>Права файла до обновления</returns>
        public int UpdateAccessRights(string relativePath, int accessRightsAsInt)
        {
            // The default value is returned when the path is outside the root or does not exist,
            // and nothing is changed then.
            int result = (int)NormeVio.Common.Constants.DEFAULT_RIGHTS_VALUE;
            try
            {
                string path = FileHelper.GetAbsolutePath(relativePath, this.SyncPath);
                // The root check here allows the sync root itself, unlike IsValidPath, so the
                // parent of a top-level entry can have its flag changed.
                if (IsWithinSyncPath(path) && (Directory.Exists(path) || File.Exists(path)))
                {
                    LongPathFileAttributes currentFileAttributes = LongPathCommon.GetLongPathFileAttributes(path);
                    bool isReadOnly = ((currentFileAttributes & LongPathFileAttributes.ReadOnly) != 0);
                    // The previous state is returned as 1 for read-only or the default value
                    // otherwise, which DisableReadOnly hands on so RestoreAccessRights can put it
                    // back later.
                    result = isReadOnly ? 1 : result;
                    // Выставляем флаг файла как ридонли для блокировки внешних приложений
                    if ((accessRightsAsInt & (int)NormeVio.Common.FileSystemRights.Write) == 0)
                    {
                        // Without the Write bit the entry is made read-only; with it the flag is
                        // cleared, and other attributes are kept as they were.
                        currentFileAttributes |= LongPathFileAttributes.ReadOnly;
                    }
                    // Снимаем флаг файла как ридонли для того чтобы проводить операции
                    else
                    {
                        currentFileAttributes &= ~LongPathFileAttributes.ReadOnly;
                    }
                    // Устанавливаем атрибуты
                    LongPathCommon.SetFileAttributes(path, currentFileAttributes);
                }
                return result;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception exception)
            {
                LogWriter.Instance.Write(exception);
                // Errors are logged and reported as 0, which differs from the default value
                // returned when the path is skipped.
                return 0;
            }
        }
    }
}
