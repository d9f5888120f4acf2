using System;
using System.Text;
using System.Text.RegularExpressions;
using Lib;
using Lib.Net;
using System.Net;
using System.IO;
using Json;

namespace Plugin
{
    /// <summary>
    /// Base for platform-specific clients. It keeps session cookies and a per-connection request
    /// counter, and most operations are left for subclasses.
    /// </summary>
    public class Web1CBase : ISBISPlugin, IExtSystems
    {
        #region Параметры соединения 1С

        protected int headers_pragma;

        /// <summary>
        /// время жизни соединения в минутах
        /// </summary>
        public double LifetimeInMin = 60;

        //значения по-умолчанию
        /// <summary>
        /// локаль 1с
        /// </summary>
        public string locale;
        /// <summary>
        /// конфигурация 1с
        /// </summary>
        public string confver;
        /// <summary>
        /// версия платформы 1с
        /// </summary>
        public string sysver;
        /// <summary>
        /// url запрос соединения к 1с
        /// </summary>
        public string url = "";
        /// <summary>
        /// для синхронизации потоков при выполнении запроса по заданному url
        /// </summary>
        private object lockRequest1C = new object();
        /// <summary>
        /// дата последнего запроса по заданному url. запрос означает любой запрос - списка документов, печати документов, список пользователей и т.д.
        /// </summary>
        protected DateTime LastRequestDate = DateTime.UtcNow;
        /// <summary>
        /// Cookie соединения с 1С
        /// </summary>
        public CookieContainer cookie = new CookieContainer();
        /// <summary>
        /// параметры типа ini текущей конфигурации 1с
        /// </summary>
        public Ini ini = new Ini();

        public Web1CBase()
        {
            // Incremented before each send, so the first request carries sync=2.
            this.headers_pragma = 1;
        }
        #endregion

        #region Request
        /// <summary>
        /// запрос к 1с. строка запроса формируется: URL+"?"+key+"="+value+"&"+key2+"="+value2+...
        /// </summary>
        /// <param name="requestPost">метод запроса - пост или гет</param>
        /// <param name="requestUrl">запрос к 1с</param>
        /// <param name="requestParams">параметры запросы - выглядит так: URL+"?"+key+"="+value+"&"+key2+"="+value2+...</param>
        /// <param name="requestDataString">тело запроса</param>
        /// <returns>ответ 1с: в виде json</returns>
        public JsonObject Request1CJson(bool requestPost, string requestUrl, JsonObject requestParams, string requestDataString = null)
        {
            string response = this.Request1C(requestPost, requestUrl, requestParams, requestDataString);
            try
            {
                // Must run before deserializing: it escapes raw control characters, removes a BOM
                // and quotes bare undefined tokens.
                response = this.escapeResponse(response);
                if (response == "")
                {
                    return new JsonObject();
                }

                // Only the "response" member is returned; a missing member or one that is not an
                // object throws and is wrapped.
                return (JsonObject)(((JsonObject)Json.JsonConvert.Deserialize<object>(response))["response"]);
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Request1CJson(convert to json) {0} -> {1}.", requestUrl, e.Message));
            }
        }
        public string Request1C(bool requestPost, string requestUrl, JsonObject requestParams = null, string requestDataString = null)
        {
            try
            {
                string receiveRespone = "";
                string requestArgs = "";
                if (requestParams != null)
                {
                    requestArgs = "?";
                    foreach (string i in requestParams.Keys)
                    {
                        // Length 1 means only "?" is present, so no separator is needed before the
                        // first pair.
                        if (requestArgs.Length != 1)
                        {
                            requestArgs += "&";
                        }
                        // Keys and values are inserted without URL encoding.
                        requestArgs += String.Format("{0}={1}", i, ((IJsonType)requestParams[i]).ToString());
                    }
                }

                TorvoviaHttpRequest Http = (TorvoviaHttpRequest)TorvoviaHttpRequest.Create(requestUrl + requestArgs);
                Http.AllowAutoRedirect = true;
                if (requestPost)
                {
                    Http.Method = "POST";
                }
                else
                {
                    Http.Method = "GET";
                }
                Http.ContentType = "application/json; charset=utf-8";
                Http.Accept = "application/json";
                Http.CookieContainer = this.cookie;
                // Stays 0 for GET and for an empty body; it is reset to the byte count, not the
                // character count, once there is a body.
                Http.ContentLength = 0;
                byte[] requestData = null;
                if (requestDataString != null)
                {
                    // Turns the quoted "undefined" string back into a bare token before the body
                    // is sent.
                    requestDataString = requestDataString.Replace("\"undefined\"", "undefined");
                    if (String.IsNullOrEmpty(requestDataString) == false)
                    {
                        requestData = Encoding.UTF8.GetBytes(requestDataString);
                        Http.ContentLength = requestData.Length;
                    }
                }
                //лок нужен, чтобы подставлять в http хедер уникальный id, иначе если два одновременных запроса, то они оба получат одну сессию, иначе выкинут ошибку в 1с, типа сессия занята
                lock (lockRequest1C)
                {
                    // Increment, header and send happen under one lock, so each request gets a
                    // distinct sync number on this connection.
                    this.headers_pragma++;
                    Http.Headers.Add("Pragma", String.Format("sync={0}", headers_pragma));
                    if (requestData != null)
                    {
                        using (Stream stream = Http.GetRequestStream())
                        {
                            stream.Write(requestData, 0, requestData.Length);
                        }
                    }
                    using (HttpWebResponse response = Http.GetResponse() as HttpWebResponse)
                    {
                        // Keeps cookies from every response so later requests reuse the same
                        // server session.
                        this.cookie.Add(response.Cookies);
                        using (StreamReader readStream = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        {
                            receiveRespone = readStream.ReadToEnd();
                        }
                    }

                }

                return receiveRespone;
            }
            catch (WebException e)
            {
                //если код отличен от 200
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    //типа ошибка в 1с, считываем, анализируем
                    using (StreamReader readStream = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                    {

                        String response = this.escapeResponse(readStream.ReadToEnd());
                        JsonObject exception = (JsonObject)Json.JsonConvert.Deserialize<object>(response);
                        exception = (JsonObject)exception["exception"];
                        String descr = ((IJsonType)exception["descr"]).ToString();
                        if (exception.ContainsKey("inner"))
                        {
                            exception = (JsonObject)exception["inner"];
                        }
                        // Without an inner exception, the outer descr is added twice.
                        descr = descr + "\n" + ((IJsonType)exception["descr"]).ToString();
                        throw new Exception(String.Format("Request1CJson({0}): {1}.", requestUrl, descr));
                    }
                }
                throw new Exception(String.Format("Request1CJson({0}): {1}.", requestUrl, e.Message));
            }
            catch (Exception e)
            {
                throw new Exception(String.Format("Request1CJson({0}): {1}.", requestUrl, e.Message));
            }
        }
        public string escapeResponse(String response)
        {
            byte[] preambule = new byte[] { 0xEF, 0xBB, 0xBF };
            // The BOM is matched as the decoded U+FEFF character, not as raw bytes.
            response = response.Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n").Replace(UTF8Encoding.UTF8.GetString(preambule), "");
            // Wraps any undefined not preceded by a quote, case-insensitive, as "Undefined".
            // Example: {"a":undefined} becomes {"a":"Undefined"}. The match can also hit the word
            // inside string text.
            response = new Regex(@"([^""])undefined", RegexOptions.Compiled | RegexOptions.IgnoreCase).Replace(response, @"$1""Undefined""");
            return response;
        }
        public String base64strToString(String base64)
        {

            Byte[] bytes = Convert.FromBase64String(base64);
            return UTF8Encoding.UTF8.GetString(bytes);
        }
        public String stringToBase64str(String str)
        {
            Byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
            return Convert.ToBase64String(bytes);
        }
        #endregion
        /// <summary>
        /// устанавливаем параметры соединения, определяем версию платформы 1с, системы и конфигурации
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public virtual JsonObject setConnectionInfo(JsonObject param)
        {
            try
            {
                if (param.ContainsKey("url"))
                {
                    //установка url
                    if (this.url == "" || this.url == null || (this.url != ((IJsonType)param["url"]).ToString() && ((IJsonType)param["url"]).ToString() != ""))
                    {
                        this.url = (String)((JsonString)param["url"]).Value;
                    }
                }

                if (param.ContainsKey("ini"))
                {
                    ini.load((JsonObject)param["ini"]);
                }

                //делаем запрос к 1с, чтобы узнать системный locale и систему
                if (this.sysver == null)
                {
                    this.getPlatformInfo();
                }

                JsonObject retval = new JsonObject();
                // An empty sysver means the version marker was not found on the start page.
                retval.Add("sysver", this.sysver == null ? "" : this.sysver);
                return retval;
            }
            catch (Exception e)
            {
                // Arguments are in reverse order: {1} is the url, {0} is the message.
                throw new PluginException(String.Format("set_connection_info({1}): {0}.", e.Message, this.url), "");
            }
        }
        public void getPlatformInfo()
        {
            // A GET to the base url with no parameters returns the start page HTML that is parsed
            // below.
            string body = this.Request1C(false, this.url, null, null);

            //выцепляем locale УХ!, такой длинный префикс, но нету другого способа, что костыль, что плагин хорош...
            this.locale = this.parseParamInResponse(body, "var lang = \"");

            //выцепляем sysver - 8.х.х.хххх
            this.sysver = this.parseParamInResponse(body, "var url = platform + \"mainform.html?sysver=");

        }
        /// <summary>
        /// Returns the text between key and the next double quote, or null if either is missing.
        /// Example: with key "lang = \"" and the text lang = "ru", the result is ru.
        /// </summary>
        public String parseParamInResponse(String response, String key)
        {
            int beginIndex = response.IndexOf(key);
            if (beginIndex < 0)
            {
                return null;
            }
            // responseSubstring is not used afterwards.
            String responseSubstring = response.Substring(beginIndex);
            beginIndex = beginIndex + key.Length;
            int endIndex = response.IndexOf("\"", beginIndex);
            if (endIndex < 0)
            {
                return null;
            }

            return response.Substring(beginIndex, endIndex - beginIndex);
        }
        #region asterisk ini parser methods
        /// <summary>
        /// таким образом мы получаем значение параметра из конфигурации 1с, думая, что ini именно у этой конфигурации - из ini, уже определенного при установке связи к 1с
        /// </summary>
        /// <param name="iniName"></param>
        /// <param name="parent"></param>
        /// <param name="paramName"></param>
        /// <returns></returns>
        public virtual IJsonType getParam(string iniName, string parent, string paramName)
        {
            return new JsonObject();
        }
        public virtual IJsonType addParam(IJsonType param)
        {
            return new JsonObject();
        }
        public virtual IJsonType delParam(string iniName, string parent, string paramName)
        {
            return new JsonObject();
        }
        #endregion
        public bool itsTimeToDispose()
        {
            // Idle time is measured from LastRequestDate, which is set once at construction in
            // this class, so the limit runs from creation unless a subclass updates it.
            return (DateTime.UtcNow - LastRequestDate).TotalMinutes > LifetimeInMin;
        }

        #region virtual functions
        public virtual String[] getUserList()
        {
            throw new NotImplementedException();
        }
        public virtual JsonObject setSystemInfo()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// залогиниться
        /// </summary>
        /// <param name="login"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public virtual JsonObject login(String login, String password)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// разлогиниться
        /// </summary>
        public virtual void logout()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// получить список документов
        /// </summary>
        /// <param name="nameIni"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        public virtual IJsonType getListDocument(String nameIni, JsonObject filter)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// получить документ из списка документов, полученного из предыдущей функции
        /// </summary>
        /// <param name="nameIni"></param>
        /// <param name="jsonRecordFromListDocuments"></param>
        /// <returns></returns>
        public virtual IJsonType getDocument(String nameIni, JsonObject jsonRecordFromListDocuments)
        {
            throw new NotImplementedException();
        }

        #endregion
        public void Dispose()
        {
            this.logout();
        }
    }
}
