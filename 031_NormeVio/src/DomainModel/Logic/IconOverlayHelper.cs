namespace NormeVio.DomainModel.Logic
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.InteropServices;
	using System.Threading;
	using QuadeBex;
	using NormeVio.Common;
	using NormeVio.DomainModel.Models;

	/// <summary>
	/// Класс с методами регистрации
	/// IconOverlay-обработчиков статусов синхронизации
	/// отдельных файлов и папок.
	/// Содержит статический список всех обработчиков
	/// </summary>
	public class IconOverlayHelper
	{
		/// <summary>
		/// Строка для запуска regasm.exe из папки Windows\Microsoft.NET\Framework64
		/// </summary>
		public const string RegAsmTemplate = @"{0}Regasm.exe";

		/// <summary>
		/// Аргументы для регистрации иконных обработчиков.
		/// </summary>
		public const string RegistrationAssemblyTemplate = @"{0} /codebase";

		/// <summary>
		/// Аргументы для удаления регистрации иконных обработчиков.
		/// </summary>
		public const string UnRegistrationAssemblyTemplate = @"{0} /unregister";

		/// <summary>
		/// Массив из всех обработчиков статусов синхронизации
		/// файлов и папок.
		/// </summary>
		public static BaseIconOverlayHandler[] StatusHandlers = 
		{
			new PritaTor.BrokenIconOverlayHandler(),
			new TelnoLia.CompleteIconOverlayHandler(),
			new MiteRen.SyncIconOverlayHandler(),
			new CydaNor.AddIconOverlayHandler(),
			new MelreTor.SharedBrokenIconOverlayHandler(),
			new NorveVik.SharedSyncIconOverlayHandler(),
			new GalvoTor.SharedCompleteIconOverlayHandler()
		};
		
		/// <summary>
		/// Метод возвращает массив из всех обработчиков статусов
		/// синхронизации файлов и папок, включая Default-обработчик.
		/// </summary>
		public static BaseIconOverlayHandler[] GetAllHandlers()
		{
			// The first slot is reserved for the default handler, so the result is always one
			// longer than StatusHandlers.
			BaseIconOverlayHandler[] all = new BaseIconOverlayHandler[1 + StatusHandlers.Length];
			
			all[0] = new BaseIconOverlayHandler();

			// Handler instances are shared with StatusHandlers, not cloned.
			Array.Copy(StatusHandlers, 0, all, 1, StatusHandlers.Length);

			return all;

		}
		
		/// <summary>
		/// Метод задает статус синхронизации SyncStatus для всех узлов дерева.
		/// </summary>
		public static void SetStatusForAllNodes(LSRTree tree, LSRNodeSyncStatus syncStatus)
		{
			// A null tree is ignored. Nodes with null data are skipped by the visitor.
			if (tree == null)
			{
				return;
			}

			BaseVisitor visitor = new BaseVisitor();
			visitor.BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
			{
				LSRTreeNode node = (LSRTreeNode)currentNode.Data;
				if (node != null)
				{
					node.StatusForShow = syncStatus;
				}
			};
			tree.VisitAll(visitor);
		}

		/// <summary>
		/// Метод инициирует обновление иконок для всех папок и файлов
		/// в дереве. Показывает состояния синхронизации файлов и папок.
		/// </summary>
		public static void RefreshIcons(LSRTree tree, TORVOVIADiskAccountInfo account)
		{
			try
			{
				if (tree == null || account == null)
				{
					return;
				}

				// Keys are copied into a list so the loop does not enumerate the live dictionary
				// while other threads change it. Each lookup below is done under SyncRoot, and
				// missing keys are tolerated.
				List<string> pathsToRoot = new List<string>(tree.DictionaryOfAllNodes.Keys);
				// Paths are ordered with CompareByLength before the walk, so the notification
				// order follows key length.
				pathsToRoot.Sort(new CompareByLength());

				//проходимся по всем путям от корневой папки в дереве LSRTree
				foreach (string nodeID in pathsToRoot)
				{
					TreeNode node = null;
					lock (tree.SyncRoot)
					{
						// A node may have been removed since the keys were copied; in that case it
						// is silently skipped.
						if (tree.DictionaryOfAllNodes.ContainsKey(nodeID))
						{
							node = tree.DictionaryOfAllNodes[nodeID];
						}
					}

					if (node != null && node.Data != null && node.Data is LSRTreeNode)
					{
						LSRTreeNode lsrNode = node.Data as LSRTreeNode;
						double timeIntervalFromLastShowIcons = (DateTime.UtcNow - lsrNode.ShowIconDate).TotalMilliseconds;
						if (!lsrNode.IconIsShown)
						{
							// An icon is refreshed repeatedly during the first second after
							// ShowIconDate and again once more than three seconds have passed.
							// Between 1000 and 3000 ms nothing is sent. For example, at 500 ms it
							// refreshes, at 2000 ms it skips, and at 3500 ms it refreshes and is
							// marked shown.
							if (timeIntervalFromLastShowIcons < 1000 || timeIntervalFromLastShowIcons > 3000)
							{
								string absolutePath = FileHelper.GetAbsolutePath(lsrNode.NodeID, account.SyncPath);
								RefreshIcon(absolutePath);

								// Only the late refresh marks the icon as shown and restarts the
								// timer. Early refreshes leave IconIsShown false so they can
								// repeat.
								if (timeIntervalFromLastShowIcons > 3000)
								{
									lsrNode.IconIsShown = true;
									lsrNode.ShowIconDate = DateTime.UtcNow;
								}
							}
						}
					}

				}
			}
			catch (ThreadAbortException)
			{
				// Thread aborts are rethrown so that logging below cannot swallow them. Every
				// other error is logged and the remaining icons are skipped.
				throw;
			}
			catch (Exception ex)
			{
				LogWriter.Instance.Write(ex);
			}

		}

		/// <summary>
		/// Метод устанавлиевает статус синхронизации SyncStatus
		/// элемента LSRTree по идентификатору элемента.
		/// </summary>
		private static void SetStatusOfNodesByDictionary(LSRTree tree, Dictionary<string, LSRNodeSyncStatus> dicPathToLSRNodeSyncStatus)
		{
			var idsOfLSRTreeNodes = dicPathToLSRNodeSyncStatus.Keys;
			bool lockTaken = false;
			object lockObject = null;
			try
			{
				// The assignment inside the call records which object was locked, so finally
				// releases exactly that one. The exit happens only if the lock was actually taken.
				Monitor.Enter(lockObject = tree.SyncRoot, ref lockTaken);
				foreach (var nodeId in idsOfLSRTreeNodes)
				{
					// Ids not found in the tree are ignored. Only nodes present get their
					// StatusForShow set.
					var node = tree.FindByID(nodeId);
					if (node != null && node.Data != null)
					{
						var lsrTreeNode = (LSRTreeNode)node.Data;
						lsrTreeNode.StatusForShow = dicPathToLSRNodeSyncStatus[nodeId];
					}
				}
			}
			finally
			{
				if (lockTaken) Monitor.Exit(lockObject);
			}
		}

		
        /// <summary>
        /// Метод инициализирует хэш в разделяемой памяти.
        /// Записывает все данные о файлах и папках.
        /// В подготовленном хэш файле есть одна тестовая запись.
        /// </summary>
        public static void WriteRootOfTreeInSharedMemory(ref IntPtr fileHandler, string pathInMemory,
			LSRTree tree,
            SyncStatus currentSyncStatusOfSynchronization, TORVOVIADiskAccountInfo account)
        {
            try
            {
                if (account == null)
                {
                    return;
                }

                LSRNodeSyncStatus lsrSyncStatus = GetNodeSyncStatus(currentSyncStatusOfSynchronization);
                // When no per-path table is written, shared memory holds a single entry under a
                // fixed key carrying the overall synchronization state.
                byte[] bytes = BaseIconOverlayHandler.ConvertMd5HashDictionaryToRawBytes(
                    new Dictionary<string, string>{
					{"ca562f134d9ce831b8306dd729fc31bf", GetStateTagBySyncStatus(lsrSyncStatus)}
				});
                // The named lock allows up to 2000 for acquiring access to the shared memory named
                // by pathInMemory.
                ParameterizedLock Lock = new ParameterizedLock(2000);
                fileHandler = FlushBytesInSharedMemory(fileHandler, pathInMemory, Lock, bytes);
				// Every node is given the overall status, so the tree matches the single entry
				// just written to shared memory.
				SetStatusForAllNodes(tree, lsrSyncStatus);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

		/// <summary>
		/// Метод инициализирует хэш в разделяемой памяти.
		/// Записывает все данные о файлах и папках.
		/// Записывает все состояния синхронизации из параметра dicRelativePathToSyncStatus.
		/// Этот параметр заполняется из дерева узлов LSRTree.
		/// </summary>
		public static void WriteTreeInSharedMemory(ref IntPtr fileHandler, string pathInMemory, 
			LSRTree tree, 
			SyncStatus currentSyncStatusOfSynchronization, TORVOVIADiskAccountInfo account, 
			Dictionary<string, LSRNodeSyncStatus> dicRelativePathToSyncStatus)
		{
			if (tree == null || account == null || dicRelativePathToSyncStatus == null)
			{
				return;
			}

			LSRNodeSyncStatus lsrSyncStatus = GetNodeSyncStatus(currentSyncStatusOfSynchronization);
			
			try
			{
				ParameterizedLock Lock = new ParameterizedLock(2000);
				byte[] bytes = null;
				// An empty status dictionary falls back to the single fixed entry with the overall
				// state, just as WriteRootOfTreeInSharedMemory does.
				if (dicRelativePathToSyncStatus.Keys.Count > 0)
				{
					Dictionary<string, string> dicMd5Hash = new Dictionary<string, string>();
					foreach (string relativePath in dicRelativePathToSyncStatus.Keys)
					{
						string stateTag = GetStateTagBySyncStatus(dicRelativePathToSyncStatus[relativePath]);
						// Keys are derived from relative paths by the handler base class, so
						// writer and overlay handlers must use the same key function. A later path
						// with the same derived key overwrites the earlier one.
						dicMd5Hash[BaseIconOverlayHandler.GetKeyAsStringFromPath(relativePath)] = stateTag;
					}

					bytes = BaseIconOverlayHandler.ConvertMd5HashDictionaryToRawBytes(dicMd5Hash);
					dicMd5Hash.Clear();
					dicMd5Hash = null;

					// Tree statuses are set only after the bytes are built. A failure while
					// converting therefore leaves the tree unchanged.
					SetStatusOfNodesByDictionary(tree, dicRelativePathToSyncStatus);
				}
				else
				{
					LSRNodeSyncStatus nodeSyncStatus = GetNodeSyncStatus(currentSyncStatusOfSynchronization);
					bytes = BaseIconOverlayHandler.ConvertMd5HashDictionaryToRawBytes(
					new Dictionary<string, string>{
					{"ca562f134d9ce831b8306dd729fc31bf", GetStateTagBySyncStatus(nodeSyncStatus)}
					});

					SetStatusForAllNodes(tree, nodeSyncStatus);
				}
				
				// The handle may be replaced by the write and is returned through ref, so the
				// caller keeps the current one for the next call.
				fileHandler = FlushBytesInSharedMemory(fileHandler, pathInMemory, Lock, bytes);
			}
			catch (Exception ex)
			{
				LogWriter.Instance.Write(ex);
			}
		}

		private static IntPtr FlushBytesInSharedMemory(
			IntPtr fileHandler,
			string pathInMemory, 
			ParameterizedLock Lock, 
			byte[] bytes)
		{
			// Null bytes mean nothing is written, and the handle comes back unchanged.
			if (bytes != null)
			{
				Lock.RunWithLock(pathInMemory,
					() => 
					{
						// A ref parameter cannot be captured inside a lambda, so the handle is
						// copied into a local, passed by ref, and copied back out.
						IntPtr fileHandlerTemp = fileHandler;
						QuadeBex.SharedMemoryHelper.WriteBytesOfSharedMemoryAtOnce(pathInMemory, bytes, ref fileHandlerTemp);
						fileHandler = fileHandlerTemp;
					});
			}

			return fileHandler;
		}

		#region Return of visitor for FillSyncStatusDictionary method
		
		/// <summary>
		/// The descent fills each node's own status, and the ascent folds children's statuses into
		/// their parents. Both lambdas share one dictionary, which becomes the result.
		/// </summary>
		private static BaseVisitor GetStateVisitor(
			LSRNodeSyncStatus rootNodeSyncStatus, Dictionary<string, LSRNodeSyncStatus> relativePathToSyncStatus)
		{
			return new BaseVisitor()
			{
				//фаза спуска, заполняем состояния для узлов
				BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
				{
					StateVisitorDelegateBeforeVisitNode(rootNodeSyncStatus, relativePathToSyncStatus, currentNode);
				},
				//фаза подъема, вычисляем состояния папок по дочерним узлам
				AfterVisitNodeHandler = (currentNode, level, startVisitNode) =>
				{
					StateVisitorDelegateAfterVisitNode(relativePathToSyncStatus, currentNode);
				}
			};
		}

		#endregion

		#region Делегаты обхода для FillSyncStatusDictionary
		
		/// <summary>
		/// Это метод-делегат.
		/// Метод, который описывает действия посетителя при подъеме
		/// назад из всего поддерева определенного узла.
		/// Он подсчитывает оконченные, ошибочные и сообщения
		/// статусы синхронизации подпапок и файлов.
		/// На основе них так же подсчитывается статус синхронизации
		/// для узла.
		/// </summary>
		public static void StateVisitorDelegateAfterVisitNode(Dictionary<string, LSRNodeSyncStatus> relativePathToSyncStatus, TreeNode currentNode)
		{
			if (!currentNode.IsMainRoot)
			{
				var currentLSRTreeNode = (LSRTreeNode)currentNode.Data;

				// Nodes with no data, or whose own or parent key is missing from the dictionary,
				// are skipped and leave the parent's status unchanged.
				if (currentLSRTreeNode != null &&
					relativePathToSyncStatus.ContainsKey(currentLSRTreeNode.NodeID) &&
					relativePathToSyncStatus.ContainsKey(currentLSRTreeNode.ParentNodeID))
				{
					LSRNodeSyncStatus syncStatus = LSRTreeNode.GetSyncStatusOfNode(currentLSRTreeNode);
					LSRNodeSyncStatus SyncStatus2 = relativePathToSyncStatus[currentLSRTreeNode.NodeID];
					LSRNodeSyncStatus SyncStatus3 = relativePathToSyncStatus[currentLSRTreeNode.ParentNodeID];

					// A child's stored status can only raise the status computed from its own
					// data. Comparison uses the numeric order of LSRNodeSyncStatus, so reordering
					// that enum changes which state wins.
					if (SyncStatus2 > syncStatus)
					{
						syncStatus = SyncStatus2;
					}

					// The parent is overwritten only when the child's status ranks higher.
					// Children finish before the parent's own upward pass, so the parent ends with
					// the highest status of its subtree.
					if (SyncStatus3 < syncStatus)
					{
						// A child waiting for sync shows on its parent as in progress, so folders
						// never carry the waiting icon from their children alone.
						LSRNodeSyncStatus SyncStatus = syncStatus == LSRNodeSyncStatus.WaitForSync ? LSRNodeSyncStatus.InProcess : syncStatus;

						//если родительская папка имеет общий статус,
						// то дочерняя принимает соответствующий общий статус
						switch (SyncStatus3)
						{
							case LSRNodeSyncStatus.SharedCompleted:
							case LSRNodeSyncStatus.SharedError:
							case LSRNodeSyncStatus.SharedInProcess:
								{
									if (syncStatus == LSRNodeSyncStatus.Error)
									{
										SyncStatus = LSRNodeSyncStatus.SharedError;
									}

									if (syncStatus == LSRNodeSyncStatus.WaitForSync)
									{
										SyncStatus = LSRNodeSyncStatus.SharedInProcess;
									}

									if (syncStatus == LSRNodeSyncStatus.InProcess)
									{
										SyncStatus = LSRNodeSyncStatus.SharedInProcess;
									}

									if (syncStatus == LSRNodeSyncStatus.Completed)
									{
										SyncStatus = LSRNodeSyncStatus.SharedCompleted;
									}
								}
								break;
						}

						// Writes into the same dictionary the descent phase filled. This pass
						// therefore depends on the parent's key having been added first, which the
						// ContainsKey guard above enforces.
						relativePathToSyncStatus[currentLSRTreeNode.ParentNodeID] = SyncStatus;
					}
				}

			}
		}

		/// <summary>
		/// Это метод-делегат.
		/// Метод, который описывает действия посетителя при спуске
		/// в следующий уровень дерева.
		/// </summary>
		public static void StateVisitorDelegateBeforeVisitNode(
			LSRNodeSyncStatus rootNodeSyncStatus,
			Dictionary<string, LSRNodeSyncStatus> relativePathToSyncStatus,
			TreeNode currentNode)
		{
		    //корневая папка - статус УК всегда
		    if (currentNode.IsMainRoot)
		    {
				relativePathToSyncStatus[currentNode.NodeID] = rootNodeSyncStatus;
		    }
		    else
		    {
		        //берем статус дочернего узла, вычисленный методом LSRTreeNode.GetSyncStatusOfNode
		        LSRTreeNode currentLSRTreeNode = (LSRTreeNode)currentNode.Data;
				// A node without data gets no dictionary entry. The upward pass then skips it and
				// its children, because their parent key is missing.
				if (currentLSRTreeNode != null)
			    {
					relativePathToSyncStatus[currentNode.NodeID] =
						LSRTreeNode.GetSyncStatusOfNode(currentLSRTreeNode);
			    }
			}
		}
		#endregion

		#region Передача сообщений дереву папок и файлов об обновлении иконок
		/// <summary>
		/// Метод для вызова функции SHParseDisplayName.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		public static extern int SHParseDisplayName([MarshalAs(UnmanagedType.LPWStr)]string pszName,
			IntPtr pbc, out IntPtr ppidl, uint sfgaoIn, out uint psfgaoOut);

		/// <summary>
		/// Метод для вызова функции SHChangeNotify.
		/// </summary>
		[DllImport("shell32.dll", CharSet = CharSet.Auto)]
		internal static extern void SHChangeNotify(
			UInt32 wEventId,
			UInt32 uFlags,
			IntPtr dwItem1,
			IntPtr dwItem2
		);

		/// <summary>
		/// The possible event types of SHChangeNotify.
		/// </summary>
		[Flags]
		private enum ShellChangeNotificationEvents : uint
		{
			/// <summary>
			/// A non-folder item has been renamed.
			/// The dwItem1 parameter contains the previous PIDL or name of the item.
			/// The dwItem2 parameter contains the new PIDL or name of the item.
			/// </summary>
			SHCNE_RENAMEITEM = 0x00000001,

			/// <summary>
			/// A non-folder item has been created.
			/// The dwItem1 parameter contains the PIDL or name of the item.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_CREATE = 0x00000002,

			/// <summary>
			/// A non-folder item has been deleted.
			/// The dwItem1 parameter contains the PIDL or name of the item.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_DELETE = 0x00000004,

			/// <summary>
			/// A folder has been created.
			/// The dwItem1 parameter contains the PIDL or name of the folder.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_MKDIR = 0x00000008,

			/// <summary>
			/// A folder has been removed.
			/// The dwItem1 parameter contains the PIDL or name of the folder.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_RMDIR = 0x00000010,

			/// <summary>
			/// Storage media has been inserted into a drive.
			/// The dwItem1 parameter contains the root of the drive that contains the new media.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_MEDIAINSERTED = 0x00000020,

			/// <summary>
			/// Storage media has been removed from a drive.
			/// The dwItem1 parameter contains the root of the drive from which the media was removed.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_MEDIAREMOVED = 0x00000040,

			/// <summary>
			/// A drive has been removed.
			/// The dwItem1 parameter contains the root of the drive that was removed.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_DRIVEREMOVED = 0x00000080,

			/// <summary>
			/// A drive has been added.
			/// The dwItem1 parameter contains the root of the drive that was added.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_DRIVEADD = 0x00000100,

			/// <summary>
			/// A folder on the local computer is being shared via the network.
			/// The dwItem1 parameter contains the folder that is being shared.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_NETSHARE = 0x00000200,

			/// <summary>
			/// A folder on the local computer is no longer being shared via the network.
			/// The dwItem1 parameter contains the folder that is no longer being shared.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_NETUNSHARE = 0x00000400,

			/// <summary>
			/// The attributes of an item or folder have changed.
			/// The dwItem1 parameter contains the item or folder that has changed.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_ATTRIBUTES = 0x00000800,

			/// <summary>
			/// The contents of an existing folder have changed, 
			/// but the folder still exists and has not been renamed.
			/// The dwItem1 parameter contains the folder that has changed.
			/// The dwItem2 parameter is not used and should be NULL.
			/// If a folder has been created, deleted, or renamed,
			/// use SHCNE_MKDIR, SHCNE_RMDIR, or 
			/// SHCNE_RENAMEFOLDER, respectively, instead.
			/// </summary>
			SHCNE_UPDATEDIR = 0x00001000,

			/// <summary>
			/// An existing non-folder item has changed, but the item still exists and has not been renamed.
			/// The dwItem1 parameter contains the item that has changed.
			/// The dwItem2 parameter is not used and should be NULL.
			/// If a non-folder item has been created, deleted, or renamed,
			/// use SHCNE_CREATE, SHCNE_DELETE, or 
			/// SHCNE_RENAMEITEM, respectively, instead.
			/// </summary>
			SHCNE_UPDATEITEM = 0x00002000,

			/// <summary>
			/// The computer has disconnected from a server.
			/// The dwItem1 parameter contains the server from which the computer was disconnected.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_SERVERDISCONNECT = 0x00004000,

			/// <summary>
			/// The image for the object of the specified path, either a file system path or a UniformResourceLocator (Url), has changed and must be refreshed.
			/// The dwItem1 parameter contains the path that has changed. 
			/// The dwItem2 parameter contains flags that indicate the meaning of dwItem1. 
			/// If dwItem2 is NULL, dwItem1 contains the path of a non-folder item that has changed. 
			/// If SHCNF_IDLIST is set in dwItem2, dwItem1 is the address of an ITEMIDLIST structure that represents the path of a folder that has changed. 
			/// If SHCNF_PATH is set in dwItem2, dwItem1 is the address of a null-terminated string that contains the path of a folder that has changed.
			/// </summary>
			SHCNE_UPDATEIMAGE = 0x00008000,

			/// <summary>
			/// A drive has been added and the shell should create a new window for the drive.
			/// The dwItem1 parameter contains the root path of the drive that was added.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_DRIVEADDGUI = 0x00010000,

			/// <summary>
			/// The name of a folder has changed. 
			/// The dwItem1 parameter contains the previous pointer to an item identifier list (PIDL) or name of the folder.
			/// The dwItem2 parameter contains the new PIDL or name of the folder.
			/// </summary>
			SHCNE_RENAMEFOLDER = 0x00020000,

			/// <summary>
			/// The amount of free space on a drive has changed.
			/// The dwItem1 parameter contains the root of the drive on which the free space changed.
			/// The dwItem2 parameter is not used and should be NULL.
			/// </summary>
			SHCNE_FREESPACE = 0x00040000,

			/// <summary>
			/// Not currently used.
			/// </summary>
			SHCNE_EXTENDED_EVENT = 0x04000000,

			/// <summary>
			/// The file type association has changed. 
			/// The SHCNF_FLUSH flag must be set in the uFlags parameter. 
			/// The dwItem1 and dwItem2 parameters must be NULL.
			/// </summary>
			SHCNE_ASSOCCHANGED = 0x08000000,

			/// <summary>
			/// Specifies a combination of all of the disk event identifiers.
			/// </summary>
			SHCNE_DISKEVENTS = 0x0002381F,

			/// <summary>
			/// Specifies a combination of all of the global event identifiers.
			/// </summary>
			SHCNE_GLOBALEVENTS = 0x0C0581E0,

			/// <summary>
			/// All events have occurred. 
			/// </summary>
			SHCNE_ALLEVENTS = 0x7FFFFFFF,

			/// <summary>
			/// The specified event occurred as a result of a system interrupt. 
			/// As this value modifies other event values, 
			/// it cannot be used alone.
			/// </summary>
			SHCNE_INTERRUPT = 0x80000000
		}

		/// <summary>
		/// Shell change notification flags (summarized).
		/// </summary>
		private enum ShellChangeNotificationFlags
		{
			/// <summary>
			/// The dwItem1 and dwItem2 parameters are the addresses of ITEMIDLIST structures that represent the item(s) affected by the change. 
			/// Each ITEMIDLIST must be relative to the desktop folder.
			/// </summary>
			SHCNF_IDLIST = 0x0000,

			/// <summary>
			/// The dwItem1 and dwItem2 parameters are the addresses of null-terminated strings that represent the full 
			/// path names of the item(s) affected by the change.
			/// </summary>
			SHCNF_PATHA = 0x0001,

			/// <summary>
			/// PrinterId
			/// </summary>
			SHCNF_PRINTERA = 0x0002,

			/// <summary>
			/// The dwItem1 and dwItem2 parameters are DWORD values.
			/// </summary>
			SHCNF_DWORD = 0x0003,

			/// <summary>
			/// Wide-character variants of the path and printer types, and the mask that covers the
			/// type bits.
			/// </summary>
			SHCNF_PATHW = 0x0005,
			SHCNF_PRINTERW = 0x0006,
			SHCNF_TYPE = 0x00FF,
			SHCNF_FLUSH = 0x1000,
			SHCNF_FLUSHNOWAIT = 0x2000
		}

		/// <summary>
		/// Метод "обманывает" проводник, если вызывать его с папкой или файлом, 
		/// то произойдет обновление иконок в папках и файлах и папку будут 
		/// перерисовывать.
		/// Возвращает true, если уведомление проводнику отправлено.
		/// </summary>
		public static bool RefreshIcon(string absolutePath)
		{
			try
			{
				uint pdwAttributes;

				IntPtr pbcReserved;
				// The return code is not checked. If parsing fails, the out pointer is passed on
				// as it is.
				SHParseDisplayName(absolutePath, IntPtr.Zero, out pbcReserved, (uint)0, out pdwAttributes);

				UInt32 wEventId = (uint)ShellChangeNotificationEvents.SHCNE_UPDATEITEM;
				// FLUSHNOWAIT with the IDLIST type bits at zero makes the shell read the item as a
				// PIDL and return without waiting for the notification to be processed.
				UInt32 uFlags = (uint)ShellChangeNotificationFlags.SHCNF_FLUSHNOWAIT;
				SHChangeNotify(wEventId, uFlags, pbcReserved, IntPtr.Zero);

				// The PIDL allocated by SHParseDisplayName is released here once the notification
				// has been sent.
				ILFree(pbcReserved);

				return true;
			}
			catch (Exception)
			{
				// Returns false only on a managed exception. Native failures do not raise one, so
				// true does not prove the shell redrew the icon.
				return false;
			}
		}

		[System.Runtime.InteropServices.DllImport("Shell32.dll")]
		private static extern int ILFree(IntPtr pidl);

		/// <summary>
		/// SyncNotStarted and any value not listed map to Unknown.
		/// </summary>
		public static LSRNodeSyncStatus GetNodeSyncStatus(SyncStatus currentSyncStatusOfSynchronization)
        {
            LSRNodeSyncStatus lsrSyncStatus;
            switch (currentSyncStatusOfSynchronization)
            {
                case SyncStatus.Error:
                    lsrSyncStatus = LSRNodeSyncStatus.Error;
                    break;

                case SyncStatus.SyncInProgress:
                    lsrSyncStatus = LSRNodeSyncStatus.InProcess;
                    break;

                case SyncStatus.SyncNotStarted:
                    lsrSyncStatus = LSRNodeSyncStatus.Unknown;
                    break;

                case SyncStatus.SyncCompleted:
                    lsrSyncStatus = LSRNodeSyncStatus.Completed;
                    break;

                default:
                    lsrSyncStatus = LSRNodeSyncStatus.Unknown;
                    break;
            }

            return lsrSyncStatus;
        }

        /// <summary>
        /// Метод преобразует внутреннее состояние файлов и папок
        /// в текстовую строку, понятную для обработчиков расширений.
        /// </summary>
        public static string GetStateTagBySyncStatus(LSRNodeSyncStatus syncStatus)
        {
            // Unknown and any status not listed give an empty tag. The case of the letter
            // distinguishes the shared states from the plain ones, so both sides must match
            // exactly.
            string result = "";

            switch (syncStatus)
            {
                case LSRNodeSyncStatus.Completed:
                    result = "c"; //лат.
                    break;

                case LSRNodeSyncStatus.Error:
                    result = "b"; //лат.
                    break;

                case LSRNodeSyncStatus.InProcess:
                    result = "s"; //лат.
                    break;

                case LSRNodeSyncStatus.WaitForSync:
                    result = "a"; //лат.
                    break;

                case LSRNodeSyncStatus.SharedCompleted:
                    result = "C"; //лат.
                    break;

                case LSRNodeSyncStatus.SharedInProcess:
                    result = "S"; //лат.
                    break;

                case LSRNodeSyncStatus.SharedError:
                    result = "B"; //лат.
                    break;
            }

            return result;
        }
		#endregion
	}
}
