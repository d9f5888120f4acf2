/*
 * Wraps a cryptography extension, obtained through the program's dispatcher, to list crypto
 * providers, read certificate details from key containers, export a certificate and decrypt data.
 * Each listing, certificate and decryption operation goes through _CallCryptoPlugin. That method
 * loads the extension lazily on first use and reloads it once when the dispatcher reports it
 * missing. Certificate fields are then read by calling methods on the certificate object itself.
 * The loaded extension is held in one field shared by all calls and released only in the
 * finalizer. The five data methods catch and log every exception, returning an empty list or null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using Plugin;
using Launcher.Core;
using Json;
using Lib;

namespace Launcher
{
    /// <summary>
    /// Snapshot of one certificate's details as read by CryptoManager. The setters are private, so
    /// values are fixed at construction and taken exactly as given, including null strings.
    /// </summary>
    public class CertificateInfo
    {
        public CertificateInfo(string id, string containerName, string owner, string position, string organization, DateTime validTo, string inn)
        {
            Id = id;
            ContainerName = containerName;
            Owner = owner;
            Position = position;
            Organization = organization;
            ValidTo = validTo;
            INN = inn;
        }

        public string Id { get; private set; }

        /// <summary>
        /// The key container the certificate was loaded from, which is also the name the
        /// CryptoManager methods take to load it again.
        /// </summary>
        public string ContainerName { get; private set; }

        public string Owner {get; private set; }

        public string Position {get; private set; }

        public string Organization {get; private set; }

        /// <summary>
        /// CryptoManager fills this by parsing the certificate's ExpirationDateTime text with
        /// DateTime.Parse, so how that text is read depends on the current culture.
        /// </summary>
        public DateTime ValidTo {get; private set; }

        public string INN {get; private set; }

    }

    class CryptoManager
    {
        ///<summary> Плагин криптографии. </summary>
        private Plugin.TORVOVIAObject _CryptoPlugin;

        /// <summary>
        /// Releases the extension through the dispatcher when the manager is garbage-collected. The
        /// catch matters because an exception escaping a finalizer terminates the process.
        /// </summary>
        ~CryptoManager()
        {
            try
            {
                if (_CryptoPlugin != null)
                {
                    Program.Dispatcher.ReleaseExtension(_CryptoPlugin);
                }
            }
            catch (Exception exc)
            {
                Log.WriteError(exc.ToString());
            }
        }

        /// <summary> Получить список криптопровайдеров. </summary>
        /// <returns> Возвращает список криптопровайдеров. </returns>
        public List<string> GetCryptoProviders()
        {
            List<string> providerlist = new List<string>();

            // If the extension cannot be loaded or the call fails, the list comes back empty,
            // never null.
            try
            {
                string[] providerNames = (string[])_CallCryptoPlugin<string[]>("GetProviderNames");

                foreach (string providerName in providerNames)
                    providerlist.Add(providerName);
            }
            catch (Exception exc)
            {
                Log.WriteError(exc.ToString());
            }

            return providerlist;
        }

        /// <summary> Получить список контейнеров. </summary>
        public List<CertificateInfo> GetCertificates()
        {
            List<CertificateInfo> cinfolist = new List<CertificateInfo>();

            // The outer try covers loading the extension and listing containers. If either fails,
            // the list returned is empty.
            try
            {
                string[] containerNames = (string[])_CallCryptoPlugin<string[]>("GetContainerNames");

                foreach (string containerName in containerNames)
                {
                    // Per-container try: a container whose certificate fails to load, or whose
                    // expiry text does not parse, is logged and skipped while the rest are still
                    // collected. With three containers and the second failing, two entries come
                    // back.
                    try
                    {
                        var cert = _LoadCertificateFromContainer(containerName);
                        var id = _CallCertMethod<String>(cert, "ID");
                        var owner = _CallCertMethod<String>(cert, "FIO");
                        var locality = _CallCertMethod<String>(cert, "LocalityName");
                        var position = _CallCertMethod<String>(cert, "Title");
                        var organization = _CallCertMethod<String>(cert, "OrganizationName");
                        var validTo = _CallCertMethod<String>(cert, "ExpirationDateTime");
                        var INN = _CallCertMethod<String>(cert, "INN");
                        
                        // DateTime.Parse throws FormatException on unrecognised text, and the
                        // inner catch turns that into a skipped container.
                        var validToDateTime = DateTime.Parse(validTo);
                        var certificateInfo = new CertificateInfo(id, containerName, owner, position, organization, validToDateTime, INN);

                        cinfolist.Add(certificateInfo);
                    }
                    catch (Exception exc)
                    {
                        Log.WriteError(exc.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                Log.WriteError(exc.ToString());
            }

            return cinfolist;
        }

        /// <summary>
        /// Reads the same fields as GetCertificates for a single container, but returns null when
        /// anything fails, so callers must check for null.
        /// </summary>
        public CertificateInfo GetCertificateInfo(string containerName)
        {
            try
            {
                var cert = _LoadCertificateFromContainer(containerName);

                var id = _CallCertMethod<String>(cert, "ID");
                var owner = _CallCertMethod<String>(cert, "FIO");
                var locality = _CallCertMethod<String>(cert, "LocalityName");
                var position = _CallCertMethod<String>(cert, "Title");
                var organization = _CallCertMethod<String>(cert, "OrganizationName");
                var validTo = _CallCertMethod<String>(cert, "ExpirationDateTime");
                var INN = _CallCertMethod<String>(cert, "INN");

                var validToDateTime = DateTime.Parse(validTo);
                return new CertificateInfo(id, containerName, owner, position, organization, validToDateTime, INN);
            }
            catch (Exception exc)
            {
                Log.WriteError(String.Format("Не удалось получить информацию о сертификате. Ошибка: {0}.", exc));
                return null;
            }
        }

        /// <summary> Получить сертификат. </summary>
        /// <remarks> Необходимо для передачи серверу подписанных запросов. </remarks>
        /// <param name="containerName">Имя контейнера.</param>
        public string GetCertDataAsBase64(string containerName)
        {
            string certDataAsBase64 = null;
            try
            {
                // A fresh certificate object is loaded each time. CertificateGetPrivateKey is then
                // called with it and the container name before Store is read, and that call's
                // return value is ignored.
                var cert = _LoadCertificateFromContainer(containerName);
                _CallCryptoPlugin<object>("CertificateGetPrivateKey", new object[] { cert, containerName });
                certDataAsBase64 = _CallCertMethod<String>(cert, "Store");
            }   
            catch (Exception exc)
            {
                Log.WriteError(exc.ToString());
            }

            // Stays null if any step above threw.
            return certDataAsBase64;
        }

        /// <summary>Расшифровать данные</summary>
        public string DecryptData(string containerName, string encryptedDataAsBase64)
        {
            string decryptedData = null;
            try
            {
                // Same load-then-private-key sequence as GetCertDataAsBase64. Then the encrypted
                // text and the certificate go to the extension's DecryptData, and null is returned
                // if any step throws.
                var cert = _LoadCertificateFromContainer(containerName);
                _CallCryptoPlugin<object>("CertificateGetPrivateKey", new object[] { cert, containerName });
                decryptedData = _CallCryptoPlugin<String>("DecryptData", new object[] { encryptedDataAsBase64, cert });
            }
            catch (Exception exc)
            {
                Log.WriteError(exc.ToString());
            }

            return decryptedData;
        }

        #region Приватные методы
        /// <summary>
        /// Takes the highest installed version of an extension whose name contains
        /// AltaLia; throws PluginException if there is none.
        /// </summary>
        public void _FindAndLoadCryptoPlugin()
        {
            Version version = null;
            // The extension list is read from Dispatcher, while loading and calls go through
            // Program.Dispatcher.
            List<ExtensionInfo> installedExtensions = Dispatcher.GetExtensionsList();

            foreach (ExtensionInfo extensionInfo in installedExtensions)
            {
                if (extensionInfo.Name.Contains("AltaLia"))
                {
                    // System.Version compares component by component numerically, so 1.10.0 beats
                    // 1.9.5. A malformed version string makes this constructor throw and aborts
                    // the whole search.
                    Version newversion = new Version(extensionInfo.Version);
                    if ((version == null) || (newversion > version))
                    {
                        version = newversion;
                    }
                }
            }

            if (version != null)
            {
                Json.JsonObject start_arguments = new Json.JsonObject();
                // The start arguments carry the chosen version, matching the version passed to
                // GetExtension.
                start_arguments.Add("silent", true);
                start_arguments.Add("pluginName", "AltaLia");
                start_arguments.Add("version", version.ToString());

                _CryptoPlugin = Program.Dispatcher.GetExtension("AltaLia", version.ToString(), start_arguments);
            }
            else
            {
                throw new PluginException("Не удается найти модуль криптографии", null);
            }
        }

        /// <summary>
        /// If the dispatcher reports EXTENSION_MISSED_ERROR, the extension is looked up again and
        /// the call retried once. Any other error, or a failure of the retry itself, propagates to
        /// the caller.
        /// </summary>
        T _CallCryptoPlugin<T>(string method, object[] parameters)
        {
            if (_CryptoPlugin == null)
            {
                // With no matching extension installed this throws PluginException, which reaches
                // the calling public method's catch.
                _FindAndLoadCryptoPlugin();
            }
            try
            {
                return Program.Dispatcher.CallExtensionMethod<T>(_CryptoPlugin, method, parameters);
            }
            catch (TorvoviaException ex)
            {
                if (ex.errorType.Equals("EXTENSION_MISSED_ERROR"))
                {
                    _FindAndLoadCryptoPlugin();
                    if (_CryptoPlugin != null)
                    {
                        return Program.Dispatcher.CallExtensionMethod<T>(_CryptoPlugin, method, parameters);
                    }
                }
                // Rethrows with the original stack trace. It is also reached when the reload
                // leaves the field null.
                throw;
            }
        }

        public T _CallCryptoPlugin<T>(string method)
        {
            return _CallCryptoPlugin<T>(method, new Object[] { });
        }

        /// <summary>
        /// Calls a no-argument method directly on the certificate object. Unlike _CallCryptoPlugin,
        /// there is no reload-and-retry here.
        /// </summary>
        public T _CallCertMethod<T>(Plugin.TORVOVIAObject cert, string methodName)
        {
            return Program.Dispatcher.CallExtensionMethod<T>(cert, methodName, new Object[] { });
        }

        /// <summary>
        /// NewCertificate creates an empty certificate object, and the extension then fills it from
        /// the named container, so the two calls must run in this order.
        /// </summary>
        private TORVOVIAObject _LoadCertificateFromContainer(string containerName)
        {
            var cert = _CallCryptoPlugin<Plugin.TORVOVIAObject>("NewCertificate");
            _CallCryptoPlugin<object>("LoadCertificateFromContainer", new object[] { containerName, cert, 0 });

            return cert;
        }
        #endregion
    }
}
