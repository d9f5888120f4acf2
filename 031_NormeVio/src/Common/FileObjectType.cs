using System;

namespace NormeVio.Common
{
    /// <summary>
    /// Row of the FileObjectTypes table: the meaning of FileSystemObjectMetaData.FileObjectTypeID
    /// (0 folder, 1 file).
    /// </summary>
    [DataBase(DataBaseAttributeType.Table)]
    public class FileObjectType
    {
        [DataBase(DataBaseAttributeType.Column, "PRIMARY KEY")]
        [DataBase(DataBaseAttributeType.DataType)]
        public Int64 ID;

        [DataBase(DataBaseAttributeType.DataType)]
        public string Description;
    }
}
