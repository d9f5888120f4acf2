/*
 * Stores the per-account settings entries, one screenshot settings object and a global settings
 * object, and converts them to and from runtime account objects and JsonObject data. Loading runs
 * in steps. SetAccounts or SetAccountsFromJSON first creates or refills SettingsAccounts.
 * FillAdditionalAccountsInfo then adds names and SID, matching by UUID. SetScreenshotFromJSON
 * creates SettingsScreenshot, which FillAdditionalScreenshotInfo later overwrites. The lookup
 * updaters, GetAccounts and GetAccountsAsJSON all read SettingsAccounts, so one of the two account
 * setters must have run before them. The screenshot getters and fillers dereference
 * SettingsScreenshot, so it must be assigned before they run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Json;
using NormeVio.Common;

namespace NormeVio.DomainModel.Models
{
    /// <summary>
    /// Настройки
    /// </summary>
    public class TORVOVIADiskSettings
    {
        /// <summary>
        /// Массив настроек для аккаунтов
        /// </summary>
        public List<TORVOVIADiskSettingsAccountInfo> SettingsAccounts;

        /// <summary>
        /// Null until SetScreenshotFromJSON or a direct assignment. SetScreenshotSetting only
        /// copies into an existing instance and never creates one.
        /// </summary>
        public TORVOVIADiskScreenshotSetting SettingsScreenshot; // скриншот - который в списки не уложить

        /// <summary>
        /// Глобальные конфигурации
        /// </summary>
        private TORVOVIADiskGlobalSettings _globalSettings = new TORVOVIADiskGlobalSettings();

        /// <summary>
        /// Получить глобальные конфигурации
        /// </summary>
        /// <returns>Возвращает глобальные конфигурации</returns>
        public TORVOVIADiskGlobalSettings GetGlobalSettings()
        {
            // Returns the stored instance itself, so the caller's changes to it affect these
            // settings.
            return _globalSettings;
        }

        /// <summary>
        /// Задать глобальные конфигурации
        /// </summary>
        /// <param name="globalSettings">Глобальные конфигурации</param>
        public void SetGlobalSettings(TORVOVIADiskGlobalSettings globalSettings)
        {
            // Stores the reference as given, with no copy or null check.
            _globalSettings = globalSettings;
        }

        /// <summary>
        /// Установить список аккаунтов
        /// </summary>
        /// <param name="accounts"></param>
        public void SetAccounts(List<TORVOVIADiskAccountInfo> accounts)
        {
            // Init empties any existing list, so this call replaces all entries instead of merging
            // them.
            Init();
            foreach (TORVOVIADiskAccountInfo account in accounts)
            {
                // Only the fields below are copied. FirstName, LastName, MiddleName and the SID
                // stay unset until FillAdditionalAccountsInfo fills them.
                TORVOVIADiskSettingsAccountInfo settingAccount = new TORVOVIADiskSettingsAccountInfo();

                settingAccount.Domain = account.Domain;
                settingAccount.UUID = account.UUID;

                settingAccount.IsPaused = account.IsPaused;
                settingAccount.IsPersonalCabinet = account.IsPersonalCabinet;
                settingAccount.NotUsed = account.NotUsed;
                settingAccount.SyncPath = account.SyncPath;
                settingAccount.MaxQuotaSize = account.MaxQuotaSize;
                settingAccount.UsedSpaceSize = account.UsedSpaceSize;
                settingAccount.NameLink = account.NameLink;

                SettingsAccounts.Add(settingAccount);
            }
        }

        /// <summary>
        /// Обновить информацию аккаунта
        /// </summary>
        /// <param name="account"></param>
        public void SetAccounts(TORVOVIADiskAccountInfo account)
        {
            // An entry matches only when both Domain and UUID are equal, and Find returns the
            // first match. If nothing matches, the call changes nothing and adds no entry.
            TORVOVIADiskSettingsAccountInfo settingAccount = SettingsAccounts.Find(c => c.Domain == account.Domain && c.UUID == account.UUID);
            if (settingAccount != null)
            {
                // Domain and UUID are reassigned with the same values they were matched on, so
                // they do not change here.
                settingAccount.Domain = account.Domain;
                settingAccount.UUID = account.UUID;

                settingAccount.IsPaused = account.IsPaused;
                settingAccount.IsPersonalCabinet = account.IsPersonalCabinet;
                settingAccount.NotUsed = account.NotUsed;
                settingAccount.SyncPath = account.SyncPath;
                settingAccount.MaxQuotaSize = account.MaxQuotaSize;
                settingAccount.UsedSpaceSize = account.UsedSpaceSize;
                settingAccount.NameLink = account.NameLink;
            }
        }

        /// <summary>
        /// Обновить информацию аккаунта
        /// </summary>
        /// <param name="account"></param>
        public void SetAccounts(TORVOVIADiskAccountInfo account, List<TORVOVIADiskAccountInfo> accounts)
        {
            // Every pass looks up the listed account by Domain and UUID and copies its NameLink.
            foreach (TORVOVIADiskAccountInfo info in accounts)
            {
                TORVOVIADiskSettingsAccountInfo settingAccount = SettingsAccounts.Find(c => c.Domain == info.Domain && c.UUID == info.UUID);
                // Listed accounts with no matching entry are skipped. Only NameLink changes on
                // matched entries.
                if (settingAccount != null)
                {
                    settingAccount.NameLink = info.NameLink;
                }
            }
        }

        /// <summary>
        /// Обновить информацию скриншота
        /// </summary>
        /// <param name="screenshot"></param>
        public void SetScreenshotSetting(TORVOVIADiskScreenshotSetting screenshot)
        {
            // Values are copied into the existing object instead of replacing the reference, so
            // code that already holds SettingsScreenshot sees the new values. When it is null, the
            // call does nothing.
            if (SettingsScreenshot != null)
            {
                SettingsScreenshot.WindowScreen = screenshot.WindowScreen;
                SettingsScreenshot.FullScreen = screenshot.FullScreen;
                SettingsScreenshot.AreaScreen = screenshot.AreaScreen;

                SettingsScreenshot.UseScreenshot = screenshot.UseScreenshot;
                SettingsScreenshot.UseDefaultHotkey = screenshot.UseDefaultHotkey;
                SettingsScreenshot.UseFullScreen = screenshot.UseFullScreen;
                SettingsScreenshot.UseAreaScreen = screenshot.UseAreaScreen;
                SettingsScreenshot.UseWindowScreen = screenshot.UseWindowScreen;                
            }
        }

        /// <summary>
        /// Инициализация коллекции в случае установки списка аккаунтов или загрузке настроек не конфигурационного файла
        /// </summary>
        private void Init()
        {
            // Clear keeps the same list instance, so any caller still holding the old reference
            // sees it emptied.
            if (SettingsAccounts != null)
            {
                SettingsAccounts.Clear();
            }
            else
            {
                SettingsAccounts = new List<TORVOVIADiskSettingsAccountInfo>();
            }
        }

        /// <summary>
        /// Установить аккаунты из JSON объекта
        /// </summary>
        /// <param name="objects">Массив JSON объектов</param>
        public void SetAccountsFromJSON(List<JsonObject> objects)
        {
            // A null argument leaves the current entries untouched. An empty list still goes
            // through Init and clears them.
            if (objects != null)
            {
                Init();
                foreach (JsonObject jsonSettingAccount in objects)
                {
                    // Each entry is built by the JSON constructor, which logs fields it cannot
                    // read and leaves them at their defaults instead of skipping the entry.
                    TORVOVIADiskSettingsAccountInfo settingAccount = new TORVOVIADiskSettingsAccountInfo(jsonSettingAccount);
                    SettingsAccounts.Add(settingAccount);
                }
            }
        }

        /// <summary>
        /// Установить скриншоты из JSON объекта
        /// </summary>
        /// <param name="objects">Объект несущий скриншоты</param>
        public void SetScreenshotFromJSON(JsonObject objects)
        {
            // Unlike SetScreenshotSetting, this replaces the object. Fields missing from the JSON
            // stay null or false.
            if (objects != null)
            {
                SettingsScreenshot = new TORVOVIADiskScreenshotSetting(objects);
            }
        }

        /// <summary>
        /// Получить аккаунт из JSON
        /// </summary>
        /// <returns>Возвращает аккаунт в виде JSON объекта</returns>
        public List<JsonObject> GetAccountsAsJSON()
        {
            // GetJSON writes neither names nor SID, so these objects hold only the fields
            // SetAccountsFromJSON reads back.
            List<JsonObject> jsonObjects = new List<JsonObject>();
            foreach (TORVOVIADiskSettingsAccountInfo account in SettingsAccounts)
            {
                jsonObjects.Add(account.GetJSON());
            }
            return jsonObjects;
        }

        /// <summary>
        /// Получить скриншот из JSON
        /// </summary>
        /// <returns>Возвращает скриншот в виде JSON объекта</returns>
        public JsonObject GetScreenshotAsJSON()
        {
            // Uses the same eight key names that the screenshot JSON constructor and
            // GetParamsFromScreenshotJSON read, so the output can be loaded again with either of
            // them.
            JsonObject jsonObject = new JsonObject()
            {
                {"FullScreen", SettingsScreenshot.FullScreen},
                {"AreaScreen", SettingsScreenshot.AreaScreen},
                {"WindowScreen", SettingsScreenshot.WindowScreen},
                {"UseScreenshot", SettingsScreenshot.UseScreenshot},
                {"UseDefaultHotkey", SettingsScreenshot.UseDefaultHotkey},
                {"UseFullScreen", SettingsScreenshot.UseFullScreen},
                {"UseAreaScreen", SettingsScreenshot.UseAreaScreen},
                {"UseWindowScreen", SettingsScreenshot.UseWindowScreen}
            };
            return jsonObject;
        }

        /// <summary>
        /// Получить скриншот
        /// </summary>
        /// <returns>Возвращает скриншот</returns>
        public TORVOVIADiskScreenshotSetting GetScreenshotSetting()
        {
            // Returns a separate copy, so edits to it reach the stored settings only through
            // SetScreenshotSetting.
            return new TORVOVIADiskScreenshotSetting()
            {
                AreaScreen = SettingsScreenshot.AreaScreen,
                FullScreen = SettingsScreenshot.FullScreen,
                WindowScreen = SettingsScreenshot.WindowScreen,
                UseScreenshot = SettingsScreenshot.UseScreenshot,
                UseDefaultHotkey = SettingsScreenshot.UseDefaultHotkey,
                UseFullScreen = SettingsScreenshot.UseFullScreen,
                UseAreaScreen = SettingsScreenshot.UseAreaScreen,
                UseWindowScreen = SettingsScreenshot.UseWindowScreen
            };
        }

        /// <summary>
        /// Получить массив аккаунтов
        /// </summary>
        /// <returns>Возвращает массив аккаунтов</returns>
        public List<TORVOVIADiskAccountInfo> GetAccounts()
        {
            // New runtime account objects are created on every call, so changing them does not
            // alter SettingsAccounts.
            List<TORVOVIADiskAccountInfo> accounts = new List<TORVOVIADiskAccountInfo>();
            foreach (TORVOVIADiskSettingsAccountInfo settingAccount in SettingsAccounts)
            {
                TORVOVIADiskAccountInfo account = new TORVOVIADiskAccountInfo();

                // The names come from FillAdditionalAccountsInfo and stay null for entries it
                // never matched.
                account.FirstName = settingAccount.FirstName;
                account.LastName = settingAccount.LastName;
                account.MiddleName = settingAccount.MiddleName;

                // The SID is private to the entry and can only be read through GetSID.
                account.SID = settingAccount.GetSID();

                //совместное использование UUID могут перестать быть уникальными
                account.UUID = settingAccount.UUID;
                account.Domain = settingAccount.Domain;
                account.IsPaused = settingAccount.IsPaused;
                account.IsPersonalCabinet = settingAccount.IsPersonalCabinet;
                account.NotUsed = settingAccount.NotUsed;
                account.SyncPath = settingAccount.SyncPath;
                account.MaxQuotaSize = settingAccount.MaxQuotaSize;
                account.UsedSpaceSize = settingAccount.UsedSpaceSize;
                account.NameLink = settingAccount.NameLink;

                accounts.Add(account);
            }
            return accounts;
        }

        /// <summary>
        /// Получить параметры аккаунта из JSON объекта
        /// </summary>
        /// <param name="jsonObject">JSON объект</param>
        /// <param name="uuid"></param>
        /// <param name="surname"></param>
        /// <param name="name"></param>
        /// <param name="fathername"></param>
        /// <param name="sid"></param>
        private void GetParamsFromAccoutJSON(JsonObject jsonObject, ref string uuid, ref string surname, ref string name, ref string fathername, ref string sid)
        {
            // Uuid
            try
            {
                // "Uuid" is read without a ContainsKey check. If it is missing or not a string,
                // the error is logged and uuid keeps the caller's value, which is an empty string
                // in FillAdditionalAccountsInfo, so that entry is then skipped.
                uuid = ((JsonString)jsonObject["Uuid"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "Uuid"));
            }
            // Surname
            try
            {
                // Optional keys are checked first, and an absent key yields an empty string. The
                // caller passes the ref arguments so that Surname goes to lastName, Name to
                // firstName and Fathername to middleName.
                surname = jsonObject.ContainsKey("Surname") ? ((JsonString)jsonObject["Surname"]).Value : string.Empty;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "Surname"));
            }
            // Name
            try
            {
                name = jsonObject.ContainsKey("Name") ? ((JsonString)jsonObject["Name"]).Value : string.Empty;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "Name"));
            }
            // Fathername
            try
            {
                fathername = jsonObject.ContainsKey("Fathername") ? ((JsonString)jsonObject["Fathername"]).Value : string.Empty;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "Fathername"));
            }
            // Sid
            try
            {
                // "Xid" and "Sid" share one try block. If any step of the Xid path throws, the Sid
                // read below is skipped as well, and sid keeps its earlier value.
                if (jsonObject.ContainsKey("Xid"))
                {
                    string xid = ((JsonString)jsonObject["Xid"]).Value;
                    // The string is passed through the plugin context's DecodeString, and the
                    // result is parsed as a nested JSON object.
                    xid = TORVOVIAPluginGlobalContext.Instance.DecodeString(xid);

                    JsonObject jsonObject_ = Json.JsonConvert.Deserialize<JsonObject>(xid);
                    string base64 = ((JsonString)jsonObject_["sid"]).Value;
                    // The "sid" value of the nested object is Base64 text. Its bytes are read as
                    // UTF-16 little-endian, which is what Encoding.Unicode uses.
                    byte[] data = Convert.FromBase64String(base64);
                    sid = Encoding.Unicode.GetString(data);
                }
                // When both keys are present, "Sid" is read second and overrides the value taken
                // from "Xid".
                if (jsonObject.ContainsKey("Sid"))
                {
                    sid = ((JsonString)jsonObject["Sid"]).Value;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "Sid"));
            }
        }

        /// <summary>
        /// Заполнить дополнительную информацию об аккаунтах
        /// </summary>
        /// <param name="accounts">Массив JSON объектов</param>
        public void FillAdditionalAccountsInfo(List<JsonObject> accounts)
        {
            // A null list changes nothing. This method expects SettingsAccounts to be filled
            // already, and it adds no entries.
            if (accounts != null)
            {
                foreach (JsonObject jsonObject in accounts)
                {
                    // Every value starts as an empty string, so a field that fails to parse ends
                    // up stored as empty.
                    var lastName = string.Empty;
                    var firstName = string.Empty;
                    var middleName = string.Empty;
                    string uuid = string.Empty;
                    string sid = string.Empty;

                    GetParamsFromAccoutJSON(jsonObject, ref uuid, ref lastName, ref firstName, ref middleName, ref sid);
                    // Objects without a usable "Uuid" cannot be matched to an entry and are
                    // skipped.
                    if (!string.IsNullOrEmpty(uuid))
                    {
                        // Matched by UUID alone, unlike the Domain and UUID match in SetAccounts,
                        // and only the first entry with that UUID is updated.
                        TORVOVIADiskSettingsAccountInfo settingAccount = SettingsAccounts.Find(c => c.UUID == uuid);
                        if (settingAccount != null)
                        {
                            // All three names are overwritten even when their keys were absent, so
                            // a missing key resets the name to an empty string.
                            settingAccount.FirstName = firstName;
                            settingAccount.LastName = lastName;
                            settingAccount.MiddleName = middleName;
                            // Also overwrites the SID with an empty string when neither "Xid" nor
                            // "Sid" was present.
                            settingAccount.SetSID(sid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Получить параметры скриншота из JSON объекта
        /// </summary>
        /// <param name="jsonObject">JSON объект</param>
        /// <param name="fullScreen"></param>
        /// <param name="areaScreen"></param>
        /// <param name="windowScreen"></param>
        /// <param name="useScreenshot"></param>
        /// <param name="useDefaultHotkey"></param>
        /// <param name="useFullScreen"></param>
        /// <param name="useAreaScreen"></param>
        /// <param name="useWindowScreen"></param>
        private void GetParamsFromScreenshotJSON(JsonObject jsonObject, ref string fullScreen, ref string areaScreen, ref string windowScreen,
            ref bool useScreenshot, ref bool useDefaultHotkey, ref bool useFullScreen, ref bool useAreaScreen, ref bool useWindowScreen)
        {
            //Библиотека Dictionary не обрабатывает ситуации когда их попросили вернуть значение по несуществующему ключу. Выбрасывается исключение.
            //Для того что бы бороться с этой проблемой дальше будет применяться предварительная проверка на наличия того ли иного ключа.
            
            // FullScreen
            try
            {
                //Optional
                fullScreen = jsonObject.ContainsKey("FullScreen") ? ((JsonString) jsonObject["FullScreen"]).Value : string.Empty;
            }
            catch (Exception ex)
            {
                // This message uses the account class's InfoTemplate, which has the same text as
                // the screenshot class's template.
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "FullScreen"));
            }
            // AreaScreen
            try
            {
                //Optional
                areaScreen = jsonObject.ContainsKey("AreaScreen") ? ((JsonString)jsonObject["AreaScreen"]).Value : string.Empty;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "AreaScreen"));
            }
            // WindowScreen
            try
            {
                //Optional
                windowScreen = jsonObject.ContainsKey("WindowScreen") ? ((JsonString)jsonObject["WindowScreen"]).Value : string.Empty;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "WindowScreen"));
            }
            // UseScreenshot
            try
            {
                //Optional
                useScreenshot = jsonObject.ContainsKey("UseScreenshot") ? ((JsonBoolean) jsonObject["UseScreenshot"]).Value : false;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "UseScreenshot"));
            }
            // UseDefaultHotkey
            try
            {
                //Optional
                useDefaultHotkey = jsonObject.ContainsKey("UseDefaultHotkey") ? ((JsonBoolean) jsonObject["UseDefaultHotkey"]).Value : false;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "UseDefaultHotkey"));
            }            
            // UseFullScreen
            try
            {
                //Optional
                useFullScreen = jsonObject.ContainsKey("UseFullScreen") ? ((JsonBoolean)jsonObject["UseFullScreen"]).Value : false;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "UseFullScreen"));
            }
            // UseAreaScreen
            try
            {
                //Optional
                useAreaScreen = jsonObject.ContainsKey("UseAreaScreen") ? ((JsonBoolean) jsonObject["UseAreaScreen"]).Value : false;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "UseAreaScreen"));
            }
            // UseWindowScreen
            try
            {
                //Optional
                useWindowScreen = jsonObject.ContainsKey("UseWindowScreen") ? ((JsonBoolean)jsonObject["UseWindowScreen"]).Value : false;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(TORVOVIADiskSettingsAccountInfo.InfoTemplate, "UseWindowScreen"));
            }
        }

        /// <summary>
        /// Заполнить дополнительную информацию о скриншотах
        /// </summary>
        /// <param name="screenshot">Массив JSON объектов</param>
        public void FillAdditionalScreenshotInfo(JsonObject screenshot)
        {
            // A null object changes nothing. A non-null one needs SettingsScreenshot to be
            // assigned already.
            if (screenshot != null)
            {
                // These starting values are what a field keeps when its JSON value has the wrong
                // type, because the parser then logs the error and leaves the variable as it is.
                var fullScreen = "";
                var areaScreen = "";
                var windowScreen = "";
                var useScreenshot = false;
                var useDefaultHotkey = false;
                var useFullScreen = false;
                var useAreaScreen = false;
                var useWindowScreen = false;

                GetParamsFromScreenshotJSON(screenshot, ref fullScreen, ref areaScreen, ref windowScreen, ref useScreenshot,
                    ref useDefaultHotkey, ref useFullScreen, ref useAreaScreen, ref useWindowScreen);

                // All eight fields are overwritten. For input holding only {"UseScreenshot":
                // true}, the hotkey strings become "" and the other flags false. ParseHotKey
                // returns null for "", so GetHotKey then yields an empty list.
                SettingsScreenshot.FullScreen = fullScreen;
                SettingsScreenshot.AreaScreen = areaScreen;
                SettingsScreenshot.WindowScreen = windowScreen;
                SettingsScreenshot.UseScreenshot = useScreenshot;
                SettingsScreenshot.UseDefaultHotkey = useDefaultHotkey;
                SettingsScreenshot.UseFullScreen = useFullScreen;
                SettingsScreenshot.UseAreaScreen = useAreaScreen;
                SettingsScreenshot.UseWindowScreen = useWindowScreen;
            }
        }
    }
}
