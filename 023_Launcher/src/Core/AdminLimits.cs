using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Json;
using Lib;
using System.Linq;

namespace Launcher.Core
{
    /// <summary>
    /// Промежуточное хранилище ограничений админа для данного сеанса
    /// </summary>
    [Serializable]
    public class AdminLimits : IDisposable
    {
        #region Статические методы
        /// <summary>
        /// Путь к файлу с ограничениями/доп.настройками запуска клиента
        /// </summary>
        private static readonly string AdminLimitsFilePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), FileNameWithAdminLimits);
        
        /// <summary>
        /// Имя файла ограничений
        /// </summary>
        private const string FileNameWithAdminLimits = "AdminLimits.json";

        /// <summary>
        /// Структура файла с ограничениями/доп.настройками запуска клиента
        /// </summary>
        private class AdminLimitsFile
        {
            /// <summary>
            /// Белый лист расширений
            /// </summary>
            public string[] EnabledExtensions;

            /// <summary>
            /// Разрешено ли менять список расширений
            /// </summary>
            public bool ExtensionManagementEnabled;

            /// <summary>
            /// Администрирование СБИС плагина
            /// </summary>
            public string[] TorvoviaPluginAdministrationSettings;

            /// <summary>
            /// Создает файл Json из AdminLimits
            /// </summary>
            /// <param name="limits"></param>
            public static AdminLimitsFile Create(AdminLimits limits)
            {
                // Features appear here only when they are off, so an empty array means everything
                // is on. Load reads it back the same way.
                List<string> torvoviaPluginAdministrationSettings = new List<string>();
                if (!limits.GuiVisible)
                {
                    torvoviaPluginAdministrationSettings.Add("GuiInvisible");
                }
                if (!limits.TorvoviaDiskEnabled)
                {
                    torvoviaPluginAdministrationSettings.Add("TorvoviaDiskDisabled");
                }
                return new AdminLimitsFile
                    {
                        EnabledExtensions = limits.EnabledExtensions.ToArray(),
                        TorvoviaPluginAdministrationSettings = torvoviaPluginAdministrationSettings.ToArray(),
                        ExtensionManagementEnabled = limits.ExtensionManagementEnabled
                    };
            }
        }

        #endregion

        #region Конструктор

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="disabledFeatures"></param>
        /// <param name="enabledExtensions"></param>
        /// <param name="extensionManagementEnabled"></param>
        private AdminLimits(string[] disabledFeatures, string[] enabledExtensions, bool extensionManagementEnabled)
        {
            // A non-empty list is read as flags. With an empty list both features stay on, which
            // is also the default when there is no file or it cannot be read.
            List<string> disableFeaturesList = new List<string>(disabledFeatures);
            // для обратной совместимости (раньше не было выставлено "GuiVisible" и "TorvoviaDiskEnabled", была только заведена ячейка "TorvoviaPluginAdminSetting", и она всегда была не пустой, даже когда её не выставлял админ. Такие "пустые" ячейки показывали, что клиент невидимый и диск отключен. )
            if (disabledFeatures.Length > 0)
            {
                GuiVisible = !disableFeaturesList.Contains("GuiInvisible");
                TorvoviaDiskEnabled = !disableFeaturesList.Contains("TorvoviaDiskDisabled");
            }
            // новый вариант
            else
            {
                GuiVisible = true;
                TorvoviaDiskEnabled = true;
            }

            EnabledExtensions = new List<string>(enabledExtensions);
            ExtensionManagementEnabled = extensionManagementEnabled;
        }
        #endregion

        #region Поля
        /// <summary>
        /// Объект для синхронизации доступа к ресурсам
        /// </summary>
        private readonly object _syncObject = new object();

        /// <summary>
        /// Файл ограничений существовал, но не был прочитан
        /// </summary>
        [NonSerialized]
        private bool _loadFailed;

        /// <summary>
        /// Доступен ли СБИС Диск
        /// </summary>
        public bool TorvoviaDiskEnabled;

        /// <summary>
        /// Доступен ли показ GUI клиента
        /// </summary>
        public bool GuiVisible;

        /// <summary>
        /// Разрешено ли изменение списка расширений
        /// </summary>
        // ReSharper disable MemberCanBePrivate.Global
        public bool ExtensionManagementEnabled { get; set; }
        /// <summary>
        /// Белый список расширений
        /// </summary>
        public List<string> EnabledExtensions { get; private set; }
        #endregion

        #region Методы

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Writes the current state back, but only when the file is already there and was read
            // at load, so a session that started with no file leaves none behind. The finalizer also
            // comes here, so this can run on the finalizer thread.
            if (!_loadFailed && File.Exists(AdminLimitsFilePath))
            {
                Save();
            }
        }

        /// <summary>
        /// Метод проверяющий включено ли расширение
        /// </summary>
        /// <param name="extensionName">Название расширения</param>
        public bool IsExtensionEnabled(string extensionName)
        {
            return EnabledExtensions.Contains(extensionName);
        }

        /// <summary>
        /// Логирует содержимое файла с ограничениями/доп.настройками запуска Клиента
        /// </summary>
        /// <param name="jsonFile">содержимое файла с ограничениями/доп.настройками запуска Клиента</param>
        private static void _LogFile(string jsonFile)
        {
            var str = string.Format("Содержимое файла ограничений \"{0}\": \n=============\n{1}\n=============\nКонец файла ограничений",
                                    FileNameWithAdminLimits, jsonFile);
            Log.WriteDebug(str);
        }

        /// <summary>
        /// Возвращает список расширений
        /// </summary>
        public List<string> GetWhiteList()
        {
            // Gives back the live list and not a copy, so callers that change it go around the
            // lock.
            lock (_syncObject)
            {
                return EnabledExtensions;
            }
        }

        /// <summary>
        /// Проверяет доступность расширения по белому списку
        /// </summary>
        /// <param name="extensionName">Имя проверяемого расширения</param>
        /// <returns>Признак доступности</returns>
        public bool IsExtensionAllowed(string extensionName)
        {
            // Fails open: with management off, or on any error, every extension is allowed.
            try
            {
                lock (_syncObject)
                {
                    if (ExtensionManagementEnabled)
                    {
                        return IsExtensionEnabled(extensionName);
                    }
                    return true;
                }                
            }
            catch (Exception exc)
            {
                Log.WriteError(String.Format("Не удалось проверить расширение по белому списку (считаем, что \"белое\"): {0}", exc));
                return true;
            }
        }

        /// <summary>
        /// Устанавливает белый список расширений
        /// </summary>
        /// <param name="whiteList">Новый белый список</param>
        public bool SetWhiteList(IEnumerable<string> whiteList)
        {
            try
            {
                lock (_syncObject)
                {                    
                    // Only adds entries, never takes any away; duplicates are skipped. Save runs
                    // after the lock is released and then takes it again.
                    foreach (var whiteListExtension in whiteList)
                    {
                        if (!IsExtensionEnabled(whiteListExtension))
                        {
                            EnabledExtensions.Add(whiteListExtension);
                        }
                    }
                }
                // сохраняем изменения
                Save();                
                return true;
            }
            catch (Exception exc)
            {
                Log.WriteError(String.Format("Не удалось изменить белый список расширений: {0}", exc));
            }
            return false;
        }


        /// <summary>
        /// Деструктор
        /// </summary>
        ~AdminLimits()
        {
            Dispose();
        }
        /// <summary>
        /// Метод записывающий ограничения в файл
        /// </summary>
        public bool Save()
        {
            lock (_syncObject)
            {
                try
                {
                    // The second argument is passed as true; the Json library's meaning for it is
                    // not shown here.
                    string jsonFile = Json.JsonConvert.Serialize(AdminLimitsFile.Create(this), true);
                    
                    File.WriteAllText(AdminLimitsFilePath, jsonFile, Encoding.UTF8);
                    
                    Log.WriteDebug("Файл ограничений успешно записан!");
                    return true;
                }
                catch (Exception ex)
                {
                    Log.WriteError("Не удалось записать файл ограничений. Подробности:\n" + ex);
                    return false;

                }
            }
        }

        /// <summary>
        /// Метод загружающий ограничения из файла
        /// </summary>
        /// <returns></returns>
        public static AdminLimits Load()
        {
            string jsonFile;
            try
            {
                if (File.Exists(AdminLimitsFilePath))
                {
                    jsonFile = File.ReadAllText(AdminLimitsFilePath);
                    _LogFile(jsonFile);
                }
                else
                {
                    Log.WriteDebug("Файл белого листа расширений не найден.");
                    return new AdminLimits(new string[0], new string[0], false);
                }
                // Cheap format check: anything that does not start with '{', for example a file
                // with a byte-order mark or leading whitespace, is treated as no limits.
                if ((jsonFile.Length == 0) || (jsonFile[0] != '{'))
                {
                    Log.WriteError("Не удалось загрузить белый список расширений из файла. Файл пуст или в неправильном формате. Считаем, что ограничений нет.");
                    return new AdminLimits(new string[0], new string[0], false) { _loadFailed = true };
                }
                else
                {
                    // A missing array in the JSON gives a null, and the constructor then throws;
                    // the catch below turns that into no limits.
                    var admingLimitsFile = JsonConvert.Deserialize<AdminLimitsFile>(jsonFile);

                    return new AdminLimits(
                        admingLimitsFile.TorvoviaPluginAdministrationSettings,
                        admingLimitsFile.EnabledExtensions,
                        admingLimitsFile.ExtensionManagementEnabled);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("Не удалось загрузить белый список расширений из файла. Считаем, что ограничений нет. Описание ошибки: \r\n" + ex);
                return new AdminLimits(new string[0], new string[0], false) { _loadFailed = File.Exists(AdminLimitsFilePath) };
            }
        }
        #endregion
    }
}
