/*
 * Supplies news images for an account, either as a string produced by Helpers.ImageToPng64 or as a
 * path in the shared image cache. Every entry point builds a cache key from the account domain and
 * the news ID and returns cached data when present. On a miss it downloads the image, either
 * through a remote call by GUID or by fetching a URL, and saves it to the cache. Failures are
 * logged and reported as string.Empty. Creating an instance prunes old news entries from the
 * cache.
 */
using System;
using System.Drawing.Imaging;
using Lib;
using Json;

namespace Launcher
{
    class NewsAvatars
    {
        /// <summary>
        /// Remote method name sent to NetHelper.CallBLObject when an image is requested by GUID.
        /// </summary>
        private const string _METHOD_NAME_TO_GET_NEWS_IMAGE_MINI_BY_GUID = "ИзображениеДляНовости_mini.ReadImageByGUID";
        /// <summary>
        /// Appended to the account's base URL to form the address for the by-GUID call.
        /// </summary>
        private const string _SERVICE_PATH = "/service/torvovia-rpc-service300.dll";
        /// <summary>
        /// Age limit passed, with the prefix used by _GetImageIDForNews, to DeleteOldImages.
        /// </summary>
        private const UInt16 _DAYS_TO_DELETE_NEWS_IMAGE = 10;

        /// <summary>
        /// Cleanup runs on every construction, not once per process.
        /// </summary>
        internal NewsAvatars()
        {
            Program.ImageCacheManager.DeleteOldImages("news_", _DAYS_TO_DELETE_NEWS_IMAGE);
        }

        /// <summary>
        /// Looks in the cache first and converts any cached bytes. On a miss it downloads by GUID
        /// and saves. Missing account keys, failed casts and other exceptions end in the catch and
        /// return string.Empty.
        /// </summary>
        public string GetBase64StringImageByGUID(JsonObject account, Int32 newsID, string newsGUID)
        {
            byte[] rawImage = null;
            string strBase64Image = null;
            try
            {
                // The key depends only on domain and news ID, so newsGUID has no effect on which
                // cached image is returned for that ID.
                string imageID = _GetImageIDForNews(((JsonString)account["Domain"]).Value, newsID.ToString());
                rawImage = Program.ImageCacheManager.GetImageBytes(imageID);
                if (rawImage != null)
                {
                    return Helpers.ImageToPng64(rawImage);
                }
                 // An empty result here means the download failed; a failed save alone does not
                 // empty it.
                 strBase64Image = _GetBase64StringByGUIDAfterDownloadAndTrySaveImage(account, imageID, newsGUID);
                 if (string.IsNullOrEmpty(strBase64Image))
                 {
                     Log.WriteError(string.Format("Аккаунту {0} Не удалось скачать файл для новости с ID = {1}", ((JsonString)account["AccountID"]).Value, newsID));
                      return string.Empty;
                 }
                 return strBase64Image;
            }
            catch (Exception exc)
            {
                Log.WriteError(string.Format("{0}", exc));
                return string.Empty;
            }
        }
        /// <summary>
        /// Path variant: a cache miss leads to download and save, and the result is empty unless
        /// the save succeeds, since there is no file to point at otherwise.
        /// </summary>
        internal string GetPathForImageByGUID(JsonObject account, Int32 newsID, string newsGUID)
        {
            try
            {
                string imageID = _GetImageIDForNews(((JsonString)account["Domain"]).Value, newsID.ToString());

                string pathImage = Program.ImageCacheManager.GetImagePath(imageID);
                if (!string.IsNullOrEmpty(pathImage))
                {
                    return pathImage;
                }
                return _GetPathByGUIDAfterDownloadAndSaveImage(account, imageID, newsGUID);
            }
            catch (Exception exc)
            {
                Log.WriteError(string.Format("{0}", exc));
                return string.Empty;
            }
        }
        /// <summary>
        /// Same flow as the GUID variant, but a miss downloads from URL; the key is the same for
        /// both, so a news item cached through one method is served by the other.
        /// </summary>
        public string GetBase64StringImageByURL(JsonObject account, Int32 newsID, string URL)
        {
            byte[] rawImage = null;
            string strBase64Image = null;
            try
            {
                string imageID = _GetImageIDForNews(((JsonString)account["Domain"]).Value, newsID.ToString());
                rawImage = Program.ImageCacheManager.GetImageBytes(imageID);
                if (rawImage != null)
                {
                    return Helpers.ImageToPng64(rawImage);
                }
                strBase64Image = _GetBase64StringByURLAfterDownloadAndTrySaveImage(account, imageID, URL);
                if (string.IsNullOrEmpty(strBase64Image))
                {
                    Log.WriteError(string.Format("Аккаунту {0} Не удалось скачать файл для новости с ID = {1}", ((JsonString)account["AccountID"]).Value, newsID));
                    return string.Empty;
                }
                return strBase64Image;
            }
            catch (Exception exc)
            {
                Log.WriteError(string.Format("{0}", exc));
                return string.Empty;
            }
        }
        /// <summary>
        /// Path variant of the URL flow; it returns string.Empty when the download or the save
        /// fails.
        /// </summary>
        internal string GetPathForImageByURL(JsonObject account, Int32 newsID, string newsURL)
        {
            try
            {
                string imageID = _GetImageIDForNews(((JsonString)account["Domain"]).Value, newsID.ToString());

                string pathImage = Program.ImageCacheManager.GetImagePath(imageID);
                if (!string.IsNullOrEmpty(pathImage))
                {
                    return pathImage;
                }
                return _GetPathByURLAfterDownloadAndSaveImage(account, imageID, newsURL);
            }
            catch (Exception exc)
            {
                Log.WriteError(string.Format("{0}", exc));
                return string.Empty;
            }
        }
        
        /// <summary>
        /// Calls the account's service with the session sid and the GUID, and returns the base64
        /// text from the response. Any failure gives string.Empty.
        /// </summary>
        private string _DownloadImageByGUID(JsonObject account, string newsGUID)
        {
            // Parsed outside the try, so a malformed AccountID goes to the caller's catch, not to
            // the handlers below.
            AccountID accountID = Lib.AccountID.Parse(((JsonString)account["AccountID"]).Value);
            try
            {
                string url = accountID.UrlToString() + _SERVICE_PATH;
                string sid = ((JsonString)account["Sid"]).Value;

                JsonObject callParams = new JsonObject();
                callParams.Add("GUID", newsGUID);
                JsonObject obj = (JsonObject)NetHelper.CallBLObject(url, sid, _METHOD_NAME_TO_GET_NEWS_IMAGE_MINI_BY_GUID, callParams);

                // The response field holds the image as base64 text; a missing field or a
                // different JSON type throws and is caught below.
                return ((JsonString)obj["Данные"]).Value;
            }
            catch (AccountUnauthorized401Exception ex)
            {
                Log.WriteError(string.Format("Не удалось получить файл. Ошибка авторизации (401) для AccountId = {0}, exception = {1}", accountID, ex));
                // Reauthorization is only started and not awaited, so this call still returns
                // empty; a later request can succeed with the refreshed session.
                Program.AccountManager.ReauthorizeAccountAsync(accountID);
                return string.Empty;
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the converted image even when saving to the cache fails, so the caller still
        /// gets an image; only an empty download ends with string.Empty.
        /// </summary>
        private string _GetBase64StringByGUIDAfterDownloadAndTrySaveImage(JsonObject account, string imageID, string newsGUID)
        {
            byte[] rawImage = null;
            string strBase64Image = _DownloadImageByGUID(account, newsGUID);
            if (string.IsNullOrEmpty(strBase64Image))
            {
                return string.Empty;
            }
            // FromBase64String throws FormatException on malformed text, which reaches the public
            // caller's catch and yields string.Empty.
            rawImage = System.Convert.FromBase64String(strBase64Image);
            strBase64Image = Helpers.ImageToPng64(rawImage);
            if (!Program.ImageCacheManager.SaveImageBytesToDisk(rawImage, imageID))
            {
                Log.WriteDebug("Не удалось сохранить файл на диск. Изображение будет возвращено без сохранения на диск");
            }
            return strBase64Image;
        }
        /// <summary>
        /// Unlike the base64 variant, a failed save returns string.Empty here, because the result
        /// is the cached file's path.
        /// </summary>
        private string _GetPathByGUIDAfterDownloadAndSaveImage(JsonObject account, string imageID, string newsGUID)
        {
            byte[] rawImage = null;
            string strBase64Image = _DownloadImageByGUID(account, newsGUID);
            if (string.IsNullOrEmpty(strBase64Image))
            {
                return string.Empty;
            }
            rawImage = System.Convert.FromBase64String(strBase64Image);
            if (!Program.ImageCacheManager.SaveImageBytesToDisk(rawImage, imageID))
            {
                return string.Empty;
            }
            return Program.ImageCacheManager.GetImagePath(imageID);
        }



        /// <summary>
        /// Resolves the URL in three ways: protocol-relative, root-relative on the account's host
        /// with the session cookie, or any other value used as given.
        /// </summary>
        private byte[] _DownloadImageByURL(JsonObject account, string newsURL)
        {
            try
            {
                Lib.AccountID accountID = Lib.AccountID.Parse(((JsonString)account["AccountID"]).Value);
                using (Lib.Nets.TorvoviaWebClient webClient = new Lib.Nets.TorvoviaWebClient())
                {
                    string url = newsURL;
                    // для урлов без указания протокола вида //host/...
                    if (newsURL.StartsWith("//"))
                    {
                        url = "http:" + newsURL;
                    }
                    else if(newsURL.StartsWith("/"))
                    {
                        // A path such as "/files/a.png" is joined to the account's base URL, and
                        // the sid cookie authenticates the request against that host.
                        url = accountID.UrlToString() + newsURL;
                        webClient.Headers.Add("Cookie", "sid=" + ((JsonString)account["Sid"]).Value);
                    }
                    // A full URL not starting with a slash is downloaded as given, without the
                    // cookie.
                    return webClient.DownloadData(url);
                }
            }
            catch (Exception exc)
            {
                Log.WriteError(exc.ToString());
            }
            // Null is the failure signal both callers check for.
            return null;
        }

        private string _GetBase64StringByURLAfterDownloadAndTrySaveImage(JsonObject account, string imageID, string newsURL)
        {
            byte[] rawImage = _DownloadImageByURL(account, newsURL);
            if (rawImage == null){
                return string.Empty;
            }
            string strBase64Image = Helpers.ImageToPng64(rawImage);
            if (!Program.ImageCacheManager.SaveImageBytesToDisk(rawImage, imageID))
            {
                Log.WriteDebug("Не удалось сохранить файл на диск. Изображение будет возвращено без сохранения на диск");
            }
            return strBase64Image;
        }
        private string _GetPathByURLAfterDownloadAndSaveImage(JsonObject account, string imageID, string newsURL)
        {
            byte[] rawImage = _DownloadImageByURL(account, newsURL);
            if (rawImage == null) 
            {
                return string.Empty;
            }
            if (!Program.ImageCacheManager.SaveImageBytesToDisk(rawImage, imageID))
            {
                return string.Empty;
            }
            return Program.ImageCacheManager.GetImagePath(imageID);

        }
        
        /// <summary>
        /// Null or empty becomes empty, so the key still forms, as "news__42" for news ID 42.
        /// </summary>
        private string _CleanUpDomainName(string domain)
        {
            if (string.IsNullOrEmpty(domain))
            {
                return string.Empty;
            }
            return domain.Replace(".", "_");
        }

        /// <summary>
        /// Domain "a.b.example" and news ID "42" give "news_a_b_example_42"; the "news_" prefix
        /// matches the one the constructor prunes.
        /// </summary>
        private string _GetImageIDForNews(string domainName, string newsID)
        {
            return "news_" + _CleanUpDomainName(domainName) + "_" + newsID;
        }
    }
}
