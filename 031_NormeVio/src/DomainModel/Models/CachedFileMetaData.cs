/*
 * Adds a primary-key ID to file metadata so it can be stored as a database row. The first three
 * constructors leave the inherited fields to the base class or to default values. The last one
 * sets them directly.
 */
using System;
using System.IO.LongPath;
using NormeVio.Common;

namespace NormeVio.DomainModel.Models
{
    [DataBaseAttribute(DataBaseAttributeType.DataBaseTable)]
    public class CachedFileMetaData : FileSystemObjectMetaData
    {
        /// <summary>
        /// ID is the only member declared here; every constructor leaves it at zero.
        /// </summary>
        [DataBaseAttribute(DataBaseAttributeType.DataBaseField)]
        [DataBaseAttribute(DataBaseAttributeType.DataBaseFieldPrimaryKey, "PRIMARY KEY")]
        public long ID;

        public CachedFileMetaData()
        {

        }

        public CachedFileMetaData(FileSystemInfo fileSystemInfo, string rootFolder, string MD5Hash)
            : base(fileSystemInfo, rootFolder, MD5Hash)
        {
        }

        public CachedFileMetaData(FileSystemObjectMetaData another)
            : base(another)
        {
        }

        /// <summary>
        /// This constructor always marks the object as a file, and it leaves any other inherited
        /// fields at their defaults.
        /// </summary>
        public CachedFileMetaData(string name, string relativePath, long size, string MDhash, string rangeMD5, DateTime modifyDate)
        {
            Name = name;
            RelativePath = relativePath;
            Size = size;
            MD5 = MDhash;
            RangeMD5 = rangeMD5;
            ModifyDate = modifyDate;

            FileObjectType = FileSystemObjectType.File;
        }

    } 
}
