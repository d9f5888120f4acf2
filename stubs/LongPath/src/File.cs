// Stand-in replacement for the System.IO.LongPath library, written for this project: the file
// calls of the disk client, handed on to System.IO.File and FileStream.

namespace System.IO.LongPath
{
    public static class File
    {
        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        /// <summary>
        /// Deletes a file; a missing file is no error. With ignoreReadOnly a read-only file loses
        /// that attribute first (Windows refuses to delete a read-only file; Mono deletes it
        /// either way).
        /// </summary>
        public static void Delete(string path, bool ignoreReadOnly)
        {
            if (ignoreReadOnly && System.IO.File.Exists(path))
            {
                var attributes = System.IO.File.GetAttributes(path);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    System.IO.File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }
            System.IO.File.Delete(path);
        }

        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(path, mode, access, share);
        }

        /// <summary>
        /// Moves a file; a file already at the destination is replaced in one step, as a rename over
        /// it (callers move a rebuilt or downloaded temp file onto the file it updates, and the
        /// watcher must see no delete of that file).
        /// </summary>
        public static void Move(string sourcePath, string destinationPath)
        {
            if (System.IO.File.Exists(destinationPath)
                && !string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(destinationPath), StringComparison.Ordinal))
            {
                System.IO.File.Replace(sourcePath, destinationPath, null);
                return;
            }
            System.IO.File.Move(sourcePath, destinationPath);
        }

        /// <summary>
        /// Move that reports failure as false instead of an exception.
        /// </summary>
        public static bool TryMove(string sourcePath, string destinationPath)
        {
            try
            {
                Move(sourcePath, destinationPath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Copy(string sourcePath, string destinationPath, bool overwrite)
        {
            System.IO.File.Copy(sourcePath, destinationPath, overwrite);
        }

        /// <summary>
        /// Sets the creation and last-write times of a file or folder. Local times are converted;
        /// UTC and unspecified times are taken as UTC, which is how the client keeps its dates.
        /// </summary>
        public static void SetFileTime(string path, DateTime creationTime, DateTime lastWriteTime)
        {
            if (System.IO.Directory.Exists(path))
            {
                System.IO.Directory.SetCreationTimeUtc(path, ToUtc(creationTime));
                System.IO.Directory.SetLastWriteTimeUtc(path, ToUtc(lastWriteTime));
            }
            else
            {
                System.IO.File.SetCreationTimeUtc(path, ToUtc(creationTime));
                System.IO.File.SetLastWriteTimeUtc(path, ToUtc(lastWriteTime));
            }
        }

        private static DateTime ToUtc(DateTime time)
        {
            return time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }
    }
}
