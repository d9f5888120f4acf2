// Stand-in replacement for the System.IO.LongPath library, written for this project: the folder
// calls of the disk client, handed on to System.IO.Directory.

namespace System.IO.LongPath
{
    public static class Directory
    {
        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        /// <summary>
        /// Full paths of the files and folders directly inside the folder.
        /// </summary>
        public static string[] GetFileSystemEntries(string path)
        {
            return System.IO.Directory.GetFileSystemEntries(path);
        }

        /// <summary>
        /// Creates the folder and any missing parents; an existing folder is no error.
        /// </summary>
        public static void Create(string path)
        {
            System.IO.Directory.CreateDirectory(path);
        }

        public static void Delete(string path, bool recursive)
        {
            System.IO.Directory.Delete(path, recursive);
        }

        public static void Move(string sourcePath, string destinationPath)
        {
            System.IO.Directory.Move(sourcePath, destinationPath);
        }

        /// <summary>
        /// The attributes of a file or folder; all bits set when nothing is at the path, so a file
        /// monitor can ask about a path that has just gone away.
        /// </summary>
        public static LongPathFileAttributes GetFileAttributes(string path)
        {
            return LongPathCommon.GetLongPathFileAttributes(path);
        }
    }
}
