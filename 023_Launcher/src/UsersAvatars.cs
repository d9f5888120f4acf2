/*
 * Supplies user and face photos for an account, either as a file path in the shared image cache or
 * as a PNG image encoded in base64. Each lookup method first builds a cache name from the
 * account's Domain, an id and a size, and returns the cached copy when one exists. Otherwise it
 * calls a remote method on the account's service, decodes the base64 reply and stores the bytes
 * under that name. There are two parallel sets of overloads: one keyed by a Guid and a requested
 * size, the other by an integer face id and a mini/full flag. Public lookups log any failure and
 * return an empty string instead of throwing.
 */
using System;

using Json;

using Lib;

namespace Launcher
{
    class UsersAvatars
    {
        #region Константы

        /// <summary>
        /// Remote method called by the Guid overload of _DownloadImage.
        /// </summary>
        private const string _METHOD_NAME_TO_GET_IMAGE_3_7_3 = "Персона.ФотоПерсоны";

        /// <summary>
        /// Remote methods called by the integer overload of _DownloadImage; isNeedMiniFoto picks
        /// the mini one or the full one.
        /// </summary>
        private const string _METHOD_NAME_TO_GET_IMAGE_3_7_2_AND_3_7_3_miniFoto = "ЧастноеЛицо.ПолучитьФото_mini";
        private const string _METHOD_NAME_TO_GET_IMAGE_3_7_2_AND_3_7_3_fullFoto = "ЧастноеЛицо.ПолучитьФото";

        /// <summary>
        /// Appended to the account's base URL to form the endpoint that every download calls.
        /// </summary>
        private const string _SERVICE_PATH = "/service/torvovia-rpc-service300.dll";

        /// <summary>
        /// Age limit handed to the cache manager when an instance is created.
        /// </summary>
        private const ushort _DAYS_TO_DELETE_ANY_IMAGE = 30;

        #endregion Константы

        #region Конструкторы и методы

        public UsersAvatars()
        {
            // Runs on every construction, passing the same "user_" prefix that
            // _GetImageNameForUser puts on every cache name.
            Program.ImageCacheManager.DeleteOldImages("user_", _DAYS_TO_DELETE_ANY_IMAGE);
        }

        #region По uuid

        //---------------------------------------------------------------------
        public string GetPathForImageByUUID(
            JsonObject account,
            Guid userID,
            int imageSize
        )
        {
            try
            {
                // For example, Domain "a.b.c" and size 64 give "user_a_b_c_<guid>_64".
                var imageName = _GetImageNameForUser(((JsonString)account["Domain"]).Value, userID.ToString(), imageSize);

                var pathFromCache = Program.ImageCacheManager.GetImagePath(imageName);
                // An empty answer from the cache means a miss. The download path returns an empty
                // string if the download or the save fails.
                return string.IsNullOrEmpty(pathFromCache) ? _GetPathAfterDownloadAndSaveImage(account, userID, imageSize, imageName) : pathFromCache;
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("{0}", ex));
                return string.Empty;
            }
        }

        //---------------------------------------------------------------------
        public string GetBase64StringImageByUUID(
            JsonObject account,
            Guid userID,
            int imageSize
        )
        {
            byte[] getContent = null;
            string strImage = string.Empty;

            try
            {
                var imageName = _GetImageNameForUser(((JsonString)account["Domain"]).Value, userID.ToString(), imageSize);

                // A cache hit is re-encoded through Helpers.ImageToPng64, so both branches return
                // the same format.
                getContent = Program.ImageCacheManager.GetImageBytes(imageName);

                if (getContent != null)
                {
                    return Helpers.ImageToPng64(getContent);
                }

                // Unlike the path variant, this one still returns the downloaded image when saving
                // it fails.
                strImage = _GetBase64StringAfterDownloadAndTrySaveImage(account, userID, imageSize, imageName);

                if (string.IsNullOrEmpty(strImage))
                {
                    // The log names the account and the person. The method returns empty rather
                    // than throwing, matching the catch below.
                    Log.WriteError(string.Format("Не удалось скачать файл с аккаунта {0} для лица: {1}", ((JsonString)account["AccountID"]).Value, userID));
                    return string.Empty;
                }

                return strImage;
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("{0}", ex));
                return string.Empty;
            }
        }

        /// <summary>
        /// Скачивает изображение лица, по парамерам и сохраняет его на диск.
        /// </summary>
        /// <param name="imageName">
        /// Идентификатор файла (имя файла без расширения).
        /// </param>
        /// <returns>
        /// Path to the image from the cache folder.
        /// </returns>
        private string _GetPathAfterDownloadAndSaveImage(
            JsonObject account,
            Guid faceID,
            int imageSize,
            string imageName
        )
        {
            string path = null;

            byte[] getContent = null;
            string image64 = _DownloadImage(account, faceID, imageSize);

            if (string.IsNullOrEmpty(image64))
            {
                return string.Empty;
            }

            // An invalid base64 reply throws FormatException here, and the public caller's catch
            // logs it and returns an empty string.
            getContent = Convert.FromBase64String(image64);

            // The path variant needs the file on disk, so a failed save returns empty.
            if (!Program.ImageCacheManager.SaveImageBytesToDisk(getContent, imageName))
            {
                return string.Empty;
            }

            // The path is read back from the cache manager rather than built here, so callers get
            // the location it resolves.
            path = Program.ImageCacheManager.GetImagePath(imageName);

            return path;
        }

        /// <summary>
        /// Скачивает изображение лица, по парамерам и пытается сохранить его на диск.
        /// </summary>
        /// <param name="imageName">
        /// Идентификатор файла (имя файла без расширения).
        /// </param>
        /// <returns>
        /// Изображение в формате PNG, закодированное в base64.
        /// </returns>
        private string _GetBase64StringAfterDownloadAndTrySaveImage(
            JsonObject account,
            Guid faceID,
            int imageSize,
            string imageName
        )
        {
            byte[] getContent = null;
            string image64 = _DownloadImage(account, faceID, imageSize);

            if (string.IsNullOrEmpty(image64))
            {
                return string.Empty;
            }

            getContent = Convert.FromBase64String(image64);

            // The image is converted before saving, but the raw downloaded bytes, not the PNG
            // form, are what go to disk.
            image64 = Helpers.ImageToPng64(getContent);

            if (!Program.ImageCacheManager.SaveImageBytesToDisk(getContent, imageName))
            {
                Log.WriteError("Не удалось сохранить файл на диск. Изображение будет возвращено без сохранения на диск");
            }

            return image64;
        }

        private string _DownloadImage(
            JsonObject account,
            Guid userID,
            int imageSize
        )
        {
            // Parsing happens outside the try, so a malformed AccountID reaches the public
            // caller's catch rather than the catches below.
            var accountId = AccountID.Parse(((JsonString)account["AccountID"]).Value);

            try
            {
                string url = accountId.UrlToString() + _SERVICE_PATH;
                string sid = ((JsonString)account["Sid"]).Value;

                var param = new JsonObject();
                // Both values are sent as strings. imageSize is the requested minimum side.
                param.Add("Персона", userID.ToString());
                param.Add("МинСторона", imageSize.ToString());

                // The reply's "Данные" field holds the image as base64, which the callers decode.
                var result = (JsonObject)NetHelper.CallBLObject(url, sid, _METHOD_NAME_TO_GET_IMAGE_3_7_3, param);

                return
                    ((JsonString)result["Данные"]).Value;
            }
            catch (AccountUnauthorized401Exception accountUnauthorized401Exception)
            {
                Log.WriteError($"Не удалось получить файл. Ошибка авторизации (401) для AccountId = {accountId}, exception = {accountUnauthorized401Exception}");
                // Reauthorization is requested and the method returns an empty string at once, so
                // this download is not retried.
                Program.AccountManager.ReauthorizeAccountAsync(accountId);

                return string.Empty;
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("Не удалось получить файл с аккаунта {0} для лица: {1}. {2} ", accountId, userID, ex));
                return string.Empty;
            }
        }

        #endregion По uuid

        //---------------------------------------------------------------------
        private string _CleanUpDomainName(
            string domain
        )
        {
            if (string.IsNullOrEmpty(domain))
            {
                return string.Empty;
            }

            // For example, "a.b.c" becomes "a_b_c". A null or empty domain gives an empty part, so
            // a name reads like "user__42_0".
            return domain.Replace(".", "_");
        }

        //---------------------------------------------------------------------
        private string _GetImageNameForUser(
            string domainName,
            string userID,
            int imageSize
        )
        {
            // Parts are joined as user_<domain>_<id>_<size>. Guid and integer ids share this
            // scheme, and the differing id formats keep their names apart.
            return "user_" + _CleanUpDomainName(domainName) + "_" + userID + "_" + imageSize.ToString();
        }

        #region По faceID

        //---------------------------------------------------------------------

        /// <summary>
        /// Возвращает путь к фото лица из кэша, при отсутствии скачивает его.
        /// </summary>
        /// <param name="isNeedMiniFoto">
        /// true  - вернет миниатюру для фото
        /// false - вернет полную версию фотографии
        /// </param>
        public string GetPathForImageByFaceID(
            JsonObject account,
            int faceID,
            bool isNeedMiniFoto = true
        )
        {
            try
            {
                // 0 marks the mini photo and -1 the full one, so the two versions of a face get
                // distinct cache names, such as "user_a_b_c_42_0" and "user_a_b_c_42_-1". These
                // sizes are only part of the name and are never sent to the service.
                int imageSize = isNeedMiniFoto ? 0 : -1;

                var imageName = _GetImageNameForUser(((JsonString)account["Domain"]).Value, faceID.ToString(), imageSize);

                var pathFromCache = Program.ImageCacheManager.GetImagePath(imageName);
                // Overload resolution picks the int/bool variant here, because faceID is an int.
                return string.IsNullOrEmpty(pathFromCache) ? _GetPathAfterDownloadAndSaveImage(account, faceID, isNeedMiniFoto, imageName) : pathFromCache;
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("{0}", ex));
                return string.Empty;
            }
        }

        //---------------------------------------------------------------------
        public string GetBase64StringImageByFaceID(
            JsonObject account,
            int faceID,
            bool isNeedMiniFoto = true
        )
        {
            byte[] getContent = null;
            string strImage = null;

            try {
                int imageSize = isNeedMiniFoto ? 0 : -1;
                var imageName = _GetImageNameForUser(((JsonString)account["Domain"]).Value, faceID.ToString(), imageSize);

                getContent = Program.ImageCacheManager.GetImageBytes(imageName);

                if (getContent != null) {
                    // A cache hit is converted the same way as in the Guid variant, so a cached
                    // and a downloaded face look alike to callers.
                    return Helpers.ImageToPng64(getContent);
                }

                strImage = _GetBase64StringAfterDownloadAndTrySaveImage(account, faceID, isNeedMiniFoto, imageName);

                if (strImage == null)
                {
                    Log.WriteError(string.Format("Не удалось скачать файл с аккаунта {0} для лица: {1}", ((JsonString)account["AccountID"]).Value, faceID));
                    return string.Empty;
                }

                return strImage;
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("{0}", ex));
                return string.Empty;
            }
        }

        /// <summary>
        /// Скачивает изображение лица, по парамерам и сохраняет его на диск.
        /// </summary>
        /// <param name="imageName">
        /// Идентификатор файла (имя файла без расширения).
        /// </param>
        /// <returns>
        /// Path to the image from the cache folder.
        /// </returns>
        private string _GetPathAfterDownloadAndSaveImage(
            JsonObject account,
            int faceID,
            bool isNeedMiniFoto,
            string imageName
        )
        {
            string path = null;

            byte[] getContent = null;
            string image64 = _DownloadImage(account, faceID, isNeedMiniFoto);

            if (string.IsNullOrEmpty(image64))
            {
                return string.Empty;
            }

            getContent = Convert.FromBase64String(image64);

            // As in the Guid variant, a failed save means no path can be given, so an empty string
            // is returned.
            if (!Program.ImageCacheManager.SaveImageBytesToDisk(getContent, imageName))
            {
                return string.Empty;
            }

            path = Program.ImageCacheManager.GetImagePath(imageName);

            return path;
        }

        /// <summary>
        /// Скачивает изображение лица, по парамерам и пытается сохранить его на диск.
        /// </summary>
        /// <param name="imageName">
        /// Идентификатор файла (имя файла без расширения).
        /// </param>
        /// <returns>
        /// Изображение в формате PNG, закодированное в base64.
        /// </returns>
        private string _GetBase64StringAfterDownloadAndTrySaveImage(
            JsonObject account,
            int faceID,
            bool isNeedMiniFoto,
            string imageName
        )
        {
            byte[] getContent = null;
            string image64 = _DownloadImage(account, faceID, isNeedMiniFoto);

            if (string.IsNullOrEmpty(image64))
            {
                return string.Empty;
            }

            getContent = Convert.FromBase64String(image64);

            image64 = Helpers.ImageToPng64(getContent);

            // A failed save is only logged here; the PNG form is still returned.
            if (!Program.ImageCacheManager.SaveImageBytesToDisk(getContent, imageName))
            {
                Log.WriteError("Не удалось сохранить файл на диск. Изображение будет возвращено без сохранения на диск");
            }

            return image64;
        }

        private string _DownloadImage(
            JsonObject account,
            int faceID,
            bool isNeedMiniFoto
        )
        {
            var accountId = AccountID.Parse(((JsonString)account["AccountID"]).Value);

            try
            {
                string url = accountId.UrlToString() + _SERVICE_PATH;
                string sid = ((JsonString)account["Sid"]).Value;

                var param = new JsonObject();
                // The face id is sent as a number, unlike the string parameters of the Guid
                // variant.
                param.Add("ИдО", faceID);
                JsonObject result;
                // The flag picks between the two remote methods; both are read through the same
                // "Данные" field.
                if (isNeedMiniFoto)
                {
                    result = (JsonObject) NetHelper.CallBLObject(url, sid, _METHOD_NAME_TO_GET_IMAGE_3_7_2_AND_3_7_3_miniFoto, param);
                }
                else
                {
                    result = (JsonObject) NetHelper.CallBLObject(url, sid, _METHOD_NAME_TO_GET_IMAGE_3_7_2_AND_3_7_3_fullFoto, param);
                }
                
                var res =
                    ((JsonString)result["Данные"]).Value;

                return res;
            }
            catch (AccountUnauthorized401Exception accountUnauthorized401Exception)
            {
                Log.WriteError($"Не удалось получить файл. Ошибка авторизации (401) для AccountId = {accountId}, exception = {accountUnauthorized401Exception}");
                // Same handling as the Guid variant: reauthorization is requested and the download
                // gives up with an empty string.
                Program.AccountManager.ReauthorizeAccountAsync(accountId);

                return string.Empty;
            }
            catch (Exception ex)
            {
                Log.WriteError(string.Format("Не удалось получить файл с аккаунта {0} для лица: {1}. {2} ", accountId, faceID, ex));
                return string.Empty;
            }
        }
        #endregion По faceID

        #endregion Конструкторы и методы
    }
}
