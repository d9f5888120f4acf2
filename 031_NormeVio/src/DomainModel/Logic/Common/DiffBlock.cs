/*
 * Describes one byte range of a diff as Offset and Size, with an optional Data buffer; Offset and
 * Size start at -1 until set, and DiffItem treats -1 as no range.
 */
using System;

namespace NormeVio.DomainModel.Logic.Common
{
    /// <summary>
    /// Represent block with diff
    /// </summary>
    public class DiffBlock : ICloneable
    {
        public DiffBlock()
        {            
        }

        public DiffBlock(long offset, long size, byte[] data=null)
        {
            this.Offset = offset;
            this.Size = size;
            this.Data = data;
        }

        #region ICloneable Members

        /// <summary>
        /// The copy carries Offset and Size only, so its Data is null.
        /// </summary>
        public object Clone()
        {
            DiffBlock diff = new DiffBlock(Offset, Size);
            return diff;
        }

        #endregion

        #region variables
        /// <summary>
        /// offset of block
        /// </summary>
        public long Offset = -1;
        /// <summary>
        /// size of block
        /// </summary>
        public long Size = -1;
        public byte[] Data;
        
        #endregion
    }
}
