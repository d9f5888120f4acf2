// Stand-in replacement for the SevenZipSharp library, written for this project: packs files into
// a .zip archive (file or stream) through System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;

namespace SevenZip
{
    public class SevenZipCompressor
    {
        public SevenZipCompressor()
        {
            CompressionMode = CompressionMode.Create;
            ArchiveFormat = OutArchiveFormat.SevenZip;
            CompressionMethod = CompressionMethod.Default;
            CompressionLevel = CompressionLevel.Normal;
        }

        public CompressionMode CompressionMode { get; set; }
        public OutArchiveFormat ArchiveFormat { get; set; }
        public CompressionMethod CompressionMethod { get; set; }
        public CompressionLevel CompressionLevel { get; set; }

        /// <summary>
        /// Writes the files to archiveName (replaced, or extended when CompressionMode is Append
        /// and the archive exists). Entries are named by their path below the files' common folder.
        /// </summary>
        public void CompressFiles(string archiveName, params string[] fileFullNames)
        {
            bool append = CompressionMode == CompressionMode.Append && File.Exists(archiveName);
            using (var stream = new FileStream(archiveName, append ? FileMode.Open : FileMode.Create, FileAccess.ReadWrite))
                Write(stream, append ? ZipArchiveMode.Update : ZipArchiveMode.Create, fileFullNames);
        }

        /// <summary>Writes a new archive of the files into the stream, which stays open.</summary>
        public void CompressFiles(Stream archiveStream, params string[] fileFullNames)
        {
            Write(archiveStream, ZipArchiveMode.Create, fileFullNames);
        }

        private void Write(Stream stream, ZipArchiveMode mode, string[] files)
        {
            if (files == null || files.Length == 0)
                throw new ArgumentException("No files to compress", "fileFullNames");
            string[] full = Array.ConvertAll(files, Path.GetFullPath);
            string root = CommonFolder(full);
            var level = CompressionLevel == CompressionLevel.Fast
                ? System.IO.Compression.CompressionLevel.Fastest
                : System.IO.Compression.CompressionLevel.Optimal;
            using (var archive = new ZipArchive(stream, mode, true))
            {
                foreach (string file in full)
                {
                    string entryName = file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                    if (mode == ZipArchiveMode.Update)
                    {
                        ZipArchiveEntry old = archive.GetEntry(entryName);
                        if (old != null) old.Delete();
                    }
                    ZipArchiveEntry entry = archive.CreateEntry(entryName, level);
                    entry.LastWriteTime = File.GetLastWriteTime(file);
                    using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (Stream target = entry.Open())
                        source.CopyTo(target);
                }
            }
        }

        private static string CommonFolder(string[] files)
        {
            string root = Path.GetDirectoryName(files[0]) ?? "";
            foreach (string file in files)
            {
                string dir = Path.GetDirectoryName(file) ?? "";
                while (root.Length > 0 && !(dir == root || dir.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
                    root = Path.GetDirectoryName(root) ?? "";
            }
            return root;
        }
    }
}
