/*
 * Holds one sync record as a database row. The DataBase attributes mark the class as a table and
 * each field as a typed column. ID is the primary key, and DefaultValueOfRevisionID gives the
 * starting revision.
 */
using System;
using NormeVio.Common;

namespace NormeVio.DomainModel.Models
{
    [DataBase(DataBaseAttributeType.Table)]
    public class SyncInfo
    {
        /// <summary>
        /// ID is the field that carries the PRIMARY KEY column attribute.
        /// </summary>
        [DataBase(DataBaseAttributeType.Column, "PRIMARY KEY")]
        [DataBase(DataBaseAttributeType.DataType)]
        public Int64 ID;

        [DataBase(DataBaseAttributeType.DataType)]
        public DateTime CreationDate;

        [DataBase(DataBaseAttributeType.DataType)]
        public String AbsoluteSyncPath;

        [DataBase(DataBaseAttributeType.DataType)]
        public String UserFirstName;

        [DataBase(DataBaseAttributeType.DataType)]
        public String UserMiddleName;

        [DataBase(DataBaseAttributeType.DataType)]
        public String UserLastName;

        [DataBase(DataBaseAttributeType.DataType)]
        public String UserUUID;
            
        [DataBase(DataBaseAttributeType.DataType)]
        public String RootFolderObjectUUID;
        
        [DataBase(DataBaseAttributeType.DataType)]
        public bool IsFlushed;

        /// <summary>
        /// New instances start at DefaultValueOfRevisionID, which is -1, until a revision is
        /// assigned.
        /// </summary>
        [DataBase(DataBaseAttributeType.DataType)]
        public Int64 RevisionID = DefaultValueOfRevisionID;
            
        [DataBase(DataBaseAttributeType.DataType)]
        public String RemoteRootID;


        /// <summary>
        /// на какой конфигурации(базе) залогинился пользователь
        /// </summary>
        [DataBase(DataBaseAttributeType.DataType)]
        public String Domain;

        /// <summary>
        /// по данной области синхронизации работает настоящая PC (например: R&amp;D-110; stable-17.100)
        /// </summary>
        [DataBase(DataBaseAttributeType.DataType)]
        public Boolean IsPersonalCabinet;

        /// <summary>
        /// A constant with no DataBase attribute, so it is not mapped as a column.
        /// </summary>
        public const Int64 DefaultValueOfRevisionID = -1;
    }
}
