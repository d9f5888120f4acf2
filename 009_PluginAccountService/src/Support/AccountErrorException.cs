/*
 * Exception that carries an AccountErrorExceptionType, whose message is the type name followed by
 * a period, a newline and a tab, then the given text.
 */
using Lib;
using System;

namespace Plugin.AccountService.Support
{
    public class AccountErrorException : Exception
    {
        public AccountErrorExceptionType ExceptionType { get; private set; }

        public AccountErrorException(AccountErrorExceptionType type, string message) : base(type.ToString() + ".\n\t" + message)
        {
            ExceptionType = type;
        }

        public AccountErrorException(AccountErrorExceptionType type, string message, Exception ex) : base(type.ToString() + ".\n\t" + message, ex)
        {
            ExceptionType = type;
        }
    }
}
