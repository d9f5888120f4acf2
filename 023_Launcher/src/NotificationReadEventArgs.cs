/*
 * Event data that identifies a notification by its NotificationID alone, without carrying the
 * Notification object itself.
 */
using Lib.Notifications;
using System;

namespace Launcher
{
    // нотифікація прочитана
    internal class NotificationReadEventArgs : EventArgs
    {
        public NotificationID NotificationId;

        public NotificationReadEventArgs(NotificationID notificationId)
        {
            this.NotificationId = notificationId;
        }
    }
}
