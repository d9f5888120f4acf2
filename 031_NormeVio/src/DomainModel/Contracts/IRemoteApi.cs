/*
 * Contract for the remote cloud-disk API used by the sync code. It is initialised with a session
 * id and service URLs. It then offers operations on files and folders by identifier: copy, delete,
 * move, rename, upload, download and metadata. It also covers hierarchy listing, quota and rights
 * queries, revision-based delta retrieval, and a cache mapping object IDs to relative paths, which
 * the Register and UnRegister methods update for new, renamed, moved and deleted objects.
 */
using NormeVio.Common;
using NormeVio.DomainModel.Data;
using NormeVio.DomainModel.Models;
using System.Collections.Generic;
using System.IO;

namespace NormeVio.DomainModel.Contracts
{
    public interface IRemoteApi
    {
        void Init(string sid, string url_api, string url_upload, string url_TORVOVIABufferRPCService);
        string Copy(string identifiers, string parent);
        string Delete(string[] identifiers_files);
        /// <summary>
        /// file_name is passed by ref, so an implementation can hand a name back alongside the
        /// stream; rangeMD5 and range are optional and default to null.
        /// </summary>
        Stream DownloadFile(string file_url, ref string file_name, string rangeMD5 = null, Range range = null);
        /// <summary>
        /// Returns nothing and takes list_hierarchy from the caller to collect into;
        /// maxAllowedLevel defaults to -1.
        /// </summary>
        void GetAllHierarchyInfoRecursion(string uuid_forder, string path, List<InfoFileOrFolderInHierarchy> list_hierarchy, int maxAllowedLevel = -1);
        string GetRelativePathByID(string identifier);
        string GetRelativePathByID(string id, bool findInDeleted);
        string GetIDByRelativePath(string relative_path);
        /// <summary>
        /// Overload with a ref flag, needToClarify, that the implementation can set for the caller.
        /// </summary>
        string GetIDByRelativePath(string relative_path, ref bool needToClarify);
        /// <summary>
        /// Получить имя корневой папки.
        /// </summary>
        string GetMyRootFolderName();
        string SetPublicAccessRight(string objectId, bool isShared);
        string AddFileToTORVOVIABuffer(string objectId, bool isFolder);
        /// <summary>
        /// Both sizes come back through ref parameters instead of a return value.
        /// </summary>
        void GetQuota(ref long currentSize, ref long maxSize);

        /// <summary>
        /// Получает информацию обо всех вложенных папках на сервере
        /// </summary>
        List<InfoFileOrFolderInHierarchy> GetAllHierarchyInfo();

        /// <summary>
        /// Метод получеает информацию об иерархии файлов, для последующего формирования дерева
        /// </summary>
        ContainerOfHierarchyInfo GetAllHierarchyInfo(int countThread, int maxAllowedNestingLevel = -1);
        string GetMetaData(string identifier, bool readFileCRCHashes = false);
        string GetMetaDataByIds(string[] ids);
        string GetObjectOfFile(string identifier);
        string GetStatusDownload(string url);
        string Move(string[] identifiers_files, string parent);
        string Rename(string identifier, string file_name);
        string StartUploadUpdateCompoundFile(string file_name, string json, long sizeOfFile = 0);
        string StopUploadFilePart(string url, string name);
        string UpdateFile(Stream stream, string file_Url, string file_name, string rangeMD5 = null, RollingHashAPIInfo rollingHashInfo = null);
        string UploadFileOrFolder(Stream stream, string ulr, string file_or_folder_name, bool is_folder = false);
        bool UploadPartFile(Stream stream, string url, long offset_byte = 0, string path = "");
        /// <summary>
        /// This overload takes handlers for appended bytes and for the end, and requires offset and
        /// path explicitly.
        /// </summary>
        bool UploadPartFile(Stream stream, string url, long offset_byte, AppendByteHandler appendHandler, AppendByteHandler endHandler, string path);
        void ValidateResponse(string response);
        void NotifyRecentFileById(string uuid);

        /// <summary>
        /// ClearCachedIDs and the Register methods below manage the ID-to-relative-path mapping;
        /// UnRegisterIDOfDeletedObject reports its outcome as a bool.
        /// </summary>
        void ClearCachedIDs();
        void RegisterID(string id, string relativePath);
        void RegisterIDOfRenamedObject(string id, string newName);
        bool UnRegisterIDOfDeletedObject(string id);
        void RegisterIDOfMovedObject(string ID, string destinationID);

        /// <summary>
        /// Позволяет получить номер последней ревизии облачного диска.
        /// </summary>
        /// <returns>Номер ревизии.</returns>
        int? GetHeadRevision(string folderName);
        /// <summary>
        /// Метод позволяет получить дельту синхронизации, после переданной ревизии.
        /// </summary>
        /// <param name="baseRevision">Номер последней полученной ревизии.</param>
        /// <returns>Набор файлов, которые были изменены на облачном диске после версии baseRevision.</returns>
        List<DeltaItem> GetDeltaItems(int baseRevision, string folderName);
        List<RootFolder> GetRootFolders(string uuidOfUser, int clientID);
        /// <summary>
        /// Returns a dictionary keyed by string for a list of file IDs; the single-ID overload
        /// below returns one right.
        /// </summary>
        Dictionary<string, FileSystemObjectRight> GetFileSystemObjectRights(List<string> fileIDs);
        FileSystemObjectRight GetFileSystemObjectRight(string IDs);
    }
}
