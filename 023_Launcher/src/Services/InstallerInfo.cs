using System;
using Json;

namespace Launcher.Services
{
    /// <summary>
    /// Сведения о загруженном установщике обновления; хранятся строкой в настройке
    /// UPDATE_DOWNLOADED_INSTALLER_MINIINFO.
    /// </summary>
    public class InstallerInfo
    {
        /// <summary>
        /// Время загрузки установщика (формат "o"); пусто, если установщик не загружался.
        /// </summary>
        public String DownloadTime;

        /// <summary>
        /// Была ли уже попытка мягкой установки.
        /// </summary>
        public bool TryedInstall;

        public InstallerInfo(DateTime downloadTime)
        {
            DownloadTime = downloadTime.ToString("o");
        }

        private InstallerInfo()
        {
            DownloadTime = String.Empty;
        }

        /// <summary>
        /// Разбирает строку, записанную ToString. Пустая строка дает сведения без времени загрузки.
        /// </summary>
        public static InstallerInfo Parse(String info)
        {
            InstallerInfo result = new InstallerInfo();
            if (!String.IsNullOrEmpty(info))
            {
                JsonObject json = JsonConvert.Deserialize<JsonObject>(info);
                result.DownloadTime = ((JsonString)json["DownloadTime"]).Value;
                result.TryedInstall = ((JsonBoolean)json["TryedInstall"]).Value;
            }
            return result;
        }

        public override String ToString()
        {
            return JsonConvert.Serialize(new JsonObject()
            {
                { "DownloadTime", DownloadTime },
                { "TryedInstall", TryedInstall },
            }, false);
        }
    }
}
