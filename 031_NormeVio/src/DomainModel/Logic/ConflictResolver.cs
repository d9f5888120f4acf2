/*
 * Finds synchronization conflicts and move, rename and copy pairings in an LSRTree whose nodes
 * carry Local, Sync and Remote metadata. It resolves those conflicts by rewriting that metadata,
 * attaching extra SyncTasks, or dropping nodes and pairings. FindConflicts sorts the
 * unsynchronized nodes and checks each node alone and against every later node. Along the way it
 * records pairings in tree.LinkedNodes, using a skippedNodes dictionary shared by all detectors,
 * and finally checks the linked groups themselves. ResolveConflicts takes that list back and
 * removes each entry it marks resolved, and the naming helpers build the conflicted-copy names it
 * needs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Collections.Concurrent;
using System.IO;

using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
    /// <summary>
    /// Класс для разрешения конфликтов
    /// </summary>
    public class ConflictResolver : IConflictResolver
    {
        /// <summary>
        /// Placeholders: {0} is the full source name, {1} the machine name, {2} the Timestamp text
        /// and {3} the dot-prefixed extension or nothing. Because {0} already includes the
        /// extension, the extension appears twice, so "report.txt" on host PC1 becomes "report.txt
        /// copy from PC1 &lt;stamp&gt;.txt".
        /// </summary>
        public const string ConflictedCopyTemplateWithMachineName = @"{0} copy from {1} {2}{3}";
        /// <summary>
        /// A machine name longer than this many characters makes GetFileConflictedCopyName fall
        /// back to ConflictedCopyTemplate, so the host name is left out of the copy name.
        /// </summary>
        public const int MaxAllowedLengthOfMachineName = 15;
        /// <summary>
        /// Fallback template with no {1}: whatever is passed in that position is dropped by
        /// String.Format. Folder names pass "of folder " as {2} and the stamp as {3}, while file
        /// names pass the stamp as {2} and the extension as {3}.
        /// </summary>
        public const string ConflictedCopyTemplate = @"{0} conflicted copy {2}{3}";

        /// <summary>
        /// Строка времени
        /// </summary>
        /// <param name="value">
        /// Значение времени
        /// </param>
        /// <returns>
        /// Строку, соответствующую времени
        /// </returns>
        public static String Timestamp(DateTime value)
        {
            // Custom format with minute resolution and no seconds: eight digits of year, month and
            // day, an underscore, then 24-hour hours and minutes. Two copies made within the same
            // minute therefore get the same stamp text. Every caller in this class passes
            // DateTime.UtcNow, so the stamp is UTC.
            return value.ToString("yyyyMMdd_HHmm");
        }

        /// <summary>
        /// Создать имя дубликата для папки
        /// </summary>
        /// <param name="sourceFileName">
        /// Оригинальное имя
        /// </param>
        /// <param name="value">
        /// Время изменения папки
        /// </param>
        /// <returns>
        /// Имя дубликата
        /// </returns>
        public String GetFolderConflictedCopyName(String sourceFileName, DateTime value)
        {
            // Arguments are shifted by one compared with the file version: {1} gets an empty
            // string that the template ignores, {2} gets "of folder " and {3} the stamp. A folder
            // "Docs" becomes "Docs conflicted copy of folder <stamp>", with no extension handling
            // at all.
            return String.Format(ConflictedCopyTemplate, sourceFileName, "", "of folder ", Timestamp(value));
        }

        /// <summary>
        /// Создать имя дубликата для файла
        /// </summary>
        /// <param name="sourceFileName">
        /// Оригинальное имя
        /// </param>
        /// <param name="value">
        /// Время файла
        /// </param>
        /// <returns>
        /// Имя дубликата
        /// </returns>
        public String GetFileConflictedCopyName(String sourceFileName, DateTime value)
        {
            // These characters are tested only against the machine name; the source file name is
            // used as given.
            var invalidChars = Path.GetInvalidFileNameChars();

            string machineName = System.Environment.MachineName; // hostname

            string template = ConflictedCopyTemplateWithMachineName;

            // A value of -1 means the machine name holds none of the invalid file-name characters
            // and may be embedded in the copy name.
            var machineNameIndexOfInvalidCharFile = machineName.IndexOfAny(invalidChars);
            // The extension is whatever follows the last dot, so "archive.tar.gz" yields "gz". A
            // leading-dot name such as ".profile" splits into an empty first segment and
            // "profile", so it is treated as having the extension "profile".
            var splittedFileName = sourceFileName.Split('.');
            var fileExtension = ""; // file extension
            // With a single segment there is no extension, and no dot is appended below.
            // "README" therefore ends with the timestamp.
            if (splittedFileName.Length >= 2)
                fileExtension = splittedFileName[splittedFileName.Length - 1];
            // Either an invalid character or a name longer than MaxAllowedLengthOfMachineName
            // switches to the template without {1}. A 20-character host name therefore yields
            // "report.txt conflicted copy <stamp>.txt".
            if (machineNameIndexOfInvalidCharFile != -1 || machineName.Length > MaxAllowedLengthOfMachineName)
                template = ConflictedCopyTemplate;

            // The dot is added only when an extension was found, so extensionless names end right
            // after the stamp. The full source name, extension included, always stays in front as
            // {0}.
            return string.Format(template, sourceFileName, machineName, Timestamp(value), fileExtension.Length > 0 ? "." + fileExtension : "");
        }

        /// <summary>
        /// Разрешить конфликты в дереве синхронизации изменений
        /// </summary>
        /// <param name="conflicts">
        /// Список конфликтов
        /// </param>
        /// <param name="tree">
        /// дерево синхронизации изменений
        /// </param>
        public void ResolveConflicts(LSRTree tree, List<SyncConflict> conflicts)
        {
            // Consumes the list FindConflicts produced. Each conflict is handled by type, mostly
            // by rewriting the metadata of its first node or attaching AdditionalTasks to it.
            // Resolved entries are removed from the caller's list, so whatever is left in that
            // list afterwards is the unresolved set.
            LogWriter.Instance.Write(
                string.Format("ConflictResolver.ResolveConflicts"),
                LogType.FullDebug);

            // A null tree, a null list or an empty list changes nothing; only the debug log line
            // is written.
            if (tree != null && conflicts != null && conflicts.Count > 0)
            {
                // Walking backwards lets conflicts.Remove drop the current entry without shifting
                // the entries still to be visited, which all sit at lower indexes.
                for (int i = conflicts.Count - 1; i >= 0; i--)
                {
                    var conflict = conflicts[i];

                    // A conflict with no nodes bypasses the switch; it is removed below only if it
                    // was already flagged IsResolved.
                    if (conflict.ConflictedNodes.Count >= 1)
                    {
                        switch (conflict.ConflictType)
                        {
                            // Both sides created different content and there is no Sync record.
                            // The local file is renamed to a conflicted-copy name and the remote
                            // version is brought into the original local path by
                            // MakeConflictedCopy.
                            case ConflictType.OnOtherSystemFileCreatedToo:
                                MakeConflictedCopy(conflict);
                                conflict.IsResolved = true;
                                break;
                            // Both sides deleted the object, so the node is re-checked and then
                            // removed from the tree by its ID, leaving nothing to sync for it.
                            case ConflictType.OnOtherSystemFileOrFolderDeletedToo:
                                tree.CheckSynchronizationOfNode(conflict.ConflictedNodes[0]);
                                tree.RemoveByID(conflict.ConflictedNodes[0].NodeID);
                                conflict.IsResolved = true;
                                break;
                            // Both sides changed a file that has a Sync record. It is handled like
                            // two creations: the local edit is kept under a new name and the
                            // remote file takes the original path.
                            case ConflictType.OnOtherSystemFileUpdatedToo:
                                MakeConflictedCopy(conflict);
                                conflict.IsResolved = true;
                                break;
                            // One side deleted the object while the other changed it. The deleted
                            // side is refilled from Sync (Remote when Remote is null, otherwise
                            // Local), so the surviving change wins over the deletion.
                            case ConflictType.OnOtherSystemFileWasDeleted:
                                RestoreFileSystemObject(conflict);
                                conflict.IsResolved = true;
                                break;
                            case ConflictType.OnOtherSystemFolderCreatedToo:
                                // Chained assignment: the local folder metadata is written to both
                                // Remote and Sync, so all three sides hold the same local metadata
                                // before the node is re-checked.
                                conflict.ConflictedNodes[0][LSRNodeType.Remote] = conflict.ConflictedNodes[0][LSRNodeType.Sync] =
                                                                                  conflict.ConflictedNodes[0][
                                                                                      LSRNodeType.Local];
                                tree.CheckSynchronizationOfNode(conflict.ConflictedNodes[0]);
                                conflict.IsResolved = true;
                                break;
                            case ConflictType.OnOtherSystemFolderWasDeleted:
                                RestoreFileSystemObject(conflict);
                                conflict.IsResolved = true;
                                break;
                            case ConflictType.OnOtherSystemParentFolderWasDeleted:
                                // Only the [parent, child] shape built by CheckParentConflict is
                                // handled. Any other node count, or a second node that is not
                                // directly under the first, breaks out and leaves the conflict
                                // unresolved in the list.
                                if (conflict.ConflictedNodes.Count != 2 ||
                                    conflict.ConflictedNodes[0].NodeID !=
                                    conflict.ConflictedNodes[1].ParentNodeID)
                                    break;
                                // A missing Local side on the parent means the folder is gone
                                // locally, so it is recreated locally from the Remote metadata.
                                // Otherwise it is recreated on the remote side from Local.
                                if (conflict.ConflictedNodes[0][LSRNodeType.Local] == null)
                                {
                                    // обработка если на локалке был удален каталог, а на удаленной стороне добавление объекта в этот каталог или наоборот
                                    RestoreParent(tree, conflict, LSRNodeType.Local);
                                }
                                else
                                {
                                    RestoreParent(tree, conflict, LSRNodeType.Remote);
                                }
                                conflict.IsResolved = true;
                                break;
                            // Both variants only break the pairing. The linked group holding the
                            // first node's ID is removed from the tree, so that pair no longer
                            // appears in tree.LinkedNodes.
                            case ConflictType.CopiedOrMovedFolderWasChanged:
                            case ConflictType.CopiedOrMovedFileWasChanged:
                                if (conflict.ConflictedNodes.Count > 0)
                                {
                                    // A group is found by searching each group's Nodes list for
                                    // the first node's ID, so the node may sit at either position
                                    // in the group. When no group matches, the conflict is still
                                    // marked resolved.
                                    var wrapper = tree.GetLinkedNodesByPredicate(c =>
                                                                          c.Nodes != null && c.Nodes.Count > 0 &&
                                                                          c.Nodes.Find(
                                                                              v =>
                                                                              v.NodeID ==
                                                                              conflict.ConflictedNodes[0].NodeID) !=
                                                                          null);
                                    if (wrapper != null)
                                    {
                                        tree.RemoveLinkedNodes(wrapper);
                                    }
                                    conflict.IsResolved = true;
                                }
                                break;
                            // The file/folder swap becomes extra tasks on the file node, but
                            // IsResolved is not set on this path, so this conflict stays in the
                            // list after the loop.
                            case ConflictType.OnOtherSystemTypeWasChanged:
                                MakeConflictedCopyBetweenFileAndFolder(tree, conflict);
                                break;
                        }
                    }
                    // List.Remove drops the first entry equal to this conflict; the index loop
                    // then continues with i - 1.
                    if (conflict.IsResolved)
                    {
												conflicts.Remove(conflict);
                    }
                }
            }
        }

        /// <summary>
        /// Recreates a deleted parent folder on typeOfNodeWhereRestore from the opposite side's
        /// metadata. The source metadata gets a fresh UTC ModifyDate, and the target side and Sync
        /// are cleared before CheckSynchronizationOfNode re-evaluates the node. Example: with Local
        /// passed, Remote is the source, and Local and Sync end up null.
        /// </summary>
        private static void RestoreParent(LSRTree tree, SyncConflict conflict, LSRNodeType typeOfNodeWhereRestore)
        {
            var typeOfNodeForRestore = LSRTreeNode.GetOppositeType(typeOfNodeWhereRestore);
            var fsoMetaData = conflict.ConflictedNodes[0][typeOfNodeForRestore];
            // The changed metadata is written back to the node, so the node's source side carries
            // the new date.
            fsoMetaData.ModifyDate = DateTime.UtcNow;
            conflict.ConflictedNodes[0][typeOfNodeForRestore] = fsoMetaData;
            conflict.ConflictedNodes[0][typeOfNodeWhereRestore] = null;
            conflict.ConflictedNodes[0][LSRNodeType.Sync] = null;
            tree.CheckSynchronizationOfNode(conflict.ConflictedNodes[0]);
        }

        /// <summary>
        /// Обновить одну из сторон - так как они удалены
        /// </summary>
        /// <param name="conflict">
        /// Данные конфликта
        /// </param>
        private static void RestoreFileSystemObject(SyncConflict conflict)
        {
            // если файл был удален с другой системы, то восстановим его
            if (conflict.ConflictedNodes[0][LSRNodeType.Remote] == null)
                conflict.ConflictedNodes[0][LSRNodeType.Remote] = conflict.ConflictedNodes[0][LSRNodeType.Sync];
            else
                conflict.ConflictedNodes[0][LSRNodeType.Local] = conflict.ConflictedNodes[0][LSRNodeType.Sync];
        }

        /// <summary>
        /// Сделать конфликтную копию по папки или файла
        /// </summary>
        /// <param name="tree">
        /// Дерево синхронизации
        /// </param>
        /// <param name="item">
        /// Данные конфликта
        /// </param>
        private void MakeConflictedCopyBetweenFileAndFolder(LSRTree tree, SyncConflict item)
        {
            // Expects the [file, folder] order built by CheckTypeChangeConflict: the first node
            // holds the file and the second the folder. The folder that is in the way is renamed
            // to a conflicted-copy name, the file is transferred across, and a folder with the
            // conflicted name is added on the other side. All of this is attached as
            // AdditionalTasks on the file node, and the folder node is then removed from the tree.
            var someNode = item.ConflictedNodes[0];  // нода с файлом
            var anotherNode = item.ConflictedNodes[1]; // нода с папкой

            // The folder node's direction decides every side below. When its change flows local to
            // remote, a folder deletion is read from Remote and a folder addition from Local, and
            // the task types mirror accordingly.
            var isAddFolderOnLocal = anotherNode.IsActionFromLocalToRemote;

            FileSystemObjectMetaData folderObject = null;
            FileSystemObjectMetaData folderObjectCopy = null;

            // For a deleted folder, the metadata comes from the side that still has the folder.
            // folderObjectCopy starts as a Clone of it and is the object renamed below.
            if (anotherNode.IsDeleteFolderTask)
            {
                folderObject = anotherNode[(isAddFolderOnLocal ? LSRNodeType.Remote : LSRNodeType.Local)];
                folderObjectCopy = (FileSystemObjectMetaData)folderObject.Clone();
            }
            if (anotherNode.IsAddFolderTask)
            {
                folderObject = anotherNode[(isAddFolderOnLocal ? LSRNodeType.Local : LSRNodeType.Remote)];
                folderObjectCopy = (FileSystemObjectMetaData)folderObject.Clone();
            }
            // A folder node that is neither an add nor a delete leaves folderObject null. The
            // method then logs and returns without creating AdditionalTasks and without removing
            // anything from the tree.
            if (folderObject == null)
            {
                LogWriter.Instance.Write("Не удалось получить FolderObject в  MakeConflictedCopyBetweenFileAndFolder", LogType.Error);
                return;
            }

            var newFolderName = GetFolderConflictedCopyName(folderObject.Name,  DateTime.UtcNow);
            // The folder's RelativePath is captured before any renaming and is used at the end as
            // the ID of the node to remove.
            var adddedFileRelativePath = folderObject.RelativePath;

            // The path is built from the original parent path and the conflicted name, so the
            // renamed folder stays in the same parent as the file it clashes with.
            folderObjectCopy.RelativePath = FileSystemObjectMetaData.GetRelativePath(folderObject.ParentRelativePath,
                                                                                     newFolderName,
                                                                                     folderObject.FileObjectType);
            folderObjectCopy.Name = newFolderName;
            // Replaces any tasks already attached to the file node rather than appending to them.
            someNode.AdditionalTasks = new List<SyncTask>();

            // Deleted-folder case, with three tasks. First, rename the surviving folder on the
            // side that still has it. Second, transfer the file from the side where the deletion
            // happened. Third, add the conflicted-name folder back on that side. Example: a local
            // deletion gives remote rename, local-to-remote upload, then local add.
            if (anotherNode.IsDeleteFolderTask)
            {
                someNode.AdditionalTasks.Add(new SyncTask
                                                 {
                                                     SyncTaskType = (isAddFolderOnLocal
                                                                         ? SyncTaskType.RenameFolderInRemoteSystem
                                                                         : SyncTaskType.RenameFolderInLocalSystem),
                                                     Source = folderObject,
                                                     Destination = folderObjectCopy,
                                                     TryToHideEventsInMonitor = true
                                                 });
                someNode.AdditionalTasks.Add(new SyncTask
                {
                    SyncTaskType = (isAddFolderOnLocal
                                        ? SyncTaskType.UploadFileFromLocalIntoRemoteSystem
                                        : SyncTaskType.UploadFileFromRemoteIntoLocalSystem),
                    Source = (isAddFolderOnLocal
                                  ? someNode[LSRNodeType.Local]
                                  : someNode[LSRNodeType.Remote]),
                    Destination = (isAddFolderOnLocal
                                       ? someNode[LSRNodeType.Local]
                                       : someNode[LSRNodeType.Remote]),
                    TryToHideEventsInMonitor = true
                });
                someNode.AdditionalTasks.Add(new SyncTask
                {
                    SyncTaskType = (isAddFolderOnLocal
                                        ? SyncTaskType.AddFolderInLocalSystem
                                        : SyncTaskType.AddFolderInRemoteSystem),
                    Source = folderObjectCopy,
                    Destination = folderObjectCopy,
                    TryToHideEventsInMonitor = true
                });
            }
            // Added-folder case, with three tasks. First, rename the newly added folder where it
            // was added. Second, bring the file over from the other side. Third, add the
            // conflicted-name folder on that other side. Example: a local addition gives local
            // rename, remote-to-local upload, then remote add.
            if (anotherNode.IsAddFolderTask)
            {
                someNode.AdditionalTasks.Add(new SyncTask
                {
                    SyncTaskType = (isAddFolderOnLocal
                                        ? SyncTaskType.RenameFolderInLocalSystem
                                        : SyncTaskType.RenameFolderInRemoteSystem),
                    Source = folderObject,
                    Destination = folderObjectCopy,
                    TryToHideEventsInMonitor = true
                });
                someNode.AdditionalTasks.Add(new SyncTask
                {
                    SyncTaskType = (isAddFolderOnLocal
                                        ? SyncTaskType.UploadFileFromRemoteIntoLocalSystem
                                        : SyncTaskType.UploadFileFromLocalIntoRemoteSystem),
                    Source = (isAddFolderOnLocal
                                  ? someNode[LSRNodeType.Remote]
                                  : someNode[LSRNodeType.Local]),
                    Destination = (isAddFolderOnLocal
                                       ? someNode[LSRNodeType.Remote]
                                       : someNode[LSRNodeType.Local]),
                    TryToHideEventsInMonitor = true
                });
                someNode.AdditionalTasks.Add(new SyncTask
                {
                    SyncTaskType = (isAddFolderOnLocal
                                        ? SyncTaskType.AddFolderInRemoteSystem
                                        : SyncTaskType.AddFolderInLocalSystem),
                    Source = folderObjectCopy,
                    Destination = folderObjectCopy,
                    TryToHideEventsInMonitor = true
                });
            }

            // When the file node is itself a file deletion, its Sync record is cleared.
            if (someNode.IsDeleteFileTask)
            {
                someNode[LSRNodeType.Sync] = null;
            }
            // удаляем из дерева ноду с папкой
            tree.RemoveByID(adddedFileRelativePath);
        }

        /// <summary>
        /// Сделать конфликтную копию файла
        /// </summary>
        /// <param name="item">
        /// Данные конфликта
        /// </param>
        private void MakeConflictedCopy(SyncConflict item)
        {
            // Serves both created-too and updated-too conflicts on the first node. The local file
            // is renamed to a conflicted-copy name and the remote file is brought into the
            // original local path. Afterwards the node's Local side holds the Sync metadata. A new
            // AdditionalTasks list replaces any existing one.
            item.ConflictedNodes[0].AdditionalTasks = new List<SyncTask>();
            var fileMetaData = item.ConflictedNodes[0][LSRNodeType.Local];

            // The name uses the current UTC time, not the file's own dates, so copies made in
            // different minutes get different names.
            var newFileName = GetFileConflictedCopyName(fileMetaData.Name,
                                                         DateTime.UtcNow);
            // fileMetaData is changed in place to describe the renamed file and becomes the rename
            // task's Destination.
            fileMetaData.RelativePath = FileSystemObjectMetaData.GetRelativePath(fileMetaData.ParentRelativePath,
                                                                                 newFileName,
                                                                                 fileMetaData.FileObjectType);
            fileMetaData.Name = newFileName;

            item.ConflictedNodes[0].AdditionalTasks.Add(new SyncTask
                                                            {
                                                                SyncTaskType =
                                                                    SyncTaskType.RenameFileInLocalSystem,
                                                                Source =
                                                                    item.ConflictedNodes[0][
                                                                        LSRNodeType.Local],
                                                                Destination = fileMetaData
                                                            });

            // This task is added after the rename task. The rename has to happen first, otherwise
            // the download into the original local path would land on the local edit.
            item.ConflictedNodes[0].AdditionalTasks.Add(new SyncTask
                                                            {
                                                                SyncTaskType =
                                                                    SyncTaskType.UploadFileFromRemoteIntoLocalSystem,
                                                                Source =
                                                                    item.ConflictedNodes[0][
                                                                        LSRNodeType.Remote],
                                                                Destination =
                                                                    item.ConflictedNodes[0][
                                                                        LSRNodeType.Local]
                                                            });

            // For a created-too conflict Sync is null here, because FindConflictInNode raises that
            // type only without Sync, so Local becomes null. For an updated-too conflict, Local
            // takes the last synchronized metadata.
            item.ConflictedNodes[0][LSRNodeType.Local] = item.ConflictedNodes[0][LSRNodeType.Sync];
        }

        public List<SyncConflict> FindConflicts(LSRTree tree)
        {
            // Runs in a fixed order. First node-level conflicts, then pairwise move/rename
            // detection with parent and type conflicts, then copy detection for added files, and
            // finally conflicts inside every group in tree.LinkedNodes. Pairings are written into
            // the tree as a side effect, so the tree changes even when no conflict is returned.
            LogWriter.Instance.Write(
                string.Format("ConflictResolver.FindConflicts"),
                LogType.FullDebug);

            List<SyncConflict> result = new List<SyncConflict>();
            // The comparer fixes the pass order, and with it which node of a pair is someNode and
            // which is anotherNode.
            var comparer = new ComparerByIDLength(false);

            // A new list is built from UnsynchronizedNodes, so sorting does not reorder the tree's
            // own collection. tree must not be null, since it is dereferenced here before any
            // check.
            var list = new List<LSRTreeNode>(tree.UnsynchronizedNodes);
            list.Sort(comparer);
            // Shared by every detector in this pass: a node in it already belongs to a move,
            // rename, copy or SpecifyLocalFolder pairing and is not paired again.
            var skippedNodes = new Dictionary<string, LSRTreeNode>();

            // Seeded with the whole subtrees of move and rename pairings already present in the
            // tree.
            FillSkippedNodes(skippedNodes, tree);

            if (list != null && list.Count > 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    var someNode = list[i];
                    // Empty nodes and nodes already handed to an executor never act as someNode;
                    // the inner loop applies the same filter to anotherNode.
                    if (LSRTreeNode.IsEmptyNode(someNode) || someNode.SyncTaskExecutor != null)
                        continue;
                    // создание/дубликаты папки
                    var someConflict = FindConflictInNode(someNode);
                    if (someConflict != null)
                    {
                        result.Add(someConflict);
                    }
                    
                    // проверка на перемещение/переименование папок/файлов
                    var j = i + 1;
                    while (i != j && j < list.Count)
                    {
                        var anotherNode = list[j];
                        if (!LSRTreeNode.IsEmptyNode(anotherNode) &&
                            anotherNode.SyncTaskExecutor == null)
                        {
                            // Move/rename detection runs before the conflict checks, and both run
                            // for every pair, even when the first one links the pair.
                            FindMoveRenameTasks(tree, skippedNodes, someNode, anotherNode);
                            var someBetweenConflict = FindConflictBetweenNodes(someNode, anotherNode);
                            if (someBetweenConflict != null)
                            {
                                result.Add(someBetweenConflict);
                            }
                        }
                        j++;
                    }
                    // проверка на копирование файла

                    if (!skippedNodes.ContainsKey(someNode.NodeID) &&
                        someNode.IsAddFileTask && someNode.GetLocalByReference() != null)
                    {
                        // Local copy search. Candidates are nodes whose Local side (or Sync, when
                        // flagged as matching Local) has the same size and exactly the same name
                        // as the added local file; the node's own Local object is excluded by
                        // reference. A candidate is linked only if it also passes the hash check
                        // in FindCopyTasks.
                        var potentiallyCopied = tree.GetAllNodesByPredicate(
                            c => (someNode.GetLocalByReference() != c.GetLocalByReference() && c.GetLocalByReference() != null &&
                            c.GetLocalByReference().Size == someNode.GetLocalByReference().Size &&
                                  SimilarNames(c.GetLocalByReference().Name, someNode.GetLocalByReference().Name)) || (c.LocalAndSyncNodesAreSimilar && c.GetSyncByReference() != null &&
                            c.GetSyncByReference().Size == someNode.GetLocalByReference().Size &&
                                  SimilarNames(c.GetSyncByReference().Name, someNode.GetLocalByReference().Name)));

                        // Stops at the first candidate that links someNode, so this loop forms at
                        // most one copy pairing for it.
                        foreach (var another in potentiallyCopied)
                        {
                            FindCopyTasks(tree, skippedNodes, someNode, another);
                            if (skippedNodes.ContainsKey(someNode.NodeID))
                            {
                                break;
                            }
                        }
                    }
                    if (!skippedNodes.ContainsKey(someNode.NodeID) &&
                        someNode.IsAddFileTask && someNode.GetRemoteByReference() != null)
                    {
                        // Remote copy search mirrors the local one but compares Remote metadata.
                        // It also requires a different RelativePath, so the node's own remote
                        // entry is not taken as its copy source.
                        var potentiallyCopied = tree.GetAllNodesByPredicate(
                            c => c.GetRemoteByReference() != null && 
                            c.GetRemoteByReference().Size == someNode.GetRemoteByReference().Size &&
                                 SimilarNames(c.GetRemoteByReference().Name, someNode.GetRemoteByReference().Name) && c.GetRemoteByReference().RelativePath != someNode.GetRemoteByReference().RelativePath || (c.RemoteAndSyncNodesAreSimilar && c.GetSyncByReference()!=null &&
                            c.GetSyncByReference().Size == someNode.GetRemoteByReference().Size &&
                                 SimilarNames(c.GetSyncByReference().Name, someNode.GetRemoteByReference().Name)) && c.GetSyncByReference().RelativePath != someNode.GetRemoteByReference().RelativePath );
                        foreach (var another in potentiallyCopied)
                        {
                            FindCopyTasks(tree, skippedNodes, someNode, another);
                            if (skippedNodes.ContainsKey(someNode.NodeID))
                            {
                                break;
                            }
                        }
                    }
                }
                // Runs after all pairs are formed and covers every group in tree.LinkedNodes,
                // including groups from earlier passes. It is reached only when there were
                // unsynchronized nodes.
                var conflictList = FindConflictsInMoveCopyTasks(tree);
                if (conflictList.Count > 0)
                {
                    result.AddRange(conflictList);
                }
            }
            return result;
        }

        private static void FillDictionaryOfAllNodes(LSRTreeNode node, LSRTree tree, Dictionary<string, LSRTreeNode> dicOfNodes)
        {
            // Adds the node's subtree, as visited by VisitAllFromSelectedNode, to dicOfNodes keyed
            // by NodeID. An existing key is overwritten rather than raising an error, and a node
            // whose ID is not found in the tree adds nothing.
            var visitor = new BaseVisitor();
            visitor.BeforeVisitNodeHandler = delegate(TreeNode currentNode, int level, TreeNode startVisitNode)
                {
                    var someNode = (LSRTreeNode)currentNode.Data;
                    dicOfNodes[someNode.NodeID] = someNode;
                };
            var anotherTreeNode = tree.FindByID(node.NodeID);
            if (anotherTreeNode != null)
            {
                tree.VisitAllFromSelectedNode(anotherTreeNode, visitor);
            }
        }

        private static void FillSkippedNodes(Dictionary<string, LSRTreeNode> skippedNodes, LSRTree tree)
        {
            // Only move and rename pairings, for files or folders on either side, seed
            // skippedNodes. Copy and SpecifyLocalFolder groups are not included here.
            var linkedNodesList = tree.GetAllLinkedNodesByPredicate(c =>
                                                                       c.SyncTaskType ==
                                                                       SyncTaskType.MoveFolderInLocalSystem ||
                                                                       c.SyncTaskType ==
                                                                       SyncTaskType.MoveFolderInRemoteSystem ||
                                                                       c.SyncTaskType ==
                                                                       SyncTaskType.RenameFolderInLocalSystem ||
                                                                       c.SyncTaskType ==
                                                                       SyncTaskType.RenameFolderInRemoteSystem ||
                                                                       c.SyncTaskType ==
                                                                       SyncTaskType.MoveFileInLocalSystem ||
                                                                       c.SyncTaskType ==
                                                                       SyncTaskType.MoveFileInRemoteSystem ||
                                                                       c.SyncTaskType ==
                                                                       SyncTaskType.RenameFileInLocalSystem ||
                                                                       c.SyncTaskType ==
                                                                       SyncTaskType.RenameFileInRemoteSystem);
            foreach (var linkedNodes in linkedNodesList)
            {
                for (var i = 0; i < linkedNodes.Nodes.Count; i++)
                {
                    FillDictionaryOfAllNodes(linkedNodes.Nodes[i], tree, skippedNodes);
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive ordinal comparison, so "Report.txt" and "report.txt" are not
        /// similar; two null names compare as equal.
        /// </summary>
        private static bool SimilarNames(string fileName1, string fileName2)
        {
            return fileName1 == fileName2;
        }

        /// <summary>
        /// Поиск операций копирования файлов в дереве изменений
        /// </summary>
        /// <param name="tree">
        /// Дерево изменений
        /// </param>
        /// <param name="skippedNodes">
        /// Словарь нод, для которых не нужно производить проверки
        /// </param>
        /// <param name="someNode">
        /// Первая нода, с данными по файлу (папке)
        /// </param>
        /// <param name="anotherNode">
        /// Вторая нода, с данными по файлу (папке)
        /// </param>
        private static void FindCopyTasks(LSRTree tree, Dictionary<string, LSRTreeNode> skippedNodes, LSRTreeNode someNode, LSRTreeNode anotherNode)
        {
            // Goes on unless both nodes are already skipped. In every group built here the copy
            // source comes first and the new copy second. A match needs equal size, equal name,
            // and either equal non-empty MD5 or equal non-empty RangeMD5.
            if (!skippedNodes.ContainsKey(someNode.NodeID) || !skippedNodes.ContainsKey(anotherNode.NodeID))
            {
                var someLocal = someNode.GetLocalByReference();
                var someSync = someNode.GetSyncByReference();
                var someRemote = someNode.GetRemoteByReference();
                var anotherLocal = anotherNode.GetLocalByReference();
                var anotherSync = anotherNode.GetSyncByReference();
                var anotherRemote = anotherNode.GetRemoteByReference();
                var isAddFileFromSomeNode = someNode.IsAddFileTask;
                var isDeleteFileFromSomeNode = someNode.IsDeleteFileTask;
                var isAddFileFromAnotherNode = anotherNode.IsAddFileTask;
                var isDeleteFileFromAnotherNode = anotherNode.IsDeleteFileTask;
                var isActionFromLocalToRemote = anotherNode.IsActionFromLocalToRemote;
                var isActionFromLocalToRemoteSome = someNode.IsActionFromLocalToRemote;

                // A missing side flagged as matching Sync is read from Sync, so a node that has
                // only Sync metadata for that side can still be compared.
                if (anotherLocal == null && anotherNode.LocalAndSyncNodesAreSimilar && anotherSync != null)
                {
                    anotherLocal = anotherSync;
                }

                if (anotherRemote == null && anotherNode.RemoteAndSyncNodesAreSimilar && anotherSync != null)
                {
                    anotherRemote = anotherSync;
                }

                if (someRemote == null && someNode.RemoteAndSyncNodesAreSimilar && someSync != null)
                {
                    someRemote = someSync;
                }

                if (someLocal == null && someNode.LocalAndSyncNodesAreSimilar && someSync != null)
                {
                    someLocal = someSync;
                }

                // anotherNode added a file locally, and someNode is neither an added nor a deleted
                // file. The copy happened locally, so the group asks for a copy on the remote side
                // with someNode as source.
                if (isActionFromLocalToRemote && !isAddFileFromSomeNode && !isDeleteFileFromSomeNode)
                {
                    if ( isAddFileFromAnotherNode && someLocal!=null && anotherLocal.Size == someLocal.Size && SimilarNames(anotherLocal.Name, someLocal.Name))
                    {
                        // && binds tighter than ||, so either hash alone can match, but only when
                        // it is non-empty on someLocal; two empty MD5 values never count as a
                        // match.
                        if (anotherLocal.MD5 == someLocal.MD5 && !string.IsNullOrEmpty(someLocal.MD5) ||
                            (anotherLocal.RangeMD5 == someLocal.RangeMD5 && !string.IsNullOrEmpty(someLocal.RangeMD5)))
                        {
                            tree.AddLinkedNodes(new LinkedNodes
                            {
                                SyncTaskType = SyncTaskType.CopyFileInRemoteSystem,
                                Nodes = new List<LSRTreeNode> { someNode, anotherNode }
                            });
                            skippedNodes[someNode.NodeID] = someNode;
                            skippedNodes[anotherNode.NodeID] = anotherNode;
                            // Returns on the first link, so one call links the pair at most once.
                            return;
                        }
                    }
                }
                // The same test on Remote metadata, for a copy made on the remote side, linked as
                // a local-system copy.
                if (!isActionFromLocalToRemote && !isAddFileFromSomeNode && !isDeleteFileFromSomeNode)
                {
                    if ( isAddFileFromAnotherNode && someRemote != null && anotherRemote.Size == someRemote.Size && SimilarNames(anotherRemote.Name, someRemote.Name))
                    {
                        if (anotherRemote.MD5 == someRemote.MD5 && !string.IsNullOrEmpty(someRemote.MD5) ||
                            (anotherRemote.RangeMD5 == someRemote.RangeMD5 && !string.IsNullOrEmpty(someRemote.RangeMD5)))
                        {
                            tree.AddLinkedNodes(new LinkedNodes
                            {
                                SyncTaskType = SyncTaskType.CopyFileInLocalSystem,
                                Nodes = new List<LSRTreeNode> { someNode, anotherNode }
                            });
                            skippedNodes[someNode.NodeID] = someNode;
                            skippedNodes[anotherNode.NodeID] = anotherNode;
                            return;
                        }
                    }
                }
                // The last two branches swap roles: someNode is the added copy and anotherNode the
                // unchanged source, which is again listed first.
                if (isActionFromLocalToRemoteSome && !isAddFileFromAnotherNode && !isDeleteFileFromAnotherNode)
                {
                    if ( isAddFileFromSomeNode && anotherLocal != null && someLocal.Size == anotherLocal.Size && SimilarNames(anotherLocal.Name, someLocal.Name) )
                    {
                        if (someLocal.MD5 == anotherLocal.MD5 && !string.IsNullOrEmpty(anotherLocal.MD5) ||
                            (someLocal.RangeMD5 == anotherLocal.RangeMD5 && !string.IsNullOrEmpty(anotherLocal.RangeMD5)))
                        {
                            tree.AddLinkedNodes(new LinkedNodes
                            {
                                SyncTaskType = SyncTaskType.CopyFileInRemoteSystem,
                                Nodes = new List<LSRTreeNode> { anotherNode, someNode }
                            });
                            skippedNodes[someNode.NodeID] = someNode;
                            skippedNodes[anotherNode.NodeID] = anotherNode;
                            return;
                        }
                    }
                }
                if (!isActionFromLocalToRemoteSome && !isAddFileFromAnotherNode && !isDeleteFileFromAnotherNode)
                {
                    if ( isAddFileFromSomeNode && anotherRemote != null && someRemote.Size == anotherRemote.Size && SimilarNames(anotherRemote.Name, someRemote.Name))
                    {
                        if (someRemote.MD5 == anotherRemote.MD5 && !string.IsNullOrEmpty(anotherRemote.MD5) ||
                            (someRemote.RangeMD5 == anotherRemote.RangeMD5 && !string.IsNullOrEmpty(anotherRemote.RangeMD5)))
                        {
                            tree.AddLinkedNodes(new LinkedNodes
                            {
                                SyncTaskType = SyncTaskType.CopyFileInLocalSystem,
                                Nodes = new List<LSRTreeNode> { anotherNode, someNode }
                            });
                            skippedNodes[someNode.NodeID] = someNode;
                            skippedNodes[anotherNode.NodeID] = anotherNode;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Поиск операций перемещения/переименования папок и файлов в дереве изменений
        /// </summary>
        /// <param name="tree">
        /// Дерево изменений
        /// </param>
        /// <param name="skippedNodes">
        /// Словарь нод, для которых не нужно производить проверки
        /// </param>
        /// <param name="someNode">
        /// Первая нода, с данными по файлу (папке)
        /// </param>
        /// <param name="anotherNode">
        /// Вторая нода, с данными по файлу (папке)
        /// </param>
        private static void FindMoveRenameTasks(LSRTree tree, Dictionary<string, LSRTreeNode> skippedNodes, LSRTreeNode someNode, LSRTreeNode anotherNode)
        {
            // Both nodes must be free of earlier pairings. A pair is one delete and one add in the
            // same direction, and the deleted node is always listed first. Files match on size; on
            // the same name for a move, or a different name under the same parent for a rename;
            // and on MD5 alone, or RangeMD5 together with FileUUID. Pairs whose directions differ
            // are never linked.
            if (!skippedNodes.ContainsKey(someNode.NodeID) && !skippedNodes.ContainsKey(anotherNode.NodeID))
            {
                var someLocal = someNode.GetLocalByReference();
                var someSync = someNode.GetSyncByReference();
                var someRemote = someNode.GetRemoteByReference();
                var anotherLocal = anotherNode.GetLocalByReference();
                var anotherSync = anotherNode.GetSyncByReference();
                var anotherRemote = anotherNode.GetRemoteByReference();
                var isAddFileFromSomeNode = someNode.IsAddFileTask;
                var isAddFolderFromSomeNode = someNode.IsAddFolderTask;
                var isDeleteFileFromSomeNode = someNode.IsDeleteFileTask;
                var isDeleteFolderFromSomeNode = someNode.IsDeleteFolderTask;
                var isAddFileFromAnotherNode = anotherNode.IsAddFileTask;
                var isAddFolderFromAnotherNode = anotherNode.IsAddFolderTask;
                var isDeleteFileFromAnotherNode = anotherNode.IsDeleteFileTask;
                var isDeleteFolderFromAnotherNode = anotherNode.IsDeleteFolderTask;
                var isActionFromLocalToRemote = anotherNode.IsActionFromLocalToRemote;
                var isActionFromLocalToRemoteSome = someNode.IsActionFromLocalToRemote;

                if (isActionFromLocalToRemote)
                {
                    // task of anotherNode is from local to remote
                    if (isActionFromLocalToRemoteSome)
                    {
                        // task of someNode is from local to remote too
                        if (isAddFileFromSomeNode)
                        {
                            // Local move: the deleted file's Sync metadata must match the newly
                            // added local file in size and name, so the remote side is asked to
                            // move the file rather than delete it and upload it again.
                            if (isDeleteFileFromAnotherNode && anotherSync.Size == someLocal.Size && anotherSync.Name == someLocal.Name  )
                            {
                                // Groups as an equal non-empty MD5, or an equal non-empty RangeMD5
                                // plus an equal non-empty FileUUID. A RangeMD5 match alone is not
                                // enough here.
                                if (anotherSync.MD5 == someLocal.MD5 && !string.IsNullOrEmpty(someLocal.MD5) ||
                                    (anotherSync.RangeMD5 == someLocal.RangeMD5 && !string.IsNullOrEmpty(someLocal.RangeMD5) && anotherSync.FileUUID == someLocal.FileUUID && !string.IsNullOrEmpty(someLocal.FileUUID)))
                                {
                                    tree.AddLinkedNodes(new LinkedNodes
                                    {
                                        SyncTaskType = SyncTaskType.MoveFileInRemoteSystem,
                                        Nodes = new List<LSRTreeNode> { anotherNode, someNode }
                                    });
                                    skippedNodes[someNode.NodeID] = someNode;
                                    skippedNodes[anotherNode.NodeID] = anotherNode;
                                    return;
                                }
                            }
                        }
                        if (isAddFileFromAnotherNode)
                        {
                            if (isDeleteFileFromSomeNode && someSync.Size == anotherLocal.Size && someSync.Name == anotherLocal.Name)
                            {
                                if (someSync.MD5 == anotherLocal.MD5 && !string.IsNullOrEmpty(anotherLocal.MD5) ||
                                    (someSync.RangeMD5 == anotherLocal.RangeMD5 && !string.IsNullOrEmpty(anotherLocal.RangeMD5) &&  someSync.FileUUID == anotherLocal.FileUUID && !string.IsNullOrEmpty(anotherLocal.FileUUID)))
                                {
                                    tree.AddLinkedNodes(new LinkedNodes
                                    {
                                        SyncTaskType = SyncTaskType.MoveFileInRemoteSystem,
                                        Nodes = new List<LSRTreeNode> { someNode, anotherNode }
                                    });
                                    skippedNodes[someNode.NodeID] = someNode;
                                    skippedNodes[anotherNode.NodeID] = anotherNode;
                                    return;
                                }
                                                     }
                        }

                        if (isAddFileFromSomeNode)
                        {
                            // A rename needs a different name under the same parent path. A file
                            // with a different name in another folder matches neither this check
                            // nor the move check.
                            if (isDeleteFileFromAnotherNode && anotherSync.Size == someLocal.Size &&
                                anotherSync.Name != someLocal.Name &&
                                anotherSync.ParentRelativePath == someLocal.ParentRelativePath)
                            {
                                if (anotherSync.MD5 == someLocal.MD5 && !string.IsNullOrEmpty(someLocal.MD5) ||
                                    (anotherSync.RangeMD5 == someLocal.RangeMD5 && !string.IsNullOrEmpty(someLocal.RangeMD5) && anotherSync.FileUUID == someLocal.FileUUID && !string.IsNullOrEmpty(someLocal.FileUUID)))
                                {
                                    tree.AddLinkedNodes(new LinkedNodes
                                    {
                                        SyncTaskType = SyncTaskType.RenameFileInRemoteSystem,
                                        Nodes = new List<LSRTreeNode> { anotherNode, someNode }
                                    });
                                    skippedNodes[someNode.NodeID] = someNode;
                                    skippedNodes[anotherNode.NodeID] = anotherNode;
                                    return;
                                }
                            }
                        }
                        if (isAddFileFromAnotherNode)
                        {
                            if (isDeleteFileFromSomeNode && someSync.Size == anotherLocal.Size &&
                                anotherLocal.Name != someSync.Name &&
                                anotherLocal.ParentRelativePath == someSync.ParentRelativePath)
                            {
                                if (someSync.MD5 == anotherLocal.MD5 && !string.IsNullOrEmpty(anotherLocal.MD5) ||
                                    (someSync.RangeMD5 == anotherLocal.RangeMD5 && !string.IsNullOrEmpty(anotherLocal.RangeMD5) && someSync.FileUUID == anotherLocal.FileUUID && !string.IsNullOrEmpty(anotherLocal.FileUUID)))
                                {
                                    tree.AddLinkedNodes(new LinkedNodes
                                    {
                                        SyncTaskType = SyncTaskType.RenameFileInRemoteSystem,
                                        Nodes = new List<LSRTreeNode> { someNode, anotherNode }
                                    });
                                    skippedNodes[someNode.NodeID] = someNode;
                                    skippedNodes[anotherNode.NodeID] = anotherNode;
                                    return;
                                }
                            }
                        }
                        // Local folders are matched without hashes. An added and a deleted folder
                        // with the same name are linked as SpecifyLocalFolder only when their
                        // ModifyDate values lie within one second and the added folder has no
                        // child nodes in the tree. Example: a 0.8 s gap qualifies, a 1.2 s gap
                        // does not.
                        if (isAddFolderFromSomeNode)
                        {
                            if (isDeleteFolderFromAnotherNode && anotherSync.Name == someLocal.Name)
                            {
                                var timeSpan = someNode.ModifyDate - anotherNode.ModifyDate;
                                if (Math.Abs(timeSpan.TotalSeconds) <= 1.0 &&
                                    tree.FindByID(someLocal.RelativePath) != null)
                                {
                                    // The added folder must be present in the tree by its
                                    // RelativePath for this check to pass.
                                    if (tree.FindByID(someLocal.RelativePath).ChildrenNodes == null ||
                                        tree.FindByID(someLocal.RelativePath).ChildrenNodes.Count == 0)
                                    {
                                        tree.AddLinkedNodes(new LinkedNodes
                                        {
                                            SyncTaskType = SyncTaskType.SpecifyLocalFolder,
                                            Nodes = new List<LSRTreeNode> { anotherNode, someNode }
                                        });
                                        // Both folders' whole subtrees are marked skipped, so
                                        // their children are not paired again as separate moves or
                                        // copies.
                                        skippedNodes[someNode.NodeID] = someNode;
                                        skippedNodes[anotherNode.NodeID] = anotherNode;
                                        FillDictionaryOfAllNodes(someNode, tree, skippedNodes);
                                        FillDictionaryOfAllNodes(anotherNode, tree, skippedNodes);
                                        return;
                                    }
                                }
                            }
                        }
                        if (isAddFolderFromAnotherNode)
                        {
                            if (isDeleteFolderFromSomeNode && anotherLocal.Name == someSync.Name)
                            {
                                if (Math.Abs((someNode.ModifyDate - anotherNode.ModifyDate).TotalSeconds) <= 1.0 &&
                                    tree.FindByID(anotherLocal.RelativePath) != null)
                                {
                                    if (tree.FindByID(anotherLocal.RelativePath).ChildrenNodes == null ||
                                        tree.FindByID(anotherLocal.RelativePath).ChildrenNodes.Count == 0)
                                    {
                                        tree.AddLinkedNodes(new LinkedNodes
                                        {
                                            SyncTaskType = SyncTaskType.SpecifyLocalFolder,
                                            Nodes = new List<LSRTreeNode> { someNode, anotherNode }
                                        });
                                        skippedNodes[someNode.NodeID] = someNode;
                                        skippedNodes[anotherNode.NodeID] = anotherNode;
                                        FillDictionaryOfAllNodes(someNode, tree, skippedNodes);
                                        FillDictionaryOfAllNodes(anotherNode, tree, skippedNodes);
                                        return;
                                    }
                                }
                            }
                        }
                    }
                }
                else 
                {
                    // task of anotherNode is from remote to local
                    if (!isActionFromLocalToRemoteSome)
                    {
                        // task of someNode is from remote to local too
                        if (isAddFolderFromSomeNode)
                        {
                            // Remote-to-local folders must keep the same non-empty FileUUID and
                            // pass IsFolderEqualsByContent. A move keeps the name, while a rename
                            // (checked further down) changes it. In this direction, folder pairs
                            // become MoveFolderInLocalSystem or RenameFolderInLocalSystem.
                            if (isDeleteFolderFromAnotherNode && anotherSync.Name == someRemote.Name && anotherSync.FileUUID == someRemote.FileUUID && !string.IsNullOrEmpty(someRemote.FileUUID)
                                )
                            {
                                // The added folder is compared on its Remote side and the deleted
                                // one on its Sync side, which holds its last known content.
                                if (IsFolderEqualsByContent(someNode, anotherNode, tree, LSRNodeType.Remote, LSRNodeType.Sync))
                                {
                                    tree.AddLinkedNodes(new LinkedNodes
                                    {
                                        SyncTaskType = SyncTaskType.MoveFolderInLocalSystem,
                                        Nodes = new List<LSRTreeNode> { anotherNode, someNode }
                                    });
                                    skippedNodes[someNode.NodeID] = someNode;
                                    skippedNodes[anotherNode.NodeID] = anotherNode;
                                    FillDictionaryOfAllNodes(someNode, tree, skippedNodes);
                                    FillDictionaryOfAllNodes(anotherNode, tree, skippedNodes);
                                    return;
                                }
                            }
                        }
                        if (isAddFolderFromAnotherNode)
                        {
                            if (isDeleteFolderFromSomeNode && anotherRemote.Name == someSync.Name && someSync.FileUUID == anotherRemote.FileUUID && !string.IsNullOrEmpty(anotherRemote.FileUUID))
                            {
                                if (IsFolderEqualsByContent(someNode, anotherNode, tree, LSRNodeType.Sync, LSRNodeType.Remote))
                                {
                                    tree.AddLinkedNodes(new LinkedNodes
                                    {
                                        SyncTaskType = SyncTaskType.MoveFolderInLocalSystem,
                                        Nodes = new List<LSRTreeNode> { someNode, anotherNode }
                                    });
                                    skippedNodes[someNode.NodeID] = someNode;
                                    skippedNodes[anotherNode.NodeID] = anotherNode;
                                    FillDictionaryOfAllNodes(someNode, tree, skippedNodes);
                                    FillDictionaryOfAllNodes(anotherNode, tree, skippedNodes);
                                    return;
                                }
                            }
                        }
                        if (isAddFolderFromSomeNode)
                        {
                            if (isDeleteFolderFromAnotherNode && anotherSync.Name != someRemote.Name &&
                                anotherSync.FileUUID == someRemote.FileUUID && !string.IsNullOrEmpty(someRemote.FileUUID))
                            {
                                if (IsFolderEqualsByContent(someNode, anotherNode, tree, LSRNodeType.Remote, LSRNodeType.Sync))
                                {
                                    tree.AddLinkedNodes(new LinkedNodes
                                    {
                                        SyncTaskType = SyncTaskType.RenameFolderInLocalSystem,
                                        Nodes = new List<LSRTreeNode> { anotherNode, someNode }
                                    });
                                    skippedNodes[someNode.NodeID] = someNode;
                                    skippedNodes[anotherNode.NodeID] = anotherNode;
                                    FillDictionaryOfAllNodes(someNode, tree, skippedNodes);
                                    FillDictionaryOfAllNodes(anotherNode, tree, skippedNodes);
                                    return;
                                }
                            }
                        }
                        if (isAddFolderFromAnotherNode)
                        {
                            if (isDeleteFolderFromSomeNode && anotherRemote.Name != someSync.Name &&
                                someSync.FileUUID == anotherRemote.FileUUID && !string.IsNullOrEmpty(anotherRemote.FileUUID))
                            {
                                if (IsFolderEqualsByContent(someNode, anotherNode, tree, LSRNodeType.Sync, LSRNodeType.Remote))
                                {
                                    tree.AddLinkedNodes(new LinkedNodes
                                    {
                                        SyncTaskType = SyncTaskType.RenameFolderInLocalSystem,
                                        Nodes = new List<LSRTreeNode> { someNode, anotherNode }
                                    });
                                    skippedNodes[someNode.NodeID] = someNode;
                                    skippedNodes[anotherNode.NodeID] = anotherNode;
                                    FillDictionaryOfAllNodes(someNode, tree, skippedNodes);
                                    FillDictionaryOfAllNodes(anotherNode, tree, skippedNodes);
                                    return;
                                }
                            }
                        }

                        // Remote file moves and renames repeat the local rules. They compare the
                        // added file's Remote metadata with the deleted file's Sync metadata and
                        // link the pair as local-system tasks.
                        if (isAddFileFromSomeNode)
                        {
                            if (isDeleteFileFromAnotherNode )
                            {
                                if (anotherSync.Size == someRemote.Size && anotherSync.Name == someRemote.Name)
                                {
                                    if (anotherSync.MD5 == someRemote.MD5 && !string.IsNullOrEmpty(someRemote.MD5) ||
                                        (anotherSync.RangeMD5 == someRemote.RangeMD5 && !string.IsNullOrEmpty(someRemote.RangeMD5) && anotherSync.FileUUID == someRemote.FileUUID && !string.IsNullOrEmpty(someRemote.FileUUID)))
                                    {
                                        tree.AddLinkedNodes(new LinkedNodes
                                        {
                                            SyncTaskType = SyncTaskType.MoveFileInLocalSystem,
                                            Nodes = new List<LSRTreeNode> { anotherNode, someNode }
                                        });
                                        skippedNodes[someNode.NodeID] = someNode;
                                        skippedNodes[anotherNode.NodeID] = anotherNode;
                                        return;
                                    }
                                }
                            }
                        }
                        if (isAddFileFromAnotherNode)
                        {
                            if (isDeleteFileFromSomeNode)
                            {
                                if (someSync.Size == anotherRemote.Size && anotherRemote.Name == someSync.Name)
                                {
                                    if (someSync.MD5 == anotherRemote.MD5 && !string.IsNullOrEmpty(anotherRemote.MD5) ||
                                        (someSync.RangeMD5 == anotherRemote.RangeMD5 && !string.IsNullOrEmpty(anotherRemote.RangeMD5) && someSync.FileUUID == anotherRemote.FileUUID && !string.IsNullOrEmpty(anotherRemote.FileUUID)))
                                    {
                                        tree.AddLinkedNodes(new LinkedNodes
                                        {
                                            SyncTaskType = SyncTaskType.MoveFileInLocalSystem,
                                            Nodes = new List<LSRTreeNode> { someNode, anotherNode }
                                        });
                                        skippedNodes[someNode.NodeID] = someNode;
                                        skippedNodes[anotherNode.NodeID] = anotherNode;
                                        return;
                                    }
                                    
                                }
                            }
                        }

                        if (isAddFileFromSomeNode)
                        {
                            if (isDeleteFileFromAnotherNode)
                            {
                                if (anotherSync.Size == someRemote.Size && anotherSync.Name != someRemote.Name &&
                                    anotherSync.ParentRelativePath == someRemote.ParentRelativePath)
                                {
                                    if (anotherSync.MD5 == someRemote.MD5 && !string.IsNullOrEmpty(someRemote.MD5) ||
                                        (anotherSync.RangeMD5 == someRemote.RangeMD5 && !string.IsNullOrEmpty(someRemote.RangeMD5) && anotherSync.FileUUID == someRemote.FileUUID && !string.IsNullOrEmpty(someRemote.FileUUID)))
                                    {
                                        tree.AddLinkedNodes(new LinkedNodes
                                        {
                                            SyncTaskType = SyncTaskType.RenameFileInLocalSystem,
                                            Nodes = new List<LSRTreeNode> { anotherNode, someNode }
                                        });
                                        skippedNodes[someNode.NodeID] = someNode;
                                        skippedNodes[anotherNode.NodeID] = anotherNode;
                                        return;
                                    }
                                }
                            }
                        }
                        if (isAddFileFromAnotherNode)
                        {
                            if (isDeleteFileFromSomeNode)
                            {
                                if (someSync.Size == anotherRemote.Size &&
                                    anotherRemote.Name != someSync.Name &&
                                    anotherRemote.ParentRelativePath == someSync.ParentRelativePath)
                                {
                                    if (someSync.MD5 == anotherRemote.MD5 && !string.IsNullOrEmpty(anotherRemote.MD5) ||
                                        (someSync.RangeMD5 == anotherRemote.RangeMD5 && !string.IsNullOrEmpty(anotherRemote.RangeMD5) && someSync.FileUUID == anotherRemote.FileUUID && !string.IsNullOrEmpty(anotherRemote.FileUUID)))
                                    {
                                        tree.AddLinkedNodes(new LinkedNodes
                                        {
                                            SyncTaskType = SyncTaskType.RenameFileInLocalSystem,
                                            Nodes = new List<LSRTreeNode> { someNode, anotherNode }
                                        });
                                        skippedNodes[someNode.NodeID] = someNode;
                                        skippedNodes[anotherNode.NodeID] = anotherNode;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private static bool IsFolderEqualsByContent(LSRTreeNode someNode, LSRTreeNode anotherNode, LSRTree tree, LSRNodeType checkedTypeOfSomeNode, LSRNodeType checkedTypeOfAnotherNode)
        {
            // Compares two folder subtrees entry by entry. The counts must be equal, and every
            // entry of the first must have a counterpart in the second at the same relative
            // position. Example: with someNode "New\\" and anotherNode "Old\\", the key
            // "New\\a.txt" maps to "Old\\a.txt" by replacing the first occurrence of the root ID.
            var dictionaryOfSomeNode = new Dictionary<string, LSRTreeNode>();
            var dictionaryOfAnotherNode = new Dictionary<string, LSRTreeNode>();

            FillDictionaryOfAllNodes(someNode, tree, dictionaryOfSomeNode);
            FillDictionaryOfAllNodes(anotherNode, tree, dictionaryOfAnotherNode);

            // A different number of collected nodes fails at once, before any metadata is read.
            if (dictionaryOfSomeNode.Count != dictionaryOfAnotherNode.Count) return false;

            foreach (var key in dictionaryOfSomeNode.Keys)
            {
                // The roots are skipped, because a renamed folder differs from its old self in
                // Name and would otherwise fail the Name check below.
                if (key == someNode.NodeID) continue;

                var anotherKey = StringHelper.ReplaceFirst(key, someNode.NodeID, anotherNode.NodeID);
                if (dictionaryOfAnotherNode.ContainsKey(anotherKey) && dictionaryOfAnotherNode[anotherKey] != null)
                {
                    var some = dictionaryOfSomeNode[key][checkedTypeOfSomeNode];
                    var another = dictionaryOfAnotherNode[anotherKey][checkedTypeOfAnotherNode];
                    // Entries with no metadata on either compared side are ignored; if only one
                    // side has metadata, or size or name differ, the folders are unequal.
                    if (some == null && another == null) continue; // no compared file
                    if (some == null && another != null || some != null && another == null || (some != null && another != null && (
                        some.Size != another.Size || some.Name != another.Name))) return false;
                    // When Remote is one of the compared sides, FileUUID and RangeMD5 must also
                    // agree. When Local is one of them, MD5 must agree. Comparing Sync with Sync
                    // checks only size and name.
                    if (checkedTypeOfSomeNode == LSRNodeType.Remote ||
                        checkedTypeOfAnotherNode == LSRNodeType.Remote)
                        if ((some.FileUUID != another.FileUUID || some.RangeMD5 != another.RangeMD5)) return false;
                    if ((checkedTypeOfSomeNode == LSRNodeType.Local || checkedTypeOfAnotherNode == LSRNodeType.Local) && (
                        some.MD5 != another.MD5)) return false;
                }
                else
                {
                    // An entry with no counterpart, or a counterpart stored as null, makes the
                    // folders unequal.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Поиск конфликтов в связанных нодах
        /// </summary>
        /// <param name="tree">
        /// Дерево синхронизации изменений
        /// </param>
        /// <returns>
        /// Конфликты в связанных нодах
        /// </returns>
        private List<SyncConflict> FindConflictsInMoveCopyTasks(LSRTree tree)
        {
            // A linked group becomes a conflict when its second node, the new location or copy,
            // already has metadata on the side where the task would run: Local for local-system
            // tasks, Remote for remote-system tasks. For folder groups whose target side is free,
            // CheckCopyMoveConflictsInSubNodes searches the subtree. The group's own Nodes list
            // becomes ConflictedNodes, so the conflict and the tree share that list.
            List<SyncConflict> result = new List<SyncConflict>();
            if (tree != null && tree.LinkedNodes != null && tree.LinkedNodes.Count > 0)
            {
                // The loop only reads the groups, so the reverse order affects nothing but the
                // order of the returned conflicts.
                for (int i = tree.LinkedNodes.Count - 1; i >= 0; i--)
                {
                    var item = tree.LinkedNodes[i];

                    if (item.SyncTaskType == SyncTaskType.CopyFileInLocalSystem ||
                        item.SyncTaskType == SyncTaskType.MoveFileInLocalSystem ||
                        item.SyncTaskType == SyncTaskType.RenameFileInLocalSystem)
                    {
                        // Groups that do not have exactly two nodes are never reported.
                        if (item.Nodes.Count == 2 &&
                            item[1].GetLocalByReference() != null)
                        {
                            result.Add(new SyncConflict
                                           {
                                               ConflictedNodes = item.Nodes,
                                               ConflictType = ConflictType.CopiedOrMovedFileWasChanged
                                           });
                        }
                    }
                    if (item.SyncTaskType == SyncTaskType.CopyFileInRemoteSystem ||
                        item.SyncTaskType == SyncTaskType.MoveFileInRemoteSystem ||
                        item.SyncTaskType == SyncTaskType.RenameFileInRemoteSystem)
                    {
                        if (item.Nodes.Count == 2 &&
                            item[1].GetRemoteByReference() != null)
                        {
                            result.Add(new SyncConflict
                                           {
                                               ConflictedNodes = item.Nodes,
                                               ConflictType = ConflictType.CopiedOrMovedFileWasChanged
                                           });
                        }
                    }
                    if (item.SyncTaskType == SyncTaskType.CopyFolderInLocalSystem ||
                        item.SyncTaskType == SyncTaskType.MoveFolderInLocalSystem ||
                        item.SyncTaskType == SyncTaskType.RenameFolderInLocalSystem)
                    {
                        if (item.Nodes.Count == 2)
                        {
                            if (item[1].GetLocalByReference() != null)
                            {
                                result.Add(new SyncConflict
                                               {
                                                   ConflictedNodes = item.Nodes,
                                                   ConflictType = ConflictType.CopiedOrMovedFolderWasChanged
                                               });
                            }
                            else
                            {
                                var check = CheckCopyMoveConflictsInSubNodes(tree, item);
                                if (check != null)
                                {
                                    result.Add(check);
                                }
                            }
                        }
                    }
                    if (item.SyncTaskType == SyncTaskType.CopyFolderInRemoteSystem ||
                        item.SyncTaskType == SyncTaskType.MoveFolderInRemoteSystem ||
                        item.SyncTaskType == SyncTaskType.RenameFolderInRemoteSystem)
                    {
                        if (item.Nodes.Count == 2)
                        {
                            if (item[1].GetRemoteByReference() != null)
                            {
                                result.Add(new SyncConflict
                                               {
                                                   ConflictedNodes = item.Nodes,
                                                   ConflictType = ConflictType.CopiedOrMovedFileWasChanged
                                               });
                            }
                            else
                            {
                                var check = CheckCopyMoveConflictsInSubNodes(tree, item);
                                if (check != null)
                                {
                                    result.Add(check);
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        private static SyncConflict CheckCopyMoveConflictsInSubNodes(LSRTree tree, LinkedNodes item)
        {
            // Searches the subtree of the group's second node for any node that already has
            // metadata on the target side: Remote for remote-system folder tasks, Local otherwise.
            // The first such node flags the whole group. If the node is missing from the tree or
            // nothing is found, null is returned.
            if (item != null && item.Nodes.Count == 2)
            {
                var checkRemote = item.SyncTaskType == SyncTaskType.RenameFolderInRemoteSystem ||
                                  item.SyncTaskType == SyncTaskType.CopyFolderInRemoteSystem ||
                                  item.SyncTaskType == SyncTaskType.MoveFolderInRemoteSystem;
                LSRTreeNode badNode = null;
                var visitor = new BaseVisitor();
                visitor.BeforeVisitNodeHandler = (currentNode, level, startVisitNode) =>
                {
                    var currentNodeData = (LSRTreeNode)currentNode.Data;
                    // The tree's main root is never counted, and once badNode is set, later
                    // visited nodes leave it unchanged.
                    if (!currentNode.IsMainRoot)
                    {
                        if (badNode == null)
                        {
                            var lsrNode = (LSRTreeNode)currentNode.Data;
                            if (lsrNode != null)
                            {
                                if ((checkRemote && lsrNode.GetRemoteByReference() != null) ||
                                    (!checkRemote && lsrNode.GetLocalByReference() != null))
                                {
                                    badNode = lsrNode;

                                }
                            }
                        }
                    }

                };
                var node = tree.FindByID(item[1].NodeID);
                if (node != null)
                {
                    tree.VisitAllFromSelectedNode(node, visitor);
                }
                if (badNode != null)
                {
                    return new SyncConflict
                    {
                        ConflictedNodes = item.Nodes,
                        ConflictType = ConflictType.CopiedOrMovedFolderWasChanged
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Поиск конфликтов между двумя нодами
        /// </summary>
        /// <param name="someNode">
        /// Первая нода, с данными по папке
        /// </param>
        /// <param name="anotherNode">
        /// Вторая нода, с данными по папке
        /// </param>
        /// <returns>
        /// Найденый конфликт
        /// </returns>
        private SyncConflict FindConflictBetweenNodes(LSRTreeNode someNode, LSRTreeNode anotherNode)
        {
            // Tries four checks in a fixed order and keeps the first hit: someNode as deleted
            // parent of anotherNode, then the reverse, then each node as the folder standing where
            // the other's file is. Because the sort decides which node comes first, both
            // orientations have to be tried.
            SyncConflict result = null;
            if (someNode != null && anotherNode != null)
            {
                result = CheckParentConflict(someNode, anotherNode);
                if (result == null)
                {
                    result = CheckParentConflict(anotherNode, someNode);
                }
                if (result == null)
                {
                    result = CheckTypeChangeConflict(anotherNode, someNode);
                }
                if (result == null)
                {
                    result = CheckTypeChangeConflict(someNode, anotherNode);
                }
            }
            return result;
        }

        /// <summary>
        /// Поиск конфликта изменения типа элемента посредством замены папки на файл или наоборот
        /// </summary>
        /// <param name="anotherNode">
        /// Первая нода, с данными по файлу
        /// </param>
        /// <param name="someNode">
        /// Вторая нода, с данными по папке
        /// </param>
        /// <returns>
        /// Найденый конфликт
        /// </returns>
        private SyncConflict CheckTypeChangeConflict(LSRTreeNode anotherNode, LSRTreeNode someNode)
        {
            // Both nodes share a parent, and the folder's ID is the file's ID plus a backslash, so
            // the same name is used once as a file and once as a folder. Example: file node
            // "Docs\\a" and folder node "Docs\\a\\". The conflict lists the file first and the
            // folder second, the order MakeConflictedCopyBetweenFileAndFolder reads.
            if (someNode.ParentNodeID == anotherNode.ParentNodeID)
            {
                if (someNode.NodeID == (anotherNode.NodeID + '\\') && someNode.IsFolderNode && !anotherNode.IsFolderNode)
                {
                    return new SyncConflict(ConflictType.OnOtherSystemTypeWasChanged) { ConflictedNodes = { anotherNode, someNode } };
                }
            }
            return null;
        }

        /// <summary>
        /// Поиск конфликта родительской папки и папки или файла из-за ее удаления
        /// </summary>
        /// <param name="someNode">
        /// Первая нода, с данными по папке
        /// </param>
        /// <param name="anotherNode">
        /// Вторая нода, с данными по папке
        /// </param>
        /// <returns>
        /// Найденый конфликт
        /// </returns>
        private static SyncConflict CheckParentConflict(LSRTreeNode someNode, LSRTreeNode anotherNode)
        {
            // Raised when someNode deletes the direct parent of anotherNode while anotherNode
            // changed on the side the deletion would be applied to. A local deletion flowing to
            // remote clashes with a Remote side that no longer matches Sync, and the reverse holds
            // for a remote deletion. Nodes are stored as [parent, child], the shape
            // ResolveConflicts checks.
            if (someNode.NodeID == anotherNode.ParentNodeID && someNode.IsDeleteFolderTask)
            {
                if (someNode.IsActionFromLocalToRemote && !anotherNode.RemoteAndSyncNodesAreSimilar ||
                    someNode.IsActionFromRemoteToLocal && !anotherNode.LocalAndSyncNodesAreSimilar)
                {
                    return new SyncConflict(ConflictType.OnOtherSystemParentFolderWasDeleted) { ConflictedNodes = { someNode, anotherNode } };
                }
            }
            return null;
        }

        /// <summary>
        /// Поиск конфликтов в ноде изменений
        /// </summary>
        /// <param name="node">
        /// Нода с данными по папке
        /// </param>
        /// <returns>
        /// Найденный конфликт
        /// null, если в ноде нет конфликтов
        /// </returns>
        private SyncConflict FindConflictInNode(LSRTreeNode node)
        {
            // Classifies a single node from its three sides. The checks run in sequence and each
            // match overwrites result, so when several apply, the last one wins. A node with
            // either side flagged as matching Sync returns null at once.
            SyncConflict result = null;
            if (node != null)
            {
                if (node.LocalAndSyncNodesAreSimilar ||
                    node.RemoteAndSyncNodesAreSimilar)
                {
                    return null;
                }


                var local = node[LSRNodeType.Local];
                var sync = node[LSRNodeType.Sync];
                var remote = node[LSRNodeType.Remote];
                // Created too: both sides exist with different content and there is no Sync
                // record. The Local object's type picks the file or the folder variant.
                if (!node.IsNeededToBeSpecified && local != null && remote != null && !(remote.EqualsByContent(local, true)) && sync == null)
                {

                    result = new SyncConflict(local.FileObjectType == FileSystemObjectType.File ? ConflictType.OnOtherSystemFileCreatedToo : ConflictType.OnOtherSystemFolderCreatedToo);
                }
                // Updated too: applies to files only, so a folder with differing sides and a Sync
                // record gets nothing from this check.
                if (!node.IsNeededToBeSpecified && local != null && remote != null && !(remote.EqualsByContent(local, true)) && sync != null &&
                    local.FileObjectType == FileSystemObjectType.File)
                {
                    result = new SyncConflict(ConflictType.OnOtherSystemFileUpdatedToo);
                }
                // Deleted too: both sides are gone but the Sync record remains.
                if (local == null && remote == null && sync != null)
                {
                    result = new SyncConflict(ConflictType.OnOtherSystemFileOrFolderDeletedToo);
                }
                // One side removed while the other side's content no longer matches Sync.
                // ResolveConflicts answers this by refilling the removed side from Sync.
                if (!node.IsNeededToBeSpecified && !node.IsFolderNode && (local == null && remote != null && sync != null && !(remote.EqualsByContent(sync, false))) ||
                                      (local != null && remote == null && sync != null && !(local.EqualsByContent(sync, false))))
                {
                    result = new SyncConflict(ConflictType.OnOtherSystemFileWasDeleted);
                }
                if (node.IsFolderNode && (local == null && remote != null && sync != null && !(remote.EqualsByContent(sync, false))) ||
                                      (local != null && remote == null && sync != null && !(local.EqualsByContent(sync, false))))
                {
                    result = new SyncConflict(ConflictType.OnOtherSystemFolderWasDeleted);
                }


            }
            // The node is attached only when a conflict was found; SyncConflict's constructor must
            // already provide the ConflictedNodes list, because it is added to here.
            if (result != null)
            {
                result.ConflictedNodes.Add(node);
            }

            return result;
        }
    }
}
