/*
 * Answers rights questions about tree nodes and file metadata. When
 * Constants.USE_SHAREDDOCS_AS_READONLY is on, a shared object counts as Read only.
 * IsValidSharedNodes uses these checks to block local-to-remote sync tasks that would write into
 * read-only or shared remote folders. It records the error on the affected node and disables its
 * sync.
 */
using System;
using NormeVio.Common;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
	public class PermissionController
	{
		/// <summary>
		/// Uses real rights rather than effective ones, so the shared-as-read-only rule does not
		/// apply here. A null node gives false.
		/// </summary>
		public static bool RemoteDeleteIsAllowed(LSRTreeNode lsrNode)
		{
			return (lsrNode != null && (lsrNode.RealRightsType & AccessRightType.Write) == AccessRightType.Write);
		}

		//трансформация прав IsShared -> ReadOnly
		public static AccessRightType GetEffectiveRights(LSRTreeNode lsrNode)
		{
			// The node is dereferenced here, so unlike RemoteDeleteIsAllowed it must not be null.
			if (Constants.USE_SHAREDDOCS_AS_READONLY && lsrNode.IsShared)
			{
				return AccessRightType.Read;
			}
			else
			{
				return lsrNode.RealRightsType;
			}
		}

		public static AccessRightType GetEffectiveRights(FileSystemObjectMetaData fileSystemObjectMetaData)
		{
			if (Constants.USE_SHAREDDOCS_AS_READONLY && fileSystemObjectMetaData.IsShared)
			{
				return AccessRightType.Read;
			}
			else
			{
				return fileSystemObjectMetaData.RealRightType;
			}
		}

		/// <summary>
		/// Tests effective rights for the Write flag. A null node gives false, so null is not
		/// treated as read-only.
		/// </summary>
		public static bool IsReadOnly(LSRTreeNode lsrNode)
		{
			return lsrNode != null && (lsrNode.EffectiveRightsType & AccessRightType.Write) != AccessRightType.Write;
		}

		/// <summary>
		/// Returns true whenever either side is null. Only two non-null values with different
		/// effective rights give false.
		/// </summary>
		public static bool AccessRightEquals(FileSystemObjectMetaData value1, FileSystemObjectMetaData value2)
		{
			if (value1 != null && value2 != null &&
				value1.EffectiveRightsType != value2.EffectiveRightsType)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Applies only to the Remote side. It needs RealRightType to equal Read exactly, not
		/// merely lack Write, or needs the item to be shared while the flag is on.
		/// </summary>
		public static bool IsReadOnly(LSRNodeType typeOfValue, FileSystemObjectMetaData checkedValue)
		{
			return
				typeOfValue == LSRNodeType.Remote &&
				checkedValue != null &&
				(
					checkedValue.RealRightType == AccessRightType.Read ||
					Constants.USE_SHAREDDOCS_AS_READONLY && checkedValue.IsShared
				);
		}

		/// <summary>
		/// Проверка на возможность редактирования удалённого файла \ папки, на наличие readonly \ shared папок в его дереве родителей
		/// </summary>
		/// <param name="syncTaskEnvironment">Среды выполнения синхронизации</param>
		/// <param name="linkedNodes">Ссылки</param>
		/// <param name="tree">Дерево</param>
		/// <param name="errorMessage">Сообщение об ошибке</param>
		/// <returns>Валидность синхронизации linkedNodes</returns>
		public static bool IsValidSharedNodes(SyncTaskEnvironment syncTaskEnvironment, LinkedNodes linkedNodes, LSRTree tree, ref string errorMessage)
		{
			// Does nothing if an error was already passed in or the task does not go from local to
			// remote. In that case the method only reports whether the incoming message is empty.
			if (string.IsNullOrEmpty(errorMessage) && SyncTask.isActionFromLocalToRemote(linkedNodes.SyncTaskType))
			{
				string errorMessageManifestPattern = "Файл \"{0}\" не был синхронизирован, т.к. находится в папке только для чтения (\"{1}\").";
				string errorFolderMessageManifestPattern = "Папка \"{0}\" не была синхронизирована, т.к. находится в папке только для чтения (\"{1}\").";

				// The destination is the last linked node and the source is the first, so for a
				// one-node task they are the same node.
				var destinationNode = linkedNodes[linkedNodes.Count - 1];

				// Finds an ancestor that is read-only by effective rights and also lacks real
				// Write. The ancestor test is a prefix match on the parent's ID that ends at a backslash.
				LSRTreeNode readOnlyNode = tree.GetNodeByPredicate(c => IsReadOnly(c) && (c.RealRightsType & AccessRightType.Write) != AccessRightType.Write && IsSameOrUnder(destinationNode.ParentNodeID, c.NodeID));

				// A read-only ancestor blocks only the creating or relocating task types below. A
				// delete into such a folder falls through to the source check.
				if (readOnlyNode != null)
				{
					if (linkedNodes.SyncTaskType == SyncTaskType.AddFileInRemoteSystem || linkedNodes.SyncTaskType == SyncTaskType.AddFolderInRemoteSystem ||
						linkedNodes.SyncTaskType == SyncTaskType.CopyFileInRemoteSystem || linkedNodes.SyncTaskType == SyncTaskType.CopyFolderInRemoteSystem ||
						linkedNodes.SyncTaskType == SyncTaskType.MoveFileInRemoteSystem || linkedNodes.SyncTaskType == SyncTaskType.MoveFolderInRemoteSystem ||
						linkedNodes.SyncTaskType == SyncTaskType.RenameFileInRemoteSystem || linkedNodes.SyncTaskType == SyncTaskType.RenameFolderInRemoteSystem ||
						linkedNodes.SyncTaskType == SyncTaskType.UploadFileFromLocalIntoRemoteSystem || linkedNodes.SyncTaskType == SyncTaskType.UploadFolderFromLocalIntoRemoteSystem)
					{
						errorMessage = String.Format(
											destinationNode.IsFolderNode ? errorFolderMessageManifestPattern : errorMessageManifestPattern,
											FileHelper.GetNameOfFileOrFoderByPath(destinationNode.NodeID),
											FileHelper.GetNameOfFileOrFoderByPath(readOnlyNode.NodeID));

						destinationNode.ErrorMessage = new ErrorMessage(errorMessage, true, UserVisibleErrorCodes.VisibleErrorCode_Local);

						// Disables sync on the destination, then marks its subtree as broken. The
						// tree lookup by ID gives MarkBrokenSubNodes the tree's own copy of the
						// node.
						syncTaskEnvironment.CrashedNodesInspector.DisableSynchronization(syncTaskEnvironment, destinationNode);
						syncTaskEnvironment.CrashedNodesInspector.MarkBrokenSubNodes(syncTaskEnvironment, tree, tree.FindByID(destinationNode.NodeID));
					}
				}

				// Each later check runs only if no earlier check set a message, so at most one
				// error is produced.
				if (string.IsNullOrEmpty(errorMessage))
				{
					if (linkedNodes.SyncTaskType == SyncTaskType.DeleteFileInRemoteSystem || linkedNodes.SyncTaskType == SyncTaskType.DeleteFolderInRemoteSystem ||
						linkedNodes.SyncTaskType == SyncTaskType.MoveFileInRemoteSystem || linkedNodes.SyncTaskType == SyncTaskType.MoveFolderInRemoteSystem ||
						linkedNodes.SyncTaskType == SyncTaskType.RenameFileInRemoteSystem || linkedNodes.SyncTaskType == SyncTaskType.RenameFolderInRemoteSystem)
					{
						// For delete, move and rename, the source's parent is checked too, because
						// removing an item from a read-only folder also writes to it.
						var sourseNode = linkedNodes[0];

						var readOnlySourceNode = tree.GetNodeByPredicate(c => IsReadOnly(c) && (c.RealRightsType & AccessRightType.Write) != AccessRightType.Write && IsSameOrUnder(sourseNode.ParentNodeID, c.NodeID));

						if (readOnlySourceNode != null)
						{
							errorMessage = String.Format(
													destinationNode.IsFolderNode ? errorFolderMessageManifestPattern : errorMessageManifestPattern,
													FileHelper.GetNameOfFileOrFoderByPath(sourseNode.NodeID),
													FileHelper.GetNameOfFileOrFoderByPath(readOnlySourceNode.NodeID));

							// The source case does not disable sync. It records the error and then
							// restores the node's remote value in the tree.
							sourseNode.ErrorMessage = new ErrorMessage(errorMessage, true, UserVisibleErrorCodes.VisibleErrorCode_Local);

							// транзакционность
							tree.RecoverRemoteValue(sourseNode.NodeID);
						}
					}
				}

				if (string.IsNullOrEmpty(errorMessage))
				{
					// Only single-file uploads are blocked under a shared folder, and the file
					// message pattern is always used.
					if (linkedNodes.SyncTaskType == SyncTaskType.UploadFileFromLocalIntoRemoteSystem)
					{
						// Here any shared ancestor, or the parent folder itself, is enough,
						// whatever its rights.
						var sharedNode = tree.GetNodeByPredicate(c => c.IsShared && IsSameOrUnder(destinationNode.ParentNodeID, c.NodeID));

						if (sharedNode != null)
						{
							errorMessage = String.Format(
												errorMessageManifestPattern,
												FileHelper.GetNameOfFileOrFoderByPath(destinationNode.NodeID),
												FileHelper.GetNameOfFileOrFoderByPath(sharedNode.NodeID));

							destinationNode.ErrorMessage = new ErrorMessage(errorMessage, true, UserVisibleErrorCodes.VisibleErrorCode_Local);

							syncTaskEnvironment.CrashedNodesInspector.DisableSynchronization(syncTaskEnvironment, destinationNode);
							syncTaskEnvironment.CrashedNodesInspector.MarkBrokenSubNodes(syncTaskEnvironment, tree, tree.FindByID(destinationNode.NodeID));
						}
					}
				}
			}

			// True means the task may proceed: no message came in and none was set.
			return string.IsNullOrEmpty(errorMessage);
		}

		/// <summary>
		/// The node is the folder itself or lies beneath it; a folder id may end in a backslash or not.
		/// </summary>
		private static bool IsSameOrUnder(string nodeId, string folderId)
		{
			// Appending a backslash stops false prefix matches. With node "A\B" and folder "A\Bc",
			// "A\B\" does not start with "A\Bc\", so the result is false. With folder "A\" or "A",
			// the test becomes "A\" and the result is true.
			return (nodeId + "\\").StartsWith(folderId.TrimEnd('\\') + "\\");
		}
	}
}
