/*
 * These are the disk exception types. The base type keeps its message in a private property and
 * overrides Message to return it. The quota, conflict and repository types only pass a message up.
 */
using System;

namespace NormeVio.DomainModel.Models.Common
{
    public class TORVOVIADiskException : Exception
    {
        /// <summary>
        /// With this constructor no message is stored, so Message returns null.
        /// </summary>
        public TORVOVIADiskException() : base()
        {
        }

        public TORVOVIADiskException(string message) :
            base()
        {
            _message = message;
        }

        private string _message
        {
            get;
            set;
        }

        public override string Message
        {
            get { return _message; }
        }
    }

    public class TORVOVIADiskQuotaException : TORVOVIADiskException { public TORVOVIADiskQuotaException(string message) : base(message) { } }

    public class TORVOVIADiskConflictException : TORVOVIADiskException { public TORVOVIADiskConflictException(string message) : base(message) { } }

    public class TORVOVIADiskRepositoryException : TORVOVIADiskException
    {
        public TORVOVIADiskRepositoryException(string message) : base(message) { }
        /// <summary>
        /// Only the message text of ex is kept. It is not stored as the inner exception.
        /// </summary>
        public TORVOVIADiskRepositoryException(Exception ex) : base(ex.Message) { }
    }
}
