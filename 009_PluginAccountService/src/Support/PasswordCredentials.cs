/*
 * Keeps a login name in a SecureString. Reads and writes lock on the instance, and setting a new
 * login disposes the old value first.
 */
using Lib;
using System.Security;

namespace Plugin.AccountService.Support
{
    public class PasswordCredentials
    {
        private SecureString _Login;

        public PasswordCredentials(string login)
        {
            SetLogin(login);
        }

        /// <summary>
        /// A null source, or one with a null or disposed login, throws inside the try and leaves
        /// _Login null.
        /// </summary>
        internal PasswordCredentials(PasswordCredentials passwordInfo)
        {
            try
            {
                _Login = passwordInfo._Login.Copy();
            }
            catch
            {
                _Login = null;
            }
        }

        public string GetLogin()
        {
            lock (this)
            {
                try
                {
                    return Helpers.SecureStringToString(_Login);
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Null or empty input stores null rather than an empty SecureString.
        /// </summary>
        public void SetLogin(string login)
        {
            lock (this)
            {
                if (_Login != null)
                    _Login.Dispose();

                if (string.IsNullOrEmpty(login))
                    _Login = null;
                else
                    _Login = Helpers.StringToSecureString(login);
            }
        }
    }
}
