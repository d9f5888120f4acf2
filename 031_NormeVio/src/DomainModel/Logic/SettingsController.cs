/*
 * SettingsController reads and writes the disk client's settings, which are held in the
 * application's GlobalSettings instance. ReadSettings builds a TORVOVIADiskSettings object from
 * the stored screenshot JSON and, if asked, from the stored account JSON. The stored accounts are
 * supplemented with the accounts returned by the AccountService extension through the plugin
 * dispatcher. SaveSettings turns a settings object back into JSON, writes it into GlobalSettings
 * and persists it.
 */
using Json;
using Lib;
using Plugin;
using System;
using System.Collections.Generic;
using NormeVio.Common;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Models;

namespace NormeVio.DomainModel.Logic
{
    public class SettingsController : ISettingsController
    {
        public const string TORVOVIADiskSettingsFileName = "disk_settings.json";

        //Сервис получения подгружаемых настроек
        private const string ACCOUNT_SERVICE_NAME = "AccountService";
        /// <summary>
        /// The extension is requested by this name and version together.
        /// </summary>
        private const string ACCOUNT_SERVICE_VERSION = "1.0.0.0";

        #region ISettingsController

        /// <summary>
        /// Возвращает настройки клиента sbisdisk
        /// </summary>
        /// <returns></returns>
        public TORVOVIADiskSettings ReadSettings(bool readAccounts = true)
        {
            try
            {
                var settings = new TORVOVIADiskSettings();
                var globalSettings = TORVOVIAPluginGlobalContext.Instance.ApplicationController.GetInstance<GlobalSettings>();

                JsonObject screenshotSettings = globalSettings.SCREENSHOTSETTINGS;
                // The screenshot settings are parsed first, and only then filled in with
                // additional info from the same JSON.
                settings.SetScreenshotFromJSON(screenshotSettings);
                settings.FillAdditionalScreenshotInfo(screenshotSettings);

                // Passing false skips both the stored accounts and the call to the account
                // service.
                if (readAccounts)
                {
                    // The stored collection is copied into a new list before it is handed on.
                    List<JsonObject> accountSettings = new List<JsonObject>(globalSettings.SBISDISKSETTINGS);

                    //запросим данные аккаунтов сервиса аккаунтов
                    List<JsonObject> accountsFromService = GetAccountsByAccountService();

                    settings.SetAccountsFromJSON(accountSettings);
                    // The accounts from the service are applied after the stored accounts have
                    // been set, so they supplement the stored data. If the service fails, this
                    // list is empty.
                    settings.FillAdditionalAccountsInfo(accountsFromService);
                }

                return settings;
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
            }
            //В случае ошибки не возвращается дефолтная структура, 
            //чтобы не вносить изменения с проблемами при парсинге
            return null;
        }

        /// <summary>
        /// Возвращает список аккаунтов пользователя через сервис аккаунтов
        /// </summary>
        /// <returns></returns>
        public List<JsonObject> GetAccountsByAccountService()
        {
            List<JsonObject> accounts = new List<JsonObject>();

            TORVOVIAObject accountsExtension = null;
            try
            {
                // When the extension cannot be obtained, an error is logged and an empty list is
                // returned. Nothing needs releasing in that case.
                accountsExtension = TORVOVIAPluginGlobalContext.Instance.DispatcherGetExtension(ACCOUNT_SERVICE_NAME, ACCOUNT_SERVICE_VERSION, new JsonObject());
                if (accountsExtension == null)
                {
                    LogWriter.Instance.Write($"Не удалось получить Extension: {ACCOUNT_SERVICE_NAME}", LogType.Error);
                    return accounts;
                }
                object ret = TORVOVIAPluginGlobalContext.Instance.DispatcherCallExtensionMethod(accountsExtension, "GetAccounts");
                // Only a JsonArray result is used. Null or any other type yields an empty list.
                if (ret != null && ret is JsonArray)
                {
                    foreach (var account in (ret as JsonArray))
                    {
                        // An element that is not a JsonObject is added as null.
                        accounts.Add(account as JsonObject);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);                
            }
            finally
            {
                // The extension is released on both the success path and the exception path.
                if (accountsExtension != null)
                {
                    TORVOVIAPluginGlobalContext.Instance.DispatcherReleaseExtension(accountsExtension);
                }
            }
            return accounts;
        }

        /// <summary>
        /// Обновление настроек
        /// </summary>
        /// <param name="settings"></param>
        /// <returns>0 - успешное обновление. иначе -1...</returns>
        public int SaveSettings(TORVOVIADiskSettings settings)
        {
            try
            {
                //получаем настройки
                var globalSettings = TORVOVIAPluginGlobalContext.Instance.ApplicationController.GetInstance<GlobalSettings>();
                // Both JSON values are built before anything is assigned, so an exception here
                // leaves GlobalSettings unchanged.
                List<JsonObject> accountsJSON = settings.GetAccountsAsJSON();
                JsonObject screenshotJSON = settings.GetScreenshotAsJSON();
                //добавляем новые настройки и сохраняем
                globalSettings.SBISDISKSETTINGS = accountsJSON;
                globalSettings.SCREENSHOTSETTINGS = screenshotJSON;
                // Up to this point the changes exist only in memory. This call persists them.
                TORVOVIAPluginGlobalContext.Instance.SaveSettings(true);
                return 0;
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
            }
            return -1;
        }

        #endregion
    }
}
