using Lib.Notifications;
using System;

namespace Launcher
{
    //нотифікація перечитана її необхідно перемалювати, бо до неї приєднався учасник або покинув її
    internal class NotificationReloadedEventArgs : EventArgs
    {
        /// <summary>
        /// The whole reloaded notification is passed, so handlers can redraw it without a lookup.
        /// </summary>
        public Notification Notification;

        public NotificationReloadedEventArgs(Notification notification)
        {
            this.Notification = notification;
        }
    }
}
