/*
 * Indexes rolling-hash items by Adler-32 checksum and then by MD5 string, so a caller can test the
 * weak checksum first and fetch an item only when the MD5 also matches.
 */
using System.Collections.Generic;

namespace NormeVio.DomainModel.Logic.Common
{
    public class RollingHashDictionary
    {        
        public RollingHashDictionary(List<RollingHashItem> hashItems)
        {
            // The list is kept by reference, so later changes to it show up in RollingHashItems
            // but not in the index built below.
            this.items = hashItems;
            foreach (var item in hashItems)
            {
                if (!this.dictionaryOfHashes.ContainsKey(item.Adler32))
                {
                    this.dictionaryOfHashes[item.Adler32] = new Dictionary<string, RollingHashItem>();
                }

                // Of items with equal Adler32 and MD5, only the last stays indexed, while all of
                // them stay in the list.
                this.dictionaryOfHashes[item.Adler32][item.MD5] = item;
            }
        }
        List<RollingHashItem> items;
        /// <summary>
        /// Returns copy of hash items
        /// </summary>
        public List<RollingHashItem> RollingHashItems
        {
            get
            {
                List<RollingHashItem> copyOfItems = new List<RollingHashItem>(this.items);
                return copyOfItems;
            }
        }

        /// <summary>
        /// Checks the Adler-32 level only; a true result does not mean any MD5 under it matches.
        /// </summary>
        public bool IsContainsItem(uint adler32)
        {
            return this.dictionaryOfHashes != null && this.dictionaryOfHashes.ContainsKey(adler32);
        }

        public bool IsContainsItem(uint adler32, string md5)
        {
            return this.dictionaryOfHashes != null
                && this.dictionaryOfHashes.ContainsKey(adler32)
                && this.dictionaryOfHashes[adler32] != null
                && this.dictionaryOfHashes[adler32].ContainsKey(md5);
        }


        /// <summary>
        /// Returns null when either the checksum key or the MD5 key is missing.
        /// </summary>
        public RollingHashItem GetItem(uint adler32, string md5)
        {
            if (this.IsContainsItem(adler32, md5))
            {
                return this.dictionaryOfHashes[adler32][md5];
            }

            return null;
        }

        /// <summary>
        /// This is dictionary where key - checksum adler32, 
        /// value - dictionary, where key -  MD5, value - hashItem
        /// </summary>
        private Dictionary<uint, Dictionary<string, RollingHashItem>> dictionaryOfHashes = new Dictionary<uint, Dictionary<string, RollingHashItem>>();
    }
}
