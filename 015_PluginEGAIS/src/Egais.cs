/*
 * Fetches document lists and bodies from a server over HTTP and runs batches of task objects for
 * outgoing documents, incoming checks and incoming processing. Egais needs accountID, url and sid
 * in its parameters to build the ConnectToServer that supplies every batch. Each task runs inside
 * its own try block, and a failure goes back through that task's SendError, so later tasks in the
 * batch still run. DocumentList turns each url element of an XML listing into a Document holding
 * the link and its replyId. A Document loads its body on first request and deletes itself by URL.
 */
using System;
using System.Collections.Generic;
using Json;

namespace Plugin.EGAIS
{
	class DocumentList
	{
		/// <summary>
		/// Filled only by the constructor; RemoveById later shrinks it.
		/// </summary>
		public List<Document> DocList{get; private set;} 
		/// <summary>
		/// Private, so instances come only from GetInList or GetOutList; the whole response is
		/// fetched as one string and then scanned node by node.
		/// </summary>
		private DocumentList (string url)
		{
			if(url == null || url == "") throw new ArgumentException("URL cannot be empty!");
			this.DocList = new List<Document> ();

			using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(HttpRequest.Get (url))))
			{
				// переходим к содержимому документа
				reader.MoveToContent();
				// A do-while is used because MoveToContent has already placed the reader on the
				// root element, and that node must be checked before the first Read.
				do
				{
					// если достигнут ЭЛЕМЕНТ
					if (reader.NodeType == System.Xml.XmlNodeType.Element)  
					{
						// если узел является элементом url
						if (reader.Name == "url")  
						{
							string id;
							// A url element with no attributes, or one without replyId, gets a
							// null Id, which FindById and RemoveById never match.
							if (reader.HasAttributes)
							{
								id = reader.GetAttribute ("replyId");
							}
							else
							{
								id = null;
							}
							// Moves onto the element's text node, so for <url replyId="5">x</url>
							// the Document gets Url "x" and Id "5"; the loop's next Read then
							// steps past that text.
							reader.Read ();
							DocList.Add (new Document(reader.Value, id));
						}  
					}
				}
				// пока не достигнут конец документа
				while (reader.Read());
			}
		}

		public int RemoveById(string id)
		{
			if(id == null || id == "") throw new ArgumentException("Id cannot be empty!");
			// Because && short-circuits, the HTTP delete runs only for entries whose Id matches,
			// and Delete returns true, so each match is also removed; two entries with Id "7" give
			// two deletes and a result of 2.
			return this.DocList.RemoveAll (delegate(Document i) {
				return i.Id == id && i.Delete ();
			});
		}

		/// <summary>
		/// Returns a new list, which is empty when nothing matches; duplicates are kept in list
		/// order.
		/// </summary>
		public List<Document> FindById(string id) {
			if (id == null || id == "") throw new ArgumentException ("Id cannot be empty!");
			List<Document> d = new List<Document> ();
			foreach (Document doc in this.DocList) {
				if (doc.Id == id)
					d.Add (doc);
			}
			return d;
		}

		public static DocumentList GetInList(Uri url)
		{
			if (url == null) throw new ArgumentException ("URL cannot be null!");
			return (new DocumentList(url.ToString ()));
		}

		public static DocumentList GetOutList(Uri url)
		{
			if (url == null) throw new ArgumentException ("URL cannot be null!");
			return (new DocumentList(url.ToString ()));
		}

		/// <summary>
		/// Returns the server's response text unparsed.
		/// </summary>
		public static string Delete(Uri url)
		{
			if (url == null) throw new ArgumentException("URL cannot be null!");
			return HttpRequest.Delete(url.ToString ());
		}
	}

	class Document {
		public readonly string Id;
		public readonly string Url;

	    /// <summary>
	    /// Set only by the XML-text constructor; documents built from a list leave it null, which
	    /// ToString checks.
	    /// </summary>
	    private readonly System.Xml.XmlReader _xml;
		private string _body;

		public Document(string xml)
		{
			if(xml == null || xml == "") throw new ArgumentException("XML text cannot be empty!");

			_xml = System.Xml.XmlReader.Create (new System.IO.StringReader (xml));
			if (_xml.IsEmptyElement)
				throw new InvalidOperationException ("Invalid xml");

			this.Url = _xml.Value;
			this.Id = _xml.GetAttribute ("replyId");
		}

		public Document(string url, string id)
		{
			this.Url = url;
			this.Id = id;
		}

		/// <summary>
		/// The first call does an HTTP GET, and later calls return the cached text.
		/// </summary>
		public string GetBody()
		{
			if (this._body == null)
				this._body = HttpRequest.Get (this.Url);

			return this._body;
		}

		public bool Delete () {
			// The response is discarded.
			HttpRequest.Delete (this.Url);
			return true;
		}

		public override string ToString () {
			// A document built from a list's url and id has no xml reader.
			return this._xml == null ? this.Url : this._xml.ToString ();
		}
	}
	public class Egais : ISBISPlugin
	{
		private ConnectToServer _connectToServer;

		/// <summary>
		/// All three keys are required. Each value is cast to IJsonString, so a value of another
		/// JSON type fails with InvalidCastException.
		/// </summary>
		public Egais (JsonObject Params)
		{
			Lib.Log.WriteDebug("Egais.CREATE");

			IJsonType accountID;
			if (!Params.TryGetValue ("accountID", out accountID)) {
				throw new ArgumentException ("accountID cannot be null!");
			}

			IJsonType address;
			if (!Params.TryGetValue ("url", out address)) {
				throw new ArgumentException ("url cannot be null!");
			}

			IJsonType sid;
			if (!Params.TryGetValue ("sid", out sid)) {
				throw new ArgumentException ("sid cannot be null!");
			}

			this._connectToServer =	new ConnectToServer (
				((IJsonString)accountID).Value,
				((IJsonString)address).Value,
				((IJsonString)sid).Value
			);

			// Routes messages written through Log to Lib.Log as info.
			Log.setLog (new _Log ());

		}

		/// <summary>
		/// There is no outer try here, so an exception from GetProcessOutputTask reaches the
		/// caller; a null list or null tasks are skipped.
		/// </summary>
		public void ProcessOutcomingDocuments(List<int> organizations)
	    {
			Lib.Log.WriteDebug("Egais.Thread new IN");
			
			var taskList = _connectToServer.GetProcessOutputTask(organizations);
	        if (taskList != null)
	        {
	            taskList.ForEach(delegate(Task task)
	            {
	                if (task != null)
	                {
						try
						{
							task.Execute();
						}
						catch (Exception e)
						{
							task.SendError(e.ToString());
						}

	                }
	            });
	        }
	    }

	    /// <summary>
	    /// Always returns true. A failure to get the list is only logged, and a task whose FSRAR
	    /// differs from the UTM's gets an error instead of running.
	    /// </summary>
	    public bool CheckIncomingDocuments(List<int> organizations)
	    {
			Lib.Log.WriteDebug("Egais.Thread new CHECK DOC");
			
			try
	        {
	            var taskList = _connectToServer.GetReadInputTask(organizations);
	            if (taskList != null)
	            {
	                taskList.ForEach(delegate(CkeckInputTask task)
	                  {
						  try
						  {
							  if (task.CheckFSRAR ())
							  {
								  task.Execute ();
							  }
							  else
							  {
								  task.SendError (string.Format ("Переданный FSRAR {0} не совпадает с FSRAR УТМ {1}.", task.FSRAR, task.UTMFSRAR));
							  }
						  }
						  catch (Exception e)
						  {
							  task.SendError (e.ToString());
						  }

	                  });
	            }
	        }
	        catch (Exception e)
	        {
				Lib.Log.WriteError(e.ToString());
	        }
	        return true;
	    }

	    /// <summary>
	    /// Follows the same pattern as CheckIncomingDocuments, with tasks from GetProcessInputTask.
	    /// </summary>
	    public bool ProcessIncomingDocuments(List<int> organizations)
	    {
			Lib.Log.WriteDebug("Egais.Thread new DELETE DOC");
			
	        try
	        {
	            var taskList = _connectToServer.GetProcessInputTask(organizations);
	            if (taskList != null)
	            {
	                taskList.ForEach(delegate(ProcessInputTask task)
	                  {
						  try
						  {
							  if(task.CheckFSRAR())
								{
									task.Execute();
								}
								else
								{
									task.SendError(string.Format("Переданный FSRAR {0} не совпадает с FSRAR УТМ {1}.",task.FSRAR,task.UTMFSRAR));
								}
						  }
						  catch (Exception e)
						  {
							  task.SendError (e.ToString ());
						  }
	                  });
	            }
	        }
	        catch (Exception e)
	        {
				Lib.Log.WriteError(e.ToString());
	        }
	        return true;
	    }
		
		public JsonObject Ping(string host, int port)
		{
			JsonObject result = new JsonObject ();

			try
			{
				var tc = new System.Net.Sockets.TcpClient(host.Replace("http://","").Replace("https://",""), port);

				result.Add("result","true");
				try
				{					
					string url = host+":"+port.ToString();
					string res = HttpRequest.Get(url,TimeSpan.FromSeconds(5));

					result.Add("resultFSRAR",
					           System.Text.RegularExpressions.Regex.Match(res,"(?<=FSRAR-RSA-)(\\d+)").ToString());
				}
				catch (Exception e)
				{
					result.Add("errorFSRAR",e.ToString());
				}
			}
			catch(Exception e)
			{
				result.Add("error",e.ToString());
			}
				  
			return result;
		}
		
		class _Log : ILog
		{
			public void toLog (string text)
			{
				Lib.Log.WriteInfo(text);
			}			
		}	
	}

    /// <summary>
    /// Values go in tens by stage, and the units digit separates unprocessed (0) from waiting (1);
    /// Completed is 0.
    /// </summary>
    enum ETaskStatus
    {
        Unprocessed=10,
        WaitingProcessed=11,

        UnprocessedID=20,
        WaitProcessingID=21,

        UnprocessedRemove=30,
        WaitPricessingRemove=31,

        Completed=0,
    }
}
