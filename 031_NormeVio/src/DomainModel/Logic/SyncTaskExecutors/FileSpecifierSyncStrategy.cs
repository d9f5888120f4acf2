/*
 * Fills in missing size and hash data for the nodes of a sync task, then has the task's tree
 * recheck each node's sync state. SyncNodes walks the linked nodes. For each node,
 * SpecifyMetaDataOfNode first refetches incomplete remote or local metadata from the matching
 * provider. For file nodes, SpecifyMD5OfFileNode then takes the local MD5 and RangeMD5 from the
 * shared cache or computes them from the local stream. A fresh calculation is written back to the
 * cache, so a later pass can reuse it while the remote RangeMD5 still matches.
 */
using System;
using NormeVio.DomainModel.Models;
using NormeVio.Common;
using System.IO;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel;
using System.Threading;

namespace NormeVio.DomainModel.Logic.SyncTaskExecutors
{
	public class FileSpecifierSyncStrategy : BaseSyncStrategy
	{
		/// <summary>
		/// Returns SuccessfulCompleteTask even when the node list is null or empty. Any other
		/// exception from a node stops the loop, is logged and yields Failed, leaving nodes not yet
		/// reached with NeedToSpecify still set.
		/// </summary>
		public override SyncTaskStatus SyncNodes(SyncTask task)
		{
            LogWriter.Instance.Write(string.Format("SpecifierSyncStrategy.SyncNodes"));
			try
			{
				if (task.LinkedNodes != null && task.LinkedNodes.Count > 0)
				{
					// Nodes are processed from the last index down to the first.
					for (int i = task.LinkedNodes.Count - 1; i >= 0; i--)
					{
						LSRTreeNode item = task.LinkedNodes[i];

						SpecifyMD5HashOfNode(item, task.LSRTree);
					}
				}
				// On every successful run, including one with no nodes, the tree from the base
				// class gets the current UTC time as its change date.
				Tree.LastChangeDate = DateTime.UtcNow;
				return SyncTaskStatus.SuccessfulCompleteTask;
			}
			catch (ThreadAbortException) // Исключение, дальше бросать нужно
			{
				throw;
			}
			catch (Exception e)
			{
				LogWriter.Instance.Write(e);
				return SyncTaskStatus.Failed;
			}
		}

		/// <summary>
		/// The order matters: metadata is refreshed before hashing, and hashes are filled in before
		/// CheckSynchronizationOfNode looks at the node. The flag is cleared only after all of
		/// these return, and folder nodes get only the metadata refresh.
		/// </summary>
		private void SpecifyMD5HashOfNode(LSRTreeNode item, LSRTree tree)
		{
            LogWriter.Instance.Write(string.Format("SpecifierSyncStrategy.SpecifyMD5HashOfNode"));
			SpecifyMetaDataOfNode(item);
			if (!item.IsFolderNode)
			{
				SpecifyMD5OfFileNode(item);
			}

			tree.CheckSynchronizationOfNode(item);

			item.NeedToSpecify = false;
		}

		/// <summary>
		/// Nothing is done when the node has no local side.
		/// </summary>
		private void SpecifyMD5OfFileNode(LSRTreeNode item)
		{
            LogWriter.Instance.Write(string.Format("SpecifierSyncStrategy.SpecifyMD5OfFileNode"));
			FileSystemObjectMetaData fileSystemObjectMetaDataFromRemote = item[LSRNodeType.Remote];
			FileSystemObjectMetaData fileSystemObjectMetaDataFromLocal = item[LSRNodeType.Local];

			if (fileSystemObjectMetaDataFromLocal != null)
			{
				string localCacheKey = SyncTaskEnvironment.CacheController.GetKey(fileSystemObjectMetaDataFromLocal);
				// A null key skips the cache lookup, so the file is hashed and the null key is
				// then passed to AddObjectInCache.
				object cachedFile = localCacheKey != null
										? SyncTaskEnvironment.CacheController.GetObjectByKey(localCacheKey)
										: null;
				if (cachedFile != null)
				{
                    // Cached hashes are reused when there is no remote side or the remote RangeMD5
                    // equals the cached one. For example, a remote RangeMD5 that differs from the
                    // cached value falls through to a new read of the local file.
                    if (fileSystemObjectMetaDataFromRemote == null ||
                        ((fileSystemObjectMetaDataFromRemote != null) &&
                        (fileSystemObjectMetaDataFromRemote.RangeMD5 == (cachedFile as CachedFileMetaData).RangeMD5)))
                    {
						var fileSystemObjectCachedFromLocalCache = cachedFile as CachedFileMetaData;
						fileSystemObjectMetaDataFromLocal.MD5 = fileSystemObjectCachedFromLocalCache.MD5;
						fileSystemObjectMetaDataFromLocal.RangeMD5 = fileSystemObjectCachedFromLocalCache.RangeMD5;
						item[LSRNodeType.Local] = fileSystemObjectMetaDataFromLocal;
						return;
					}
				}


				CalculateLocalRangeMD5(item, fileSystemObjectMetaDataFromRemote, fileSystemObjectMetaDataFromLocal);

				SyncTaskEnvironment.CacheController.AddObjectInCache(localCacheKey,
																	 new CachedFileMetaData(fileSystemObjectMetaDataFromLocal));
			}
		}


		/// <summary>
		/// The local stream from the local provider is closed in the finally block whether hashing
		/// succeeds or throws.
		/// </summary>
		private void CalculateLocalRangeMD5(LSRTreeNode item, FileSystemObjectMetaData fileSystemObjectMetaDataFromRemote, FileSystemObjectMetaData fileSystemObjectMetaDataFromLocal)
		{
            LogWriter.Instance.Write(string.Format("SpecifierSyncStrategy.CalculateLocalRangeMD5"));
			var streamFromLocal = SyncTaskEnvironment.SyncProviders[SyncProviderType.Local].GetStreamOfFile(fileSystemObjectMetaDataFromLocal);
			try
			{
				// Если удалось получить range md5 из torvovia
				if (fileSystemObjectMetaDataFromRemote != null && !string.IsNullOrEmpty(fileSystemObjectMetaDataFromRemote.RangeMD5) && fileSystemObjectMetaDataFromRemote.Size == fileSystemObjectMetaDataFromLocal.Size)
				{
					// Получение MD5 и RangeMD5 по известному RangeMD5
					string rangeMD5 = "";
					string fullMD5 = "";
					FileHelper.GetMd5HashesByMD5Range(streamFromLocal, fileSystemObjectMetaDataFromRemote.RangeMD5, fileSystemObjectMetaDataFromRemote.Size, ref rangeMD5, ref fullMD5);
					fileSystemObjectMetaDataFromLocal.RangeMD5 = rangeMD5;
					fileSystemObjectMetaDataFromLocal.MD5 = fullMD5;
				}
				else
				{
					fileSystemObjectMetaDataFromLocal.MD5 = FileHelper.GetMd5Hash(streamFromLocal);
					fileSystemObjectMetaDataFromLocal.RangeMD5 = FileSystemObjectMetaData.FormatFullMD5Range(fileSystemObjectMetaDataFromLocal.Size, fileSystemObjectMetaDataFromLocal.MD5);
				}

				item[LSRNodeType.Local] = fileSystemObjectMetaDataFromLocal;
			}
			finally
			{
				if (streamFromLocal != null)
				{
					streamFromLocal.Close();
				}
			}
		}


		/// <summary>
		/// Remote file metadata is refetched when its RangeMD5 is empty, and local file metadata
		/// when its MD5 is empty; either side is also refetched when its size is -1. Folders and
		/// absent sides are left unchanged, and the provider's result replaces the slot as
		/// returned.
		/// </summary>
		private void SpecifyMetaDataOfNode(LSRTreeNode item)
		{
            LogWriter.Instance.Write(string.Format("SpecifierSyncStrategy.SpecifyMetaDataOfNode - LSRTreeNode {0}", item));
			FileSystemObjectMetaData fromremote = item[LSRNodeType.Remote];
			FileSystemObjectMetaData fromlocal = item[LSRNodeType.Local];

			if ((fromremote != null) && (fromremote.FileObjectType == FileSystemObjectType.File))
			{
				// Если в меточке ничего не задано(Размер == -1, значит не получали)
				if (string.IsNullOrEmpty(fromremote.RangeMD5) || fromremote.Size == -1)
				{
					FileSystemObjectMetaData newfromremote = SyncTaskEnvironment.SyncProviders[SyncProviderType.Remote].GetFileSystemObjectMetaDataByRelativePath(item.NodeID);
					item[LSRNodeType.Remote] = newfromremote;//Проапдейтили мету.
				}
			}


			if ((fromlocal != null) && (fromlocal.FileObjectType == FileSystemObjectType.File))
			{
				// Если в меточке ничего не задано(Размер == -1, значит не получали)
				if (string.IsNullOrEmpty(fromlocal.MD5) || fromlocal.Size == -1)
				{
					FileSystemObjectMetaData newfromlocal = SyncTaskEnvironment.SyncProviders[SyncProviderType.Local].GetFileSystemObjectMetaDataByRelativePath(item.NodeID);
					item[LSRNodeType.Local] = newfromlocal;//Проапдейтили мету.
				}
			}
		}

	}
}
