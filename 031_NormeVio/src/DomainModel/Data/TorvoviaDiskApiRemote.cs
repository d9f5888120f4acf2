/*
 * Client for a remote file-storage service. It sends JSON calls to an RPC endpoint and REST
 * requests for whole-file and chunked upload and download, and it keeps an in-memory map from
 * object ids to paths relative to the root folder. Init must supply the session id and three
 * endpoint URLs before any call, because every request carries the session id. Most calls go
 * through MakeRequest, which retries a request body up to a set number of times and turns HTTP and
 * RPC error codes into quota or conflict exceptions. Successful copy, move, rename, delete and
 * upload replies update the id-to-path map under one lock. Hierarchy listing fills the map, either
 * recursively on one thread or one folder level per task across worker threads.
 */
using System;
using System.Collections.Generic;

using System.Net;
using System.IO;
using System.IO.Compression;
using Json;
using NormeVio.Presentation;
using NormeVio.Common;
using NormeVio.DomainModel.Models;
using NormeVio.Presentation.Common;
using NormeVio.DomainModel.Models.Common;
using System.Threading;
using System.Text;
using NormeVio.DomainModel.Contracts;
using NormeVio.DomainModel.Logic;

using Lib;
using Lib.Net;
using Lib.Records;


namespace NormeVio.DomainModel.Data
{
    /// <summary>
    /// Implements IRemoteApi. One instance holds one session and one id-to-path cache. Hierarchy
    /// worker threads call into the same instance, which is why every change to the cache takes
    /// lockObject.
    /// </summary>
    public class TorvoviaDiskApiRemote : IRemoteApi
    {
        /// <summary>
        /// Sentinel meaning no depth limit in the hierarchy methods. With this value the recursion
        /// neither counts levels nor stops early.
        /// </summary>
        private const int ALL_NESTED_LEVELS = -1;
        /// <summary>
        /// Values of the numeric Type field, compared as strings after ToString in
        /// ExtractHierarchyInfo. Only these three values are accepted through ValidTypes.
        /// </summary>
        private const string FOLDER_TYPE_ID = "0";
        private const string FILE_TYPE_ID = "1";
        private const string FORMALIZEDDOC_TYPE_ID = "3";

        /// <summary>
        /// Pause in milliseconds between two attempts in MakeRequest.
        /// </summary>
        private const int TIME_WAIT_ERROR = 100;
        /// <summary>
        /// Default number of attempts MakeRequest makes before it rethrows the last failure.
        /// </summary>
        private const int MAX_ATTEMPTS = 6;
        /// <summary>
        /// Upper bound on the length of the href returned by StartUploadUpdateCompoundFile. A
        /// longer value raises TORVOVIADiskException.
        /// </summary>
        private const int MAX_ULR_LENG = 2048;

        /// <summary>
        /// Fragment of a JSON-RPC error body with code -32000 whose message reads "Object
        /// deleted.". It is a plain string, so a response text can be searched for it with
        /// Contains.
        /// </summary>
        public const string RemovedObjectString = "\"code\":-32000,\"message\":\"Объект удалён.\",\"details\":\"Объект удалён.\"";
        /// <summary>
        /// Russian text meaning that a file or folder with this name already exists in this
        /// location. ValidateResponseOfUploadAction searches upload replies for it.
        /// </summary>
        public const string ObjectExistTemplate = "файл или папка с таким именем уже существует в этом расположении.";

        /// <summary>
        /// Id of the root folder. Listing starts from it, and it is registered in the cache with an
        /// empty relative path.
        /// </summary>
        public const string RootFolderName = "mydocs";

        /// <summary>
        /// Guards both id-to-path dictionaries, which request callbacks and hierarchy worker
        /// threads update concurrently.
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// Session id and endpoint URLs, all set together by Init. Until then they are empty
        /// strings.
        /// </summary>
        private string sid = "";
        private string url_service = "";
        private string url_upload = "";
        private string url_TORVOVIABufferRPCService = "";

        /// <summary>
        /// Cache from object id to path relative to the root. Folder paths end with a backslash,
        /// which lets the prefix test in ModifyPathInDictionaryOnMoveRenameAction tell "a\" apart
        /// from "ab\". The root id maps to an empty string. Writes take lockObject.
        /// </summary>
        public Dictionary<string, string> dicUUIDToRelativePath = new Dictionary<String, String>();

        /// <summary>
        /// UUID и соответствующий путь к файлу, который был удален на сервере(его нет в dicUUIDToRelativePath)
        /// На момент удаления информации файла в dicUUIDToRelativePath, информация файла помещается в deletedUUIDsToRelativePath
        /// чтобы при проверке обновления по дельтам, понять что по этому UUID файл был удален.
        /// (удаленный файл можно восстановить только через веб интерфейс, через кнопку ВОССТАНОВИТЬ после удаления файла, 
        /// при этом в гриде артефакт системы 'Deleted'(например для файла с расширением '.txt2') данный файл уже переименован
        /// и UUID соответствует папке mydocs).
        /// </summary>
        public Dictionary<string, string> deletedUUIDsToRelativePath = new Dictionary<String, String>();

        private List<InfoFileOrFolderInHierarchy> threadInfoFileOrFolderInHierarchy = new List<InfoFileOrFolderInHierarchy>();

        /// <summary>
        /// Finalizer that empties both caches under the lock.
        /// </summary>
        ~TorvoviaDiskApiRemote()
        {
            ClearCachedIDs();
        }

        /// <summary>
        /// Returns the fixed root folder id, the same value used to start listings and quota
        /// queries.
        /// </summary>
        public string GetMyRootFolderName()
        {
            return TorvoviaDiskApiRemote.RootFolderName;
        }

        /// <summary>
        /// Reads the whole response body as UTF-8 text. A null response or a null body stream
        /// raises an exception. The stream and reader are disposed here, but the response itself is
        /// left to the caller, which wraps it in a using block.
        /// </summary>
        public static string GetResponseAsString(WebResponse response)
        {
            if (response == null)
            {
                throw new Exception("ОШИБКА. \"WebResponse.GetResponse\" вернул результат null");
            }

            LogWriter.Instance.Write("Get response from remote server..." + response.ResponseUri.ToString(), LogType.Remote);

            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    throw new Exception("ОШИБКА. \"WebResponse.GetResponseStream\" вернул результат null");
                }

                using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                {
                    string output = sr.ReadToEnd();

                    return output;
                }
            }
        }

        /// <summary>
        /// Stores the session id and three endpoints: url_api for RPC calls, url_upload for
        /// starting uploads, and the buffer endpoint used only by AddFileToTORVOVIABuffer. All four
        /// are checked before any field is assigned, so an Init that fails on an empty value leaves
        /// the earlier settings untouched.
        /// </summary>
        public void Init(String sid, String url_api, String url_upload, String url_TORVOVIABufferRPCService)
        {
            if (string.IsNullOrEmpty(sid))
            {
                throw new Exception("Не задан SID");
            }

            if (string.IsNullOrEmpty(url_api))
            {
                throw new Exception("Не задан URL TORVOVIADiskAPI");
            }

            if (string.IsNullOrEmpty(url_upload))
            {
                throw new Exception("Не задан URL TORVOVIADiskAPIUpload");
            }

            if (string.IsNullOrEmpty(url_TORVOVIABufferRPCService))
            {
                throw new Exception("Не задан URL TORVOVIADiskBufferAPIRpc");
            }

            this.sid = sid;
            this.url_service = url_api;
            this.url_upload = url_upload;
            this.url_TORVOVIABufferRPCService = url_TORVOVIABufferRPCService;
        }

        /// <summary>
        /// Runs requestBody up to maxAttempts times and returns its string. A non-abort exception
        /// from the body is logged and retried after TIME_WAIT_ERROR milliseconds, and it is
        /// rethrown once the count reaches the limit. An exception the body throws itself, for
        /// example from ValidateResponse, is therefore also retried, which repeats the whole
        /// request. finallyProcedure runs after every attempt.
        /// </summary>
        public string MakeRequest(string methodName, Function<string> requestBody, Procedure finallyProcedure = null, int maxAttempts = MAX_ATTEMPTS)
        {
            string con_response = string.Empty;
            int count_error = 0;
            string lastErrorMessage = "";

            while (count_error < maxAttempts)
            {
                try
                {
                    // A null body is allowed and makes the call succeed at once with an empty
                    // string.
                    if (requestBody != null)
                    {
                        con_response = requestBody();
                    }
                    return con_response;
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (WebException web_ex)
                {
                    RegisterException(methodName, ref count_error, ref lastErrorMessage, web_ex);
                    if (web_ex.Response != null)
                    {
                        // HTTP 401 uses up the remaining attempts. The response body is still read
                        // below and raised as an exception.
                        if (web_ex.Response is System.Net.HttpWebResponse && (web_ex.Response as System.Net.HttpWebResponse).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            count_error = maxAttempts;
                        }
                        
                        // HTTP 412 and 409 both become TORVOVIADiskConflictException, and 507
                        // becomes TORVOVIADiskQuotaException. These statuses are checked before
                        // the body is read.
                        if (web_ex.Response is System.Net.HttpWebResponse && (web_ex.Response as System.Net.HttpWebResponse).StatusCode == HttpStatusCode.PreconditionFailed)
                        {
                            throw new TORVOVIADiskConflictException(string.Format("TORVOVIADiskAPIRemote->{0} возникло исключение (TORVOVIADiskConflictException, код ошибки:{1})!", methodName, 412));
                        }

                        if (web_ex.Response is System.Net.HttpWebResponse && (web_ex.Response as System.Net.HttpWebResponse).StatusCode == HttpStatusCode.Conflict)
                        {
                            throw new TORVOVIADiskConflictException(string.Format("TORVOVIADiskAPIRemote->{0} возникло исключение (TORVOVIADiskConflictException, код ошибки:{1})!", methodName, 409));
                        }

                        if (web_ex.Response is System.Net.HttpWebResponse && (web_ex.Response as System.Net.HttpWebResponse).StatusCode == (HttpStatusCode)507)
                        {
                            throw new TORVOVIADiskQuotaException("На диске не достаточно места");
                        }

                        // For other statuses the body is parsed for an RPC error code. An empty
                        // body rethrows the original WebException.
                        using (StreamReader sr = new StreamReader(web_ex.Response.GetResponseStream()))
                        {
                            if (sr != null)
                            {
                                string responseText = sr.ReadToEnd();
                                if (String.IsNullOrEmpty(responseText))
                                {
                                    throw web_ex;
                                }

                                int errorCode = JsonParserApi.GetErrorCode(responseText);
                                // RPC error codes 5 and 507 mean quota exceeded, and 15 and 11
                                // mean conflict. Any other code is raised as a
                                // TORVOVIADiskException with the response text.
                                if (errorCode == 5)
                                {
                                    throw new TORVOVIADiskQuotaException("На диске не достаточно места");
                                }

                                if (errorCode == 507)
                                {
                                    throw new TORVOVIADiskQuotaException("На диске не достаточно места");
                                }

                                if (errorCode == 15)
                                {
                                    throw new TORVOVIADiskConflictException(string.Format("TORVOVIADiskAPIRemote->{0} возникло исключение (TORVOVIADiskConflictException, код ошибки RPC API:{1})!", methodName, 15));
                                }

                                if (errorCode == 11)
                                {
                                    throw new TORVOVIADiskConflictException(string.Format("TORVOVIADiskAPIRemote->{0} возникло исключение (TORVOVIADiskConflictException, код ошибки RPC API:{1})!", methodName, 11));
                                }

                                throw new TORVOVIADiskException(responseText);
                            }
                        }
                    }

                    // Reached only when the WebException had no response. After the last attempt
                    // the WebException itself is rethrown.
                    if (count_error >= maxAttempts)
                    {
                        throw web_ex;
                    }
                }
                catch (Exception ex)
                {
                    // Counts the attempt and keeps its message. Below the limit the loop sleeps
                    // and tries again.
                    RegisterException(methodName, ref count_error, ref lastErrorMessage, ex);
                    // если ошибка сетевая или индекса, то возникает System.Exception
                    if (count_error >= maxAttempts)
                    {
                        //если после последней попытки в конечном итоге возникло исключение
                        throw ex;
                    }
                }
                finally
                {
                    // Runs after every attempt: the successful one, each failed one, and one that
                    // throws out of the method.
                    if (finallyProcedure != null)
                    {
                        finallyProcedure();
                    }
                }
                // Pause between attempts. A return or throw above skips it.
                Thread.Sleep(TIME_WAIT_ERROR);
            }

            // Reached only when maxAttempts is zero or less. With a positive limit every attempt
            // either returns or, at the limit, throws inside the loop.
            throw new Exception(string.Format("TORVOVIADiskAPIRemote->{0} возникло исключение(LastErrorMessage={1})!", methodName, lastErrorMessage));
        }

        /// <summary>
        /// Регистрация ошибки в процессе выполнения запроса к серверу
        /// </summary>
        private static void RegisterException(string methodName, ref int count_error, ref string lastErrorMessage, Exception exception)
        {
            LogWriter.Instance.Write(
                string.Format("TORVOVIADiskAPIRemote->{0} возникло исключение!", methodName),
                LogType.Remote);

            LogWriter.Instance.Write(exception);
            // Increments the caller's attempt counter and keeps the latest message, both through
            // ref parameters, so MakeRequest's loop condition and its error text see the change.
            count_error++;
            lastErrorMessage = exception.Message;
        }

        /// <summary>
        /// BusinessLogic.FileSD.ObjectOfFile(id) Определение объекта или объекта-источника по идентификатору BusinessLogic.FileSD.Object или BusinessLogic.FileSD.Object
        /// </summary>
        public string GetObjectOfFile(string object_id)
        {
            LogWriter.Instance.Write(string.Format("API remote ObjectOfFile object '{0}'", object_id),
                     LogType.Remote);

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.GetObjectOfFile - вызов FileSD.ObjectOfFile"))
            {
                // Calls FileSD.ObjectOfFile with the id and returns the raw JSON without checking
                // it. The call is retried with the default limit.
                string result = MakeRequest("GetObjectOfFile",
                    () =>
                    {
                        JsonObject jsonParams = new JsonObject();
                        jsonParams.Add("Id", object_id);

                        using (WebResponse response = NetHelper.CallBLObject(this.url_service, this.sid, "FileSD.ObjectOfFile", Json.JsonConvert.Serialize(jsonParams), MaxWaitTimeSpan))
                        {
                            return GetResponseAsString(response);
                        }

                    });

                return result;
            }
        }

        /// <summary>
        /// Adds one object to the buffer service as a persistent recordset with columns attachId
        /// (string) and folder@ (boolean). The call goes to the buffer endpoint, not url_api. An
        /// HTML reply throws inside the body and is retried like a network error.
        /// </summary>
        public string AddFileToTORVOVIABuffer(string objectId, bool isFolder)
        {
            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.AddScreenshotToTORVOVIABuffer - вызов TORVOVIABuffer.AddObjects"))
            {
                string result = MakeRequest("AddObjects",
                    () =>
                    {
                        // Recordset layout: "s" lists column definitions with type "t" and name
                        // "n", and "d" is a list of rows whose values follow the order of "s".
                        // _type marks the object as a recordset.
                        JsonObject itemDefinition = new JsonObject();
                        JsonObject itemDefinitionProps1 = new JsonObject();

                        JsonObject jsonContent = new JsonObject();

                        itemDefinition.Add("t", "Строка");
                        itemDefinition.Add("n", "attachId");
                        
                        itemDefinitionProps1.Add("t", "Логическое");
                        itemDefinitionProps1.Add("n", "folder@");

                        // A single row holding the object id and the folder flag, in the column
                        // order of structure.
                        JsonArray data = new JsonArray() { 
                            new JsonArray() { objectId, isFolder }
                        };

                        JsonArray structure = new JsonArray()
                            {
                                itemDefinition,
                                itemDefinitionProps1
                            };

                        jsonContent.Add("_type", "recordset");
                        jsonContent.Add("d", data);
                        jsonContent.Add("s", structure);

                        JsonObject property = new JsonObject();

                        property.Add("IsPersistent", JsonBoolean.True);
                        property.Add("Content", jsonContent);

                        string response = null;
                        using (WebResponse webResponse = NetHelper.CallBLObject(this.url_TORVOVIABufferRPCService, this.sid, "TORVOVIABuffer.AddObjects", Json.JsonConvert.Serialize(property), MaxWaitTimeSpan))
                        {
                            response = GetResponseAsString(webResponse);
                        }

                        ValidateResponse(response);

                        return response;
                    });
                return result;
            }
        }

        /// <summary>
        /// Resets public access on one object. Rights is 1 when shared and 0 otherwise, and
        /// ExpireDate is sent as JSON null. The raw reply is returned without validation.
        /// </summary>
        public string SetPublicAccessRight(string objectId, bool isShared)
        {
            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.SetPublicAccessRight - вызов FileSD.ResetPublicAccessRight"))
            {
                string result = MakeRequest("ResetPublicAccessRight",
                    () =>
                    {
                        JsonObject jsonObject = new JsonObject();
                        jsonObject.Add("FileId", objectId);
                        jsonObject.Add("Rights", isShared ? 1 : 0);
                        jsonObject.Add("ExpireDate", JsonNull.Null);
                        using (WebResponse response = NetHelper.CallBLObject(this.url_service, this.sid, "FileSD.ResetPublicAccessRight", Json.JsonConvert.Serialize(jsonObject), MaxWaitTimeSpan))
                        {
                            return GetResponseAsString(response);
                        }
                    });
                return result;
            }
        }

        /// <summary>
        /// Copies one object into parent. When the server reports success, the copy's id is
        /// registered in the cache under the parent's path plus the source's name. Both arguments
        /// must be non-empty, or TORVOVIADiskException is raised before any request.
        /// </summary>
        public string Copy(string sourceID, string parent)
        {
            LogWriter.Instance.Write(string.Format("API remote Copy object '{0}'", sourceID),
                     LogType.Remote);

            if (string.IsNullOrEmpty(sourceID) || string.IsNullOrEmpty(parent))
            {
                throw new TORVOVIADiskException("TorvoviaDiskApiRemote.Copy: переданы неправильные аргументы методу");
            }

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.Copy - вызов FileSD.Copy"))
            {
                string result = MakeRequest("Copy",
                     () =>
                     {
                         // The request sends Id as a one-element array together with ParentId.
                         JsonObject jsonParams = new JsonObject();
                         JsonArray srcArray = new JsonArray();
                         srcArray.Add(sourceID);
                         jsonParams.Add("Id", srcArray);
                         jsonParams.Add("ParentId", parent);

                         JsonObject obj = new JsonObject();
                         obj.Add("Object", jsonParams);

                         using (WebResponse response = NetHelper.CallBLObject(this.url_service, this.sid, "FileSD.Copy", Json.JsonConvert.Serialize(jsonParams), MaxWaitTimeSpan))
                         {
                             string responseString = GetResponseAsString(response);

                             ValidateResponse(responseString);

                             JsonObject jsonResponse = Json.JsonConvert.Deserialize<JsonObject>(responseString);

                             // Success is read from the first record of the Result recordset
                             // inside result. A false value throws inside the body, so MakeRequest
                             // repeats the copy up to its attempt limit.
                             if (!Record.FromJson(jsonResponse["result"]).GetRecordSet("Result").GetRecord(0).GetBoolean("Success"))
                             {
                                 LogWriter.Instance.Write(String.Format("Copy (sourceID={1}) response=>'{0}'", responseString, sourceID));
                                 throw new TORVOVIADiskException("Операция копирования не удалась");
                             }

                             // Registration happens only after success. If the source or the
                             // parent is not in the cache, nothing is added.
                             RegisterIDOfCopiedObject(sourceID, parent, jsonResponse);

                             return responseString;
                         }
                     });

                return result;
            }
        }

        /// <summary>
        /// Replaces the last path segment of a cached id with newName and keeps a folder's trailing
        /// backslash. For a folder, every cached path under the old prefix is rewritten as well.
        /// Ids that are not exact keys in the live cache are ignored.
        /// </summary>
        public void RegisterIDOfRenamedObject(string file_id, string newName)
        {
            lock (lockObject)
            {
                if (dicUUIDToRelativePath.ContainsKey(file_id))
                {
                    string prevRelativePath = dicUUIDToRelativePath[file_id];

                    string prevName = FileHelper.GetNameOfFileOrFoderByPath(prevRelativePath);
                    // Nothing changes when the stored path or the name taken from it is empty. The
                    // root entry, stored as an empty path, is therefore never renamed this way.
                    if (!(string.IsNullOrEmpty(prevName)) && !(string.IsNullOrEmpty(prevRelativePath)))
                    {
                        bool isFolders = prevRelativePath.EndsWith(@"\");
                        string newRelativePath = dicUUIDToRelativePath[file_id] = FileSystemObjectMetaData.GetParentRelativePath(prevRelativePath) + newName + (isFolders ? @"\" : string.Empty);

                        // The lock is held while descendants are rewritten, so no reader sees the
                        // folder renamed while its children still carry the old prefix.
                        if (isFolders)
                        {
                            ModifyPathInDictionaryOnMoveRenameAction(prevRelativePath, newRelativePath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the path for an id or overwrites an existing one. Null or empty ids are ignored, so
        /// a record without an Id never enters the cache.
        /// </summary>
        public void RegisterID(string id, string relativePath)
        {
            lock (lockObject)//Из разных потоков пытаемсф одновременно обновить словарь
            {
                if (!string.IsNullOrEmpty(id))
                {
                    //это могут быть как вновь созданные файлы(с сервера), так и те которые пользователь добавил себе на диск
                    dicUUIDToRelativePath[id] = relativePath;
                }
            }
        }

        /// <summary>
        /// Registers UUIDOfCopy at the parent's path plus the source's name, adding a backslash
        /// when the source path is a folder. parentRelativePath is only tested for null because the
        /// root is cached as an empty path. Example: copying "docs\a.txt" into the root gives
        /// "a.txt". Only the copied object itself is registered.
        /// </summary>
        public void RegisterIDOfCopiedObject(string sourceID, string parentID, string UUIDOfCopy)
        {
            // Both lookups go through GetRelativePathByID, which also accepts keys that contain
            // "_" followed by the id.
            string parentRelativePath = GetRelativePathByID(parentID);
            string sourceRelativePath = GetRelativePathByID(sourceID);
            string name = FileHelper.GetNameOfFileOrFoderByPath(sourceRelativePath);

            if (!string.IsNullOrEmpty(name) && 
                parentRelativePath != null && 
                !string.IsNullOrEmpty(UUIDOfCopy))
            {
                lock (lockObject)//Из разных потоков пытаемсф одновременно обновить словарь
                {
                    dicUUIDToRelativePath[UUIDOfCopy] = 
                        parentRelativePath + name + (sourceRelativePath.EndsWith(@"\") ? @"\" : "");
                }
            }
        }

        /// <summary>
        /// Получает новое значение параметра операции копирования c сервера.
        /// </summary>
        /// <param name="name">Имя параметра </param>
        /// <returns>Новое значение параметра</returns>
        private string GetParameterOfCopyResultByName(string name, JsonObject jsonResponseOfCopy)
        {
            string parametr = null;
            try
            {
                // Reads the named field of the first record in result.Result and returns its text.
                // Any failure, such as a missing field or an empty recordset, is logged and gives
                // null, while thread aborts still pass through.
                Record record = Record.FromJson(jsonResponseOfCopy["result"]);
                parametr = record.GetRecordSet("Result").GetRecord(0).Get(name).ToString();

                return parametr;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write(ex);
                return null;
            }
        }

        /// <summary>
        /// Takes the new object's Id from the first record of result.Result and hands it to the
        /// public overload. An empty Id registers nothing.
        /// </summary>
        private void RegisterIDOfCopiedObject(string sourceID, string parentID, JsonObject jsonOfResponse)
        {
            Record record = Record.FromJson(jsonOfResponse["result"]);
            string UUIDOfCopy = record.GetRecordSet("Result").GetRecord(0).GetString("Id");
            if (!string.IsNullOrEmpty(UUIDOfCopy))
            {
                RegisterIDOfCopiedObject(sourceID, parentID, UUIDOfCopy);
            }
        }

        /// <summary>
        /// Single-id form of RegisterIDsOfMovedObjects.
        /// </summary>
        public void RegisterIDOfMovedObject(string ID, string destinationID)
        {
            RegisterIDsOfMovedObjects(new string[] { ID }, destinationID);
        }

        /// <summary>
        /// Rewrites the cached paths of moved objects to the destination's path plus each object's
        /// own name, and folders cascade to their contents. If the destination is not cached,
        /// giving null, nothing changes. The root, cached as an empty path, is a valid destination.
        /// The lock is taken separately for each id, so other threads may run between two ids.
        /// </summary>
        private void RegisterIDsOfMovedObjects(string[] IDs, string destinationID)
        {
            string newParentPath = GetRelativePathByID(destinationID);

            if (newParentPath != null)
            {
                foreach (string id in IDs)
                {
                    lock (lockObject)
                    {
                        if (dicUUIDToRelativePath.ContainsKey(id))
                        {
                            string prevRelativePath = dicUUIDToRelativePath[id];
                            string name = FileHelper.GetNameOfFileOrFoderByPath(prevRelativePath);
                            bool isFolders = prevRelativePath.EndsWith(@"\");

                            // An id cached with an empty path, such as the root, or one whose name
                            // comes out empty is left as it is.
                            if (!string.IsNullOrEmpty(prevRelativePath) &&
                                !string.IsNullOrEmpty(name))
                            {
                                string newRelativePath = dicUUIDToRelativePath[id] = newParentPath + name + (isFolders ? @"\" : string.Empty);

                                if (isFolders)
                                {
                                    ModifyPathInDictionaryOnMoveRenameAction(prevRelativePath, newRelativePath);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the first occurrence of the old folder prefix in every cached path that starts
        /// with it. Keys are copied to an array first, because assigning through the indexer while
        /// enumerating Keys throws InvalidOperationException. The caller must hold lockObject.
        /// Example: with prev "a\b\" and new "c\b\", "a\b\x.txt" becomes "c\b\x.txt", while
        /// "a\bb\y" is untouched thanks to the trailing backslash.
        /// </summary>
        private void ModifyPathInDictionaryOnMoveRenameAction(string prevRelativePath, string newRelativePath)
        {
            string[] keys = new string[dicUUIDToRelativePath.Keys.Count];
            dicUUIDToRelativePath.Keys.CopyTo(keys, 0);
            foreach (string id in keys)
            {
                if (dicUUIDToRelativePath[id].StartsWith(prevRelativePath))
                {
                    dicUUIDToRelativePath[id] = StringHelper.ReplaceFirst(dicUUIDToRelativePath[id], prevRelativePath, newRelativePath);
                }
            }
        }

        /// <summary>
        /// Moves several objects into destinationID with one FileSD.MoveExt call and, on success,
        /// updates their cached paths. Only the first id is checked for emptiness. An HTML reply or
        /// an error reported in the JSON throws inside the body, so MakeRequest repeats the whole
        /// move up to its limit.
        /// </summary>
        public string Move(string[] IDs, string destinationID)
        {
            LogWriter.Instance.Write(string.Format("API remote Move object '{0}'", IDs),
                     LogType.Remote);

            if ((IDs == null) || (IDs.Length == 0) || string.IsNullOrEmpty(IDs[0]) || string.IsNullOrEmpty(destinationID))
            {
                throw new TORVOVIADiskException("TorvoviaDiskApiRemote.Move: переданы неправильные аргументы методу");
            }

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.Move - вызов FileSD.MoveExt"))
            {
                string result = MakeRequest("MoveExt",
                () =>
                {
                    JsonObject jsonParams = new JsonObject();
                    JsonArray IDsArray = new JsonArray();
                    foreach (string id in IDs)
                    {
                        IDsArray.Add(id);
                    }

                    jsonParams.Add("Ids", IDsArray);
                    jsonParams.Add("Parent", destinationID);

                    using (WebResponse response = NetHelper.CallBLObject(this.url_service, this.sid, "FileSD.MoveExt", Json.JsonConvert.Serialize(jsonParams), MaxWaitTimeSpan))
                    {
                        string resultString = GetResponseAsString(response);

                        ValidateResponse(resultString);
                        // JsonParserApi.ThereAreErrors decides whether the JSON reports a failure.
                        // The cache is updated only when it does not.
                        if (JsonParserApi.ThereAreErrors(resultString))
                        {
                            LogWriter.Instance.Write(
                                string.Format("Ошибка при выполнении операции \"TorvoviaDiskApiRemote.Move\" (ID='{0}' DestionaionID='{1}' Response='{2}'",
                                IDs[0], destinationID, resultString),
                                LogType.Remote_Error);

                            throw new Exception("TorvoviaDiskApiRemote.Move ошибка перемещения");
                        }

                        RegisterIDsOfMovedObjects(IDs, destinationID);
                        
                        return resultString;
                    }

                });
                return result;
            }
        }

        /// <summary>
        /// Deletes the objects with one FileSD.DeleteExt call, then moves each listed id from the
        /// live cache to deletedUUIDsToRelativePath. The reply is checked only with
        /// JsonParserApi.ThereAreErrors. An error throws inside the body and is retried.
        /// </summary>
        public string Delete(string[] identifiers_files)
        {
            LogWriter.Instance.Write(string.Format("API remote Delete object '{0}'", identifiers_files),
                     LogType.Remote);

            if ((identifiers_files == null) || (identifiers_files.Length == 0) || string.IsNullOrEmpty(identifiers_files[0]))
            {
                throw new TORVOVIADiskException("TorvoviaDiskApiRemote.Delete: переданы неправильные аргументы методу");
            }

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.Delete - вызов FileSD.DeleteExt"))
            {
                string result = MakeRequest("DeleteExt",
                                        () =>
                                        {
                                            JsonObject jsonParams = new JsonObject();
                                            JsonArray IDsArray = new JsonArray();
                                            foreach (string id in identifiers_files)
                                            {
                                                IDsArray.Add(id);
                                            }

                                            jsonParams.Add("Ids", IDsArray);

                                            using (WebResponse response = NetHelper.CallBLObject(this.url_service, this.sid, "FileSD.DeleteExt", Json.JsonConvert.Serialize(jsonParams), MaxWaitTimeSpan))
                                            {
                                                string resultString = GetResponseAsString(response);
                                                if (JsonParserApi.ThereAreErrors(resultString))
                                                {
                                                    throw new Exception("TorvoviaDiskApiRemote.Delete ошибка удаления");
                                                }

                                                // Only the listed ids move to the deleted map.
                                                // Cached paths of objects inside a deleted folder
                                                // stay in the live map.
                                                foreach (string uuid in identifiers_files)
                                                {
                                                    UnRegisterIDOfDeletedObject(uuid);
                                                }
                                                return resultString;
                                            }

                                        });
                return result;
            }
        }

        /// <summary>
        /// Lists one folder's direct contents with FileSD.ListFiles and returns the raw JSON.
        /// AuxParams is a single record: "s" names four boolean flags, and the flat "d" gives their
        /// values in the same order. ReadServiceFiles is therefore true, and ReadAllVersions,
        /// ReadSignRequirements and ReadLinkedObjects are false. Reordering one array without the
        /// other changes the flags that are sent.
        /// </summary>
        private string PrivateGetHierarchyInfo(string folder_id)
        {
            LogWriter.Instance.Write(string.Format("API remote GetHierarchyInfo object '{0}'", folder_id),
                                     LogType.Remote);

            return MakeRequest("PrivateGetHierarchyInfo",
                                () =>
                                {
                                    JsonObject auxParamDefinitionIsNotFile = new JsonObject();
                                    JsonObject auxParamDefinitionReadFiles = new JsonObject();

                                    JsonObject auxParamDefinitionReadSignRequirements = new JsonObject();
                                    JsonObject auxParamDefinitionReadLinkedObjects = new JsonObject();

                                    auxParamDefinitionIsNotFile.Add("t", "Логическое");
                                    auxParamDefinitionIsNotFile.Add("n", "ReadAllVersions");

                                    auxParamDefinitionReadFiles.Add("t", "Логическое");
                                    auxParamDefinitionReadFiles.Add("n", "ReadServiceFiles");

                                    auxParamDefinitionReadSignRequirements.Add("t", "Логическое");
                                    auxParamDefinitionReadSignRequirements.Add("n", "ReadSignRequirements");

                                    auxParamDefinitionReadLinkedObjects.Add("t", "Логическое");
                                    auxParamDefinitionReadLinkedObjects.Add("n", "ReadLinkedObjects");

                                    JsonArray auxParamData = new JsonArray() { false, true, false, false };
                                    JsonArray auxParamStructure = new JsonArray() { auxParamDefinitionIsNotFile, 
                                                                                    auxParamDefinitionReadFiles,
                                                                                    auxParamDefinitionReadSignRequirements, 
                                                                                    auxParamDefinitionReadLinkedObjects};
                                    JsonObject auxParams = new JsonObject();

                                    auxParams.Add("d", auxParamData);
                                    auxParams.Add("s", auxParamStructure);
                                    JsonObject jsonParams = new JsonObject();
                                    jsonParams.Add("AuxParams", auxParams);
                                    jsonParams.Add("Id", folder_id);

                                    using (WebResponse response = NetHelper.CallBLObject(this.url_service, this.sid, "FileSD.ListFiles", Json.JsonConvert.Serialize(jsonParams), MaxWaitTimeSpan))
                                    {
                                        return GetResponseAsString(response);
                                    }

                                }
                            );
        }

        /// <summary>
        /// Looks up the live cache under the lock. Null means the id is unknown, while an empty
        /// string is the root.
        /// </summary>
        public string GetRelativePathByID(string id)
        {
            string relativePath;
            lock (lockObject)
            {
                relativePath = FindIDInDictionary(dicUUIDToRelativePath, id);
            }
            return relativePath;
        }

        /// <summary>
        /// Falls back to the deleted map only when asked to and when the live lookup gave null. The
        /// two lookups take the lock separately.
        /// </summary>
        public string GetRelativePathByID(string id, bool findInDeleted)
        {
            string relativePath = GetRelativePathByID(id);

            if (findInDeleted && relativePath == null)
            {
                lock (lockObject)
                {
                    relativePath = FindIDInDictionary(deletedUUIDsToRelativePath, id);
                }
            }

            return relativePath;
        }

        /// <summary>
        /// Tries the exact key first, then scans for the first key containing "_" followed by the
        /// id. This is a substring test: for id "abc", "x_abc" and also "x_abcd" match, but "abc_x"
        /// does not. When several keys match, the one returned depends on dictionary enumeration
        /// order.
        /// </summary>
        private string FindIDInDictionary(Dictionary<string, string> someDictionary, string id)
        {
            if (someDictionary.ContainsKey(id))
            {
                return someDictionary[id];
            }

            foreach (string key in someDictionary.Keys)
            {
                if (key.Contains(string.Format("_{0}", id)))
                {
                    return someDictionary[key];
                }
            }

            return null;
        }

        /// <summary>
        /// Reverse lookup by exact, case-sensitive path. If several ids share a path, the first one
        /// found wins.
        /// </summary>
        public string GetIDByRelativePath(string relative_path)
        {
            string recivedID;
            lock (lockObject)
            {
                recivedID = FindKeyByValue(dicUUIDToRelativePath, relative_path);
            }

            return recivedID;
        }

        /// <summary>
        /// needToClarify ends up true only when the path is in neither map. A path found among
        /// deleted objects returns null with needToClarify false.
        /// </summary>
        public string GetIDByRelativePath(string relative_path, ref bool needToClarify)
        {
            needToClarify = false;

            string recivedID = GetIDByRelativePath(relative_path);

            if (recivedID == null)
            {
                string recivedDeletedID = GetDeletedIDByRelativePath(relative_path);
                needToClarify = recivedDeletedID == null;
            }

            return recivedID;
        }

        private string GetDeletedIDByRelativePath(string relative_path)
        {
            string recivedID;
            lock (lockObject)
            {
                recivedID = FindKeyByValue(deletedUUIDsToRelativePath, relative_path);
            }

            return recivedID;
        }

        /// <summary>
        /// Removes every key whose value equals the given one by repeating FindKeyByValue until it
        /// returns null, scanning the dictionary again in each round. Returns whether anything was
        /// removed. The caller holds the lock.
        /// </summary>
        private bool RemoveAllKeysByValue(Dictionary<string, string> dictionary, string value)
        {
            bool result = false;

            string key = null;
            do
            {
                key = FindKeyByValue(dictionary, value);
                if (key != null)
                {
                    dictionary.Remove(key);
                    result = true;
                }
            } while (key != null);

            return result;
        }

        /// <summary>
        /// ContainsValue scans once. If it finds the value, a second scan returns the first key, in
        /// enumeration order, whose value is equal under ordinal string comparison.
        /// </summary>
        private string FindKeyByValue(Dictionary<string, string> dictionary, string value)
        {
            if (dictionary.ContainsValue(value))
            {
                foreach (KeyValuePair<string, string> pair in dictionary)
                {
                    if (value == pair.Value)
                    {
                        return pair.Key;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Moves an id's entry from the live map to the deleted map under the lock and returns
        /// true. Returns false when the id is not an exact key in the live map; the underscore
        /// fallback of FindIDInDictionary is not used here.
        /// </summary>
        public bool UnRegisterIDOfDeletedObject(string uuid)
        {
            lock (lockObject)
            {
                if (dicUUIDToRelativePath.ContainsKey(uuid))
                {
                    deletedUUIDsToRelativePath[uuid] = dicUUIDToRelativePath[uuid];
                    dicUUIDToRelativePath.Remove(uuid);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Fetches used and maximum space for the root in one FileSD.GetQuota call without
        /// MakeRequest. There is no retry, and any network, parse or cast error reaches the caller.
        /// result.d must hold the current size at index 0 and the maximum at index 1, both parsed
        /// as long.
        /// </summary>
        public void GetQuota(ref long currentSize, ref long maxSize)
        {
            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.GetQuota - вызов FileSD.GetQuota"))
            {
                JsonObject jsonParams = new JsonObject();
                jsonParams.Add("RootName", TorvoviaDiskApiRemote.RootFolderName);

                using (WebResponse response = NetHelper.CallBLObject(this.url_service, this.sid, "FileSD.GetQuota", Json.JsonConvert.Serialize(jsonParams), MaxWaitTimeSpan))
                {
                    string output = GetResponseAsString(response);

                    JsonObject jsonResponse = Json.JsonConvert.Deserialize<JsonObject>(output);
                    JsonArray arrayOfData = (JsonArray)((JsonObject)(jsonResponse["result"]))["d"];

                    currentSize = long.Parse(arrayOfData[0].ToString());
                    maxSize = long.Parse(arrayOfData[1].ToString());
                }
            }
        }

        /// <summary>
        /// Single-thread full scan. It clears both caches, then walks the tree from the root
        /// without a depth limit, filling the list and the live cache. Because ALL_NESTED_LEVELS
        /// disables level counting, every item comes back with currentLevel 0. If any listing
        /// fails, the exception propagates and the list is emptied, but the cache keeps what was
        /// registered before the failure.
        /// </summary>
        public List<InfoFileOrFolderInHierarchy> GetAllHierarchyInfo() 
        {
            using (var performanceLogger = new PerformanceLogger())
            {
                List<InfoFileOrFolderInHierarchy> resultList = new List<InfoFileOrFolderInHierarchy>();

                ClearCachedIDs();
                GetAllHierarchyInfoRecursion(TorvoviaDiskApiRemote.RootFolderName, string.Empty, resultList, ALL_NESTED_LEVELS);

                return resultList;
            }
        }

        /// <summary>
        /// Lists the root's direct children on the calling thread. When folders remain and the
        /// depth limit allows, it then hands the container a worker body that lists one folder
        /// level per task. The cache is not cleared first. This method does not wait for the
        /// workers; the returned container carries the items, NeedToShutDown and Status.
        /// </summary>
        public ContainerOfHierarchyInfo GetAllHierarchyInfo(int countThreads, int maxAllowedNestingLevel = ALL_NESTED_LEVELS)
        {
            using (var performanceLogger = new PerformanceLogger())
            {
                ThreadStart threadStart = null;

                ContainerOfHierarchyInfo result = new ContainerOfHierarchyInfo(countThreads);
                List<InfoFileOrFolderInHierarchy> resultList = new List<InfoFileOrFolderInHierarchy>();

                // A level limit of 0 confines this call to the root itself. The root is listed at
                // level 1, and its subfolders are not entered because the next call sees level 1
                // above the limit of 0. Folders are marked Ready and files Complete.
                GetAllHierarchyInfoRecursion(TorvoviaDiskApiRemote.RootFolderName, "", resultList, 0);

                result.AddHierarchyInfoItems(resultList);

                // A limit of 0, or any negative value other than ALL_NESTED_LEVELS, stops here
                // with only the first level.
                if (maxAllowedNestingLevel == ALL_NESTED_LEVELS || maxAllowedNestingLevel > 0)
                {
                    if (result.ThereAreUncompeletedTasks())
                    {
                        // Each worker runs GetAllHierarchyInfoByThread. A non-abort failure in any
                        // worker sets NeedToShutDown and marks the whole container
                        // Failed_ThreadAborted, while an abort is only logged.
                        result.InitThreads(threadStart ?? (threadStart = () =>
                        {
                            try
                            {
                                GetAllHierarchyInfoByThread(result, maxAllowedNestingLevel);
                            }
                            catch (ThreadAbortException ex)
                            {
                                LogWriter.Instance.Write("GetAllHierarchyInfo:Остановка потока" + ex.Message, LogType.Remote);
                            }
                            catch (Exception)
                            {
                                result.NeedToShutDown = true;
                                result.Status = StatusOfMultiThreadedTasks.Failed_ThreadAborted;
                            }
                        }));
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Worker loop. It takes an uncompleted task from the shared container, lists exactly that
        /// folder's direct children and adds them back, so new subfolders are available to any
        /// worker. It stops when the container reports no uncompleted tasks or when any thread has
        /// set NeedToShutDown. A task with a null File_UUID shuts everything down with
        /// Failed_WrongParams.
        /// </summary>
        private void GetAllHierarchyInfoByThread(ContainerOfHierarchyInfo threadHierarchyInfo, int maxAllowedNestingLevel) 
        {
            try
            {
                do 
                {
                    if (!threadHierarchyInfo.ThereAreUncompeletedTasks())
                    {
                        threadHierarchyInfo.NeedToShutDown = true;
                        break;
                    }

                    InfoFileOrFolderInHierarchy info = threadHierarchyInfo.GetUncompeletedTasks() as InfoFileOrFolderInHierarchy;
                    // A null task, or one that is not an InfoFileOrFolderInHierarchy, is skipped,
                    // and the loop asks again without pausing.
                    if (info != null)
                    {
                        if (info.File_UUID == null)
                        {
                            threadHierarchyInfo.NeedToShutDown = true;
                            threadHierarchyInfo.Status = StatusOfMultiThreadedTasks.Failed_WrongParams;
                            break;
                        }

                        // Tasks deeper than the limit are completed without listing. Example with
                        // a limit of 2: level-1 and level-2 folders are listed, so items down to
                        // level 3 are returned, and level-3 folders are closed unlisted.
                        if (maxAllowedNestingLevel != ALL_NESTED_LEVELS && maxAllowedNestingLevel < info.currentLevel)
                        {
                            info.Status = MultiThreadedTaskItemStatus.Complete;
                        }
                        else
                        {
                            List<InfoFileOrFolderInHierarchy> resultList = new List<InfoFileOrFolderInHierarchy>();

                            // Passing the task's level as both current level and limit lists
                            // exactly one level. The recursion raises the level by one for the
                            // children, and their subfolders, one level further, return at once. A
                            // folder at level 1 yields children at level 2.
                            GetAllHierarchyInfoRecursion(info.File_UUID, info.relative_path, resultList, info.currentLevel, info.currentLevel);

                            // Results reach the container only after the whole folder was listed.
                            // A failing folder adds nothing, because the recursion clears its list
                            // before rethrowing.
                            threadHierarchyInfo.AddHierarchyInfoItems(resultList);

                            info.Status = MultiThreadedTaskItemStatus.Complete;
                        }
                    }
                }
                while (!threadHierarchyInfo.NeedToShutDown);
            }
            catch (ThreadAbortException ex)
            {
                LogWriter.Instance.Write("GetAllHierarchyInfoByThread: ThreadAbortException..." + ex.Message, LogType.Remote);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Empties both maps under one lock, so no reader sees one of them cleared and the other
        /// not.
        /// </summary>
        public void ClearCachedIDs()
        {
            lock (lockObject)
            {
                dicUUIDToRelativePath.Clear();
                deletedUUIDsToRelativePath.Clear();
            }
        }

        /// <summary>
        /// Метод определяет информацию об объектах иерархии (узнает что лежит в корневой папке: mydocs, mydocs/forder, mydocs/file1, mydocs/forder2/file2 и.т.д)
        /// </summary>
        public void GetAllHierarchyInfoRecursion(String uuid_forder, String path, List<InfoFileOrFolderInHierarchy> list_hierarchy, int maxAllowedNestingLevel = ALL_NESTED_LEVELS)
        {
            // Starts at level 0. With a limit of N the walk lists N+1 levels below uuid_forder,
            // because each call at or below the limit lists one folder and raises the level.
            GetAllHierarchyInfoRecursion(uuid_forder, path, list_hierarchy, 0, maxAllowedNestingLevel);
        }

        /// <summary>
        /// Lists one folder, turns each valid record into an item, registers the item in the cache
        /// and descends into subfolders depth-first, all into one shared list. With a limit, the
        /// level is raised before listing, and a call whose level is already above the limit
        /// returns without a request. With ALL_NESTED_LEVELS the level never changes.
        /// </summary>
        private void GetAllHierarchyInfoRecursion(String uuid_forder, String path, List<InfoFileOrFolderInHierarchy> list_hierarchy, int currentLevel, int maxAllowedNestingLevel)
        {
            try
            {
                if (maxAllowedNestingLevel != ALL_NESTED_LEVELS && currentLevel <= maxAllowedNestingLevel)
                {
                    currentLevel++;
                }
                else if(maxAllowedNestingLevel != ALL_NESTED_LEVELS)
                {
                    return;
                }
               
                // One ListFiles request per folder, retried by MakeRequest. A failure after all
                // attempts ends up in the catch below.
                String output = PrivateGetHierarchyInfo(uuid_forder);
                

                bool resourceIndexed = false;

                JsonObject jsonResponse = Json.JsonConvert.Deserialize<JsonObject>(output);
                RecordSet recordSet = RecordSet.FromJson(jsonResponse["result"]);

                foreach (Record recordObj in recordSet.GetRecordList())
                {
                    string path_error = recordObj.GetString("ErrorMsg"); 
                    // реакция на ошибочный ответ сервера связанный с параметром path
                    if (!string.IsNullOrEmpty(path_error))
                    {
                        LogWriter.Instance.Write(path_error.ToString(), LogType.Remote);
                        continue;
                    }
                    
                    InfoFileOrFolderInHierarchy obj = null;
                    // Records whose type is outside ValidTypes come back null and are dropped
                    // without a log entry.
                    obj = ExtractHierarchyInfo(path, currentLevel, recordObj);

                    if (obj == null)
                    {
                        continue;
                    }

                    list_hierarchy.Add(obj);

                    // The root id is registered with an empty path only when listing the root, and
                    // only once per call, on the first accepted item. A root with no accepted
                    // items never gets this entry.
                    if (!resourceIndexed && path == string.Empty)
                    {
                        RegisterID(RootFolderName, String.Empty);
                        resourceIndexed = true;
                    }
                    // Keys are UUID_complete, which ExtractHierarchyInfo sets to the same value as
                    // File_UUID.
                    RegisterID(obj.UUID_complete, obj.relative_path);

                    if (obj.is_folder)
                    {
                        // Depth-first: a subfolder is fully listed before the next record of this
                        // folder is handled.
                        GetAllHierarchyInfoRecursion(obj.File_UUID, obj.relative_path, list_hierarchy, currentLevel, maxAllowedNestingLevel);
                    }
                }               
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Clears the shared list, including items added by outer calls, and rethrows.
                // Every enclosing call does the same, so the caller receives an empty list along
                // with the exception.
                list_hierarchy.Clear();
                LogWriter.Instance.Write(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Разбор И выделение информации о файле из json запроса.
        /// </summary>
        /// <param name="path">Текущий путь до файла</param>
        /// <param name="currentLevel">Текущий уровень вложенности файла</param>
        /// <param name="item">Рекорд из которого берем информацию о файле</param>
        private static InfoFileOrFolderInHierarchy ExtractHierarchyInfo(String path, int currentLevel, Record item)
        {
            // Every item gets UUID_parent set to the root name, whatever folder it was listed
            // from.
            InfoFileOrFolderInHierarchy infoFileOrFolderInHierarchy = new InfoFileOrFolderInHierarchy();

            String fileUUID = item.GetString("Id");

            infoFileOrFolderInHierarchy.currentLevel = currentLevel;
            infoFileOrFolderInHierarchy.UUID_parent = RootFolderName;//mydocs
            infoFileOrFolderInHierarchy.File_UUID = fileUUID;
            infoFileOrFolderInHierarchy.UUID_complete = fileUUID;
            infoFileOrFolderInHierarchy.object_name = item.GetString("Name");
            infoFileOrFolderInHierarchy.relative_path = path;
        
            infoFileOrFolderInHierarchy.IsShared = item.GetBoolean("Shared");

            infoFileOrFolderInHierarchy.dateCreate = item.GetDateTime("CreationDate").ToString();
            infoFileOrFolderInHierarchy.dateModify = item.GetDateTime("ModifyDate").ToString();

            infoFileOrFolderInHierarchy.size = item.GetInteger("Size").ToString();
            infoFileOrFolderInHierarchy.Object_UUID = item.GetString("Object");

            // The numeric Type is compared in text form with FOLDER_TYPE_ID, FILE_TYPE_ID and
            // FORMALIZEDDOC_TYPE_ID. Any other value returns null, which makes the caller skip the
            // record.
            string typeObject = item.GetInteger("Type").ToString();

            if (!ValidTypes.Contains(typeObject))
            {
                return null;
            }

            if (typeObject != FOLDER_TYPE_ID)
            {
                // Non-folders take MD5 and Link from the first record of the Version recordset.
                // The listing request is sent with ReadAllVersions false.
                RecordSet recordVersions = item.GetRecordSet("Version");
                Record versionFields = recordVersions.GetRecord(0);
                infoFileOrFolderInHierarchy.RangeMD5 = versionFields.GetString("MD5");
                infoFileOrFolderInHierarchy.url = versionFields.GetString("Link");

                if (typeObject == FORMALIZEDDOC_TYPE_ID)
                {
                    // For a formalized document, both the displayed name and formalized_file_name
                    // come from the nested FormalizedFile record. This replaces the Name read
                    // above, so the relative path is built from that name.
                    Record formalizedFile = versionFields.GetRecord("FormalizedFile");

                    infoFileOrFolderInHierarchy.formalized_file_name = infoFileOrFolderInHierarchy.object_name = formalizedFile.GetString("Name");
                }
            }

            // Folders are marked Ready and get a trailing backslash, while files are marked
            // Complete. Example: under "docs\", folder "a" becomes "docs\a\" and file "b.txt"
            // becomes "docs\b.txt".
            if (typeObject == FOLDER_TYPE_ID)
            {
                infoFileOrFolderInHierarchy.is_folder = true;
                infoFileOrFolderInHierarchy.Status = MultiThreadedTaskItemStatus.Ready;
                infoFileOrFolderInHierarchy.relative_path = infoFileOrFolderInHierarchy.relative_path + infoFileOrFolderInHierarchy.object_name + @"\";
            }
            else
            {
                infoFileOrFolderInHierarchy.is_folder = false;
                infoFileOrFolderInHierarchy.Status = MultiThreadedTaskItemStatus.Complete;
                infoFileOrFolderInHierarchy.relative_path = infoFileOrFolderInHierarchy.relative_path + infoFileOrFolderInHierarchy.object_name;
            }

            return infoFileOrFolderInHierarchy;
        }

        /// <summary>
        /// Renames through FileSD.Update with a one-record FileSD structure in which only Id and
        /// Name carry values, then updates the cache, cascading for folders. An HTML reply throws
        /// inside the body and is retried.
        /// </summary>
        public string Rename(string objectID, string newName)
        {
            LogWriter.Instance.Write(string.Format("API remote Rename object '{0}'", objectID),
                                     LogType.Remote);

            if (string.IsNullOrEmpty(objectID) || string.IsNullOrEmpty(newName))
            {
                throw new TORVOVIADiskException("TorvoviaDiskApiRemote.Rename: переданы неправильные аргументы методу");
            }

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.Rename - вызов FileSD.Update"))
            {
                string result = MakeRequest("Rename",
                                        () =>
                                        {
                                            JsonObject itemDefinitionId = new JsonObject();
                                            JsonObject itemDefinitionParent = new JsonObject();
                                            JsonObject itemDefinitionName = new JsonObject();
                                            JsonObject itemDefinitionOwner = new JsonObject();
                                            JsonObject itemDefinitionAccount = new JsonObject();
                                            JsonObject itemDefinitionLink = new JsonObject();
                                            JsonObject itemDefinitionSize = new JsonObject();
                                            JsonObject itemDefinitionMD5 = new JsonObject();

                                            itemDefinitionId.Add("t", "Строка");
                                            itemDefinitionId.Add("n", "Id");
                                            itemDefinitionParent.Add("t", "Число целое");
                                            itemDefinitionParent.Add("n", "Parent");
                                            itemDefinitionName.Add("t", "Строка");
                                            itemDefinitionName.Add("n", "Name");
                                            itemDefinitionOwner.Add("t", "UUID");
                                            itemDefinitionOwner.Add("n", "Owner");
                                            itemDefinitionAccount.Add("t", "Число целое");
                                            itemDefinitionAccount.Add("n", "Account");
                                            itemDefinitionLink.Add("t", "Строка");
                                            itemDefinitionLink.Add("n", "Link");
                                            itemDefinitionSize.Add("t", "Число целое");
                                            itemDefinitionSize.Add("n", "Size");
                                            itemDefinitionMD5.Add("t", "Строка");
                                            itemDefinitionMD5.Add("n", "MD5");

                                            JsonArray auxParamStructure = new JsonArray() { 
                                                                            itemDefinitionId, 
                                                                            itemDefinitionParent, 
                                                                            itemDefinitionName, 
                                                                            itemDefinitionOwner,
                                                                            itemDefinitionAccount,
                                                                            itemDefinitionLink,
                                                                            itemDefinitionSize,
                                                                            itemDefinitionMD5};

                                            // The "null" placeholders keep the data array the same
                                            // length and order as the eight-column structure.
                                            // After serialization every quoted "null" is replaced
                                            // with a bare null, so the server receives JSON nulls
                                            // for the six unused columns.
                                            JsonArray auxParamData = new JsonArray() { objectID, "null", newName, "null", "null", "null", "null", "null" };
                                            JsonObject auxParams = new JsonObject();

                                            auxParams.Add("d", auxParamData);
                                            auxParams.Add("s", auxParamStructure);

                                            JsonObject fileSD = new JsonObject();
                                            fileSD.Add("FileSD", auxParams);

                                            string jsonParams = Json.JsonConvert.Serialize(fileSD).Replace("\"null\"", "null");

                                            using (WebResponse webResponse = NetHelper.CallBLObject(this.url_service, this.sid, "FileSD.Update", jsonParams, MaxWaitTimeSpan))
                                            {
                                                string response = GetResponseAsString(webResponse);
                                                ValidateResponse(response);
                                                // The cache changes only after the server replied
                                                // without an HTML page.
                                                RegisterIDOfRenamedObject(objectID, newName);

                                                return response;
                                            }

                                        });
                return result;
            }
        }


        /// <summary>
        /// Получить полную метаинформацию об объекте
        /// </summary>
        /// <param name="object_id">id объекта</param>
        /// <returns>Метаинформация об объекте</returns>
        public string GetMetaData(string object_id, bool readFileCRCHashes = false)
        {
            LogWriter.Instance.Write(string.Format("API remote GetMetaData object '{0}'", object_id),
                                     LogType.Remote);

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.GetMetaData - вызов FileSD.Read"))
            {
                // Reads full metadata with FileSD.Read: one version (ReadVersions 1), service
                // files and shared marking on, linked objects off, and CRC hashes only when
                // readFileCRCHashes is true. Flag names in "s" and values in "d" pair up by
                // position. The raw JSON is returned unchecked.
                string result = MakeRequest("GetMetaData",
                                        () =>
                                        {
                                            JsonObject auxParamDefinitionReadLinkedObjects = new JsonObject();
                                            JsonObject auxParamDefinitionReadVersions = new JsonObject();
                                            JsonObject auxParamDefinitionReadServiceFiles = new JsonObject();
                                            JsonObject auxParamDefinitionReadFileCRCHashes = new JsonObject();
                                            JsonObject auxParamDefinitionNeedMarkShared = new JsonObject();

                                            auxParamDefinitionReadLinkedObjects.Add("t", "Логическое");
                                            auxParamDefinitionReadLinkedObjects.Add("n", "ReadLinkedObjects");
                                            auxParamDefinitionReadVersions.Add("t", "Число целое");
                                            auxParamDefinitionReadVersions.Add("n", "ReadVersions");
                                            auxParamDefinitionReadServiceFiles.Add("t", "Логическое");
                                            auxParamDefinitionReadServiceFiles.Add("n", "ReadServiceFiles");
                                            auxParamDefinitionReadFileCRCHashes.Add("t", "Логическое");
                                            auxParamDefinitionReadFileCRCHashes.Add("n", "ReadFileCRCHashes");
                                            auxParamDefinitionNeedMarkShared.Add("t", "Логическое");
                                            auxParamDefinitionNeedMarkShared.Add("n", "NeedMarkShared");


                                            JsonArray auxParamStructure = new JsonArray() { 
                                                                            auxParamDefinitionReadLinkedObjects, 
                                                                            auxParamDefinitionReadVersions, 
                                                                            auxParamDefinitionReadServiceFiles,
                                                                            auxParamDefinitionReadFileCRCHashes,
                                                                            auxParamDefinitionNeedMarkShared};

                                            JsonArray auxParamData = new JsonArray() { false, 1, true, readFileCRCHashes, true };
                                            JsonObject auxParams = new JsonObject();

                                            auxParams.Add("d", auxParamData);
                                            auxParams.Add("s", auxParamStructure);

                                            JsonObject jsonParams = new JsonObject();
                                            jsonParams.Add("Id", object_id);
                                            jsonParams.Add("ExtraParams", auxParams);

                                            using (WebResponse response = NetHelper.CallBLObject(this.url_service, this.sid, "FileSD.Read", Json.JsonConvert.Serialize(jsonParams), MaxWaitTimeSpan))
                                            {
                                                return GetResponseAsString(response);
                                            }

                                        });
                return result;
            }
        }

        /// <summary>
        /// Percent-encodes a name for the filename*=UTF-8'' form of Content-Disposition. The UTF-8
        /// round trip changes only unpaired surrogates, which become U+FFFD. Uri.EscapeDataString
        /// then escapes the UTF-8 bytes, so "a b.txt" gives "a%20b.txt".
        /// </summary>
        public static string UrlEncodeFileName(string str)
        {
            return Uri.EscapeDataString(Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(str)));
        }

        /// <summary>
        /// Подготовка к загрузке файла
        /// </summary>
        public string StartUploadUpdateCompoundFile(String file_name, String json, long sizeOfFile = 0)
        {
            LogWriter.Instance.Write(string.Format("API remote StartUploadUpdateCompoundFile... (file_name='{0}', size={1})", file_name, sizeOfFile),
                                     LogType.Remote);

            if (string.IsNullOrEmpty(file_name) || string.IsNullOrEmpty(json))
            {
                throw new TORVOVIADiskException("TorvoviaDiskApiRemote.StartUploadUpdateCompoundFile: переданы неправильные аргументы методу");
            }

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.StartUploadUpdateCompoundFile - вызов REST POST на " + this.url_upload))
            {
                // Makes a single attempt (maxAttempts 1). It posts the JSON description to
                // url_upload and returns the href field of the JSON reply. Errors are not retried
                // here, and an href longer than MAX_ULR_LENG throws.
                string result = MakeRequest("StartUploadUpdateCompoundFile",
                                        () =>
                                        {
                                            TorvoviaHttpRequest torvoviaHttpRequest = TorvoviaHttpRequest.Create(this.url_upload);
                                            torvoviaHttpRequest.SendChunked = true;
                                            torvoviaHttpRequest.AllowWriteStreamBuffering = false;
                                            torvoviaHttpRequest.Method = "POST";
                                            torvoviaHttpRequest.Headers.Add("X-TORVOVIASessionID: " + this.sid);
                                            Byte[] binaryJSON = System.Text.Encoding.UTF8.GetBytes(json);
                                            torvoviaHttpRequest.Headers.Add("Content-Disposition: attachment; filename*=UTF-8''" + UrlEncodeFileName(file_name));

                                            String mimeType = Helpers.GetMimeType(file_name);

                                            // The declared type and size of the file travel in
                                            // X-Upload-* headers. The MIME type falls back to
                                            // application/octet-stream when Helpers.GetMimeType
                                            // returns nothing.
                                            torvoviaHttpRequest.Headers.Add("X-Upload-Content-Type: " + ((String.IsNullOrEmpty(mimeType)) ? "application/octet-stream" : mimeType));
                                            torvoviaHttpRequest.Headers.Add("X-Upload-Content-Length: " + sizeOfFile);
                                            torvoviaHttpRequest.ContentType = "application/json; charset=utf-8";
                                            torvoviaHttpRequest.ContentLength = sizeOfFile;
                                            
                                            // writing binary json to request
                                            using (Stream stream = torvoviaHttpRequest.GetRequestStream(MaxWaitTimeSpan))
                                            {
                                                stream.Write(binaryJSON, 0, binaryJSON.Length);
                                                stream.Dispose();
                                            }

                                            // reading response with url to upload a file
                                            using (WebResponse webResponse = torvoviaHttpRequest.GetResponse(MaxWaitTimeSpan))
                                            {
                                                JsonObject jsonResponse = Json.JsonConvert.Deserialize<JsonObject>(GetResponseAsString(webResponse));

                                                string linkOfUrlUploadFile = jsonResponse["href"].ToString();

                                                if (linkOfUrlUploadFile.Length > MAX_ULR_LENG)
                                                {
                                                    throw new TORVOVIADiskException("Превышена длинна URL!");
                                                }

                                                return linkOfUrlUploadFile;
                                            }

                                        },maxAttempts: 1);
                return result;
            }
        }

        /// <summary>
        /// Метод загрузки части большого файла(20MB), по сети на сервер
        /// </summary>
        /// <param name="stream">Открытый поток на чтение файла</param>
        /// <param name="url">URL указывающий куда загружать данные</param>
        /// <param name="offset_byte">Отступ в байтах по файлу</param>
        public bool UploadPartFile(Stream stream, String url, long offset_byte, AppendByteHandler appendHandler,
            AppendByteHandler endHandler, string path)
        {
            LogWriter.Instance.Write(string.Format("API remote UploadPartFile object '{0}'", url),
                                     LogType.Remote);

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.UploadPartFile - вызов REST PUT на " + url))
            {
                // Sends the file from offset_byte onward as PUT requests of PART_SIZE bytes to url
                // with "&part=new" appended. After each part, appendHandler receives the running
                // total, and endHandler receives it once at the end. There is no retry; any
                // failure propagates. The stream must be a FileStream, and it is handed to
                // FileHelper.CloseStreams in every outcome, so the caller should not use it
                // afterwards.
                FileStream file_stream = null;
                // Counts only the bytes sent by this call, not the offset.
                long load_bytes = 0;// количество уже загруженных байтов

                try
                {
                    if (!(stream is FileStream))
                    {
                        throw new Exception("Неправильный формат потока (требуется FileStream)!");
                    }
                    file_stream = stream as FileStream;

                    if (offset_byte < 0)
                    {
                        throw new Exception("Отрицательное смещение!");
                    }

                    file_stream.Position = offset_byte;

                    LogWriter.Instance.Write(string.Format("Размер файла загружаемого на URL '{0}' равен {1}", url, file_stream.Length));
                    // The number of parts is the remaining length divided by PART_SIZE, rounded
                    // up. Example: 50 MiB from offset 0 with 20 MiB parts gives 2 full parts and a
                    // remainder, so count is 3 and the last part holds 10 MiB.
                    bool rounded_length = ((file_stream.Length - offset_byte) % PART_SIZE == 0);
                    long count = (file_stream.Length - offset_byte) / PART_SIZE + ((rounded_length) ? 0 : 1);

                    // Files smaller than 20 MiB in total are refused, whatever the offset.
                    if (file_stream.Length < 20 * 1024 * 1024)
                    {
                        throw new Exception(string.Format("Маленький файл надо {0} и больше мегабайта!", (PART_SIZE / 1024 / 1024)));
                    }

                    if (count < 0)
                    {
                        throw new Exception(string.Format("Отрицательное количество ячеек для загрузки файла (count part = {0})", count));
                    }

                    if (count == 0 && file_stream.Length - offset_byte > 0)
                    {
                        count++;
                    }

                    // An offset beyond the end is caught here, after the count. Five bytes past
                    // the end gives remaining -5 and count 1, and this check throws before any
                    // request. An offset exactly at the end gives count 0, no requests and a true
                    // result.
                    if (file_stream.Length - offset_byte < 0)
                    {
                        throw new Exception("Смещение больше размера файла (offset byte > file_stream.Length)");
                    }

                    for (int i = 0; i < count; ++i)
                    {
                        // Before each part, a non-empty path is checked with LongPath.File.Exists,
                        // and a missing file stops the upload with TORVOVIADiskException.
                        if (!string.IsNullOrEmpty(path) && !System.IO.LongPath.File.Exists(path))
                        {
                            throw new TORVOVIADiskException("TorvoviaDiskApiRemote.UploadPartFile - файл был удален!");
                        }

                        // "&part=new" is appended as it is, which assumes url already has a query
                        // part.
                        TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(url + "&part=new");

                        request.Method = "PUT";
                        request.Headers.Add("X-TORVOVIASessionID: " + this.sid);

                        // по сколько отправлять пакет данных!
                        byte[] sendBytes = new byte[((i == count - 1) && !(rounded_length)) ?
                            file_stream.Length - offset_byte - (count - 1) * PART_SIZE : PART_SIZE];


                        int read_bytes = file_stream.Read(sendBytes, 0, sendBytes.Length);

                        LogWriter.Instance.Write(string.Format("Загрузилась часть файла на URL '{0}' размера {1}", url, sendBytes.Length));

                        if (read_bytes >= 0)
                        {
                            // The content length follows the bytes actually read, since Read may
                            // return fewer bytes than the buffer holds.
                            request.ContentLength = read_bytes;


                            using (Stream requestStream = request.GetRequestStream(MaxWaitTimeSpan))
                            {
                                if (requestStream == null)
                                {
                                    string message = "ОШИБКА. Во время получения RequestStream в операции TORVOVIADiskApiRemote.UploadPartFile вернулся null";

                                    LogWriter.Instance.Write(message, LogType.Remote_Error);
                                    throw new Exception(message);
                                }
                                requestStream.Write(sendBytes, 0, read_bytes);
                            }

                            using (WebResponse response = request.GetResponse(MaxWaitTimeSpan))
                            {
                                response.Close();
                                // The running total grows only after the server has answered this
                                // part.
                                load_bytes += read_bytes;


                                if (appendHandler != null)
                                    appendHandler(load_bytes, url);

                            }
                        }
                        else
                            throw new Exception("Поток с исходными данными - закрыт (см. UploadPartFile)!");
                    }
                    // endHandler receives the total sent by this call, which is 0 when the offset
                    // was already at the end.
                    if (endHandler != null)
                        endHandler(load_bytes, url);

                    return true;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    FileHelper.CloseStreams(file_stream, stream);
                }
            }
        }

        /// <summary>
        /// Метод загрузки части большого файла(20MB), по сети на сервер
        /// </summary>
        /// <param name="stream">Открытый поток на чтение файла</param>
        /// <param name="url">URL указывающий куда загружать данные</param>
        /// <param name="offset_byte">Отступ в байтах по файлу</param>
        public bool UploadPartFile(Stream stream, String url, long offset_byte = 0, string path = "")
        {
            // Same upload without progress or end callbacks.
            return UploadPartFile(stream, url, offset_byte, null, null, path);
        }

        /// <summary>
        /// Finishes a chunked upload with an empty POST to url. The returned object is registered
        /// under name, always as a file, at the root or under the parent taken from url, as
        /// AddInDicUuidToRelativePath decides. The call is retried by MakeRequest, so the POST can
        /// be sent more than once.
        /// </summary>
        public string StopUploadFilePart(string url, string name)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(name))
            {
                throw new TORVOVIADiskException("TorvoviaDiskApiRemote.StopUploadFilePart: переданы неправильные аргументы методу");
            }

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.StopUploadFilePart - вызов REST POST на " + url))
            {
                string result = MakeRequest("StopUploadFilePart",
                    () =>
                    {
                        TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(url);
                        request.Method = "POST";
                        request.Headers.Add("X-TORVOVIASessionID: " + this.sid);
                        request.AllowWriteStreamBuffering = true;

                        using (WebResponse webResponse = request.GetResponse(MaxWaitTimeSpan))
                        {
                            string response = GetResponseAsString(webResponse);
                            AddInDicUuidToRelativePath(response, name, url, false);
                            return response;
                        }
                    });

                return result;
            }
        }

        /// <summary>
        /// Sends a request to url carrying the session header and returns the Range header of the
        /// reply, or null if the server sends none. The call is retried by MakeRequest.
        /// </summary>
        public string GetStatusDownload(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new TORVOVIADiskException("TorvoviaDiskApiRemote.GetStatusDownload: переданы неправильные аргументы методу");
            }
            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.StopUploadFilePart - вызов REST на " + url))
            {
                string result = MakeRequest("GetStatusDownload",
                   () =>
                   {
                       TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(url);
                       request.Headers.Add("X-TORVOVIASessionID: " + this.sid);
                       using (WebResponse response = request.GetResponse(MaxWaitTimeSpan))
                       {
                           if (response == null)
                           {
                               throw new Exception("ОШИБКА. \"TorvoviaHttpRequest.GetResponse\" вернул результат null");
                           }
                           return response.Headers["Range"];
                       }
                   });

                return result;
            }
        }

        /// <summary>
        /// Метод загружающий файл/папку в диск.
        /// </summary>
        public string UploadFileOrFolder(Stream stream, String ulr, String file_or_folder_name, bool is_folder = false)
        {
            if (string.IsNullOrEmpty(ulr) || string.IsNullOrEmpty(file_or_folder_name))
            {
                throw new TORVOVIADiskException("TorvoviaDiskApiRemote.UploadFileOrFolder: переданы неправильные аргументы методу");
            }

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.UploadFileOrFolder - вызов REST POST на " + ulr))
            {
                // bytes lives outside the request body, so the stream is read into memory only on
                // the first attempt and retries reuse the same bytes. This matters because
                // disposing the BinaryReader closes the stream.
                byte[] bytes = null;

                // result is assigned both by the body and by MakeRequest's return. The validation
                // below runs once, after MakeRequest, so a rejected reply is not retried.
                string result = MakeRequest("UploadFileOrFolder",
                                    () =>
                                    {
                                        TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(ulr);
                                        
                                        request.Method = "POST";
                                        request.Headers.Add("X-TORVOVIASessionID: " + this.sid);

                                        if (stream != null && bytes == null)
                                        {
                                            using (BinaryReader br = new BinaryReader(stream))
                                            {
                                                bytes = br.ReadBytes((int)stream.Length);
                                            }
                                        }

                                        string mimeType = Helpers.GetMimeType(file_or_folder_name);
                                        
                                        request.ContentType = string.IsNullOrEmpty(mimeType) ? "application/octet-stream" : mimeType;

                                        // Files are sent gzip-compressed and chunked, with the
                                        // uncompressed length in X-Object-Meta-Original-Size.
                                        // Folders send an empty body with ContentLength 0.
                                        if (!is_folder)
                                        {
                                            request.Headers.Add("Content-Encoding: gzip");
                                            request.SendChunked = true;
                                            request.AllowWriteStreamBuffering = false;
                                            request.Headers.Add("X-Object-Meta-Original-Size: " + bytes.Length);
                                        }
                                        else
                                        {
                                            request.ContentLength = 0;
                                        }

                                        request.Headers.Add("Content-Disposition: attachment; filename*=UTF-8''" + UrlEncodeFileName(file_or_folder_name));
                                        // X-OBJECT-FOLDER carries the text form of the bool, True
                                        // or False.
                                        request.Headers.Add("X-OBJECT-FOLDER: " + is_folder);

                                        // The bytes are compressed while being written. The
                                        // GZipStream wraps the request stream and is disposed
                                        // before the response is read, which writes the gzip
                                        // trailer.
                                        if (bytes != null)
                                        {
                                            using (GZipStream requestStream = new GZipStream(request.GetRequestStream(MaxWaitTimeSpan), CompressionMode.Compress))
                                            {
                                                if (requestStream == null)
                                                {
                                                    throw new Exception("ОШИБКА. При запросе \"request.GetRequestStream\" вернулся null.");
                                                }
                                                requestStream.Write(bytes, 0, bytes.Length);
                                            }
                                        }
                                        using (WebResponse webResponse = request.GetResponse(MaxWaitTimeSpan))
                                        {
                                            result = GetResponseAsString(webResponse);
                                            LogWriter.Instance.Write(string.Format("TorvoviaDiskApiRemote WebResponse UploadFileOrFolder '{0}'", result),
                                                                     LogType.Remote);
                                            
                                            // The cache is updated from the reply before
                                            // validation. A reply without relativePath registers
                                            // nothing.
                                            AddInDicUuidToRelativePath(result, file_or_folder_name, ulr, is_folder);
                                            return result;
                                        }
                                    },
                                    null,
                                    MAX_ATTEMPTS);
                ValidateResponseOfUploadAction(result, is_folder);
                return result;
            }
        }

        /// <summary>
        /// Accepts an upload reply in two cases: a folder whose reply contains ObjectExistTemplate,
        /// or a JSON object with at least two members including relativePath and href. HTML replies
        /// are rejected first. Anything else, including a file whose reply only reports a name
        /// clash, throws TORVOVIADiskException.
        /// </summary>
        public void ValidateResponseOfUploadAction(string response, bool is_folder)
        {
            LogWriter.Instance.Write(string.Format("Проверка ответа, полученного с сервера...{0}'{1}'", 
                Environment.NewLine, response), LogType.Remote);

            // HTML is rejected before the duplicate-name check.
            ValidateResponse(response);
            if (response.Contains(ObjectExistTemplate))
            {
                if (is_folder)
                {
                    LogWriter.Instance.Write(string.Format("Объект уже существует...", 
                        Environment.NewLine, response), LogType.Remote_Error);

                    return;
                }
            }

            JsonObject jsonResponse = Json.JsonConvert.Deserialize<JsonObject>(response);

            if ((jsonResponse.Count >= 2) && jsonResponse.ContainsKey("relativePath") && jsonResponse.ContainsKey("href"))
            {
                LogWriter.Instance.Write(string.Format("Ok...",
                    Environment.NewLine, response), LogType.Info);
                return;
            }

            throw new TORVOVIADiskException("Неправильный ответ при загрузке объекта на сервер");
        }

        /// <summary>
        /// Rejects replies containing "&lt;html&gt;" or "&lt;!DOCTYPE html&gt;" with a
        /// case-sensitive test, since an HTML page arrived where JSON was expected. A null response
        /// throws NullReferenceException from Contains.
        /// </summary>
        public void ValidateResponse(String response)
        {
            String[] forbidden_patterns = { "<html>", "<!DOCTYPE html>" };

            foreach (String pattern in forbidden_patterns)
            {
                if (response.Contains(pattern))
                {
                    LogWriter.Instance.Write(string.Format("Неправильный ответ кидаем исключение...", Environment.NewLine, response),
                        LogType.Info);

                    throw new TORVOVIADiskException("Неправильный ответ при загрузке объекта на сервер");
                    // реакция на ошибки СБИС-инфраструктуры -  может параметры скормили неправильные или сервер поехал
                }
            }
        }

        /// <summary>
        /// Replaces file content with a PUT to file_Url and returns the raw reply, retried by
        /// MakeRequest. If-Match is sent only for a rangeMD5 that passes IsValidRangeMD5. A
        /// non-null rollingHashInfo adds the four X-Object-Meta-Patch headers built from its
        /// interval, range and size values.
        /// </summary>
        public string UpdateFile(Stream stream, String file_Url, String file_name, String rangeMD5 = null, 
            RollingHashAPIInfo rollingHashInfo = null)
        {
            LogWriter.Instance.Write(string.Format("API remote UpdateFile object '{0}'", file_Url),
                                     LogType.Remote);

            if (string.IsNullOrEmpty(file_Url) || string.IsNullOrEmpty(file_name))
            {
                throw new TORVOVIADiskException("TorvoviaDiskApiRemote.UpdateFile: переданы неправильные аргументы методу");
            }

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.UpdateFile - вызов REST PUT на " + file_Url))
            {
                // streamBytes keeps the data read on the first attempt. The BinaryReader closes
                // the stream when disposed, so later attempts must reuse these bytes.
                byte[] streamBytes = null;

                string result = MakeRequest("UpdateFile",
                                        () =>
                                        {
                                            TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(file_Url);

                                            String mimeType = Helpers.GetMimeType(file_name);

                                            byte[] bytes = null;

                                            request.Method = "PUT";
                                            request.Headers.Add("X-TORVOVIASessionID: " + this.sid);

                                            if (IsValidRangeMD5(rangeMD5))
                                            {
                                                request.Headers.Add("If-Match: " + rangeMD5);
                                            }

                                            if (rollingHashInfo != null)
                                            {
                                                request.Headers.Add("X-Object-Meta-Patch: true");
                                                request.Headers.Add("X-Object-Meta-Patch-Intervals: " + rollingHashInfo.PatchIntervalsAsString);
                                                request.Headers.Add("X-Object-Meta-Patch-Ranges: " + rollingHashInfo.PatchRangesAsString);
                                                request.Headers.Add("X-Object-Meta-Patch-Result-Size: " + rollingHashInfo.PatchResultSize.ToString());
                                            }


                                            if (streamBytes == null)
                                            {
                                                long fileStreamLength = stream.Length;
                                                using (BinaryReader br = new BinaryReader(stream))
                                                {
                                                    bytes = br.ReadBytes((int)fileStreamLength);
                                                }

                                                // A short read throws: the byte count must equal the
                                                // stream length taken before reading.
                                                if ((bytes == null && fileStreamLength > 0) || (bytes != null && bytes.LongLength != fileStreamLength))
                                                {
                                                    throw new Exception("Ошибка! Не удалось прочесть данные из потока");
                                                }

                                                streamBytes = bytes;
                                            }
                                            bytes = streamBytes;
                                            
                                            // The body is sent uncompressed, with ContentLength
                                            // equal to the byte count.
                                            request.ContentLength = bytes != null ? bytes.LongLength : 0;
                                            request.ContentType = string.IsNullOrEmpty(mimeType) ? "application/octet-stream" : mimeType;

                                            request.Headers.Add("Content-Disposition: attachment; filename*=UTF-8''" + UrlEncodeFileName(file_name));


                                            using (Stream requestStream = request.GetRequestStream(MaxWaitTimeSpan))
                                            {
                                                requestStream.Write(bytes, 0, bytes.Length);
                                                requestStream.Dispose();
                                            }

                                            using (WebResponse webResponse = request.GetResponse(MaxWaitTimeSpan))
                                            {
                                                return GetResponseAsString(webResponse);
                                            }
                                        },
                                        null,
                                        MAX_ATTEMPTS);
                return result;
            }
        }

        /// <summary>
        /// Starts a download and returns the body stream wrapped in NetworkStreamWrapper together
        /// with a start index, or null. The response is not disposed here, so the wrapper and its
        /// caller own it. file_name must be non-empty on input; it is then cleared and set to the
        /// X-OBJECT-FILENAME header of the reply, which may be null.
        /// </summary>
        public Stream DownloadFile(String file_url, ref String file_name, String rangeMD5 = null, Range range = null)
        {
            if (string.IsNullOrEmpty(file_url) || string.IsNullOrEmpty(file_name))
            {
                throw new TORVOVIADiskException("TorvoviaDiskApiRemote.DownloadFile: переданы неправильные аргументы методу");
            }

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.DownloadFile - вызов REST GET на " + file_url + " имя файла " + file_name))
            {
                // Set inside the body. After a failed attempt and a successful retry, it holds the
                // stream of the last attempt.
                Stream stream = null;

                long index = 0;

                file_name = String.Empty; // обнуляем для следующей попытки

                file_name = MakeRequest("DownloadFile",
                                        () =>
                                        {
                                            TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(file_url);

                                            request.Headers.Add("X-TORVOVIASessionID: " + this.sid);

                                            if (IsValidRangeMD5(rangeMD5))
                                            {
                                                request.Headers.Add("If-Match: " + rangeMD5);
                                            }

                                            // range.ToString() is passed to AddRange unchanged.
                                            if (range != null)
                                            {
                                                request.AddRange(range.ToString());
                                            }

                                            WebResponse webResponse = null;

                                            using (new PerformanceLogger("Получение ответа от WebResponse.GetResponse()"))
                                            {
                                                webResponse = request.GetResponse(MaxWaitTimeSpan);
                                            }

                                            if (webResponse == null)
                                            {
                                                throw new Exception("ОШИБКА. \"TorvoviaHttpRequest.GetResponse\" вернул результат null");
                                            }

                                            string responseFileName = webResponse.Headers["X-OBJECT-FILENAME"];
                                            stream = webResponse.GetResponseStream();
                                            return responseFileName;
                                        }
                                        ,
                                        null,
                                        MAX_ATTEMPTS);

                // Trace: StartIndex 10 and EndIndex 12 give index 10, while StartIndex 10 and
                // EndIndex 10 give 11. Without a range the index stays 0.
                if (range != null)
                {//Если запросили 10-12, то приходит 10-11, если запросили 10-10 приходит 10-10
                    index = (range.StartIndex == range.EndIndex) ? range.StartIndex + 1 : range.StartIndex;
                }

                return stream != null ? new NetworkStreamWrapper(stream, index) : null;
            }
        }

        /// <summary>
        /// Registers an uploaded object from the server reply. The id is relativePath with the
        /// "/disk/api/v1/" prefix removed, and the path is worked out from the target URL. Nothing
        /// is registered when the reply has no relativePath or the path cannot be found.
        /// </summary>
        private void AddInDicUuidToRelativePath(String jsonString, String name, String url, bool is_folder)
        {
            //удаляем лишнее в url
            if (url.Contains("?"))
            {
                // Only the part before "?" is kept, so the parent id can be taken from the end of
                // the address.
                url = url.Split('?')[0];
            }

            JsonObject jsonResponse = Json.JsonConvert.Deserialize<JsonObject>(jsonString);
            if (jsonResponse.ContainsKey("relativePath"))
            {
                string relative_path = "";
                string uuid = jsonResponse["relativePath"].ToString().Replace("/disk/api/v1/", "");
                //строка с длиной > 73 - файл не создался, возможно нет прав!
                if (uuid.Length == 110)
                {
                    // Only a value of exactly 110 characters is cut, to its first 73; values of
                    // other lengths are kept whole.
                    uuid = uuid.Remove(73);
                }

                // A URL that contains RootFolderName anywhere puts the object at the root.
                // Otherwise the parent id is the URL's last 36 characters, the length of a UUID in
                // hyphenated text form, looked up in the cache. Example: folder "f" uploaded under
                // a parent cached as "docs\" gives "docs\f\".
                if (!url.Contains(RootFolderName))
                {
                    string parrent_id = url.Remove(0, url.Length - 36);
                    string path_of_parent = GetRelativePathByID(parrent_id);

                    if (path_of_parent != null)
                        relative_path = path_of_parent + name + ((is_folder) ? @"\" : "");
                    else
                    {
                        relative_path = "";
                        LogWriter.Instance.Write("Нет родительского элемента", LogType.Error);
                    }
                }
                else
                    relative_path = name + ((is_folder) ? @"\" : "");

                // если путь определен, то производим регистрацию
                if (!string.IsNullOrEmpty(relative_path))
                {
                    /// в состоянии гонки пользователь может загрузить два файла с одинаковым именем на сервер
                    /// потоки работающие с файлами хранящими информацию о данных и даннх 
                    /// создадут два одинаковых файла в этой ситуации и будет ошибка
                    /// чтобы избежать эту ситуацию необходимо блокировать этот блок 
                    lock (lockObject)
                    {
                        // Older ids, live or deleted, that hold the same path are dropped first,
                        // so afterwards exactly one live id maps to this path.
                        RemoveAllKeysByValue(dicUUIDToRelativePath, relative_path);
                        RemoveAllKeysByValue(deletedUUIDsToRelativePath, relative_path);
                        dicUUIDToRelativePath[uuid] = relative_path;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the head revision of the named root through FileSD.HeadRevision. It returns null
        /// when result is not a number that fits int, or when any error occurs, which is logged;
        /// thread aborts pass through. Example: a result of 1543 gives 1543, and a string result
        /// gives null.
        /// </summary>
        public int? GetHeadRevision(string folder_id)
        {
            int revision;
            try
            {
                using (var performanceLogger = new PerformanceLogger())
                {
                    string output = (getHeadRevisionAsJSONString(folder_id));
                    JsonObject jsonResponse = Json.JsonConvert.Deserialize<JsonObject>(output);

                    // A non-numeric result becomes an empty string, which TryParse rejects.
                    string result = (jsonResponse["result"] is JsonNumber) ? ((JsonNumber)(jsonResponse["result"])).ToString() : "";

                    int? revision_int = (!int.TryParse(result, out revision)) ? null : (int?)revision;

                    return revision_int;
                }
            } 
            catch (ThreadAbortException) 
            {
                throw;
            } 
            catch(Exception e)
            {
                LogWriter.Instance.Write(e);
                return null;
            }
        }

        /// <summary>
        /// Fetches rights for all ids in one FileSD.AccessRightData call and maps each record to
        /// FileId, attachId, Rights and canEdit. A null or empty list returns an empty list without
        /// a request. Any error returns null after logging.
        /// </summary>
        private List<FileSystemObjectRight> GetListOfFileSystemObjectRights(List<string> fileIDs)
        {
            try
            {
                using (var performanceLogger = new PerformanceLogger())
                {
                    List<FileSystemObjectRight> result = new List<FileSystemObjectRight>();

                    if (fileIDs == null || fileIDs.Count == 0)
                    {
                        return result;
                    }

                    String output = getFileSystemObjectRightsAsJSONString(fileIDs);

                    // For more than 100 ids, a short note replaces the reply text in the log.
                    LogWriter.Instance.Write(
                        string.Format("Получен ответ на запрос прав ('{0}')",
                        (fileIDs.Count > 100 ? " более 100 записей..." : output)), LogType.Info);

                    JsonObject jsonResponse = Json.JsonConvert.Deserialize<JsonObject>(output);
                    JsonObject jsonResult = (JsonObject)jsonResponse["result"];
                    RecordSet recordSet = RecordSet.FromJson(jsonResult);

                    List<Record> records = recordSet.GetRecordList();
                    foreach (Record recordObj in records)
                    {
                        FileSystemObjectRight FileSystemObjectRight = new FileSystemObjectRight();
                        FileSystemObjectRight.FileUUID = recordObj.GetString("FileId");
                        FileSystemObjectRight.AttachID = recordObj.GetString("attachId");
                        FileSystemObjectRight.ExternalRights = recordObj.GetInteger("Rights");
                        FileSystemObjectRight.CanEdit = recordObj.GetBoolean("canEdit");
                        result.Add(FileSystemObjectRight);
                    }
                    return result;
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
                return null;
            }
        }

        /// <summary>
        /// Rights of one object: the first record returned, or null when the call failed or
        /// returned nothing.
        /// </summary>
        public FileSystemObjectRight GetFileSystemObjectRight(string IDs)
        {
            List<FileSystemObjectRight> fileSystemObjectRights = GetListOfFileSystemObjectRights(new List<string>() { IDs });

            if (fileSystemObjectRights != null && fileSystemObjectRights.Count > 0)
            {
                return fileSystemObjectRights[0];
            }

            return null;
        }

        /// <summary>
        /// Rights keyed by FileUUID. Records without one are dropped, and a later record for the
        /// same id replaces an earlier one. A failed call gives an empty dictionary, the same
        /// result as no rights.
        /// </summary>
        public Dictionary<string, FileSystemObjectRight> GetFileSystemObjectRights(List<string> fileIDs)
        {
            Dictionary<string, FileSystemObjectRight> resultDic = new Dictionary<string, FileSystemObjectRight>();

            List<FileSystemObjectRight> fileSystemObjectRights = GetListOfFileSystemObjectRights(fileIDs);

            if (fileSystemObjectRights != null && fileSystemObjectRights.Count > 0)
            {
                foreach (FileSystemObjectRight FileSystemObjectRight in fileSystemObjectRights)
                {
                    if (!string.IsNullOrEmpty(FileSystemObjectRight.FileUUID))
                    {
                        resultDic[FileSystemObjectRight.FileUUID] = FileSystemObjectRight;
                    }
                }
            }
            return resultDic;
        }

        /// <summary>
        /// Asks FileSD.BuildDelta for changes since baseRevision under folderName, maps each
        /// DeltaItem field to its column index in the reply, and merges rows per object and file.
        /// Any error is logged and gives null.
        /// </summary>
        public List<DeltaItem> GetDeltaItems(int baseRevision, string folderName)
        {
            try
            {
                using (var performanceLogger = new PerformanceLogger())
                {
                    List<DeltaItem> resultList = new List<DeltaItem>();
                    String output = getDeltaItemsAsJSONString(baseRevision, folderName);

                    // The whole reply is written to the log.
                    LogWriter.Instance.Write(
                        string.Format("Получен ответ на запрос дельт (базовая точка = {0}, папка='{1}'):{2}",
                        baseRevision, folderName, output), LogType.Info);

                    JsonObject jsonResponse = Json.JsonConvert.Deserialize<JsonObject>(output);
                    JsonObject jsonResult = (JsonObject)jsonResponse["result"];
                    RecordSet recordSet = RecordSet.FromJson(jsonResult);

                    Dictionary<string, int> dicIndexToFieldName = new Dictionary<string, int>();
                    DeltaItem.GetAllFields().ForEach((field) =>
                    {
                        dicIndexToFieldName[field] = JsonParserApi.GetIndexParamInJson(jsonResult, field);
                    });

                    List<Record> records = recordSet.GetRecordList();

                    resultList = GroupDeltaItemsByObjectUUID(records, dicIndexToFieldName, jsonResult);

                    return resultList;
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
                return null;
            }
        }

        /// <summary>
        /// Merges rows that share the key object + "_" + file into one DeltaItem; rows where both
        /// values are empty are skipped. Fields are read from the raw "d" rows by index i, which
        /// assumes the record list has the same order and count as "d". Empty values never
        /// overwrite: rows (A, F, Name x) and (A, F, Name null, Size 5) give one item with Name x
        /// and Size 5.
        /// </summary>
        private List<DeltaItem> GroupDeltaItemsByObjectUUID(List<Record> records, Dictionary<string, int> dicIndexToFieldName, JsonObject jsonResult)
        {
            Dictionary<string, DeltaItem> dicGroup = new Dictionary<string, DeltaItem>();

            for (int i = 0; i < records.Count; i++)
            {
                JsonArray currentRow = (((jsonResult["d"])) as JsonArray)[i] as JsonArray;

                string objectUUID = currentRow[dicIndexToFieldName["Object"]].ToString();
                string fileUUID = currentRow[dicIndexToFieldName["File"]].ToString();

                if (IsEmptyValue(objectUUID) && IsEmptyValue(fileUUID))
                {
                    continue;
                }

                // An empty Object with a non-empty File still forms its own key, so the same file
                // under different objects stays separate.
                string key = (objectUUID ?? "null") + "_" + (fileUUID ?? "null");

                bool objectUUIDIsFlagged = dicGroup.ContainsKey(key);

                DeltaItem item = objectUUIDIsFlagged ? dicGroup[key] : new DeltaItem();

                foreach (string field in dicIndexToFieldName.Keys)
                {
                    string data = currentRow[dicIndexToFieldName[field]].ToString();
                    if (IsEmptyValue(data))
                    {
                        continue;
                    }

                    item[field] = data;
                }

                dicGroup[key] = item;
            }

            return new List<DeltaItem>(dicGroup.Values);
        }

        /// <summary>
        /// Lists root folders for a person and client, mapping Client, Name, Person and
        /// FileStorageServiceName from each record. Any error gives null after logging.
        /// </summary>
        public List<RootFolder> GetRootFolders(string uuidOfUser, int clientID)
        {
            try
            {
                List<RootFolder> allRootFolders = new List<RootFolder>();
                using (var performanceLogger = new PerformanceLogger())
                {
                    String output = getRootFoldersAsJSONString(uuidOfUser, clientID);

                    JsonObject jsonResponse = Json.JsonConvert.Deserialize<JsonObject>(output);
                    RecordSet recordSet = RecordSet.FromJson(jsonResponse["result"]);

                    foreach (Record recordObj in recordSet.GetRecordList())
                    {
                        RootFolder rootFolder = new RootFolder();
                        rootFolder.Client = (int)recordObj.GetInteger("Client");
                        rootFolder.Name = recordObj.GetString("Name");
                        rootFolder.UserUUID = recordObj.GetString("Person");
                        rootFolder.FileStorageServiceName = recordObj.GetString("FileStorageServiceName");

                        allRootFolders.Add(rootFolder);
                    }
                }

                return allRootFolders;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(e);
                return null;
            }
        }

        /// <summary>
        /// Calls any RPC method on url_api with parameters taken from the dictionary, retried by
        /// MakeRequest. Only int, long and string values are sent; values of other types, and
        /// nulls, are left out without notice.
        /// </summary>
        public string GetResponseAsString(String method, Dictionary<string, object> someParams)
        {
            LogWriter.Instance.Write(string.Format("API remote {0}", method),
                         LogType.Remote);
            return MakeRequest("GetResponseAsString",
                                    () =>
                                    {
                                        JsonObject jsonParams = new JsonObject();

                                        foreach (string key in someParams.Keys)
                                        {
                                            object value = someParams[key];

                                            if (value is int)
                                            {
                                                jsonParams.Add(key, (int)value);
                                            }
                                            else if (value is long)
                                            { 
                                                jsonParams.Add(key, (long)value);
                                            }
                                            else if (value is string)
                                            {
                                                jsonParams.Add(key, (string)value);
                                            }
                                        }

                                        using (WebResponse response = NetHelper.CallBLObject(this.url_service, this.sid, method, Json.JsonConvert.Serialize(jsonParams), MaxWaitTimeSpan))
                                        {
                                            return GetResponseAsString(response);
                                        }
                                    });
        }

        /// <summary>
        /// Requests the delta of root folderName since baseRevision.
        /// </summary>
        private string getDeltaItemsAsJSONString(int baseRevision, string folderName)
        {
            return GetResponseAsString("FileSD.BuildDelta", new Dictionary<string, object>()
            {
                {"RootName", folderName},
                {"BaseRevision",baseRevision}
            });
        }

        /// <summary>
        /// Sends the ids as the FileIds array to FileSD.AccessRightData. A null or empty list
        /// throws before any request.
        /// </summary>
        private string getFileSystemObjectRightsAsJSONString(List<string> fileIDs)
        {
            LogWriter.Instance.Write(string.Format("API remote AccessRightData"),
                                    LogType.Remote);

            if (fileIDs == null || fileIDs.Count == 0)
            {
                throw new TORVOVIADiskException("TorvoviaDiskApiRemote.getFileSystemObjectRightsAsJSONString: переданы неправильные аргументы методу");
            }

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.getFileSystemObjectRightsAsJSONString - вызов FileSD.AccessRightData"))
            {
                string response = MakeRequest("getFileSystemObjectRightsAsJSONString",
                       () =>
                       {
                           JsonObject jsonObject = new JsonObject();
                           JsonArray array = new JsonArray();
                           foreach (string fileId in fileIDs)
                           {
                               array.Add(fileId);
                           }

                           jsonObject.Add("FileIds", array);

                           using (WebResponse webResponse = NetHelper.CallBLObject(url_service, sid, "FileSD.AccessRightData", Json.JsonConvert.Serialize(jsonObject), MaxWaitTimeSpan))
                           {
                               string result = GetResponseAsString(webResponse);
                               return result;
                           }
                       });

                return response;
            }
        }

        /// <summary>
        /// Sends the folder as RootName to FileSD.HeadRevision.
        /// </summary>
        private string getHeadRevisionAsJSONString(string folderName)
        {
            return GetResponseAsString("FileSD.HeadRevision", new Dictionary<string, object>()
            {
                {"RootName", folderName},
            });
        }

        /// <summary>
        /// Sends the person id and client number to FileSD.GetRootFolders.
        /// </summary>
        private string getRootFoldersAsJSONString(string uuidOfUser, int clientID)
        {
            return GetResponseAsString("FileSD.GetRootFolders", new Dictionary<string, object>()
            {
                {"Person", uuidOfUser},
                {"Client", clientID}
            });
        }

        /// <summary>
        /// Reports one file id to FileSD.NotifyRecentFileById in a single attempt without
        /// MakeRequest. The reply must hold result.d as an array, or the casts below throw.
        /// </summary>
        public void NotifyRecentFileById(string uuid)
        {
            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.NotifyRecentFileById - вызов FileSD.NotifyRecentFileById"))
            {
                JsonObject jsonParams = new JsonObject();
                jsonParams.Add("Id", uuid);

                using (WebResponse response = NetHelper.CallBLObject(this.url_service, this.sid, "FileSD.NotifyRecentFileById", Json.JsonConvert.Serialize(jsonParams), MaxWaitTimeSpan))
                {
                    string output = GetResponseAsString(response);

                    JsonObject jsonResponse = Json.JsonConvert.Deserialize<JsonObject>(output);
                    JsonArray arrayOfData = (JsonArray)((JsonObject)(jsonResponse["result"]))["d"];
                }
            }
        }

        /// <summary>
        /// Type values accepted by ExtractHierarchyInfo, in string form. Records of any other type
        /// are dropped from listings.
        /// </summary>
        private static List<String> ValidTypes =
            new List<String> { FOLDER_TYPE_ID,
                                FILE_TYPE_ID,                                
                                FORMALIZEDDOC_TYPE_ID };

        /// <summary>
        /// Текущий размер загружаемой части файла в байтах (20MB)
        /// </summary>
        public static int PART_SIZE = 20 * 1024 * 1024;

        /// <summary>
        /// Timeout handed to every network call in this class. It is static, so changing it affects
        /// all instances.
        /// </summary>
        public static TimeSpan? MaxWaitTimeSpan = new TimeSpan(0, 0, 5, 0);// пять минут

        /// <summary>
        /// Decides whether If-Match is sent. The value must be non-empty, contain no "undefined"
        /// and not end with "_". Example: "abc" passes, while "abc_" and "undefined" do not.
        /// </summary>
        private bool IsValidRangeMD5(String rangeMD5)
        {
            return !String.IsNullOrEmpty(rangeMD5) && !rangeMD5.Contains("undefined") && !rangeMD5.EndsWith("_");
        }

        /// <summary>
        /// Treats null, the empty string, null and "null" in quotes, in any letter case, as empty.
        /// Example: "NULL" counts as empty, "nul" does not.
        /// </summary>
        public static bool IsEmptyValue(string value)
        {
            return string.IsNullOrEmpty(value) || value.ToLower() == "null" || value.ToLower() == "\"null\"";
        }

        /// <summary>
        /// Reads metadata for several ids in one FileSD.ReadFiles call, with ReadVersions 0, linked
        /// objects, service files and sign requirements off, and NeedMarkShared on, and returns the
        /// raw JSON. IDs must not be null, because string.Join in the log line runs first.
        /// </summary>
        public string GetMetaDataByIds(string[] IDs)
        {
            LogWriter.Instance.Write(string.Format("API remote GetMetaDataByIds object ids= '{0}'", string.Join(",", IDs))
                , LogType.Remote);

            using (var performanceLogger = new PerformanceLogger("TorvoviaDiskApiRemote.GetMetaDataByIds - вызов FileSD.ReadFiles"))
            {
                string result = MakeRequest("GetMetaDataByIds",
                                        () =>
                                        {
                                            var jsonParams = new Json.JsonObject();

                                            var ids = new Json.JsonArray();
                                            foreach (var id in IDs)
                                                ids.Add(id);
                                            
                                            var readVersionDef = new JsonObject();
                                            readVersionDef.Add("t", "Число целое");
                                            readVersionDef.Add("n", "ReadVersions");

                                            var readLinkedObjectsDef = new JsonObject();
                                            readLinkedObjectsDef.Add("t", "Логическое");
                                            readLinkedObjectsDef.Add("n", "ReadLinkedObjects");

                                            var readServiceFilesDef = new JsonObject();
                                            readServiceFilesDef.Add("t", "Логическое");
                                            readServiceFilesDef.Add("n", "ReadServiceFiles");

                                            var readSignRequirementsDef = new JsonObject();
                                            readSignRequirementsDef.Add("t", "Логическое");
                                            readSignRequirementsDef.Add("n", "ReadSignRequirements");

                                            var needMarkSharedDef = new JsonObject();
                                            needMarkSharedDef.Add("t", "Логическое");
                                            needMarkSharedDef.Add("n", "NeedMarkShared");

                                            var auxParamStructure = new JsonArray() { 
                                                                            readVersionDef, 
                                                                            readLinkedObjectsDef, 
                                                                            readServiceFilesDef,
                                                                            readSignRequirementsDef,
                                                                            needMarkSharedDef};

                                            // These values pair with the five definitions above by
                                            // position.
                                            var auxParamData = new JsonArray() { 0, false, false, false, true };
                                            var auxParams = new JsonObject();

                                            auxParams.Add("d", auxParamData);
                                            auxParams.Add("s", auxParamStructure);

                                            jsonParams.Add("ExtraParams", auxParams);
                                            jsonParams.Add("Ids", ids);

                                            using (WebResponse response = NetHelper.CallBLObject(this.url_service, this.sid, "FileSD.ReadFiles", Json.JsonConvert.Serialize(jsonParams), MaxWaitTimeSpan))
                                            {
                                                return GetResponseAsString(response);
                                            }

                                        });
                return result;
            }
        }
    } 
}
