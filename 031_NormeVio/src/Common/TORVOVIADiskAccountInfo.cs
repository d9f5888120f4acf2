using System;

namespace NormeVio.Common
{
    /// <summary>
    /// One account of the disk: who it is, where it syncs and how much of its quota is used.
    /// TORVOVIADiskAccountID() is the key of the account in every dictionary of the client.
    /// </summary>
    public class TORVOVIADiskAccountInfo
    {
        public string UUID;
        public string SID;
        public string Domain;
        public string SyncPath;
        public string FirstName;
        public string LastName;
        public string MiddleName;
        public string NameLink;
        public long MaxQuotaSize;
        public long UsedSpaceSize;
        public bool IsPaused;
        public bool IsPersonalCabinet;
        public bool NotUsed;

        /// <summary>
        /// Set when the server refuses a change for lack of space, and recomputed by SetQuota.
        /// </summary>
        public bool IsQuotaExceeded;

        public TORVOVIADiskAccountInfo()
        {
        }

        public TORVOVIADiskAccountInfo(string uuid, string sid, string domain, string lastName, string firstName, string middleName, bool isPersonalCabinet)
        {
            UUID = uuid;
            SID = sid;
            Domain = domain;
            LastName = lastName;
            FirstName = firstName;
            MiddleName = middleName;
            IsPersonalCabinet = isPersonalCabinet;
        }

        /// <summary>
        /// "uuid@domain@0" or, for a personal cabinet, "uuid@domain@1"; empty when the uuid or the
        /// domain is missing. The part before the first '@' is the uuid, which tells this ID from a
        /// launcher AccountID ("0000002a@domain").
        /// </summary>
        public static string GetTORVOVIADiskAccountID(string uuid, string domain, bool isPersonalCabinet)
        {
            if (string.IsNullOrEmpty(uuid) || string.IsNullOrEmpty(domain))
                return string.Empty;
            return string.Format("{0}@{1}@{2}", uuid, domain, isPersonalCabinet ? 1 : 0);
        }

        /// <summary>
        /// True when the text before the first '@' is a uuid.
        /// </summary>
        public static bool IsValidTORVOVIADiskAccountID(string id)
        {
            if (string.IsNullOrEmpty(id))
                return false;
            Guid uuid;
            return Guid.TryParse(id.Split('@')[0], out uuid);
        }

        /// <summary>
        /// "Last First Middle", leaving out the empty parts.
        /// </summary>
        public static string GetFullName(string firstName, string middleName, string lastName)
        {
            return string.Join(" ", Array.FindAll(new[] { lastName, firstName, middleName }, c => !string.IsNullOrEmpty(c)));
        }

        public string TORVOVIADiskAccountID()
        {
            return GetTORVOVIADiskAccountID(UUID, Domain, IsPersonalCabinet);
        }

        public string GetFullName()
        {
            return GetFullName(FirstName, MiddleName, LastName);
        }

        public bool FullNameIsValid()
        {
            return !string.IsNullOrEmpty(FirstName) || !string.IsNullOrEmpty(LastName);
        }

        /// <summary>
        /// The name shown for an account whose person name is not known yet.
        /// </summary>
        public string GetDomainUserString()
        {
            return string.Format("{0} ({1})", Domain, UUID);
        }

        public void MarkAsQuotaExceeded()
        {
            IsQuotaExceeded = true;
        }

        /// <summary>
        /// Stores the used and the whole space; returns true when either changed.
        /// </summary>
        public bool SetQuota(long currentSize, long maxSize)
        {
            bool changed = UsedSpaceSize != currentSize || MaxQuotaSize != maxSize;
            UsedSpaceSize = currentSize;
            MaxQuotaSize = maxSize;
            IsQuotaExceeded = maxSize > 0 && currentSize >= maxSize;
            return changed;
        }
    }
}
