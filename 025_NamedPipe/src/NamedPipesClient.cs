/*
 * Wraps a native named-pipe client that talks to the pipe named for the current session. The
 * constructor gets a client ID from the dispatcher. Send copies the request into CoTaskMem, calls
 * the native ClientSend and copies the native response into a managed array, then frees both
 * buffers. Dispose releases the ID once. Failures are logged and reported as a null result rather
 * than thrown.
 */
using System; // Exception, IDisposable, IntPtr, Nullable
using System.Runtime.InteropServices; // Marshal, MarshalAs

namespace NamedPipe
{
    /// <summary>
    /// Клиент NamedPipe соединения
    /// </summary>
    public class NamedPipesClient : IDisposable
    {
        /// <summary>
        /// ID NamedPipe соединения
        /// </summary>
        private Nullable<Int32> clientID = null;

        /// <summary>
        /// Конструктор класса
        /// </summary>
        public NamedPipesClient()
        {
            Init();
        }

        /// <summary>
        /// Инициализация класса
        /// </summary>
        private void Init()
        {
            try
            {
                // If CreateClient throws, clientID stays null and every later Send returns null
                // without calling native code.
                if (!clientID.HasValue)
                    clientID = NamedPipesDispatcher.CreateClient();
            }
            catch (Exception e)
            {
                Lib.Log.WriteError(e.ToString());
            }
        }

        /// <summary>
        /// Отправка сообщения и ожидание ответа
        /// </summary>
        /// <param name="data">Отправляемые байты данных</param>
        /// <param name="waitTimeInMilSec">Максимальное время ожидания ответного сообщения в мили секундах</param>
        /// <returns>Байты ответного сообщения</returns>
        public Byte[] Send(Byte[] data, Nullable<Int32> waitTimeInMilSec)
        {
            IntPtr requestPtr = IntPtr.Zero;
            IntPtr responsePtr = IntPtr.Zero;
            bool result = false;

            try
            {
                if (data != null
                    && clientID.HasValue)
                {
                    // A null timeout becomes -1, which the native side treats as an unbounded
                    // wait.
                    var waitTime = waitTimeInMilSec ?? -1;
                    UInt64 responseSize = 0;
                    // The native call takes a raw pointer, so the managed bytes are copied into
                    // CoTaskMem first; an empty array still goes through with size 0.
                    requestPtr = Marshal.AllocCoTaskMem(data.Length);
                    Marshal.Copy(data, 0, requestPtr, data.Length);

                    result = NamedPipesDispatcher.ClientSend(clientID.Value, waitTime, requestPtr, (UInt64)data.Length, ref responsePtr, out responseSize);

                    // On false the response pointer is still handed to the free call in finally,
                    // which skips it if it is still IntPtr.Zero.
                    if (result)
                    {
                        var response = new Byte[responseSize];
                        Marshal.Copy(responsePtr, response, 0, (Int32)responseSize);
                        return response;
                    }
                }
            }
            catch (Exception e)
            {
                Lib.Log.WriteError(e.ToString());
            }
            finally
            {
                // Both helpers ignore IntPtr.Zero, so this is harmless when allocation never
                // happened; their return values (non-zero means not freed) are discarded here.
                NamedPipesDispatcher.FreeManagedPtr(requestPtr);
                NamedPipesDispatcher.FreeUnManagedPtr(responsePtr);
            }

            return null;
        }

        /// <summary>
        /// Отправка сообщения и ожидание ответа
        /// </summary>
        /// <param name="dataAsString">Отправляемый текст</param>
        /// <param name="waitTimeInMilSec">Максимальное время ожидания ответного сообщения в мили секундах</param>
        /// <returns>Текст ответного сообщения</returns>
        public String Send(String dataAsString, Nullable<Int32> waitTimeInMilSec)
        {
            try
            {
                // Encoding.Unicode is UTF-16 little-endian, so "ab" becomes 4 bytes and the server
                // must decode the same way; a null string throws here and ends as a logged null
                // result.
                var byteData = System.Text.Encoding.Unicode.GetBytes(dataAsString);
                var byteResponse = Send(byteData, waitTimeInMilSec);
                if (byteResponse != null)
                {
                    var sResponse = System.Text.Encoding.Unicode.GetString(byteResponse);
                    return sResponse;
                }
            }
            catch (Exception e)
            {
                Lib.Log.WriteError(e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Диструктор класса
        /// </summary>
        ~NamedPipesClient()
        {
            Dispose();
        }

        #region Члены интерфейса IDisposable

        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (clientID.HasValue)
                {
                    var id = clientID.Value;
                    // The field is cleared before RemoveClient, so a second Dispose (for example
                    // from the finalizer) does nothing; a failed removal is only logged and the ID
                    // is not restored.
                    clientID = null;
                    var result = NamedPipesDispatcher.RemoveClient(id);
                    if (!result)
                        Lib.Log.WriteError(String.Format("Не удалось удалить NamedPipe клиент (clientID={0})", id));
                }
            }
            catch (Exception e)
            {
                Lib.Log.WriteError(e.ToString());
            }
        }

        #endregion

    }
}
