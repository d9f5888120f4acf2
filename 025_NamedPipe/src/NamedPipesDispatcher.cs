using System; // Exception, IntPtr
using System.Runtime.InteropServices; // Marshal, MarshalAs, DllImport

namespace NamedPipe
{
    /// <summary>
    /// Диспетчер NamedPipe соединений
    /// </summary>
    public class NamedPipesDispatcher
    {
        #region Шаблоны имен pipe

        /// <summary>
        /// Сигнатура имени pipe NamedPipe сервера
        /// </summary>
        public static String NamePipeTemplate = @"\\.\PIPE\SBISPLUGINPIPE{0}";

        #endregion

        #region Delegate

        /// <summary>
        /// Делегат получения данных от клиентов
        /// </summary>
        /// <param name="sendData">Указатель на буффер принятых данных</param>
        /// <param name="responseSize">Количество байт в sendData</param>
        public delegate void MessageCallback(UInt32 listener, IntPtr sendData, UInt64 responseSize);

        /// <summary>
        /// Делегат получения уведомлений
        /// </summary>
        public delegate void NotifyCallback(UInt32 listener, Int32 errorType);

        #endregion

        #region Client

        /// <summary>
        /// Отправка данных серверу
        /// </summary>
        /// <param name="clientID">ID клиента для идентификации созданию через (CreateClient(...)).</param>
        /// <param name="waitResponseInMilSec">Таймаут ожидания ответа в мили секундах. Если -1 то бесконечное ожидание, если 0 (не рекомендуется) то без ожидания.</param>
        /// <param name="requestData">Данные для отправки серверу.</param>
        /// <param name="requestSize">Количество байт для отправки серверу</param>
        /// <param name="responseData">Указатель в unmanaged память, результирующего буффера данных от сервера. Должен быть освобожден методом FreeUnManagedPtr!</param>
        /// <param name="responseSize">Количество байт, результирующего буффера данных.</param>
        /// <returns>При наличии ошибок возвращает false.</returns>
        [DllImport("NamedPipesLib.dll", SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ClientSend(Int32 clientID, Int32 waitResponseInMilSec, IntPtr requestData, UInt64 requestSize, ref IntPtr responseData, out UInt64 responseSize);

        /// <summary>
        /// Удаление настроек клиента отправки данных серверу
        /// </summary>
        /// <param name="clientID">ID клиента, созданного через (CreateClient(...)).</param>
        /// <returns>При наличии ошибок возвращает false.</returns>
        [DllImport("NamedPipesLib.dll", SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool RemoveClient(Int32 clientID);

        #endregion

        #region Server

        /// <summary>
        /// Запуск прослушки pipe
        /// </summary>
        /// <param name="serverID">ID сервера, созданного ранее через (CreateServer)</param>
        /// <returns></returns>
        [DllImport("NamedPipesLib.dll", SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool StartServer(Int32 serverID);

        /// <summary>
        /// Остановка прослушки pipe
        /// </summary>
        /// <param name="serverID">ID сервера, созданного ранее через (CreateServer)</param>
        /// <returns></returns>
        [DllImport("NamedPipesLib.dll", SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool StopServer(Int32 serverID);

        /// <summary>
        /// Удаление сервера
        /// </summary>
        /// <param name="serverID">ID сервера, созданного ранее через (CreateServer)</param>
        /// <returns></returns>
        [DllImport("NamedPipesLib.dll", SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool RemoveServer(Int32 serverID);

        /// <summary>
        /// Ответы клиентам
        /// </summary>
        /// <param name="serverID">ID сервера, созданного ранее через (CreateServer)</param>
        /// <param name="listenerID">ID подключения, в рамках одного сервера</param>
        /// <param name="requestData">Данные для отправки клиенту.</param>
        /// <param name="responseSize">Количество байт для отправки клиенту</param>
        /// <returns></returns>
        [DllImport("NamedPipesLib.dll", SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ServerSend(Int32 serverID, UInt32 listenerID, IntPtr requestData, UInt64 responseSize);

        /// <summary>
        /// Добавить сервер в прослушку pipe
        /// </summary>
        /// <param name="pipeName">Имя pipe, где будет прослушиваться подключение.</param>
        /// <param name="countOfListener">Кол-во подключений</param>
        /// <param name="errorCallback">Delegate на метод, куда будут приходить ошибки</param> 
        /// <param name="closeCallback">Delegate на метод, куда будут приходить события закрытии подключения</param> 
        /// <param name="messageCallback">Delegate на метод, куда будут приходить данные от клиентов</param>
        /// <returns>
        /// Результат:
        ///  -1 не удалось добавить сервер;
        ///  >=0 ID сервера для Start/Stop/Remove сервера;
        /// </returns>
        [DllImport("NamedPipesLib.dll", SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 CreateServer([MarshalAs(UnmanagedType.LPWStr)]String pipeName, Int32 countOfListener, MessageCallback messageCallback, NotifyCallback errorCallback, NotifyCallback closeCallback);

        #endregion

        #region Client

        /// <summary>
        /// Создание клиента для подключения к pipe
        /// </summary>
        /// <param name="pipeName">Имя pipe сервера.</param>
        /// <returns>ID клиента</returns>
        [DllImport("NamedPipesLib.dll", SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 CreateClient([MarshalAs(UnmanagedType.LPWStr)]String pipeName);

        #endregion

        #region FreeResponseData

        /// <summary>
        /// Освобождение переменной с данными
        /// </summary>
        /// <param name="responseData">Указатель на буффер данных</param>
        /// <returns>
        /// true - освобождение памяти успешно завершилось; 
        /// иначе false -  произошла ошибка при освобождении памяти и пользователю необходимо вызвать эту функцию снова
        /// </returns>
        [DllImport("NamedPipesLib.dll", SetLastError = false, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern bool FreeResponseData(ref IntPtr responseData);

        #endregion

        /// <summary>
        /// Конструирование имени pipe
        /// </summary>
        /// <returns></returns>
        public static String GetPipeName()
        {
            // The session ID keeps pipes from different logon sessions apart. Client and server
            // both build the name here, so both ends agree on it. For example, session 1 gives
            // \\.\PIPE\SBISPLUGINPIPE1. NamePipeTemplate is a public mutable field; changing it on
            // only one side breaks the pairing.
            return String.Format(NamePipeTemplate
                , System.Diagnostics.Process.GetCurrentProcess().SessionId);
        }

        /// <summary>
        /// Создание клиента для подключения к pipe текущей сессии
        /// </summary>
        /// <returns>ID клиента</returns>
        public static Int32 CreateClient()
        {
            // The result is passed on as it is, with no check. Any failure value from the native
            // library reaches the caller unchanged.
            return NamedPipesDispatcher.CreateClient(GetPipeName());
        }

        /// <summary>
        /// Добавить сервер в прослушку pipe
        /// </summary>
        /// <param name="countOfListener">Кол-во подключений</param>
        /// <param name="errorCallback">Delegate на метод, куда будут приходить ошибки</param> 
        /// <param name="closeCallback">Delegate на метод, куда будут приходить события закрытии подключения</param> 
        /// <param name="messageCallback">Delegate на метод, куда будут приходить данные от клиентов</param>
        /// <returns>
        /// Результат:
        ///  -1 не удалось добавить сервер;
        ///  >=0 ID сервера для Start/Stop/Remove сервера;
        /// </returns>
        public static Int32 CreateServer(Int32 countOfListener, MessageCallback messageCallback, NotifyCallback errorCallback, NotifyCallback closeCallback)
        {
            // The native library keeps the three delegates for callbacks. The caller must keep
            // them referenced for as long as the server exists. Otherwise the garbage collector
            // can collect them while native code still calls them.
            return NamedPipesDispatcher.CreateServer(GetPipeName(), countOfListener, messageCallback, errorCallback, closeCallback);
        }

        /// <summary>
        /// Освобождение unmanaged памяти
        /// </summary>
        /// <remarks>
        /// В случае ошибок при освобождении, не освобождается память и это считается утечкой памяти. 
        /// Для исправления утечки, нужно повторно вызвать метод FreeUnManagedPtr()!
        /// </remarks>
        /// <param name="unmanagedPtr">ptr на unmanaged память</param>
        /// <returns>
        ///  IntPtr.Zero - освобождение памяти успешно завершилось; 
        ///  unmanagedPtr - произошла ошибка при освобождении памяти и пользователю необходимо вызвать эту функцию снова
        /// </returns>
        public static IntPtr FreeUnManagedPtr(IntPtr unmanagedPtr)
        {
            // Never throws. The return value tells the caller whether to try again: zero means the
            // memory is released, and the original pointer means it is still held.
            try
            {
                // A zero pointer means nothing was allocated, and it is returned as zero without
                // calling into the native library.
                if (unmanagedPtr != IntPtr.Zero)
                {
                    // The pointer is passed by ref, so the native side may rewrite the local copy.
                    // The caller's variable is not changed. The caller sees the outcome only
                    // through the return value.
                    bool result = FreeResponseData(ref unmanagedPtr);
                    if (result)
                        return IntPtr.Zero;
                    // On a false result the memory is still allocated. The pointer is returned so
                    // the caller can retry.
                    Lib.Log.WriteError("Не удалось освободить unmanaged память!");
                }
            }
            catch (Exception e)
            {
                Lib.Log.WriteError(e.ToString());
            }
            // Reached on a failed free, on an exception, and for a zero input. For zero input it
            // returns zero.
            return (unmanagedPtr);
        }

        /// <summary>
        /// Освобождение managed памяти
        /// </summary>
        /// <param name="managedPtr">ptr на память, выделенную через Marshal</param>
        /// <returns>
        ///  IntPtr.Zero - освобождение памяти успешно завершилось; 
        ///  managedPtr - произошла ошибка при освобождении памяти и пользователю необходимо вызвать эту функцию снова
        /// </returns>
        public static IntPtr FreeManagedPtr(IntPtr managedPtr)
        {
            try
            {
                // FreeCoTaskMem is only for memory from AllocCoTaskMem, as in Send. Native
                // response buffers must go through FreeUnManagedPtr.
                if (managedPtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(managedPtr);
                    return IntPtr.Zero;
                }
            }
            catch (Exception e)
            {
                Lib.Log.WriteError(e.ToString());
            }
            // Returns the input unchanged after an exception, following the same retry rule as
            // FreeUnManagedPtr.
            return (managedPtr);
        }
    }
}
