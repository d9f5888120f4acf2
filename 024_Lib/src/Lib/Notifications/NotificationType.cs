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
        NotificationMeetingNew = 14,

        /// <summary>
        /// Простое уведомление.
        /// </summary>
        NotificationSimple = 15,

        /// <summary>
        /// Уведомление с отметкой конфиденциальности.
        /// </summary>
        NotificationSensitivity = 16,

        /// <summary>
        /// Уведомление по переписке.
        /// </summary>
        NotificationConversation = 17,

        /// <summary>
        /// Поздравление.
        /// </summary>
        NotificationGreeting = 18,

        /// <summary>
        /// День рождения.
        /// </summary>
        NotificationBirthday = 19,

        /// <summary>
        /// Почтовое сообщение.
        /// </summary>
        NotificationMailMessage = 20,

        /// <summary>
        /// Служебное сообщение. Служебные сообщения и реклама не привязаны к учетной записи.
        /// </summary>
        ServiceMessage = 21,

        /// <summary>
        /// Реклама.
        /// </summary>
        ServiceAd = 22,

        /// <summary>
        /// Сообщение разработчиков. Типы после ServiceAd хранят отметку о прочтении в опциях учетной записи.
        /// </summary>
        DeveloperServiceMessage = 23,

        /// <summary>
        /// Сообщение биллинга.
        /// </summary>
        BillingServiceMessage = 24,

        /// <summary>
        /// Сообщение онлайн-сервиса.
        /// </summary>
        TorvoviaOnlineServiceMessage = 25
    }
}
