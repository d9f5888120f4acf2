/*
 * Flattens a DiffItem into a database row: the item's ID, its block type, and the offset and size
 * of its local and remote sides. A side that is absent keeps -1 in both of its fields. The owning
 * file metadata ID is filled only by the two-argument constructor.
 */
using NormeVio.Common;
using NormeVio.DomainModel.Logic.Common;

namespace NormeVio.DomainModel.Models
{
    [DataBaseAttribute(DataBaseAttributeType.DataBaseTable)]
    public class StoredDiffItem
    {
        /// <summary>
        /// -1 marks a side that the DiffItem did not have, since a null LocalDiff or RemoteDiff
        /// leaves its pair of fields unchanged.
        /// </summary>
        public const int OffsetDefaultValue = -1;
        public const int SizeDefaultValue = -1;

        [DataBaseAttribute(DataBaseAttributeType.DataBaseField)]
        [DataBaseAttribute(DataBaseAttributeType.DataBaseFieldPrimaryKey, "PRIMARY KEY")]
        public long ID;

        [DataBaseAttribute(DataBaseAttributeType.DataBaseField)]
        public long DiffItemID;

        [DataBaseAttribute(DataBaseAttributeType.DataBaseField)]
        public long FileMetaDataID;

        [DataBaseAttribute(DataBaseAttributeType.DataBaseField)]
        public long TypeBlockID;

        [DataBaseAttribute(DataBaseAttributeType.DataBaseField)]
        public long LocalOffset = OffsetDefaultValue;

        [DataBaseAttribute(DataBaseAttributeType.DataBaseField)]
        public long LocalSize = SizeDefaultValue;

        [DataBaseAttribute(DataBaseAttributeType.DataBaseField)]
        public long RemoteOffset = OffsetDefaultValue;

        [DataBaseAttribute(DataBaseAttributeType.DataBaseField)]
        public long RemoteSize = SizeDefaultValue;


        public StoredDiffItem()
        {

        } 

        /// <summary>
        /// Assumes diffItem is not null; only its two sides are checked for null.
        /// </summary>
        public StoredDiffItem(DiffItem diffItem)
        {
            if (diffItem.LocalDiff != null)
            {
                LocalOffset = diffItem.LocalDiff.Offset;
                LocalSize = diffItem.LocalDiff.Size;
            }

            if (diffItem.RemoteDiff != null)
            {
                RemoteOffset = diffItem.RemoteDiff.Offset;
                RemoteSize = diffItem.RemoteDiff.Size;
            }

            DiffItemID = diffItem.ID;
            // The block type enum is cast to int and stored widened to long.
            TypeBlockID = (int) diffItem.TypeBlock;
        }

        /// <summary>
        /// Runs the single-argument constructor first and then sets FileMetaDataID. With only that
        /// constructor the field stays 0.
        /// </summary>
        public StoredDiffItem(DiffItem diffItem, long fileMetaDataID)
            : this(diffItem)
        {
            FileMetaDataID = fileMetaDataID;
        }
    }    

}
