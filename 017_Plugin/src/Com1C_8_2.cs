/*
 * Connects to a 1C:Enterprise 8.2 infobase over COM and carries out a few operations on it.
 * setConnectionInfo stores the connection string prefix and the COM ProgIDs. login then opens a
 * session, through the COM connector or, failing that, through the Application object, and keeps
 * the live connection in comConn. setStatusDocument, addPropertyObject, setSystemInfo and
 * NewObject all rely on comConn. registryCOM registers the newest installed comcntr.dll with
 * regsvr32, getListConfigs reads the user's infobase list, and logout clears the session and shuts
 * down the open COM objects.
 */
using Lib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
 
namespace Plugin
{
    using System.Runtime.Remoting.Messaging;
    using Json;
    using System.Diagnostics;
    using Lib;
 
    public partial class Com1C_8_2 : ISBISPlugin, IExtSystems, IDisposable
    {
        /// <summary>
        /// ProgID used to create the Application object; setConnectionInfo can replace the
        /// constructor default.
        /// </summary>
        public string comAppName;
        /// <summary>
        /// ProgID used to create the COM connector. When it equals comAppName, login skips the
        /// connector and goes straight to the Application path.
        /// </summary>
        public string comConnName;
        /// <summary>
        /// Path relative to the roaming ApplicationData folder. The leading backslash is needed
        /// because getListConfigs joins the two by plain concatenation.
        /// </summary>
        public string fileConfigName;
        public double LifetimeInMin = 60;
        /// <summary>
        /// Connection string prefix. login appends usr="...";pwd="..." straight after it, so the
        /// prefix must end with its own separator.
        /// </summary>
        public string url;
        public string userLogin;
        public string userPassword;
        public string sysVer;
        /// <summary>
        /// Set to a fresh GUID on each successful login and cleared by logout.
        /// </summary>
        public string idSession;
        /// <summary>
        /// Holds either "ComConnector" or "Application". It decides whether Connect returns a bool
        /// or a new connection object.
        /// </summary>
        public string typeConnection;
        public string confVer;
        public string confName;
        public string confFullName;
        public ComObject comApp;
        /// <summary>
        /// After login this holds either the connection returned by the connector's Connect or the
        /// same object as comApp.
        /// </summary>
        public ComObject comConn;
        public Ini ini = new Ini();
        /// <summary>
        /// Reset to the current UTC time on each successful login.
        /// </summary>
        protected DateTime LastRequestDate = DateTime.UtcNow;
        private Dictionary<string, Dictionary<string, Dictionary<string, string>>> dict = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();
 
        public DictComObject ComCash = new DictComObject();
 
        /// <summary>
        /// Params is not read. Only default ProgIDs and the infobase list path are set here, and
        /// setConnectionInfo changes them later.
        /// </summary>
        public Com1C_8_2(JsonObject Params)
        {
            comAppName = "V82.Application";
            comConnName = "V82.COMConnector";
            fileConfigName = "\\1C\\1CEStart\\ibases.v8i";
        }
 
        /// <summary>
        /// Calls the infobase's NewObject through comConn. setStatusDocument uses it to build a
        /// UUID value, so a connection must already exist.
        /// </summary>
        public ComObject NewObject(params object[] param)
        {
            return comConn.get("NewObject", param);
        }
 
        /// <summary>
        /// Same as NewObject but goes through comApp, which is set only when the Application object
        /// was created.
        /// </summary>
        public ComObject NewObjectApp(params object[] param)
        {
            return comApp.get("NewObject", param);
        }
 
        /* Класс реализует работу с 1С Предприятие 8.2.
         * COM-соединение.
         */
        public JsonObject setConnectionInfo(JsonObject param)
        {
            // Any failure here is logged together with the current url and rethrown as
            // PluginException.
            try
            {
                if (param.ContainsKey("url"))
                {
                    // url is replaced when it is empty or null, or when the new value differs and
                    // is not empty. For example, url "A" with param "" keeps "A", while a null url
                    // with param "" becomes "".
                    if (url == "" || url == null || url != param["url"].ToString() && param["url"].ToString() != "")
                    {
                        url = ((JsonString)param["url"]).Value;
                    }
 
                }
                if (param.ContainsKey("comAppName"))
                {
                    comAppName = param["comAppName"].ToString();
                }
                if (param.ContainsKey("comConnName"))
                {
                    comConnName = param["comConnName"].ToString();
                }
                if (param.ContainsKey("ini"))
                {
                    // Settings under "ini" are loaded into the existing Ini instance rather than
                    // replacing it.
                    ini.load((JsonObject)param["ini"]);
                }
 
                return new JsonObject();
            }
            catch (Exception e)
            {
                Log.WriteError(String.Format("Com1C_8_2.set_connection_info({1}): {0}.", e.Message, url));
                throw new PluginException(e.Message, "");
            }
        }
 
        /// <summary>
        /// Signs in through the Application object only, and keeps the same session fields as
        /// login. If InitApplication leaves comApp null, it returns an empty object without signing
        /// in.
        /// </summary>
        public JsonObject loginApplication(string login, string password)
        {
            InitApplication();
            if (comApp != null)
            {
                Log.WriteInfo("Попытка авторизации через Application.");
                // Application.Connect returns a bool. For example, a url of File="C:\db"; with
                // user u and password p gives File="C:\db";usr="u";pwd="p".
                bool res = comApp.invoke("Connect",
                    String.Format(@"{0}usr=""{1}"";pwd=""{2}""", url, login, password)).Value;
                if (!res)
                {
                    // comApp is cleared on failure so logout does not try to shut down an object
                    // that never connected.
                    comApp = null;
                    throw new PluginException("Соединение не установлено", "");
                }
                else
                {
                    idSession = Guid.NewGuid().ToString();
                    userLogin = login;
                    userPassword = password;
                    LastRequestDate = DateTime.UtcNow;
                }
            }
            return new JsonObject();
        }
 
        /// <summary>
        /// Does nothing when a user is already signed in. Otherwise it first creates a COM object
        /// (connector first, Application second) and then connects, retrying through
        /// loginApplication if the connector fails to connect. Every error is rethrown with a
        /// "login(): " prefix.
        /// </summary>
        public JsonObject login(string login, string password)
        {
            try
            {
                if (userLogin == null)
                {
                    // Both objects are cleared so the code below can tell which of them was
                    // created.
                    comConn = null;
                    comApp = null;
 
                    try
                    {
                        // Equal ProgIDs force an immediate fall into the catch block, so only the
                        // Application path is tried.
                        if(comConnName == comAppName)
                        {
                            throw new PluginException("","");
                        }
                        InitComConnector();
                        typeConnection = "ComConnector";
 
                        
 
 
                    }
                    catch (Exception e)
                    {
                        // The Application path is used only when no connector object was assigned.
                        // If both fail, one exception carries both messages.
                        if (comConn == null)
                        {
                            try
                            {
                                InitApplication();
                            }
                            catch (Exception e2)
                            {
                                throw new PluginException(String.Format("Ошибка получения ComConnector: {0}; Ошабка получения Application: {1}", e.Message, e2.Message), "");
                            }
 
                            if (comApp != null)
                            {
                                // Application mode reuses the one Application object as comConn,
                                // so later calls work the same in both modes.
                                comConn = comApp;
                                typeConnection = "Application";
                            }
                        }
 
                    }
 
 
                    try
                    {
                        Log.WriteInfo("Попытка авторизации через: " + typeConnection);
                        if (typeConnection == "Application")
                        {
                            bool res = comConn.invoke("Connect",
                              String.Format(@"{0}usr=""{1}"";pwd=""{2}""", url, login, password)).Value;
 
                            if (!res)
                            {
                                comConn = null;
                                throw new PluginException("Соединение не установлено", "");
                            }
                        }
 
                        else
                        {
                            // In connector mode, Connect returns the infobase connection object,
                            // which replaces the connector held in comConn.
                            comConn = comConn.invoke("Connect",
                              String.Format(@"{0}usr=""{1}"";pwd=""{2}""", url, login, password));
                        }
 
                        idSession = Guid.NewGuid().ToString();
                        userLogin = login;
                        userPassword = password;
                        LastRequestDate = DateTime.UtcNow;
                    }
                    catch (Exception e)
                    {
                        String error = e.Message;
                        // The inner exception's message is preferred when one exists, since it is
                        // more specific than the outer message.
                        if (e.InnerException != null)
                        {
                            error = e.InnerException.Message;
                        }
                        Log.WriteInfo("Ошибка аторизации по ComConnector: " + error);
                        // Only a connector failure is retried through Application. In that case
                        // loginApplication creates a new Application object and, on success,
                        // comConn points to it.
                        if (typeConnection == "ComConnector")
                        {
                            try
                            {
                                Log.WriteInfo("Попытка авторизации через: Application");
                                loginApplication(login, password);
                                comConn = comApp;
                                typeConnection = "Application";
                            }
                            catch (Exception e2)
                            {
                                String error2 = e2.Message;
                                if (e2.InnerException != null)
                                {
                                    error2 = e2.InnerException.Message;
                                }
 
                                throw new PluginException(String.Format("Ошибка подключения ComConnector: {0}.", error) + "; " +
                                         String.Format("Ошибка подключения Application: {0}.", error2), "");
                            }
                        }
                        else
                        {
                            throw new PluginException(String.Format("Ошибка подключения ComConnector: {0}.", error), "");
                        }
                    }
                }
                return new JsonObject();
            }
            catch (Exception e)
            {
                throw new PluginException(string.Format("login(): {0}.", e.Message), "");
            }
        }
 
        public String[] getUserList()
        {
            try
            {
                return null;
            }
            catch (Exception e)
            {
                throw new PluginException(String.Format("getUserList(): {0}.", e.Message), "");
            }
        }
 
        /// <summary>
        /// Each element must contain "ИдентификаторИС" in the form Type:UUID, for example "X:Y",
        /// which looks up document type X by UUID Y. All its other keys are written as additional
        /// properties of that document. The result is true only when every write succeeds; any
        /// failure throws.
        /// </summary>
        public Json.JsonBoolean setStatusDocument(Json.JsonArray arrayStatusDocument)
        {
            try
            {
                Json.JsonBoolean result = true;
                foreach (Json.JsonObject statusDoc in arrayStatusDocument)
                {
                    string idDoc = statusDoc["ИдентификаторИС"].ToString();
                    string[] idDocArray = idDoc.Split(new string[] { ":" }, StringSplitOptions.None);
 
                    // The identifier key is removed so the loop below writes only the property
                    // keys.
                    statusDoc.Remove("ИдентификаторИС");
 
                    // The document reference is built from the type name and a UUID object made
                    // through NewObject. It is not looked up by number.
                    ComObject doc = comConn.get("Документы").get(idDocArray[0]).invoke("ПолучитьСсылку",
                                 new object[] { NewObject("УникальныйИдентификатор", idDocArray[1]).Value });
 
                    foreach (string key in statusDoc.Keys)
                    {
                        addPropertyObject(key, statusDoc[key].ToString(), doc);
                    }
                }
                return result;
            }
            catch (Exception e)
            {
                throw new PluginException(String.Format("setStatusDocument(): {0}.", e.Message), "");
            }
        }
 
        /// <summary>
        /// Writes one named property value for a document into an information register. The
        /// register row is filtered by object and property, then either added or taken from what
        /// was read, and the value is set as a string and written.
        /// </summary>
        private void addPropertyObject(string key, string value, ComObject document)
        {
            try
            {
                //проверка существования регистра дополнительные сведения
                string register = "";
                // The newer register name is preferred, and the older one is checked only if the
                // newer is not found.
                if (comConn.get("Метаданные").get("РегистрыСведений").invoke("Найти", new object[] { "ДополнительныеСведения" }).Value != null)
                {
                    register = "ДополнительныеСведения";
                }
                else if (comConn.get("Метаданные").get("РегистрыСведений").invoke("Найти", new object[] { "ЗначенияСвойствОбъектов" }).Value != null)
                {
                    register = "ЗначенияСвойствОбъектов";
                }
 
                //проверка плана видов характеристик
                string characteristic = "";
                // The same order applies to the plan of characteristic types: the newer name
                // first, the older one as fallback.
                if (comConn.get("Метаданные").get("ПланыВидовХарактеристик").invoke("Найти", new object[] { "ДополнительныеРеквизитыИСведения" }).Value != null)
                {
                    characteristic = "ДополнительныеРеквизитыИСведения";
                }
                else if (comConn.get("Метаданные").get("ПланыВидовХарактеристик").invoke("Найти", new object[] { "СвойстваОбъектов" }).Value != null)
                {
                    characteristic = "СвойстваОбъектов";
                }
 
                bool flagUpdateRegistry = true;
 
                //создание регистра
                ComObject record = comConn.get("РегистрыСведений").get(register).invoke("СоздатьНаборЗаписей");
 
                ComObject recordFilter = record.get("Отбор").get("Объект");
                recordFilter.invoke("Установить", new object[] { document.Value });
 
                ComObject sectionSpr = comConn.get("ПланыВидовХарактеристик").get(characteristic);
                // The property is found by its display name, so key must match a characteristic's
                // name exactly.
                ComObject searchCharacteristic = sectionSpr.invoke("НайтиПоНаименованию", new object[] { key }).get("Ссылка");
 
                ComObject characteristicFilter = record.get("Отбор").get("Свойство");
                characteristicFilter.invoke("Установить", new object[] { searchCharacteristic.Value });
 
                // Reading with both filters set loads at most the rows for this document and
                // property.
                record.invoke("Прочитать");
 
                ComObject record1;
 
                // With no existing row, a new one is added and both dimension values are set.
                // Otherwise the first row read is updated in place.
                if (record.invoke("Количество").Value == 0)
                {
                    record1 = record.invoke("Добавить");
                    record1.set("Объект", new object[] { document.Value });
                    record1.set("Свойство", new object[] { searchCharacteristic.Value });
                }
                else
                {
                    record1 = record.invoke("Получить", new object[] { 0 });
                    if (key == "ДокументСБИС_Статус")
                    {
                        record1.get("Значение");
                    }
                }
 
                if (flagUpdateRegistry)
                {
                    try
                    {
                        // A failure while writing a value is passed on, so setStatusDocument
                        // reports it instead of true.
                        record1.set("Значение", new object[] { value });
                        record.invoke("Записать");
                    }
                    catch (Exception e)
                    {
                        string error = e.Message;
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                throw new PluginException(String.Format("addPropertyObject({1}): {0}.", e.Message,key), "");
            }
        }
 
 
        /// <summary>
        /// Returns true when registration succeeds, or a message string when no installation or
        /// regsvr32 is found or when regsvr32 fails. Unexpected exceptions become PluginException.
        /// </summary>
        public IJsonType registryCOM()
        {
            try
            {
                JsonArray folderList = new JsonArray();
                folderList.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\1cv8");
                Lib.Log.WriteInfo("1cv8" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\1cv8");
                folderList.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\1cv82");
                Lib.Log.WriteInfo("1cv82" + Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\1cv82");
 
                String filePath = "";
 
                String[] fileVer = { "0", "0", "0", "0" };
 
                foreach (JsonString pathProgramFiles in folderList)
                {
                    DirectoryInfo dir = new DirectoryInfo(pathProgramFiles.Value);
                    if (dir.Exists)
                    {
                        String[] comcntrArray = Directory.GetFiles(dir.ToString(), @"comcntr.dll", SearchOption.AllDirectories);
                        foreach (String comcntr in comcntrArray)
                        {
                            FileInfo file = new FileInfo(comcntr);
                            String v = file.Directory.Parent.Name;
                            String[] vArray = v.Split(new string[] { "." }, StringSplitOptions.None);
                            for (int i = 0; i < vArray.Length; i++)
                            {
                                int a = int.Parse(vArray.GetValue(i).ToString());
                                int b = int.Parse(fileVer.GetValue(i).ToString());
                                if (a > b)
                                {
                                    fileVer = vArray;
                                    filePath = file.FullName;
                                    break;
                                }
                                else if (a < b)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                Log.WriteInfo("Файл для регистрации: " + filePath);
                if (filePath == "")
                {
                    return (JsonString)"На вашем компьютере не найдено установленной 1С.";
                }
 
                String fRegSvr32 = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\regsvr32.exe";
                Log.WriteInfo("regsvr32: " + fRegSvr32);
 
                FileInfo ffRegSvr32 = new FileInfo(fRegSvr32);
                if (!ffRegSvr32.Exists)
                {
                    return (JsonString)"Не удалось получить данные для выполнения операции.";
                }
                // /s keeps regsvr32 silent. Output is redirected and the window hidden, so nothing
                // appears on screen while the call blocks until exit.
                ProcessStartInfo procStart = new ProcessStartInfo(fRegSvr32, "/s \"" + filePath + "\"");
                procStart.WindowStyle = ProcessWindowStyle.Hidden;
                procStart.RedirectStandardOutput = true;
                procStart.RedirectStandardError = true;
                procStart.UseShellExecute = false;
                procStart.CreateNoWindow = true;
                using (Process p = Process.Start(procStart))
                {
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                    {
                        Log.WriteError(String.Format("Регистрация компоненты завершилась неудачей. Код: {0}.", p.ExitCode.ToString()));
                        return (JsonString)"Регистрация компоненты завершилась неудачей.";
                    }
                    return (JsonBoolean)true;
                }
            }
            catch (Exception e)
            {
                Log.WriteError("Ошибка регистрации comcntr: " + e.Message);
                throw new PluginException(string.Format("registryCOM(): {0}.", e.Message), "");
            }
 
        }
 
 
        /// <summary>
        /// Reads the user's infobase list into Name/Connect pairs. An empty array is returned when
        /// the file is missing.
        /// </summary>
        public JsonObject[] getListConfigs()
        {
            try
            {
                JsonObject[] res = new JsonObject[0];
                string fileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + fileConfigName;
                FileInfo file = new FileInfo(fileName);
                if (file.Exists)
                {
                    using (StreamReader sr = new StreamReader(fileName))
                    {
                        JsonObject row = new JsonObject();
                        while (!sr.EndOfStream)
                        {
                            string line = sr.ReadLine();
                            // A line starting with "[" begins a new entry, named by the text with
                            // the brackets trimmed from both ends.
                            if (line.Length > 0 && line.Substring(0, 1) == "[")
                            {
                                row = new JsonObject();
                                row.Add("Name", line.Trim(new char[] { '[', ']' }));
                            }
                            // Substring(8) skips "Connect=". Only sections that have a Connect
                            // line are added to the result.
                            if (line.Length > 6 && line.Substring(0, 7) == "Connect")
                            {
                                row.Add("Connect", line.Substring(8));
                                Array.Resize<JsonObject>(ref res, res.Length + 1);
                                res[res.Length - 1] = row;
                            }
                        }
                    }
                }
                return res;
            }
            catch (Exception e)
            {
                throw new PluginException(String.Format("getListConfigs(): {0}.", e.Message), "");
            }
 
        }
 
        /// <summary>
        /// Requires a connection. It returns the configuration's version, name and synonym but does
        /// not store them in the confVer, confName or confFullName fields.
        /// </summary>
        public JsonObject setSystemInfo()
        {
            if (comConn == null)
                throw new Exception("Приложение не инициализировано!");
            ComObject mtd = comConn.get("Metadata");
            JsonObject resp = new JsonObject();
            resp.Add("confVer", (string)mtd.get("Version").Value);
            resp.Add("confName", (string)mtd.get("Name").Value);
            resp.Add("confFullName", (string)mtd.get("Synonym").Value);
            return resp;
        }
 
        public void logout()
        {
            // The session id and the user are cleared first, so they are gone even if shutting down 1C
            // throws, and the next login signs in again.
            idSession = null;
            userLogin = null;
            // The Application object is shut down without prompting and then released.
            if (comApp != null)
            {
                comApp.invoke("ЗавершитьРаботуСистемы", new object[] { false } );
                comApp.Dispose();
            }
            // After an application login, comConn holds the same object as comApp, which is shut
            // down and disposed above already.
            if (comConn != null && comConn != comApp)
            {
                comConn.invoke("ЗавершитьРаботуСистемы", new object[] { false } );
                comConn.Dispose();
            }
        }
 
       
    }
}
