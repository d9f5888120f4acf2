using Lib;

namespace NormeVio.DomainModel.Models
{
    /// <summary>
    /// Fixed defaults. The GlobalSettings constructor copies nothing, so it gives the same values
    /// as the constructor without parameters.
    /// </summary>
    public class TORVOVIADiskGlobalSettings
    {
        /// <summary>
        /// Строка подключения к базе Diskov, которая используется по умолчанию
        /// </summary>
        public string DefaultDBConnectionString = "Data Source=TorvoviaDiskDB.db3";

        /// <summary>
        /// Количество потоков обработки запроса от сервера
        /// </summary>
        public int CountOfExecutors = 15;

        /// <summary>
        /// Конструктор без параметров
        /// </summary>
        public TORVOVIADiskGlobalSettings()
        {
        }

        /// <summary>
        /// Конструктор с параметрами GlobalSettings
        /// </summary>
        /// <param name="globalSettings">Глобальные настройки</param>
        public TORVOVIADiskGlobalSettings(GlobalSettings globalSettings)
        {
        }
    }
}
