using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using LongPathFileAttributes = System.IO.LongPath.LongPathFileAttributes;

namespace NormeVio.Common
{
    /// <summary>
    /// Path rules and file operations of the disk client.
    /// A canonical path ends with a backslash. A relative path is the rest of an absolute path
    /// after the canonical sync path: "Docs\a.txt" for a file, "Docs\A\" for a folder.
    /// </summary>
    public static class FileHelper
    {
        private const int BufferSize = 81920;

        /// <summary>
        /// The folder of the client's own files under a sync path (FilePathChecker's DBFolder).
        /// </summary>
        private const string ServiceFolderName = ".TORVOVIADisk";

        private static readonly char[] Separators = { '\\', '/' };

        /// <summary>
        /// The path with a trailing separator: "C:\Disk" gives "C:\Disk\", "/home/disk" gives "/home/disk/".
        /// </summary>
        public static string GetCanonicalPathFromPathString(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            return path.EndsWith("\\") || path.EndsWith("/") ? path : path + (path.Contains("/") ? "/" : "\\");
        }

        /// <summary>
        /// "Docs\a.txt" under "C:\Disk" gives "C:\Disk\Docs\a.txt".
        /// </summary>
        public static string GetAbsolutePath(this string relativePath, string syncPath)
        {
            return GetCanonicalPathFromPathString(syncPath) + relativePath;
        }

        /// <summary>
        /// "C:\Disk\Docs\A" under "C:\Disk" gives "Docs\A\" for a folder and "Docs\A" for a file.
        /// A path outside the sync path comes back as it is; the sync path itself gives "".
        /// </summary>
        public static string GetRelativePath(string absolutePath, string syncPath, bool isDirectory)
        {
            string root = GetCanonicalPathFromPathString(syncPath);
            string result;
            if (absolutePath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                result = absolutePath.Substring(root.Length);
            else if (GetCanonicalPathFromPathString(absolutePath).Equals(root, StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            else
                return absolutePath;

            result = result.Replace('/', '\\');
            if (isDirectory && result.Length > 0 && !result.EndsWith("\\"))
                result += "\\";
            return result;
        }

        /// <summary>
        /// The folder that holds the path, with a trailing backslash: "C:\Disk\A" gives "C:\Disk\";
        /// null for a root.
        /// </summary>
        public static string GetParentPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            string trimmed = path.TrimEnd(Separators);
            int index = trimmed.LastIndexOfAny(Separators);
            return index < 0 ? null : trimmed.Substring(0, index + 1);
        }

        /// <summary>
        /// The last part of a path: "Docs\A\" gives "A", "Docs\a.txt" gives "a.txt".
        /// </summary>
        public static string GetNameOfFileOrFoderByPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            string trimmed = path.TrimEnd(Separators);
            return trimmed.Substring(trimmed.LastIndexOfAny(Separators) + 1);
        }

        /// <summary>
        /// A new file name in the service folder of the sync path, so that a finished file moves
        /// onto its place within one volume.
        /// </summary>
        public static string GenerateAbsolutePathOfTempFile(string syncPath)
        {
            return GetAbsolutePath(ServiceFolderName + "\\" + Path.GetRandomFileName(), syncPath);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetLongPathNameW")]
        private static extern uint GetLongPathNameNative(string shortPath, StringBuilder longPath, uint bufferLength);

        /// <summary>
        /// Expands the 8.3 parts of a path. Where the system has no short names, or the call fails,
        /// the path comes back as it is.
        /// </summary>
        public static string GetLongPathName(string path)
        {
            try
            {
                var buffer = new StringBuilder(32767);
                uint length = GetLongPathNameNative(path, buffer, (uint)buffer.Capacity);
                return length > 0 && length < buffer.Capacity ? buffer.ToString() : path;
            }
            catch (Exception)
            {
                return path;
            }
        }

        /// <summary>
        /// Links (reparse points) are not synchronized.
        /// </summary>
        public static bool IsHardLink(LongPathFileAttributes attributes)
        {
            return (attributes & LongPathFileAttributes.ReparsePoint) != 0;
        }

        /// <summary>
        /// The files and folders under the path, at every depth; an empty list when the path is not
        /// a folder.
        /// </summary>
        public static List<System.IO.LongPath.FileSystemInfo> GetAllFileSystemInfo(string path)
        {
            var result = new List<System.IO.LongPath.FileSystemInfo>();
            GetAllFileSystemInfos(path, result);
            return result;
        }

        public static void GetAllFileSystemInfos(string path, List<System.IO.LongPath.FileSystemInfo> result)
        {
            if (!System.IO.LongPath.Directory.Exists(path))
                return;
            foreach (string entry in System.IO.LongPath.Directory.GetFileSystemEntries(path))
            {
                var info = System.IO.LongPath.FileSystemInfo.GetFileInfo(entry);
                result.Add(info);
                if (info.isFolder)
                    GetAllFileSystemInfos(entry, result);
            }
        }

        /// <summary>
        /// The MD5 of a file as 32 lower-case hex digits; null when there is no such file.
        /// </summary>
        public static string GetMd5Hash(string path)
        {
            if (!File.Exists(path))
                return null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                return GetMd5Hash(stream);
            }
        }

        /// <summary>
        /// The MD5 of the stream from its position to its end.
        /// </summary>
        public static string GetMd5Hash(Stream stream)
        {
            using (MD5 md5 = MD5.Create())
            {
                return StringHelper.ConvertBytesToHexStringOfBytes(md5.ComputeHash(stream));
            }
        }

        /// <summary>
        /// Hashes the whole stream and the byte range that the given "start-end_md5" names, giving
        /// "start-end_md5" of this stream in rangeMD5. A range that cannot be read is the whole
        /// stream.
        /// </summary>
        public static void GetMd5HashesByMD5Range(Stream stream, string md5Range, long size, ref string rangeMD5, ref string fullMD5)
        {
            long start = 0, end = size - 1;
            string[] parts = (md5Range ?? string.Empty).Split('_')[0].Split('-');
            if (parts.Length != 2 || !long.TryParse(parts[0], out start) || !long.TryParse(parts[1], out end))
            {
                start = 0;
                end = size - 1;
            }

            SetPositionOnStream(stream, 0);
            using (MD5 full = MD5.Create())
            using (MD5 range = MD5.Create())
            {
                var buffer = new byte[BufferSize];
                long position = 0;
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    full.TransformBlock(buffer, 0, read, null, 0);
                    long from = Math.Max(start, position);
                    long to = Math.Min(end + 1, position + read);
                    if (to > from)
                        range.TransformBlock(buffer, (int)(from - position), (int)(to - from), null, 0);
                    position += read;
                }
                full.TransformFinalBlock(buffer, 0, 0);
                range.TransformFinalBlock(buffer, 0, 0);
                fullMD5 = StringHelper.ConvertBytesToHexStringOfBytes(full.Hash);
                rangeMD5 = string.Format("{0}-{1}_{2}", start, Math.Max(end, 0), StringHelper.ConvertBytesToHexStringOfBytes(range.Hash));
            }
        }

        /// <summary>
        /// Moves the stream to the position; a stream that cannot seek is read forward to it.
        /// </summary>
        public static void SetPositionOnStream(Stream stream, long position)
        {
            if (stream == null)
                return;
            if (stream.CanSeek)
            {
                stream.Position = position;
                return;
            }
            var buffer = new byte[BufferSize];
            long left = position - stream.Position;
            while (left > 0)
            {
                int read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read <= 0)
                    break;
                left -= read;
            }
        }

        /// <summary>
        /// Copies size bytes; 0 when all were copied, -1 when the source ended first or failed.
        /// </summary>
        public static int CopyStream(Stream source, Stream destination, long size)
        {
            try
            {
                var buffer = new byte[BufferSize];
                long left = size;
                while (left > 0)
                {
                    int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (read <= 0)
                        return -1;
                    destination.Write(buffer, 0, read);
                    left -= read;
                }
                destination.Flush();
                return 0;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                return -1;
            }
        }

        /// <summary>
        /// Copies the rest of the source. appendHandler hears the bytes copied so far after each
        /// block, endHandler the total at the end. 0 on success, -1 on failure.
        /// </summary>
        public static int CopyStream(Stream source, Stream destination, AppendByteHandler appendHandler, AppendByteHandler endHandler)
        {
            long copied = 0;
            try
            {
                var buffer = new byte[BufferSize];
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    destination.Write(buffer, 0, read);
                    copied += read;
                    if (appendHandler != null)
                        appendHandler(copied, string.Empty);
                }
                destination.Flush();
                if (endHandler != null)
                    endHandler(copied, string.Empty);
                return 0;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                return -1;
            }
        }

        /// <summary>
        /// Writes the rest of the stream to a new file at the path.
        /// </summary>
        public static void CopyFileFromStream(Stream stream, string path)
        {
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                stream.CopyTo(file);
            }
        }

        /// <summary>
        /// Copies a folder with everything in it; files already at the destination are replaced.
        /// </summary>
        public static void CopyDirectory(string sourcePath, string destinationPath)
        {
            Directory.CreateDirectory(destinationPath);
            foreach (string file in Directory.GetFiles(sourcePath))
                File.Copy(file, Path.Combine(destinationPath, Path.GetFileName(file)), true);
            foreach (string folder in Directory.GetDirectories(sourcePath))
                CopyDirectory(folder, Path.Combine(destinationPath, Path.GetFileName(folder)));
        }

        public static void CloseStream(Stream stream)
        {
            try
            {
                if (stream != null)
                    stream.Close();
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        public static void CloseStreams(params Stream[] streams)
        {
            if (streams == null)
                return;
            foreach (Stream stream in streams)
                CloseStream(stream);
        }

        /// <summary>
        /// Deletes the file, read-only or not; a missing file or a failure is only logged.
        /// </summary>
        public static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
            }
        }

        /// <summary>
        /// Deletes the folder with everything in it; true when it is gone.
        /// </summary>
        public static bool TryToDeleteFolder(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                return false;
            }
        }
    }
}
