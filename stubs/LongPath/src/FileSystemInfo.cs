// Stand-in replacement for the System.IO.LongPath library, written for this project: a snapshot of
// one file or folder, read through System.IO.FileInfo and DirectoryInfo.

namespace System.IO.LongPath
{
    public class FileSystemInfo
    {
        /// <summary>Full path as System.IO gives it; a folder keeps a trailing separator if the path had one.</summary>
        public string FullName { get; private set; }

        /// <summary>Name of the file or folder, without the parent path.</summary>
        public string Name { get; private set; }

        public bool isFolder { get; private set; }

        public bool isReadOnly { get; private set; }

        /// <summary>Creation time, local.</summary>
        public DateTime createDate { get; private set; }

        /// <summary>Last write time, local.</summary>
        public DateTime modifyDate { get; private set; }

        /// <summary>Size of a file in bytes; 0 for a folder.</summary>
        public long Length { get; private set; }

        private FileSystemInfo()
        {
        }

        /// <summary>
        /// Reads the file or folder at the path; FileNotFoundException when there is neither.
        /// </summary>
        public static FileSystemInfo GetFileInfo(string path)
        {
            System.IO.FileSystemInfo info;
            long length = 0;
            if (System.IO.Directory.Exists(path))
            {
                info = new DirectoryInfo(path);
            }
            else
            {
                var fileInfo = new FileInfo(path);
                if (!fileInfo.Exists)
                    throw new FileNotFoundException("Could not find file or folder '" + path + "'.", path);
                length = fileInfo.Length;
                info = fileInfo;
            }

            return new FileSystemInfo
            {
                FullName = info.FullName,
                Name = info.Name,
                isFolder = info is DirectoryInfo,
                isReadOnly = (info.Attributes & FileAttributes.ReadOnly) != 0,
                createDate = info.CreationTime,
                modifyDate = info.LastWriteTime,
                Length = length
            };
        }
    }
}
