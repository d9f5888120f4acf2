/*
 * Watches a folder tree with a FileSystemWatcher and turns its raw Created, Changed, Deleted and
 * Renamed notifications into FileMonitorEventArgs, which it passes to OnAdd, OnChange, OnDelete
 * and OnRename. The folder comes from the path constructor or from Init, and Run must follow to
 * create the watcher; Stop or the finalizer disables and disposes it and clears skippedEvents.
 * Each handler expands short paths, drops paths that FilePathChecker rejects, builds paths
 * relative to the watched folder, and asks NeedToSkipEvent before raising. After a file is added,
 * renamed or changed, a ChangeFile entry is recorded so that later duplicate Changed notifications
 * for that file can be matched.
 */
using System;
using System.Linq;
using System.IO;
using LongPath = System.IO.LongPath;
using NormeVio.Common;
using NormeVio.DomainModel.Logic.Monitors;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
    public class FileMonitor : BaseFileMonitor
    {
        /// <summary>
        /// Root of the watched tree, and every relative path is computed against it. It is empty
        /// until the path constructor or Init sets it, and Run throws while it is still empty.
        /// </summary>
        private string path = "";

        private FileSystemWatcher Watcher;

        /// <summary>
        /// When true, Init keeps the path given to the constructor instead of taking the account's
        /// SyncPath, and it also leaves FilePathChecker unset.
        /// </summary>
        public bool lockPath = false;

        /// <summary>
        /// FileSystemWatcher raises its events on thread-pool threads, so every handler holds this
        /// lock for its whole body. This keeps the lookups in skippedEvents and the additions to it
        /// from interleaving.
        /// </summary>
        private object _lockObject = new object();

        private
            FileSystemWatcher InitFileSystemWatcher()
        {
            FileSystemWatcher returnValue = new FileSystemWatcher();

            // 65536 bytes. A larger buffer lets a burst of changes in a big tree queue up before
            // the watcher overflows and loses notifications.
            returnValue.InternalBufferSize = 4096 * 16;
            returnValue.Path = path;
            // LastAccess is requested only on Windows NT. On other platforms the conditional adds
            // 0 and leaves the other flags unchanged.
            returnValue.NotifyFilter = NotifyFilters.FileName |
                                       NotifyFilters.DirectoryName |
                                       NotifyFilters.Size |
                                       NotifyFilters.LastWrite |
                                       (Environment.OSVersion.Platform == PlatformID.Win32NT ? NotifyFilters.LastAccess : 0) |
                                       NotifyFilters.CreationTime |
                                       NotifyFilters.Security;
            returnValue.Filter = "*.*";
            returnValue.Changed += watcher_Changed;
            returnValue.Created += watcher_Created;
            returnValue.Deleted += watcher_Deleted;
            returnValue.Renamed += watcher_Renamed;
            returnValue.EnableRaisingEvents = true;
            returnValue.IncludeSubdirectories = true;


            return returnValue;
        }

        /// <summary>
        /// Lifetime in milliseconds given to each ChangeFile entry recorded after an event is
        /// raised, so that duplicate Changed notifications arriving within about a second can be
        /// matched against it.
        /// </summary>
        private int WaitTimeInMilSecForSkipDuplicateEvents = 1000;

        /// <summary>
        /// Any path that contains a tilde goes through FileHelper.GetLongPathName, whether or not
        /// it is really a short name; other paths are returned unchanged. If the conversion throws,
        /// the calling handler catches it, leaves its path empty and returns.
        /// </summary>
        private string ModifyIfShortPath(string absPath)
        { 
            if (absPath.Contains("~"))
                return FileHelper.GetLongPathName(absPath);
            else
                return absPath;
        }

        private void watcher_Renamed(object sender, RenamedEventArgs e)
        {
            lock (_lockObject)
            {
                string absPath = "";
                string oldAbsPath = "";

                try
                {
                    absPath = ModifyIfShortPath(e.FullPath);
                    oldAbsPath = ModifyIfShortPath(e.OldFullPath);
                }
                catch (Exception Ex)
                {
                    LogWriter.Instance.Write(Ex);
                }

                // The path stays empty when the expansion above threw, and in that case nothing is
                // raised.
                if (string.IsNullOrEmpty(absPath) || string.IsNullOrEmpty(oldAbsPath))
                    return;

                // The rename is dropped if either the old path or the new path is rejected. Moving
                // a file into or out of an excluded area therefore raises nothing at all.
                if (FilePathChecker != null && (!FilePathChecker.AbsolutePathIsAllowed(absPath) ||
                        (!FilePathChecker.AbsolutePathIsAllowed(oldAbsPath))))
                    return;

                bool isObjectExist = false;
                bool isDirectory = false;

                // After a rename only the new path can still exist, so it alone decides whether
                // the object is a folder or a file.
                CheckFileObject(absPath, ref isObjectExist, ref isDirectory);

                if (isObjectExist)
                {
                    var eventArgs = new FileMonitorEventArgs()
                    {
                        ActionType = isDirectory ? FileMonitorActionType.RenameFolder : FileMonitorActionType.RenameFile,
                        NameBefore = FileHelper.GetNameOfFileOrFoderByPath(oldAbsPath),
                        NameAfter = FileHelper.GetNameOfFileOrFoderByPath(absPath),
                        RelativePathBefore = FileHelper.GetRelativePath(oldAbsPath, path, isDirectory),
                        RelativePathAfter = FileHelper.GetRelativePath(absPath, path, isDirectory)
                    };

                    if (!NeedToSkipEvent(eventArgs))
                    {
                        LogWriter.Instance.Write(string.Format("FileMonitor Rename {0} to {1}", oldAbsPath, absPath), LogType.File);

                        OnRename(eventArgs);

                        // A renamed file can also produce a Changed notification under its new
                        // name, and this entry lets that notification be recognised as a
                        // duplicate.
                        if (!isDirectory)
                        {
                            skippedEvents.Add(new FileMonitorEventArgs()
                                                  {
                                                      ActionType = FileMonitorActionType.ChangeFile,
                                                      NameBefore = null,
                                                      NameAfter = eventArgs.NameAfter,
                                                      RelativePathBefore = null,
                                                      RelativePathAfter = eventArgs.RelativePathAfter,
                                                      SkipWaitTimeInMilSec = WaitTimeInMilSecForSkipDuplicateEvents
                                                  });
                        }
                    }
                }
            }
        }

        private void watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            lock (_lockObject)
            {
                string absPath = "";

                try
                {
                    absPath = ModifyIfShortPath(e.FullPath);
                }
                catch (Exception Ex)
                {
                    LogWriter.Instance.Write(Ex);
                }

                if (string.IsNullOrEmpty(absPath))
                    return;

                if (FilePathChecker != null && (!FilePathChecker.AbsolutePathIsAllowed(absPath)))
                    return;

                FileMonitorEventArgs eventArgs;

                // The deleted object is already gone, so its kind is worked out by elimination. A
                // DeleteFolder candidate is tried against the recorded entries first, then a
                // DeleteFile candidate, and whichever one finds a match is the one that gets
                // checked and raised.
                eventArgs = new FileMonitorEventArgs()
                               {
                                   ActionType = FileMonitorActionType.DeleteFolder,
                                   NameBefore = FileHelper.GetNameOfFileOrFoderByPath(absPath),
                                   NameAfter = null,
                                   RelativePathBefore = FileHelper.GetRelativePath(absPath, path, true),
                                   RelativePathAfter = null
                               };

                //не для работы, а для пропуска дубликатов( при переименовании event о создании сл. объекта будет пропущен)

                if (FindSkippedEvent(eventArgs) == null)
                {
                    eventArgs = new FileMonitorEventArgs()
                    {
                        ActionType = FileMonitorActionType.DeleteFile,
                        NameBefore = FileHelper.GetNameOfFileOrFoderByPath(absPath),
                        NameAfter = null,
                        RelativePathBefore = FileHelper.GetRelativePath(absPath, path, false),
                        RelativePathAfter = null
                    };

                    if (FindSkippedEvent(eventArgs) == null)
                    {
                        //не проверяем тут isObjectExist и isDirectory, потому как объекта уже нет
                        bool isDirectory = !e.Name.Contains(".");

                        // With no recorded match, a name without a dot is taken to be a folder:
                        // "Docs" gives DeleteFolder and "a.txt" gives DeleteFile, while a folder
                        // named "v1.2" is reported as a file.
                        eventArgs = new FileMonitorEventArgs()
                        {
                            ActionType = isDirectory ? FileMonitorActionType.DeleteFolder : FileMonitorActionType.DeleteFile,
                            NameBefore = FileHelper.GetNameOfFileOrFoderByPath(absPath),
                            NameAfter = null,
                            RelativePathBefore = FileHelper.GetRelativePath(absPath, path, isDirectory),
                            RelativePathAfter = null
                        };
                    }
                }

                if (!NeedToSkipEvent(eventArgs))
                {
                    LogWriter.Instance.Write(string.Format("FileMonitor Deleted {0} ", absPath), LogType.File);

                    OnDelete(eventArgs);
                }
            }
        }

        private void watcher_Created(object sender, FileSystemEventArgs e)
        {
            lock (_lockObject)
            {
                string absPath = "";

                try
                {
                    absPath = ModifyIfShortPath(e.FullPath);
                }
                catch (Exception Ex)
                {
                    LogWriter.Instance.Write(Ex);
                }

                if (string.IsNullOrEmpty(absPath))
                    return;

                if (FilePathChecker != null && (!FilePathChecker.AbsolutePathIsAllowed(absPath)))
                    return;

                bool isObjectExist = false;
                bool isDirectory = false;

                // CheckFileObject both confirms the object is still there and tells a folder from
                // a file. A path that fails the check raises nothing.
                CheckFileObject(absPath, ref isObjectExist, ref isDirectory);

                if (isObjectExist)
                {
                    string relativePathAfter = FileHelper.GetRelativePath(absPath, path, isDirectory);
                    string nameAfter = FileHelper.GetNameOfFileOrFoderByPath(absPath);

                    var eventArgs = new FileMonitorEventArgs()
                    {
                        ActionType = isDirectory ? FileMonitorActionType.AddFolder : FileMonitorActionType.AddFile,
                        NameBefore = null,
                        NameAfter = nameAfter,
                        RelativePathBefore = null,
                        RelativePathAfter = relativePathAfter
                    };

                    if (!NeedToSkipEvent(eventArgs))
                    {
                        LogWriter.Instance.Write(string.Format("FileMonitor Created {0} ", absPath), LogType.File);

                        OnAdd(eventArgs);

                        // A new file usually also produces Changed notifications once its content
                        // is written, and this entry lets them be matched as duplicates of the
                        // add.
                        if (!isDirectory)
                        {
                            skippedEvents.Add(new FileMonitorEventArgs()
                            {
                                ActionType = FileMonitorActionType.ChangeFile,
                                NameBefore = null,
                                NameAfter = nameAfter,
                                RelativePathBefore = null,
                                RelativePathAfter = relativePathAfter,
                                SkipWaitTimeInMilSec = WaitTimeInMilSecForSkipDuplicateEvents
                            });
                        }
                    }
                }
            }
        }

        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (_lockObject)
            {
                string absPath = "";

                try
                {
                    absPath = ModifyIfShortPath(e.FullPath);
                }
                catch (Exception Ex)
                {
                    LogWriter.Instance.Write(Ex);
                }

                if (string.IsNullOrEmpty(absPath))
                    return;

                if (FilePathChecker != null && (!FilePathChecker.AbsolutePathIsAllowed(absPath)))
                    return;

                bool isObjectExist = false;
                bool isDirectory = false;

                CheckFileObject(absPath, ref isObjectExist, ref isDirectory);

                // Changed notifications for folders are ignored, and only files raise OnChange.
                if (isObjectExist && !isDirectory)
                {
                    var eventArgs = new FileMonitorEventArgs()
                    {
                        ActionType = FileMonitorActionType.ChangeFile,
                        NameBefore = null,
                        NameAfter = FileHelper.GetNameOfFileOrFoderByPath(absPath),
                        RelativePathBefore = null,
                        RelativePathAfter = FileHelper.GetRelativePath(absPath, path, isDirectory)
                    };

                    if (!NeedToSkipEvent(eventArgs))
                    {
                        LogWriter.Instance.Write(string.Format("FileMonitor Changed {0} ", absPath), LogType.File);

                        OnChange(eventArgs);

                        //защита от спама event'ов при изменении одного и того же файла больше чем на N мсек
                        AddSkippedEvent(new FileMonitorEventArgs()
                                               {
                                                   ActionType = FileMonitorActionType.ChangeFile,
                                                   NameBefore = null,
                                                   NameAfter = eventArgs.NameAfter,
                                                   RelativePathBefore = null,
                                                   RelativePathAfter = eventArgs.RelativePathAfter,
                                                   SkipWaitTimeInMilSec = WaitTimeInMilSecForSkipDuplicateEvents
                                               });
                    }
                }
            }
        }

        /// <summary>
        /// isDirectory comes from LongPath.Directory.Exists. isObjectExist is true unless
        /// FileHelper.IsHardLink returns true for the path's attributes, so it rests on the
        /// attribute read and not on the existence check.
        /// </summary>
        private void CheckFileObject(string fullPath, ref bool isObjectExist, ref bool isDirectory)
        {
            if (LongPath.Directory.Exists(fullPath))
                isDirectory = true;
            else
                isDirectory = false;

            isObjectExist = !FileHelper.IsHardLink(LongPath.Directory.GetFileAttributes(fullPath));
        }

        public FileMonitor()
        { }

        /// <summary>
        /// With lockPath true, this path survives any later call to Init.
        /// </summary>
        public FileMonitor(string path, bool lockPath = false)
        {
            this.path = path;
            this.lockPath = lockPath;
        }

        ~FileMonitor()
        {
            OnDispose();
        }

        public override void Run()
        {
            if (String.IsNullOrEmpty(path))
                throw new Exception("FileMonitor: path is empty!");

            // The folder must already be set. Each call creates a new watcher, which starts
            // raising events at once.
            Watcher = InitFileSystemWatcher();
        }

        private void OnDispose()
        {
            if (Watcher != null)
            {
                // Raising is switched off before Dispose so that no new notifications are
                // dispatched while the watcher is torn down.
                Watcher.EnableRaisingEvents = false;

                Watcher.Dispose();
                Watcher = null;
            }
            // Clearing the entries keeps stale ones from suppressing events after a later Run.
            skippedEvents.Clear();
        }

        public override void Stop()
        {
            OnDispose();
        }

        public bool IsInit { get; set; }

        /// <summary>
        /// Without account settings, or when lockPath is set, the current path and FilePathChecker
        /// are left as they are. IsInit becomes true in every case, even if path is still empty.
        /// </summary>
        public override void Init(TORVOVIADiskAccountInfo accountSettings, TORVOVIADiskGlobalSettings globalSettings, FilePathChecker filePathChecker)
        {
            if (accountSettings != null && !lockPath)
            {
                path = accountSettings.SyncPath;
                this.FilePathChecker = filePathChecker;
            }

            IsInit = true;
        }

        public FilePathChecker FilePathChecker { get; set; }
    }
}
