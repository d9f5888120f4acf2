/*
 * Exposes file operations to a JavaScript host: file and save dialogs, a JSON description of a
 * local file, clipboard screenshots, one-shot uploads (form post, in-memory zip, PUT), resumable
 * big-file uploads to storage in 10 MiB pieces, uploads of files and whole folder trees to a disk
 * service, and download, decryption and unzipping of a stored object. Long jobs are registered in
 * one of three dictionaries (_FileUploadList, _TorvoviaDiskUploadList, _FileDownloadList) under a
 * lock. The public method returns a key to the caller and starts an anonymous delegate with
 * BeginInvoke. The delegate reports progress and results through callJS("pluginsCallbackEvents",
 * eventName, payload) and removes its own entry when it ends. The info methods read those
 * dictionaries under the same locks to report progress, and the cancel methods use them to find
 * and interrupt the worker thread.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Collections;
using Lib;
using Lib.Upload;
using Lib.Net;
using Lib.Download;
using Json;
using System.Linq;
using System.Security.Cryptography;
using SevenZip;
using System.Diagnostics;

namespace Plugin
{
	/// <summary>
	/// Plugin entry class; every public method is callable from the host, and background work
	/// reports back only through callJS events, never through return values.
	/// </summary>
	public class FileLoader: ISBISPlugin 
	{

		/// <summary>
		/// Live big-file uploads keyed by the GUID returned to the caller; guarded by the
		/// ICollection.SyncRoot lock, filled before the worker starts and emptied by the worker
		/// when it finishes, so uploadToBigFileStorageInfo and сancelUploadToBigFileStorage see a
		/// job for its whole lifetime.
		/// </summary>
		private Dictionary<Guid, BigFileUploadParams> _FileUploadList = new Dictionary<Guid, BigFileUploadParams>();
		/// <summary>
		/// Live downloads keyed by the caller-chosen downloadID; guarded with
		/// lock(_FileDownloadList) itself, and a second download with an ID still present is
		/// rejected by downloadFileAndDecrypt.
		/// </summary>
		private Dictionary<string, FileDownloadInfo> _FileDownloadList = new Dictionary<string, FileDownloadInfo>();

		/// <summary>
		/// Piece size for big-file uploads: 10 * 1024 * 1024 = 10,485,760 bytes; also the buffer
		/// size and, in the V1 method, the threshold below which a file goes in a single request.
		/// </summary>
		private const int MAX_SIZE_BIG_FILE_CHUNK = 10 * 1024 * 1024;
		/// <summary>
		/// Per-request timeout of 3 * 60 * 1000 = 180,000 ms applied to every storage request.
		/// </summary>
		private const int TIMEOUT_SEND_BIG_FILE = 3 * 60 * 1000;
		/// <summary>
		/// Wait of 30,000 ms between retries after a non-fatal WebException; the worker thread
		/// sleeps, so a cancel Interrupt during this wait ends the upload at once.
		/// </summary>
		private const int PAUSE_ERR_SEND_BIG_FILE = 30 * 1000;
		/// <summary>
		/// Event for failures that stop an upload (fatal HTTP status, unexpected status,
		/// exception); payload is file name, message and GUID.
		/// </summary>
		private const string BIG_FILE_ERROR_NAME = "uploadToBigFileError";
		/// <summary>
		/// Event for successful completion; payload is file name, storage ID, optionally public ID,
		/// and GUID.
		/// </summary>
		private const string SEND_BIG_FILE_EVENT_NAME = "uploadToBigFileStorageEvent";
		/// <summary>
		/// Event for a request failure that will be retried after PAUSE_ERR_SEND_BIG_FILE.
		/// </summary>
		private const string SEND_BIG_FILE_ERROR_NAME = "uploadToBigFileStorageError";
		/// <summary>
		/// Download events: complete carries downloadID and the saved path, progress carries
		/// downloadID, file name and percent, error carries one of the four error type strings
		/// below as its third item.
		/// </summary>
		private const string DOWNLOAD_FILE_COMPLETE_EVENT_NAME = "downloadFileAndDecryptCompleteEvent";
		private const string DOWNLOAD_FILE_ERROR_EVENT_NAME = "downloadFileAndDecryptErrorEvent";
		private const string DOWNLOAD_FILE_PROGRESS_CHANGED_EVENT_NAME = "downloadFileAndDecryptProgressChangedEvent";
		private const string DOWNLOAD_FILE_ERROR_TYPE_DOWNLOAD = "DOWNLOAD_ERROR";
		private const string DOWNLOAD_FILE_ERROR_TYPE_DECRYPT = "DECRYPT_ERROR";
		private const string DOWNLOAD_FILE_ERROR_TYPE_UNZIP = "UNZIP_ERROR";
		private const string DOWNLOAD_FILE_ERROR_TYPE_SAVE = "SAVE_ERROR";

		#region Конструкторы

			/// <summary>
			/// Constructor required by the plugin host; the parameter object is ignored and all
			/// state is created by field initializers.
			/// </summary>
			public FileLoader(JsonObject param)
			{
			}

		#endregion

		#region Public plugin methods

			/// <summary>
			/// Convenience overload: no start folder and no extension list, so the dialog offers
			/// only the "All files" filter.
			/// </summary>
			[Lib.BringToTop(Duration = 2)]
			[Obsolete]
			public string chooseFile(bool multiple = false)
			   {
				// An empty array makes the main overload skip filter building.
				return chooseFile("",new string[0], multiple);
			}

			/// <summary>
			/// Overload with an extension list but no start folder.
			/// </summary>
			[Lib.BringToTop(Duration = 2)]
			[Obsolete]
			public string chooseFile(string[] extension, bool multiple = false)
			   {
				return chooseFile("",extension, multiple);
			}

			/// <summary>
			/// Shows a modal open dialog and returns the chosen path, several paths joined with "|"
			/// when multiple is true, or an empty string on cancel.
			/// </summary>
			[Lib.BringToTop(Duration = 2)]
			[Obsolete]
			public string chooseFile(string rootFolder, string[] extension, bool multiple = false)
			{
				// InitialDirectory is the caller's folder as given; RestoreDirectory false leaves
				// the process current directory at whatever the dialog navigated to.
				OpenFileDialog fileDialog = new OpenFileDialog();
				fileDialog.Title = "Выберите файл";
				fileDialog.Multiselect = multiple;
				fileDialog.RestoreDirectory = false;
				fileDialog.InitialDirectory = rootFolder;

				// Builds one filter pair per extension and appends "All files" last. Example:
				// {"pdf","image"} gives "PDF|*.pdf|All Graphics Types|*.jpe;...;*.psd|All files
				// (*.*)|*.*".
				if (extension.Length > 0) {
					
					fileDialog.Filter = "";
					string filter = "";
					foreach(string extension_i in extension)
					{
						if (filter.Length > 0)
							filter += "|";

						// The keywords "image", "audio" and "video" are matched case-sensitively;
						// anything else, including "Image", becomes a single-extension pair such
						// as "IMAGE|*.image".
						if (extension_i.Equals("image"))
							filter += "All Graphics Types|*.jpe;*.jpg;*.jpeg;*.gif;*.png;*.bmp;*.ico;*.svg;*.svgz;*.tif;*.tiff;*.pct;*.psd";
						else
						if (extension_i.Equals("audio"))
							filter += "All Audio Types|*.aac;*.aif;*.flac;*.m4a;*.m4b;*.mid;*.midi;*.mp3;*.mpa;*.mpc;*.oga;*.ogg;*.ra;*.ram;*.snd;*.wav;*.wma";
						else
						if (extension_i.Equals("video"))
							filter += "All Vidio Types|*.avi;*.divx;*.flv;*.m4v;*.mkv;*.mov;*.mp4;*.mpeg;*.mpg;*.ogm;*.ogv;*.rm;*.rmvb;*.smil;*.webm;*.wmv;*.xvid";
						else
							filter += String.Format("{0}|*.{1}", extension_i.ToUpper(), extension_i.ToLower());
					}
					// Filter was reset to empty just above, so += yields exactly the built list
					// plus the catch-all pair.
					fileDialog.Filter +=  filter + "|All files (*.*)|*.*";
				}
				else
					fileDialog.Filter = "All files (*.*)|*.*";

				
				String result = "";
				// ShowDialog blocks the calling thread until the user closes the dialog; any
				// result other than OK leaves the empty string.
				if (fileDialog.ShowDialog() == DialogResult.OK) {
					// The "|" separator is safe to split on because Windows file names cannot
					// contain that character.
					if (!multiple)
						result=fileDialog.FileName;
					else
						result= String.Join("|", fileDialog.FileNames);
				}
				return result;
			}


			[Obsolete]
			public string getFileInfo(string path)
			{
				// FileInfo.Length throws FileNotFoundException when the path does not exist, so a
				// missing file surfaces as an exception to the caller.
				FileInfo info = new FileInfo(path);

				// Backslashes in path are doubled before serialization; lastModifiedDate uses the
				// "u" pattern yyyy-MM-dd HH:mm:ssZ applied to LastWriteTime, and type comes from
				// Helpers.GetMimeType.
				return JsonConvert.Serialize(new FileInfoParams() 
				{
					name = Path.GetFileName(path),
					path = path.Replace("\\","\\\\"),
					size = info.Length,
					lastModifiedDate = info.LastWriteTime.ToString("u"),
					type = Helpers.GetMimeType(path)
				});
			}

			/// <summary>
			/// Загрузка файла на сервер по httpPost методом
			/// </summary>
			/// <param name="requestParams">Параметры запроса {targetURL: "", method: "", XSBISSessionID: "",  newFileName: "",  removeAfterUpload: false,  fileParams: {} , requestParams: {}  } </param>
			/// <returns>Ответ от сервера </returns>
			public string uploadFile(JsonObject requestParams)
			{
				// Builds the request body, posts the local file through FileUpload.upload and
				// returns the server's answer; the file may be deleted afterwards on request.
				try
				{
					RequestParams args = JsonConvert.Deserialize<RequestParams>(requestParams);

					JsonObject jsonFileHref = new JsonObject();
					JsonObject jsonFile = new JsonObject();
					JsonObject jsonFileParams = new JsonObject();

					// The uploaded file is referenced as "file1" under "Данные"; fileParams are
					// merged next to it, then the whole object sits under "Файл" and requestParams
					// are merged at the top level, giving
					// {"Файл":{"Данные":{"href":"file1"},...fileParams},...requestParams}.
					jsonFileHref.Add("href", "file1");
					jsonFile.Add("Данные", jsonFileHref);

					JsonHelper.Merge(jsonFile, args.fileParams);

					jsonFileParams.Add("Файл", jsonFile);

					JsonHelper.Merge(jsonFileParams, args.requestParams);

					// fileName is the local path to send, newFileName the name reported to the
					// server; XSBISSessionID authorizes the request.
					String result = FileUpload.upload(args.targetURL, new FileUpload.Query(args.method, jsonFileParams), args.fileName, args.newFileName, args.XSBISSessionID);

					// Deletion runs only after upload returned, and its failure is only logged so
					// a finished upload still returns its result.
					try {
						if (args.removeAfterUpload)
							Helpers.DeleteFile(args.fileName);

					}	catch(Exception e)
					{
						Lib.Log.WriteError(e.ToString());
					}

					return result;
				}
				catch (Exception e)
				{
					// Any failure, including deserialization, is rethrown as PluginException with
					// code FILE_LOAD_EXCEPTION and the original exception as inner.
					throw new PluginException(e.Message, e, "FILE_LOAD_EXCEPTION");
				}
			}

			/// <summary>
			/// Отправляет файл или массив файлов на сервер в zip архиве http-POST методом
			/// </summary>
			/// <param name="requestParams">Параметры запроса {targetURL: "", method: "", XSBISSessionID: "", newFileName: "",  fileName: []/"",  removeAfterUpload: true/false,  fileParams: {} , requestParams: {}  } </param>
			/// <returns>Ответ от сервера </returns>
			/// <exception cref="PluginException"></exception>
			public string uploadZipFile(JsonObject requestParams)
			{
				// Same body layout as uploadFile, but all listed files are packed into one zip in
				// memory and that archive is posted as "arhive.zip".
				try
				{
					UploadZipFileRequest request = JsonConvert.Deserialize<UploadZipFileRequest>(requestParams);

					JsonObject jsonFileHref = new JsonObject();
					JsonObject jsonFile = new JsonObject();
					JsonObject jsonFileParams = new JsonObject();

					jsonFileHref.Add("href", "file1");
					jsonFile.Add("Данные", jsonFileHref);

					JsonHelper.Merge(jsonFile, request.fileParams);

					jsonFileParams.Add("Файл", jsonFile);

					JsonHelper.Merge(jsonFileParams, request.requestParams);

					string result = string.Empty;
					// The whole archive lives in memory, so memory use grows with the compressed
					// size of all files together.
					using (MemoryStream ms = new MemoryStream())
					{
						Stopwatch sw_compress = Stopwatch.StartNew();

						// Zip container, default method, Fast level; CompressFiles writes the
						// archive into ms.
						SevenZipCompressor Compressor = new SevenZipCompressor();
						Compressor.CompressionMode = CompressionMode.Create;
						Compressor.ArchiveFormat = OutArchiveFormat.Zip;
						Compressor.CompressionMethod = CompressionMethod.Default;
						Compressor.CompressionLevel = CompressionLevel.Fast;
						Compressor.CompressFiles(ms, request.fileName);

						sw_compress.Stop();
						// Compression statistics (format, method, level, elapsed time, file list)
						// go to the console, not the log.
						Console.WriteLine("FileLoader.uploadZipFile: " + Helpers.GetCompressInfo(ms, Compressor.ArchiveFormat.ToString(), Compressor.CompressionMethod.ToString(),
							Compressor.CompressionLevel.ToString(), sw_compress.Elapsed, request.fileName));

						// After compression ms is positioned at its end; copying to a new
						// read-only stream starts the upload from byte 0 without rewinding ms.
						byte[] bb = ms.ToArray();
						using (MemoryStream msb = new MemoryStream(bb, false))
						{
							// The archive name is fixed as "arhive.zip"; the server-side name
							// comes from newFileName.
							result = FileUpload.upload(new Uri(request.targetURL), new FileUpload.Query(request.method, jsonFileParams).ToString(),
								msb, "arhive.zip", request.newFileName, request.XSBISSessionID);
						}
					}

					// Reached only when upload returned without exception, so source files are
					// never removed after a failed upload; each deletion failure is logged and the
					// loop continues.
					if (request.removeAfterUpload)
					{
						foreach (var file in request.fileName)
						{
							try
							{
								Helpers.DeleteFile(file);
							}
							catch (Exception e)
							{
								Lib.Log.WriteError(e.ToString());
							}
						}
					}

					return result;
				}
				catch (Exception e)
				{
					// The full exception is logged here and the PluginException carries only its
					// message, without an inner exception.
					Lib.Log.WriteError(e.ToString());
					throw new PluginException(e.Message, "FILE_LOAD_EXCEPTION");
				}

			}

			/// <summary>
			/// Безопасная загрузка файла на сервер в облачное хранилище с помощью PUT метода
			/// </summary>
			/// <param name="requestParams">Параметры запроса </param>
			/// <returns>Код ответа сервера </returns>
			public int uploadToFileStorage(JsonObject requestParams)
			{
				// No try/catch: deserialization or transport errors reach the caller unwrapped;
				// the returned int is whatever FileUpload.uploadPUT reports as the response code.
				RequestParams args = JsonConvert.Deserialize<RequestParams>(requestParams);

				return FileUpload.uploadPUT(args.targetURL, args.fileName, args.XSBISSessionID);
			}

			/// <summary>
			/// Возвращает путь до скриншота в случае успешного копирования, иначе пустую строку 
			/// </summary>
			public string getScreenshot()
			{
				// Saves the clipboard image as JPEG in the temp folder and returns its path, or an
				// empty string when the clipboard holds no image.
				string fileName = string.Empty;
				if (Clipboard.ContainsImage())
				{
					// The name has one-second resolution, so two captures within the same second
					// write to the same path.
					fileName = "Screen_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".jpg";
					fileName = Path.Combine(Path.GetTempPath(), fileName);
					Clipboard.GetImage().Save(fileName, ImageFormat.Jpeg);
				}

				return fileName;
			}

			/// <summary>
			/// Загрузка большого файла на сервер и разделение на чанки по 10 Мб 
			/// </summary>
			/// <param name="requestParams">json параметры запроса в виде строки</param>
			public string uploadToBigFileStorage(string requestParams)
			{
				// Starts a background upload of one file to storage and returns its GUID at once;
				// progress, success and failure arrive later as events carrying that GUID.
				try
				{
					RequestParams request_params = JsonConvert.Deserialize<RequestParams>(requestParams);
					BigFileUploadParams file_upload_params = new BigFileUploadParams("https://", request_params.targetURL, "cstorage/", request_params.fileName);
					Guid file_upload_guid = Guid.NewGuid();

					// Registered before the worker starts so the returned GUID can be queried or
					// cancelled immediately.
					lock (((ICollection)_FileUploadList).SyncRoot)
					{
						_FileUploadList.Add(file_upload_guid, file_upload_params);
					}

					// The delegate runs asynchronously via BeginInvoke; its result is never
					// collected, so it must catch everything itself, which the catch blocks and
					// the uploadCleanup label below do.
					DelegateBigFileUploadInvoker delegate_upload = delegate()
					{
						string tmpFile = string.Empty;
						// Recorded so сancelUploadToBigFileStorage can call Interrupt on this
						// thread.
						file_upload_params.refDelegateThread = Thread.CurrentThread;
						try
						{
							// Escaped name for the RFC 5987 filename*=UTF-8'' form of
							// Content-Disposition; the UTF-8 encode/decode round trip leaves a
							// valid string unchanged.
							string strEscapeFileName = Uri.EscapeDataString(Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(Path.GetFileName(file_upload_params.uploadFileName))));
							string strOriginalFileName = strEscapeFileName;
							// Size of the original file, sent in a header even when a zip is
							// uploaded so the server knows the uncompressed length.
							string strOriginalSize = (new FileInfo(file_upload_params.uploadFileName).Length).ToString();

							// Text-like extensions, compared in lower case, are zipped to a temp
							// file first; every other type is sent as is.
							bool isCompressed = new List<string>(new string[] { ".xml", ".html", ".xls", ".doc", ".txt", ".htm", ".rtf" }).Contains(System.IO.Path.GetExtension(file_upload_params.uploadFileName).ToLower());
							if (isCompressed)
							{
								// The archive name is <name without extension>.zip; it is also
								// shown by uploadToBigFileStorageInfo as uploadFileNameZip.
								file_upload_params.uploadFileNameZip = Path.GetFileNameWithoutExtension(file_upload_params.uploadFileName) + ".zip";
								strEscapeFileName = Uri.EscapeDataString(Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(file_upload_params.uploadFileNameZip)));

								// GetTempFileName creates an empty file whose path the compressor
								// then fills; the file is removed at uploadCleanup.
								tmpFile = Path.GetTempFileName();
								Stopwatch sw_compress = Stopwatch.StartNew();

								SevenZipCompressor Compressor = new SevenZipCompressor();
								Compressor.CompressionMode = CompressionMode.Create;
								Compressor.ArchiveFormat = OutArchiveFormat.Zip;
								Compressor.CompressionMethod = CompressionMethod.Default;
								Compressor.CompressionLevel = CompressionLevel.Fast;
								Compressor.CompressFiles(tmpFile, new string[] { file_upload_params.uploadFileName });

								sw_compress.Stop();
								Console.WriteLine("FileLoader.uploadToBigFileStorage: " + Helpers.GetCompressInfo(tmpFile, Compressor.ArchiveFormat.ToString(), Compressor.CompressionMethod.ToString(),
									Compressor.CompressionLevel.ToString(), sw_compress.Elapsed, new string[] { file_upload_params.uploadFileName }));
							}
							// MIME type is guessed from the file that is actually sent, so a
							// zipped upload is typed from the archive path.
							string strGuessMimeType = Helpers.GetMimeType(isCompressed ? tmpFile : file_upload_params.uploadFileName);

							// FileShare.ReadWrite lets other processes keep the source open for
							// reading and writing while it is being sent.
							using (FileStream refFileToSend = File.Open(isCompressed ? tmpFile : file_upload_params.uploadFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
							{
								// Kept so the interruption handler can close the file stream.
								file_upload_params.refFileToSendStream = refFileToSend;
								int bytesRead = 0;
								byte[] buffer = new byte[MAX_SIZE_BIG_FILE_CHUNK];

								// Length of the stream actually sent (zip or original);
								// uploadToBigFileStorageInfo divides it into pieces to compute
								// percent.
								file_upload_params.uploadFileLengthZip = refFileToSend.Length;
								// Reads up to 10 MiB per pass; the second condition forces one
								// zero-length PUT for an empty file. Example: 25 MiB reads 10, 10
								// and 5 MiB, giving three PUTs; the fourth read returns 0 with
								// three pieces recorded, so the loop ends.
								while ((bytesRead = refFileToSend.Read(buffer, 0, MAX_SIZE_BIG_FILE_CHUNK)) > 0 || file_upload_params.uploadFileChunks.Count == 0)
								{
									HttpWebResponse response = null;
									// Retries the same piece until the server answers, with no
									// attempt limit; the buffer is not reread, so each retry
									// resends identical bytes.
									while (true)
									{
										// Every piece is a separate PUT to the same upload URL
										// carrying the same name, size and compression headers;
										// only the body differs.
										TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(file_upload_params.uploadUrl);
										request.Method = "PUT";
										request.Timeout = TIMEOUT_SEND_BIG_FILE;
										request.Headers.Add("X-TORVOVIASessionID: " + request_params.XSBISSessionID);
										request.Headers.Add("Content-Disposition: attachment;filename*=UTF-8''" + strEscapeFileName);
										request.Headers.Add("X-TORVOVIA-META-FILENAME: " + strOriginalFileName);
										request.Headers.Add("X-TORVOVIA-META-ORIGINAL-SIZE: " + strOriginalSize);
										request.Headers.Add("X-Object-Meta-Compressed: " + (isCompressed ? "True" : "False"));
										request.ContentType = string.IsNullOrEmpty(strGuessMimeType) ? "application/octet-stream" : strGuessMimeType;
										// Content length is the bytes read for this piece; for the
										// last piece it is less than the buffer size.
										request.ContentLength = bytesRead;

										try
										{
											// The request stream is kept so an interruption can
											// close it.
											file_upload_params.refRequestStream = request.GetRequestStream();
											file_upload_params.refRequestStream.Write(buffer, 0, bytesRead);
											response = (HttpWebResponse)request.GetResponse();
											break;
										}
										catch (WebException wex)
										{
											// 400, 401, 405 and 406 are treated as final: the JSON
											// error body's message is sent to the host,
											// error/message/details are logged, and goto skips the
											// remaining pieces, the manifest and the success
											// event.
											if (wex.Response != null)
											{
												response = wex.Response as HttpWebResponse;
												List<string> fatalErrorList = new List<string>(new string[] { "400", "401", "405", "406" });
												if (fatalErrorList.Contains(((int)response.StatusCode).ToString()))
												{
													JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
													callJS("pluginsCallbackEvents", BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName
                                                            , ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], file_upload_guid.ToString()});
													Log.WriteError("DelegateBigFileUploadInvoker ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")"
																+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
																+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
													goto uploadCleanup;
												}
												// Any other failure closes the response, reports a
												// retryable error event and sleeps 30 s before the
												// next attempt.
												wex.Response.Close();
											}
											callJS("pluginsCallbackEvents", SEND_BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName, wex.Message, file_upload_guid.ToString() });
											Log.WriteError("DelegateBigFileUploadInvoker request exception : " + wex.ToString());
											Thread.Sleep(PAUSE_ERR_SEND_BIG_FILE);
										}
									}
									// The server's X-Storage-Id for this piece becomes the upload
									// ID; for a one-piece upload it stays the final ID.
									file_upload_params.uploadFileID = response.Headers["X-Storage-Id"];
									lock (((ICollection)_FileUploadList).SyncRoot)
									{
										// Added under the list lock because
										// uploadToBigFileStorageInfo reads the piece count
										// concurrently; chunkUploadParams turns X-Storage-Id into
										// a short path.
										file_upload_params.uploadFileChunks.Add(new chunkUploadParams(response.Headers["X-Storage-Id"], response.Headers["ETag"], bytesRead.ToString()));
									}
									response.Close();
								}
							}

							// A manifest is needed only when the file went up in more than one
							// piece.
							if (file_upload_params.uploadFileChunks.Count > 1)
							{
								// Hand-built JSON array of {"path","etag","size_bytes"} objects
								// with size_bytes written unquoted, commas after all but the last
								// element.
								string strJSON = "[" + System.Environment.NewLine;
								for (int i = 0; i < file_upload_params.uploadFileChunks.Count; i++)
									strJSON = strJSON + "{" + System.Environment.NewLine
														 + "\"path\": \"" + file_upload_params.uploadFileChunks[i].path + "\"," + System.Environment.NewLine
														 + "\"etag\": \"" + file_upload_params.uploadFileChunks[i].etag + "\"," + System.Environment.NewLine
														 + "\"size_bytes\": " + file_upload_params.uploadFileChunks[i].size + System.Environment.NewLine + "}"
														 + (i < file_upload_params.uploadFileChunks.Count - 1 ? "," : "") + System.Environment.NewLine;
								strJSON = strJSON + "]" + System.Environment.NewLine;

								byte[] buffer = System.Text.Encoding.UTF8.GetBytes(strJSON);

								HttpWebResponse response = null;
								int attempt = 0;
								// At most three manifest attempts; attempt stays below 3 only if a
								// break on success happened.
								for (; attempt < 3; attempt++)
								{
									// The manifest goes to the same upload URL with
									// "?manifest=put" appended.
									TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(file_upload_params.uploadUrl.ToString() + "?manifest=put");
									request.Method = "PUT";
									request.Timeout = TIMEOUT_SEND_BIG_FILE;
									request.Headers.Add("X-TORVOVIASessionID: " + request_params.XSBISSessionID);
									request.Headers.Add("Content-Disposition: attachment;filename*=UTF-8''" + strEscapeFileName);
									request.Headers.Add("X-TORVOVIA-META-FILENAME: " + strOriginalFileName);
									request.Headers.Add("X-TORVOVIA-META-ORIGINAL-SIZE: " + strOriginalSize);
									request.Headers.Add("X-Object-Meta-Compressed: " + (isCompressed ? "True" : "False"));
									request.ContentLength = buffer.Length;

									try
									{
										file_upload_params.refRequestStream = request.GetRequestStream();
										file_upload_params.refRequestStream.Write(buffer, 0, buffer.Length);
										response = (HttpWebResponse)request.GetResponse();
										break;
									}
									catch (WebException wex)
									{
										if (wex.Response != null)
										{
											response = wex.Response as HttpWebResponse;
											List<string> fatalErrorList = new List<string>(new string[] { "400", "401", "405", "406" });
											if (fatalErrorList.Contains(((int)response.StatusCode).ToString()))
											{
												JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
												callJS("pluginsCallbackEvents", BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName
                                                            , ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], file_upload_guid.ToString()});
												Log.WriteError("DelegateBigFileUploadInvokerV1 ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")"
																+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
																+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
												goto uploadCleanup;
											}
											wex.Response.Close();
										}
										callJS("pluginsCallbackEvents", SEND_BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName, wex.Message, file_upload_guid.ToString() });
										Log.WriteError("DelegateBigFileUploadInvoker request exception : " + wex.ToString());
										Thread.Sleep(PAUSE_ERR_SEND_BIG_FILE);
									}
								}

								// Example: three failed attempts leave attempt at 3, so the
								// exception below is raised and reported by the generic catch as
								// BIG_FILE_ERROR_NAME.
								if (attempt >= 3)
								{
									var msg = "Не удалось загрузить манифест для файла " + file_upload_params.uploadFileName;
									Log.WriteError(msg);
									throw new Exception(msg);
								}
								// The manifest response's X-Storage-Id replaces the last piece's
								// ID as the final upload ID.
								file_upload_params.uploadFileID = response.Headers["X-Storage-Id"];
								response.Close();
							}

							// Success payload has three items: source path, storage ID and GUID.
							callJS("pluginsCallbackEvents", SEND_BIG_FILE_EVENT_NAME, new object[] { file_upload_params.uploadFileName, file_upload_params.uploadFileID, file_upload_guid.ToString() });
							Log.WriteDebug("Закачали файл: " + file_upload_params.uploadFileName + " в хранилище " + file_upload_params.uploadFileID);
						}
						catch (ThreadInterruptedException)
						{
							// Interrupt from the cancel method lands here when the thread blocks,
							// for example during the retry sleep; closing the streams releases the
							// file and the connection, and no event is sent to the host.
							if (file_upload_params.refRequestStream != null)
								file_upload_params.refRequestStream.Close();
							if (file_upload_params.refFileToSendStream != null)
								file_upload_params.refFileToSendStream.Close();
							Log.WriteInfo($"Загрузка файла в хранилище была прервана, guid = {file_upload_guid} , FileName = {file_upload_params.uploadFileName}");
						}
						catch (Exception e)
						{
							// Any other exception, including the manifest failure above, ends the
							// upload with BIG_FILE_ERROR_NAME.
							callJS("pluginsCallbackEvents", BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName, e.Message, file_upload_guid.ToString() });
							Log.WriteError("Exception : " + e.ToString());
						}
						// Reached on every path, including the fatal-status goto; removes the
						// temporary archive when one was created.
						uploadCleanup:
						if (File.Exists(tmpFile))
							Helpers.DeleteFile(tmpFile);
						// Removing the entry makes the job disappear from the info list and makes
						// later cancel calls report that no upload exists.
						lock (((ICollection)_FileUploadList).SyncRoot)
						{
							_FileUploadList.Remove(file_upload_guid);
						}
					};
					// Fire-and-forget start; the caller gets the GUID before any data is sent.
					delegate_upload.BeginInvoke(null, null);

					return file_upload_guid.ToString();
				}
				catch (Exception e)
				{
					Log.WriteError("Exception : " + e.ToString());
					// Only setup errors (bad JSON, bad URL, missing file name) reach this catch;
					// worker errors are reported by events instead.
					throw new TorvoviaException(e.Message, "FILE_LOAD_EXCEPTION");
				}
			}

			/// <summary>
			/// Загрузка большого файла на сервер и разделение на чанки по 10 Мб (вторая версия) 
			/// </summary>
			/// <param name="requestParams">json параметры запроса в виде строки</param>
			public string uploadToBigFileStorageV1(string requestParams)
			{
				// Second storage protocol: files under 10 MiB go in one gzip-compressed POST;
				// larger ones get an upload href, are sent as gzip PUT pieces and are then
				// finalized with an empty POST. Returns the GUID at once, like
				// uploadToBigFileStorage.
				try
				{
					RequestParams request_params = JsonConvert.Deserialize<RequestParams>(requestParams);
					// Same URL normalization as the older method but with the default path
					// "cstorage/v1/docs/".
					BigFileUploadParams file_upload_params = new BigFileUploadParams("https://", request_params.targetURL, "cstorage/v1/docs/", request_params.fileName);
					Guid file_upload_guid = Guid.NewGuid();

					lock (((ICollection)_FileUploadList).SyncRoot)
					{
						_FileUploadList.Add(file_upload_guid, file_upload_params);
					}

					DelegateBigFileUploadInvoker delegate_upload = delegate()
					{
						// Recorded for сancelUploadToBigFileStorage, which interrupts this thread.
						file_upload_params.refDelegateThread = Thread.CurrentThread;
						try
						{
							string strEscapeFileName = Uri.EscapeDataString(Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(Path.GetFileName(file_upload_params.uploadFileName))));
							// Original size as a decimal string; compared later against the sum of
							// piece sizes before finalizing.
							string strOriginalSize = (new FileInfo(file_upload_params.uploadFileName).Length).ToString();

							using (FileStream refFileToSend = File.Open(file_upload_params.uploadFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
							{
								int bytesRead = 0;
								byte[] buffer = new byte[MAX_SIZE_BIG_FILE_CHUNK];

								// No zipping here, so this is the raw file length;
								// uploadToBigFileStorageInfo still uses it for percent.
								file_upload_params.uploadFileLengthZip = refFileToSend.Length;
								// Если длина загружаемого файла меньше 10 мб отправляем цельным блоком
								if (file_upload_params.uploadFileLengthZip < MAX_SIZE_BIG_FILE_CHUNK)
								{
									// Whole file fits in one buffer read; it is sent as a
									// chunked-transfer POST whose body is gzip-compressed on the
									// fly, with AllowWriteStreamBuffering false so the body is
									// streamed rather than held by the request.
									HttpWebResponse response = null;
									bytesRead = refFileToSend.Read(buffer, 0, MAX_SIZE_BIG_FILE_CHUNK);
									while (true)
									{
										TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(file_upload_params.uploadUrl);
										request.Method = "POST";
										request.Timeout = TIMEOUT_SEND_BIG_FILE;
										request.SendChunked = true;
										request.AllowWriteStreamBuffering = false;
										request.Headers.Add($"X-TORVOVIASessionID: {request_params.XSBISSessionID}");
										request.Headers.Add($"Content-Encoding: gzip");
										request.Headers.Add($"Content-Disposition: attachment;filename*=UTF-8''{strEscapeFileName}");
										request.Headers.Add($"X-Object-Meta-Original-Size: {strOriginalSize}");
										string guessMimeType = Helpers.GetMimeType(file_upload_params.uploadFileName);
										request.ContentType = string.IsNullOrEmpty(guessMimeType) ? "application/octet-stream" : guessMimeType;

										// The request stream is opened and written before the try,
										// so a failure while connecting or writing is handled by
										// the outer catch, not by this retry loop.
										file_upload_params.refRequestStream = request.GetRequestStream();
										// Disposing the GZipStream writes the gzip trailer and
										// closes the request stream, which must happen before
										// GetResponse sends the request.
										using (System.IO.Compression.GZipStream zippedStream = new System.IO.Compression.GZipStream(file_upload_params.refRequestStream, System.IO.Compression.CompressionMode.Compress))
											zippedStream.Write(buffer, 0, bytesRead);
										try
										{
											response = (HttpWebResponse)request.GetResponse();
											// 201 Created carries a JSON body with href and
											// public_href; the success event then has four items,
											// with the public ID before the GUID.
											if (response.StatusCode == HttpStatusCode.Created)
											{
												JsonObject nodeAnswer = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
												file_upload_params.uploadFileID = ((Dictionary<string, IJsonType>)nodeAnswer)["href"].ToString();
												file_upload_params.uploadPublicFileID = ((Dictionary<string, IJsonType>)nodeAnswer)["public_href"].ToString();
												callJS("pluginsCallbackEvents", SEND_BIG_FILE_EVENT_NAME, new object[] { file_upload_params.uploadFileName, file_upload_params.uploadFileID, file_upload_params.uploadPublicFileID, file_upload_guid.ToString() });
												Log.WriteDebug("Закачали файл " + file_upload_params.uploadFileName + " в хранилище " + file_upload_params.uploadFileID + " (" + file_upload_params.uploadPublicFileID + ")");
											}
											else
											{
												// A non-201 success status is reported as an error
												// and the loop ends without retrying.
												string strError = "Запрос вернул неожиданный ответ: " + response.StatusDescription + "(" + ((int)response.StatusCode) + ")";
												response.Close();
												callJS("pluginsCallbackEvents", BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName, strError, file_upload_guid.ToString() });
												Log.WriteError("Ошибка: " + strError);
											}
											break;
										}
										catch (WebException wex)
										{
											if (wex.Response != null)
											{
												response = wex.Response as HttpWebResponse;
												// Fatal statuses stop the loop after reporting; any
												// other WebException is retried after the pause.
												List<string> fatalErrorList = new List<string>(new string[] { "400", "401", "405", "406" });
												if (fatalErrorList.Contains(((int)response.StatusCode).ToString()))
												{
													JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
													callJS("pluginsCallbackEvents", BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName
                                                            , ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], file_upload_guid.ToString()});
													Log.WriteError("Ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")"
																+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
																+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
													break;
												}
												wex.Response.Close();
											}
											callJS("pluginsCallbackEvents", SEND_BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName, wex.Message, file_upload_guid.ToString() });
											Log.WriteError("DelegateBigFileUploadInvokerV1 request exception : " + wex.ToString());
											Thread.Sleep(PAUSE_ERR_SEND_BIG_FILE);
										}
									}
								}
								else
								{
									HttpWebResponse httpResponse = null;
									// Switches to the upload endpoint by appending "upload",
									// adding a slash only when missing; both ".../docs" and
									// ".../docs/" become ".../docs/upload".
									file_upload_params.uploadUrl = new Uri(file_upload_params.uploadUrl.OriginalString + (file_upload_params.uploadUrl.OriginalString.EndsWith("/") ? "" : "/") + "upload");
									while (true)
									{
										TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(file_upload_params.uploadUrl);
										// A GET to the upload endpoint returns JSON whose href is
										// the location the pieces go to.
										request.Method = "GET";
										request.Timeout = TIMEOUT_SEND_BIG_FILE;
										request.Headers.Add($"X-TORVOVIASessionID: {request_params.XSBISSessionID}");
										request.Headers.Add("Content-Disposition: attachment;filename*=UTF-8''" + strEscapeFileName);
										string guessMimeType = Helpers.GetMimeType(file_upload_params.uploadFileName);
										request.ContentType = string.IsNullOrEmpty(guessMimeType) ? "application/octet-stream" : guessMimeType;

										try
										{
											httpResponse = (HttpWebResponse)request.GetResponse();
											// Only 200 yields an href; any other success status or
											// a fatal error leaves uploadFileID empty, which skips
											// the piece loop below.
											if (httpResponse.StatusCode == HttpStatusCode.OK)
											{
												JsonObject nodeAnswer = JsonConvert.Deserialize<JsonObject>(new StreamReader(httpResponse.GetResponseStream()).ReadToEnd());
												file_upload_params.uploadFileID = ((Dictionary<string, IJsonType>)nodeAnswer)["href"].ToString();
												Log.WriteDebug("Для файла" + file_upload_params.uploadFileName + " получен путь загрузки " + file_upload_params.uploadFileID);
											}
											else
											{
												string strError = "Запрос вернул неожиданный ответ: " + httpResponse.StatusDescription + "(" + ((int)httpResponse.StatusCode) + ")";
												httpResponse.Close();
												callJS("pluginsCallbackEvents", BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName, strError, file_upload_guid.ToString() });
												Log.WriteError("Ошибка: " + strError);
											}
											break;
										}
										catch (WebException wex)
										{
											if (wex.Response != null)
											{
												httpResponse = wex.Response as HttpWebResponse;
												List<string> fatalErrorList = new List<string>(new string[] { "400", "401", "405", "406" });
												if (fatalErrorList.Contains(((int)httpResponse.StatusCode).ToString()))
												{
													JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(httpResponse.GetResponseStream()).ReadToEnd());
													callJS("pluginsCallbackEvents", BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName
                                                            , ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], file_upload_guid.ToString()});
													Log.WriteError("Ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")"
																+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
																+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
													break;
												}
												wex.Response.Close();
											}
											callJS("pluginsCallbackEvents", SEND_BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName, wex.Message, file_upload_guid.ToString() });
											Log.WriteError("Request exception : " + wex.ToString());
											Thread.Sleep(PAUSE_ERR_SEND_BIG_FILE);
										}
									}

									if (!string.IsNullOrEmpty(file_upload_params.uploadFileID)) // Если получен корректный путь файла
									{
										// All pieces and the final POST go to the href returned
										// above.
										file_upload_params.uploadUrl = new Uri(file_upload_params.uploadFileID);
										// Each 10 MiB read becomes one gzip-compressed PUT whose
										// X-Object-Meta-Original-Size is this piece's uncompressed
										// length.
										while ((bytesRead = refFileToSend.Read(buffer, 0, MAX_SIZE_BIG_FILE_CHUNK)) > 0)
										{
											while (true)
											{
												// Reset so a previous piece's response is not
												// mistaken for this attempt's result by the check
												// after the loop.
												httpResponse = null;
												TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(file_upload_params.uploadUrl);
												request.Method = "PUT";
												request.Timeout = TIMEOUT_SEND_BIG_FILE;
												request.SendChunked = true;
												request.AllowWriteStreamBuffering = false;
												request.Headers.Add($"X-TORVOVIASessionID: {request_params.XSBISSessionID}");
												request.Headers.Add($"Content-Encoding: gzip");
												request.Headers.Add($"X-Object-Meta-Original-Size: {bytesRead}");

												file_upload_params.refRequestStream = request.GetRequestStream();
												using (System.IO.Compression.GZipStream zippedStream = new System.IO.Compression.GZipStream(file_upload_params.refRequestStream, System.IO.Compression.CompressionMode.Compress))
													zippedStream.Write(buffer, 0, bytesRead);
												try
												{
													httpResponse = (HttpWebResponse)request.GetResponse();
													// A non-200 success status is reported, then the
													// break below leaves httpResponse set with that
													// status, so the check after the loop stops the
													// upload.
													if (httpResponse.StatusCode != HttpStatusCode.OK)
													{
														string strError = "Запрос вернул неожиданный ответ: " + httpResponse.StatusDescription + "(" + ((int)httpResponse.StatusCode) + ")";
														callJS("pluginsCallbackEvents", BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName, strError, file_upload_guid.ToString() });
														Log.WriteError("DelegateBigFileUploadInvokerV1 ошибка: " + strError);
													}
												}
												catch (WebException wex)
												{
													if (wex.Response != null)
													{
														httpResponse = wex.Response as HttpWebResponse;
														// For pieces, 404 is also fatal, in addition to the
														// statuses fatal for the other V1 requests.
														List<string> fatalErrorList = new List<string>(new string[] { "400", "401", "404", "405", "406" });
														if (fatalErrorList.Contains(((int)httpResponse.StatusCode).ToString()))
														{
															JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(httpResponse.GetResponseStream()).ReadToEnd());
															callJS("pluginsCallbackEvents", BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName
                                                            , ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], file_upload_guid.ToString()});
															Log.WriteError("DelegateBigFileUploadInvokerV1 ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")"
																		+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
																		+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
															break;
														}
														wex.Response.Close();
													}
													callJS("pluginsCallbackEvents", SEND_BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName, wex.Message, file_upload_guid.ToString() });
													Log.WriteError("DelegateBigFileUploadInvokerV1 request exception : " + wex.ToString());
													Thread.Sleep(PAUSE_ERR_SEND_BIG_FILE);
													// Retries the same piece: the buffer still holds it
													// because no new read has happened.
													continue;
												}
												break;
											}
											// A piece counts only after a 200 answer; anything
											// else ends the read loop early, leaving the piece sum
											// short.
											if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.OK)
											{
												lock (((ICollection)_FileUploadList).SyncRoot)
												{
													// Pieces have no storage path and the etag "none";
													// only size is used, for the sum check and for
													// progress.
													file_upload_params.uploadFileChunks.Add(new chunkUploadParams(null, "none", bytesRead.ToString()));
												}
												httpResponse.Close();
											}
											else
											{
												if (httpResponse != null)
													httpResponse.Close();
												break;
											}
										}
									}

									// Sums the sizes of acknowledged pieces. Example: 25 MiB =
									// 10,485,760 + 10,485,760 + 5,242,880 = 26,214,400, equal to
									// strOriginalSize, so the upload is finalized.
									string uploadFileLength = string.Empty;
									long uploadFileLengthSum = 0;
									foreach (chunkUploadParams element in file_upload_params.uploadFileChunks)
									{
										uploadFileLengthSum += System.Convert.ToInt64(element.size);
									}
									uploadFileLength = uploadFileLengthSum.ToString();
									// A string compare of decimal numbers; an early stop or a
									// missing href gives a smaller sum, and the upload then ends
									// without a success event from this branch.
									if (strOriginalSize == uploadFileLength)
									{
										// Finalizes with an empty POST to the piece href; 200
										// returns the final href and public_href for the success
										// event.
										while (true)
										{
											TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(file_upload_params.uploadUrl);
											request.Method = "POST";
											request.Timeout = TIMEOUT_SEND_BIG_FILE;
											request.Headers.Add($"X-TORVOVIASessionID: {request_params.XSBISSessionID}");
											request.ContentLength = 0;
											try
											{
												httpResponse = (HttpWebResponse)request.GetResponse();
												if (httpResponse.StatusCode == HttpStatusCode.OK)
												{
													JsonObject nodeAnswer = JsonConvert.Deserialize<JsonObject>(new StreamReader(httpResponse.GetResponseStream()).ReadToEnd());
													file_upload_params.uploadFileID = ((Dictionary<string, IJsonType>)nodeAnswer)["href"].ToString();
													file_upload_params.uploadPublicFileID = ((Dictionary<string, IJsonType>)nodeAnswer)["public_href"].ToString();
													callJS("pluginsCallbackEvents", SEND_BIG_FILE_EVENT_NAME, new object[] { file_upload_params.uploadFileName, file_upload_params.uploadFileID, file_upload_params.uploadPublicFileID, file_upload_guid.ToString() });
													Log.WriteDebug("Закачали файл " + file_upload_params.uploadFileName + " в хранилище " + file_upload_params.uploadFileID + " (" + file_upload_params.uploadPublicFileID + ")");
												}
												else
												{
													string strError = "Запрос вернул неожиданный ответ: " + httpResponse.StatusDescription + "(" + ((int)httpResponse.StatusCode) + ")";
													httpResponse.Close();
													callJS("pluginsCallbackEvents", BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName, strError, file_upload_guid.ToString() });
													Log.WriteError("Ошибка: " + strError);
												}
												break;
											}
											catch (WebException wex)
											{
												if (wex.Response != null)
												{
													httpResponse = wex.Response as HttpWebResponse;
													// Finalization treats 404, 409 and 422 as final as
													// well, so these statuses are reported once and not
													// retried.
													List<string> fatalErrorList = new List<string>(new string[] { "400", "401", "404", "405", "406", "409", "422" });
													if (fatalErrorList.Contains(((int)httpResponse.StatusCode).ToString()))
													{
														JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(httpResponse.GetResponseStream()).ReadToEnd());
														callJS("pluginsCallbackEvents", BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName
                                                            , ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], file_upload_guid.ToString()});
														Log.WriteError("Ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")"
																	+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
																	+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
														break;
													}
													wex.Response.Close();
												}
												callJS("pluginsCallbackEvents", SEND_BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName, wex.Message, file_upload_guid.ToString() });
												Log.WriteError("Request exception : " + wex.ToString());
												Thread.Sleep(PAUSE_ERR_SEND_BIG_FILE);
											}
										}
									}
								}
							}
						}
						catch (ThreadInterruptedException)
						{
							// Cancelled via Interrupt: closes any streams recorded in the params
							// and logs; no event is sent to the host.
							if (file_upload_params.refRequestStream != null)
								file_upload_params.refRequestStream.Close();
							if (file_upload_params.refFileToSendStream != null)
								file_upload_params.refFileToSendStream.Close();
							Log.WriteInfo($"Загрузка файла в хранилище была прервана, guid = {file_upload_guid} , FileName = {file_upload_params.uploadFileName}");
						}
						catch (Exception e)
						{
							// Any other exception ends the job with BIG_FILE_ERROR_NAME.
							callJS("pluginsCallbackEvents", BIG_FILE_ERROR_NAME, new object[] { file_upload_params.uploadFileName, e.Message, file_upload_guid.ToString() });
							Log.WriteError("DelegateBigFileUploadInvokerV1 exception : " + e.ToString());
						}
						// Always removes the entry when the delegate ends, whether it succeeded,
						// failed or was interrupted.
						lock (((ICollection)_FileUploadList).SyncRoot)
						{
							_FileUploadList.Remove(file_upload_guid);
						}
					};
					delegate_upload.BeginInvoke(null, null);

					return file_upload_guid.ToString();
				}
				catch (Exception e)
				{
					Log.WriteError("Exception : " + e.ToString());
					throw new TorvoviaException(e.Message, "FILE_LOAD_EXCEPTION");
				}
			}

			/// <summary>
			/// Информация о текущих загрузках \ перезагрузках больших файлов в json
			/// </summary>
			public string uploadToBigFileStorageInfo()
			{
				// Returns a JSON array describing every registered big-file upload, built under
				// the list lock so the dictionary does not change during enumeration.
				JsonArray retJsonArray = new JsonArray();
				lock (((ICollection)_FileUploadList).SyncRoot)
				{
					foreach (KeyValuePair<Guid, BigFileUploadParams> entry in _FileUploadList)
					{
						JsonObject refElement = new JsonObject();

						refElement.Add("uploadGuid", entry.Key.ToString());
						// uploadUrl is the current value; in the V1 method it changes to the
						// upload endpoint and then to the piece href as the job progresses.
						refElement.Add("uploadUrl", entry.Value.uploadUrl.ToString());
						refElement.Add("uploadFileName", entry.Value.uploadFileName);
						refElement.Add("uploadFileNameZip", entry.Value.uploadFileNameZip);
						// Before the source is opened the length is 0 and uploadPercent is left
						// out of the element.
						if (entry.Value.uploadFileLengthZip > 0)
						{
							// Percent = pieces sent / (length / 10 MiB) * 100, capped at 100.
							// Example: a 25 MiB stream is 2.5 pieces; after 2 pieces 2 / 2.5 * 100
							// = 80; after the third 120 is capped to 100.
							int percent = (int)(entry.Value.uploadFileChunks.Count / (entry.Value.uploadFileLengthZip / (10.0 * 1024 * 1024)) * 100);
							refElement.Add("uploadPercent", (percent < 100) ? percent : 100);
						}
						retJsonArray.Add(refElement);
					}
				}
				return JsonConvert.Serialize(retJsonArray);
			}

			/// <summary>
			/// Отменяет загрузку большого файла в облачное хранилище по ее guid идентификатору
			/// </summary>
			public void сancelUploadToBigFileStorage(string strGuid, bool isNeedDelSourceFile = false)
			{
				// Parses the GUID, interrupts the matching worker thread and optionally deletes
				// the source file; throws PluginException with an empty code when the upload could
				// not be cancelled.
				Guid fileLoadGuid;
				string fileName = null;
				string errorMessage = null;
				try
				{
					// A malformed GUID string throws FormatException, which is turned into the
					// first error message.
					fileLoadGuid = new Guid(strGuid);

				}
				catch (Exception e)
				{
					errorMessage = string.Format("Загрузка не отменена. Ошибка в параметре strGuid = {0}: {1}, ", strGuid, e.Message);
					Log.WriteError(errorMessage);
					throw new PluginException(errorMessage, "");
				}

				// Only the file name is read under the lock; null afterwards means no upload with
				// this GUID is registered.
				lock (((ICollection)_FileUploadList).SyncRoot)
				{
					if (_FileUploadList.ContainsKey(fileLoadGuid))
						fileName = _FileUploadList[fileLoadGuid].uploadFileName;
				}

				if (fileName == null)
				{
					errorMessage = string.Format("Загрузка не отменена. Для guid = {0} нет данных о загрузке", strGuid);
					Log.WriteError(errorMessage);
					throw new PluginException(errorMessage, "");
				}

				try
				{
					// The entry is read again without the lock, so a worker that finished in
					// between has already removed it and the KeyNotFoundException branch below
					// reports that.
					if (_FileUploadList[fileLoadGuid].refDelegateThread != null)
						_FileUploadList[fileLoadGuid].refDelegateThread.Interrupt();
					else
					{
						errorMessage = string.Format("Загрузка не отменена. Нет соответсвующего потока для guid = {0} ", strGuid);
						Log.WriteError(errorMessage);
					}
				}
				catch (KeyNotFoundException)
				{
					// The worker removed its entry between the two lookups, so there was nothing
					// left to stop.
					errorMessage = string.Format("Загрузка не отменена. Для guid = {0} файл уже загружен", strGuid);
					Log.WriteError(errorMessage);
				}
				// Deletion is attempted even when the cancel itself failed; an IOException from a
				// file still held open is only logged.
				if (isNeedDelSourceFile && File.Exists(fileName))
				{
					try
					{
						Helpers.DeleteFile(fileName);
					}
					catch (IOException)
					{
						Log.WriteError($"Загружаемый файл занят и не будет удален: FileName = {fileName} ");
					}
				}
				// Thrown last so the optional deletion above always gets its chance before the
				// caller sees the error.
				if (errorMessage != null)
					throw new PluginException(errorMessage, "");
			}

			#region Реализация загрузки файлов на сервера разработчиков через beltanor диск

			/// <summary>
			/// Disk-service jobs keyed by uploadGuid; one entry per top-level call, even for a
			/// folder, because child params reuse the parent's GUID and are never added to the
			/// dictionary.
			/// </summary>
			private Dictionary<Guid, TorvoviaDiskUploadParams> _TorvoviaDiskUploadList = new Dictionary<Guid, TorvoviaDiskUploadParams>();
			/// <summary>
			/// HTTP statuses after which a disk request is reported with TORVOVIA_DISK_FATAL_ERROR
			/// and not retried; other WebExceptions are retried after the pause.
			/// </summary>
			private List<int> TORVOVIA_DISK_FATAL_ERROR_LIST = new List<int>(new int[] { 400, 401, 403, 404, 405, 406, 409, 422, 500, 507 });
			/// <summary>
			/// Both the threshold between a one-request upload and a piece upload and the piece
			/// size: 10,485,760 bytes.
			/// </summary>
			private const int TORVOVIA_DISK_CHUNK_SIZE = 10 * 1024 * 1024;  // лучше устанавливать не больше 10 МБ
			private const int TORVOVIA_DISK_SEND_TIMEOUT = 3 * 60 * 1000;   // таймауты на запросы
			private const int TORVOVIA_DISK_RETRY_PAUSE = 30 * 1000;        // пауза перед новой попытка запроса
			/// <summary>
			/// Bytes fed to gzip between progress updates and stop checks, so a cancel is noticed
			/// after at most 4096 more bytes.
			/// </summary>
			private const int TORVOVIA_DISK_PORTION_SIZE = 4096;            // Размер начитываемого блока при архивации файла

			/// <summary>
			/// The chunked upload derives its service base URL by splitting the target URL at this
			/// marker; a URL without it fails.
			/// </summary>
			private const string TORVOVIA_DISK_URL_DETERMINANT = "/disk/api/v1";

			/// <summary>
			/// Event names sent as the second callJS argument: completion, retryable error, final
			/// error, and creation of the top folder.
			/// </summary>
			private const string TORVOVIA_DISK_UPLOAD_COMPLETE = "uploadToTorvoviaDiskCompleteEvent";
			private const string TORVOVIA_DISK_UPLOAD_ERROR = "uploadToTorvoviaDiskErrorEvent";
			private const string TORVOVIA_DISK_FATAL_ERROR = "uploadToTorvoviaDiskFatalErrorEvent";
			private const string TORVOVIA_DISK_TOP_FOLDER_CREATED = "uploadToTorvoviaDiskTopFolderCreatedEvent";

			/// <summary>
			/// Reference wrapper so every file in a folder upload adds to one shared byte counter
			/// that uploadToTorvoviaDiskInfo reads.
			/// </summary>
			private class uploadChunkSizeType { public long Value; public uploadChunkSizeType(long _value) { Value = _value; } };
			/// <summary>
			/// Reference wrapper so one cancel flag is seen by the top-level job and all of its
			/// child file and folder params.
			/// </summary>
			private class stopUploadProcessType { public bool Value; public stopUploadProcessType(bool _value) { Value = _value; } };

			/// <summary>
			/// State of one disk upload; the top-level instance is registered, while child
			/// instances share its GUID, session, counter and stop flag.
			/// </summary>
			private class TorvoviaDiskUploadParams
			{
				public Guid uploadGuid;										// Глобальный идентификатор процесса закачки
				public Uri uploadUrl;
				public string XSBISSessionID;								// Для авторизации запроса
				public string uploadID;										// Полученный путь по которому должен проходить процесс закачки
				public string uploadJSON;									// Ответ с сервера о загруженном файле
				public string uploadName;
				public string uploadNameUrlEncodeUTF8;						// Имя без пути заэкранированное для url в кодировке UTF8 для передачи на BELTANOR Диск
				public long uploadSize;										// Размер файла/папки
				public uploadChunkSizeType uploadChunkSize;					// Размер загруженного куска
				public stopUploadProcessType stopUploadProcess;				// Остановить процесс загрузки
				public Thread refDelegateThread;							// Ссылка на поток делегата

				/* Стартовый конструктор */
				public TorvoviaDiskUploadParams(string requestParams, bool upload_folder)
				{
					// Validates the request and fills the top-level state; a missing target URL,
					// missing name, missing folder, or missing file (through FileInfo.Length)
					// throws and is reported by UploadUpdateToTorvoviaDisk as TorvoviaException.
					RequestParams upload_params = JsonConvert.Deserialize<RequestParams>(requestParams);

					if (String.IsNullOrEmpty(upload_params.targetURL)) throw new Exception("Указан пустой адрес для загрузки на BELTANOR Диск");
					if (String.IsNullOrEmpty(upload_params.fileName)) throw new Exception("Не задано имя файла/папки для загрузки на BELTANOR Диск");

					uploadGuid = Guid.NewGuid();
					uploadUrl = new Uri(upload_params.targetURL);
					XSBISSessionID = upload_params.XSBISSessionID;
					uploadName = upload_params.fileName;
					// The name sent to the server is newFileName when given, otherwise the last
					// path component, escaped for filename*=UTF-8''.
					uploadNameUrlEncodeUTF8 = Uri.EscapeDataString(Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(String.IsNullOrEmpty(upload_params.newFileName) ? System.IO.Path.GetFileName(uploadName) : upload_params.newFileName)));
					uploadChunkSize = new uploadChunkSizeType(0);
					stopUploadProcess = new stopUploadProcessType(false);
					if (upload_folder)
					{
						DirectoryInfo upload_folder_info = new DirectoryInfo(upload_params.fileName);
						if (!upload_folder_info.Exists) throw new Exception("Загружаемая на BELTANOR Диск папка не существует");

						// Folder size starts at 0 and is summed later by GetFoldersTreeInfo from
						// the files found.
						uploadSize = 0;
					}
					else
					{
						FileInfo upload_file_info = new FileInfo(upload_params.fileName);
						uploadSize = upload_file_info.Length;
					}
				}

				/* Конструктор для дочерних загрузок (папки и файлы в папке) */
				public TorvoviaDiskUploadParams(TorvoviaDiskUploadParams upload_folder, string upload_url, string upload_filename, bool upload_file)
				{
					// Child params share GUID, session, byte counter and stop flag with the
					// parent; only URL, name and, for files, size are their own.
					uploadGuid = upload_folder.uploadGuid;
					uploadUrl = new Uri(upload_url);
					XSBISSessionID = upload_folder.XSBISSessionID;
					uploadName = upload_filename;
					// Only the last path component is sent, so a folder or file keeps its local
					// name under its new parent.
					uploadNameUrlEncodeUTF8 = Uri.EscapeDataString(Encoding.UTF8.GetString(Encoding.UTF8.GetBytes(System.IO.Path.GetFileName(uploadName))));
					// Folder children keep uploadSize at 0; files take their current length, which
					// decides between the one-request and piece paths.
					if (upload_file)
					{
						FileInfo upload_file_info = new FileInfo(upload_filename);
						uploadSize = upload_file_info.Length;
					}
					uploadChunkSize = upload_folder.uploadChunkSize;
					stopUploadProcess = upload_folder.stopUploadProcess;
				}
			}

			/// <summary>
			/// Node of the scanned local tree: the local folder, its files, its subfolders (null
			/// when none) and, once created, the href of the matching folder on the disk.
			/// </summary>
			private class TorvoviaDiskUploadFolder
			{
				public string uploadFolderHref;												// Ссылка на папку на BELTANOR Диске
				public DirectoryInfo uploadFolder;											// Папка в локальной ФС
				public FileInfo[] uploadFolderFiles;										// Файлы в локальной папке
				public List<TorvoviaDiskUploadFolder> uploadFolderContents;						// Содержимое локальной папки, если она не пуста
			};

			/// <summary>
			/// Signature of the worker started with BeginInvoke by UploadUpdateToTorvoviaDisk.
			/// </summary>
			private delegate void DelegateTorvoviaDiskUploadInvoker();

			/// <summary>
			/// Uploads one file as new: update_mode false, upload_folder false.
			/// </summary>
			public string uploadToTorvoviaDisk(string requestParams)
			{
				return UploadUpdateToTorvoviaDisk(requestParams, false, false);
			}
			/// <summary>
			/// Replaces an existing file: update_mode true makes small files use PUT and large ones
			/// finish with a PUT.
			/// </summary>
			public string updateToTorvoviaDisk(string requestParams)
			{
				return UploadUpdateToTorvoviaDisk(requestParams, true, false);
			}
			/// <summary>
			/// Uploads a folder tree; update_mode is false, so every file in it is uploaded as new.
			/// </summary>
			public string uploadFolderToTorvoviaDisk(string requestParams)
			{
				return UploadUpdateToTorvoviaDisk(requestParams, false, true);
			}

			/// <summary>
			/// Shared entry point: builds and registers the job, starts the worker and returns the
			/// GUID string; validation errors are logged and rethrown as TorvoviaException with
			/// code FILE_LOAD_EXCEPTION.
			/// </summary>
			private string UploadUpdateToTorvoviaDisk(string requestParams, bool update_mode, bool upload_folder)
			{
				try
				{
					TorvoviaDiskUploadParams upload_params = new TorvoviaDiskUploadParams(requestParams, upload_folder);

					lock (((ICollection)_TorvoviaDiskUploadList).SyncRoot)
					{
						_TorvoviaDiskUploadList.Add(upload_params.uploadGuid, upload_params);
					}

					DelegateTorvoviaDiskUploadInvoker delegate_upload = delegate()
					{
						// Lets cancelUploadToTorvoviaDisk interrupt this thread while it sleeps
						// between retries.
						upload_params.refDelegateThread = Thread.CurrentThread;
						try
						{
							bool upload_is_complete = false;
							if (upload_folder)
								upload_is_complete = UploadFolderToTorvoviaDisk(upload_params);
							else
								upload_is_complete = UploadUpdateFileToTorvoviaDisk(upload_params, update_mode);

							// A completion event is sent only for a true result; false paths
							// either reported their own error event or were stopped.
							if (upload_is_complete)
								callJS("pluginsCallbackEvents", TORVOVIA_DISK_UPLOAD_COMPLETE, new object[] { upload_params.uploadGuid.ToString(), upload_params.uploadName, upload_params.uploadID, upload_params.uploadJSON });
						}
						catch (ThreadInterruptedException)
						{
							Log.WriteInfo("DelegateTorvoviaDiskUploadInvoker: оборвана закачка/обновление файла : " + upload_params.uploadName + " в хранилище " + upload_params.uploadUrl);
						}
						catch (Exception e)
						{
							// Exceptions that escape the helpers, for example from URL parsing or
							// file access, become a fatal event with the exception message.
							callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { upload_params.uploadGuid.ToString(), upload_params.uploadName, e.Message });
							Log.WriteError("Exception : " + e);	// (uploadToTorvoviaDisk)
						}

						// The entry is removed on every exit so the info list no longer shows the
						// job.
						lock (((ICollection)_TorvoviaDiskUploadList).SyncRoot)
						{
							_TorvoviaDiskUploadList.Remove(upload_params.uploadGuid);
						}
					};

					delegate_upload.BeginInvoke(null, null);

					return upload_params.uploadGuid.ToString();
				}
				catch (Exception e)
				{
					Log.WriteError("Exception : " + e);	// (uploadToTorvoviaDisk)
					throw new TorvoviaException(e.Message, "FILE_LOAD_EXCEPTION");
				}
			}

			/// <summary>
			/// Scans the whole tree first to total the size, then creates folders and uploads files
			/// depth-first; on success uploadID becomes the href of the created top folder.
			/// </summary>
			private bool UploadFolderToTorvoviaDisk(TorvoviaDiskUploadParams upload_folder_params)		// Рекурсивная функция обхода папок, закачивания файлов
			{
				TorvoviaDiskUploadFolder root_folder = new TorvoviaDiskUploadFolder();					// Подготовка к передаче папки на BELTANOR Диск
				root_folder.uploadFolder = new DirectoryInfo(upload_folder_params.uploadName);

				if (GetFoldersTreeInfo(upload_folder_params, root_folder))
				{
					// The target URL acts as the parent URL for the top folder; UploadFoldersTree
					// overwrites the node's href with the created folder's href.
					root_folder.uploadFolderHref = upload_folder_params.uploadUrl.OriginalString;
					if (UploadFoldersTree(upload_folder_params, root_folder, true))				// Отправка содержимого папки на BELTANOR Диск
					{
						upload_folder_params.uploadID = root_folder.uploadFolderHref;
						return true;
					}
				}

				return false;
			}

			private bool GetFoldersTreeInfo(TorvoviaDiskUploadParams upload_folder_params, TorvoviaDiskUploadFolder root_folder)
			{
				// Recursively fills files, subfolders and the total size; returns false only when
				// a stop was requested.
				if (upload_folder_params.stopUploadProcess.Value) return false;

				try
				{
					// The "*.*" pattern lists all files of this one folder; subfolders are reached
					// by the recursion below.
					root_folder.uploadFolderFiles = root_folder.uploadFolder.GetFiles("*.*");
					foreach (FileInfo file in root_folder.uploadFolderFiles)
					{
						if (upload_folder_params.stopUploadProcess.Value) return false;

						// Size grows while the scan runs, so uploadToTorvoviaDiskInfo can read it
						// mid-scan; the lock keeps that read and this update from interleaving.
						lock (((ICollection)_TorvoviaDiskUploadList).SyncRoot)
						{
							upload_folder_params.uploadSize += file.Length;
						}
					}

					DirectoryInfo[] subfolders = root_folder.uploadFolder.GetDirectories();
					// uploadFolderContents stays null for a folder with no subfolders;
					// UploadFoldersTree checks for that.
					if (subfolders.Length > 0)
					{
						root_folder.uploadFolderContents = new List<TorvoviaDiskUploadFolder>();
						foreach (DirectoryInfo subfolder in subfolders)
						{
							if (upload_folder_params.stopUploadProcess.Value) return false;

							TorvoviaDiskUploadFolder refSubfolder = new TorvoviaDiskUploadFolder();
							refSubfolder.uploadFolder = subfolder;

							root_folder.uploadFolderContents.Add(refSubfolder);

							// A stop anywhere deeper aborts the whole scan.
							if (!GetFoldersTreeInfo(upload_folder_params, refSubfolder)) // передали подпапку и рекурсивно вызвали функцию обхода
								return false;
						}
					}
				}
				catch (Exception e)
				{
					// A file-system error is reported as a retryable error event and the scan
					// still returns true, leaving this node only as far filled as it got.
					callJS("pluginsCallbackEvents", TORVOVIA_DISK_UPLOAD_ERROR, new object[] { upload_folder_params.uploadGuid.ToString(), upload_folder_params.uploadName, e.Message });
					Log.WriteError("Exception : " + e); // (uploadFolderToTorvoviaDisk)
				}
				return true;
			}

			private bool UploadFoldersTree(TorvoviaDiskUploadParams upload_folder_params, TorvoviaDiskUploadFolder root_folder, bool top_folder_create = false)
			{
				// Creates this folder under its parent href, uploads its files, then recurses into
				// subfolders; the first failure returns false and ends the whole tree upload.
				if (upload_folder_params.stopUploadProcess.Value) return false;

				// Создание папки на BELTANOR Диске
				TorvoviaDiskUploadParams upload_params = new TorvoviaDiskUploadParams(upload_folder_params, root_folder.uploadFolderHref, root_folder.uploadFolder.FullName, false);
				// Only the top folder sends the scanned total size as X-FolderSize; -1 suppresses
				// the header for subfolders. An empty href means creation failed or was stopped.
				root_folder.uploadFolderHref = CreatedFolderToTorvoviaDisk(upload_params, top_folder_create ? upload_folder_params.uploadSize : -1);
				if (String.IsNullOrEmpty(root_folder.uploadFolderHref)) return false;

				// Tells the host the top folder exists, with its local path, href and total size,
				// before any file is sent.
				if (top_folder_create)
					callJS("pluginsCallbackEvents", TORVOVIA_DISK_TOP_FOLDER_CREATED, new object[] { upload_folder_params.uploadGuid.ToString(), root_folder.uploadFolder.FullName, root_folder.uploadFolderHref, upload_folder_params.uploadSize });

				// Закачка файлов в папку
				foreach (FileInfo file in root_folder.uploadFolderFiles)
				{
					// Checked before every file so a cancel stops between files as well as inside
					// them.
					if (upload_folder_params.stopUploadProcess.Value) return false;

					// Each file is posted to the folder href just created, as a new upload.
					TorvoviaDiskUploadParams upload_file_params = new TorvoviaDiskUploadParams(upload_folder_params, root_folder.uploadFolderHref, file.FullName, true);
					if (!UploadUpdateFileToTorvoviaDisk(upload_file_params, false)) return false;
				}

				// Обход подпапок и закачка в них файлов
				if (root_folder.uploadFolderContents != null)
				{
					// Subfolders are processed after all files of the current folder.
					foreach (TorvoviaDiskUploadFolder subfolder in root_folder.uploadFolderContents)
					{
						if (upload_folder_params.stopUploadProcess.Value) return false;

						// Before recursing, the child's href is set to this folder's href, which
						// the recursive call uses as the parent URL and then replaces with the
						// child's own href.
						subfolder.uploadFolderHref = root_folder.uploadFolderHref;
						if (!UploadFoldersTree(upload_folder_params, subfolder)) return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Chooses the protocol by size: under 10,485,760 bytes one request (POST to upload,
			/// PUT to update); otherwise begin, pieces, status check and an end call that depends
			/// on the mode. Example: exactly 10,485,760 bytes takes the piece path.
			/// </summary>
			private bool UploadUpdateFileToTorvoviaDisk(TorvoviaDiskUploadParams upload_update_file_params, bool update_mode)
			{
				if (upload_update_file_params.uploadSize < TORVOVIA_DISK_CHUNK_SIZE)	// Если меньше 10МБ закачиваем файл одним запросом
				{
					if (update_mode)	// Обновление
						return UpdateOnceToTorvoviaDisk(upload_update_file_params);
					else				// Закачка
						return UploadOnceToTorvoviaDisk(upload_update_file_params);
				}
				else													// Если больше 10МБ закачиваем файл по частям
				{
					// Short-circuit order matters: pieces are sent only after begin produced an
					// upload href, and the end call runs only when the status check confirms the
					// full size arrived.
					if (BeginUploadChunksToTorvoviaDisk(upload_update_file_params) && UploadChunksToTorvoviaDisk(upload_update_file_params) && StatusUploadChunksToTorvoviaDisk(upload_update_file_params))
					{
						if (update_mode)	// Обновление
							return EndUpdateChunksToTorvoviaDisk(upload_update_file_params);
						else				// Закачка
							return EndUploadChunksToTorvoviaDisk(upload_update_file_params);
					}
				}

				return false;
			}

			/// <summary>
			/// Creates one folder with an empty POST marked X-OBJECT-FOLDER and returns its href
			/// from a 201 answer; returns an empty string on an unexpected status, a fatal error or
			/// a stop.
			/// </summary>
			private string CreatedFolderToTorvoviaDisk(TorvoviaDiskUploadParams create_folder_params, long top_folder_size = -1)		// -1 Не верхняя папка
			{
				string folderHref;

				Log.WriteDebug("Начато создание папки " + create_folder_params.uploadName + " в хранилище " + create_folder_params.uploadUrl);

				// The loop retries non-fatal network errors every 30 s until success, a final
				// error or a stop request.
				while (!create_folder_params.stopUploadProcess.Value)
				{
					TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(create_folder_params.uploadUrl);
					request.Method = "POST";
					request.Timeout = TORVOVIA_DISK_SEND_TIMEOUT;
					request.Headers.Add("X-TORVOVIASessionID: " + create_folder_params.XSBISSessionID);
					request.Headers.Add("Content-Disposition: attachment;filename*=UTF-8''" + create_folder_params.uploadNameUrlEncodeUTF8);
					request.Headers.Add("X-OBJECT-FOLDER: true");
					if (top_folder_size > 0)
						request.Headers.Add("X-FolderSize: " + top_folder_size.ToString());
					request.ContentType = "application/octet-stream";
					request.ContentLength = 0;

					HttpWebResponse response = null;
					try
					{
						response = (HttpWebResponse)request.GetResponse();
						if (response.StatusCode == HttpStatusCode.Created) // 201
						{
							JsonObject nodeAnswer = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
							folderHref = ((Dictionary<string, IJsonType>)nodeAnswer)["href"].ToString();
							Log.WriteDebug("Создана папка " + create_folder_params.uploadName + " по ссылке " + folderHref);
							return folderHref;
						}
						else
						{
							string strError = "Запрос вернул неожиданный ответ: " + response.StatusDescription + "(" + ((int)response.StatusCode) + ")";
							response.Close();
							callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { create_folder_params.uploadGuid.ToString(), create_folder_params.uploadName, strError });
							Log.WriteError("Ошибка: " + strError);	// (CreatedFolderToTorvoviaDisk)
							break;
						}
					}
					catch (WebException wex)
					{
						if (wex.Response != null)
						{
							response = wex.Response as HttpWebResponse;
							// The as-cast can yield null, so the null check precedes the status
							// lookup.
							if (response != null && TORVOVIA_DISK_FATAL_ERROR_LIST.Contains((int)response.StatusCode))
							{
								JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
								// The fatal event carries the parsed error object as a fourth item
								// in addition to its message.
								callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { create_folder_params.uploadGuid.ToString(), create_folder_params.uploadName
																			, ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], refErrorNodeJson });
								Log.WriteError("Ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")" // (CreatedFolderToTorvoviaDisk)
											+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
											+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
								break;
							}
							wex.Response.Close();
						}
						callJS("pluginsCallbackEvents", TORVOVIA_DISK_UPLOAD_ERROR, new object[] { create_folder_params.uploadGuid.ToString(), create_folder_params.uploadName, wex.Message });
						Log.WriteError("Request exception : " + wex);	// (CreatedFolderToTorvoviaDisk)
						Thread.Sleep(TORVOVIA_DISK_RETRY_PAUSE);
					}
				}

				return string.Empty;
			}

			/// <summary>
			/// Sends a file under 10 MiB in one gzip-compressed POST and records the returned href
			/// and full JSON answer; returns false on a final error or a stop.
			/// </summary>
			private bool UploadOnceToTorvoviaDisk(TorvoviaDiskUploadParams upload_file_params)
			{
				if (upload_file_params.stopUploadProcess.Value) return false;

				Log.WriteDebug("Начата закачка одним куском файла " + upload_file_params.uploadName + " в хранилище " + upload_file_params.uploadUrl);

				using (FileStream upload_file = File.Open(upload_file_params.uploadName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					int bytesRead = 0;
					byte[] chunk = new byte[TORVOVIA_DISK_CHUNK_SIZE];
					// A single read of up to 10 MiB; the data is reused by every retry without
					// rereading the file.
					bytesRead = upload_file.Read(chunk, 0, TORVOVIA_DISK_CHUNK_SIZE);

					// Counter value before this file; on a retryable failure progress is reset to
					// it so bytes are not counted twice. Example: counter 0, 9000 bytes sent as
					// 4096 + 4096 + 808, then failure: the counter goes from 9000 back to 0.
					long uploadFileOldSize = upload_file_params.uploadChunkSize.Value;   // для обработки отката, с досылкой
					while (!upload_file_params.stopUploadProcess.Value)
					{
						TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(upload_file_params.uploadUrl);
						request.Method = "POST";
						request.Timeout = TORVOVIA_DISK_SEND_TIMEOUT;
						request.SendChunked = true;
						request.AllowWriteStreamBuffering = false;
						request.Headers.Add("X-TORVOVIASessionID: " + upload_file_params.XSBISSessionID);
						request.Headers.Add("Content-Encoding: gzip");
						request.Headers.Add("Content-Disposition: attachment;filename*=UTF-8''" + upload_file_params.uploadNameUrlEncodeUTF8);
						request.Headers.Add("X-Object-Meta-Original-Size: " + upload_file_params.uploadSize);

						string upload_file_type = Helpers.GetMimeType(upload_file_params.uploadName);
						request.ContentType = (String.IsNullOrEmpty(upload_file_type)) ? "application/octet-stream" : upload_file_type;

						// Each attempt opens a new request stream; disposing the GZipStream
						// finishes the gzip data and closes that stream before GetResponse.
						using (System.IO.Compression.GZipStream zippedStream = new System.IO.Compression.GZipStream(request.GetRequestStream(), System.IO.Compression.CompressionMode.Compress))
						{
							for (int offset = 0; offset < bytesRead; offset += TORVOVIA_DISK_PORTION_SIZE)
							{
								int remainderBytesRead = bytesRead - offset;
								int chunkBytesRead = (remainderBytesRead > TORVOVIA_DISK_PORTION_SIZE ? TORVOVIA_DISK_PORTION_SIZE : remainderBytesRead);
								zippedStream.Write(chunk, offset, chunkBytesRead);
								lock (((ICollection)_TorvoviaDiskUploadList).SyncRoot)
								{
									upload_file_params.uploadChunkSize.Value += chunkBytesRead;
								}
								// Returning here leaves the request unsent; the caller reports
								// nothing more for a stopped job.
								if (upload_file_params.stopUploadProcess.Value) return false;	// Если запросили остановку выходим
							}
						}

						HttpWebResponse response = null;
						try
						{
							response = (HttpWebResponse)request.GetResponse();
							// Success is 201 Created; the response JSON is kept in uploadJSON and
							// later passed to the completion event.
							if (response.StatusCode == HttpStatusCode.Created)
							{
								using (StreamReader stream = new StreamReader(response.GetResponseStream()))
								{
									upload_file_params.uploadJSON = stream.ReadToEnd();
									JsonObject nodeAnswer = JsonConvert.Deserialize<JsonObject>(upload_file_params.uploadJSON);
									upload_file_params.uploadID = ((Dictionary<string, IJsonType>)nodeAnswer)["href"].ToString();
									Log.WriteDebug("Закачали файл " + upload_file_params.uploadName + " по ссылке " + upload_file_params.uploadID);
									return true;
								}
							}
							else
							{
								string strError = "Запрос вернул неожиданный ответ: " + response.StatusDescription + "(" + ((int)response.StatusCode) + ")";
								response.Close();
								callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName, strError });
								Log.WriteError("Ошибка: " + strError);	// (UploadOnceToTorvoviaDisk)
								break;
							}
						}
						catch (WebException wex)
						{
							if (wex.Response != null)
							{
								response = wex.Response as HttpWebResponse;
								if (response != null && TORVOVIA_DISK_FATAL_ERROR_LIST.Contains((int)response.StatusCode))
								{
									JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
									callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName
																				, ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], refErrorNodeJson });
									Log.WriteError("Ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")" // (UploadOnceToTorvoviaDisk)
												+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
												+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
									break;
								}
								wex.Response.Close();
							}

							lock (((ICollection)_TorvoviaDiskUploadList).SyncRoot)
							{
								upload_file_params.uploadChunkSize.Value = uploadFileOldSize;    // обработка отката, с досылкой
							}
							callJS("pluginsCallbackEvents", TORVOVIA_DISK_UPLOAD_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName, wex.Message });
							Log.WriteError("Request exception : " + wex.ToString());	// (UploadOnceToTorvoviaDisk)
							Thread.Sleep(TORVOVIA_DISK_RETRY_PAUSE);
						}
					}
				}

				return false;
			}

			/// <summary>
			/// Same as UploadOnceToTorvoviaDisk but replaces the target with PUT and expects 200 OK
			/// instead of 201.
			/// </summary>
			private bool UpdateOnceToTorvoviaDisk(TorvoviaDiskUploadParams update_file_params)
			{
				if (update_file_params.stopUploadProcess.Value) return false;

				Log.WriteDebug("Начато обновление одним куском файла " + update_file_params.uploadName + " в хранилище " + update_file_params.uploadUrl);

				using (FileStream upload_file = File.Open(update_file_params.uploadName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					int bytesRead = 0;
					byte[] chunk = new byte[TORVOVIA_DISK_CHUNK_SIZE];
					bytesRead = upload_file.Read(chunk, 0, TORVOVIA_DISK_CHUNK_SIZE);

					// Progress rollback point for retries, as in the upload variant.
					long uploadFileOldSize = update_file_params.uploadChunkSize.Value;   // для обработки отката, с досылкой
					while (!update_file_params.stopUploadProcess.Value)
					{
						TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(update_file_params.uploadUrl);
						request.Method = "PUT";
						request.Timeout = TORVOVIA_DISK_SEND_TIMEOUT;
						request.SendChunked = true;
						request.AllowWriteStreamBuffering = false;
						request.Headers.Add("X-TORVOVIASessionID: " + update_file_params.XSBISSessionID);
						request.Headers.Add("Content-Encoding: gzip");
						request.Headers.Add("Content-Disposition: attachment;filename*=UTF-8''" + update_file_params.uploadNameUrlEncodeUTF8);
						request.Headers.Add("X-Object-Meta-Original-Size: " + update_file_params.uploadSize);

						string upload_file_type = Helpers.GetMimeType(update_file_params.uploadName);
						request.ContentType = (String.IsNullOrEmpty(upload_file_type)) ? "application/octet-stream" : upload_file_type;

						using (System.IO.Compression.GZipStream zippedStream = new System.IO.Compression.GZipStream(request.GetRequestStream(), System.IO.Compression.CompressionMode.Compress))
						{
							for (int offset = 0; offset < bytesRead; offset += TORVOVIA_DISK_PORTION_SIZE)
							{
								int remainderBytesRead = bytesRead - offset;
								int chunkBytesRead = (remainderBytesRead > TORVOVIA_DISK_PORTION_SIZE ? TORVOVIA_DISK_PORTION_SIZE : remainderBytesRead);
								zippedStream.Write(chunk, offset, chunkBytesRead);

								lock (((ICollection)_TorvoviaDiskUploadList).SyncRoot)
								{
									update_file_params.uploadChunkSize.Value += chunkBytesRead;
								}

								if (update_file_params.stopUploadProcess.Value) return false;	// Если запросили остановку выходим
							}
						}

						HttpWebResponse response = null;
						try
						{
							response = (HttpWebResponse)request.GetResponse();
							// Only 200 counts as success for an update; another success status is
							// a final error.
							if (response.StatusCode == HttpStatusCode.OK)
							{
								using (StreamReader stream = new StreamReader(response.GetResponseStream()))
								{
									update_file_params.uploadJSON = stream.ReadToEnd();
									JsonObject nodeAnswer = JsonConvert.Deserialize<JsonObject>(update_file_params.uploadJSON);
									update_file_params.uploadID = ((Dictionary<string, IJsonType>)nodeAnswer)["href"].ToString();
									Log.WriteDebug("Закачали файл " + update_file_params.uploadName + " по ссылке " + update_file_params.uploadID);
									return true;
								}
							}
							else
							{
								string strError = "Запрос вернул неожиданный ответ: " + response.StatusDescription + "(" + ((int)response.StatusCode) + ")";
								response.Close();
								callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { update_file_params.uploadGuid.ToString(), update_file_params.uploadName, strError });
								Log.WriteError("Ошибка: " + strError);	// (UpdateOnceToTorvoviaDisk)
								break;
							}
						}
						catch (WebException wex)
						{
							if (wex.Response != null)
							{
								response = wex.Response as HttpWebResponse;
								if (response != null && TORVOVIA_DISK_FATAL_ERROR_LIST.Contains((int)response.StatusCode))
								{
									JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
									callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { update_file_params.uploadGuid.ToString(), update_file_params.uploadName
																				, ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], refErrorNodeJson });
									Log.WriteError("Ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")" // (UpdateOnceToTorvoviaDisk)
												+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
												+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
									break;
								}
								wex.Response.Close();
							}

							lock (((ICollection)_TorvoviaDiskUploadList).SyncRoot)
							{
								update_file_params.uploadChunkSize.Value = uploadFileOldSize;   // обработка отката, с досылкой
							}
							callJS("pluginsCallbackEvents", TORVOVIA_DISK_UPLOAD_ERROR, new object[] { update_file_params.uploadGuid.ToString(), update_file_params.uploadName, wex.Message });
							Log.WriteError("Request exception : " + wex);	// (UpdateOnceToTorvoviaDisk)
							Thread.Sleep(TORVOVIA_DISK_RETRY_PAUSE);
						}
					}
				}

				return false;
			}

			/// <summary>
			/// Asks the service for an upload href for a large file; returns true only when not
			/// stopped and an href was received.
			/// </summary>
			private bool BeginUploadChunksToTorvoviaDisk(TorvoviaDiskUploadParams upload_file_params)
			{
				if (upload_file_params.stopUploadProcess.Value) return false;

				Log.WriteDebug("Получение пути загрузки для файла " + upload_file_params.uploadName + " в хранилище " + upload_file_params.uploadUrl);

				// JSON body naming the original target location as {"href":"<target URL>"}.
				string POSTRequestURI = "{\"href\":\"" + upload_file_params.uploadUrl.OriginalString + "\"}";

				// The whole URL is lower-cased and trimmed before the marker check and split, so
				// the derived base is lower case too.
				string strUPPer = upload_file_params.uploadUrl.OriginalString.ToLower().Trim();
				if (!strUPPer.Contains(TORVOVIA_DISK_URL_DETERMINANT))
					throw new Exception("Невозможно определить версию BELTANOR Диск в ссылке для загрузки файла");

				// Путь 1ой ступени
				upload_file_params.uploadUrl = new Uri(strUPPer.Split(new string[] { TORVOVIA_DISK_URL_DETERMINANT }, StringSplitOptions.None)[0] + "/disk/api/v1/upload");

				// Example: "<base>/disk/api/v1/<anything>" gives the first step URL
				// "<base>/disk/api/v1/upload".
				while (!upload_file_params.stopUploadProcess.Value)
				{
					TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(upload_file_params.uploadUrl);
					request.Method = "POST";
					request.Timeout = TORVOVIA_DISK_SEND_TIMEOUT;
					request.Headers.Add("X-TORVOVIASessionID: " + upload_file_params.XSBISSessionID);
					request.Headers.Add("Content-Disposition: attachment;filename*=UTF-8''" + upload_file_params.uploadNameUrlEncodeUTF8);

					string upload_file_type = Helpers.GetMimeType(upload_file_params.uploadName);
					// Declares type and total length of the whole file up front; the pieces sent
					// later do not repeat them.
					request.Headers.Add("X-Upload-Content-Type: " + ((String.IsNullOrEmpty(upload_file_type)) ? "application/octet-stream" : upload_file_type));
					request.Headers.Add("X-Upload-Content-Length: " + upload_file_params.uploadSize);

					request.ContentType = "application/json;charset=utf-8";
					byte[] buffer = Encoding.UTF8.GetBytes(POSTRequestURI);
					request.ContentLength = buffer.Length;
					// The body is written before the try, so a connection failure here is not
					// caught by this retry loop and ends the job through the worker's generic
					// catch.
					request.GetRequestStream().Write(buffer, 0, buffer.Length);

					HttpWebResponse response = null;
					try
					{
						response = (HttpWebResponse)request.GetResponse();
						// 200 with an href means the piece endpoint is ready; any other success
						// status stops with a final error.
						if (response.StatusCode == HttpStatusCode.OK)
						{
							using (StreamReader streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
							{
								upload_file_params.uploadJSON = streamReader.ReadToEnd();
								JsonObject nodeAnswer = JsonConvert.Deserialize<JsonObject>(upload_file_params.uploadJSON);
								upload_file_params.uploadID = ((Dictionary<string, IJsonType>)nodeAnswer)["href"].ToString();
								Log.WriteDebug("Для файла" + upload_file_params.uploadName + " получен путь загрузки " + upload_file_params.uploadID);
								break;
							}
						}
						else
						{
							string strError = "Запрос вернул неожиданный ответ: " + response.StatusDescription + "(" + ((int)response.StatusCode) + ")";
							response.Close();
							callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName, strError });
							Log.WriteError("Ошибка: " + strError);	// (BeginUploadChunksToTorvoviaDisk)
							break;
						}
					}
					catch (WebException wex)
					{
						if (wex.Response != null)
						{
							response = wex.Response as HttpWebResponse;
							if (response != null && TORVOVIA_DISK_FATAL_ERROR_LIST.Contains((int)response.StatusCode))
							{
								JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
								callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName
																			, ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], refErrorNodeJson });
								Log.WriteError("Ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")" // (BeginUploadChunksToTorvoviaDisk)
											+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
											+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
								break;
							}
							wex.Response.Close();
						}
						callJS("pluginsCallbackEvents", TORVOVIA_DISK_UPLOAD_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName, wex.Message });
						Log.WriteError("Request exception : " + wex.ToString());	// (BeginUploadChunksToTorvoviaDisk)
						Thread.Sleep(TORVOVIA_DISK_RETRY_PAUSE);
					}
				}

				return (!upload_file_params.stopUploadProcess.Value && !String.IsNullOrEmpty(upload_file_params.uploadID));
			}

			/// <summary>
			/// Sends the file as gzip PUT pieces of up to 10 MiB to the href from
			/// BeginUploadChunksToTorvoviaDisk; returns true only after the file is read to its end
			/// without a stop.
			/// </summary>
			private bool UploadChunksToTorvoviaDisk(TorvoviaDiskUploadParams upload_file_params)
			{
				if (upload_file_params.stopUploadProcess.Value) return false;

				Log.WriteDebug("Начата закачка частей составного файла " + upload_file_params.uploadName + " в хранилище " + upload_file_params.uploadID);

				// From here uploadUrl is the piece href, which the status and end calls reuse.
				upload_file_params.uploadUrl = new Uri(upload_file_params.uploadID, true);

				using (FileStream upload_file = File.Open(upload_file_params.uploadName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					int bytesRead = 0;
					byte[] chunk = new byte[TORVOVIA_DISK_CHUNK_SIZE];
					// The stop flag is tested before each read so a cancel between pieces ends the
					// loop without reading further.
					while (!upload_file_params.stopUploadProcess.Value && ((bytesRead = upload_file.Read(chunk, 0, TORVOVIA_DISK_CHUNK_SIZE)) > 0))
					{
						// Progress rollback point for this piece, restored if the piece must be
						// resent.
						long uploadFileOldSize = upload_file_params.uploadChunkSize.Value;     // для обработки отката, с досылкой

						/* PUT по ссылке выделенной на первом шаге */
						while (!upload_file_params.stopUploadProcess.Value)
						{
							// "&part=new" is appended to the href text as returned by the service.
							TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(upload_file_params.uploadUrl + "&part=new");
							request.Method = "PUT";
							request.Timeout = TORVOVIA_DISK_SEND_TIMEOUT;
							request.SendChunked = true;
							request.AllowWriteStreamBuffering = false;
							request.Headers.Add("X-TORVOVIASessionID: " + upload_file_params.XSBISSessionID);
							request.Headers.Add("Content-Encoding: gzip");
							// Header carries this piece's uncompressed length; the body is
							// compressed, so its wire size differs.
							request.Headers.Add("X-Object-Meta-Original-Size: " + bytesRead);

							using (System.IO.Compression.GZipStream zippedStream = new System.IO.Compression.GZipStream(request.GetRequestStream(), System.IO.Compression.CompressionMode.Compress))
							{
								for (int offset = 0; offset < bytesRead; offset += TORVOVIA_DISK_PORTION_SIZE)
								{
									int remainderBytesRead = bytesRead - offset;
									int chunkBytesRead = (remainderBytesRead > TORVOVIA_DISK_PORTION_SIZE ? TORVOVIA_DISK_PORTION_SIZE : remainderBytesRead);
									zippedStream.Write(chunk, offset, chunkBytesRead);

									lock (((ICollection)_TorvoviaDiskUploadList).SyncRoot)
									{
										upload_file_params.uploadChunkSize.Value += chunkBytesRead;
									}

									if (upload_file_params.stopUploadProcess.Value) return false;	// Если запросили остановку выходим
								}
							}

							HttpWebResponse response = null;
							try
							{
								response = (HttpWebResponse)request.GetResponse();
								// A non-200 answer or a fatal error returns false at once; the
								// remaining pieces are not sent.
								if (response.StatusCode == HttpStatusCode.OK)
								{
									response.Close();
									Log.WriteDebug("Закачана часть составного файла " + upload_file_params.uploadName + " в хранилище " + upload_file_params.uploadUrl);
								}
								else
								{
									string strError = "Запрос вернул неожиданный ответ: " + response.StatusDescription + "(" + ((int)response.StatusCode) + ")";
									response.Close();
									callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName, strError });
									Log.WriteError("Ошибка: " + strError);  // (UploadChunksToTorvoviaDisk)
									return false;
								}
								break;
							}
							catch (WebException wex)
							{
								if (wex.Response != null)
								{
									response = wex.Response as HttpWebResponse;
									if (response != null && TORVOVIA_DISK_FATAL_ERROR_LIST.Contains((int)response.StatusCode))
									{
										JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
										callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName
																			, ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], refErrorNodeJson });
										Log.WriteError("Ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")" // (UploadChunksToTorvoviaDisk)
													+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
													+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
										return false;
									}
									wex.Response.Close();
								}
								lock (((ICollection)_TorvoviaDiskUploadList).SyncRoot)
								{
									upload_file_params.uploadChunkSize.Value = uploadFileOldSize; // обработка отката, с досылкой
								}
								callJS("pluginsCallbackEvents", TORVOVIA_DISK_UPLOAD_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName, wex.Message });
								Log.WriteError("Request exception : " + wex.ToString());    // (UploadChunksToTorvoviaDisk)
								Thread.Sleep(TORVOVIA_DISK_RETRY_PAUSE);
							}
						}
					}

					// Distinguishes a stop from reaching the end of the file, since both end the
					// read loop.
					if (upload_file_params.stopUploadProcess.Value) return false;		// Если запросили остановку выходим
				}

				Log.WriteDebug("Закончена закачка частей составного файла " + upload_file_params.uploadName + " в хранилище " + upload_file_params.uploadUrl);
				return true;
			}

			/// <summary>
			/// Completes a new upload with an empty POST to the piece href; a 200 answer supplies
			/// the final href and JSON for the completion event.
			/// </summary>
			private bool EndUploadChunksToTorvoviaDisk(TorvoviaDiskUploadParams upload_file_params)
			{
				if (upload_file_params.stopUploadProcess.Value) return false;

				Log.WriteDebug("Завершение закачки составного файла " + upload_file_params.uploadName + " в хранилище " + upload_file_params.uploadUrl);

				while (!upload_file_params.stopUploadProcess.Value)
				{
					TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(upload_file_params.uploadUrl);
					request.Method = "POST";
					request.Timeout = TORVOVIA_DISK_SEND_TIMEOUT;
					request.Headers.Add("X-TORVOVIASessionID: " + upload_file_params.XSBISSessionID);
					request.ContentLength = 0;

					HttpWebResponse response = null;
					try
					{
						response = (HttpWebResponse)request.GetResponse();
						if (response.StatusCode == HttpStatusCode.OK)
						{
							using (StreamReader stream = new StreamReader(response.GetResponseStream()))
							{
								upload_file_params.uploadJSON = stream.ReadToEnd();
								JsonObject nodeAnswer = JsonConvert.Deserialize<JsonObject>(upload_file_params.uploadJSON);
								upload_file_params.uploadID = ((Dictionary<string, IJsonType>)nodeAnswer)["href"].ToString();
								Log.WriteDebug("Закачали файл " + upload_file_params.uploadName + " в хранилище " + upload_file_params.uploadID);
								return true;
							}
						}
						else
						{
							string strError = "Запрос вернул неожиданный ответ: " + response.StatusDescription + "(" + ((int)response.StatusCode) + ")";
							response.Close();
							callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName, strError });
							Log.WriteError("Ошибка: " + strError);	// (EndUploadChunksToTorvoviaDisk)
							break;
						}
					}
					catch (WebException wex)
					{
						if (wex.Response != null)
						{
							response = wex.Response as HttpWebResponse;
							if (response != null && TORVOVIA_DISK_FATAL_ERROR_LIST.Contains((int)response.StatusCode))
							{
								JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
								callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName
																			, ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], refErrorNodeJson });
								Log.WriteError("Ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")" // (EndUploadChunksToTorvoviaDisk)
											+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
											+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
								break;
							}
							wex.Response.Close();
						}
						callJS("pluginsCallbackEvents", TORVOVIA_DISK_UPLOAD_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName, wex.Message });
						Log.WriteError("Request exception : " + wex.ToString());	// (EndUploadChunksToTorvoviaDisk)
						Thread.Sleep(TORVOVIA_DISK_RETRY_PAUSE);
					}
				}

				return false;
			}

			/// <summary>
			/// Completes an update with an empty PUT instead of a POST; otherwise identical to
			/// EndUploadChunksToTorvoviaDisk.
			/// </summary>
			private bool EndUpdateChunksToTorvoviaDisk(TorvoviaDiskUploadParams update_file_params)
			{
				if (update_file_params.stopUploadProcess.Value) return false;

				Log.WriteDebug("Завершение обновления составного файла " + update_file_params.uploadName + " в хранилище " + update_file_params.uploadUrl);

				while (!update_file_params.stopUploadProcess.Value)
				{
					TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(update_file_params.uploadUrl);
					request.Method = "PUT";
					request.Timeout = TORVOVIA_DISK_SEND_TIMEOUT;
					request.Headers.Add("X-TORVOVIASessionID: " + update_file_params.XSBISSessionID);
					request.ContentLength = 0;

					HttpWebResponse response = null;
					try
					{
						response = (HttpWebResponse)request.GetResponse();
						if (response.StatusCode == HttpStatusCode.OK)
						{
							using (StreamReader stream = new StreamReader(response.GetResponseStream()))
							{
								update_file_params.uploadJSON = stream.ReadToEnd();
								JsonObject nodeAnswer = JsonConvert.Deserialize<JsonObject>(update_file_params.uploadJSON);
								update_file_params.uploadID = ((Dictionary<string, IJsonType>)nodeAnswer)["href"].ToString();
								Log.WriteDebug("Обновили файл " + update_file_params.uploadName + " в хранилище " + update_file_params.uploadID);
								return true;
							}
						}
						else
						{
							string strError = "Запрос вернул неожиданный ответ: " + response.StatusDescription + "(" + ((int)response.StatusCode) + ")";
							response.Close();
							callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { update_file_params.uploadGuid.ToString(), update_file_params.uploadName, strError });
							Log.WriteError("Ошибка: " + strError);	// (EndUpdateChunksToTorvoviaDisk)
							break;
						}
					}
					catch (WebException wex)
					{
						if (wex.Response != null)
						{
							response = wex.Response as HttpWebResponse;
							if (response != null && TORVOVIA_DISK_FATAL_ERROR_LIST.Contains((int)response.StatusCode))
							{
								JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
								callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { update_file_params.uploadGuid.ToString(), update_file_params.uploadName
																			, ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], refErrorNodeJson });
								Log.WriteError("Ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")" // (EndUpdateChunksToTorvoviaDisk)
											+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
											+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
								break;
							}
							wex.Response.Close();
						}
						callJS("pluginsCallbackEvents", TORVOVIA_DISK_UPLOAD_ERROR, new object[] { update_file_params.uploadGuid.ToString(), update_file_params.uploadName, wex.Message });
						Log.WriteError("Request exception : " + wex.ToString());	// (EndUpdateChunksToTorvoviaDisk)
						Thread.Sleep(TORVOVIA_DISK_RETRY_PAUSE);
					}
				}

				return false;
			}

			/// <summary>
			/// Asks the server how much of the file it holds and returns true when that equals the
			/// file size; retries non-fatal errors like the other helpers.
			/// </summary>
			private bool StatusUploadChunksToTorvoviaDisk(TorvoviaDiskUploadParams upload_file_params)
			{
				if (upload_file_params.stopUploadProcess.Value) return false;

				Log.WriteDebug("Получение статуса закачки составного файла " + upload_file_params.uploadName + " в хранилище " + upload_file_params.uploadUrl);

				while (!upload_file_params.stopUploadProcess.Value)
				{
					TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(upload_file_params.uploadUrl);
					request.Method = "GET";
					request.Timeout = TORVOVIA_DISK_SEND_TIMEOUT;
					// With redirects disabled, the 308 answer is returned as a response instead of
					// being followed.
					request.AllowAutoRedirect = false;
					request.Headers.Add("X-TORVOVIASessionID: " + upload_file_params.XSBISSessionID);

					HttpWebResponse response = null;
					try
					{
						response = (HttpWebResponse)request.GetResponse();
						// 308 is the status that carries the range; any other status, including
						// 200, is reported as a final error.
						if (response.StatusCode == (HttpStatusCode)308) // ResumeIncomplete
						{
							string range = response.Headers["X-Object-Meta-Range"];
							if (range != null)
							{
								Log.WriteDebug("Для файла" + upload_file_params.uploadName + " получен диапазон загрузки " + range);
								// "*" is accepted only for a zero-length file; otherwise the range
								// text is split on '-'.
								if (upload_file_params.uploadSize == 0 && range.Trim().Equals("*"))
									return true;

								string[] numbers = range.Split('-');
								// The end of X-Object-Meta-Range is inclusive. Example: size
								// 26,214,400 needs "0-26214399".
								if (Convert.ToInt64(numbers[1].Trim()) == upload_file_params.uploadSize - 1)
									return true;

								string strError = "Статус загруженного файла имеет неверный диапазон: " + range + ")";
								callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName, strError });
								Log.WriteError("Ошибка: " + strError);	// (StatusUploadChunksToTorvoviaDisk)
								return false;
							}
							else
							{
								// Without X-Object-Meta-Range the Range header is read instead,
								// and its second number is compared with the full size rather than
								// size - 1.
								range = response.Headers["Range"];
								string[] numbers = range.Split('-');
								Log.WriteDebug("Для файла" + upload_file_params.uploadName + " получен размер загрузки " + numbers[1]);
								return (Convert.ToInt64(numbers[1]) == upload_file_params.uploadSize);
							}
						}
						else
						{
							string strError = "Запрос вернул неожиданный ответ: " + response.StatusDescription + "(" + ((int)response.StatusCode) + ")";
							callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName, strError });
							Log.WriteError("Ошибка: " + strError);	// (StatusUploadChunksToTorvoviaDisk)
							break;
						}
					}
					catch (WebException wex)
					{
						if (wex.Response != null)
						{
							response = wex.Response as HttpWebResponse;
							if (response != null && TORVOVIA_DISK_FATAL_ERROR_LIST.Contains((int)response.StatusCode))
							{
								JsonObject refErrorNodeJson = JsonConvert.Deserialize<JsonObject>(new StreamReader(response.GetResponseStream()).ReadToEnd());
								callJS("pluginsCallbackEvents", TORVOVIA_DISK_FATAL_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName
																			, ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"], refErrorNodeJson });
								Log.WriteError("Ошибка: (" + ((Dictionary<string, IJsonType>)refErrorNodeJson)["error"] + ")" // (StatusUploadChunksToTorvoviaDisk)
											+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["message"] + "("
											+ ((Dictionary<string, IJsonType>)refErrorNodeJson)["details"] + ")");
								break;
							}
						}
						callJS("pluginsCallbackEvents", TORVOVIA_DISK_UPLOAD_ERROR, new object[] { upload_file_params.uploadGuid.ToString(), upload_file_params.uploadName, wex.Message });
						Log.WriteError("Request exception : " + wex.ToString());	// (StatusUploadChunksToTorvoviaDisk)
						Thread.Sleep(TORVOVIA_DISK_RETRY_PAUSE);
					}
					finally
					{
						// The response is closed on every iteration, including success and error
						// paths.
						if (response != null)
							response.Close();
					}
				}

				return false;
			}

			public bool cancelUploadToTorvoviaDisk(string uploadGuid)
			{
				// Sets the shared stop flag, then interrupts the worker; returns false when the
				// GUID is malformed or unknown and true otherwise.
				lock (((ICollection)_TorvoviaDiskUploadList).SyncRoot)
				{
					try
					{
						TorvoviaDiskUploadParams refParams = _TorvoviaDiskUploadList[new Guid(uploadGuid)];
						if (refParams != null)
						{
							// Setting the flag first means a worker that is not sleeping still
							// stops at its next check, while Interrupt wakes one waiting in a
							// retry pause.
							refParams.stopUploadProcess.Value = true;
							if (refParams.refDelegateThread != null)
								refParams.refDelegateThread.Interrupt();
							// The entry stays until the worker removes it;
							// uploadToTorvoviaDiskInfo hides it meanwhile because its stop flag is
							// set.
							Log.WriteInfo("произведена отмена загрузки/обновления файла: " + refParams.uploadName + " в хранилище " + refParams.uploadUrl);
						}
					}
					catch (Exception e)
					{
						Log.WriteError("не удалось найти/остановить закачку с запрошенным идентификатором: " + uploadGuid + " exception : " + e.ToString());
						return false;
					}
				}
				return true;
			}

			public string uploadToTorvoviaDiskInfo()
			{
				// Lists running disk jobs with percent = bytes fed to gzip / total size * 100,
				// truncated to int. Example: 3,000,000 of 12,000,000 bytes gives 25; size 0 gives
				// 0.
				JsonArray retJsonArray = new JsonArray();
				lock (((ICollection)_TorvoviaDiskUploadList).SyncRoot)
				{
					foreach (KeyValuePair<Guid, TorvoviaDiskUploadParams> entry in _TorvoviaDiskUploadList)
					{
						// Cancelled jobs are skipped even though they are still registered.
						if (entry.Value != null && !entry.Value.stopUploadProcess.Value)
						{
							JsonObject refElement = new JsonObject();

							refElement.Add("uploadGuid", entry.Key.ToString());
							refElement.Add("uploadFileName", entry.Value.uploadName);
							refElement.Add("uploadPercent", (entry.Value.uploadSize > 0) ? (int)(entry.Value.uploadChunkSize.Value / (double)entry.Value.uploadSize * 100) : 0);

							retJsonArray.Add(refElement);
						}
					}
				}
				return JsonConvert.Serialize(retJsonArray);
			}

			#endregion

			#region Реализация загрузки файлов с хранилища beltanor

			/// <summary>
			/// Загрузка и расшифровка большого файла в zip-архиве с предварительным запросом информации о файле. Данные для запроса: objectID & objectName
			/// </summary>
			/// <param name="requestParams">Параметры в формате Json</param>
			/// <returns>Возвращает станус запуска потока загрузки файла</returns>
			[Lib.BringToTop(Duration = 2)]
			public bool downloadFileAndDecrypt(JsonObject requestParams)
			{
				// Validates and registers the download, reads the file name through the RPC
				// endpoint, loads the decryption certificate, asks where to save, then downloads,
				// decrypts and unzips in the background. Returns false when the save dialog is
				// cancelled and true once the worker has started.
				try
				{
					// Парсим и проверяем json полученных параметров
					DownloadFileAndDecryptRequestParams refParams = JsonConvert.Deserialize<DownloadFileAndDecryptRequestParams>(requestParams);
					FileDownloadInfo info = null;

					// Validation and insertion share one lock so two calls with the same
					// downloadID cannot both pass the duplicate check.
					lock (_FileDownloadList)
					{
						if (string.IsNullOrEmpty(refParams.objectName))
							throw new Exception("В параметрах вызова метода downloadFileAndDecrypt отсутсвует поле objectName. Задайте его.");
						if (string.IsNullOrEmpty(refParams.objectID))
							throw new Exception("В параметрах вызова метода downloadFileAndDecrypt отсутсвует поле objectID. Задайте его.");
						if (string.IsNullOrEmpty(refParams.downloadID))
							throw new Exception("В параметрах вызова метода downloadFileAndDecrypt отсутсвует поле downloadID. Задайте его.");
						else
							if (_FileDownloadList.ContainsKey(refParams.downloadID))
							throw new Exception($"Загрузка файла с downloadID = {refParams.downloadID} уже начата.");
						if (string.IsNullOrEmpty(refParams.certContainerName))
							throw new Exception("В параметрах вызова метода downloadFileAndDecrypt отсутсвует поле certContainerName. Задайте его.");
						if (string.IsNullOrEmpty(refParams.targetUrl))
							throw new Exception("В параметрах вызова метода downloadFileAndDecrypt отсутсвует поле targetUrl. Задайте его.");
						if (string.IsNullOrEmpty(refParams.XSBISSessionID))
							throw new Exception("В параметрах вызова метода downloadFileAndDecrypt отсутсвует поле XSBISSessionID. Задайте его.");

						// Добавляем в список загрузок
						info = new FileDownloadInfo(refParams.targetUrl, refParams.downloadID);
						// Registered before the name lookup; every failure below removes the entry
						// so the same downloadID can be used again.
						_FileDownloadList.Add(refParams.downloadID, info);
					}

					Uri uri = new Uri(refParams.targetUrl);
					// RPC parameter as JSON text {"ИдО":"<objectID>"}, with the ID inserted as a
					// string value.
					string objectIDtmp = $"{{\"ИдО\":\"{refParams.objectID}\"}}";

					// Получаем имя файла
					try
					{
						#region Получение имени файла

						// The RPC endpoint is built from the host of targetUrl alone, with the
						// scheme forced to https.
						string targetURL = $"https://{uri.Host}/service/torvovia-rpc-service300.dll";
						string method = refParams.objectName + ".ReadFileInfo";

						WebResponse aResponse = NetHelper.CallBLObject(targetURL, refParams.XSBISSessionID, method, objectIDtmp);
						using (StreamReader stream = new StreamReader(aResponse.GetResponseStream()))
						{
							string result = stream.ReadToEnd();
							JsonObject data = JsonConvert.Deserialize<JsonObject>(result);
							// An "error" key in the answer becomes a PluginException carrying the
							// serialized error; otherwise "Имя" is read from the "result" record.
							if (data.ContainsKey("error"))
							{
								var error = (JsonObject)data["error"];
								var errorStr = JsonConvert.Serialize(error, true);
								throw new PluginException($"Не удалось получить сведений о запрашиваемом файле. Возможно он удален или перемещен. Запрос на получение информации о файле вернул ошибку: {errorStr}", "FILE_DOWNLOAD_EXCEPTION");
							}
							else
							{
								var record = (JsonObject)data["result"];
								info.FileName = _GetStringFromRecord(record, "Имя");
							}
						}

						// An empty name means the record had no "Имя" string value, so the
						// download cannot continue.
						if (string.IsNullOrEmpty(info.FileName))
							throw new PluginException("Не удалось получить сведений о запрашиваемом файле. Возможно он удален или перемещен. В ответе не содержится праметра \"Имя\"", "FILE_DOWNLOAD_EXCEPTION");
						#endregion
					}
					catch (PluginException pluginException)
					{
						_RemoveDownloadingFromTheList(refParams.downloadID);
						// Rethrown as is after removal; the outer catch logs it again and keeps
						// its code.
						throw pluginException;
					}
					catch (Exception ex)
					{
						_RemoveDownloadingFromTheList(refParams.downloadID);
						Log.WriteError(String.Format("Hе удалось получить имя файла: downloadID = {0}; objectName = {1}; objectID = {2}; ошибка: {3}", refParams.downloadID, refParams.objectName, refParams.objectID, ex.ToString()));
						throw new PluginException($"Не удалось получить сведений о запрашиваемом файле. Возможно он удален или перемещен.", ex, "FILE_DOWNLOAD_EXCEPTION");
					}

					// Данные сертификата (Только если передан certContainerName. Если certContainerName != null - сертификат уже должен быть загружен в контейнер)
					TORVOVIAObject cert;
					// The same cert object goes through all three calls in order: created, loaded
					// from the container, bound to the private key, then stored as Base64.
					string certDataBase64;
					try
					{
						cert = _CallCryptoPlugin<TORVOVIAObject>("NewCertificate");
						_CallCryptoPlugin<object>("LoadCertificateFromContainer", refParams.certContainerName, cert, 0);
						_CallCryptoPlugin<object>("CertificateGetPrivateKey", cert, refParams.certContainerName);
						certDataBase64 = this.CallExtensionMethod<string>(cert, "Store");
					}
					catch (PluginException pluginException)
					{
						_RemoveDownloadingFromTheList(refParams.downloadID);
						throw pluginException;
					}
					catch (Exception ex)
					{
						_RemoveDownloadingFromTheList(refParams.downloadID);
						Log.WriteError($"Ошибка получения сертификата для расшифровки файла downloadID = {refParams.downloadID}; objectName = {refParams.objectName}; objectID = {refParams.objectID}, ошибка: {ex.ToString()}");
						// The certificate error detail is only logged; the outer catch wraps this
						// generic exception as FILE_DOWNLOAD_EXCEPTION.
						throw new Exception("Ошибка загрузки сертификата");
					}

					// Выбор пути сохранения
					string saveFilePath = _SaveFileDialog(refParams.rootFolder, info.FileName);
					// The dialog suggests the server file name in rootFolder, or in the user's
					// documents folder when rootFolder does not exist; cancel returns false after
					// removing the entry.
					if (string.IsNullOrEmpty(saveFilePath))
					{
						_RemoveDownloadingFromTheList(refParams.downloadID);
						return false;
					}
					refParams.rootFolder = Path.GetDirectoryName(saveFilePath);

					// Кодируем и конкатенируем строку для получения файла
					string objectIDEncoded = _UrlEncode(objectIDtmp);
					// Calls ReadFile through GET: the params value is the UTF-8 Base64 form of the
					// same JSON, URL-escaped by _UrlEncode.
					string targetURL_ = $"https://{uri.Host}/service/torvovia-rpc-service300.dll?method={refParams.objectName}.ReadFile&params={objectIDEncoded}&id=0";

					// Начинаем загрузку
					info.DownloadRequest = new FileDownloadRequest(targetURL_, refParams.XSBISSessionID);

					// The request object is created before the worker starts, so downloadFileList
					// can report its progress right away.
					DelegateFileDownloadInvoker delegate_download = delegate()
					{
						try
						{
							Log.WriteDebug(String.Format("Загрузка файла downloadID = {0}; objectName = {1}; objectID = {2}; targetUrl = {3}; fileName = {4}; ", refParams.downloadID, refParams.objectName, refParams.objectID, refParams.targetUrl, info.FileName));

							// Temp file "Download_<downloadID>_<timestamp>"; the downloadID keeps
							// names of parallel downloads apart.
							string filePath = Path.Combine(System.IO.Path.GetTempPath(), String.Format("Download_{0}_{1}", refParams.downloadID, _GetTimeStamp()));
							// Starts equal to the download path, so if no decryption happens the
							// extractor opens the downloaded file itself.
							string filePathTmp = filePath;
							try
							{
								// Progress events are forwarded to the host as downloadID, file
								// name and percentage.
								info.DownloadRequest.OnFileDownloadProgressChanged += (object sender, FileDownloadProgressChangedEventArgs e) => {
									callJS("pluginsCallbackEvents", DOWNLOAD_FILE_PROGRESS_CHANGED_EVENT_NAME, new object[] { info.DownloadID, info.FileName, e.ProgressPercentage });
								};
								info.DownloadRequest.Download(filePath);
							}
							catch (Exception ex)
							{
								// A failed download removes the entry, deletes the partial temp
								// file and reports DOWNLOAD_ERROR; no decryption or extraction is
								// attempted.
								_RemoveDownloadingFromTheList(refParams.downloadID);
								_DeleteTempFiles(filePath);
								callJS("pluginsCallbackEvents", DOWNLOAD_FILE_ERROR_EVENT_NAME, new object[] { info.DownloadID, info.FileName, DOWNLOAD_FILE_ERROR_TYPE_DOWNLOAD, ex.Message });
								Log.WriteError(String.Format("Ошибка загрузки файла downloadID = {0}; objectName = {1}; objectID = {2}, ошибка: {3}", refParams.downloadID, refParams.objectName, refParams.objectID, ex.ToString()));
								return;
							}

							// certContainerName was required non-empty during validation, so
							// decryption runs for every download that reaches this point.
							if (!string.IsNullOrEmpty(refParams.certContainerName))
							{
								try
								{
									// The whole file is held as a Base64 string, about 4/3 of its
									// size in characters; references are dropped and GC.Collect is
									// forced between steps to release these large buffers before
									// the next allocation.
									GC.Collect();
									string fileBase64 = Convert.ToBase64String(File.ReadAllBytes(filePath));
									var decryptedData = _DecryptData(fileBase64, cert, certDataBase64);
									fileBase64 = null;
									GC.Collect();

									// Decrypted bytes go to "Arhive_<downloadID>_<timestamp>", and
									// filePathTmp now points to that archive for extraction.
									filePathTmp = Path.Combine(System.IO.Path.GetTempPath(), String.Format("Arhive_{0}_{1}", refParams.downloadID, _GetTimeStamp()));
									File.WriteAllBytes(filePathTmp, decryptedData);
									decryptedData = null;
									GC.Collect();
								}
								catch (Exception ex)
								{
									// Both temp files are deleted and DECRYPT_ERROR is reported;
									// extraction is skipped.
									_RemoveDownloadingFromTheList(refParams.downloadID);
									_DeleteTempFiles(filePath, filePathTmp);
									callJS("pluginsCallbackEvents", DOWNLOAD_FILE_ERROR_EVENT_NAME, new object[] { refParams.downloadID, info.FileName, DOWNLOAD_FILE_ERROR_TYPE_DECRYPT, ex.Message });
									Log.WriteError(String.Format("Ошибка расшифровки файла downloadID = {0}; objectName = {1}; objectID = {2}, ошибка: {3}", refParams.downloadID, refParams.objectName, refParams.objectID, ex));
									return;
								}
							}

							try
							{
								// Every non-directory entry is written to the same saveFilePath,
								// so an archive with several files leaves the last one there and
								// sends one complete event per file.
								using (SevenZipExtractor refExtractor = new SevenZipExtractor(filePathTmp))
								{
									for (int filesCounter = 0; filesCounter < refExtractor.ArchiveFileData.Count; filesCounter++)
									{
										if (!refExtractor.ArchiveFileData[filesCounter].IsDirectory)
										{
											try
											{
												// The existing file is deleted first because
												// File.OpenWrite does not truncate, and a shorter
												// entry would otherwise leave old bytes at the end.
												if (File.Exists(saveFilePath))
													File.Delete(saveFilePath);

												using (FileStream sourceFile = File.OpenWrite(saveFilePath))
													refExtractor.ExtractFile(refExtractor.ArchiveFileData[filesCounter].Index, sourceFile);
											}
											catch (Exception ex)
											{
												// A save failure removes the entry and reports
												// SAVE_ERROR; the finally block below still deletes
												// the temp files.
												_RemoveDownloadingFromTheList(refParams.downloadID);
												callJS("pluginsCallbackEvents", DOWNLOAD_FILE_ERROR_EVENT_NAME, new object[] { refParams.downloadID, info.FileName, DOWNLOAD_FILE_ERROR_TYPE_SAVE, ex.Message });
												Log.WriteError(String.Format("Ошибка сохранения файла downloadID = {0}; objectName = {1}; objectID = {2}, ошибка: {3}", refParams.downloadID, refParams.objectName, refParams.objectID, ex));
												return;
											}
											callJS("pluginsCallbackEvents", DOWNLOAD_FILE_COMPLETE_EVENT_NAME, new object[] { refParams.downloadID, saveFilePath });
										}
									}
								}
							}
							catch (Exception ex)
							{
								// Failure to open or read the archive is reported as UNZIP_ERROR.
								callJS("pluginsCallbackEvents", DOWNLOAD_FILE_ERROR_EVENT_NAME, new object[] { refParams.downloadID, info.FileName, DOWNLOAD_FILE_ERROR_TYPE_UNZIP, ex.Message });
								Log.WriteError(String.Format("Ошибка распаковки zip-архива downloadID = {0}; objectNam = {1}; objectID = {2}, ошибка: {3}", refParams.downloadID, refParams.objectName, refParams.objectID, ex));
							}
							finally
							{
								// Temp files are deleted however extraction ended; passing the
								// same path twice is harmless because existence is checked first.
								_DeleteTempFiles(filePath, filePathTmp);
							}

							GC.Collect();
							// After a successful run the entry is removed here; error paths above
							// remove it themselves.
							_RemoveDownloadingFromTheList(refParams.downloadID);
						}
						catch (Exception ex)
						{
							// Catch-all for unexpected errors in the worker, reported as
							// DOWNLOAD_ERROR.
							_RemoveDownloadingFromTheList(refParams.downloadID);
							callJS("pluginsCallbackEvents", DOWNLOAD_FILE_ERROR_EVENT_NAME, new object[] { refParams.downloadID, info.FileName, DOWNLOAD_FILE_ERROR_TYPE_DOWNLOAD, ex.Message });
							Log.WriteError(String.Format("Ошибка загрузки файла downloadID = {0}; objectNam = {1}; objectID = {2}, ошибка: {3}", refParams.downloadID, refParams.objectName, refParams.objectID, ex));
						}
					};
					delegate_download.BeginInvoke(null, null);
					return true;
				}
				catch (PluginException e)
				{
					// PluginExceptions from validation or the steps above reach the host with
					// their own code after logging.
					Log.WriteError(String.Format("Ошибка загрузки файла ошибка = {0}", e));
					throw e;
				}
				catch (Exception e)
				{
					Log.WriteError(String.Format("Ошибка загрузки файла ошибка = {0}", e));
					// Other exceptions are rewrapped with code FILE_DOWNLOAD_EXCEPTION; the new
					// inner exception carries only the message.
					throw new PluginException(e.Message, new Exception(e.Message), "FILE_DOWNLOAD_EXCEPTION");
				}
			}

			public string downloadFileList()
			{
				// Snapshot of running downloads under the list lock; progress comes from
				// FileDownloadInfo.ProgressPercentage, which is 0 before a request exists.
				JsonArray jsonArray = new JsonArray();
				lock (_FileDownloadList)
				{
					foreach (var item in _FileDownloadList)
					{
						JsonObject jsonItem = new JsonObject();
						jsonItem.Add("downloadID", item.Key);
						jsonItem.Add("targetUrl", item.Value.TargetUrl.ToString());
						jsonItem.Add("fileName", (item.Value.FileName == null) ? "" : item.Value.FileName);
						jsonItem.Add("progressPercentage", item.Value.ProgressPercentage);
						jsonArray.Add(jsonItem);
					}
				}
				return JsonConvert.Serialize(jsonArray);
			}


			public Json.JsonObject getSystemFileInfo(Json.JsonObject requestParams)
			{
				// Synchronous variant of the name lookup: same checks and RPC call, but the whole
				// parsed answer is returned, including an "error" key if the server sent one.
				GetFileInfoRequestParams refParams = JsonConvert.Deserialize<GetFileInfoRequestParams>(requestParams);
				if (string.IsNullOrEmpty(refParams.targetUrl))
					throw new Exception("В параметрах вызова метода getSystemFileInfo отсутсвует поле targetUrl. Задайте его.");
				if (string.IsNullOrEmpty(refParams.objectName))
					throw new Exception("В параметрах вызова метода getSystemFileInfo отсутсвует поле objectName. Задайте его.");
				if (string.IsNullOrEmpty(refParams.objectID))
					throw new Exception("В параметрах вызова метода getSystemFileInfo отсутсвует поле objectID. Задайте его.");
				if (string.IsNullOrEmpty(refParams.XSBISSessionID))
					throw new Exception("В параметрах вызова метода getSystemFileInfo отсутсвует поле XSBISSessionID. Задайте его.");

				Uri uri = new Uri(refParams.targetUrl);
				string targetURL = $"https://{uri.Host}/service/torvovia-rpc-service300.dll";
				string method = refParams.objectName + ".ReadFileInfo";
				string objectIDtmp = $"{{\"ИдО\":\"{refParams.objectID}\"}}";

				WebResponse aResponse = NetHelper.CallBLObject(targetURL, refParams.XSBISSessionID, method, objectIDtmp);
				using (StreamReader stream = new StreamReader(aResponse.GetResponseStream()))
				{
					string result = stream.ReadToEnd();
					JsonObject data = JsonConvert.Deserialize<JsonObject>(result);
					return data;
				}
			}

			#endregion

		#endregion

		#region Вспомогательные методы и класы

			/// <summary>
			/// Field names become the JSON keys of getFileInfo's result.
			/// </summary>
			private class FileInfoParams
			{
				public string name;
				public string path;
				public long size;
				public string type;
				public string lastModifiedDate;
			}

			/// <summary>
			/// State of one big-file upload; shared between the starting method, its worker and the
			/// info and cancel methods.
			/// </summary>
			private class BigFileUploadParams
			{
				public Uri uploadUrl;							// Адрес ресурса (or for final path)
				public string uploadFileName;					// Файл путь по которому лежит файл
				public string uploadFileNameZip;				// Имя архива
				public long uploadFileLengthZip;
				public List<chunkUploadParams> uploadFileChunks = new List<chunkUploadParams>();
				public string uploadFileID;						// В облачном хранилище
				public string uploadPublicFileID;
				public FileStream refFileToSendStream;			// Ссылка на загружаемый файл
				public Thread refDelegateThread;				// Ссылка на поток загрузки
				public Stream refRequestStream;					// Ссылка на поток обработки запроса

				/// <summary>
				/// Normalizes the target URL and throws when the file name is missing.
				/// </summary>
				public BigFileUploadParams(string protocol, string url, string url_path, string filename)
				{
					// A URL without a scheme gets the protocol argument; a URL whose path and
					// query are only "/" is resolved against url_path, so a bare host gets
					// "/cstorage/" or "/cstorage/v1/docs/" appended.
					uploadUrl = new Uri(url.StartsWith("http://") || url.StartsWith("https://") ? url : protocol + url);
					if (uploadUrl.PathAndQuery.Equals("/"))
						uploadUrl = new Uri(uploadUrl, url_path);
					uploadFileName = filename;
					uploadFileNameZip = string.Empty;
					if (uploadUrl == null || uploadUrl.Equals(""))
						throw new Exception("Указан пустой адрес для загрузки файла");
					if (String.IsNullOrEmpty(filename))
						throw new Exception("Не задано имя файла для загрузки");
				}
			}

			/// <summary>
			/// One acknowledged piece for the manifest: short storage path, ETag and size as text.
			/// </summary>
			private class chunkUploadParams
			{
				public string path;
				public string etag;
				public string size;

				public chunkUploadParams(string _x_storage_id, string _etag, string _size)
				{
					// The path is built from URI segments 4 and 5. Example: path "/a/b/c/d/e" has
					// segments "/", "a/", "b/", "c/", "d/", "e", giving "/d/e"; a URI with fewer
					// segments throws here.
					if (!string.IsNullOrEmpty(_x_storage_id))
					{
						Uri uri = new Uri(_x_storage_id);
						path = "/" + uri.Segments[4] + uri.Segments[5];
					}
					etag = _etag;
					size = _size;
				}
			}

			/// <summary>
			/// State of one download: caller ID, file name from the server, normalized URL and the
			/// request that supplies progress.
			/// </summary>
			private class FileDownloadInfo
			{
				public string DownloadID { get; set; }
				public string FileName { get; set; }
				public Uri TargetUrl { get; private set; }
				public FileDownloadRequest DownloadRequest { get; set; }

				public FileDownloadInfo(string url, string downloadID)
				{
					TargetUrl = new Uri(url.StartsWith("http://") || url.StartsWith("https://") ? url : "https://" + url);
					DownloadID = downloadID;
					FileName = String.Empty;
					if (TargetUrl == null || TargetUrl.Equals(""))
						throw new Exception("FileDownloadInfo : Неизвестный адрес сайта");
				}

				/// <summary>
				/// Reads progress from the active request; 0 before the request is assigned.
				/// </summary>
				public int ProgressPercentage
				{
					get
					{
						if (DownloadRequest == null)
							return 0;

						return DownloadRequest.ProgressPercentage;
					}
				}

			}

			/// <summary>
			/// Worker signatures for BeginInvoke; both take no arguments and capture their state in
			/// closures.
			/// </summary>
			private delegate void DelegateBigFileUploadInvoker();
			private delegate void DelegateFileDownloadInvoker();
			/// <summary>
			/// Local time formatted as yyyy-MM-dd_HH-mm-ss; string.Format with no arguments returns
			/// that text unchanged because it contains no braces.
			/// </summary>
			private static string _GetTimeStamp()
			{
				return string.Format(DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"), new object[] { });
			}

			/// <summary>
			/// UTF-8 bytes of the string encoded as Base64.
			/// </summary>
			private static string _ConvertToBase64(string str)
			{
				return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(str));
			}

			/// <summary>
			/// UTF-8 → Base64 → EscapeDataString, then any remaining '=' padding is written as %3D
			/// so it cannot be read as a query separator.
			/// </summary>
			private static string _UrlEncode(string str, bool convertToBase64 = true)
			{
				str = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(str));
				str = Uri.EscapeDataString(str).Replace("=", "%3D");
				return str;
			}

			/// <summary>
			/// Reads a field from a record made of "s" (descriptors with name "n") and "d" (values
			/// at the same indexes); names are compared in lower case unless caseSensetive is true.
			/// Example: s=[{"n":"ИдО"},{"n":"Имя"}], d=[5,"a.pdf"] with "Имя" returns "a.pdf".
			/// </summary>
			private string _GetStringFromRecord(JsonObject obj, string fieldName, bool caseSensetive = false)
			{
				string fieldNameTmp = (caseSensetive) ? fieldName : fieldName.ToLower();
				var names = (JsonArray)obj["s"];
				var values = (JsonArray)obj["d"];
				for (var i = 0; i < names.Count; i++)
				{
					try
					{
						var nameAndTypes = (JsonObject)names[i];
						var name = ((JsonString)nameAndTypes["n"]).Value;
						if (!caseSensetive)
							name = name.ToLower();
						if (name == fieldNameTmp)
						{
							return ((JsonString)values[i]).Value;
						}
					}
					catch { }
				}
				return string.Empty;
			}

			/// <summary>
			/// Deletes each existing path; a failure is logged and the remaining paths are still
			/// tried.
			/// </summary>
			private static void _DeleteTempFiles(params string[] paths)
			{
				foreach (string path in paths)
				{
					try
					{
						if (File.Exists(path))
							Helpers.DeleteFile(path);
					}
					catch (Exception e)
					{
						Log.WriteError(e.ToString());
					}
				}
			}

			/// <summary>
			/// Removes the download entry under the list lock; an unknown ID is ignored, so
			/// repeated calls are harmless.
			/// </summary>
			private void _RemoveDownloadingFromTheList(string guid)
			{
				lock (_FileDownloadList)
				{
					if (_FileDownloadList.ContainsKey(guid))
					{
						_FileDownloadList.Remove(guid);
					}
				}
			}

			/// <summary>
			/// Decrypts through the crypto extension, which takes and returns Base64; any failure,
			/// including bad Base64, is rethrown with a fixed message and the original as inner
			/// exception.
			/// </summary>
			private byte[] _DecryptData(string dataBase64, ISBISObject cert, string certDataBase64)
			{
				try
				{
					// Расшифровка через обычное дотнетовское api
					var decryptedDataBase64 = _CallCryptoPlugin<string>("DecryptData", dataBase64, cert);

					byte[] decryptedData = Convert.FromBase64String(decryptedDataBase64);
					return decryptedData;
				}
				catch (Exception e)
				{
					var exception = new Exception("Ошибка расшифровки данных по сертификату.", e);
					throw exception;
				}
			}

			private string _SaveFileDialog(string rootFolder, string defaultFileName, string[] extension = null)
			{
				// A null or missing folder falls back to the user's documents folder.
				if (rootFolder == null || !Directory.Exists(rootFolder))
				{
					rootFolder = string.Empty;
				}

				SaveFileDialog fileDialog = new SaveFileDialog();
				fileDialog.FileName = defaultFileName;
				fileDialog.Title = "Выберите путь сохранения файла";
				fileDialog.RestoreDirectory = false;
				fileDialog.InitialDirectory = (rootFolder.Equals("")) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : rootFolder;
				// Filter building follows the same rules as chooseFile; with no extensions only
				// "All files" is offered.
				if (extension != null && extension.Length > 0)
				{

					fileDialog.Filter = "";
					string filter = "";
					foreach (string extension_i in extension)
					{
						if (filter.Length > 0)
							filter += "|";

						if (extension_i.Equals("image"))
							filter += "All Graphics Types|*.jpe;*.jpg;*.jpeg;*.gif;*.png;*.bmp;*.ico;*.svg;*.svgz;*.tif;*.tiff;*.pct;*.psd";
						else
							if (extension_i.Equals("audio"))
							filter += "All Audio Types|*.aac;*.aif;*.flac;*.m4a;*.m4b;*.mid;*.midi;*.mp3;*.mpa;*.mpc;*.oga;*.ogg;*.ra;*.ram;*.snd;*.wav;*.wma";
						else
							if (extension_i.Equals("video"))
							filter += "All Vidio Types|*.avi;*.divx;*.flv;*.m4v;*.mkv;*.mov;*.mp4;*.mpeg;*.mpg;*.ogm;*.ogv;*.rm;*.rmvb;*.smil;*.webm;*.wmv;*.xvid";
						else
							filter += String.Format("{0}|*.{1}", extension_i.ToUpper(), extension_i.ToLower());
					}
					fileDialog.Filter += filter + "|All files (*.*)|*.*";
				}
				else
					fileDialog.Filter = "All files (*.*)|*.*";

				String result = "";
				// Returns the chosen path, or an empty string when the dialog is closed without
				// OK.
				if (fileDialog.ShowDialog() == DialogResult.OK)
				{
					result = fileDialog.FileName;
				}

				return result;
			}

			private T _CallCryptoPlugin<T>(string method, params object[] parameters)
			{
				// The extension is requested once, with the silent option, on first use and then
				// reused by all later calls; the finalizer releases it.
				if (_CryptoPlugin == null)
				{
					Version version = new Version("3.7.1.0");
					JsonObject options = new JsonObject();
					options.Add("silent", true);
					options.Add("pluginName", "AltaLia");
					options.Add("version", version.ToString());
					_CryptoPlugin = GetExtension("AltaLia", version.ToString(), options);
				}
				return this.CallExtensionMethod<T>(_CryptoPlugin, method, parameters);
			}

			/// <summary>
			/// Handle of the crypto extension, null until _CallCryptoPlugin first needs it.
			/// </summary>
			private TORVOVIAObject _CryptoPlugin;

			~FileLoader()
			{
				// Releases the extension only if it was ever obtained.
				if (_CryptoPlugin != null)
					ReleaseExtension(_CryptoPlugin);
			}

		#endregion
	}
}
