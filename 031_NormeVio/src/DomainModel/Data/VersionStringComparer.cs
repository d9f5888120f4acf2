using System;
using System.Collections.Generic;

namespace NormeVio.DomainModel.Data
{
    /// <summary>
    /// Orders strings by ordinal-free culture comparison, optionally reversed; equal strings stay 0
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
            // String.Compare uses the current culture, so "1.10" vs "1.9" compares by characters,
            // not numerically.
            int compareResult = String.Compare(x, y);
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
