/*
 * Describes one synchronized file or folder as a database row: paths relative to the sync root,
 * type, size, dates, hashes, server identifiers and access rights. The constructors build it from
 * a long-path or a System.IO file system entry, computing the relative path and its parent so that
 * NodeID and ParentNodeID can place the object in a tree. Static helpers derive and split relative
 * paths, filter objects through a path checker and pair the per-block hash lists into rolling hash
 * items. Equals combines a loose content check with an access-rights comparison delegated to
 * PermissionController.
 */
using System;
using System.Text;
using System.Collections.Generic;

using NormeVio.Common;
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Logic.Common;

using System.IO.LongPath;

namespace NormeVio.DomainModel.Models
{
    ///<summary>
    ///Свойства синхронизированного файла(папки)
    ///</summary>
    [DataBase(DataBaseAttributeType.Table)]
    public class FileSystemObjectMetaData : BaseTreeNode, ICloneable
    {
        //////////////////////////////PROPERTIES//////////////////////////////
        /// <summary>
        /// Идентификатор записи в БД
        /// </summary>
        [DataBaseAttribute(DataBaseAttributeType.FieldDataType, "PRIMARY KEY")]
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public long ID;

        /// <summary>
        /// Непустой родительский относительный путь-родительский каталог
        /// </summary>
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public string ParentRelativePath;

        /// <summary>
        /// Непустое имя файла/папки
        ///</summary>
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public string Name;

        /// <summary>
        /// Непустой относительный путь к файлу/папке (Начиная с папки Документов пользователя)
        ///</summary>
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public string RelativePath; ///<value>Путь</value>

		/// <summary>
		/// Идентификатор информации о синхронизации
		/// </summary>
		[DataBaseAttribute(DataBaseAttributeType.Field)]
		public long  SyncInfoID;
        /// <summary>
        /// Md5 контрольная сумма
        /// </summary>
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public string MD5 = "";

        /// <summary>
        /// Плнный Md5 диапазона в формате 1_RangeStart-RangeEnd_RangeMD5
        ///</summary>
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public string RangeMD5 = "";

		/// <summary>
		/// Дата создания  
		///</summary>        
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public  DateTime CreationDate = Constants.DEFAULT_DATETIME_VALUE;

		/// <summary>
		/// Дата последней модификации   
		///</summary>        
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public  DateTime ModifyDate = Constants.DEFAULT_DATETIME_VALUE;

		/// <summary>
		/// Размер   
		///</summary>        
        [DataBaseAttribute(DataBaseAttributeType.Field)]
		public long Size;            
        
		/// <summary>
		/// Идентификатор типа файл или папка   
		///</summary>        
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public  long FileObjectTypeID; ///<value>Тип файла (папка/файл)</value>

        /// <summary>
        /// Если true, то файл (папка) имеет атрибут Read-Only. Иначе, false.
        /// </summary>
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public bool ReadOnly;

		/// <summary>
		/// Адлер-32 хэши файла по фрагментам постоянного размера 
		///</summary>        
        public  List<uint> Adler32Hashes = new List<uint>();

	    /// <summary>
	    /// Md5 хэши файла по фрагментам постоянного размера 
	    ///</summary>        
        public  List<string> MD5Hashes = new List<string>();

        /// <summary>
        /// GUID файла полученный с сервера. 
        /// Null - до момента получения
        /// UUID="" - задан, когда при попытке создать "новый" файл было распознано, что в облаке есть идентичный файл, так что создавать файл не надо
        /// UUID=[указан GUID файла] - файл с файловой системы отправлен на облако
        /// </summary>
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public string FileUUID;

        /// <summary>
        /// GUID объекта в агенте
        /// </summary>
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public string ObjectUUID;

        /// <summary>
        /// Размер блока
        /// </summary>
        public long BlockSize;

        /// <summary>
        /// Неформализованное представление имени файла 
        /// </summary>
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public string FormalizedFileName = "";

        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public DateTime SynchonizationDate = Constants.DEFAULT_DATETIME_VALUE;

        /// <summary>
        /// Стандартные права доступа для файлов и папок:
        /// 0 - полный доступ к файлу/папке;
        /// 1 - Только для чтения (для папок запрещено добавлять в себя файлы).
        /// </summary>
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public long AccessRightType = Constants.DEFAULT_RIGHTS_VALUE;

        /// <summary>
        /// Является ли файл общим. По умолчанию - не является.
        /// </summary>
        [DataBaseAttribute(DataBaseAttributeType.Field)]
        public bool IsShared = false;

        //////////////////////////////CONSTRUCTORS/////////////////////////////

        public FileSystemObjectMetaData()
        { }

        /// <summary>
        /// Long-path variant: the relative path is the full name with the canonical root text
        /// removed and forward slashes turned into backslashes, and folders always end in a
        /// backslash. With a canonical root of C:\Sync\, the folder C:\Sync\Docs gives Docs\ and an
        /// empty parent path.
        /// </summary>
        public FileSystemObjectMetaData(FileSystemInfo fileSystemInfo, string rootFolder, string md5Hash)
        {
            RelativePath = fileSystemInfo.FullName.Replace(FileHelper.GetCanonicalPathFromPathString(rootFolder), "").Replace('/', '\\');
            // The relative path must not be empty here, because its last character is read.
            if (fileSystemInfo.isFolder && RelativePath[RelativePath.Length - 1] != '\\')
                RelativePath += @"\";

            Name = fileSystemInfo.Name;
            FileObjectType = fileSystemInfo.isFolder ? FileSystemObjectType.Folder : FileSystemObjectType.File;

            MD5 = md5Hash;

            ParentRelativePath = GetParentRelativePath(RelativePath, Name, fileSystemInfo.isFolder ? FileSystemObjectType.Folder : FileSystemObjectType.File);

            // Dates are stored in UTC, as in the System.IO constructor, which reads the UTC times
            // directly.
            CreationDate = fileSystemInfo.createDate.ToUniversalTime();
            ModifyDate = fileSystemInfo.modifyDate.ToUniversalTime();

            Size = (long)fileSystemInfo.Length;

            // A read-only entry gets rights value 1, which the AccessRightType field notes
            // describe as read-only; any other entry gets the default rights.
            AccessRightType = fileSystemInfo.isReadOnly ? 1L : Constants.DEFAULT_RIGHTS_VALUE;
        }

        /// <summary>
        /// System.IO variant: builds the parent path first and derives the relative path from it,
        /// the reverse of the long-path constructor.
        /// </summary>
        public FileSystemObjectMetaData(System.IO.FileSystemInfo fileSystemInfo, string rootFolder, string md5Hash)
        {
            CreationDate = fileSystemInfo.CreationTimeUtc;
            ModifyDate = fileSystemInfo.LastWriteTimeUtc;

            AccessRightType = (fileSystemInfo.Attributes & System.IO.FileAttributes.ReadOnly) != 0 ? 1L : Constants.DEFAULT_RIGHTS_VALUE;

            Name = fileSystemInfo.Name;
            // Stores 0 for a directory and 1 for anything else, and the checks below rely on this
            // numbering.
            FileObjectTypeID = (fileSystemInfo.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory ? 0 : 1;

            var fullPath = fileSystemInfo.FullName; //Абсолютный путь
            // A trailing backslash on a directory is trimmed, because otherwise
            // Directory.GetParent would return the directory itself instead of its parent.
            if (FileObjectTypeID == 0
                && fullPath[fullPath.Length - 1] == '\\')
                fullPath = fileSystemInfo.FullName.Remove(fileSystemInfo.FullName.Length - 1);

            var correctdParentPath = FileHelper.GetCanonicalPathFromPathString(System.IO.Directory.GetParent(fullPath).FullName);
            // rootFolder is matched as given, without canonicalizing it, and a parent that does
            // not start with it keeps its absolute canonical form. If the canonical parent is
            // C:\Sync\Docs and rootFolder is C:\Sync, the result is \Docs.
            int startPos = correctdParentPath.IndexOf(rootFolder);
            if (startPos == 0)
                ParentRelativePath = correctdParentPath.Substring(rootFolder.Length, correctdParentPath.Length - rootFolder.Length);
            else
                ParentRelativePath = correctdParentPath;

            RelativePath = GetRelativePath(ParentRelativePath, Name, FileObjectType);

            // Only files reported as FileInfo get a length; directories get 0.
            Size = FileObjectTypeID == 1
                   && fileSystemInfo is System.IO.FileInfo ? (fileSystemInfo as System.IO.FileInfo).Length : 0;

            this.MD5 = md5Hash;
        }

        /// <summary>
        /// Returns a new list of the objects whose RelativePath the checker allows, in their
        /// original order; a null input yields an empty list.
        /// </summary>
        public static List<FileSystemObjectMetaData> FilterFileSystemObjectsByBlackList(string syncPath, FilePathChecker filePathChecker, List<FileSystemObjectMetaData> fileSystemObjects)
        {
            List<FileSystemObjectMetaData> resList = new List<FileSystemObjectMetaData>();
            if (fileSystemObjects != null)
                foreach (var metaData in fileSystemObjects)
                    if (filePathChecker.RelativePathIsAllowed(metaData.RelativePath))
                        resList.Add(metaData);
            return resList;
        }

        /// <summary>
        /// Copies the descriptive fields, but ID, SyncInfoID, BlockSize and the hash lists keep
        /// their defaults, whereas Clone does copy ID and SyncInfoID.
        /// </summary>
        public FileSystemObjectMetaData(FileSystemObjectMetaData another)
        {
            CreationDate = another.CreationDate;
            ModifyDate = another.ModifyDate;
            Name = another.Name;
            ParentRelativePath = another.ParentRelativePath;
            RelativePath = another.RelativePath;
            Size = another.Size;
            ReadOnly = another.ReadOnly;
            FileObjectTypeID = another.FileObjectTypeID;
            MD5 = another.MD5;
            RangeMD5 = another.RangeMD5;
            FileUUID = another.FileUUID;
            ObjectUUID = another.ObjectUUID;
            FormalizedFileName = another.FormalizedFileName;
            SynchonizationDate = another.SynchonizationDate;
            AccessRightType = another.AccessRightType;
            IsShared = another.IsShared;
        }

        public static string GetRelativePath(string parentRelativePath, string currentName, FileSystemObjectType fileObjectType)
        {
            // Appends a backslash to a folder name that lacks one: (Docs\, Sub, Folder) gives
            // Docs\Sub\ and (Docs\, a.txt, File) gives Docs\a.txt. currentName must not be empty,
            // since its last character is read.
            return parentRelativePath + ((fileObjectType == FileSystemObjectType.Folder && currentName[currentName.Length - 1] != '\\') ? currentName + '\\' : currentName);
        }

        public static string GetParentRelativePath(string relativePath, string currentName, FileSystemObjectType type)
        {
            // Cuts the path at the last occurrence of the name, with a trailing backslash added
            // for anything but a file, so Docs\Sub\ with folder Sub gives Docs\; if the name is
            // not found, the whole path comes back unchanged.
            string stringToReplace = type == FileSystemObjectType.File ? currentName : currentName + '\\';
            int index = relativePath.LastIndexOf(stringToReplace);
            return index >= 0 ? relativePath.Substring(0, index) : relativePath;
        }

        public static string GetParentRelativePath(string relativePath)
        {
            string path = "";
            // Empty segments are dropped, so leading, trailing and doubled backslashes do not
            // count: \Docs\Sub\a.txt has three parts and yields Docs\Sub\, while a single segment
            // yields an empty string.
            string[] fixedSplittedRelativePath = relativePath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (fixedSplittedRelativePath != null && fixedSplittedRelativePath.Length > 1)
            {
                string[] splittedParentPath = new string[fixedSplittedRelativePath.Length - 1];
                System.Array.Copy(fixedSplittedRelativePath, 0, splittedParentPath, 0, splittedParentPath.Length);
                path = string.Join('\\'.ToString(), splittedParentPath) + '\\';
            }
            return path;
        }

        public FileSystemObjectType FileObjectType
        {
            set { FileObjectTypeID = (long)value; }
            get { return (FileSystemObjectType)FileObjectTypeID; }
        }

        public bool IsContainsRollingHashes
        {
            get
            {
                // Both lists must be non-empty and of equal length, because GetRollingHashItems
                // pairs them by index.
                return (Adler32Hashes != null) && (Adler32Hashes.Count > 0) && (MD5Hashes != null) && (MD5Hashes.Count > 0) &&
                       (MD5Hashes.Count == Adler32Hashes.Count);
            }
        }

        public static List<RollingHashItem> GetRollingHashItems(FileSystemObjectMetaData metaData)
        {
            List<RollingHashItem> rollingHashItems = null;
            // Returns null rather than an empty list when the object has no usable hash pairs.
            if (metaData.IsContainsRollingHashes)
            {
                rollingHashItems = new List<RollingHashItem>();
                for (int i = 0; i < metaData.Adler32Hashes.Count; i++)
                    rollingHashItems.Add(new RollingHashItem(i, metaData.Adler32Hashes[i], metaData.MD5Hashes[i]));
            }
            return rollingHashItems;
        }

        /// <summary>
        /// Tree identity comes from the paths: a node's parent is the node whose RelativePath
        /// equals this object's ParentRelativePath.
        /// </summary>
        public override string NodeID { get { return this.RelativePath; } }
        public override string ParentNodeID { get { return this.ParentRelativePath; } }
        public override object Data { get { return this; } }

        public bool EqualsByMetaInfo(object obj)
        {
            // The as cast passes null when obj is not metadata; the comparison itself is left to
            // PermissionController.
            return NormeVio.DomainModel.Logic.PermissionController.AccessRightEquals(this, (obj as FileSystemObjectMetaData)); 
        }

        public bool EqualsByContent(object obj, bool strictCompare)
        {
            var metaData2 = obj as FileSystemObjectMetaData;
            if (metaData2 == null)
                return false;
            // Name, relative path and type must match first, and after that any folder counts as
            // equal.
            if (metaData2.Name == Name &&
                metaData2.RelativePath == RelativePath &&
                metaData2.FileObjectTypeID == FileObjectTypeID)
            {
                // A file matches if any one of these holds: in non-strict mode, equal sizes other
                // than -1 and modify dates less than a second apart; equal non-empty MD5 with
                // equal size; or equal non-empty RangeMD5 with equal size. For example, two
                // 10-byte files modified 0.4 s apart match without any hash unless strictCompare
                // is true.
                if ((FileObjectType == FileSystemObjectType.File) && (!strictCompare && 
                    (metaData2.Size == Size) && (Size != -1) && (Math.Abs((metaData2.ModifyDate - ModifyDate).TotalSeconds) < 1) ||
                    ((metaData2.MD5 == MD5) && !String.IsNullOrEmpty(MD5) && metaData2.Size == Size) ||
                    ((metaData2.RangeMD5 == RangeMD5) && !String.IsNullOrEmpty(RangeMD5) && metaData2.Size == Size)) ||
                    (FileObjectType == FileSystemObjectType.Folder))
                {
                    return true;
                }
            }
            return false;
        }

        public string GetNameWithoutExtension()
        {
            return GetNameWithoutExtension(Name);
        }

        public static string GetNameWithoutExtension(string name)
        {
            // Cuts at the first dot, so archive.tar.gz gives archive and .profile gives an empty
            // string.
            if (name.IndexOf('.') != -1)
                return name.Substring(0, name.IndexOf('.'));
            else
                return name;
        }

        public override bool Equals(object obj)
        {
            // проверка не должна быть строгой: если информация на клиенте об объекте устарела и файл был изменен с сервера
            // то имеем возможность подтянуть информацию об объекте с сервера
            // иначе на клиенте получим конфликты, так как информация об объекте на клиенте и сервере не будет соответствовать
            return EqualsByContent(obj,false) && EqualsByMetaInfo(obj);
        }

        public static string FormatFullMD5Range(long size, string md5)
        {
            // Builds an inclusive byte range: size 100 gives 0-99_ followed by the hash, and an
            // empty file gives 0-0_ instead of 0--1_.
            if (size == 0)
                return string.Format("0-0_{0}", md5);
            else
                return string.Format("0-{0}_{1}", size - 1, md5);
        }

        /// <summary>
        /// Реальные права юзера на файл
        /// </summary>
        public AccessRightType RealRightType { get { return (AccessRightType)AccessRightType; } }
        /// <summary>
        /// Эффективные права юзера на файл, "корригируемые" правами родительских папок
        /// </summary>
        public AccessRightType EffectiveRightsType { get { return PermissionController.GetEffectiveRights(this); } }

        public bool IsFormalizedFile
        {
            get { return !string.IsNullOrEmpty(FormalizedFileName); }
        }

        public override int GetHashCode()
        {
            // XORs the hashes of the path, type, name, size, modify date, both MD5 values and the
            // formalized name, counting null strings as 0.
            return (RelativePath == null ? 0 : RelativePath.GetHashCode()) ^ FileObjectTypeID.GetHashCode() ^
                    (Name == null ? 0 : Name.GetHashCode()) ^ Size.GetHashCode() ^ ModifyDate.GetHashCode() ^
                    (MD5 == null ? 0 : MD5.GetHashCode()) ^ (RangeMD5 == null ? 0 : RangeMD5.GetHashCode()) ^ 
                    (FormalizedFileName == null ? 0 : FormalizedFileName.GetHashCode());
        }

        #region ICloneable Members

        public object Clone()
        {
            // Copies every persisted field, ID and SyncInfoID included, but not BlockSize or the
            // hash lists, which start empty in the clone.
            return new FileSystemObjectMetaData
            {
                ID = ID,
                MD5 = MD5,
                RangeMD5 = RangeMD5,
                FileObjectTypeID = FileObjectTypeID,
                CreationDate = CreationDate,
                ModifyDate = ModifyDate,
                Name = Name,
                ParentRelativePath = ParentRelativePath,
                RelativePath = RelativePath,
                ReadOnly = ReadOnly,
                Size = Size,
                SyncInfoID = SyncInfoID,
                FileUUID = FileUUID,
                ObjectUUID = ObjectUUID,
                FormalizedFileName = FormalizedFileName,
                SynchonizationDate = SynchonizationDate,
                AccessRightType = AccessRightType,
                IsShared = IsShared
            };
        }
        #endregion

        public override string ToString()
        {
            // Produces text of the form [Name:value; ...] listing the persisted fields for
            // display.
            StringBuilder strBuilder = new StringBuilder();
            strBuilder.Append("[");
            strBuilder.Append(String.Format("ID:{0}; ", ID));
            strBuilder.Append(String.Format("Name:{0}; ", Name));
            strBuilder.Append(String.Format("RelativePath:{0}; ", RelativePath));
            strBuilder.Append(String.Format("ParentRelativePath:{0}; ", ParentRelativePath));            
            strBuilder.Append(String.Format("MD5:{0}; ", MD5));            
            strBuilder.Append(String.Format("RangeMD5:{0}; ", RangeMD5));                        
            strBuilder.Append(String.Format("FileObjectTypeID:{0}; ", FileObjectTypeID));            
            strBuilder.Append(String.Format("CreationDate:{0}; ", CreationDate.ToString()));            
            strBuilder.Append(String.Format("ModifyDate:{0}; ", ModifyDate.ToString()));            
            strBuilder.Append(String.Format("Size:{0}; ", Size));            
            strBuilder.Append(String.Format("SyncInfoID:{0}; ", SyncInfoID));            
            strBuilder.Append(String.Format("FileUUID:{0}; ", FileUUID));            
            strBuilder.Append(String.Format("ObjectUUID:{0}; ", ObjectUUID));            
            strBuilder.Append(String.Format("FormalizedFileName:{0}; ", FormalizedFileName));            
            strBuilder.Append(String.Format("SynchonizationDate:{0}; ", SynchonizationDate.ToString()));            
            strBuilder.Append(String.Format("AccessRightType:{0}; ", AccessRightType.ToString()));
            strBuilder.Append(String.Format("IsShared:{0}; ", IsShared.ToString()));            
            strBuilder.Append("]");
            return strBuilder.ToString();
        }
    }
}
