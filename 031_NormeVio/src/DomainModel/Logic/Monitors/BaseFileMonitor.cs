/*
 * BaseFileMonitor is a base class for file monitors. It provides six events, one for each kind of
 * file change, and virtual On* methods that raise them. Init, Run and Stop are empty hooks for
 * subclasses to override. It also keeps a list of "skipped" events: an event registered in advance
 * suppresses a later matching event from the monitor, but only until its time window passes. The
 * list is shared between threads and guarded by lockObject.
 */
using System;
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;
using NormeVio.DomainModel.Models.Common;


namespace NormeVio.DomainModel.Logic.Monitors
{
    
    /// <summary>
    /// Базовый класс мониторов
    /// </summary>
    public class BaseFileMonitor : IFileMonitor
    {
        public event EventHandler<FileMonitorEventArgs> Added;

        public event EventHandler<FileMonitorEventArgs> Deleted;

        public event EventHandler<FileMonitorEventArgs> Changed;

        public event EventHandler<FileMonitorEventArgs> Renamed;

        public event EventHandler<FileMonitorEventArgs> Moved;

        public event EventHandler<FileMonitorEventArgs> Copied;

        /// <summary>
        /// Each On* method raises its event only when there are subscribers. The handlers run
        /// synchronously on the caller's thread.
        /// </summary>
        public virtual void OnAdd(FileMonitorEventArgs args)
        {
            if (Added != null)
            {
                Added(this, args);
            }
        }

        public virtual void OnDelete(FileMonitorEventArgs args)
        {
            if (Deleted != null)
            {
                Deleted(this, args);
            }
        }

        public virtual void OnChange(FileMonitorEventArgs args)
        {
            if (Changed != null)
            {
                Changed(this, args);
            }
        }

        public virtual void OnRename(FileMonitorEventArgs args)
        {
            if (Renamed != null)
            {
                Renamed(this, args);
            }
        }

        public virtual void OnMove(FileMonitorEventArgs args)
        {
            if (Moved != null)
            {
                Moved(this, args);
            }
        }

        public virtual void OnCopy(FileMonitorEventArgs args)
        {
            if (Copied != null)
            {
                Copied(this, args);
            }
        }

        /// <summary>
        /// The base version ignores its arguments.
        /// </summary>
        public virtual void Init(TORVOVIADiskAccountInfo accountSettings, TORVOVIADiskGlobalSettings globalSettings, FilePathChecker filePathChecker)
        { }

        public virtual void Run() {}

        public virtual void Stop() {}

        /// <summary>
        /// This field guards every change to skippedEvents.
        /// </summary>
        public object lockObject = new object();

        //события которые были вызваны событиями которые придут потом и будут обработаны
        //например файл удаляется и в файловой системе, этот файл удаляется из композиции и удаление попадает в ленту событий
        protected List<FileMonitorEventArgs> skippedEvents = new List<FileMonitorEventArgs>();
        /// <summary>
        /// 600000 ms is ten minutes. This window applies to any event whose SkipWaitTimeInMilSec is
        /// not set.
        /// </summary>
        public int MaxSkipWaitTimeInMilSec = 600000;

        public virtual void AddSkippedEvent(FileMonitorEventArgs skipThis)
        {
            // Null events are ignored, so the list never contains null.
            if (skipThis == null)
                return;
            addSkippedEvent(skipThis);
        }

        private void addSkippedEvent(FileMonitorEventArgs skipThis)
        {
            lock (lockObject)
            {
                skippedEvents.Add(skipThis);
            }
        }

        public virtual void RemoveSkippedEvent(FileMonitorEventArgs eventArgs)
        {
            // Only the first matching entry is removed, even if the same event was added more than
            // once.
            FileMonitorEventArgs skippedEvent = FindSkippedEvent(eventArgs);
            if (skippedEvent != null)
                removeSkippedEvent(skippedEvent);
        }

        private void removeSkippedEvent(FileMonitorEventArgs eventArgs)
        {
            lock (lockObject)
            {
                skippedEvents.Remove(eventArgs);
            }
        }

        /// <summary>
        /// This returns true when an unexpired matching entry exists. The age of that entry is
        /// checked against the incoming event's window, not the stored one. For example, a match
        /// that is 5000 ms old checked against an incoming window of 3000 ms gives 5000 &gt; 3000,
        /// so the entry is removed and the method returns false.
        /// </summary>
        public virtual bool NeedToSkipEvent(FileMonitorEventArgs eventArgs)
        {
            FileMonitorEventArgs skippedEvent = FindSkippedEvent(eventArgs);
            if (skippedEvent != null)
            {
                double timeDeltaInMilSec = (DateTime.UtcNow - skippedEvent.DateTime).TotalMilliseconds;
                if ((eventArgs.SkipWaitTimeInMilSec.HasValue &&
                    timeDeltaInMilSec <= eventArgs.SkipWaitTimeInMilSec.Value) || 
                    (!eventArgs.SkipWaitTimeInMilSec.HasValue && timeDeltaInMilSec <= MaxSkipWaitTimeInMilSec))
                {
                    // The entry stays in the list, so every matching event that arrives within the
                    // window is skipped as well.
                    return true;
                }
                else
                {
                    removeSkippedEvent(skippedEvent);
                }
            }

            return false;
        }

        /// <summary>
        /// The list is first purged of entries older than their own window, or older than
        /// MaxSkipWaitTimeInMilSec when they have none. The result is then the first remaining
        /// entry that matches.
        /// </summary>
        protected FileMonitorEventArgs FindSkippedEvent(FileMonitorEventArgs eventArgs)
        {
            FileMonitorEventArgs skippedEvent;
            lock (lockObject)
            {
                skippedEvents.RemoveAll(c =>
                {
                    if (c.SkipWaitTimeInMilSec.HasValue && (DateTime.UtcNow - c.DateTime).TotalMilliseconds > c.SkipWaitTimeInMilSec.Value)
                        return true;
                    if (!c.SkipWaitTimeInMilSec.HasValue && (DateTime.UtcNow - c.DateTime).TotalMilliseconds > MaxSkipWaitTimeInMilSec)
                        return true;
                    return false;
                });
            }

            // An entry matches when its ActionType is the same and either its after path and name
            // equal the event's non-empty NameAfter, or its before path and name equal the event's
            // non-empty NameBefore.
            skippedEvent = skippedEvents.Find(c => ((c.RelativePathAfter == eventArgs.RelativePathAfter
                    && c.NameAfter == eventArgs.NameAfter && !String.IsNullOrEmpty(eventArgs.NameAfter))
                || (c.RelativePathBefore == eventArgs.RelativePathBefore
                    && c.NameBefore == eventArgs.NameBefore && !String.IsNullOrEmpty(eventArgs.NameBefore)))
                    && eventArgs.ActionType == c.ActionType
                    );
            return skippedEvent;
        }
    }
}
