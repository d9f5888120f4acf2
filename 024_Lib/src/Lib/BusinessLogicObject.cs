/*
 * Exception types for failed business-logic calls. BLObjectException keeps the method name and the
 * server's error text as properties and puts both into its message. The other two types only pass
 * a message and an inner exception to Exception, one for 401 and one for 403 access errors.
 */
using System;

namespace Lib
{
    /// <summary>
    /// Ошибка вызова метода бизнес-логики на сервере
    /// </summary>
    public class BLObjectException : Exception
    {
        public string MethodName
        {
            get; private set;
        }

        public string BlErrorMessage
        {
            get; private set;
        }

        /// <summary>
        /// The message is built from both arguments: method "M" with error "E" gives «Метод бизнес
        /// логики "M" вернул ошибку: E».
        /// </summary>
        public BLObjectException(string method_name, string blerror_message)
            : base(string.Format("Метод бизнес логики \"{0}\" вернул ошибку: {1}", method_name, blerror_message))
        {
            MethodName = method_name;
            BlErrorMessage = blerror_message;
        }

        /// <summary>
        /// Same as the two-argument form, but the caller's message comes first, followed by a
        /// period: message "X" gives «X. Метод бизнес логики "M" вернул ошибку: E».
        /// </summary>
        public BLObjectException(string method_name, string blerror_message, string message)
            : base(string.Format("{0}. Метод бизнес логики \"{1}\" вернул ошибку: {2}", message, method_name, blerror_message))
        {
            MethodName = method_name;
            BlErrorMessage = blerror_message;
        }
    }

    /// <summary>
    /// Ошибка 401 при доступе к вызову методу бизнес-логики
    /// </summary>
    public class AccountUnauthorized401Exception : Exception
    {
        public AccountUnauthorized401Exception(string message, Exception ex)
            : base(message, ex)
        {

        }
    }
    /// <summary>
    /// Ошибка 403 при доступе к вызову методу бизнес-логики
    /// </summary>
    public class AccountForbidden403Exception : Exception
    {
        public AccountForbidden403Exception(string message, Exception ex)
        : base(message, ex)
        {

        }
    }
}
