/*
 * Turns an account's icon link into either a cached file path or a string made by
 * Helpers.ImageToPng64, downloading and caching the image when it is missing. Each link maps to an
 * MD5 hex ID, which is looked up in Program.ImageCacheManager first. Only on a miss does
 * _DownloadIcon fetch the image, adding the account's sid cookie when the URL is on the account's
 * own server. The constructor removes cached images older than a fixed number of days. The public
 * methods log failures and return an empty string instead of throwing.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Security.Cryptography;
using System.IO;
using Lib;
using Json;
using Lib.Nets;

namespace Launcher
{
	internal class IconManager
	{
		/// <summary>
		/// Age limit in days, used once when an IconManager is constructed.
		/// </summary>
		private const ushort _DAYS_TO_DELETE_ANY_IMAGE = 20;

		public IconManager()
		{
			Program.ImageCacheManager.DeleteOldImages("", _DAYS_TO_DELETE_ANY_IMAGE);
		}

		/// <summary>
		/// An empty link returns an empty string at once. A cache hit returns the stored path.
		/// Otherwise the icon is downloaded, and the result is empty if the download or the disk
		/// save fails. Any exception is logged and also yields an empty string.
		/// </summary>
		public string GetPathForIconByLink(AccountID accountID, string iconLink)
		{
			try
			{
				if (string.IsNullOrEmpty(iconLink))
					return string.Empty;

				string imageID = _GetIconIDForUser(accountID.ToString(), iconLink);
				string path = Program.ImageCacheManager.GetImagePath(imageID);

				if (!string.IsNullOrEmpty(path))
					return path;

				return _GetPathAfterDownloadAndTrySaveIcon(accountID, iconLink, imageID);
			}
			catch (Exception ex)
			{
				Log.WriteError(string.Format("Ошибка: {0}", ex));
			}
				
			return string.Empty;
		}

		/// <summary>
		/// Uses the same lookup as GetPathForIconByLink, but a cache hit reads the bytes instead of
		/// a path.
		/// </summary>
		public string GetBase64StringIconByLink(AccountID accountID, string iconLink)
		{
			try
			{
				if (string.IsNullOrEmpty(iconLink))
					return string.Empty;

				string imageID = _GetIconIDForUser(accountID.ToString(), iconLink);
				byte[] imageBytes = Program.ImageCacheManager.GetImageBytes(imageID);

				if (imageBytes != null)
					return Helpers.ImageToPng64(imageBytes);
	
				return _GetBase64StringAfterDownloadAndTrySaveIcon(accountID, iconLink, imageID);
			}
			catch (Exception ex)
			{
				Log.WriteError(string.Format("Ошибка: {0}", ex));
			}

			return string.Empty;
		}

		/// <summary>
		/// Returns null on any failure instead of throwing. A 401 also starts reauthorizing the
		/// account, so a later call may succeed, but this call still returns null.
		/// </summary>
		private byte[] _DownloadIcon(AccountID accountID, string iconLink)
		{
			try
			{
				var account = Program.AccountManager.GetAccount(accountID);
				if (account == null)
					throw new Exception(string.Format("Аккаунт связанный с уведомлением, где AccountID = \"{0}\" не найден. Возможно аккаунт был удален.", accountID));

				byte[] cachedData = null;
				string 	sid = ((JsonString)account["Sid"]).Value;

				using (var client = new TorvoviaWebClient())
				{
					string accountUrl = accountID.UrlToString();
					string url;
					// A relative link is appended to the account's base URL with a slash:
					// "img/a.png" becomes accountUrl + "/img/a.png".
					if (new Uri(iconLink, UriKind.RelativeOrAbsolute).IsAbsoluteUri)
						url = iconLink.ToString();
					else
						url = accountUrl + "/" + iconLink.ToString();

					// The session cookie goes only to a URL with the same scheme, host and port as
					// the account URL, so absolute links to other hosts are fetched without it.
					if (!string.IsNullOrEmpty(sid) && _IsSameServer(url, accountUrl))
						client.Headers.Add("Cookie", "sid=" + sid);

					cachedData = client.DownloadData(url);
				}

				return cachedData;
			}
			catch (AccountUnauthorized401Exception ex)
			{
				Log.WriteError(string.Format("Ошибка авторизации (401) при загрузке иконки по ссылке {0} для AccountId = {1}: {2}", iconLink.ToString(), accountID.ToString(), ex.ToString()));
				Program.AccountManager.ReauthorizeAccountAsync(accountID);
			}
			catch (Exception ex)
			{
				Log.WriteError(string.Format("Не удалось загрузить иконку по ссылке {0} для AccountId = {1}: {2}", iconLink.ToString(), accountID.ToString(), ex.ToString()));
			}

			return null;
		}
		private static bool _IsSameServer(string url, string accountUrl)
		{
			Uri target, account;
			if (!Uri.TryCreate(url, UriKind.Absolute, out target) || !Uri.TryCreate(accountUrl, UriKind.Absolute, out account))
				return false;

			return Uri.Compare(target, account, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) == 0;
		}
		/// <summary>
		/// A failed disk save is only logged, because the downloaded bytes can still be converted
		/// and returned.
		/// </summary>
		private string _GetBase64StringAfterDownloadAndTrySaveIcon(AccountID accountID, string iconLink, string imageID)
		{
			var imageBytes = _DownloadIcon(accountID, iconLink);
			if (imageBytes == null) return string.Empty;

			if (!Program.ImageCacheManager.SaveImageBytesToDisk(imageBytes, imageID))
			{
				Log.WriteError(string.Format("Не удалось сохранить иконку на диск ({0}). Иконка base64 будет возвращена без сохранения на диск", imageID));
			}
			
			return Helpers.ImageToPng64(imageBytes);
		}
		/// <summary>
		/// Unlike the base64 variant, a failed save returns an empty string, since no cached file
		/// would exist at the path. On success the path is read back from the cache by imageID.
		/// </summary>
		private string _GetPathAfterDownloadAndTrySaveIcon(AccountID accountID, string iconLink, string imageID)
		{
			var imageBytes = _DownloadIcon(accountID, iconLink);
			if (imageBytes == null) return string.Empty;

			if (!Program.ImageCacheManager.SaveImageBytesToDisk(imageBytes, imageID))
			{
				Log.WriteError(string.Format("Не удалось сохранить иконку на диск ({0}). Путь не будет возвращён", imageID));
				return string.Empty;
			}

			return Program.ImageCacheManager.GetImagePath(imageID);
		}

		private string _GetMD5FromString(string text)
		{
			Byte[] hash = null;

			// step 1, calculate MD5 hash from input
			using (MD5 md5 = MD5.Create())
			{
				hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
			}

			// step 2, convert byte array to hex string
			StringBuilder sb = new StringBuilder();
			// Each byte becomes two lowercase hex digits, so 0x0A is written as "0a" and leading
			// zeros are kept.
			for (int i = 0; i < hash.Length; i++)
			{
				sb.Append(hash[i].ToString("x2"));
			}

			return sb.ToString();
		}
		private string _GetIconIDForUser(string accountID, string iconLink)
		{
			// For absolute links the ID depends only on the link, so the same icon is shared between
			// accounts; relative links also include the account, since each resolves against its own server.
			// For example, the MD5 of the key is written as 32 lowercase hex characters.
			string key = new Uri(iconLink, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? iconLink : accountID + "/" + iconLink;
			return string.Format("{0}", _GetMD5FromString(key));
		}
	}
}
