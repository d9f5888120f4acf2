/*
 * Holds one block's ID with its Adler-32 checksum and MD5 string, and maps a block ID to that
 * block's byte range within a file.
 */
using System;
using System.Security.Cryptography;

namespace NormeVio.DomainModel.Logic.Common
{
    public class RollingHashItem
    {
        #region Fields
        public long ID = -1;
        public uint Adler32;
        public String MD5;
        #endregion

        #region Constructors
        public RollingHashItem()
        {
            
        }
        public RollingHashItem(long id, byte[] adler32, string md5)
        {
            this.ID = id;
            // Reads the first four bytes in the machine's byte order; an array shorter than four
            // bytes throws.
            this.Adler32 = BitConverter.ToUInt32(adler32, 0);            
            this.MD5 = md5;
        }
        #endregion
        public RollingHashItem(long id, uint adler32Int, string md5)
        {
            this.ID = id;
            this.Adler32 = adler32Int;
            this.MD5 = md5;
        }

        #region Methods
        /// <summary>
        /// Calculates size and offset for merge
        /// </summary>
        /// <param name="indexedRollingHashItem"></param>
        /// <param name="sizeOfBlock"></param>
        /// <param name="sizeOfFile"></param>
        /// <param name="Offset"></param>
        /// <param name="Size"></param>
        public static void GetSizeAndOffset(RollingHashItem indexedRollingHashItem, long sizeOfBlock, long sizeOfFile,
            ref long Offset, ref long Size)
        {
            Offset = -1;
            Size = -1;

            // If it is last block       
            long countOfBlock = sizeOfFile / sizeOfBlock;
            long sizeOfTheLastBlock = sizeOfFile % sizeOfBlock;
            // Example: a 10-byte file in 4-byte blocks gives countOfBlock 2 and a last size of 2.
            // ID 1 yields offset 4 and size 4, ID 2 yields offset 8 and size 2, and ID 3 or -1
            // leaves both at -1. An 8-byte file gives ID 2 offset 8 and size 0. A zero sizeOfBlock
            // throws on the division above.
            if(indexedRollingHashItem.ID == -1 || indexedRollingHashItem.ID > countOfBlock)
            {
                return;
            }

            Offset = indexedRollingHashItem.ID * sizeOfBlock;
            Size = (indexedRollingHashItem.ID == countOfBlock ? sizeOfTheLastBlock : sizeOfBlock);
        }

        public override string ToString()
        {
            return string.Format("{0}|{1}_{2}", ID, this.Adler32.ToString(), this.MD5);
        }        
        #endregion
    }
}
