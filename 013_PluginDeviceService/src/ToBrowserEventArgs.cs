using System;

namespace Plugin.DeviceService
{
    /// <summary>
    /// Параметры для отправки в браузер
    /// </summary>
    public class ToBrowserEventArgs
    {
        /// <summary>
        /// Channel and event name select the page-side receiver, e.g. "pluginsCallbackEvents" and
        /// "onBarcodeScan".
        /// </summary>
        public String channelName; //имя канала, к которому дольжно быть подключено поле
        public String eventName;   //имя метода, который должен получить данные
        /// <summary>
        /// Sent as the argument list; every sender here passes a single JSON object or nothing.
        /// </summary>
        public Object[] data;      //данные

        /// <summary>
        /// Конструктор класса параметров отправки в браузер
        /// </summary>
        /// <param name="_channelName">имя канала, к которому дольжно быть подключено поле</param>
        /// <param name="_eventName">имя метода, который должен получить данные</param>
        /// <param name="_data">данные</param>
        public ToBrowserEventArgs(String _channelName, String _eventName, Object[] _data)
        {
            channelName = _channelName;
            eventName = _eventName;
            data = _data;
        }
    }
}
