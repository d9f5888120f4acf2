/*
 * Carries one file-system change reported by a file monitor: the action, the node type, the names
 * and relative paths before and after, a range MD5 and the object's dates.
 */
using System;
using System.Security.Permissions;
using NormeVio.Common;

namespace NormeVio.DomainModel.Models {
    public class FileMonitorEventArgs : EventArgs {
        /// <summary>
        /// Set to the UTC time at which the args object is created.
        /// </summary>
        public DateTime DateTime = DateTime.UtcNow;

        public LSRNodeType NodeType;
        public string RelativePathBefore;
        public string RelativePathAfter;
        public string NameBefore;
        public string NameAfter;
        public string RangeMD5;
        public DateTime dateCreate;
        public DateTime dateModify;

        public int? SkipWaitTimeInMilSec = null;

        public FileMonitorActionType ActionType;
    }
}
