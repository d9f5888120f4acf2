using System;
using Json;
using Lib;
using Plugin;

namespace Launcher
{
    /// <summary>
    /// Доступ лаунчера к учетным записям: каждый метод вызывает одноименный метод сервиса
    /// AccountService через диспетчер.
    /// </summary>
    internal class AccountManager
    {
        private const string ACCOUNT_SERVICE_NAME = "AccountService";
        private const string ACCOUNT_SERVICE_VERSION = "1.0.0.0";

        /// <summary> Список инициализированных аккаунтов. </summary>
        public JsonObject[] GetAccounts()
        {
            return _Call<JsonObject[]>("GetAccounts");
        }

        /// <summary> Аккаунт или null, если его нет. </summary>
        public JsonObject GetAccount(AccountID accountID)
        {
            return _Call<JsonObject>("GetAccount", accountID);
        }

        /// <summary> Значение дополнительного параметра или null. </summary>
        public IJsonType GetOptionValue(AccountID accountID, string optionKey)
        {
            return _Call<IJsonType>("GetOptionValue", accountID, optionKey);
        }

        public void SetOptionValue(AccountID accountID, string optionKey, IJsonType optionValue)
        {
            _Call<object>("SetOptionValue", accountID, optionKey, optionValue);
        }

        /// <summary>
        /// Асинхронная аутентификация по паролю; результат приходит событием account_updated или
        /// account_error с тем же guiQueryID.
        /// </summary>
        public void AutentificateByPassword(string url, string login, string password, JsonObject accountOptions, string guiQueryID)
        {
            _Call<object>("AutentificateByPassword", url, login, password, accountOptions, guiQueryID);
        }

        /// <summary>
        /// Асинхронная аутентификация по сертификату; результат приходит событием account_updated
        /// или account_error с тем же guiQueryID.
        /// </summary>
        public void AutentificateByCertificate(string url, string certContainerName, JsonObject accountOptions, string guiQueryID)
        {
            _Call<object>("AutentificateByCertificate", url, certContainerName, accountOptions, guiQueryID);
        }

        public bool UpdateAccountOptionsAsync(AccountID accountID, JsonObject accountOptions, string guiQueryID)
        {
            return _Call<bool>("UpdateAccountOptionsAsync", accountID, accountOptions, guiQueryID);
        }

        public void RemoveAccountAsync(AccountID accountID)
        {
            _Call<object>("RemoveAccountAsync", accountID);
        }

        public void ReauthorizeAccountAsync(AccountID accountID)
        {
            _Call<object>("ReauthorizeAccountAsync", accountID);
        }

        /// <summary> Удаляет все аккаунты из настроек сервиса. </summary>
        public void ResetSettings()
        {
            _Call<object>("ResetSettings");
        }

        /// <summary>
        /// Сервис берется у диспетчера на время одного вызова и отдается обратно и при ошибке.
        /// </summary>
        private T _Call<T>(string method, params object[] args)
        {
            TORVOVIAObject accountService = null;
            try
            {
                accountService = Program.Dispatcher.GetExtension(ACCOUNT_SERVICE_NAME, ACCOUNT_SERVICE_VERSION, new JsonObject());
                return Program.Dispatcher.CallExtensionMethod<T>(accountService, method, args);
            }
            finally
            {
                if (accountService != null)
                {
                    Program.Dispatcher.ReleaseExtension(accountService);
                }
            }
        }
    }
}
