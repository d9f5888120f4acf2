/*
 * Orders LastSyncObject items by their synchronization date.
 */
using System;
using System.Collections.Generic;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
    public class CompareBySyncDate : IComparer<LastSyncObject>
    {
        public CompareBySyncDate(bool desc)
        {
            OrderByDesc = desc;
        }
        
        #region IComparer<LastSyncObject> Members
        
        /// <summary>
        /// Compares y's date against x's, so with OrderByDesc false later dates sort first; setting
        /// OrderByDesc to true negates the result and puts earlier dates first.
        /// </summary>
        public int Compare(LastSyncObject x, LastSyncObject y)
        {
            int compareCount = y.SynchonizationDate.CompareTo(x.SynchonizationDate);
            return OrderByDesc ? -1 * compareCount : compareCount;
        }

        public bool OrderByDesc
        {
            get;
            set;
        }

        #endregion
    }
}
