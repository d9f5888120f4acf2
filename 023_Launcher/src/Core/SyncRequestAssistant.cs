using System;
using System.Collections.Generic;
using System.Threading;

namespace Launcher.Core
{
	/// <summary>
	/// Matches synchronous requests to their answers by query id. A record is created by whichever
	/// Put call comes first. Every access to the dictionary is made under a lock.
	/// </summary>
	public static class SyncRequestAssistant
	{
		//данные об одном запросе
		private class QueryInfo
		{
			//объект синхронизации запроса-ответа для запроса
			public AutoResetEvent queryEvent;
			//сюда положим ответ сервера на запрос
			public String queryAnswer;
			//в этом переменном будем хранить текст сообщения об ошибке
			public String errorText;
			//в этом переменном будем хранить тип возникшей ошибки
			public String errorType;
		}

		//сюда мы будем класть информацию о запросах
		private static Dictionary<string, QueryInfo> queryInfo = new Dictionary<string, QueryInfo>();

		//записывает объект синхронизации для запроса
		public static void PutEvent(String queryId, AutoResetEvent evnt)
		{
			// An answer may arrive before the event is stored, so every Put creates the record if
			// it is missing.
			lock (queryInfo)
			{
				if (!queryInfo.ContainsKey(queryId))
				{
					queryInfo[queryId] = new QueryInfo();
				}
				queryInfo[queryId].queryEvent = evnt;
			}
		}

		//возвращает объект синхронизации для запроса
		public static AutoResetEvent GetEvent(String queryId)
		{
			lock (queryInfo)
			{
				if (queryInfo.ContainsKey(queryId))
				{
					return queryInfo[queryId].queryEvent;
				}
				return null;
			}
		}

		//записывает ответ сервера для запроса
		public static void PutResult(String queryId, String answer)
		{
			lock (queryInfo)
			{
				if (!queryInfo.ContainsKey(queryId))
				{
					queryInfo[queryId] = new QueryInfo();
				}
				queryInfo[queryId].queryAnswer = answer;
			}
		}

		//возвращает ответ сервера для запроса
		public static String GetResult(String queryId)
		{
			lock (queryInfo)
			{
				if (queryInfo.ContainsKey(queryId))
				{
					return queryInfo[queryId].queryAnswer;
				}
				return null;
			}
		}

		//записывает информацию об ошибке для запроса
		public static void PutError(String queryId, String errorText, String errorType)
		{
			lock (queryInfo)
			{
				if (!queryInfo.ContainsKey(queryId))
				{
					queryInfo[queryId] = new QueryInfo();
				}
				queryInfo[queryId].errorText = errorText;
				queryInfo[queryId].errorType = errorType;
			}
		}

		//возвращает текст ошибки для запроса
		public static String GetErrorText(String queryId)
		{
			lock (queryInfo)
			{
				if (queryInfo.ContainsKey(queryId))
				{
					return queryInfo[queryId].errorText;
				}
				return null;
			}
		}

		//возвращает тип ошибки для запроса
		public static String GetErrorType(String queryId)
		{
			lock (queryInfo)
			{
				if (queryInfo.ContainsKey(queryId))
				{
					return queryInfo[queryId].errorType;
				}
				return null;
			}
		}

		//удаляет запись о запросе
		public static bool RemoveRecord(String queryId)
		{
			// Returns false when the id is unknown or was already removed.
			lock (queryInfo)
			{
				return queryInfo.Remove(queryId);
			}
		}

	}
}
