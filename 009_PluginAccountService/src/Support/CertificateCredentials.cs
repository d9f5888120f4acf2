/*
 * Keeps a certificate container name in a SecureString. Reads and writes lock on the instance, and
 * the old value is disposed before a new one is stored.
 */
using Lib;
using System.Security;
namespace Plugin.AccountService.Support
{
    public class CertificateCredentials
    {
        private SecureString _ContainerName;

        /// <summary>
        /// A null source, or one with a null or disposed name, throws inside the try and leaves
        /// _ContainerName null.
        /// </summary>
        internal CertificateCredentials(CertificateCredentials сertificateInfo)
        {
            try
            {
                _ContainerName = сertificateInfo._ContainerName.Copy();
            }
            catch
            {
                _ContainerName = null;
            }
        }

        public CertificateCredentials(string containerName)
        {
            SetContainerName(containerName);
        }

        public string GetContainerName()
        {
            lock (this)
            {
                try
                {
                    return Helpers.SecureStringToString(_ContainerName);
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Null or empty input stores null, and GetContainerName then returns whatever the helper
        /// gives for null, or empty if it throws.
        /// </summary>
        public void SetContainerName(string containerName)
        {
            lock (this)
            {
                if (_ContainerName != null)
                    _ContainerName.Dispose();

                if (string.IsNullOrEmpty(containerName))
                    _ContainerName = null;
                else
                    _ContainerName = Helpers.StringToSecureString(containerName);
            }
        }
    }
}
