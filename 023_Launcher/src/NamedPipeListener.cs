/*
 * Exposes a named-pipe server, reached through NamedPipe.NamedPipesDispatcher by an integer server
 * id, as an entry point with Message, Close and Error events. Init creates and starts the server
 * once and passes it three callbacks. The callbacks turn the server's numeric listener ids into
 * Guids and raise the matching events for whoever is subscribed at call time. Send reverses that
 * mapping and copies UTF-16 text into unmanaged memory for the server. Dispose, also reached
 * through Abort and the finalizer, stops and removes the server and clears the id.
 */
using Lib;
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Launcher
{
	public class NamedPipeListener :
		IEntryPoint, IDisposable
	{
		
		/// <summary>
		/// Reads the static DefaultCountOfConnections at construction time, so a change to it
		/// affects only instances created afterwards.
		/// </summary>
		public NamedPipeListener(){
			Init(DefaultCountOfConnections);
		}

		public NamedPipeListener(int countOfConnections)
		{
			Init(countOfConnections);
		}

		/// <summary>
		/// получить описание ошибки по ее ID <seealso cref="NamedPipeListenerErrorType"/>
		/// </summary>
		/// <param name="errorTypeID"></param>
		/// <returns></returns>
		private string GetDescriptionByErrorTypeID(int errorTypeID) 
		{
			return string.Empty;
		}

		/// <summary>
		/// связывает делегаты
		/// </summary>
		private void BindDelegates()
		{
			// Each callback is built once and kept in a field, so the same delegate instances stay
			// referenced for as long as this object lives.
			if (MessageDelegate == null)
				MessageDelegate = delegate(uint listener, IntPtr sendData, ulong responseSize)
				{
					try
					{
						byte[] tmpData = new byte[responseSize];
						// The server passes a pointer and a byte count. The bytes are copied
						// before they are decoded as UTF-16, so a four-byte block becomes a
						// two-character message. The event field is read at call time, so
						// subscribers added after Init still receive messages.
						Marshal.Copy(sendData, tmpData, 0, (int)responseSize);
						if (_Message != null)
						{
							Guid uID = GetGuidByListenerID(listener);
							string message = Encoding.Unicode.GetString(tmpData, 0, tmpData.Length);
							_Message(uID, message, _EntryPointId);
						}
					}
					catch (Exception ex)
					{
						Log.WriteError(ex.ToString());
					}
				};

			if (ErrorDelegate == null)
				ErrorDelegate = delegate(uint listener, int errorType)
				{
					try
					{
						if (_Error != null)
						{
							Guid uID = GetGuidByListenerID(listener);
							string errorDesc = GetDescriptionByErrorTypeID(errorType);
							_Error(uID, new Exception(errorDesc));
						}
					}
					catch (Exception ex)
					{
						Log.WriteError(ex.ToString());
					}
				};


			if (CloseDelegate == null)
				CloseDelegate = delegate(uint listener, int errorType)
				{
					try
					{
						if (_Close != null)
						{
							Guid uID = GetGuidByListenerID(listener);
							// The error-type argument is ignored here; subscribers receive only
							// the connection Guid.
							_Close(uID);
						}
					}
					catch (Exception ex)
					{
						Log.WriteError(ex.ToString());
					}
				};
		}

		~NamedPipeListener()
		{
			Dispose();
		}

		public void Init(int countOfConnections)
		{
			try
			{
				// A non-null serviceID means a server already exists, so repeated Init calls do
				// nothing until Dispose clears it.
				if (serviceID == null)
				{
					BindDelegates();

					serviceID = NamedPipe.NamedPipesDispatcher.CreateServer(countOfConnections, MessageDelegate, ErrorDelegate, CloseDelegate);
					// A failed start is only logged as a warning and the id is kept, but Send
					// refuses to send unless both the id and this flag are set.
					started = NamedPipe.NamedPipesDispatcher.StartServer((int)serviceID);

					if (!started)
						Log.WriteWarning("Не удалось запустить NamedPipe сервер!");
				}


			}
			catch (Exception ex)
			{
				Lib.Log.WriteError(ex.ToString());
			}
		}

		///<summary>
		/// Событие вызывается перед получением сообщения
		/// </summary>
		public event MessageHandler Message {
			add { _Message += value; }
			remove { _Message -= value; }
		}
		
		///<summary>
		/// Событие вызывается перед закрытием канала передачи данных
		/// </summary>
		public event CloseHandler Close {
			add { _Close += value; }
			remove { _Close -= value; }
		}

		///<summary>
		/// Событие возникает в случае какой-либо ошибки
		/// </summary>
		public event ErrorHandler Error {
			add { _Error += value; }
			remove { _Error -= value; }
		}

		///<summary>
		/// Идентификатор точки входа
		/// </summary>
		public Guid Id() {
			return _EntryPointId;
		}
		
		///<summary>
		/// Тип точки входа
		/// </summary>
		public EntryPointType Type() {
			return EntryPointType.NAMED_PIPE;
		}

		///<summary>
		/// Возвращает порт по умолчанию тип точки входа
		/// </summary>
		public int DefaultPort()
		{
			return 0;
		}

		#region приватные методы
		/// <summary>
		/// получить идентификатор по номеру слушателя
		/// </summary>
		private Guid GetGuidByListenerID(uint listenerID) 
		{
			// The listener number fills the first four bytes and the rest stay zero. On a
			// little-endian machine, listener 5 gives the Guid
			// 00000005-0000-0000-0000-000000000000.
			byte[] tmpData = new byte[16]; //4 * 4 = 16
			BitConverter.GetBytes(listenerID).CopyTo(tmpData, 0);
			return new Guid(tmpData);
		}

		/// <summary>
		/// получить номер слушателя по идентификатору
		/// </summary>
		private uint GetListenerIDByGuid(Guid someGuid)
		{
			byte[] tmpData = someGuid.ToByteArray();
			// Only the first four bytes are read, which undoes GetGuidByListenerID: the Guid above
			// yields 5 again. The other twelve bytes of any Guid are ignored.
			uint uID = BitConverter.ToUInt32(tmpData, 0);
			return uID;
		}
		#endregion 


		#region Открытые методы
		///<summary>
		/// Отправляет данные
		/// </summary>
		public bool Send(Guid someGuid, string message) 
		{
			IntPtr sendBuffer = IntPtr.Zero;
			try
			{
				if (serviceID != null && started)
				{
					uint listenerID = GetListenerIDByGuid(someGuid);
					// The byte length is sent, not the character count: "hi" becomes four bytes.
					byte[] messageData = Encoding.Unicode.GetBytes(message);
					sendBuffer = Marshal.AllocHGlobal(messageData.Length);
					Marshal.Copy(messageData, 0, sendBuffer, messageData.Length);
					bool res = NamedPipe.NamedPipesDispatcher.ServerSend((int)serviceID, listenerID, sendBuffer, (ulong)messageData.Length);
					return res;
				}
			}
			catch (Exception ex)
			{
				Lib.Log.WriteError(ex.ToString());
			}
			finally
			{
				// The buffer is passed to FreeManagedPtr on every path, whether the send finished
				// or an exception was thrown.
				NamedPipe.NamedPipesDispatcher.FreeManagedPtr(sendBuffer);
			}
			return false;
		}

		/// <summary>
		/// Получить данные клиента
		/// </summary>
		public ConnectionInfo ConnectionInfoById(Guid socketID) 
		{
			//данные доступны только для клиента(заглушка)
			return new ConnectionInfo(_EntryPointId, _PipeName, 0);
		}

		/// <summary>
		/// Остановить работу точки входа
		/// </summary>
		public void Abort() {
			Dispose();
		}

		/// <summary>
		/// Освободить используемые ресурсы
		/// </summary>
		public void Dispose() {
			try 
			{
				// Clearing the id after stop and remove makes further Dispose calls do nothing and
				// lets a later Init create a new server.
				if (serviceID != null)
				{
					NamedPipe.NamedPipesDispatcher.StopServer((int)serviceID);
					NamedPipe.NamedPipesDispatcher.RemoveServer((int)serviceID);
					serviceID = null;
				}
			}
			catch (Exception ex)
			{
				Log.WriteError(ex.ToString());
			}
		}
		#endregion

		#region Поля
		private string _PipeName = string.Empty;

		private bool started = false;

		///<summary>
		/// Количество одновременных подключений
		/// </summary>
		public static int DefaultCountOfConnections = 10;

		private Guid _EntryPointId = Guid.NewGuid();

		///<summary>
		/// Сервер IPCs
		/// </summary>
		private int? serviceID = null;
		#endregion

		#region События из перехода от пустого слушателя

		private MessageHandler _Message;
		private CloseHandler _Close;
		private ErrorHandler _Error;


		/// <summary>
		/// Обработчики обратных вызовов сервера
		/// </summary>
		private NamedPipe.NamedPipesDispatcher.MessageCallback MessageDelegate = null ;
		private NamedPipe.NamedPipesDispatcher.NotifyCallback ErrorDelegate = null;
		private NamedPipe.NamedPipesDispatcher.NotifyCallback CloseDelegate = null;

		#endregion
	}
}
