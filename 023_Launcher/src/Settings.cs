/*
 * Holds the launcher's settings as a lazily created singleton that extends GlobalSettings, backed
 * by settings.json in the application base directory. On first access _Init applies defaults,
 * merges settings.json over them, then merges a one-shot _settings.json if present and deletes
 * that file. Each merge turns current values into a JsonObject through a plain GlobalSettings
 * copy, overlays incoming keys recursively, deserializes the result, copies it back field by field
 * with reflection and saves. Public members take the static _Padlock. Monitor locks can be
 * re-entered by the same thread, so the nested calls made while holding it do not deadlock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

using Lib;

using Json;
using plugin = Plugin;


namespace Launcher
{
    public sealed class Settings: GlobalSettings
    {
        #region .ctor
        private
        Settings()
        {
        }

        private
        static Settings _Instance = null;
        private
        static readonly object _Padlock = new object();

        public
        static
        Settings Instance
        {
            get
            {
                // Creation and _Init both run under _Padlock, and _Init takes the same lock again
                // on the same thread.
                lock (_Padlock)
                {
                    if (_Instance == null)
                    {
                        _Instance = new Settings();
                        _Instance._Init();
                    }

                    return _Instance;
                }
            }
        }
        #endregion

        /// <summary>
        /// Copies every public field declared on GlobalSettings from the singleton, not from this,
        /// into a new base-type object. Only fields are copied, so a setting declared as a property
        /// would be skipped.
        /// </summary>
        public
        GlobalSettings ToGlobalSettings()
        {
            var gs = new GlobalSettings();

            var fields = gs.GetType().GetFields();
            foreach (var field in fields)
            {
                field.SetValue(gs, field.GetValue(_Instance));
            }

            return gs;
        }


        /// <summary>
        /// Reverse of ToGlobalSettings: the fields of gs's runtime type are copied onto the
        /// singleton.
        /// </summary>
        public
        void FromGlobalSettings(GlobalSettings gs)
        {
            var fields = gs.GetType().GetFields();
            foreach (var field in fields)
            {
                field.SetValue(_Instance, field.GetValue(gs));
            }
        }


        public
        bool Save()
        {
            lock (_Padlock)
            {
                return _WriteSettingsFile();
            }
        }


        public
        static
        void SetManualProxySettings(string address, UInt16 port, string login = null, string password = null)
        {
            lock (_Padlock)
            {
                var instance = Instance;

                // An empty address or port 0 is logged and leaves every proxy setting unchanged.
                if (string.IsNullOrEmpty(address)
                    ||
                    port == 0
                )
                {
                    Log.WriteError(string.Format(
                        "invalid parameters. address = {0}, port = {1}",
                        address,
                        port)
                    );
                    return;
                }

                // Switches to manual mode, turns a null login or password into an empty string,
                // and saves immediately.
                instance.PROXY_MODE = ProxyMode.Manual.ToString();
                instance.PROXY_ADDRESS = address;
                instance.PROXY_PORT = port;
                instance.PROXY_LOGIN = login == null ? string.Empty : login;
                instance.PROXY_PASSWORD = password == null ? string.Empty : password;

                instance.Save();
            }
        }


        public
        void UpdateFields(JsonObject fieldsToUpdate)
        {
            lock (_Padlock)
            {
                // The merge also saves, so updated fields are written to settings.json unless
                // merging fails.
                _MergeFromJsonObject(fieldsToUpdate);
            }
        }


        public
        void ResetSettings()
        {
            lock (_Padlock)
            {
                // Defaults replace every field, including window position and disk settings,
                // before the file is rewritten.
                _DefaultSettings();
                Save();
            }
        }


        public
        static
        List<JsonObject> GetTorvoviaDiskSettings()
        {
            lock (_Padlock)
            {
                // Returns a new list, so adding or removing items leaves the stored list
                // unchanged. The JsonObject items themselves are shared.
                var settings = new List<JsonObject>(Instance.SBISDISKSETTINGS);
                return settings;
            }
        }


        public
        static
        JsonObject GetTorvoviaDiskScreenshotSettings()
        {
            lock (_Padlock)
            {
                // Returns the stored object itself, not a copy.
                var settings = Instance.SCREENSHOTSETTINGS;
                return settings;
            }
        }


        public
        static
        void SetTorvoviaDiskSettings(List<JsonObject> settings)
        {
            lock (_Padlock)
            {
                // Both setters store the passed reference and save at once.
                Instance.SBISDISKSETTINGS = settings;
                Instance.Save();
            }
        }


        public
        static
        void SetTorvoviaDiskScreenshotSettings(JsonObject settings)
        {
            lock (_Padlock)
            {
                Instance.SCREENSHOTSETTINGS = settings;
                Instance.Save();
            }
        }


        private
        void _Init()
        {
            lock (_Padlock)
            {
                // The one-shot file is merged after settings.json, so its values win where both
                // set the same key.
                _ReadSettingsFile();
                _MergeFromAdSettings();
            }
        }


        private
        void _DefaultSettings()
        {
            /* !!! ВСЕ параметры должны начинаться на UPPERCASE, иначе
             * юнит-тесты их увидят как внутренние поля!
             */

            lock (_Padlock)
            {
                UPDATE_URL = @"update.example/versions/3.0/online/";
                UPDATE_USE_CDN = true;
                LOAD_DEVELOPER_INSTALLER = false;
                LOAD_DEVELOPER_PLUGINS = false;
                UPDATE_TIMEOUT = 3600;
                PLATFORM = "4";
                VERSION_REMOTE = string.Empty;
                PROGRAM_NAME = @"TorvoviaPluginUpdate.exe";
                VERSION_NAME = @"TorvoviaPlugin_version.txt";
                UPDATE_DOWNLOADED_INSTALLER_MINIINFO = "";
                HUNGUP_METHOD_TIMEOUT = 30;
                PROXY_MODE = ProxyMode.Auto.ToString();
                PROXY_ADDRESS = string.Empty;
                PROXY_PORT = 8080;
                PROXY_LOGIN = string.Empty;
                PROXY_PASSWORD = string.Empty;
                UPDATE_TIMEOUT_DOWNLOAD_MIN = 40;
                UPDATE_TIMEOUT_TRY_INSTALL_MIN = 60;
                UPDATE_TIMEOUT_DISPATCHER_BUSY_MIN = 5;
                SBISDISKSETTINGS = new List<JsonObject>();
                SCREENSHOTSETTINGS = new JsonObject();
                ADD_ACCOUNTS_BY_BROWSER_DATA = true;
                ADD_TEST_ACCOUNTS_BY_BROWSER_DATA = false;
                USE_SOUND = true;
                MAIN_WINDOW_AUTOZISE = false;
                MAIN_WINDOW_ALWAYS_ON_TOP = false;
                SHOW_POPUP_MESSAGE = true;
                SHOW_SYSTEM_INFO_NOTIFICATIONS = true;
                DONT_SHOW_MORE_AS_N_NOTIFICATIONS = true;
                MAIN_WINDOW_HEIGHT = 295;
                MAIN_WINDOW_WIDTH = 380;
                // Places the window at the bottom-right of the primary working area. For example,
                // a 1920x1040 area gives Y = 1040 - 295 = 745 and X = 1920 - 380 = 1540.
                MAIN_WINDOW_Y_POSITION = Screen.PrimaryScreen.WorkingArea.Bottom - MAIN_WINDOW_HEIGHT;
                MAIN_WINDOW_X_POSITION = Screen.PrimaryScreen.WorkingArea.Right - MAIN_WINDOW_WIDTH;
            }
        }


        /// <summary>
        /// Overlays from onto to in place. Keys missing in to are added, matching object values
        /// merge recursively, matching other types are replaced, and mismatched types keep the old
        /// value. Example: to {"A":{"x":1,"y":2},"B":1} and from {"A":{"y":3},"B":"s","C":true}
        /// give {"A":{"x":1,"y":3},"B":1,"C":true}.
        /// </summary>
        private
        void _Merge(JsonObject to, JsonObject from)
        {
            foreach (var fromType in from)
            {
                // Если есть такое поле, то возможно нужно объединять детали. Объединиться могут только поля типа JsonObject.
                if (to.ContainsKey(fromType.Key))
                {
                    var toJsonTypeCode = to[fromType.Key].JsonTypeCode;
                    var fromJsonTypeCode = fromType.Value.JsonTypeCode;

                    if (toJsonTypeCode == fromJsonTypeCode
                        && toJsonTypeCode == JsonTypeCode.Object
                    )
                    {
                        _Merge((JsonObject)to[fromType.Key], (JsonObject)fromType.Value);
                    }
                    else if (toJsonTypeCode == fromJsonTypeCode)
                    {
                        to[fromType.Key] = fromType.Value;
                    }
                }
                else
                {
                    to[fromType.Key] = fromType.Value;
                }
            }
        }


        private
        void _MergeFromJsonObject(JsonObject from)
        {
            try
            {
                // Round-tripping through GlobalSettings makes the JsonObject keys match the
                // serialized field names that incoming JSON has to use.
                var to = _Instance.ToGlobalSettings();
                var toJsonObject = JsonConvert.ConvertToJsonObject(to);

                _Merge(toJsonObject, from);

                // The singleton is changed only after the merge and deserialization succeed;
                // failures are logged and nothing is saved.
                _Instance.FromGlobalSettings(JsonConvert.Deserialize<GlobalSettings>(toJsonObject));
                Save();
            }
            catch (Exception ex)
            {
                Log.WriteError("Не удалось соединить настройки: " + ex);
            }
        }


        private
        void _MergeFromAdSettings()
        {
            try
            {
                var appBaseDir = AppDomain.CurrentDomain.BaseDirectory;
                var updateSettings = Path.Combine(appBaseDir, "_settings.json");
                var data = "{}";

                if (!File.Exists(updateSettings))
                {
                    return;
                }

                data = File.ReadAllText(updateSettings);
                // Empty content, or content not starting with '{', is deleted without being
                // merged.
                if (data.Length == 0
                    || data[0] != '{'
                )
                {
                    Helpers.DeleteFile(updateSettings);
                    return;
                }

                _MergeFromJsonObject(JsonConvert.Deserialize<global::Json.JsonObject>(data));

                // защита от многократного обновления
                Helpers.DeleteFile(updateSettings);
            }
            catch (Exception ex)
            {
                Log.WriteError("Не удалось соединить настройки: " + ex);
            }
        }


        private
        void _ReadSettingsFile()
        {
            // Defaults are applied first, so a missing, empty or malformed file leaves them in
            // place.
            _DefaultSettings();

            try
            {
                var appBaseDir = AppDomain.CurrentDomain.BaseDirectory;
                var settings = Path.Combine(appBaseDir, "settings.json");
                var data = "";

                if (File.Exists(settings))
                {
                    data = File.ReadAllText(settings);
                }

                if (data.Length == 0
                    || data[0] != '{'
                )
                {
                    /**
                     * На некоторых машинах файл настроек состоит из одних нулевых символов.
                     * Это может приводить к мелким трудно уловимым багам.
                     */
                    return;
                }

                var settingsObj = JsonConvert.Deserialize<JsonObject>(data);
                // Merging also saves, so reading a valid file rewrites it from the merged values.
                _MergeFromJsonObject(settingsObj);
            }
            catch (Exception ex)
            {
                Log.WriteError("Не удалось прочитать настройки: " + ex);
            }
        }


        private
        bool _WriteSettingsFile()
        {
            try
            {
                var appBaseDir = AppDomain.CurrentDomain.BaseDirectory;
                var setting =  Path.Combine(appBaseDir, "settings.json");
                
                // The file is opened with OpenOrCreate and shared read-write. Success returns
                // true; any exception is logged and returns false.
                var fileStream = new FileStream(setting, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                using (var fStreamWriter = new StreamWriter(fileStream))
                {
                    string settingJson;
                    var globalSettings = _Instance.ToGlobalSettings();

                    settingJson = JsonConvert.Serialize(globalSettings, true);

                    fStreamWriter.Write(settingJson);
                    fileStream.SetLength(fileStream.Position);

                    fStreamWriter.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Не удалось записать настройки: " + ex);
            }

            return false;

        }
    }
}
