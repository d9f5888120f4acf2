/*
 * Holds the description of one file or folder within a hierarchy: its identifiers, parent link,
 * name, URL, relative path, hash, dates and size. It also carries a processing Status, which lets
 * it serve as an IMultiThreadedTaskItem. No member validates or converts its values.
 */
using NormeVio.DomainModel.Contracts;
using NormeVio.Common;

namespace NormeVio.DomainModel.Models
{
    public class InfoFileOrFolderInHierarchy : IMultiThreadedTaskItem
    {
        public string Object_UUID { get; set; }
        public string UUID_complete { get; set; }
        public string UUID_parent { get; set; }
        public string File_UUID { get; set; }
        public string object_name { get; set; }
        public bool is_folder { get; set; }
        public string url { get; set; }
        public string relative_path { get; set; }
        public bool IsShared { get; set; }
        public string RangeMD5 { get; set; }
        /// <summary>
        /// The dates and the size are kept as strings, so any caller needing numbers or times must
        /// parse them itself.
        /// </summary>
        public string dateCreate { get; set; }
        public string dateModify { get; set; }
        public string size { get; set; }

        public int currentLevel { get; set; }

        public string formalized_file_name { get; set; }

        /// <summary>
        /// Status reads and writes this field directly with no checks; until first set it holds the
        /// enum's default value.
        /// </summary>
        private MultiThreadedTaskItemStatus _Status;

        public MultiThreadedTaskItemStatus Status
        {
            get
            {
                return _Status;
            }
            set
            {
                _Status = value;
            }
        }
    }
}
