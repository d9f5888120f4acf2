namespace Lib.Notifications
{
    /// <summary>
    /// Типы системных уведомлений
    /// </summary>
    public enum NotificationTypeNC
    {
        /// <summary>Календарное событие</summary>
        ntCalendarEvent = 5,
        /// <summary>Уведомление по входящему документу</summary>
        ntInternalDocument = 0,
        /// <summary>Отвергнут внешний документ</summary>
        ntExternalDocumentRejected = 1,
        /// <summary>Поручение</summary>
        ntTask = 2,
        /// <summary>Сообщение</summary>
        ntMessage = 3,
        /// <summary>Внешний документ согласован/подписан</summary>
        ntExternalDocumentApproved = 4,
        /// <summary>Сообщение о видеоконференции</summary>
        ntVideoconference = 7,
        /// <summary>Сообщение о тендере</summary>
        ntTender = 8,
        /// <summary>Сообщение по контрагенту</summary>
        ntContragent = 9,
        /// <summary>Сообщение по собранию/совещанию</summary>
        ntMeeting = 10,
        /// <summary>Сообщение о новом спросе</summary>
        ntDemand = 11,
        /// <summary>Сообщение о вебинаре</summary>
        ntWebinar = 12,
        /// <summary>Новости</summary>
        ntNews = 6
    }

}
