/*
 * Holds the screenshot hotkey settings and turns them into hotkey records for the screenshot
 * feature. The JSON constructor reads three hotkey strings and five flags, each on its own.
 * GetHotKey checks each of the three Use flags in turn and passes the matching string to
 * ParseHotKey. ParseHotKey accepts a combination only when it has at least one modifier and a key,
 * or when it is PrtSc alone. TORVOVIADiskSettings copies these public fields to and from its own
 * instance, so they act as plain data shared by both classes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Json;
using NormeVio.Common;
using NormeVio.Screenshot;

namespace NormeVio.DomainModel.Models
{
    public class TORVOVIADiskScreenshotSetting
    {
        /// <summary>
        /// Format string for the log line written when a field cannot be read; {0} receives the
        /// JSON key name, for example "UseFullScreen".
        /// </summary>
        public const string InfoTemplate = "Не удалось получить параметр:{0}";
        /// <summary>
        /// Hotkey text in the form "Modifier+Modifier+Key", for example "Ctrl+Shift+F". It stays
        /// null when the JSON key could not be read, and GetHotKey ignores it unless UseFullScreen
        /// is set.
        /// </summary>
        public string FullScreen;
        public string AreaScreen;
        public string WindowScreen;

        /// <summary>
        /// The five flags default to false, so any flag whose key fails to load leaves its feature
        /// off.
        /// </summary>
        public bool UseScreenshot;
        public bool UseDefaultHotkey;
        public bool UseFullScreen;
        public bool UseAreaScreen;
        public bool UseWindowScreen;

        /// <summary>
        /// Конструктор без параметров
        /// </summary>
        public TORVOVIADiskScreenshotSetting()
        {
        }

        /// <summary>
        /// Конструктор с параметрами JSON объекта
        /// </summary>
        /// <param name="jsonObject">Объект несущий скриншоты</param>
        public TORVOVIADiskScreenshotSetting(JsonObject jsonObject)
        {
            // FullScreen
            try
            {
                // Each key has its own try block. A missing or mistyped value is logged with its
                // name and leaves only that field at its default (null or false), while the
                // remaining fields still load.
                FullScreen = ((JsonString)jsonObject["FullScreen"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "FullScreen"));
            }
            // AreaScreen
            try
            {
                AreaScreen = ((JsonString)jsonObject["AreaScreen"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "AreaScreen"));
            }
            // WindowScreen
            try
            {
                WindowScreen = ((JsonString)jsonObject["WindowScreen"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "WindowScreen"));
            }
            // UseScreenshot
            try
            {
                UseScreenshot = ((JsonBoolean)jsonObject["UseScreenshot"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "UseScreenshot"));
            }
            // UseDefaultHotkey
            try
            {
                UseDefaultHotkey = ((JsonBoolean)jsonObject["UseDefaultHotkey"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "UseDefaultHotkey"));
            }
            // UseFullScreen
            try
            {
                UseFullScreen = ((JsonBoolean)jsonObject["UseFullScreen"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "UseFullScreen"));
            }
            // UseAreaScreen
            try
            {
                UseAreaScreen = ((JsonBoolean)jsonObject["UseAreaScreen"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "UseAreaScreen"));
            }
            // UseWindowScreen
            try
            {
                UseWindowScreen = ((JsonBoolean)jsonObject["UseWindowScreen"]).Value;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                LogWriter.Instance.Write(string.Format(InfoTemplate, "UseWindowScreen"));
            }
        }

        /// <summary>
        /// Объект горячих клавиш
        /// </summary>
        public class ModifierKeysAndKeys
        {
            /// <summary>
            /// Modifier flags combined with bitwise OR by ParseHotKey; None when no valid modifier
            /// was given.
            /// </summary>
            public ModifierKeys modifierKeys;
            public Keys key;
            /// <summary>
            /// Tells the hotkey consumer which kind of capture this combination triggers.
            /// </summary>
            public ScreenTypes screenTypes;
        }

        /// <summary>
        /// Получить горячую клавишу
        /// </summary>
        /// <returns>Возвращает горячую клавишу</returns>
        public List<ModifierKeysAndKeys> GetHotKey()
        {
            // Built fresh on each call in the fixed order full screen, area, window, so it holds
            // zero to three entries and editing it does not change the settings.
            List<ModifierKeysAndKeys> hotKeys_ = new List<ModifierKeysAndKeys>();
            if (UseFullScreen)
            {
                // ParseHotKey returns null for a null string, so it is skipped. The JSON
                // constructor can leave it null.
                ModifierKeysAndKeys hotKey = ParseHotKey(FullScreen, ScreenTypes.FullScreen);
                if (hotKey != null)
                {
                    hotKeys_.Add(hotKey);
                }
            }

            if (UseAreaScreen)
            {
                ModifierKeysAndKeys hotKey = ParseHotKey(AreaScreen, ScreenTypes.AreaScreen);
                if (hotKey != null)
                {
                    hotKeys_.Add(hotKey);
                }
            }

            if (UseWindowScreen)
            {
                // The window hotkey is tagged ScreenTypes.ActiveWindows, which the caller uses to
                // tell it apart from the other two captures.
                ModifierKeysAndKeys hotKey = ParseHotKey(WindowScreen, ScreenTypes.ActiveWindows);
                if (hotKey != null)
                {
                    hotKeys_.Add(hotKey);
                }
            }
            return hotKeys_;
        }

        public bool isUseDefaultHotkey()
        {
            return UseDefaultHotkey;
        }

        public bool isUseScreenshot()
        {
            return UseScreenshot;
        }

        /// <summary>
        /// Парсинг строки, возвращает ModifierKeysAndKeys или null, когда была
        /// протащена несуществующая клавиша
        /// </summary>
        /// <param name="hotKeyString">Горячие клавиши</param>
        /// /// <param name="screenTypes">Тип скриншота</param>
        /// <returns>Возвращает ModifierKeysAndKeys или null, когда была</returns>
        private ModifierKeysAndKeys ParseHotKey(string hotKeyString, ScreenTypes screenTypes)
        {
            string str = hotKeyString;
            if (str == null)
                return null;
            // Splitting "Ctrl + Shift + S" gives ["Ctrl ", " Shift ", " S"]. Each piece is trimmed
            // below, so spaces around '+' are allowed.
            string[] temp = str.Split('+');
            ModifierKeys modKeys = ModifierKeys.None;
            Keys key = Keys.None;

            for (int i = 0; i < temp.Length; i++)
            {
                string nu = temp[i].Trim();
                // Only the last piece is taken as the key. Every earlier piece is treated as a
                // modifier name.
                if (i == temp.Length - 1)
                {
                    // A single character is cast through its char code, so "S" (code 83) becomes
                    // Keys.S. Any longer name other than "PrtSc" leaves key at None.
                    if (nu.Length == 1)
                        key = (Keys)nu[0];
                    else if (nu == "PrtSc")
                        key = Keys.Snapshot;
                }
                else
                {
                    // Names are matched case-sensitively, so "ctrl" goes to the default branch.
                    switch (nu)
                    {
                        case "Ctrl":
                            modKeys |= ModifierKeys.Control;
                            break;
                        case "Alt":
                            modKeys |= ModifierKeys.Alt;
                            break;
                        case "Shift":
                            modKeys |= ModifierKeys.Shift;
                            break;
                        // An unknown modifier name clears every modifier collected so far. For
                        // "Ctrl+Win+S", Ctrl sets Control, then Win resets the value to None, so
                        // the method returns null.
                        default:
                            modKeys = ModifierKeys.None;
                            break;
                    }
                }
            }

            // используем эти клавиши как глобальные если есть Ctrl, Alt или Shift
            // если не нажаты атавизм несчастный или PrtSc
            if (((uint)modKeys != 0 && key != Keys.None) || key == Keys.Snapshot)
            {
                // Worked cases: "Ctrl+S" gives Control with Keys.S and is accepted. "S" alone has
                // no modifier and returns null. "PrtSc" is accepted with modifiers None.
                return new ModifierKeysAndKeys() { key = key, modifierKeys = modKeys, screenTypes = screenTypes };
            }
            // Also returned for an empty string. Split gives one empty piece, key stays None, and
            // no modifier is set.
            return null;
        }

    }
}
