using System;

namespace NormeVio.Common
{
    /// <summary>
    /// Access rights of a file on the local disk, as UpdateAccessRights takes them.
    /// </summary>
    [Flags]
    public enum FileSystemRights
    {
        Read = 1,
        Write = 2
    }

    public static class Constants
    {
        /// <summary>
        /// A date that was never set.
        /// </summary>
        public static readonly DateTime DEFAULT_DATETIME_VALUE = DateTime.MinValue;

        /// <summary>
        /// Rights of an object with no read-only mark: read and write (AccessRightType.Read | Write).
        /// </summary>
        public const long DEFAULT_RIGHTS_VALUE = 3;

        /// <summary>
        /// A partly uploaded file older than this is uploaded again from the start.
        /// </summary>
        public static readonly TimeSpan CHUNKED_FILE_EXPIRATION_TIMESPAN = TimeSpan.FromDays(1);

        /// <summary>
        /// When set, shared documents count as read-only whatever rights the server gives.
        /// </summary>
        public const bool USE_SHAREDDOCS_AS_READONLY = false;
    }

    /// <summary>
    /// Codes given as the address of an error message shown to the user.
    /// </summary>
    public static class UserVisibleErrorCodes
    {
        /// <summary>
        /// An error of the local disk, which has no server address to show.
        /// </summary>
        public const string VisibleErrorCode_Local = "";
    }

    /// <summary>
    /// States reported to the public-link window through UpdatePublicLinkStatus.
    /// </summary>
    public static class ConflictStatus
    {
        /// <summary>
        /// The object has been uploaded; the window that waits for it closes.
        /// </summary>
        public const int Uploaded = (int)Views.TypeStatePublicLink.Close;
    }

    /// <summary>
    /// States of an operation reported to its window.
    /// </summary>
    public enum OperationStatus
    {
        /// <summary>
        /// A newer operation took the place of this one; its window closes.
        /// </summary>
        Expired = Views.TypeStatePublicLink.Close
    }
}
