using System.Collections.Generic;
using Json;

namespace Lib
{
    /// <summary>
    /// Глобальные настройки программы.
    /// </summary>
    public class GlobalSettings
    {
        /// <summary>
        /// Url откуда брать обновление
        /// </summary>
        public string UPDATE_URL;

        /// <summary>
        /// No field in this class has an initializer or constructor, so until assigned, flags are
        /// false, numbers 0 and strings and lists null.
        /// </summary>
        public bool UPDATE_USE_CDN;

        /// <summary>
        /// Загружать установщик для разработчика
        /// </summary>
        public bool LOAD_DEVELOPER_INSTALLER;

        /// <summary>
        /// Загружать плагины для разработчика
        /// </summary>
        public bool LOAD_DEVELOPER_PLUGINS;

        /// <summary>
        /// The name gives no unit, unlike the *_MIN update timeouts below, which are in minutes.
        /// </summary>
        public int UPDATE_TIMEOUT;

        /// <summary>
        /// Платформа. Полезно для разделения обновлений.
        /// </summary>
        public string PLATFORM;

        /// <summary>
        /// Версия которую обнаружил дирижер
        /// </summary>
        public string VERSION_REMOTE;

        /// <summary>
        /// Kept as a plain string rather than a DateTime, so nothing here fixes its format or
        /// parses it.
        /// </summary>
        public string VERSION_REMOTE_DETECTED_DATE_TIME;

        /// <summary>
        /// Полное название программы
        /// </summary>
        public string PROGRAM_NAME;

        /// <summary>
        /// Нормальное имя для версий 1.3.0.0-rc6.0+0
        /// </summary>
        public string VERSION_NAME;

        /// <summary>
        /// Also has no unit in its name. No range is checked here, so 0 or a negative value is kept
        /// as given.
        /// </summary>
        public int HUNGUP_METHOD_TIMEOUT;

        /// <summary>
        /// Режим работы прокси
        /// </summary>
        public string PROXY_MODE;

        /// <summary>
        /// Адрес прокси
        /// </summary>
        public string PROXY_ADDRESS;
        /// <summary>
        /// Порт прокси
        /// </summary>
        public ushort PROXY_PORT;

        /// <summary>
        /// Логин прокси
        /// </summary>
        public string PROXY_LOGIN;

        /// <summary>
        /// Пароль прокси
        /// </summary>
        public string PROXY_PASSWORD;

        #region Настройки пользовательского интерфейса
        /// <summary>
        /// Использовать ли всплывающие сообщения
        /// </summary>
        public bool SHOW_POPUP_MESSAGE;

        /// <summary>
        /// This is a separate flag from SHOW_POPUP_MESSAGE, and nothing here keeps the two in step.
        /// </summary>
        public bool SHOW_SYSTEM_INFO_NOTIFICATIONS;

        /// <summary>
        /// Использовать ли звук (wav)
        /// </summary>
        public bool USE_SOUND;

        /// <summary>
        /// Не показывать больше чем n всплывающих сообщений
        /// </summary>
        public bool DONT_SHOW_MORE_AS_N_NOTIFICATIONS;

        /// <summary>
        /// Автоматически определять размер окна
        /// </summary>
        public bool MAIN_WINDOW_AUTOZISE;
        
        /// <summary>
        /// Всегда поверх остальных окон
        /// </summary>
        public bool MAIN_WINDOW_ALWAYS_ON_TOP;
        #endregion

        #region Настройки обновятора
        /// <summary>
        /// таймаут загрузки обновления
        /// </summary>
        public int UPDATE_TIMEOUT_DOWNLOAD_MIN;

        /// <summary>
        /// таймаут установки
        /// </summary>
        public int UPDATE_TIMEOUT_TRY_INSTALL_MIN;
        
        /// <summary>
        /// Информация о загруженном файле обновления (1.2.4.3)
        /// </summary>
        public string UPDATE_DOWNLOADED_INSTALLER_MINIINFO;
        
        /// <summary>
        /// Таймаут следующей попытки проверить дирижер.
        /// minute
        /// </summary>
        public int UPDATE_TIMEOUT_DISPATCHER_BUSY_MIN;
        #endregion

        /// <summary>
        /// Взятые из torvovia.json диски и их настройки
        /// (настраивают мониторинг свободного места)
        /// </summary>
        public List<JsonObject> SBISDISKSETTINGS;

        /// <summary>
        /// Настройки скриншотов
        /// </summary>
        public JsonObject SCREENSHOTSETTINGS;
        
        /// <summary>
        /// Добавлять ли в приложение аккаунты из браузера
        /// </summary>
        public bool ADD_ACCOUNTS_BY_BROWSER_DATA;

        /// <summary>
        /// Добавлять ли в приложение аккаунты из браузера только тестовых серверов
        /// </summary>
        public bool ADD_TEST_ACCOUNTS_BY_BROWSER_DATA;

        /// <summary>
        /// Window position and size are plain ints with no range check. Any value, including 0 or a
        /// negative one, is stored as set.
        /// </summary>
        public int MAIN_WINDOW_X_POSITION;
        public int MAIN_WINDOW_Y_POSITION;
        public int MAIN_WINDOW_HEIGHT;
        public int MAIN_WINDOW_WIDTH;
    }
}
