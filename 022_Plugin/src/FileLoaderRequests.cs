/*
 * Plain parameter classes for file selection, single-file upload, multi-file zip upload, file-info
 * lookup and download-with-decryption requests. Each class holds only public fields and no logic,
 * so any defaults or validation live wherever the fields are filled and read.
 */
using Json;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

using SevenZip;


namespace Plugin
{
    public class FileLoaderParams
    {
        public string rootFolder;

        public string[] extensions;
        public bool multiple;
    }

    public class RequestParams
    {
        public string fileName;
        public string newFileName;
        public string targetURL;
        public string method;
        public string XSBISSessionID;
        public JsonObject requestParams;
        public JsonObject fileParams;
        /// <summary>
        /// Defaults to false when never assigned.
        /// </summary>
        public bool removeAfterUpload = false;
    }

    public class UploadZipFileRequest
    {
        /// <summary>
        /// Unlike RequestParams, fileName here is a string array; every other field mirrors
        /// RequestParams one for one.
        /// </summary>
        public string[] fileName;
        public string newFileName;
        public string targetURL;
        public string method;
        public string XSBISSessionID;
        public JsonObject requestParams;
        public JsonObject fileParams;
        public bool removeAfterUpload = false;
    }

    public class GetFileInfoRequestParams
    {
	    /// <summary>
	    /// Spelled targetUrl here, not targetURL as in the upload classes.
	    /// </summary>
	    public string targetUrl;
	    public string objectName;
	    public string objectID;
	    public string XSBISSessionID;
	}
	
	/// <summary>
	/// Repeats the four GetFileInfoRequestParams fields and adds downloadID, rootFolder and
	/// certContainerName.
	/// </summary>
	public class DownloadFileAndDecryptRequestParams{		
		public string downloadID;
	    public string targetUrl;
	    public string objectName;
	    public string objectID;
	    public string XSBISSessionID;
		public string rootFolder;
		public string certContainerName;
	}
}
