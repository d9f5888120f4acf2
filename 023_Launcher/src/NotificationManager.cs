using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Json;
using Lib;
using Lib.Notifications;

namespace Launcher
{
    /// <summary>
    /// Хранит непрочитанные уведомления: системные (учетная запись SystemNotificationAccount),
    /// сообщения учетных записей и уведомления серверов, пришедшие через StompNotifyService.
    /// Список упорядочен от новых к старым; прочитанные и удаленные из него убираются.
    /// </summary>
    internal class NotificationManager
    {
        /// <summary>
        /// Учетная запись системных уведомлений — пустой AccountID (диск удаляет свои системные
        /// сообщения по new AccountID()).
        /// </summary>
        public static readonly AccountID SystemNotificationAccount = new AccountID();

        private const string SERVICE_PATH = "/service/torvovia-rpc-service300.dll";

        internal event EventHandler<NotificationsReloadedEventArgs> NotificationsReloaded;
        internal event EventHandler<NotificationAddedEventArgs> NotificationAdded;
        internal event EventHandler<NotificationDeletedEventArgs> NotificationDeleted;
        internal event EventHandler<NotificationReadEventArgs> NotificationRead;
        internal event EventHandler<NotificationReloadedEventArgs> NotificationReloaded;

        private readonly List<Notification> _Notifications = new List<Notification>();

        /// <summary>
        /// Последнее число непрочитанных, присланное сервером (badge), по учетной записи и типу.
        /// </summary>
        private readonly Dictionary<KeyValuePair<AccountID, NotificationType>, int> _Badges = new Dictionary<KeyValuePair<AccountID, NotificationType>, int>();

        /// <summary>
        /// Системное уведомление; subType служит его идентификатором, так что повтор с тем же
        /// subType заменяет прежнее, а CallMarkNotificationRead по нему снимает его.
        /// </summary>
        public void AddSystemNotification(string message, string link, NotificationType nType, string nSubType)
        {
            Notification notification = new Notification(new NotificationID(SystemNotificationAccount, nType, nSubType));
            notification.DateTime = DateTime.Now;
            notification.Text = message;
            notification.Link = link;
            AddNotification(notification, -1, false);
        }

        /// <summary>
        /// Сообщение о проблеме учетной записи; одинаковые сообщения не повторяются.
        /// </summary>
        public void AddAccountMessageNotification(AccountID accountID, string message)
        {
            Notification notification = new Notification(new NotificationID(accountID, NotificationType.AccountMessage, message));
            notification.DateTime = DateTime.Now;
            notification.Site = accountID.Domain;
            notification.Text = message;
            notification.Link = accountID.UrlToString();
            AddNotification(notification, -1, false);
        }

        /// <summary>
        /// Добавляет уведомление или заменяет уведомление с тем же идентификатором. Новое вызывает
        /// NotificationAdded, исправленное (edited) — NotificationReloaded. badge меньше нуля
        /// означает, что сервер число непрочитанных не прислал.
        /// </summary>
        public void AddNotification(Notification notification, int badge, bool edited)
        {
            lock (_Notifications)
            {
                if (badge >= 0)
                {
                    _Badges[_BadgeKey(notification.ID)] = badge;
                }
                notification.IsNotificationWasPresentInOtherAccounts = _Notifications.Exists(n => n.ID.AccountID != notification.ID.AccountID
                    && n.ID.NotificationType == notification.ID.NotificationType
                    && n.ID.BLObjectID == notification.ID.BLObjectID);
                _Store(notification);
            }
            Log.WriteDebug("Уведомление " + notification.ID + (edited ? " исправлено" : " добавлено"));

            if (edited)
            {
                if (NotificationReloaded != null)
                {
                    NotificationReloaded(this, new NotificationReloadedEventArgs(notification));
                }
            }
            else if (NotificationAdded != null)
            {
                NotificationAdded(this, new NotificationAddedEventArgs(notification));
            }
        }

        /// <summary>
        /// Пользователь прочитал уведомление: оно отмечается прочитанным и на сервере.
        /// </summary>
        public void CallMarkNotificationRead(NotificationID notificationID)
        {
            OnNotificationReaded(notificationID, true);
        }

        /// <summary>
        /// Уведомление прочитано; markReadOnServer — сообщить серверу (false, когда весть о
        /// прочтении пришла с сервера).
        /// </summary>
        public void OnNotificationReaded(NotificationID notificationID, bool markReadOnServer)
        {
            if (markReadOnServer && _IsFromService(notificationID))
            {
                _MarkReadOnServer(notificationID);
            }
            if (_Remove(notificationID) && NotificationRead != null)
            {
                NotificationRead(this, new NotificationReadEventArgs(notificationID));
            }
        }

        /// <summary>
        /// Уведомление удалено; markReadOnServer — отметить его прочитанным на сервере.
        /// </summary>
        public void OnNotificationDeleted(NotificationID notificationID, bool markReadOnServer)
        {
            if (markReadOnServer && _IsFromService(notificationID))
            {
                _MarkReadOnServer(notificationID);
            }
            if (_Remove(notificationID) && NotificationDeleted != null)
            {
                NotificationDeleted(this, new NotificationDeletedEventArgs(notificationID));
            }
        }

        /// <summary>
        /// Обработчик account_updated: после переавторизации (новый SID) проблема входа решена,
        /// и сообщения учетной записи снимаются.
        /// </summary>
        public void AccountUpdated(JsonObject eventInfo)
        {
            try
            {
                AccountAction action = (AccountAction)Enum.Parse(typeof(AccountAction), ((JsonString)eventInfo["Action"]).Value);
                if (action == AccountAction.AccountSidUpdated)
                {
                    foreach (Notification notification in GetAccountNotificationsLocal(AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value)))
                    {
                        OnNotificationReaded(notification.ID, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }

        /// <summary>
        /// Обработчик account_removed: уведомления учетной записи удаляются, а страницы
        /// перечитывают ее списки.
        /// </summary>
        public void AccountRemoved(JsonObject eventInfo)
        {
            try
            {
                AccountID accountID = AccountID.Parse(((JsonString)eventInfo["AccountID"]).Value);
                List<NotificationType> types;
                lock (_Notifications)
                {
                    types = _Notifications.Where(n => n.ID.AccountID == accountID).Select(n => n.ID.NotificationType).Distinct().ToList();
                    _Notifications.RemoveAll(n => n.ID.AccountID == accountID);
                    foreach (var key in _Badges.Keys.Where(k => k.Key == accountID).ToList())
                    {
                        _Badges.Remove(key);
                    }
                }
                foreach (NotificationType type in types)
                {
                    if (NotificationsReloaded != null)
                    {
                        NotificationsReloaded(this, new NotificationsReloadedEventArgs(accountID, type));
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Exception " + ex);
            }
        }

        public Notification GetNotificationLocal(NotificationID notificationID)
        {
            lock (_Notifications)
            {
                return _Notifications.Find(n => n.ID == notificationID);
            }
        }

        public List<Notification> GetNotificationsLocal(AccountID accountID, NotificationType type, int start = 0, int count = int.MaxValue)
        {
            return _Select((a, t) => a == accountID && t == type, start, count);
        }

        public List<Notification> GetSystemNotificationsLocal(NotificationType type, int start = 0, int count = int.MaxValue)
        {
            return _Select((a, t) => a == SystemNotificationAccount && t == type, start, count);
        }

        public List<Notification> GetAccountNotificationsLocal(AccountID accountID, int start = 0, int count = int.MaxValue)
        {
            return _Select((a, t) => a == accountID && t == NotificationType.AccountMessage, start, count);
        }

        public List<Notification> GetSimpleNotificationsLocal(AccountID accountID, int start, int count)
        {
            return _Select((a, t) => a == accountID && _IsSimple(t), start, count);
        }

        /// <summary>
        /// Уведомления типа с сервера учетной записи (метод NotificationCenter.List); полученные
        /// запоминаются без событий. Если сервер не ответил, возвращаются хранимые.
        /// </summary>
        public List<Notification> GetNotifications(AccountID accountID, NotificationType type, int start, int count)
        {
            try
            {
                JsonObject parameters = new JsonObject();
                parameters.Add("Type", (int)Notification.NotyficationTypeToNC(type));
                parameters.Add("Offset", start);
                parameters.Add("Limit", count);

                List<Notification> result = new List<Notification>();
                foreach (JsonObject item in (JsonArray)_CallServer(accountID, "NotificationCenter.List", parameters))
                {
                    // Как в StompNotifyService: дата без '+' считается временем UTC+3.
                    string date = ((JsonString)item["Date"]).Value;
                    result.Add(Notification.Create(accountID,
                        ((JsonString)item["GUID"]).Value,
                        (int)((JsonNumber)item["Type"]).Value,
                        ((JsonString)item["Text"]).Value,
                        DateTime.Parse(date.Contains("+") ? date : date + "+03"),
                        ((JsonString)item["Params"]).Value,
                        Program.IconManager.GetPathForIconByLink));
                }

                lock (_Notifications)
                {
                    foreach (Notification notification in result)
                    {
                        _Store(notification);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.WriteError(String.Format("Не удалось получить уведомления с сервера для {0}: {1}", accountID, ex));
                return GetNotificationsLocal(accountID, type, start, count);
            }
        }

        /// <summary>
        /// Простые уведомления не приходят из центра уведомлений (Notification.NotyficationTypeFromNC
        /// не дает таких типов), поэтому спрашивать сервер не о чем: список берется из памяти.
        /// </summary>
        public List<Notification> GetSimpleNotifications(AccountID accountID, int start, int count)
        {
            return GetSimpleNotificationsLocal(accountID, start, count);
        }

        public NotificationsCounts GetSystemNotificationsCounters(NotificationType type)
        {
            return _Count((a, t) => a == SystemNotificationAccount && t == type);
        }

        public NotificationsCounts GetAccountNotificationsCounters(AccountID accountID)
        {
            return _Count((a, t) => a == accountID && t == NotificationType.AccountMessage);
        }

        public NotificationsCounts GetNotificationsCounters(AccountID accountID, NotificationType type)
        {
            return _Count((a, t) => a == accountID && t == type);
        }

        public NotificationsCounts GetSimpleNotificationsCounters(AccountID accountID)
        {
            return _Count((a, t) => a == accountID && _IsSimple(t));
        }

        public NotificationsCounts GetNotificationsCountersByAccount(AccountID accountID)
        {
            return _Count((a, t) => a == accountID);
        }

        /// <summary>
        /// Простыми считаются типы, которые окно показывает во вкладке NotificationSimple.
        /// </summary>
        private static bool _IsSimple(NotificationType type)
        {
            return GuiGateway.NotificationTypeToGuiNotificationType(type) == GuiGateway.GuiNotificationType.NotificationSimple;
        }

        /// <summary>
        /// Уведомление пришло с сервера, а не создано лаунчером (системные и сообщения учетных записей).
        /// </summary>
        private static bool _IsFromService(NotificationID notificationID)
        {
            return notificationID.AccountID != SystemNotificationAccount && notificationID.NotificationType != NotificationType.AccountMessage;
        }

        private static KeyValuePair<AccountID, NotificationType> _BadgeKey(NotificationID notificationID)
        {
            return new KeyValuePair<AccountID, NotificationType>(notificationID.AccountID, notificationID.NotificationType);
        }

        /// <summary>
        /// Вызывать под блокировкой _Notifications.
        /// </summary>
        private void _Store(Notification notification)
        {
            _Notifications.RemoveAll(n => n.ID == notification.ID);
            int index = _Notifications.FindIndex(n => n.DateTime <= notification.DateTime);
            _Notifications.Insert(index < 0 ? _Notifications.Count : index, notification);
        }

        /// <summary>
        /// Убирает уведомление; число непрочитанных от сервера уменьшается на одно.
        /// </summary>
        private bool _Remove(NotificationID notificationID)
        {
            lock (_Notifications)
            {
                if (_Notifications.RemoveAll(n => n.ID == notificationID) == 0)
                {
                    return false;
                }
                Log.WriteDebug("Уведомление " + notificationID + " снято (прочитано или удалено)");
                int badge;
                if (_Badges.TryGetValue(_BadgeKey(notificationID), out badge) && badge > 0)
                {
                    _Badges[_BadgeKey(notificationID)] = badge - 1;
                }
                return true;
            }
        }

        private List<Notification> _Select(Func<AccountID, NotificationType, bool> match, int start, int count)
        {
            lock (_Notifications)
            {
                return _Notifications.Where(n => match(n.ID.AccountID, n.ID.NotificationType)).Skip(start).Take(count).ToList();
            }
        }

        /// <summary>
        /// Count — все хранимые, CountFromService — из них пришедшие с сервера, CountFromNC — сумма
        /// последних badge центра уведомлений.
        /// </summary>
        private NotificationsCounts _Count(Func<AccountID, NotificationType, bool> match)
        {
            NotificationsCounts counts = new NotificationsCounts();
            lock (_Notifications)
            {
                foreach (Notification notification in _Notifications)
                {
                    if (match(notification.ID.AccountID, notification.ID.NotificationType))
                    {
                        counts.Count++;
                        if (_IsFromService(notification.ID))
                        {
                            counts.CountFromService++;
                        }
                    }
                }
                foreach (KeyValuePair<KeyValuePair<AccountID, NotificationType>, int> badge in _Badges)
                {
                    if (match(badge.Key.Key, badge.Key.Value))
                    {
                        counts.CountFromNC += badge.Value;
                    }
                }
            }
            return counts;
        }

        /// <summary>
        /// Отметка о прочтении уходит на сервер учетной записи в фоне (метод
        /// NotificationCenter.MarkRead с полями сообщения NotificationCenter.Delete: GUID, Type,
        /// ThemeId); ошибка только пишется в лог.
        /// </summary>
        private void _MarkReadOnServer(NotificationID notificationID)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    JsonObject parameters = new JsonObject();
                    parameters.Add("GUID", notificationID.BLObjectID);
                    parameters.Add("Type", (int)Notification.NotyficationTypeToNC(notificationID.NotificationType));
                    parameters.Add("ThemeId", notificationID.ThemeID);
                    _CallServer(notificationID.AccountID, "NotificationCenter.MarkRead", parameters);
                }
                catch (Exception ex)
                {
                    Log.WriteError(String.Format("Не удалось отметить уведомление {0} прочитанным на сервере: {1}", notificationID, ex));
                }
            });
        }

        /// <summary>
        /// Вызов метода сервера учетной записи с ее SID, как в NewsAvatars: при 401 запускается
        /// переавторизация, исключение уходит вызывающему.
        /// </summary>
        private IJsonType _CallServer(AccountID accountID, string method, JsonObject parameters)
        {
            try
            {
                JsonObject account = Program.AccountManager.GetAccount(accountID);
                return NetHelper.CallBLObject(accountID.UrlToString() + SERVICE_PATH, ((JsonString)account["Sid"]).Value, method, parameters);
            }
            catch (AccountUnauthorized401Exception)
            {
                Program.AccountManager.ReauthorizeAccountAsync(accountID);
                throw;
            }
        }
    }
}
