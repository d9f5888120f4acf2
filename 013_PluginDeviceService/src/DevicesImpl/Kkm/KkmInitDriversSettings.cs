/*
 * Holds settings for driver initialisation: a list of JSON driver entries and one JSON object for
 * service utilities.
 */
using System.Collections.Generic;

namespace Plugin.DeviceService.DevicesImpl.Kkm
{
    public class KkmInitDriversSettings
    {
        // список драйверов для инициализации
        public List<Json.JsonObject> DRIVERS_TO_INIT_LIST;
        public Json.JsonObject ServiceUtilities;
        /// <summary>
        /// Both fields start empty rather than null, so they can be read without a null check.
        /// </summary>
        public KkmInitDriversSettings()
        {
            DRIVERS_TO_INIT_LIST = new List<Json.JsonObject>();
            ServiceUtilities = new Json.JsonObject();
        }
    }
}
