using System.Net;
using Lib;
using Microsoft.Win32;

namespace Lib
{
    /// <summary>
    /// Only the first member has an explicit value; the rest follow on as 1 to 5, so inserting a
    /// member shifts every later value.
    /// </summary>
    public enum ReasonsFor500WebException
    {
        /// <summary>
        /// Сбой(что угодно). Возможно это проблема на стороне сервера. Извещение пользователю о том, что
        /// необходимо обратиться в техподдержку и приложить лог.
        /// </summary>
        NoErrorGUIDDetected = 0,

        /// <summary>
        /// Доступ с текущего IP заблокирован.
        /// </summary>
        AccessDeniedByIP,

        /// <summary>
        /// УАК устарел. Его надо обновить.
        /// </summary>
        BadUAK,

        /// <summary>
        /// Пользователю запрещен доступ. Учетка заблокирована.
        /// </summary>
        UserBanned,

        /// <summary>
        /// бизнес-логика возвратила WebException 500, но в сообщении об ошибке отсутствует признак, 
        /// согласно которому можно отнести ошибку к недостаточности прав для исполнения метода.
        /// В этом случае лучшим решением является оповещение о признаке разлогина (UserUnauthorized),
        /// в ответ на который компоненты могут повторить аутентификацию по паролю/сертификату и 
        /// попробовать еще раз вызвать метод апи.
        /// </summary>
        UserUnauthorized,

        /// <summary>
        /// Ответ с ошибкой мог прийти не от оригинального сервера, а от узла с динамической
        /// балансировкой.
        /// </summary>
        HostWithDynamicBalancer
    }
}
