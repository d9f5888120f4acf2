/*
 * Holds an account's secret value, kept only in a SecureString, together with a Sid and an
 * authentication type that is fixed by which constructor is called. The password or certificate
 * details are filled in only by the matching constructor. Reads and writes of the secret lock on
 * the instance, and the finalizer disposes it. The copy constructor copies each part separately
 * and replaces any part whose copy throws, so one bad part does not stop the rest from being
 * copied.
 */
using Lib;
using System.Security;

namespace Plugin.AccountService.Support
{
    internal class AccountCredentials
    {
        public Sid Sid { get; set; }
        public AuthType AuthType { get; set; }

        public PasswordCredentials PasswordInfo { get; set; }
        public CertificateCredentials CertificateInfo { get; set; }

        private SecureString _Uak;

        /// <summary>
        /// The Sid-only form sets AuthType.BySid, and both PasswordInfo and CertificateInfo stay
        /// null.
        /// </summary>
        public AccountCredentials(string uak, Sid sid)
        {
            _Uak = Helpers.StringToSecureString(uak);
            Sid = sid;

            AuthType = AuthType.BySid;
        }

        public AccountCredentials(string uak, Sid sid, PasswordCredentials pswInfo)
        {
            _Uak = Helpers.StringToSecureString(uak);
            Sid = sid;

            AuthType = AuthType.Password;
            PasswordInfo = pswInfo;
        }

        public AccountCredentials(string uak, Sid sid, CertificateCredentials certInfo)
        {
            _Uak = Helpers.StringToSecureString(uak);
            Sid = sid;

            AuthType = AuthType.Certificate;
            CertificateInfo = certInfo;
        }


        /// <summary>
        /// A null source returns at once and leaves every member at its default, so _Uak is null
        /// and IsUakExists reports false.
        /// </summary>
        public AccountCredentials(AccountCredentials accountCredentials)
        {
            if (accountCredentials == null)
                return;

            try
            {
                // Copy on a null or disposed source throws, and the catch then stores an empty
                // SecureString instead.
                _Uak = accountCredentials._Uak.Copy();
            }
            catch
            {
                _Uak = Helpers.StringToSecureString("");
            }

            try
            {
                Sid = new Sid(accountCredentials.Sid);
            }
            catch
            {
                Sid = null;
            }
            
            AuthType = accountCredentials.AuthType;

            try
            {
                // The PasswordCredentials copy constructor catches its own failures, so even a
                // source with no PasswordInfo gives a non-null object that holds no login.
                PasswordInfo = new PasswordCredentials(accountCredentials.PasswordInfo);
            }
            catch
            {
                CertificateInfo = null;
            }

            try
            {
                // As with PasswordInfo, a null source still gives a non-null
                // CertificateCredentials that holds no container name.
                CertificateInfo = new CertificateCredentials(accountCredentials.CertificateInfo);
            }
            catch
            {
                CertificateInfo = null;
            }
        }

        ~AccountCredentials()
        {
            lock (this)
            {
                if (_Uak != null)
                    _Uak.Dispose();
            }
        }

        /// <summary>
        /// Reports false both for a null secret and for an empty one; SetUak stores null for empty
        /// input, so either way the answer is false.
        /// </summary>
        public bool IsUakExists()
        {
            lock (this)
            {
                if (_Uak == null || _Uak.Length == 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Turns the secret back into a plain string while the lock is held, and returns an empty
        /// string if the conversion throws.
        /// </summary>
        public string GetUak()
        {
            lock (this)
            {
                try
                {
                    return Helpers.SecureStringToString(_Uak);
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// The old SecureString is disposed before it is replaced, so its contents do not stay in
        /// memory. Null or empty input leaves _Uak null.
        /// </summary>
        public void SetUak(string uak)
        {
            lock (this)
            {
                if (_Uak != null)
                    _Uak.Dispose();

                if (string.IsNullOrEmpty(uak))
                    _Uak = null;
                else
                    _Uak = Helpers.StringToSecureString(uak);
            }
        }
    }
}
