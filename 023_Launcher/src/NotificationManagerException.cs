/*
 * Exception that folds an optional inner exception into its message.
 */
using System;

namespace Launcher
{
    internal class NotificationManagerException : Exception
    {
        /// <summary>
        /// A null inner exception leaves the message unchanged.
        /// </summary>
        public NotificationManagerException(string message, Exception innerException = null) : base(message + (innerException != null ? ". Inner Exception:\n\t" + innerException.ToString() : ""), innerException)
        {
        }
    }
}
