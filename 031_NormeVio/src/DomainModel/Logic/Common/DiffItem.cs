/*
 * Pairs a local and a remote DiffBlock with an ID and a TypeBlock, and converts whole lists
 * between this form and StoredDiffItem for storage. Loading builds each item through the
 * StoredDiffItem constructor. Saving hands each item and one file metadata ID to StoredDiffItem.
 * CloneManyItems deep-copies a list through Clone.
 */
using System;
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Logic.Common;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic.Common
{
    public class DiffItem : ICloneable
    {
        public DiffItem()
        {
        }

        public DiffItem(StoredDiffItem storedDiffItem)
        {
            this.ID = (int)storedDiffItem.DiffItemID;
            this.TypeBlock = (TypeBlock)(int)storedDiffItem.TypeBlockID;
            // A -1 in either value marks that side as absent, so it stays null; an item can
            // therefore carry a local range, a remote range, both or neither.
            if (storedDiffItem.LocalOffset != -1 && storedDiffItem.LocalSize != -1)
            {
                // The stored values are taken as long, so the full range is kept.
                this.LocalDiff = new DiffBlock((long)storedDiffItem.LocalOffset, (long)storedDiffItem.LocalSize);
            }

            if (storedDiffItem.RemoteOffset != -1 && storedDiffItem.RemoteSize != -1)
            {
                this.RemoteDiff = new DiffBlock((long)storedDiffItem.RemoteOffset, (long)storedDiffItem.RemoteSize);
            }
        }
        
        public DiffItem(int id, DiffBlock localDiff, DiffBlock remoteDiff, TypeBlock typeBlock)
        {
            ID = id;
            LocalDiff = localDiff;
            RemoteDiff = remoteDiff;
            TypeBlock = typeBlock;
        }

        /// <summary>
        /// A null input gives an empty list, not null.
        /// </summary>
        public static List<DiffItem> Convert(List<StoredDiffItem> diffMatrixStoredInDB)
        {
            List<DiffItem> result = new List<DiffItem>();
            if (diffMatrixStoredInDB != null)
            {
                foreach (StoredDiffItem storedDiffItem in diffMatrixStoredInDB)
                {
                    result.Add(new DiffItem(storedDiffItem));
                }
            }

            return result;
        }

        public static List<StoredDiffItem> Convert(List<DiffItem> diffMatrix, long? fileMetaDataID)
        {
            List<StoredDiffItem> result = new List<StoredDiffItem>();
            if (diffMatrix != null)
            {
                foreach (DiffItem diffItem in diffMatrix)
                {
                    // A missing fileMetaDataID is stored as 0 for every item.
                    result.Add(new StoredDiffItem(diffItem, fileMetaDataID.HasValue ? fileMetaDataID.Value : 0));
                }
            }

            return result;
        }

        /// <summary>
        /// Unlike Convert, a null list gives null back; the new list holds fresh DiffItem objects,
        /// not the originals.
        /// </summary>
        public static List<DiffItem> CloneManyItems(List<DiffItem> items)
        {
            List<DiffItem> result = null;
            if (items != null)
            {
                result = new List<DiffItem>();
                foreach (DiffItem diff in items)
                {
                    result.Add((DiffItem)diff.Clone());
                }
            }

            return result;
        }

        #region ICloneable Members

        /// <summary>
        /// Each block is copied through DiffBlock.Clone, so the copy shares no block objects with
        /// this item but loses any block Data; a null side stays null.
        /// </summary>
        public object Clone()
        {
            DiffBlock localDiffBlockClone = (DiffBlock)(this.LocalDiff != null ? this.LocalDiff.Clone() : null);
            DiffBlock remoteDiffBlockClone = (DiffBlock)(this.RemoteDiff != null ? this.RemoteDiff.Clone() : null);

            DiffItem diffItem = new DiffItem(ID, localDiffBlockClone, remoteDiffBlockClone, TypeBlock);
            return diffItem;
        }

        #endregion

        #region variables
        public int ID;
        public DiffBlock LocalDiff;
        public DiffBlock RemoteDiff;
        public TypeBlock TypeBlock;       
        #endregion
    }
}
