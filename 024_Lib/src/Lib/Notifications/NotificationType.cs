namespace Lib.Notifications
{
    /// <summary>
    /// Тип уведомления.
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        /// Не определено.
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Системное сообщение об ошибке.
        /// </summary>
        SystemErrorMessage = 1,

        /// <summary>
        /// Системное информационное сообщение.
        /// </summary>
        SystemInfoMessage = 2,

        /// <summary>
        /// Сообщение учетной записи.
        /// </summary>
        AccountMessage = 3,

        /// <summary>
        /// Пришло уведомление.
        /// </summary>
        NotificationMessage = 4,

        /// <summary>
        /// Новость.
        /// </summary>
        NotificationNews = 5,

        /// <summary>
        /// Задача.
        /// </summary>
        NotificationTask = 6,

        /// <summary>
        /// Событие в календаре.
        /// </summary>
        NotificationCalendarEvent = 7,

        /// <summary>
        /// Сообщения по документам согласования/подписания - новый документ на согласовании / подписи.
        /// </summary>
        NotificationDoc = 8,

        /// <summary>
        /// Спрос на товар или услугу.
        /// </summary>
        NotificationDemand = 9,

        /// <summary>
        /// Внешний документ был согласован/подписан.
        /// </summary>
        NotificationDocApproved = 10,

        /// <summary>
        /// Документ, отпраленный на согласование/подписание, отвергнут вашим партнером.
        /// </summary>
        NotificationDocRejected = 11,

        /// <summary>
        /// Сообщения о новом тендере.
        /// </summary>
        NotificationTenderNew = 12,

        /// <summary>
        /// Напоминание о вебинаре.
        /// </summary>
        NotificationWebinarStart = 13,

        /// <summary>
        /// Новое совещение.
        /// </summary>
        NotificationMeetingNew = 14
    }
}
