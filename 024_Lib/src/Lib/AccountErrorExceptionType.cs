namespace Lib
{
    /// <summary>
    /// Под каждый тип ошибки выделен свой тип для исключений
    /// </summary>
    public enum AccountErrorExceptionType
    {
        /// <summary>
        /// Неизвестное исключение.
        /// </summary>
        OtherException = 0,

        /// <summary>
        /// Неверно указан адрес хоста сервера. (Address - пустой).
        /// </summary>
        BadUrl = 1,
        
        /// <summary>
        /// Не удалось загрузить сертификат из хранилища сертификатов.
        /// </summary>
        CertificateLoadException = 2,

        /// <summary>
        /// В аккаунте нету ни одного доступного способа аутентификации.
        /// </summary>
        NoCredentials = 3,

        /// <summary>
        /// Ошибка связи с бизнес-логикой (не Http-код).
        /// </summary>
        BLWebException = 4,

        /// <summary>
        /// Ошибочный УАК, если его не обновить то на этом клиенте аутентификация по паролю работать не будет.
        /// </summary>
        BLResponseBadUak = 5,

        /// <summary>
        /// Неправильный логин/пароль.
        /// </summary>
        BLResponseBadLoginPassword = 6,

        /// <summary>
        /// Использован не тот сертификат которым можно было бы осуществить разрешенный способ аутентификации.
        /// </summary>
        BLResponseBadCertificate = 7,

        /// <summary>
        /// Ошибка инциализации - когда удается наладить связь с "сервером", но проблема в прочих исходных данных:
        /// - неправильный ответ сервера (сомневаемся что данный сервер - это сервер БЛ IKCms);
        /// - сбой клиентского кода.
        /// </summary>
        InitializeError = 8,

        /// <summary>
        /// Ошибка обновления опций аккаунта.
        /// </summary>
        UpdateOptionsFailed = 9,

        /// <summary>
        /// бизнес-логикой был возвращен WebException 500. User (учетка) заблокирован.
        /// </summary>
        WebException500UserBanned = 10,

        /// <summary>
        /// бизнес-логикой был возвращен WebException 500. Доступ с текущего IP заблокирован.
        /// </summary>
        WebException500AccessDeniedByIP = 11
    }
}
