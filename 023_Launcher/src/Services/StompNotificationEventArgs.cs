/*
 * Defines three event-argument classes for notifications. The first carries an incoming
 * notification with a badge count and an edited flag. The other two carry a notification ID and an
 * event name, for reading and for deleting a notification.
 */
using System;
using NotificationID = Lib.Notifications.NotificationID;
using Notification = Lib.Notifications.Notification;

namespace Launcher.Services
{
    /// <summary> Аргументы события входящего уведомления</summary>
    public class StompNotificationEventArgs : EventArgs
    {
      public Notification Notification;
      public int Badge;
      public bool IsEdited;

      /// <summary>
      /// isEdited defaults to false, so callers reporting new notifications can omit it.
      /// </summary>
      public StompNotificationEventArgs(Notification notification, int badge, bool isEdited = false)
      {
        Notification = notification;
        Badge = badge;
        IsEdited = isEdited;
      }
    }

    /// <summary> Аргументы события чтение (из табки) уведомления </summary>
    public class StompNotificationReadEventArgs : EventArgs
    {
      public NotificationID NotificationUID;
      public string EventName;

      /// <summary>
      /// The read and delete classes have identical shapes and differ only in type, which lets
      /// handlers tell the two events apart.
      /// </summary>
      public StompNotificationReadEventArgs(NotificationID notificationUID, string eventName)
      {
          NotificationUID = notificationUID;
          EventName = eventName;
      }
    }
    /// <summary> Аргументы события удаления уведомления </summary>
    public class StompNotificationDeleteEventArgs : EventArgs
    {
      public NotificationID NotificationUID;
      public string EventName;

      public StompNotificationDeleteEventArgs(NotificationID notificationUID, string eventName)
      {
          NotificationUID = notificationUID;
          EventName = eventName;
      }
    }
}
