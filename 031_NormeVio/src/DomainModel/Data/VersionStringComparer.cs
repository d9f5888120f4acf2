using System;
using System.Collections.Generic;

namespace NormeVio.DomainModel.Data
{
    /// <summary>
    /// Orders version strings by their numeric parts, optionally reversed; equal versions stay 0
    /// in both directions.
    /// </summary>
    public class VersionStringComparer : IComparer<string>
    {
        public VersionStringComparer(bool desc)
        {
            OrderByDesc = desc;
        }
        public int Compare(string x, string y)
        {
            int compareResult = LastSyncRepository.CompareVersions(x, y);
            if (compareResult > 0)
            {
                return OrderByDesc ? -1 : 1;
            }
            if (compareResult < 0)
            {
                return OrderByDesc ? 1 : -1;
            }
            return 0;
        }
        public bool OrderByDesc { get; set; }
    }
}
