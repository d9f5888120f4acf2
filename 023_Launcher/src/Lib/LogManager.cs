/*
 * Archives and prunes log files on a background thread. The constructor starts a thread that makes
 * one pass at once and then one pass a day at the configured time after midnight. A pass groups
 * *.log and *.profile files by creation day, packs each group older than today into a 7z-format
 * LZMA archive named after that day with a .zip extension, and deletes the packed originals. It
 * then deletes the oldest archives beyond the configured count. Passes run under a static lock, so
 * passes from several LogManager instances don't overlap, and failures are logged without stopping
 * the loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SevenZip;
using System.Threading;

namespace Lib
{
    public class LogManager
    {
        private Thread LogManagerThread;
        /// <summary>
        /// Offset after midnight, parsed by TimeSpan.Parse from text such as "00:00:00"; malformed
        /// text makes the constructor throw before the thread starts.
        /// </summary>
        private TimeSpan m_fireTime;

        
        /// <summary>
        /// Defaults: directory "Log\\", fire time at midnight, and 31 archives kept.
        /// </summary>
        public LogManager()
            : this("Log\\", "00:00:00", 31)
        { }

        /// <summary>
        /// Number of archives kept by _DeleteOldZipLogs; the constructor overwrites this initial
        /// value.
        /// </summary>
        private uint m_zipLogsMax = 7;
        private string m_logsDir = "";
        public LogManager(string logsDir, string fireTime, uint zipLogsMax)
        {
            m_logsDir = logsDir + "\\";
            m_fireTime = TimeSpan.Parse(fireTime);
            m_zipLogsMax = zipLogsMax;

            /* Настраиваем таймер для запуска задания ежедневно в заданное время после полуночи */
            LogManagerThread = new Thread(() =>
                {
                    /* Цикл логики таймера; и выдерживаем главную задачу - пакетных логов в zip */
                    while (true)
                    {
                        /* Задача по-умолчанию синхронизируется с текущими объектами*/
                        lock (sync)
                        {
                            // Packing runs before pruning, so archives created in this pass count
                            // toward the limit.
                            _PackLogsToZip();
                            _DeleteOldZipLogs();
                        }


                        // The next pass is at the fire time on the following day. At 14:00 with
                        // fire time 00:00:00 the thread sleeps ten hours; with 02:00:00 it sleeps
                        // until 02:00 the next day, twelve hours.
                        DateTime now = DateTime.Now;
                        DateTime thisMidnight = now.Date.AddDays(1);
                        TimeSpan firetime = m_fireTime;
                        DateTime alertTime = thisMidnight + firetime;

                        TimeSpan timeToGo = alertTime - now;

                        Thread.Sleep(timeToGo);
                    }
                });

            // Background, so the endless loop doesn't keep the process alive at exit.
            LogManagerThread.IsBackground = true;
            LogManagerThread.Start();

        }

        /// <summary>
        /// Sorts by name with culture-sensitive comparison. For archives named by zero-padded date
        /// this puts the oldest first, which _DeleteOldZipLogs depends on.
        /// </summary>
        private void _SortedFilesListByName(ref List<FileInfo> filesList)
        {
            filesList.Sort(delegate(FileInfo x, FileInfo y)
            {
                return x.Name.CompareTo(y.Name);
            });
        }


        /// <summary>
        /// extensions is a ';'-separated list of patterns such as "*.log;*.profile". Each pattern
        /// is searched in the top directory only, and the combined results are sorted by name. A
        /// missing directory makes GetFiles throw, which the callers' catch blocks log.
        /// </summary>
        private List<FileInfo> _GetFilesListByExtension(string searchDir, string extensions)
        {
            string[] eachExtension = extensions.Split(';');
            List<FileInfo> filesList = new List<FileInfo>();
            DirectoryInfo hdDirectoryInWhichToSearch = new DirectoryInfo(searchDir);

            foreach (string extension in eachExtension)
            {
                filesList.AddRange(hdDirectoryInWhichToSearch.GetFiles(extension));
            }

            _SortedFilesListByName(ref filesList);
            return filesList;
        }

        private delegate bool CheckPath(string path);
        /// <summary>
        /// Returns the first name that checkPath reports as free: for "x.zip" it tries "x.zip",
        /// then "x (1).zip", then "x (2).zip", recursing once for each taken name.
        /// </summary>
        private string _GetPath(string destinationPath, int index, CheckPath checkPath)
        {
            string addingText = (index == 0) ? "" : " (" + index + ")";

            string path = Path.Combine(Path.GetDirectoryName(destinationPath), Path.GetFileNameWithoutExtension(destinationPath) + addingText + Path.GetExtension(destinationPath));
            if (checkPath(path))
            {
                path = _GetPath(destinationPath, index + 1, checkPath);
            }

            return path;
        }

        private void _ZippingFiles(string destinationPath, List<FileInfo> filesList, bool append)
        {
            Stopwatch stopWatch = Stopwatch.StartNew();

            /* Упаковка файлов с помощью 7z sdk */
            SevenZipCompressor archiverMethod = new SevenZipCompressor();
            // Append adds the files to the archive at destinationPath, and Create writes a new
            // one. Files are passed by full path.
            if (append)
                archiverMethod.CompressionMode = CompressionMode.Append;
            else
                archiverMethod.CompressionMode = CompressionMode.Create;
            archiverMethod.ArchiveFormat = OutArchiveFormat.SevenZip;
            archiverMethod.CompressionMethod = CompressionMethod.Lzma;
            archiverMethod.CompressionLevel = CompressionLevel.Normal;
            

            string[] filesArray = filesList.ConvertAll<string>(delegate(FileInfo obj)
            {
                return obj.FullName;
            }).ToArray();
            archiverMethod.CompressFiles(destinationPath, filesArray);

            stopWatch.Stop();

            /* Просто тестовый вывод в консоль времени на упаковку */
            Console.WriteLine("LogManager.zippingFiles: " +
                Helpers.GetCompressInfo(
                    destinationPath,
                    archiverMethod.ArchiveFormat.ToString(),
                    archiverMethod.CompressionMethod.ToString(),
                    archiverMethod.CompressionLevel.ToString(),
                    stopWatch.Elapsed,
                    filesArray));
        }

        private void _ZippingFiles(string destinationPath, List<FileInfo> filesList)
        {
            // Appends when the archive already exists, so packing more files from the same day
            // adds them to one archive.
            bool append = File.Exists(destinationPath);

            try
            {
                _ZippingFiles(destinationPath, filesList, append);
            }
            catch (Exception ex)
            {
                // A failed append keeps the existing archive and writes this group to a fresh
                // archive under the first free numbered name. A failed create is rethrown to the
                // caller.
                if (append)
                {
                    _ZippingFiles(_GetPath(destinationPath, 0, File.Exists), filesList, false);
                }
                else
                {
                    throw ex;
                }
            }
        }

        /* Выдает результирующий массив, который заполнен массивами со свойством - единый день создания */
        private List<List<FileInfo>> _GetFilesListListGroupSortedByCreationDate(List<FileInfo> filesListUnsorted)
        {
            // Groups by the calendar day of CreationTime in the order files are met: files from
            // day A, day B, day A give groups [A, A] and [B]. The break stops scanning a group
            // once the file has been added to it.
            bool addToNewList = true;
            List<List<FileInfo>> filesListListGroupSortedByCreationDate = new List<List<FileInfo>>();
            foreach (FileInfo info in filesListUnsorted)
            {
                addToNewList = true;
                foreach (List<FileInfo> filesList in filesListListGroupSortedByCreationDate)
                {
                    foreach (FileInfo c in filesList)
                    {
                        if (c.CreationTime.Date == info.CreationTime.Date)
                        {
                            addToNewList = false;
                            filesList.Add(info);
                            break;
                        }
                    }
                }

                if (addToNewList)
                {
                    List<FileInfo> newFileList = new List<FileInfo>();
                    newFileList.Add(info);

                    filesListListGroupSortedByCreationDate.Add(newFileList);
                }
            }

            return filesListListGroupSortedByCreationDate;
        }
        /// <summary>
        /// Only groups from before today are packed, so today's logs stay in place. A group whose
        /// archiving fails is logged and skipped, and its files remain for the next pass.
        /// </summary>
        private void _PackLogsToZip()
        {
            try
            {
                DateTime dateTimeNow = DateTime.Now;
                List<FileInfo> filesListUnsorted = _GetFilesListByExtension(this.m_logsDir, "*.log;*.profile");

                List<List<FileInfo>> filesListListGroupSortedByCreationDate = _GetFilesListListGroupSortedByCreationDate(filesListUnsorted);

                foreach (List<FileInfo> filesList in filesListListGroupSortedByCreationDate)
                {
                    // All files in a group share one calendar day, so the first file stands for
                    // the group.
                    var fileCreationDateTime = filesList[0].CreationTime;

                    /* Если дата файла меньше текущей запаковываем в архив */
                    if (fileCreationDateTime < dateTimeNow.Date)
                    {
                       
                        // "yyy" writes the year with at least three digits, so a four-digit year
                        // appears in full.
                        string destinationPath = Path.Combine(m_logsDir, fileCreationDateTime.Date.ToString("yyy-MM-dd") + ".zip");

                        try
                        {
                            _ZippingFiles(destinationPath, filesList);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteError(String.Format("Zipping log error: {0}", ex));
                            // Skips the deletion below, so this method removes log files only
                            // after their archive call succeeds.
                            continue;
                        }

                        // Delete log files
                        foreach (FileInfo info in filesList)
                        {
                            try
                            {
                                info.Delete();
                            }
                            catch (Exception ex)
                            {
                                Log.WriteError(String.Format("Delete log error: {0}", ex));
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(String.Format("error: {0}", ex));
            }

        }
        /// <summary>
        /// Static, so it is shared by every LogManager instance in the process.
        /// </summary>
        private static object sync = new object();
        private void _DeleteOldZipLogs()
        {
            /* Если архивов логов больше, чем m_zipLogsMax, 
             * удаляем самые старые из них */
            try
            {
                List<FileInfo> zipFilesListUnsorted = _GetFilesListByExtension(m_logsDir, "*.zip");
                // Deletes from the start of the name-sorted list: with 10 archives and a limit of
                // 7, indices 0 to 2 are removed. A failed delete is logged and the loop goes on,
                // so that pass can leave more archives than the limit.
                if ( (zipFilesListUnsorted.Count) > m_zipLogsMax)
                {
                    for (int i = 0; i < (zipFilesListUnsorted.Count - m_zipLogsMax); i++)
                    {
                        try
                        {
                            zipFilesListUnsorted[i].Delete();
                        }
                        catch (Exception ex)
                        {
                            Log.WriteError(String.Format("Delete old zipped log {0} error: {1}", zipFilesListUnsorted[i], ex));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(String.Format("error: {0}", ex));
            }
        }

    }
}
