/*
 * Answers policy-file requests on a fixed loopback port. The constructor starts a TcpListener and
 * queues one asynchronous accept. Each callback serves one connection and then queues the next
 * accept, so connections are handled one after another. After a failure that is not a socket
 * error, the callback replaces the listener with a new one on the same port before queuing the
 * next accept.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Dynamic;

namespace Launcher {
	class FlashPolicyListener {
		public static readonly int POLICY_LISTENER_PORT = 843;

		private static string _PolicyResponse = "<?xml version=\"1.0\"?><!DOCTYPE cross-domain-policy SYSTEM \"http://www.macromedia.com/xml/dtds/cross-domain-policy.dtd\"><cross-domain-policy><allow-access-from domain=\"*\" to-ports=\"*\" secure=\"false\" /><allow-access-from domain=\"127.0.0.1\" to-ports=\"*\" secure=\"false\" /><allow-http-request-headers-from domain=\"*\" headers=\"*\" secure=\"false\"/></cross-domain-policy>" + '\0';
		TcpListener _PolicyListener = null;

		public FlashPolicyListener() {
			try {
				_PolicyListener = new TcpListener( IPAddress.Loopback, POLICY_LISTENER_PORT );
				_PolicyListener.Start();
				// Ожидание входящих подключений
				_PolicyListener.BeginAcceptSocket( new AsyncCallback( _PolicyListenerAcceptCallback ), _PolicyListener );
			} catch (SocketException) {
				// Socket errors, such as a failure to bind the port in Start, propagate to the
				// caller; other errors are only logged.
				throw;
			} catch ( Exception ex ) {
				Lib.Log.WriteError( "Не могу создать слушатель политик для Flash" + ex );
			}
		}

		private void _PolicyListenerAcceptCallback( IAsyncResult ar ) {
			try {
				using ( Socket CurrentSocket = _PolicyListener.EndAcceptSocket( ar ) ) {
					// Ожидание и отправка данных
					using ( NetworkStream NetStream = new NetworkStream( CurrentSocket ) )
					using ( StreamReader ServerReader = new StreamReader( NetStream ) )
					using ( StreamWriter ServerWriter = new StreamWriter( NetStream ) ) {
						char[] buffer = new char[0x100];
						// Only one read of up to 256 characters is made. After NULs are removed,
						// the text must equal the request tag exactly; otherwise the connection
						// closes without a reply.
						int readSize = ServerReader.Read( buffer, 0, buffer.Length );
						if ( readSize > 0 ) {
							string request = new string( buffer, 0, readSize );
							request = request.Replace( "\0", "" );
							if ( !String.IsNullOrEmpty( request ) && request.Equals( "<policy-file-request/>" ) ) {
								// The writer is disposed before the stream, so the reply, which
								// ends in a NUL, is flushed before the socket closes.
								ServerWriter.Write( _PolicyResponse );
							}
						}
					}
				} // завершаем прием данных
			} catch ( SocketException e ) {
				// A socket error on one connection is only logged, and the same listener keeps
				// accepting.
				Lib.Log.WriteError( e.ToString() );
			} catch ( Exception e ) {
				// пишем в лог ошибку
				Lib.Log.WriteDebug( e.ToString() );
				Lib.Log.WriteDebug( "Слушатель политик для Flash будет перезапущен" );
				// необходимо именно пересоздать слушатель, т.к. он уже однажды вернул ошибку
				try {
					// If Start fails here, LogAndCheckPort reports the port, and the
					// BeginAcceptSocket call below then throws on the unstarted listener and is
					// logged.
					_PolicyListener.Stop();
					_PolicyListener = new TcpListener( IPAddress.Loopback, POLICY_LISTENER_PORT );
					_PolicyListener.Start();
					Lib.Log.WriteDebug( $"Пересоздан слушатель" );
				} catch ( SocketException e1 ) {
					LauncherService.LogAndCheckPort( POLICY_LISTENER_PORT, "FlashPolicyListener._PolicyListenerAcceptCallback", e1.ToString() );
				} catch ( Exception ex ) {
					Lib.Log.WriteError( "Не могу пересоздать слушатель политик для Flash после исключения " + ex );
				}
			}

			// выходим из обработчика
			// снова начинаем ожидать входящие подключения
			try {
				if ( _PolicyListener == null ) {
					Lib.Log.WriteError( "Нельзя пересоздать: слушатель политик = null" );
				} else {
					// This runs after both the normal path and the error path, and it is the only
					// place the next accept is queued.
					_PolicyListener.BeginAcceptSocket( new AsyncCallback( _PolicyListenerAcceptCallback ), _PolicyListener );
				}
			} catch ( Exception ex ) {
				Lib.Log.WriteError( "Не могу пересоздать слушатель политик для Flash после исключения на .BeginAcceptSocket: " + ex );
			}
		}
	}
}
