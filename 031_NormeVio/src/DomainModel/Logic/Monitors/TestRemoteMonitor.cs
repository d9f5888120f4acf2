using Json;
using Lib;
using Stomp;

namespace NormeVio.DomainModel.Logic.Monitors
{
    /// <summary>
    /// Класс для получения ленты изменений
    /// </summary>
    public class TestRemoteMonitor
    {
        private StompClient _StompClient; 

        /// <summary>
        /// Подключение к шине сообщений
        /// </summary>
        /// <param name="account">Аккаунт</param>
        public void Connect(AccountID account, string sid, string InstallID)
        {
            _StompClient = StompClient.GetStompClient(account, sid, InstallID);
            // Incoming "sbisdisk.file-event" messages go to onMessage.
            _StompClient.On("sbisdisk.file-event", onMessage);

            _StompClient.Opened += stompListener_OnOpen;
            _StompClient.Closed += stompListener_OnClose;

            // Only when the client is already closed as unauthorized is the subscription dropped
            // at once. Any other closed state keeps the handler.
            if (_StompClient.State == SocketState.SocketClosed)
            {
                if (_StompClient.IsUnauthorized)
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Закрытие
        /// </summary>
        private void Close()
        {
            // _StompClient is set only in Connect, so Connect must run first.
            _StompClient.Un("sbisdisk.file-event");
        }

        /// <summary>
        /// Обработчик входящих сообщений
        /// </summary>
        private void onMessage(object sender, StompMessageEventArgs args)
        {
        }

        /// <summary>
        /// Будет вызван при закрытии соединения с шиной
        /// </summary>
        private void stompListener_OnClose(object sender, StompCloseEventArgs args)
        {
            // A closed connection drops the file-event subscription. A later Connect registers it
            // again.
            Close();
        }

        /// <summary>
        /// Будет вызван при установлении соединения
        /// </summary>
        private void stompListener_OnOpen(object sender, System.EventArgs args)
        {
        }
    }
}
