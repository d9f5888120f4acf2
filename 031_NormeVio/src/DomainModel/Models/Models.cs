/*
 * Defines the data models for file synchronisation. StatisticalInfoItem keeps a running count and
 * total seconds, so a duration can be estimated from the average. FileListItem and
 * ChunkedFileMetaData are records marked with DataBase attributes for table storage.
 * ChunkedFileMetaData links a partly transferred file to its stored chunk records through
 * LastSyncRepository. Loading takes the first matching row and appends its diff items, and
 * deleting removes the diff items, then the row, then the temporary file.
 */
namespace NormeVio.DomainModel.Models
{
	using System;
	using System.Collections.Generic;
	using NormeVio.Common;
	using NormeVio.DomainModel.Data;

	/// <summary>
	/// Accumulates samples for one statistic type: Count is the number of samples and TimeInSec is
	/// their summed duration.
	/// </summary>
	public class StatisticalInfoItem
	{
		public StatisticalInfoType Type;
		public int Count;
		public int TimeInSec;
		public StatisticalInfoItem(StatisticalInfoType type, int count, int timeInSec)
		{
			this.Type = type;
			this.Count = count;
			this.TimeInSec = timeInSec;
		}
		public void RegisterInfo(int count, int timeInSec)
		{
			long tmpCount = this.Count + count;
			long tmpTimeInSec = this.TimeInSec + timeInSec;
			// When either total is above int range, the state is reset to 1000 samples at the
			// truncated integer average, e.g. an average of 3000 s gives TimeInSec 3,000,000 and
			// Count 1000.
			if (tmpTimeInSec > int.MaxValue || tmpCount > int.MaxValue)
			{
				this.TimeInSec = (int)(tmpTimeInSec / tmpCount) * 1000;
				this.Count = 1000;
			}
			else
			{
				this.TimeInSec = (int)tmpTimeInSec;
				this.Count = (int)tmpCount;
			}
		}
		/// <summary>
		/// Registers a single sample of the given duration.
		/// </summary>
		public void RegisterInfo(int timeInSec)
		{
			this.RegisterInfo(count: 1, timeInSec: timeInSec);
		}
		/// <summary>
		/// Scales the average by count, e.g. 50 s over 10 samples with count 4 gives 20; with no
		/// samples the result is double.MaxValue times count.
		/// </summary>
		public double CalculateTimeInSec(int count)
		{
			return this.AverageValue * count;
		}
		public double AverageValue
		{
			get
			{
				// With no samples there is nothing to divide by, so the largest double is returned
				// instead.
				if (this.Count == 0)
				{
					return double.MaxValue;
				}
				return (double)this.TimeInSec / this.Count;
			}
		}
	}

	[DataBase(DataBaseAttributeType.Table)]
	public class FileListItem
	{
		/// <summary>
		/// Поле в котором храним индекс 
		/// </summary>
		[DataBase(DataBaseAttributeType.Data)]
		[DataBase(DataBaseAttributeType.Index, "PRIMARY KEY")]
		public long ID;
		//абсолютный путь файла
		[DataBase(DataBaseAttributeType.Data)]
		public string Path;
		[DataBase(DataBaseAttributeType.Data)]
		public bool IsAllowed;

	}


	/// <summary>
	/// Stored state of a resumable transfer. StoredDiffItems has no Data attribute, so it is filled
	/// separately from the diff item records.
	/// </summary>
	[DataBase(DataBaseAttributeType.Table)]
	public class ChunkedFileMetaData : FileSystemObjectMetaData
	{		
		/// <summary>
		/// Поле в котором храним индекс файла в базе
		/// </summary>
		[DataBase(DataBaseAttributeType.Data)]
		[DataBase(DataBaseAttributeType.Index, "PRIMARY KEY")]
		public long ID;
		/// <summary>
		/// Заливаем на сервер?
		/// </summary>
		[DataBase(DataBaseAttributeType.Data)]
		public bool IsFromLocalToRemote;
		/// <summary>
		/// URL файла на сервере
		/// </summary>
		[DataBase(DataBaseAttributeType.Data)]
		public string RemoteURL;
		/// <summary>
		/// Имя временного файла файла
		/// </summary>
		[DataBase(DataBaseAttributeType.Data)]
		public string TempFileName;
		/// <summary>
		/// Сколько байт загружено
		/// </summary>
		[DataBase(DataBaseAttributeType.Data)]
		public long SizeOfDownloadedBytes;
		/// <summary>
		/// Дата создания
		/// </summary>
		[DataBase(DataBaseAttributeType.Data)]
		public DateTime MetaDataCreateDate = new DateTime(2000, 1, 1).ToUniversalTime();
		/// <summary>
		/// Сохранённые куски этого файла
		/// </summary>
		public List<StoredDiffItem> StoredDiffItems = new List<StoredDiffItem>();
		/// <summary>
		/// Относительный путь к временному файлу для докачки
		/// </summary>
		[DataBase(DataBaseAttributeType.Data)]
		public string TempFileRelativePath;
		/// <summary>
		/// Для служебных операций с папками
		/// </summary>
		[DataBase(DataBaseAttributeType.Data)]
		public string AbsoluteSyncPath;
		public ChunkedFileMetaData() { }
		public ChunkedFileMetaData(System.IO.FileSystemInfo fileSystemInfo, string rootFolder, string MD5Hash) : base(fileSystemInfo, rootFolder, MD5Hash) { }
		public ChunkedFileMetaData(FileSystemObjectMetaData another) : base(another) { }

		/// <summary>
		/// Returns null if any argument is null or no row matches; otherwise the first row is
		/// returned with its diff items appended to StoredDiffItems.
		/// </summary>
		public static ChunkedFileMetaData GetPrevSyncMetaData(LastSyncRepository repository, string syncPath, string relativePath, bool IsFromLocalToRemote)
		{
			List<ChunkedFileMetaData> items = null;
			if (repository != null && syncPath != null && relativePath != null)
			{
				items = repository.GetChunkedFiles(syncPath, relativePath, IsFromLocalToRemote);
				if (items != null && items.Count > 0)
				{
					var result = items[0];
					List<StoredDiffItem> diffs = repository.GetDiffItemsByFileObjectMetaDataID(result.ID);
					if (diffs != null)
					{
						result.StoredDiffItems.AddRange(collection: diffs);
					}
					return result;
				}
			}
			return null;
		}

		public static bool Delete(LastSyncRepository repository, string syncPath, ChunkedFileMetaData chunkedFileMetaData)
		{
			bool result = false;
			// Only a positive ID is treated as a stored row; otherwise nothing is touched and
			// false is returned.
			if (repository != null && chunkedFileMetaData != null && chunkedFileMetaData.ID > 0)
			{
				// Diff items are deleted before the metadata row that their ID refers to.
				repository.DeleteDiffItemsByFileObjectMetaDataID(chunkedFileMetaData.ID);
				repository.DeleteChunkedFileMetaData(chunkedFileMetaData);
               
				if (!string.IsNullOrEmpty(chunkedFileMetaData.TempFileRelativePath)) 
				{
					// The relative temp path is resolved against syncPath; if no such file exists,
					// true is still returned.
					string fullPath = FileHelper.GetAbsolutePath(chunkedFileMetaData.TempFileRelativePath, syncPath);
					if (System.IO.LongPath.File.Exists(fullPath))
					{
                       System.IO.LongPath.File.Delete(fullPath, false);
					}
				}
				result = true;
			}
			return result;
		}
	}
	
}
