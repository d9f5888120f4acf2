// Stand-in replacement for the System.IO.LongPath library, written for this project: reading and
// writing attributes, handed on to System.IO.File.

namespace System.IO.LongPath
{
    public static class LongPathCommon
    {
        /// <summary>
        /// The attributes of a file or folder; all bits set when nothing is at the path.
        /// </summary>
        public static LongPathFileAttributes GetLongPathFileAttributes(string path)
        {
            if (!System.IO.File.Exists(path) && !System.IO.Directory.Exists(path))
                return (LongPathFileAttributes)(-1);
            return (LongPathFileAttributes)System.IO.File.GetAttributes(path);
        }

        /// <summary>
        /// Writes the attributes of a file or folder (under Mono only ReadOnly changes anything:
        /// it clears or sets the write permission).
        /// </summary>
        public static void SetFileAttributes(string path, LongPathFileAttributes attributes)
        {
            System.IO.File.SetAttributes(path, (FileAttributes)attributes);
        }
    }
}
