/*
 * Compares a local stream against block hashes of a remote version, in the manner of rsync, and
 * turns the result into patches and restore steps. GetDifferenceMatrix slides a window of
 * blockSize bytes over the stream and looks up a rolling Adler-32 weak hash and an MD5 strong hash
 * in a RollingHashDictionary. It produces an ordered list of DiffItems: BlockWithData items pair a
 * local range with a matching remote block, and BlockWithDifference items cover the unmatched
 * local bytes between them. The other methods consume that list to describe patches, copy new
 * bytes out, apply a patch or rebuild a file. GetDifferenceMatrix sets fileLength, which
 * GetDiffDataPatch reads, so it must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NormeVio.Common;
using NormeVio.DomainModel.Data;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.Common
{
    public class RollingHashHelper
    {
        /// <summary>
        /// Length in bytes of every compared window; remote block N is taken to start at N *
        /// blockSize.
        /// </summary>
        private long blockSize;
        private long fileLength;
        public RollingHashHelper(long blockSize)
        {
            this.blockSize = blockSize;
        }

        public List<DiffItem> GetDifferenceMatrix(RollingHashDictionary hashes, Stream fileStream, long offsetLocal = 0)
        {
            var result = new List<DiffItem>();
            Adler32Managed adler32 = new Adler32Managed();
            fileLength = fileStream.Length;

            // A stream shorter than one block yields an empty list, so nothing in it counts as
            // matched or changed.
            if (fileLength < blockSize)
            {
                return result;
            }

            FillListOfDiffItems(hashes, fileStream, result, adler32, offsetLocal);
            return result;
        }
        private void FillListOfDiffItems(RollingHashDictionary hashes, Stream fileStream, List<DiffItem> listOfDiffItems, Adler32Managed adler32, long offsetLocal)
        {
            bool condition = false;
            do
            {
                byte[] firstBlock = new byte[blockSize];
                // Each pass hashes one full window at the current offset from scratch; AddDiffItem
                // then either jumps past a matched block or rolls forward byte by byte.
                fileStream.Seek(offsetLocal, SeekOrigin.Begin);
                fileStream.Read(firstBlock, 0, firstBlock.Length);

                var hashCodeAsByteArray = adler32.ComputeHash(firstBlock);
                var hashCode = BitConverter.ToUInt32(hashCodeAsByteArray, 0);
                AddDiffItem(hashes, listOfDiffItems, ref offsetLocal, hashCode, fileStream, adler32);

                // Fewer than blockSize bytes remain, so the tail is hashed as a short block and
                // given one more pass through AddDiffItem, which lets it match a shorter final
                // remote block.
                if (offsetLocal + blockSize > fileLength)
                {
                    condition = false;
                    byte[] lastBlock = new byte[fileLength - offsetLocal];
                    if (lastBlock.Length != 0)
                    {
                        fileStream.Seek(offsetLocal, SeekOrigin.Begin);
                        fileStream.Read(lastBlock, 0, lastBlock.Length);
                        hashCodeAsByteArray = adler32.ComputeHash(lastBlock);
                        hashCode = BitConverter.ToUInt32(hashCodeAsByteArray, 0);
                        AddDiffItem(hashes, listOfDiffItems, ref offsetLocal, hashCode, fileStream, adler32);
                    }
                    // Inside a do-while, continue jumps to the condition, which is now false, so
                    // the loop ends after the tail.
                    continue;
                }
                else
                {
                    condition = true;
                }
            }
            while (condition);
        }
        private void AddDiffItem(RollingHashDictionary hashes, List<DiffItem> listOfDiffItems, ref long offsetLocal, uint hashCode, Stream fileStream, Adler32Managed adler32)
        {            
            bool condition;
            byte[] allData = null;
            int currentPosition = 0;

            do
            {
                condition = false;
                bool isFindItem = true;

                // The cheap weak hash is checked first, and MD5 of the window is computed only
                // when the dictionary holds that Adler-32 value. The block counts as matched only
                // when both hashes agree.
                if (hashes.IsContainsItem(hashCode))
                {
                    using (MD5 md5 = MD5.Create())
                    {
                        // The window is clipped at the end of the stream: with fileLength 10,
                        // blockSize 4 and offsetLocal 8 it holds 2 bytes.
                        byte[] incommingSum = new byte[offsetLocal + blockSize > fileLength ? fileLength - offsetLocal : blockSize];
                        fileStream.Seek(offsetLocal, SeekOrigin.Begin);
                        fileStream.Read(incommingSum, 0, incommingSum.Length);

                        var remoteOutHash = md5.ComputeHash(incommingSum);
                        var remoteOutString = StringHelper.ConvertBytesToHexStringOfBytes(remoteOutHash);

                        if (hashes.IsContainsItem(hashCode, remoteOutString))
                        {
                            isFindItem = false;

                            DiffItem difItem;
                            // A difference run that is open before this match ends where the match
                            // starts, so its size becomes offsetLocal minus its offset.
                            if (listOfDiffItems.Count != 0 && listOfDiffItems[listOfDiffItems.Count - 1].TypeBlock == TypeBlock.BlockWithDifference)
                            {
                                difItem = listOfDiffItems[listOfDiffItems.Count - 1];
                                difItem.LocalDiff.Size = offsetLocal - difItem.LocalDiff.Offset;
                            }

                            var item = hashes.GetItem(hashCode, remoteOutString);

                            var localDiff = new DiffBlock 
                            { 
                                Offset = offsetLocal, 
                                Size = incommingSum.Length 
                            };

                            // The remote position is derived from the block ID: ID 3 with
                            // blockSize 4 gives remote offset 12.
                            var remoteDiff = new DiffBlock 
                            {
                                Offset = item.ID * blockSize,
                                Size = incommingSum.Length 
                            };

                            listOfDiffItems.Add(new DiffItem(listOfDiffItems.Count, localDiff, remoteDiff, TypeBlock.BlockWithData));
                            
                            // After a match the window jumps a whole block ahead, and break
                            // returns control to FillListOfDiffItems, which hashes the next window
                            // afresh.
                            offsetLocal += blockSize;

                            allData = null;
                            currentPosition = 0;
                            break;
                        }
                    }
                }

                if (isFindItem)
                {
                    // Unmatched bytes extend the last difference run. A new run opens only when
                    // the list is empty or ends with a match, so two difference items never stand
                    // next to each other.
                    if (listOfDiffItems.Count == 0 || (listOfDiffItems.Count != 0 && listOfDiffItems[listOfDiffItems.Count - 1].TypeBlock != TypeBlock.BlockWithDifference))
                    {
                        DiffBlock localDiff = new DiffBlock()
                        {
                            Offset = offsetLocal
                        };

                        listOfDiffItems.Add(new DiffItem(listOfDiffItems.Count, localDiff, null, TypeBlock.BlockWithDifference));
                    }

                    offsetLocal++;

                    if (offsetLocal + blockSize <= fileLength)
                    {
                        // The buffer holds 2 * blockSize bytes starting one byte before the new
                        // offset, enough for blockSize rolls before it must be read again.
                        if (allData == null || currentPosition > blockSize - 1)
                        {
                            allData = ReadBlock(fileStream, offsetLocal);
                            currentPosition = 0;
                        }

                        // Example with blockSize 4: offsetLocal moves from 10 to 11 and the buffer
                        // starts at byte 10. At currentPosition 0 the outgoing byte is byte 10 and
                        // the incoming byte is byte 14, so the hash now covers bytes 11 to 14.
                        byte oldbyte = allData[currentPosition];
                        byte newbyte = allData[currentPosition + blockSize];
                        currentPosition++;

                        hashCode = adler32.RollHash(hashCode, oldbyte, newbyte, blockSize);
                        condition = true;
                    }
                    else if (listOfDiffItems.Count != 0 && listOfDiffItems[listOfDiffItems.Count - 1].TypeBlock == TypeBlock.BlockWithDifference)
                    {
                        // No full window fits any more, so the open difference run is stretched to
                        // the end of the stream and the loop stops.
                        var diff = listOfDiffItems[listOfDiffItems.Count - 1];
                        diff.LocalDiff.Size = fileLength - diff.LocalDiff.Offset;
                    }
                }
            }
            while (condition);
        }

        private byte[] ReadBlock(Stream stream, long offsetLocal)
        {
            byte[] array = new byte[blockSize * 2];

            // Starting at offsetLocal - 1 puts the byte leaving the window at index 0 and the byte
            // entering it at index blockSize.
            stream.Seek(offsetLocal - 1, SeekOrigin.Begin);
            stream.Read(array, 0, array.Length);

            return array;
        }

        public List<DiffBlock> GetDiffMetaPatch(List<DiffItem> matrix)
        {
            List<DiffBlock> result = new List<DiffBlock>();

            DiffItem previous = null;
            foreach (DiffItem difItem in matrix)
            {
                // Only difference items produce entries here. Each is placed right after the
                // remote block matched just before it, or at 0 when it opens the list, and carries
                // no data.
                if (difItem.TypeBlock == TypeBlock.BlockWithDifference)
                {
                    // Example: a previous match at remote offset 12 with blockSize 4 gives offset
                    // 16. previous is always a match or null here, because AddDiffItem never
                    // places two difference items in a row.
                    long offset = previous == null ? 0 : previous.RemoteDiff.Offset + blockSize;
                    long size = difItem.LocalDiff.Size;

                    result.Add(new DiffBlock(offset, 
                                            size,
                                            null));
                }
                previous = difItem;
            }
            return result;
        }
        public List<DiffBlock> GetDiffDataPatch(List<DiffItem> listOfDiffItems, Stream stream)
        {
            List<DiffBlock> result = new List<DiffBlock>();

            foreach (DiffItem difItem in listOfDiffItems)
            {
                if (difItem.TypeBlock == TypeBlock.BlockWithData)
                {
                    // Reused blocks are described by remote offset and a length clipped against
                    // fileLength from the last GetDifferenceMatrix call.
                    long size = difItem.RemoteDiff.Offset + blockSize > fileLength ? fileLength - difItem.RemoteDiff.Offset : blockSize;
                    result.Add(new DiffBlock(difItem.RemoteDiff.Offset, size, null));
                }

                if (difItem.TypeBlock == TypeBlock.BlockWithDifference)
                {
                    var data = new byte[difItem.LocalDiff.Size];

                    stream.Seek(difItem.LocalDiff.Offset, SeekOrigin.Begin);
                    stream.Read(data, 0, data.Length);

                    // Offset and size of -1 with non-null Data mark literal bytes;
                    // ApplyDifferencePatch tells the two kinds of block apart by Data alone.
                    result.Add(new DiffBlock(-1, -1, data));
                }
            }

            return result;
        }
        public bool ApplyDifferencePatch(List<DiffBlock> diffData, Stream streamOfPrevVerions, Stream streamOfNewVersion)
        {
            try
            {
                foreach (DiffBlock difItem in diffData)
                {
                    // A block without Data is copied from the previous version, up to blockSize
                    // bytes from its Offset, or fewer if that stream ends first. Blocks are
                    // written in list order.
                    if (difItem.Data == null)
                    {
                        streamOfPrevVerions.Seek(difItem.Offset, SeekOrigin.Begin);

                        byte[] allData = new byte[difItem.Offset + blockSize > streamOfPrevVerions.Length ? streamOfPrevVerions.Length - difItem.Offset : blockSize];
                        streamOfPrevVerions.Read(allData, 0, allData.Length);
                        streamOfNewVersion.Write(allData, 0, allData.Length);
                    }
                    else
                    {
                        streamOfNewVersion.Write(difItem.Data, 0, difItem.Data.Length);
                    }
                }

                return true;
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Thread aborts skip the general handler, so they are neither logged nor turned
                // into false.
                throw;
            }
            catch (Exception ex)
            {
                NormeVio.Common.LogWriter.Instance.Write(ex.Message, LogType.Error);
                return false;
            }
        }

        public long BuildRemoteNewDataPatch(Stream localFileStream, List<DiffItem> diffItems, string tempFileAbsolutePath)
        {
            Stream tempFileStream = null;
            long tempFileLength = -1;
            try
            {
                // The method returns -1 for missing input, -2 for any failure while writing, and
                // otherwise the temporary file's length.
                if (diffItems == null || String.IsNullOrEmpty(tempFileAbsolutePath))
                {
                    return -1;
                }

                // Создать файл diff с новыми данными
                tempFileStream = System.IO.LongPath.File.Open(tempFileAbsolutePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);

                // Получить данные, отличающиеся от предыдущей версии, и скопировать в файл diff
                foreach (DiffItem diffItem in diffItems)
                {
                    // Only difference runs are copied, back to back in list order, so the file
                    // holds just the unmatched local bytes.
                    if (diffItem.TypeBlock == TypeBlock.BlockWithDifference && diffItem.LocalDiff != null && diffItem.LocalDiff.Size >= 0)
                    {
                        FileHelper.SetPositionOnStream(localFileStream, diffItem.LocalDiff.Offset);
                        FileHelper.CopyStream(localFileStream, tempFileStream, diffItem.LocalDiff.Size);
                    }
                }

                tempFileLength = tempFileStream.Length;

                return tempFileLength;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception)
            {
                return -2;
            }
            finally 
            {
                // Закрытие файла diff
                FileHelper.CloseStream(tempFileStream);
            }
        }

        /// <summary>
        /// Формирует API-инфо
        /// </summary>
        public RollingHashAPIInfo GenerateRollingHashAPIInfo(List<DiffItem> diffItems)
        {
            // Builds two comma-separated strings from the merged items. PatchRangesAsString lists
            // each reused remote range as an inclusive "start-end". PatchIntervalsAsString gives,
            // for each range, the count of new bytes before it ("0" when there are none), plus one
            // final size when new bytes follow the last range. Example: 5 new bytes, then separate
            // remote blocks 0-3 and 8-11, yield intervals "5,0" and ranges "0-3,8-11".
            // PatchResultSize sums the local sizes of all items. Null input returns null.
            StringBuilder _nonchangedDiffIntervals = new StringBuilder(); // строка с интервалами неизменившихся данных
            StringBuilder _diffBlockIntervals = new StringBuilder(); // строка с интервалами диффов
            if (diffItems == null)
            {
                return null;
            }
            var result = new RollingHashAPIInfo();

            bool writeInterval = true; // указывает, необходимо ли записать интервал
            int index = 0; // текущий индекс
            List<DiffItem> source = AgregateDiffItems(diffItems);
            while (index < source.Count)
            {
                DiffItem currentItem = source[index];

                // обрабатываем блоки с отличиями
                if ((currentItem.TypeBlock == TypeBlock.BlockWithDifference) && (currentItem.LocalDiff != null) && (writeInterval != false))
                {
                    // пишем данные
                    if (_nonchangedDiffIntervals.Length > 0)
                        _nonchangedDiffIntervals.Append(",");

                    _nonchangedDiffIntervals.Append(String.Format("{0}", currentItem.LocalDiff.Size));

                    IncrementParams(result, ref writeInterval, ref index, currentItem);
                }
                // обрабатываем диффы
                else if ((currentItem.TypeBlock == TypeBlock.BlockWithData) && (currentItem.RemoteDiff != null))
                {
                    var rdiff = currentItem.RemoteDiff;

                    if (_diffBlockIntervals.Length > 0)
                        _diffBlockIntervals.Append(",");

                    _diffBlockIntervals.Append(String.Format("{0}-{1}", rdiff.Offset, rdiff.Offset + rdiff.Size - 1));

                    // writeInterval is true here only when no difference run came right before
                    // this range, so "0" keeps the interval list aligned with the ranges.
                    if (writeInterval)
                    {
                        // пишем данные
                        if (_nonchangedDiffIntervals.Length > 0)
                            _nonchangedDiffIntervals.Append(",");

                        _nonchangedDiffIntervals.Append("0");
                        writeInterval = false;
                    }

                    IncrementParams(result, ref writeInterval, ref index, currentItem);
                }
            }

            // Интервалы и диапазоны, объединенные в строки
            result.PatchIntervalsAsString = _nonchangedDiffIntervals.ToString();
            result.PatchRangesAsString = _diffBlockIntervals.ToString();

            return result;
        }

        /// <summary>
        /// After a difference run writeInterval ends up false; after a range it always ends up
        /// true, whatever its value before.
        /// </summary>
        private static void IncrementParams(RollingHashAPIInfo result, ref bool writeInterval, ref int index, DiffItem item)
        {
            result.PatchResultSize += item.LocalDiff.Size;
            index++;
            writeInterval = !writeInterval;
        }

        private static List<DiffItem> AgregateDiffItems(List<DiffItem> source)
        {
            var result = new List<DiffItem>();

            // With two or more items, neighbours are merged in the list returned by
            // DiffItem.CloneManyItems; with fewer, a new list holding the same items is returned.
            if (source.Count > 1)
            {
                result = DiffItem.CloneManyItems(source);

                var previousItem = result[result.Count - 1];
                // Walking backwards lets RemoveAt(i) drop the earlier item without shifting any
                // index still to be visited. previousItem is the later neighbour and stays put
                // after a merge, so a whole chain folds into one item.
                for (int i = result.Count - 2; i >= 0; i--)
                {
                    var currentItem = result[i];

                    // Two matches merge only when both their remote and their local ranges are
                    // contiguous; for example, remote 0/4 and 4/4 with local 10/4 and 14/4 become
                    // remote 0/8 and local 10/8.
                    if (currentItem.TypeBlock == TypeBlock.BlockWithData 
                        && previousItem.TypeBlock == currentItem.TypeBlock
                        && currentItem.RemoteDiff != null
                        && previousItem.RemoteDiff != null
                        && (currentItem.RemoteDiff.Offset + currentItem.RemoteDiff.Size) == previousItem.RemoteDiff.Offset
                        && ((currentItem.LocalDiff == null && previousItem.LocalDiff == null) 
                            || (currentItem.LocalDiff != null && previousItem.LocalDiff != null && (currentItem.LocalDiff.Offset + currentItem.LocalDiff.Size) == previousItem.LocalDiff.Offset)))
                    {
                        previousItem.RemoteDiff.Size += currentItem.RemoteDiff.Size;
                        previousItem.RemoteDiff.Offset = currentItem.RemoteDiff.Offset;
                        if (previousItem.LocalDiff != null)
                        {
                            previousItem.LocalDiff.Size += currentItem.LocalDiff.Size;
                            previousItem.LocalDiff.Offset = currentItem.LocalDiff.Offset;
                        }
                        result.RemoveAt(i);
                        continue;
                    }
                    else
                    {
                        previousItem = currentItem;
                    }
                }
            }
            else
            {
                result = new List<DiffItem>(source);
            }
            return result;
        }

        /// <summary>
        /// Lists the remote ranges to fetch: every block in the remote hash list whose exact offset
        /// and size no match covers. Returns null when either input is null or the list is empty.
        /// </summary>
        public Range BuildRemoteRangeInfoOfDiffData(RollingHashDictionary rollingHashDictionary, List<DiffItem> diffItems, long sizeOfFile)
        {
            Range remoteRangeInfo = null;

            if (diffItems != null && rollingHashDictionary != null && diffItems.Count > 0)
            {
                List<RangeItem> allData = new List<RangeItem>();

                List<RollingHashItem> allItems = rollingHashDictionary.RollingHashItems;

                foreach (RollingHashItem rollingHashItem in allItems)
                {
                    long offset = -1;
                    long size = -1;
                    // Offset and size come from GetSizeAndOffset with the same constant that
                    // RestoreFile uses, so both methods walk the remote blocks identically.
                    RollingHashItem.GetSizeAndOffset(rollingHashItem, 262144, sizeOfFile, ref offset, ref size);

                    // Проверяем, совпадает ли данный данные с имеющейся удаленной версией (если да, то добавить в запрос)
                    DiffItem diffItem = diffItems.Find(c => c.RemoteDiff != null && c.RemoteDiff.Offset == offset && c.RemoteDiff.Size == size);
                    // A block is requested when no diff item's remote range equals it exactly, or
                    // when the item found is a difference. Ranges are inclusive, so offset 0 and
                    // size 100 give 0-99.
                    if (diffItem == null || diffItem.TypeBlock == TypeBlock.BlockWithDifference)
                    {
                        allData.Add(new RangeItem(offset, offset + size - 1));
                    }
                }

                remoteRangeInfo = new Range(allData);
            }

            return remoteRangeInfo;
        }

        /// <summary>
        /// Rebuilds the remote version into tempFile by walking the remote block list in order.
        /// Blocks with an exact match are read from prevFileStream at the matched local offset.
        /// Every other block takes the next size bytes of diffDataFileStream, which must therefore
        /// hold the ranges in the order BuildRemoteRangeInfoOfDiffData listed them.
        /// </summary>
        public bool RestoreFile(string tempFile, 
                                Stream prevFileStream, 
                                Stream diffDataFileStream,
                                RollingHashDictionary rollingHashDictionary, 
                                List<DiffItem> diffItems, 
                                long sizeOfFile)
        {
            Stream newFileStream = null;
            bool result = false;
            try
            {
                // CreateNew throws when tempFile already exists, and that is caught and reported
                // as false.
                newFileStream = new FileStream(tempFile, FileMode.CreateNew, FileAccess.ReadWrite);

                diffDataFileStream.Seek(0, SeekOrigin.Begin);
                prevFileStream.Seek(0, SeekOrigin.Begin);

                List<RollingHashItem> allItems = rollingHashDictionary.RollingHashItems;

                foreach (RollingHashItem rollingHashItem in allItems)
                {
                    long offset = -1;
                    long size = -1;
                    RollingHashItem.GetSizeAndOffset(rollingHashItem, 262144, sizeOfFile, ref offset, ref size);

                    DiffItem diffItem = diffItems.Find(c => c.RemoteDiff != null && c.RemoteDiff.Offset == offset && c.RemoteDiff.Size == size);
                    var allData = new byte[size];

                    if (diffItem == null || diffItem.TypeBlock == TypeBlock.BlockWithDifference)
                    {
                        diffDataFileStream.Read(allData, 0, allData.Length);
                        newFileStream.Write(allData, 0, allData.Length);
                    }

                    if (diffItem != null && diffItem.TypeBlock == TypeBlock.BlockWithData && diffItem.LocalDiff != null)
                    {
                        prevFileStream.Seek(diffItem.LocalDiff.Offset, SeekOrigin.Begin);
                        prevFileStream.Read(allData, 0, allData.Length);
                        newFileStream.Write(allData, 0, allData.Length);
                    }
                }

                newFileStream.Flush();

                // Success means the rebuilt length equals sizeOfFile; when the result is false,
                // the finally block deletes the temporary file.
                result = newFileStream.Length == sizeOfFile;
                return result;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                return result = false;
            }
            finally
            {
                FileHelper.CloseStream(newFileStream);
                if (!result)
                {
                    FileHelper.DeleteFile(tempFile);
                }
            }
        }
    }
}
