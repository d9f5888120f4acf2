using Lib.Notifications;
using System;

namespace Launcher
{
    //треба видалити зі списку і відобразити такі зміни
    internal class NotificationDeletedEventArgs : EventArgs
    {
        /// <summary>
        /// Carries only the identifier; handlers remove the matching entry from their list and
        /// redraw.
        /// </summary>
        public NotificationID NotificationId;

        public NotificationDeletedEventArgs(NotificationID notificationId)
        {
            this.NotificationId = notificationId;
        }
    }
}
