/*
 * Forwards an HTTP request described by a JSON string to a host on a fixed allow list and returns
 * the response as a JSON string. sendRequest reads the URL, method, headers, cookies and a base64
 * body from the input. It checks the host with _IsAllowedDomain before sending and again on the
 * final response URI. It then packs the status, cookies, headers, base64 body and error text into
 * a reply that uses the same keys as the input. _ReadAllBytes drains the response stream.
 */
using System;
using System.IO;
using System.Net;
using Json;
using Lib.Net;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace Plugin
{
    public class CrossRequest : ISBISPlugin
    {
        public CrossRequest(JsonObject Params)
        {

        }

        static string[] _AllowedDomains = new string[] { "fsrar.ru", "alcolicenziat.ru", "nalog.ru", "gosuslugi.ru",
            "dev-oper-app4", "test-oper-app4", "fix-oper-app4", "update-oper-app", "dev-update-oper" };

        public string sendRequest(string json_object, bool allowAutoRedirect = true)
        {
            // If a key holds something other than a JsonString, the `as` cast yields null and the
            // following .Value throws NullReferenceException.
            var requestObj = Json.JsonConvert.Deserialize<JsonObject>(json_object);
            string url = (requestObj["URL"] as JsonString).Value;
            
            // The host is checked before any connection is made.
            if (!_IsAllowedDomain(url))
            {
                throw new PluginException("В запросе указано запрещенное доменное имя", "CROSS_REQUEST_HOST_DENIED");
            }
            
            TorvoviaHttpRequest request = TorvoviaHttpRequest.Create(url);

            request.Method = (requestObj["Метод"] as JsonString).Value;

            // Lines split on CRLF, and empty lines are dropped.
            string[] headers = (requestObj["Заголовки"] as JsonString).Value.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string header in headers)
            {
                // The match is case-sensitive, and the value keeps everything after the first
                // colon, so "Content-Type: text/xml" gives " text/xml" with its leading space.
                if (header.StartsWith("Content-Type"))
                    request.ContentType = header.Substring(header.IndexOf(':') + 1);
                else
                    request.Headers.Add(header);
            }

            var cookie = (requestObj["Cookie"] as JsonString).Value;

            string[] splitCookie = cookie.Split(';');
            request.CookieContainer = new CookieContainer(splitCookie.Length);
            for (int i = 0; i < splitCookie.Length; i++)
            {
                // Splitting with a limit of 2 keeps '=' inside values, so "b=x=y" becomes name b
                // and value "x=y". Pieces with no '=' are skipped, and every cookie is scoped to
                // path "/" on the request host.
                var splitValue = splitCookie[i].Split(new char[] { '=' }, 2);
                if (splitValue.Length >= 2)
                    request.CookieContainer.Add(new Cookie(splitValue[0].Trim(), splitValue[1].Trim(), "/", request.RequestUri.Host));
            }

            request.UserAgent = "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";

            request.AllowAutoRedirect = allowAutoRedirect;

            // Only POST sends a body, and ContentLength is set before the request stream is
            // opened.
            if (request.Method.ToUpper().Equals("POST"))
            {
                byte[] data = Convert.FromBase64String((requestObj["Данные"] as JsonString).Value);
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(data, 0, data.Length);
            }

            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                // An error that still carries a response, such as a 404, is handled like a normal
                // reply below.
                response = (HttpWebResponse)ex.Response;
                // With no response, ConnectFailure is reported as 502. Any other failure reports
                // the numeric WebExceptionStatus value as the status.
                if (response == null)
                    return Json.JsonConvert.Serialize(new JsonObject
                    {
                        { "Статус", (int)(ex.Status == WebExceptionStatus.ConnectFailure ? (WebExceptionStatus)HttpStatusCode.BadGateway : ex.Status) },
                        { "Cookie", "" },
                        { "Заголовки", "" },
                        { "Данные", "" },
                        { "Ошибка", ex.Message }
                    }, false);               
            }

            // A redirect can end on another host, so the final URI is checked again, and the
            // response is closed before throwing.
            if (response.ResponseUri == null || !_IsAllowedDomain(response.ResponseUri.AbsoluteUri))
            {
                response.Close();
                throw new PluginException("В запросе указано запрещенное доменное имя", "CROSS_REQUEST_HOST_DENIED");
            }

            var responseObj = new JsonObject();
            responseObj.Add("Статус", (int)response.StatusCode);

            var cookieStr = string.Empty;
            foreach (Cookie webCookie in response.Cookies)
            {
                // Cookies come out as "name=value;" pairs.
                cookieStr += string.Format("{0}={1};", webCookie.Name, webCookie.Value);
            }

            var headersStr = string.Empty;
            for (int i = 0; i < response.Headers.Count; i++)
            {
                // Each header becomes "Name:Value" with no space. If no cookies were parsed, the
                // raw value of the first header whose name contains "cookie", such as Set-Cookie,
                // is used instead.
                headersStr += string.Format("{0}:{1}\r\n", response.Headers.Keys[i], response.Headers[i]);
                
                if(string.IsNullOrEmpty(cookieStr) && response.Headers.Keys[i].ToLower().Contains("cookie"))
                    cookieStr = response.Headers[i];
            }

            responseObj.Add("Cookie", cookieStr);
            responseObj.Add("Заголовки", headersStr);

            using (Stream stream = response.GetResponseStream())
            {
                var data = _ReadAllBytes(stream);
                responseObj.Add("Данные", Convert.ToBase64String(data));
            }

            // The error text is empty only for 200, so even 201 or 3xx replies carry their status
            // description.
            responseObj.Add("Ошибка", response.StatusCode == HttpStatusCode.OK ? "" : response.StatusDescription);
            response.Close();

            return Json.JsonConvert.Serialize(responseObj, false);
        }

        /// <summary>
        /// Copies the stream in 2048-byte chunks until Read returns 0.
        /// </summary>
        private byte[] _ReadAllBytes(Stream stream)
        {               
            using (var memStream = new MemoryStream())
            {
                using (var writer = new StreamWriter(memStream))
                {
                    byte[] buffer = new byte[2048];
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        memStream.Write(buffer, 0, read);
                    }
                }

                return memStream.ToArray();
            }
        }

        static bool _IsAllowedDomain(string url)
        {
            Uri uri;
            // Relative or malformed URLs are rejected.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return false;

            // Lowercasing and removing a trailing dot let "NALOG.RU." match "nalog.ru".
            string requestHost = uri.Host.ToLower().TrimEnd('.');
            
            foreach (string host in _AllowedDomains) {
	            if (requestHost == host || requestHost.EndsWith("." + host)) return true;
			}
			return false;
        }
    }
}
