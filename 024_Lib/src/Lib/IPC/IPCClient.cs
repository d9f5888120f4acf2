using System;

namespace Lib.IPC
{
	/// <summary>
	/// Клиент
	/// </summary>
	public class IPCClient : MarshalByRefObject
	{
        /// <summary>
        /// Интерфейс для связи с главным доменом
        /// </summary>
        private IIPCServer _DispatcherIPCServer = null;

        public IPCClient()
		{
            // Получаем канал сразу в конструкторе
            try
            {
                // Activator.GetObject only builds a proxy and does not connect, so an absent
                // server shows up first in Post or Get, not here.
                _DispatcherIPCServer = ((IIPCServer)Activator.GetObject(typeof(IIPCServer),
                    string.Format("ipc://sbisnotificator{0}/core", Helpers.SessionId())));
            }
            catch (Exception ex)
            {
                Log.WriteError("Не удалось получить канал для связи с главным доменом :" + ex.ToString());
            }
        }

        /// <summary>
        /// Отправляет данные серверу, c ожиданием подтверждения
        /// </summary>
        /// <param name="exchangeType">Тип данных которые обмениваются между клиентом и сервером</param>
        /// <param name="exchangeData">Данные</param>
        public void Post(string exchangeType, params string[] exchangeData)
        {
            // A null channel means construction failed; the data is dropped with a log entry.
            if (_DispatcherIPCServer == null)
            {
                Log.WriteError("Нет канала для связи с главным доменом");
                return;
            }
            try
            {
                _DispatcherIPCServer.ProcessPost(exchangeType, exchangeData);
                return;
            }
            catch (Exception e)
            {
                // Only the message is logged, so the remote stack trace is lost.
                Log.WriteError("Exception " + e.Message);
            }
        }

        /// <summary>
        /// Отправляет данные серверу, ждет ответ
        /// </summary>
        /// <param name="exchangeType">Тип данных которые обмениваются между клиентом и сервером</param>
        /// <param name="exchangeData">Данные</param>
        public string Get(string exchangeType, params string[] exchangeData)
        {
            if (_DispatcherIPCServer == null)
            {
                Log.WriteError("Нет канала для связи с главным доменом");
                // "" stands for both "no channel" and "call failed", and can also be a real reply.
                return string.Empty;
            }
            try
            {
                return _DispatcherIPCServer.ProcessGet(exchangeType, exchangeData);
            }
            catch (Exception e)
            {
                Log.WriteError("Exception " + e.Message);
                return string.Empty;
            }
        }
	}
}
