using Lib;
using Lib.Notifications;
using System;

namespace Launcher
{
    // набор параметрів, що характеризують подію, яка посилається

    // Змінилася нотифікація її треба оновити 
    internal class NotificationsReloadedEventArgs : EventArgs
    {
        /// <summary>
        /// Both fields are public and writable, so a handler can change them for handlers called
        /// after it.
        /// </summary>
        public AccountID AccountId;
        public NotificationType NotificationType;

        public NotificationsReloadedEventArgs(AccountID accountId, NotificationType notificationType)
        {
            this.AccountId = accountId;
            this.NotificationType = notificationType;
        }
    }
}
