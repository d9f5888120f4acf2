/*
 * Declares the contract that each storage side implements so that sync logic can list, inspect,
 * read and change files and folders through FileSystemObjectMetaData. ISyncProviderFactory returns
 * an implementation for a SyncProviderType, which is Local or Remote. Init hands a provider its
 * account and global settings, the last-sync repository and a path checker. Operations that change
 * storage take the earlier state by value and the new state by ref, so the provider can write
 * updated metadata back into the caller's variable.
 */
using System;
using System.Collections.Generic;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Data;
using NormeVio.Common;
using System.IO;
using NormeVio.DomainModel.Logic;

namespace NormeVio.DomainModel.Contracts
{
    public interface ISyncProvider
    {
        bool IsAllowed(FileSystemObjectMetaData fileSystemObjectMetaData);

        void Init(TORVOVIADiskAccountInfo accountSettings,
            TORVOVIADiskGlobalSettings globalSettings,
            LastSyncRepository syncRepository,
            FilePathChecker filePathChecker);

        /// <summary>
        /// The folder argument is optional and defaults to null.
        /// </summary>
        List<FileSystemObjectMetaData> GetAllFileSystemObject(FileSystemObjectMetaData folderInfo = null);

        /// <summary>
        /// fullSize is passed by ref, so the provider writes straight into the caller's running
        /// size variable. The bool result is the method's only success signal.
        /// </summary>
        bool MapFileSystemObjectsOnTree(LSRTree LSRTree, LSRNodeType nodeType, CacheFileMetaDataController cacheController, ref long fullSize);

        FileSystemObjectMetaData GetFileSystemObjectMetaDataByRelativePath(String relativePath, bool fillAdditionalHashes = false);
        /// <summary>
        /// Takes previously read metadata and returns a separately obtained object rather than
        /// changing the argument.
        /// </summary>
        FileSystemObjectMetaData GetRefreshedFileSystemObjectMetaData(FileSystemObjectMetaData prevValue);

        int AddFolder(ref FileSystemObjectMetaData folderInfo);

        int AddFile(ref FileSystemObjectMetaData fileInfo, byte[] content);
        /// <summary>
        /// Same operation as the byte-array overload, for content supplied as a stream instead of a
        /// buffer held in memory.
        /// </summary>
        int AddFile(ref FileSystemObjectMetaData fileInfo, System.IO.Stream stream);

        byte[] GetContentOfFile(FileSystemObjectMetaData fileInfo);
        /// <summary>
        /// A null offset is the default and leaves the start position unspecified. A value asks for
        /// the stream from that position.
        /// </summary>
        System.IO.Stream GetStreamOfFile(FileSystemObjectMetaData fileInfo, Int64? offset = null);
        /// <summary>
        /// Overload that selects the part to read with a Range object instead of a single offset.
        /// </summary>
        System.IO.Stream GetStreamOfFile(FileSystemObjectMetaData fileInfo, Range rangeInfo);

        int ChangeFile(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after, byte[] content);
        int ChangeFile(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after, System.IO.Stream stream);

        int ChangeFolder(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after);

        int DeleteFile(ref FileSystemObjectMetaData fileInfo);

        int DeleteFolder(ref FileSystemObjectMetaData folderInfo);

        int MoveFile(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after);

        int MoveFolder(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after);

        int RenameFile(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after);

        int RenameFolder(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after);

        int CopyFile(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after);
        int CopyFolder(FileSystemObjectMetaData before, ref FileSystemObjectMetaData after);

        /// <summary>
        /// Capacity limit of the storage as a 64-bit count, to be compared with
        /// GetCurrentSizeOfStorage.
        /// </summary>
        Int64 GetMaxAllowedSizeOfStorage();

        Int64 GetCurrentSizeOfStorage();
        ChunkedFileMetaData GetPrevSyncMetaData(FileSystemObjectMetaData fileInfo);

        int UpdateAccessRights(string relativePath, int accessRightsAsInt);
    }

    public interface ISyncProviderFactory
    {
        /// <summary>
        /// The choice of implementation depends only on the SyncProviderType argument.
        /// </summary>
        ISyncProvider GetSyncProvider(SyncProviderType type);
    }
}
