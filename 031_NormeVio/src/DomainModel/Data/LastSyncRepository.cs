/*
 * Keeps the per-sync-folder SQLite database that records sync runs, file-system snapshots, chunked
 * transfer state, file lists, diff items and recent sync objects, and creates, migrates or
 * rebuilds that database file before use. Most data methods take the instance lock, call
 * CheckFolderForTempFilesAndDB first and then hand the query to SqlDataBaseHelper, wrapping
 * failures in TORVOVIADiskRepositoryException. That check acts only after Init has set
 * AllowForUsage, and only when the instance was built from account settings. It compares the
 * version stored in the database with the client assembly's file version. When the client is newer
 * it runs embedded migration scripts on a copy and swaps the copy in; when the client is older, or
 * migration fails, it deletes the file and recreates the schema. SaveSyncInfo trims old sync runs
 * through DeleteAllDataBySyncInfos, which removes each run's file metadata before the run itself.
 */
using System;
using System.IO;
using System.Data.Common;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics.CodeAnalysis;

using NormeVio.Common;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;
using NormeVio.DomainModel.Logic;
using System.Resources;

namespace NormeVio.DomainModel.Data
{
    /// <summary>
    /// Репозиторий БД SQLite хранящий данные необходимые для синхронизации
    /// </summary>
    public class LastSyncRepository
    {
        #region Properties

        /// <summary>
        /// Объекты, соотвествующие таблицам в БД
        /// </summary>
        public static object[] MappedObjectsInDB = 
                                                {
                                                    new DBMetadata(),
                                                    new FileListItem(),
                                                    new SyncInfo(),
                                                    new FileSystemObjectMetaData(),
                                                    new ChunkedFileMetaData(),
                                                    new CachedFileMetaData(),
                                                    new FileObjectType(),
                                                    new LastSyncObject(),
                                                    new StoredDiffItem()
                                                };

        /// <summary>
        /// Минимальная версия, с которой можно произвести конвертацию БД
        /// </summary>
        private const string MinVersionOfDB = "3.7.3.0";

        /// <summary>
        /// Сервис работы с SQL репозиторием данных
        /// </summary>
        private SqlDataBaseHelper SqlDataBaseHelper { get; set; }

        /// <summary>
        /// Кеши миграционных скриптов в памяти
        /// </summary>
        private static List<string> _migrateScriptKeys = null;
        #endregion

        #region Fields
        /// <summary>
        /// Upper bound for stored sync runs in SaveSyncInfo. Once the count goes above it, the
        /// trimming there cuts the list back to one below this value, so with five the list ends
        /// with four runs.
        /// </summary>
        private const int _maxCountOfStoredSyncInfo = 5;

        /// <summary>
        /// Префикс для мигрирующих скриптов
        /// </summary>
        public const string MigrateScriptPrefix = "migratescript_";
        /// <summary>
        /// Расширение для мигрирующих скриптов
        /// </summary>
        public const string MigrateScriptExtension = ".sql";

        /// <summary>
        /// Строка подключения
        /// </summary>
        private string connectionString;

        /// <summary>
        /// Defaults to false, so CheckFolderForTempFilesAndDB refuses to create or migrate the
        /// database until Init sets it. DisableRepository sets it back to false.
        /// </summary>
        private bool AllowForUsage;

        /// <summary>
        /// Данные о аккаунтах
        /// </summary>
        private TORVOVIADiskAccountInfo _accountSettings { get; set; }

        /// <summary>
        /// Per-instance monitor that serializes the locked data methods of this repository. Because
        /// C# locks are re-entrant, SaveSyncInfo and DeleteAllDataAboutSyncByAbsolutePath can call
        /// DeleteAllDataBySyncInfos, which locks again, without deadlocking. Separate instances
        /// over the same file do not share it.
        /// </summary>
        private object lockObject = new object();

        private List<ChunkedFileMetaData> ChunkedFiles = new List<ChunkedFileMetaData>();
        #endregion
        /// <summary>
        /// Конструктор используемый для создания экземпляра репозитория
        /// </summary>
        /// <param name="accountSettings">Данные об аккаунте</param>
        public LastSyncRepository(TORVOVIADiskAccountInfo accountSettings)
        {
            // Keeping the account settings is what lets CheckFolderForTempFilesAndDB locate,
            // create and migrate the database file. The helper comes from the application
            // controller, and the connection string is derived from the account's sync path, or is
            // null when the account is null.
            _accountSettings = accountSettings;
            SqlDataBaseHelper = TORVOVIAPluginGlobalContext.Instance.ApplicationController.GetInstance<SqlDataBaseHelper>();
            connectionString = GetConnectionString(accountSettings);
        }

        /// <summary>
        /// Builds a repository from a ready connection string with no account settings.
        /// CheckFolderForTempFilesAndDB then skips all file and version checks, so the database
        /// must already exist with the expected schema. CreateSyncRepositoryForSyncPath uses this
        /// form.
        /// </summary>
        public LastSyncRepository(string connectionString, SqlDataBaseHelper SqlDataBaseHelper)
        {
            this.connectionString = connectionString;
            this.SqlDataBaseHelper = SqlDataBaseHelper;
        }

        private string GetSyncInfoWhereCondition(string syncPath, long revisionID, bool flushed)
        {
            // The template's second slot is the comparison operator, here '='. For revision 42 and
            // flushed true this yields the path condition plus RevisionID='42' and IsFlushed='1',
            // with the path passed through PrepareStringForDB first.
            return string.Format(this.searchSyncInfoTemplate, SqlDataBaseHelper.PrepareStringForDB(syncPath), "=", revisionID, flushed ? "1" : "0");
        }

        /// <summary>
        /// Получить все запомненные Чанки для пути
        /// </summary>
        /// <param name="absolutePath"></param>
        /// <param name="relativePath"></param>
        /// <param name="IsFromLocalToRemote"></param>
        /// <returns></returns>
        public List<ChunkedFileMetaData> GetChunkedFiles(string absolutePath, string relativePath, bool IsFromLocalToRemote)
        {
            
            List < ChunkedFileMetaData> returnObj;

            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    
                    // Boolean flags are compared as the text '1' or '0', as in the other filters
                    // of this class.
                    string sIsFromLocalToRemote = IsFromLocalToRemote ? "1" : "0";

                    // Matches one sync root, one relative path and one transfer direction. 'id
                    // desc' puts the most recently inserted chunk record first in the returned
                    // list.
                    var pac = SqlDataBaseHelper.Select<ChunkedFileMetaData>(string.Format(
                        " AbsoluteSyncPath='{0}' and RelativePath='{1}' and IsFromLocalToRemote='{2}'",
                        SqlDataBaseHelper.PrepareStringForDB(absolutePath),
                        SqlDataBaseHelper.PrepareStringForDB(relativePath),
                        sIsFromLocalToRemote), "id desc", string.Empty, this.connectionString);
                    returnObj = pac;
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                // The catch above rethrows ThreadAbortException unchanged, so a thread abort is
                // not wrapped. Any other failure is wrapped in TORVOVIADiskRepositoryException,
                // the pattern repeated by the data methods below.
                throw new TORVOVIADiskRepositoryException(exception);
            }
            return returnObj;
        }
        
        /// <summary>
        /// Shared SyncInfo filter: {0} is the path, {1} the comparison operator, {2} the revision
        /// and {3} the flushed flag. One text therefore serves both RevisionID='x' and
        /// RevisionID&lt;&gt;'x' queries.
        /// </summary>
        private string searchSyncInfoTemplate = " AbsoluteSyncPath='{0}' and RevisionID{1}'{2}' and IsFlushed='{3}'";
        private string searchBy_AbsoluteSyncPath = " AbsoluteSyncPath='{0}'";
        /// <summary>
        /// The ID is inserted as plain decimal text from a long, unlike the path filters, which
        /// pass through PrepareStringForDB.
        /// </summary>
        private string searchBy_FileMetaDataID = " FileMetaDataID='{0}'";
        /// <summary>
        /// Получить запомненные чанки для пути (или все, если путь не задан)
        /// </summary>
        /// <param name="absolutePath"></param>
        /// <returns></returns>
        public List<ChunkedFileMetaData> GetChunkedFiles(string absolutePath = null)
        {
            List<ChunkedFileMetaData> returnObj;

            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();

                    // A null or empty path turns the filter into '1=1', which returns chunk
                    // records of every sync root stored in this file. No ordering is requested
                    // here, unlike the three-argument overload.
                    var pac = SqlDataBaseHelper.Select<ChunkedFileMetaData>(
                        !string.IsNullOrEmpty(absolutePath) ? 
                        string.Format(searchBy_AbsoluteSyncPath,
                        SqlDataBaseHelper.PrepareStringForDB(absolutePath))
                        : "1=1",
                        string.Empty, string.Empty, connectionString);

                    returnObj = pac;
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
            return returnObj;
        }

        /// <summary>
        /// Получить разницы для файла
        /// </summary>
        /// <param name="fileObjectMetaDataID"></param>
        /// <returns></returns>
        public List<StoredDiffItem> GetDiffItemsByFileObjectMetaDataID(long fileObjectMetaDataID)
        {
            List<StoredDiffItem> returnObj;

            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    // Selects every diff item whose FileMetaDataID equals the given metadata ID.
                    returnObj = SqlDataBaseHelper.Select<StoredDiffItem>(
                            string.Format(searchBy_FileMetaDataID, fileObjectMetaDataID.ToString()),
                        string.Empty, string.Empty, connectionString);
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
            return returnObj;
        }

        /// <summary>
        /// Удалить разницы для файла
        /// </summary>
        /// <param name="fileObjectMetaDataID"></param>
        public void DeleteDiffItemsByFileObjectMetaDataID(long fileObjectMetaDataID)
        {

            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    // Removes all diff items of that one file metadata row with a single delete by
                    // condition.
                    SqlDataBaseHelper.Delete<StoredDiffItem>(
                            string.Format(searchBy_FileMetaDataID, fileObjectMetaDataID.ToString()),
                        connectionString);
                }
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Удалить чанки
        /// </summary>
        /// <param name="chunkedFileMetaData"></param>
        public void DeleteChunkedFileMetaData(ChunkedFileMetaData chunkedFileMetaData)
        {
            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    // Deletion by entity: the single record is wrapped in a list to fit the
                    // helper's list-based Delete.
                    SqlDataBaseHelper.Delete(new List<ChunkedFileMetaData>(){ chunkedFileMetaData }, connectionString);
                }
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }

        }

        /// <summary>
        /// Удалить "временные файлы", использовавшиеся для докачек этого файла
        /// </summary>
        /// <param name="relativePath">Относительный путь</param>
        /// <param name="isFromLocalToRemote">True, если UPLOAD, False, если DOWNLOAD</param>
        public void DeleteChunkedFileMetaData(string relativePath, bool isFromLocalToRemote)
        {
            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    // There is no AbsoluteSyncPath condition here, so records with this relative
                    // path and direction are removed for every sync root in the file.
                    SqlDataBaseHelper.Delete<ChunkedFileMetaData>(string.Format(
                        " RelativePath='{0}' and IsFromLocalToRemote='{1}'",
                        SqlDataBaseHelper.PrepareStringForDB(relativePath), isFromLocalToRemote ? "1" : "0"), connectionString);
                }
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Удалить все "временные файлы" для заданной папки синхронизации
        /// </summary>
        /// <param name="absolutePath">Абсолютный путь к синхронизируемой папке</param>
        public void DeleteAllChunkedFileMetaDataByAbsolutePath(string absolutePath)
        {
            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    // Clears the chunk records of one sync root, whatever their relative path or
                    // direction.
                    SqlDataBaseHelper.Delete<ChunkedFileMetaData>(
                        string.Format(searchBy_AbsoluteSyncPath, 
                            SqlDataBaseHelper.PrepareStringForDB(absolutePath)
                        ), connectionString);
                }
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Заблокировать репозиторий для входящих вызовов
        /// </summary>
        public void DisableRepository()
        {
            // Only clears the flag. Later calls to CheckFolderForTempFilesAndDB log and return
            // false until Init runs again.
            AllowForUsage = false;
        }

        public void UpdateSyncInfo(SyncInfo syncInfo)
        {
            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    // Overwrites the stored row matching this SyncInfo. Unlike SaveSyncInfo, no
                    // trimming of old runs happens here.
                    SqlDataBaseHelper.Update(syncInfo, connectionString);
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Удаляет файл листы
        /// </summary>
        public void DeleteAllFileListItems()
        {
            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    // '1=1' makes the delete unconditional and empties the whole FileListItem
                    // table.
                    SqlDataBaseHelper.Delete<FileListItem>("1=1", this.connectionString);
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Сохраняет файл листы
        /// </summary>
        /// <param name="items">Список файл листов для сохранения</param>
        public void SaveFileListItems(List<FileListItem> items)
        {
            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    // Appends without clearing first; replacing the list takes a call to
                    // DeleteAllFileListItems before this one.
                    SqlDataBaseHelper.Insert(items, connectionString);
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Returns every FileListItem row, with no ordering requested.
        /// </summary>
        public List<FileListItem> GetAllFileListItems()
        {
            List<FileListItem> returnObj;

            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    returnObj = SqlDataBaseHelper.Select<FileListItem>("1=1", string.Empty, string.Empty,
                                                                  connectionString);
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
            return returnObj;
        }

        public void SaveChunkedFileMetaData(ChunkedFileMetaData сhunkedFile)
        {
            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    // An ID above zero marks a record that is already stored, so it is updated in
                    // place. A zero or negative ID is inserted as a new row.
                    if (сhunkedFile.ID > 0)
                        SqlDataBaseHelper.Update(сhunkedFile, connectionString);
                    else
                        SqlDataBaseHelper.Insert<ChunkedFileMetaData>(сhunkedFile, this.connectionString);
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }
        /// <summary>
        /// Определить если репозиторий инициализирован
        /// </summary>
        /// <returns></returns>
        private bool IsInit(string connectionString)
        {
            // The database counts as initialized when the FileObjectType table can be read. A
            // missing file or table makes the select throw, which is logged and turned into false.
            // The method fetches its own helper from the application controller instead of using
            // the instance property.
            try
            {
                var sqlDataBaseHelper = TORVOVIAPluginGlobalContext.Instance.ApplicationController.GetInstance<SqlDataBaseHelper>();
                sqlDataBaseHelper.Select<FileObjectType>("1=1", string.Empty, string.Empty, connectionString);
                return true;
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                LogWriter.Instance.Write(exception);
            }
            return false;
        }

        /// <summary>
        /// Проверхет создан ли TORVOVIA диск репозиторий для данной папки синхронизации
        /// </summary>
        /// <returns></returns>
        public bool CheckFolderForTempFilesAndDB()
        {
            try
            {
                //Если репозиторий запрешен для использования - выкнуть сообщение в лог и выйти
                if (!AllowForUsage)
                {
                    // Blocked repository: the check does nothing and reports false.
                    LogWriter.Instance.Write("CheckFolderForTempFilesAndDB: использование репозитория запрещено...", LogType.LogEvent);
                    return false;
                }

                // Если репозиторий уже был создан пробуем проверить существует ли он
                if (_accountSettings != null && !string.IsNullOrEmpty(_accountSettings.SyncPath))
                {

                    // With no account settings or an empty sync path the enclosing block is
                    // skipped and the check returns true. Here the system folder that holds the
                    // database file is created when it does not exist yet.
                    var pathToFolder = FilePathChecker.GetAbsolutePath(SysFolder.DBFolder, _accountSettings.SyncPath);
                    if (!Directory.Exists(pathToFolder))
                        FilePathChecker.CheckAndCreateSysFolders(_accountSettings.SyncPath);


                    // Set on each branch that ends with no usable database: a missing or
                    // unreadable file, a failed conversion, or a database written by a newer
                    // client.
                    bool needToCreateDB = false;

                    // Если репозиторий не создан - пробуем его создать
                    if (File.Exists(LastSyncRepository.GetPathOfDataBase(_accountSettings)) && IsInit(GetConnectionString(_accountSettings)))
                    {
                        // получем версию БД
                        string valueInDB = GetDBVersion(GetConnectionString(_accountSettings));

                        // Если БД нужно конвертировать - пытаемся выполнить конвертацию
                        if (NeedToConvert(valueInDB))
                        {

                            // ConvertDB migrates a copy and swaps it in only on success. On false,
                            // the branch below deletes the live file and rebuilds it.
                            if (ConvertDB(_accountSettings.SyncPath, valueInDB))
                            {
                                LogWriter.Instance.Write(string.Format("БД  была успешно сконвертирована с версии '{0}' на версию '{1}'", valueInDB, GetCurrentDBVersion()), LogType.LogEvent);
                            }
                            else
                            {
                                LogWriter.Instance.Write(string.Format("Не удалось сконвертировать БД (connectionString='{0}')", GetConnectionString(_accountSettings)), LogType.LogError);
                                // A failed conversion falls back to a rebuilt, empty database. The
                                // file is deleted and InitializeDataBase recreates it, so the
                                // stored sync data is lost.
                                needToCreateDB = true;

                                // Если репозиторий не удалось сконверитировать удаляем репозиторий и создаем его заново
                                System.IO.LongPath.File.Delete(LastSyncRepository.GetPathOfDataBase(_accountSettings.SyncPath), false);
                            }
                        }

                        // Если версия базы левее версии клиента засатавляем либо пересоздать её (для девелоперских версий клиента)
                        else if (VersionConflict(valueInDB))
                        {
                            LogWriter.Instance.Write(string.Format("Конфликт версий, БД будет создана заново(connectionString='{0}', version='{1}')", GetConnectionString(_accountSettings), valueInDB), LogType.LogError);
                            needToCreateDB = true;

                            // Если версия БД не совпадает с текущей удаляет её с последующим пересозданием
                            System.IO.LongPath.File.Delete(LastSyncRepository.GetPathOfDataBase(_accountSettings.SyncPath), false);
                        }
                    }
                    else
                    {
                        // No file, or a file whose FileObjectType table cannot be read.
                        needToCreateDB = true;
                    }

                    if (needToCreateDB)
                    {
                        // InitializeDataBase writes through the connectionString field. With this
                        // constructor that field came from the same account settings, so it
                        // targets the file just checked or deleted.
                        InitializeDataBase();
                    }
                }

                // true means the check ran to the end, not that anything was created.
                return true;
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                // Any failure during creation or conversion is logged and reported as false
                // instead of being thrown to the caller.
                LogWriter.Instance.Write(exception, "Исключение на вызове метода: LastSyncRepository.CheckFolderForTempFilesAndDB");
                return false;
            }
        }

        /// <summary>
        /// Конфликт версий, версия клиента младше базы
        /// </summary>
        /// <param name="valueInDB">версия в БД</param>
        /// <returns></returns>
        private bool VersionConflict(string valueInDB)
        {
            return CompareVersions(GetCurrentDBVersion(), valueInDB) < 0;
        }

        /// <summary>
        /// Сравнить версии по числовым частям (разделители '.' и '_')
        /// </summary>
        internal static int CompareVersions(string left, string right)
        {
            // Both '.' and '_' split the parts, so '3.8.1' and '3_8_1' compare equal. Null becomes
            // an empty string, which splits into one empty part.
            var l = (left ?? string.Empty).Split('.', '_');
            var r = (right ?? string.Empty).Split('.', '_');
            for (int i = 0; i < Math.Max(l.Length, r.Length); i++)
            {
                long a = 0, b = 0;
                // A part that does not parse, such as 'beta', stays at 0, because TryParse writes
                // 0 on failure.
                if (i < l.Length) long.TryParse(l[i], out a);
                if (i < r.Length) long.TryParse(r[i], out b);
                // The first differing part decides. '3.10' against '3.9' compares 10 with 9 and
                // returns a positive value, unlike an ordinal string comparison.
                if (a != b) return a.CompareTo(b);
            }
            return 0;
        }

        /// <summary>
        /// Получить путь БД
        /// </summary>
        /// <returns></returns>
        public static string GetPathOfDataBase(TORVOVIADiskAccountInfo accountSettings)
        {
            // Null when there is no account or its sync path is empty.
            if (accountSettings != null && !string.IsNullOrEmpty(accountSettings.SyncPath))
                return GetPathOfDataBase(accountSettings.SyncPath);

            return null;
        }

        /// <summary>
        /// Получить путь БД
        /// </summary>
        /// <returns></returns>
        public static string GetPathOfDataBase(string syncPath)
        {
            return GetPathOfDataBase(syncPath, "TorvoviaDiskDB.db3");
        }

        /// <summary>
        /// Получить путь БД
        /// </summary>
        /// <returns></returns>
        public static string GetPathOfDataBase(string syncPath, string dbName)
        {
            // The file sits in the '.TORVOVIADisk' folder appended to the canonical sync path.
            // GetConnectionString builds the same path, and ConvertDB depends on both naming the
            // same file for a given name.
            if (!string.IsNullOrEmpty(syncPath))
                return string.Format("{0}{1}\\{2}", FileHelper.GetCanonicalPathFromPathString(syncPath),
                    ".TORVOVIADisk", dbName);
            return null;
        }


        /// <summary>
        /// Создает репозиторий для папки синхронизации
        /// </summary>
        /// <param name="syncDirName"></param>
        /// <returns></returns>
        public static LastSyncRepository CreateSyncRepositoryForSyncPath(string syncDirName)
        {
            // The repository built here has no account settings, so its Init only sets the usage
            // flag and never creates or migrates the file.
            var connectionString = LastSyncRepository.GetConnectionString(syncDirName);
            var repo = new LastSyncRepository(connectionString, TORVOVIAPluginGlobalContext.Instance.ApplicationController.GetInstance<SqlDataBaseHelper>());
            return repo;
        }

        /// <summary>
        /// Получить коннекшн 
        /// </summary>
        /// <returns></returns>
        public static string GetConnectionString(string syncPath)
        {
            return GetConnectionString(syncPath, "TorvoviaDiskDB.db3");
        }


        /// <summary>
        /// Получить коннекшн 
        /// </summary>
        /// <returns></returns>
        public static string GetConnectionString(string syncPath, string DBName)
        {
            // SQLiteConnectionStringBuilder quotes the data source value when needed, so the path
            // forms one setting. The path layout must stay identical to GetPathOfDataBase.
            if (!string.IsNullOrEmpty(syncPath))
                return new SQLiteConnectionStringBuilder
                {
                    DataSource = string.Format("{0}{1}\\{2}",
                                 FileHelper.GetCanonicalPathFromPathString(syncPath),
                                 ".TORVOVIADisk", DBName)
                }.ConnectionString;
            return null;
        }

        /// <summary>
        /// Получить коннекшн 
        /// </summary>
        /// <returns></returns>
        public static string GetConnectionString(TORVOVIADiskAccountInfo accountSettings)
        {
            // A null account gives null, and an account with an empty sync path also ends as null
            // through the inner overload.
            if (accountSettings != null)
                return GetConnectionString(accountSettings.SyncPath);

            return null;
        }

        /// <summary>
        /// Инициализирует репозиторий
        /// </summary>
        public bool Init()
        {
            // The flag must be set before the check, otherwise CheckFolderForTempFilesAndDB would
            // refuse at once. The return value is the outcome of that check.
            AllowForUsage = true;
            return CheckFolderForTempFilesAndDB();
        }

        /// <summary>
        /// Инициализирует БД и создает таблицы
        /// </summary>
        private void InitializeDataBase()
        {
            try
            {
                // Creates the database file named by the instance connection string before any
                // table is added.
                SqlDataBaseHelper.CreateDataBase(connectionString);
                // One table is created per entry of MappedObjectsInDB, so a new mapped entity
                // needs an entry there. InsertMetaData has to come after the loop because it
                // writes into the DBMetadata and FileObjectType tables.
                for (int i = 0; i < MappedObjectsInDB.Length; i++)
                {
                    SqlDataBaseHelper.ExecuteQuery(
                                SqlDataBaseHelper.GetCommandTextForCreateTable(MappedObjectsInDB[i]),
                                connectionString);
                }

                InsertMetaData();
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                // This exception reaches CheckFolderForTempFilesAndDB, whose catch logs it and
                // returns false. A failed rebuild therefore shows only as a false result and a log
                // entry.
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Получить текущую админскую дату
        /// </summary>
        /// <returns></returns>
        public string GetDBVersion(string connectionString)
        {
            try
            {
                // All metadata rows are read and the one keyed 'version' is picked. A missing row
                // or a read failure falls through to MinVersionOfDB, so such a database is treated
                // as version 3.7.3.0.
                var admDate = SqlDataBaseHelper.Select<DBMetadata>("1=1", "", "", connectionString);
                if (admDate != null && admDate.Count > 0)
                {
                    var version = admDate.Find(c => c.Key == "version");
                    if (version != null)
                        return version.Value;
                }
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                LogWriter.Instance.Write(exception, "Исключение на вызове метода: LastSyncRepository.GetDBVersion");
            }
            return MinVersionOfDB;
        }

        /// <summary>
        /// Нужна ли конвертация
        /// </summary>
        /// <param name="valueInDB"></param>
        /// <returns></returns>
        public bool NeedToConvert(string valueInDB)
        {
            var currentVersion = GetCurrentDBVersion();
            // Same version comparison as VersionConflict; true when the client's file version is
            // newer than the stored one, and the database is then migrated instead of rebuilt.
            return CompareVersions(currentVersion, valueInDB) > 0;
        }

        /// <summary>
        /// Получить версию БД
        /// </summary>
        /// <returns></returns>
        public string GetCurrentDBVersion()
        {
            var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The version is the FileVersion of the file this assembly was loaded from, read anew
            // on every call. A null value is treated by CompareVersions as an empty string, which
            // counts as all zeros.
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(executingAssembly.Location);
            return versionInfo.FileVersion;
        }

        /// <summary>
        /// Получить версию скрипта врезультат будет версия уже в нужном для сравнения формате
        /// </summary>
        /// <param name="scriptName"></param>
        /// <returns></returns>
        private string GetVersionOfMigrateScript(string scriptName)
        {
            // For 'migratescript_3_8.sql' the split gives two parts, and the first, lowercased and
            // stripped of the prefix, yields '3_8'. Names with more or fewer dots fall back to
            // MinVersionOfDB.
            var scriptNameParts = scriptName.Split('.');
            if (scriptNameParts.Length == 2)
                return scriptNameParts[0].ToLower().Replace(MigrateScriptPrefix, "");
            return MinVersionOfDB;
        }

        /// <summary>
        /// Получить список ключей для ресурсов
        /// </summary>
        /// <returns></returns>
        public static List<string> GetMigrateScriptVersions()
        {
            /* Если кеш пустой - проинициализировать */
            if (_migrateScriptKeys == null)
            {

                // Double-checked locking on the type object: the second null test stops two
                // threads that both saw null from building the list twice. Once built, the cache
                // is never refreshed for the rest of the process.
                lock (typeof(LastSyncRepository))
                {
                    if (_migrateScriptKeys == null)
                    {
                        var rm = new ResourceManagerExt("NormeVio.Properties.Resources", typeof(Properties.Resources).Assembly);
                        var fullKeys = rm.FindResourceKeysByPrefix(MigrateScriptPrefix);

                        // A null key set leaves an empty cached list, and conversions then apply
                        // no scripts.
                        _migrateScriptKeys = new List<string>();
                        if (fullKeys != null)
                        {

                            /* Найти ресурсы по префиксу  и конвертировать ключи в "верисии" */
                            foreach (string value in fullKeys)
                            {
                                // The prefix is stripped from each key, so a resource
                                // 'migratescript_3_8' is cached as '3_8'. ConvertDB adds the
                                // prefix back to read the script text.
                                _migrateScriptKeys.Add(value.Replace(MigrateScriptPrefix, string.Empty));
                            }

                        }
                    }
                }
            }
            // The shared cached list itself is returned. ConvertDB filters it with FindAll into a
            // new list before sorting, which leaves the cache in its original order.
            return _migrateScriptKeys;
        }

        /// <summary>
        /// Сконвертировать БД
        /// </summary>
        /// <param name="currentVersionOfDB"></param>
        /// <returns></returns>
        public bool ConvertDB(string syncPath, string currentVersionOfDB)
        {
            string convartedDBConnectionString;
            string duplicateDBPath = null;

            try
            {

                /* Пробуем сконвертировать текущую БД в новую и если успешно - заменить ей текущую */

                convartedDBConnectionString = GetConnectionString(syncPath, "ConvertedTorvoviaDiskDB.db3");

                // Dots become underscores to match the script key form. CompareVersions splits on
                // both characters, so the filter result is the same either way.
                var modifiedCurrentVersionOfDB = currentVersionOfDB.Replace(".", "_");

                // Создать дубликат БД
                duplicateDBPath = MakeDuplicateDB(syncPath);
                // The copy at the converted file name is what the scripts run against; the live
                // database is not touched until ReplaceConvertedDB. A null result is only logged,
                // and conversion continues.
                if (string.IsNullOrEmpty(duplicateDBPath))
                {
                    LogWriter.Instance.Write("ConvertDB: Не удалось создать дубликат БД...", LogType.LogError);
                }

                #region Применить все миграционные скрипты подряд
                // пробегаемся по ресурсам и вытаскиваем все словари миграции
                var rm = new ResourceManager("NormeVio.Properties.Resources", typeof(Properties.Resources).Assembly);

                // получить список доступных словарей
                var scriptVersions = LastSyncRepository.GetMigrateScriptVersions();

                // выбрать из найденных в проекте ресурсов только те которые подходят по версии и потом их сортировать
                scriptVersions = scriptVersions.FindAll((c) => { return CompareVersions(c, modifiedCurrentVersionOfDB) > 0; });
                if (scriptVersions != null)
                {
                    // пробежаться сортируя как версии!!!
                    scriptVersions.Sort(new VersionStringComparer(false));


                    // The scripts run one by one in sorted order against the copy, so later
                    // scripts see the changes of earlier ones. A failing script throws, the
                    // conversion returns false, and the live file keeps its old content.
                    foreach (string scriptVersion in scriptVersions)
                    {
                        // The script text is read back by its full key, the prefix plus the
                        // version.
                        var scriptContent = rm.GetString(MigrateScriptPrefix + scriptVersion);
                        SqlDataBaseHelper.ExecuteQuery(scriptContent, convartedDBConnectionString);
                    }

                }


                #endregion

                #region Изменить в конвертированной БД версию на версию клиента

                // The copy must still hold a 'version' metadata row. Without one, indexing the
                // first result throws and the conversion returns false.
                var metadata = SqlDataBaseHelper.Select<DBMetadata>(string.Format("key='{0}'", "version"), "",
                    SqlDataBaseHelper.GetLimitString(0, 1), convartedDBConnectionString)[0];
                // Stamps the copy with the client file version. The next check then sees equal
                // versions and neither converts nor rebuilds.
                metadata.Value = GetCurrentDBVersion();
                SqlDataBaseHelper.Update(metadata, convartedDBConnectionString);

                #endregion

                // Заменить БД
                return ReplaceConvertedDB(syncPath);
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                // Any failure is logged and reported as false. CheckFolderForTempFilesAndDB then
                // deletes the live file and rebuilds it.
                LogWriter.Instance.Write(exception);
                return false;
            }
            finally
            {
                #region [garbage]

                // Почистить сгенерившиеся временные файлы
                // Файл - дубликат удалем в любом случае
                if (!string.IsNullOrEmpty(duplicateDBPath) && System.IO.LongPath.File.Exists(duplicateDBPath))
                {
                    // The duplicate path is the converted file's path. After a successful swap
                    // nothing exists there any more; after a failure, the half-migrated copy is
                    // removed.
                    System.IO.LongPath.File.Delete(duplicateDBPath, false);
                }

                #endregion
            }
        }

        /// <summary>
        /// Заменить БД и сконвертированную
        /// </summary>
        private bool ReplaceConvertedDB(string syncPath)
        {
            // The backup name carries the UTC time to the minute, in the form yyyyMMdd_HHmm,
            // inside the same '.TORVOVIADisk' folder.
            var backupDBPath = GetPathOfDataBase(
                syncPath,
                string.Format("TORVOVIADisk_backup{0}.db3", DateTime.UtcNow.ToString("yyyyMMdd_HHmm")));
            var TORVOVIADiskDBPath = GetPathOfDataBase(syncPath);
            var convertedDBPath = GetPathOfDataBase(syncPath, "ConvertedTorvoviaDiskDB.db3");
            // The finally block deletes the backup path whether or not the swap succeeded.
            try
            {
                // В любом случае сделать бэкап общей DB
                System.IO.LongPath.File.Move(TORVOVIADiskDBPath, backupDBPath);

                // Second step of the swap: the migrated copy takes the live file's name. If either
                // move throws, the catch tries to move the backup back into place.
                System.IO.LongPath.File.Move(convertedDBPath, TORVOVIADiskDBPath);

                return true;
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                LogWriter.Instance.Write(exception);

                // В случае любых проблем пытаемся восстановить БД
                System.IO.LongPath.File.TryMove(backupDBPath, TORVOVIADiskDBPath);
                return false;
            }
            finally
            {
                // попытаться удалить бэкап
                System.IO.LongPath.File.Delete(backupDBPath, false);
            }
        }

        /// <summary>
        /// Создать дубликат БД
        /// </summary>
        /// <returns></returns>
        private string MakeDuplicateDB(string syncPath)
        {
            try
            {
                var pathToDB = GetPathOfDataBase(syncPath);
                var pathToDuplicateDB = GetPathOfDataBase(syncPath, "ConvertedTorvoviaDiskDB.db3");

                // удалить файл дубликат если там что-то осталось
                if (System.IO.LongPath.File.Exists(pathToDuplicateDB))
                {
                    // Removes any file left at the target, so the copy starts from the current
                    // live database.
                    System.IO.LongPath.File.Delete(pathToDuplicateDB, true);
                }

                // Скопировать файл
                if (System.IO.LongPath.File.Exists(pathToDB))
                {
                    System.IO.LongPath.File.Copy(pathToDB, pathToDuplicateDB, true);
                }

                // Returns the target path even when the live file is absent and nothing was
                // copied. Only an exception yields null.
                return pathToDuplicateDB;
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                LogWriter.Instance.Write(exception);
                return null;
            }
        }

        /// <summary>
        /// Инициализация метаданных
        /// </summary>
        public void InsertMetaData()
        {
            try
            {
                // Writes the client file version as the 'version' row that GetDBVersion reads
                // later. It also seeds FileObjectType with ID 0 for folders and ID 1 for files,
                // the table that IsInit probes.
                var currentVersionOfDB = GetCurrentDBVersion();
                SqlDataBaseHelper.Insert<DBMetadata>(
                        new DBMetadata() { Key = "version", Value = currentVersionOfDB },
                        this.connectionString);

                SqlDataBaseHelper.Insert<FileObjectType>(
                            new List<FileObjectType>(){
                                new   FileObjectType(){ ID = 0,  Description = "Folder" },
                                new  FileObjectType(){ ID = 1,  Description = "File" },
                            }, this.connectionString);
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                // Inside InitializeDataBase this exception is wrapped a second time by that
                // method's catch.
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Удаляет все данные о синхронизации для заданного пути
        /// </summary>
        /// <param name="absolutePath">Абсолютный путь к синхронизируемой папкае</param>
        public void DeleteAllDataAboutSyncByAbsolutePath(string absolutePath)
        {
            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    // Получить все данные о синхронизациях для заданного пути
                   var needToDelete = SqlDataBaseHelper.Select<SyncInfo>(
                        string.Format(searchBy_AbsoluteSyncPath,
                        SqlDataBaseHelper.PrepareStringForDB(absolutePath)),
                        string.Empty, string.Empty, this.connectionString);
                   // Removes the runs found together with their file metadata. The lock inside
                   // DeleteAllDataBySyncInfos is re-entered on the same thread.
                   DeleteAllDataBySyncInfos(needToDelete);
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Получить список локальных файлов для заданной синхронизации
        /// </summary>
        /// <param name="SyncInfoID"></param>
        /// <returns></returns>
        public List<FileSystemObjectMetaData> GetFileSystemObjectMetaDataBySyncInfoID(long SyncInfoID)
        {
           
            try
            {
                // This read runs outside lockObject and uses its own SQLiteConnection instead of
                // the helper's Select.
                this.CheckFolderForTempFilesAndDB();

                // Dates are stored as text in the helper's date pattern, and that same pattern
                // parses them back. Text in any other shape makes ParseExact throw, ending the
                // call with a repository exception.
                string dateforamt = this.SqlDataBaseHelper.GetQueryPatternByType(SQLPatternType.Date);
                List<FileSystemObjectMetaData> result = new List<FileSystemObjectMetaData>();
                
                using(DbConnection dbConnection = new SQLiteConnection(this.connectionString))
                {
                    dbConnection.Open();

                    using (DbCommand cmd = dbConnection.CreateCommand())
                    {
                        // The column order in this list fixes the reader indexes below, so adding
                        // or moving a column means changing both together.
                        cmd.CommandText = string.Format("select all ID,ParentRelativePath,Name,RelativePath,SyncInfoID,MD5,RangeMD5,CreationDate,ModifyDate,Size,FileObjectTypeID,ReadOnly,FileUUID,ObjectUUID,FormalizedFileName,SynchonizationDate,AccessRightType,IsShared " +
                    " from " +
                    " FileSystemObjectMetaDatas where SyncInfoID={0} order by id ", SyncInfoID);
                        DbDataReader reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            FileSystemObjectMetaData item = new FileSystemObjectMetaData();
                            // The casts expect the provider to return long for integer columns and
                            // bool for flag columns. A NULL in a column read without a DBNull
                            // check makes its cast throw.
                            item.ID = (long)reader[0];
                            item.ParentRelativePath = (string)reader[1];
                            item.Name = (string)reader[2];
                            item.RelativePath = (string)reader[3];
                            item.SyncInfoID = (long)reader[4];
                            // Nullable text columns map NULL to an empty string rather than null.
                            item.MD5 = (string)(reader[5] == DBNull.Value ? string.Empty : reader[5]);
                            item.RangeMD5 = (string)(reader[6] == DBNull.Value ? string.Empty : reader[6]);
                            item.CreationDate = DateTime.ParseExact((string)reader[7], dateforamt, null);
                            item.ModifyDate = DateTime.ParseExact((string)reader[8], dateforamt, null);
                            item.Size = (long)reader[9];
                            item.FileObjectTypeID = (long)reader[10];
                            item.ReadOnly = (bool)reader[11];
                            item.FileUUID = (string)(reader[12] == DBNull.Value ? string.Empty : reader[12]);
                            item.ObjectUUID = (string)(reader[13] == DBNull.Value ? string.Empty : reader[13]);
                            item.FormalizedFileName = (string)(reader[14] == DBNull.Value ? string.Empty : reader[14]);
                            item.SynchonizationDate = DateTime.ParseExact((string)reader[15], dateforamt, null);
                            item.AccessRightType = (long)reader[16];
                            item.IsShared = (bool)reader[17];
                            result.Add(item);
                        }

                        cmd.Dispose();
                    }

                    dbConnection.Close();
                    dbConnection.Dispose();
                }

                return result;
            }
            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Получить список локальный файлов в заданой SyncPath
        /// </summary>
        /// <param name="absolutePath"></param>
        /// <returns></returns>
        public List<FileSystemObjectMetaData> GetFileSystemObjectMetaDataByPath(string absolutePath)
        {
            try
            {
                this.CheckFolderForTempFilesAndDB();
                List<FileSystemObjectMetaData> result = new List<FileSystemObjectMetaData>();
                // Takes the newest run of this path stored with revision -1 and not flushed,
                // because GetSyncInfoByPath is called without a revision. With no such run, the
                // empty list is returned.
                SyncInfo siLast = GetSyncInfoByPath(absolutePath);
                if(siLast != null)
                    result = GetFileSystemObjectMetaDataBySyncInfoID(siLast.ID);

                return result;
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Newest flushed run of the path whose revision is anything but -1. It neither takes the
        /// lock nor calls CheckFolderForTempFilesAndDB.
        /// </summary>
        public SyncInfo GetSyncInfoWithRevisionByPath(string absolutePath)
        {
            try
            {
                    // '<>' fills the template's operator slot, giving RevisionID<>'-1' and
                    // IsFlushed='1' for the prepared path.
                    string where = 
                    string.Format(
                    this.searchSyncInfoTemplate, 
                        SqlDataBaseHelper.PrepareStringForDB(absolutePath), "<>", -1, "1");
                      List<SyncInfo> syncInfos = 
                            SqlDataBaseHelper.Select<SyncInfo>(  
                    where,
                    "id desc", 
                    SqlDataBaseHelper.GetLimitString(0, 1), 
                    this.connectionString);

                        // 'id desc' with a one-row limit picks the latest insert; with no match
                        // the result is null.
                        if (syncInfos != null && syncInfos.Count > 0)
                            return syncInfos[0];
                        return null;
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        public SyncInfo GetSyncInfoByPath( string absolutePath, long? revisionID = null)
        {
            try
            {
                    // Without a revision the filter is RevisionID='-1' and IsFlushed='0'. With
                    // revision 42 it becomes RevisionID='42' and IsFlushed='1'. The newest
                    // matching row, or null, is returned.
                    string where = this.GetSyncInfoWhereCondition(absolutePath, 
                        null == revisionID ? -1 : revisionID.Value, null == revisionID ? false : true);

                    List<SyncInfo> syncInfos = 
                            SqlDataBaseHelper.Select<SyncInfo>(where,
                    "id desc", 
                    SqlDataBaseHelper.GetLimitString(0, 1), 
                    this.connectionString);

                        if (syncInfos != null && syncInfos.Count > 0)
                            return syncInfos[0];
                        return null;
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Сохранить список файлов и папок на локальной ФС
        /// </summary>
        /// <param name="fileSystemObjects">Список файловых системных объектов</param>
        public void SaveFileSystemObjectMetaData(List<FileSystemObjectMetaData> fileSystemObjects)
        {
            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    // The list form uses BulkInsert and the single form uses Insert. Neither
                    // removes earlier rows of the same run.
                    SqlDataBaseHelper.BulkInsert(fileSystemObjects, this.connectionString);
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Сохранить файл на локальной ФС
        /// </summary>
        /// <param name="fileSystemObjectMetaData">Файловый системный объект</param>
        public void SaveFileSystemObjectMetaData(FileSystemObjectMetaData fileSystemObjectMetaData)
        {
            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    SqlDataBaseHelper.Insert(fileSystemObjectMetaData, this.connectionString);
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Сохранить данные о времени синхронизации
        /// </summary>
        /// <param name="syncInfo">SyncInfo</param>
        public void SaveSyncInfo(SyncInfo syncInfo)
        {
            long count;
            try
            {
                lock (lockObject)
                {
                    // The new run is inserted before trimming, so it counts toward the limit.
                    // Having the highest ID, it also sorts first under 'id desc' and is kept.
                    this.CheckFolderForTempFilesAndDB();

                    // Сохраняем новые данные о синхронизиции
                    SqlDataBaseHelper.Insert(syncInfo, this.connectionString);

                    // Если это не были загрузки (только загрузки содержат ревизию = -1)
                    if (syncInfo.RevisionID != -1)
                    {
                        // Получить все синхронизации других ревизий (все загрузки содержат ревизию = -1)
                        var needToDelete = SqlDataBaseHelper.Select<SyncInfo>(
                            string.Format(" RevisionID<>'-1' and RevisionID<>'{0}'", syncInfo.RevisionID),
                            "id desc", string.Empty, this.connectionString);

                        // The filter has no path condition, so runs of every other revision are
                        // removed with their file metadata across all sync paths. Only the new
                        // revision and the revision -1 runs remain.
                        DeleteAllDataBySyncInfos(needToDelete);

                        // Получить все синхронизации текущей ревизии
                        var afterCurrentSyncInfoList =
                            SqlDataBaseHelper.Select<SyncInfo>(
                                string.Format(" RevisionID<>'-1' and RevisionID='{0}'", syncInfo.RevisionID),
                                "id desc", string.Empty, this.connectionString);

                        // With the cap of five, six or more runs of the current revision trigger
                        // trimming.
                        if (afterCurrentSyncInfoList.Count > _maxCountOfStoredSyncInfo)
                        {
                            // The list is newest first, and GetRange from index four to the end
                            // takes the oldest runs. With seven runs it takes indexes 4 to 6,
                            // three runs, leaving the four newest.
                            var remove = afterCurrentSyncInfoList.GetRange(_maxCountOfStoredSyncInfo - 1, afterCurrentSyncInfoList.Count - _maxCountOfStoredSyncInfo + 1);
                            DeleteAllDataBySyncInfos(remove);
                        }
                    }
                    else 
                    {
                        // Количество сохраненных загрузок для заданной папки
                        count = SqlDataBaseHelper.GetCountOfElements<SyncInfo>(
                            string.Format(this.searchSyncInfoTemplate,
                                SqlDataBaseHelper.PrepareStringForDB(syncInfo.AbsoluteSyncPath), "=", "-1", "0"),
                            this.connectionString);

                        // Если больше определного отставляем только n загрузок
                        if (count > _maxCountOfStoredSyncInfo)
                        {
                            // The count above covers only this path's runs with revision -1 that
                            // are not flushed. The same filter is selected here, newest first, for
                            // trimming.
                            var remove = SqlDataBaseHelper.Select<SyncInfo>(
                                string.Format(
                                    this.searchSyncInfoTemplate,
                                    SqlDataBaseHelper.PrepareStringForDB(syncInfo.AbsoluteSyncPath), "=",
                                    "-1", "0"), "id desc",  string.Empty, this.connectionString);
                            if (remove.Count > _maxCountOfStoredSyncInfo)
                            {
                                // Same trimming as above: with six such runs, GetRange(4, 2)
                                // removes the two oldest and leaves four.
                                var remove1 = remove.GetRange(_maxCountOfStoredSyncInfo - 1,
                                                              remove.Count - _maxCountOfStoredSyncInfo + 1);
                                DeleteAllDataBySyncInfos(remove1);
                            }
                        }
                     }
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Удаляет данные о синхронизации по заданым SyncInfo
        /// </summary>
        /// <param name="needToDelete">Список SyncInfo</param>
        private void DeleteAllDataBySyncInfos(List<SyncInfo> needToDelete)
        {
            try
            {
                lock (lockObject)
                {
                    // Called from inside other locked methods, which the re-entrant lock allows.
                    this.CheckFolderForTempFilesAndDB();
                    // Удалить все записи заданных синхронизаций
                    string syncInfoIDs = string.Join(",",
                                                     needToDelete.ConvertAll<string>(
                                                         new Converter<SyncInfo, string>((c) => { return c.ID.ToString(); })
                                                         ).ToArray());
                    // IDs are joined into an IN list; runs 3, 7 and 9 give '3,7,9'. File metadata
                    // rows are deleted before their SyncInfos rows, so no snapshot is left
                    // pointing at a removed run.
                    SqlDataBaseHelper.ExecuteQuery(
                        string.Format(
                            "DELETE FROM FileSystemObjectMetaDatas where SyncInfoID in ({0})",
                            syncInfoIDs
                        ),
                        this.connectionString);

                    SqlDataBaseHelper.ExecuteQuery(string.Format("DELETE FROM SyncInfos WHERE ID in ({0})", syncInfoIDs), this.connectionString);
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Сохраняет объекты последней синхронизации
        /// </summary>
        /// <param name="lastSyncObjects">Объекты для записи</param>
        public void SaveLastSyncObjects(List<LastSyncObject> lastSyncObjects)
        {
            try
            {
                lock (lockObject)
                {
                    this.CheckFolderForTempFilesAndDB();
                    // Replaces the whole table: every earlier row is deleted before the new list
                    // is bulk inserted, both under the same lock.
                    SqlDataBaseHelper.Delete<LastSyncObject>("1=1", this.connectionString);
                    SqlDataBaseHelper.BulkInsert(lastSyncObjects, this.connectionString);
                }
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }

        /// <summary>
        /// Возвращает объекты последней синхронизации
        /// </summary>
        public List<LastSyncObject> GetLastSyncObjects()
        {
            try
            {
                this.CheckFolderForTempFilesAndDB();

                // Takes the 20 rows with the highest IDs, newest first.
                var lastSyncObjects = SqlDataBaseHelper.Select<LastSyncObject>(
                        "1=1",
                        "ID desc", SqlDataBaseHelper.GetLimitString(0, 20),
                        this.connectionString);

                // A null result becomes an empty list, so Reverse never sees null.
                lastSyncObjects = lastSyncObjects ?? new List<LastSyncObject>();
                // Reversing turns the newest-first page into ascending ID order; IDs 50 down to 31
                // become 31 up to 50.
                lastSyncObjects.Reverse();
                
                return lastSyncObjects;
            }

            catch (System.Threading.ThreadAbortException) { throw; }
            catch (Exception exception)
            {
                throw new TORVOVIADiskRepositoryException(exception);
            }
        }
    }
}
