/*
 * A database-mapped record of a synced file-system object: it copies another object's metadata,
 * can add a sync date and status, and keeps the status in the numeric SyncStatusID column.
 */
using NormeVio.Common;
using System;
namespace NormeVio.DomainModel.Models
{
	/// <summary>
	/// Класс описывающий объекты, для хранения в БД
	/// </summary>
	[DataBaseAttribute(DataBaseAttributeType.TableName)]
	public class LastSyncObject : FileSystemObjectMetaData
	{
		[DataBaseAttribute(DataBaseAttributeType.PropertyName)]
		[DataBaseAttribute(DataBaseAttributeType.PrimaryKey, "PRIMARY KEY")]
		public long ID;

		[DataBaseAttribute(DataBaseAttributeType.PropertyName)]
		public long SyncStatusID;

		public LastSyncObject()
		{
		}

		public LastSyncObject(FileSystemObjectMetaData another) : base(another)
		{
		}

		public LastSyncObject(FileSystemObjectMetaData another, DateTime syncDate) : base(another)
		{
			SynchonizationDate = syncDate;
		}

		public LastSyncObject(FileSystemObjectMetaData another, DateTime syncDate, LSRNodeSyncStatus status)
			: base(another)
		{
			SynchonizationDate = syncDate;
			SyncStatus = status;
		}

		/// <summary>
		/// The status lives only in SyncStatusID: the setter casts the enum to int, and the getter
		/// casts the long back to LSRNodeSyncStatus.
		/// </summary>
		public LSRNodeSyncStatus SyncStatus
		{
			get { return (LSRNodeSyncStatus)SyncStatusID; }
			set { SyncStatusID = (int)value; }
		}
	}
}
