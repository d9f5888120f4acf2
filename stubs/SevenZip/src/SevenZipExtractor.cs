// Stand-in replacement for the SevenZipSharp library, written for this project: reads a .zip
// archive through System.IO.Compression.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;

namespace SevenZip
{
    /// <summary>One entry of the archive, as listed by SevenZipExtractor.ArchiveFileData.</summary>
    public struct ArchiveFileInfo
    {
        public int Index { get; set; }
        public string FileName { get; set; }
        public bool IsDirectory { get; set; }
        public ulong Size { get; set; }
    }

    public class SevenZipExtractor : IDisposable
    {
        private readonly ZipArchive _archive;
        private readonly List<ZipArchiveEntry> _entries;

        public SevenZipExtractor(string archiveFullName)
        {
            var stream = new FileStream(archiveFullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                _archive = new ZipArchive(stream, ZipArchiveMode.Read, false);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            _entries = new List<ZipArchiveEntry>(_archive.Entries);
            var data = new List<ArchiveFileInfo>();
            for (int i = 0; i < _entries.Count; i++)
            {
                string name = _entries[i].FullName.Replace('\\', '/');
                data.Add(new ArchiveFileInfo
                {
                    Index = i,
                    FileName = name.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar),
                    IsDirectory = name.EndsWith("/", StringComparison.Ordinal),
                    Size = (ulong)_entries[i].Length
                });
            }
            ArchiveFileData = new ReadOnlyCollection<ArchiveFileInfo>(data);
        }

        public ReadOnlyCollection<ArchiveFileInfo> ArchiveFileData { get; private set; }

        /// <summary>Extracts every entry below directory, replacing files that already exist.</summary>
        public void ExtractArchive(string directory)
        {
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);
            foreach (ArchiveFileInfo info in ArchiveFileData)
            {
                string target = Path.GetFullPath(Path.Combine(root, info.FileName));
                if (!target.StartsWith(root, StringComparison.Ordinal))
                    throw new IOException("Archive entry leaves the target folder: " + info.FileName);
                if (info.IsDirectory)
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var output = new FileStream(target, FileMode.Create, FileAccess.Write))
                    ExtractFile(info.Index, output);
                File.SetLastWriteTime(target, _entries[info.Index].LastWriteTime.DateTime);
            }
        }

        /// <summary>Writes the content of the entry with this index into the stream.</summary>
        public void ExtractFile(int index, Stream stream)
        {
            using (Stream input = _entries[index].Open())
                input.CopyTo(stream);
        }

        public void Dispose()
        {
            _archive.Dispose();
        }
    }
}
