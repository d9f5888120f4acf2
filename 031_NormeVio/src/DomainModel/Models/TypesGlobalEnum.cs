using System;

namespace NormeVio.DomainModel.Models
{
    /// <summary>
    /// вид объекта синхронизации. папка или файл
    /// </summary>
    public enum FileSystemObjectType : Int64
    {
        /// <summary>
        /// The Int64 base lets the value be stored in a 64-bit integer column.
        /// </summary>
        Folder = 1,
        File = 2
    }

    /// <summary>
    /// тип обработки конфликтов
    /// </summary>
    public enum ConflictType
    {
        Unknown = 0,
        OnOtherSystemParentFolderWasDeleted,
        OnOtherSystemFolderWasDeleted,
        OnOtherSystemFileWasDeleted,
        OnOtherSystemFolderCreatedToo,
        OnOtherSystemFileCreatedToo,
        OnOtherSystemFileUpdatedToo,
        OnOtherSystemFileOrFolderDeletedToo,
        CopiedOrMovedFolderWasChanged,
        CopiedOrMovedFileWasChanged,
        OnOtherSystemTypeWasChanged
    }

    /// <summary>
    /// направление файловой системы
    /// </summary>
    public enum FileMonitorType
    {
        Unknown = 0,
        Local,
        Remote
    }

    /// <summary>
    /// действие над файловой системой
    /// </summary>
    public enum FileMonitorActionType
    {
        AddFile = 1,
        AddFolder,
        DeleteFile,
        DeleteFolder,
        ChangeFile,
        ChangeFolder,
        RenameFile,
        RenameFolder,
        MoveFile,
        MoveFolder,
        CopyFile,
        CopyFolder
    }

    /// <summary>
    /// статодаблицы различия дерева
    /// </summary>
    public enum StatisticalInfoType
    {
        DeleteFolderOnRemote = 1,
        DeleteFolderOnLocal,
        AddFolderOnRemote,
        AddFolderOnLocal,
        DeleteFileOnRemote,
        DeleteFileOnLocal,
        AddFileOnRemote,
        AddFileOnLocal,
        GetMetaData
    }

    /// <summary>
    /// возможные типы провайдеров
    /// </summary>
    public enum SyncProviderType
    {
        Unknown = 0,
        Local,
        Remote
    }

    /// <summary>
    /// Статус итоговой задачи проверки
    /// </summary>
    [Flags]
    public enum SyncTaskStatus
    {
        /// <summary>
        /// задача досрочно прерваная по команде из вне
        /// </summary>
        Aborted = -2,
        /// <summary>
        /// не успешно завершенная задача по определенной причине
        /// </summary>
        Failed = -1,
        /// <summary>
        /// задача ожидает запуска
        /// </summary>
        WaitForRun = 0,
        /// <summary>
        /// задача находится в очереди
        /// </summary>
        RunningWaitTask = 1,
        /// <summary>
        /// Идет непосредственное ипполнение задачи
        /// </summary>
        RunningExecuteTask = 2,
        /// <summary>
        /// Задача успешно выполнена
        /// </summary>
        SuccessfulCompleteTask = 4
    }

    /// <summary>
    /// Типпы задач по синхронизаии
    /// </summary>
    public enum SyncTaskType
    {
        /// <summary>
        /// Local-side tasks occupy 0 to 12 and remote-side tasks start at 21, so each local type
        /// plus 21 gives its remote counterpart, e.g. MoveFileInLocalSystem 9 pairs with
        /// MoveFileInRemoteSystem 30. Keep that offset when adding members.
        /// </summary>
        SpecifyFile = 0,
        AddFileInLocalSystem,
        AddFolderInLocalSystem,
        DeleteFileInLocalSystem,
        DeleteFolderInLocalSystem,
        UploadFileFromRemoteIntoLocalSystem,
        UploadFolderFromRemoteIntoLocalSystem,
        RenameFileInLocalSystem,
        RenameFolderInLocalSystem,
        MoveFileInLocalSystem,
        MoveFolderInLocalSystem,
        CopyFileInLocalSystem,
        CopyFolderInLocalSystem,
        AddFileInRemoteSystem = 21,
        AddFolderInRemoteSystem,
        DeleteFileInRemoteSystem,
        DeleteFolderInRemoteSystem,
        UploadFileFromLocalIntoRemoteSystem,
        UploadFolderFromLocalIntoRemoteSystem,
        RenameFileInRemoteSystem,
        RenameFolderInRemoteSystem,
        MoveFileInRemoteSystem,
        MoveFolderInRemoteSystem,
        CopyFileInRemoteSystem,
        CopyFolderInRemoteSystem,
        /// <summary>
        /// Explicit values from 33 on keep these members clear of the local and remote ranges.
        /// </summary>
        SpecifyLocalFolder = 33,
        UpdateRightsOfFolder = 34,
        UpdateRightsOfFile = 35,
        ShareFileObject = 36
    }

    /// <summary>
    /// приоритетом задач при синхронизации
    /// </summary>
    public enum SyncTaskBasePriority
    {
        /// <summary>
        /// Several names share one number, for example DeleteFile and DeleteFolder both 200, so
        /// converting back from a number gives a single name only. File tasks sit below 500 and
        /// folder tasks from 500 up.
        /// </summary>
        DeleteFile = 200,
        DeleteFolder = 200,
        ShareFileObject = 300,
        UpdateFile = 300,
        AddFile = 400,
        /// <summary>
        /// System-folder variants are base plus 5, e.g. AddFile 400 gives 405 and AddFolder 600
        /// gives 605.
        /// </summary>
        AddFileInSysFolder = 405,
        UpdateRightsFile = 410,
        ///<summary>
        ///задачи даной группы будут реплицированны в противоположные стороны
        ///</summary>
        SpecifyFile = 420,

        MoveFile = 430,

        RenameFile = 440,
        RenameFormalized = 440,
        CopyFile = 450,

        UpdateFolder = 500,
        ///<summary>
        ///задачи даной группы будут реплицированны в противоположные стороны
        ///</summary>
        AddFolder = 600,
        AddSysFolder = 605,
        MoveFolder = 640,
        RenameFolder = 640,
        CopyFolder = 650,

        UpdateRightsFolder = 700,

        SpecifyFolder = 800
    }

    public enum SyncTaskAdditionalParameters
    {
        NotificationAllowed = 1,
        NeedToUploadInTORVOVIABuffer,
        FormGUID
    }

    /// <summary>
    /// перечень базовых папок синхронизации
    /// </summary>
    public enum SysFolder
    {
        /// <summary>
        /// DBFolder and TempFilesFolder are both 1, so the two are one value and a switch cannot
        /// tell them apart.
        /// </summary>
        DBFolder = 1,
        TempFilesFolder = 1,
        ScreenshotsFolder = 2
    }

    /// <summary>
    /// перечень статусов многопоточного задания
    /// </summary>
    public enum StatusOfMultiThreadedTasks
    {
        Processing = 0,
        Successful = 1,
        Failed_WrongParams = -1,
        Failed_ThreadAborted = -2,
        Failed_UnknownError = -3
    }

    /// <summary>
    /// перечень тсостояний деймона при загрузке
    /// </summary>
    [Flags]
    public enum ReInitState
    {
        ///<summary>
        ///нет необходимости
        ///</summary>
        NotNeeded = 0,
        ///<summary>
        ///необходим локальный
        ///</summary>
        OnlyLocal = 1,
        ///<summary>
        ///необходим полный
        ///</summary>
        Full = 2
    }

    /// <summary>
    /// типы состояний синхронизации элементов дерева
    /// </summary>
    public enum LSRNodeSyncStatus
    {
        /// <summary>
        /// Shared states are single bits (1, 2, 4) and plain states are 9 and up, so a value of 8
        /// or more always means a plain state.
        /// </summary>
        Unknown = 0,
        SharedCompleted = 1,
        SharedInProcess = 2,
        SharedError = 4,
        Completed = 9,
        WaitForSync = 10,
        InProcess = 12,
        Error = 16
    }

    /// <summary>
    /// типы узлов дерева
    /// </summary>
    public enum LSRNodeType
    {
        Sync,
        Local,
        Remote
    }

    /// <summary>
    /// возможные состояния каждого элемента многопоточного задания над групой файлов, которые получают свой статус по завершению
    /// </summary>
    public enum MultiThreadedTaskItemStatus
    {
        Ready,
        Complete,
        Processing
    }
}
