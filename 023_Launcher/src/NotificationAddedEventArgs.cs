/*
 * Event data carrying a newly added Notification, kept in a public field set by the constructor.
 */
using Lib.Notifications;
using System;

namespace Launcher
{
    // Додана нова нотифікація
    internal class NotificationAddedEventArgs : EventArgs
    {
        public Notification Notification;

        public NotificationAddedEventArgs(Notification notif)
        {
            this.Notification = notif;
        }
    }
}
