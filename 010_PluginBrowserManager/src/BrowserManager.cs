/*
 * Finds the web browsers registered on a Windows machine, decides which one is the default, and
 * opens account links in the browser an account is configured to use. GetBrowserList reads several
 * registry locations to learn a default program id or command path, gathers candidates from
 * StartMenuInternet under HKLM and HKCU plus an Edge package entry, then removes duplicates and
 * marks the default; GetDefaultBrowser and GetBrowserInfo filter that list. OpenAccount asks the
 * AccountService extension for the account, may fetch a login ticket over RPC, and hands the final
 * link to OpenUrlByAccount. OpenUrlByAccount adds user parameters to the URL and either starts the
 * browser process or activates Edge through COM. The lookup and opening entry points catch and log
 * their own exceptions instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Lib;
using Json;
using Microsoft.Win32;
using System.IO;
using Plugin.BrowserManager.Support;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Net;

namespace Plugin.BrowserManager
{
    /// <summary>
    /// The discovery members are static and the class has no fields, so every query scans the
    /// registry again and nothing is cached between calls.
    /// </summary>
    public class BrowserManager : ISBISPlugin
    {
        /// <summary>
        /// The Params object is not used; construction does nothing.
        /// </summary>
        public BrowserManager(JsonObject Params) { }

        #region Получение информации о браузерах

        /// <summary>
        /// метод возвращает перечисление доступных типов браузеров по его нормальному имени или User-Agent-string
        /// </summary>
        /// <param name="browserName">нормальное имя браузера</param>
        /// <param name="userAgent">User-Agent-string браузера</param>
        /// <returns></returns>
        public static SupportedBrowsersTypes GetSupportedBrowserType(string browserName, string userAgent = "")
        {
            try
            {
                // A non-empty user agent takes priority over browserName: the name is replaced by
                // ParseUserAgent's result. For example, a string containing 'Firefox/100.0' yields
                // 'firefox' and then FIREFOX, whatever name was passed.
                if (!string.IsNullOrEmpty(userAgent))
                    browserName = ParseUserAgent(userAgent);

                // A null browserName throws here, and the catch turns that into UNKNOWN.
                switch (browserName.ToLower())
                {
                    // Matching is exact on the lowercased text, so registry display names such as
                    // 'Google Chrome' and program ids such as 'ChromeHTML' both resolve here. A
                    // name with any extra word, like 'Google Chrome Beta', falls through to
                    // UNKNOWN.
                    case "internet explorer":
                    case "ie":
                    case "explorer":
                    case "iexplorer":
                    case "iexplore":
                    case "ie.http":
                    case "ieframe":
                        return SupportedBrowsersTypes.EXPLORER;
                    case "mozilla firefox":
                    case "firefox":
                    case "mozilla":
                    case "firefoxurl":
                        return SupportedBrowsersTypes.FIREFOX;
                    case "google chrome":
                    case "google":
                    case "chrome":
                    case "chromehtml":
                        return SupportedBrowsersTypes.CHROME;
                    case "opera stable":
                    case "opera":
                    case "operastable":
                        return SupportedBrowsersTypes.OPERA;
                    case "yandex":
                    case "yabrowser":
                    case "yandexhtml":
                        return SupportedBrowsersTypes.YANDEX;
                    // The Cyrillic and Latin spellings of Amigo and plain 'chromium' are all
                    // grouped under CHROMIUM.
                    case "амиго":
                    case "amigo":
                    case "amigohtml":
                    case "chromium":
                        return SupportedBrowsersTypes.CHROMIUM;
                    case "edge":
                    case "microsoft-edge":
                    case "microsoftedge":
                        return SupportedBrowsersTypes.EDGE;
                    // This also covers the empty string ParseUserAgent returns when no browser
                    // token matched.
                    default:
                        return SupportedBrowsersTypes.UNKNOWN;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and the caller gets UNKNOWN instead of an
                // exception.
                Log.WriteError(ex.ToString());
            }

            return SupportedBrowsersTypes.UNKNOWN;
        }

        
        /// <summary>
        /// метод возвращает информацию о браузере, по умолчанию установленном в системе
        /// </summary>
        /// <returns></returns>
        public static BrowserInfo GetDefaultBrowser()
        {
            try
            {
                // Builds the full list afresh, including the registry scan and icon extraction,
                // and returns the first entry flagged IsDefault. More than one entry can be
                // flagged, so list order decides. Returns null when none is flagged or when an
                // error occurs.
                BrowserInfo[] browserInfo = GetBrowserList();
                foreach (BrowserInfo browser in browserInfo)
                {
                    if (browser.IsDefault)
                        return browser;
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
            return null;
        }
        
        /// <summary>
        /// метод возвращает информацию обо всех браузерах, установленных в системе
        /// </summary>
        /// <returns></returns>
        public static BrowserInfo[] GetBrowserList()
        {
            // Declared outside the try so that entries collected before an exception are still
            // returned.
            List<BrowserInfo> resultList = new List<BrowserInfo>();

            try
            {
                Log.WriteDebug("Begin");
                // Two independent hints are gathered. defProgId is a lowercased program id or
                // display name. defaultBrowserPath is a lowercased executable path, and it is only
                // looked up when no program id was found.
                string defProgId = string.Empty;
                string defaultBrowserPath = string.Empty;
                
                string regValueName = @"SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
                // Per-user choice of the http handler; its Progid value is lowercased into
                // defProgId.
                using (RegistryKey userChoiceKey = Registry.CurrentUser.OpenSubKey(regValueName))
                {
                    if (userChoiceKey != null)
                    {
                        object progIdValue = userChoiceKey.GetValue("Progid");
                        if (progIdValue != null)
                        {
                            defProgId = progIdValue.ToString().ToLower();
                        }
                    }
                }

                // When this Edge default-browser class is registered, its DisplayName overwrites
                // the UserChoice value read above, so this later read takes precedence.
                regValueName = @"Extensions\ContractId\Windows.Protocol\PackageId\DefaultBrowser_NOPUBLISHERID\ActivatableClassId\DefaultBrowser.DefaultBrowserActivatableClass";
                using (RegistryKey userChoiceKey = Registry.ClassesRoot.OpenSubKey(regValueName))
                {
                    if (userChoiceKey != null)
                    {
                        object progIdValue = userChoiceKey.GetValue("DisplayName");
                        if (progIdValue != null)
                        {
                            defProgId = progIdValue.ToString().ToLower();
                        }
                    }
                }

                if (string.IsNullOrEmpty(defProgId))
                {
                    // Fallback source: the machine-wide command used to open http links.
                    regValueName = @"http\shell\open\command";
                    using (RegistryKey userChoiceKey = Registry.ClassesRoot.OpenSubKey(regValueName))
                    {
                        if (userChoiceKey != null)
                        {
                            object progIdValue = userChoiceKey.GetValue(null);
                            if (progIdValue != null)
                            {
                                defaultBrowserPath = progIdValue.ToString().ToLower();
                                // Quotes are removed and everything after the last ".exe" is cut.
                                // For example "\"c:\b\x.exe\" -- \"%1\"" becomes "c:\b\x.exe".
                                // With no ".exe" present, the command is kept whole.
                                defaultBrowserPath = defaultBrowserPath.Replace("\"", "");
                                if (!defaultBrowserPath.EndsWith(".exe") && defaultBrowserPath.Contains(".exe"))
                                    defaultBrowserPath = defaultBrowserPath.Substring(0, defaultBrowserPath.LastIndexOf(".exe") + 4);
                            }
                        }
                    }
                }
                
                // Candidates are added from HKLM first and then from HKCU. The loop below keeps
                // the first entry for each FullName, so a machine-wide registration hides a
                // per-user one with the same name.
                regValueName = @"SOFTWARE\Clients\StartMenuInternet";
                List<BrowserInfo> tmpList = new List<BrowserInfo>();

                tmpList.AddRange(GetBrowserListByKey(Registry.LocalMachine, regValueName));
                tmpList.AddRange(GetBrowserListByKey(Registry.CurrentUser, regValueName));

                regValueName = @"Extensions\ContractId\Windows.Protocol\PackageId";
                // Edge is detected separately by looking for a protocol package whose id contains
                // 'MicrosoftEdge', ignoring case. Only the first matching package adds an entry.
                using (RegistryKey userChoiceKey = Registry.ClassesRoot.OpenSubKey(regValueName))
                {
                    if (userChoiceKey != null)
                    {
                        string searchAppKey = "MicrosoftEdge";
                        string[] allPackagesIds = userChoiceKey.GetSubKeyNames();
                        foreach (string packageId in allPackagesIds)
                        {
                            if (string.IsNullOrEmpty(packageId)) continue;
                            if (packageId.ToLower().Contains(searchAppKey.ToLower()))
                            {
                                BrowserInfo bi = new BrowserInfo();
                                bi.Type = SupportedBrowsersTypes.EDGE;
                                bi.FullName = "Microsoft Edge";
                                // Path holds a protocol prefix, not an executable.
                                // OpenUrlByAccount activates Edge through COM and does not start
                                // this path.
                                bi.Path = "microsoft-edge:";

                                try
                                {
                                    // If icon extraction throws, the error is ignored, leaving
                                    // IconPath set and IconToPng64 unassigned.
                                    bi.IconPath = System.Environment.GetEnvironmentVariable("SystemRoot") + "\\SystemApps\\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\\MicrosoftEdge.exe";
                                    bi.IconToPng64 = IconToPng64(System.Drawing.Icon.ExtractAssociatedIcon(bi.IconPath));
                                }
                                catch (Exception)
                                {
                                }
                                
                                // The search key is also stored as the association string, so a
                                // default id that contains 'microsoftedge' marks this entry as
                                // default in the loop below.
                                bi.HttpAssociations = searchAppKey;
                                bi.IsDefault = false;
                                tmpList.Add(bi);
                                break;
                            }
                        }
                    }
                }

                // Each candidate is kept at most once per FullName and marked default or not. It
                // is dropped when its type is UNKNOWN and it is not the default.
                for (int i = 0; i < tmpList.Count; i++)
                {
                    BrowserInfo browser = tmpList[i];

                    bool isAdded = false;
                    for (int j = 0; j < resultList.Count; j++)
                    {
                        if (browser.FullName == resultList[j].FullName)
                        {
                            isAdded = true;
                            break;
                        }
                    }
                    if (isAdded) continue;

                    // The rules below run in order, and each rule that applies overwrites
                    // isDefault. With a program id, the second test decides: the id must contain
                    // the browser's association, for example 'chromehtml' contains 'chromehtml'.
                    // The path test can only apply when no id was found, because the path is read
                    // only then; it checks that the registered command contains the trimmed
                    // default path.
                    bool isDefault = false;
                    if (!string.IsNullOrEmpty(defProgId))
                        isDefault = browser.HttpAssociations.ToLower().Contains(defProgId);
                    if (!string.IsNullOrEmpty(defProgId))
                        isDefault = defProgId.Contains(browser.HttpAssociations.ToLower());
                    if (!string.IsNullOrEmpty(defaultBrowserPath))
                        isDefault = browser.Path.ToLower().Contains(defaultBrowserPath);
                    // With neither hint available, any entry whose association contains 'ie'
                    // counts as default. Entries with no Capabilities key are given 'ie.http' and
                    // therefore qualify too.
                    if (string.IsNullOrEmpty(defProgId) && string.IsNullOrEmpty(defaultBrowserPath))
                    {
                        if (browser.HttpAssociations.Contains("ie"))
                            isDefault = true;
                    }
                    // Unrecognised browsers are still listed when they are the default, so
                    // GetDefaultBrowser can return them.
                    if (browser.Type == SupportedBrowsersTypes.UNKNOWN && !isDefault)
                        continue;

                    browser.IsDefault = isDefault;
                    if (resultList.IndexOf(browser) < 0)
                        resultList.Add(browser);
                    Log.WriteDebug("Type=" + browser.Type + " name=" + browser.FullName + " path=" + browser.Path + " isDefault=" + browser.IsDefault);
                }
                Log.WriteDebug("End; found " + resultList.Count + " browsers");
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }

            return resultList.ToArray();
        }

        /// <summary>
        /// Reads one StartMenuInternet key in which each subkey is one browser. The subkey's
        /// default value is the display name, and the default value of shell\open\command is the
        /// launch command. A subkey that lacks either value, or throws while it is being opened, is
        /// skipped; the icon and association fields have fallbacks. Every entry returned has
        /// IsDefault false.
        /// </summary>
        private static List<BrowserInfo> GetBrowserListByKey(RegistryKey basicKey, string registryKey)
        {
            List<BrowserInfo> resultList = new List<BrowserInfo>();
            using (RegistryKey browsersKey = basicKey.OpenSubKey(registryKey))
            {
                if (browsersKey != null)
                {
                    foreach (string appKeyName in browsersKey.GetSubKeyNames())
                    {
                        if (string.IsNullOrEmpty(appKeyName)) continue;
                        object browserName = null;
                        object browserPath = null;
                        
                        // OpenSubKey returns null for a missing subkey, so a chained call throws
                        // NullReferenceException and the catch skips the entry.
                        try { browserName = browsersKey.OpenSubKey(appKeyName).GetValue(null); }
                        catch (Exception ex)
                        {
                            Log.WriteDebug("appKey=" + appKeyName + " error=" + ex);
                            continue;
                        }
                        try { browserPath = browsersKey.OpenSubKey(appKeyName).OpenSubKey("shell").OpenSubKey("open").OpenSubKey("command").GetValue(null); }
                        catch (Exception ex)
                        {
                            Log.WriteDebug("appKey=" + appKeyName + " error=" + ex);
                            continue;
                        }
                        
                        if (browserName == null || browserPath == null) continue;

                        SupportedBrowsersTypes browserType = GetSupportedBrowserType(browserName.ToString().ToLower());

                        //как минимум, ссылка на иконку может быть прописана пользователем
                        string browserIconPathStr = string.Empty;
                        string browserProtocolAssociations = string.Empty;
                        
                        // DefaultIcon normally holds 'path,index'. When it is missing, the launch
                        // command is used as the icon source instead.
                        try { browserIconPathStr = browsersKey.OpenSubKey(appKeyName).OpenSubKey("DefaultIcon").GetValue(null).ToString(); }
                        catch (Exception) { browserIconPathStr = browserPath.ToString(); }
                        
                        Icon iconFromPath;
                        try {
                            // Only the text before the first comma is used, so 'C:\b\x.exe,0'
                            // becomes 'C:\b\x.exe'. If extraction throws, a blank 16x16 icon is
                            // used instead.
                            iconFromPath = System.Drawing.Icon.ExtractAssociatedIcon(
                                browserIconPathStr.Split(new[] { ',' })[0]);
                        }
                        catch (Exception)
                        {
                            iconFromPath = createEmptyIcon();
                        }

                        // The http value under Capabilities\URLAssociations is the program id that
                        // GetBrowserList compares with the default. When it is missing, 'ie.http'
                        // is assumed.
                        try { browserProtocolAssociations = browsersKey.OpenSubKey(appKeyName).OpenSubKey("Capabilities").OpenSubKey("URLAssociations").GetValue("http").ToString(); }
                        catch (Exception) { browserProtocolAssociations = "ie.http"; }
                        
                        BrowserInfo bi = new BrowserInfo();
                        bi.Type = browserType;
                        bi.FullName = browserName.ToString();
                        bi.Path = browserPath.ToString();
                        bi.IconPath = browserIconPathStr.ToString();
                        bi.IconToPng64 = IconToPng64(iconFromPath);
                        bi.HttpAssociations = browserProtocolAssociations;
                        bi.IsDefault = false;
                        resultList.Add(bi);
                    }
                }
            }
            return resultList;
        }

        /// <summary>
        /// Creates a transparent 16x16 icon from a new bitmap; GetBrowserListByKey uses it when a
        /// browser's icon cannot be extracted.
        /// </summary>
        public static System.Drawing.Icon createEmptyIcon()
        {
            using (Bitmap bmp = new Bitmap(16, 16))
            {
                bmp.MakeTransparent(Color.Transparent);
                System.Drawing.Icon icon = System.Drawing.Icon.FromHandle(bmp.GetHicon());
                return icon;
            }
        }

        /// <summary>
        /// Encodes any image as PNG bytes through an in-memory stream.
        /// </summary>
        public static byte[] imageToByteArray(System.Drawing.Image image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Converts the icon to a bitmap, re-creates it as an Image, encodes that as PNG bytes and
        /// passes them to Helpers.ImageToPng64 for the returned string. The icon must not be null.
        /// </summary>
        public static string IconToPng64(System.Drawing.Icon icon)
        {
            using (Bitmap bmp = icon.ToBitmap())
            {
                // GetHbitmap fills transparent pixels with the given background colour, here
                // Color.Transparent.
                using (Image image = Image.FromHbitmap(bmp.GetHbitmap(Color.Transparent)))
                {
                    string iconPng = Helpers.ImageToPng64(imageToByteArray(image));
                    return iconPng;
                }
            }
        }

        /// <summary>
        /// метод возвращает информацию о браузере по его типу
        /// </summary>
        /// <param name="type">тип браузера из перечисления SupportedBrowsersTypes</param>
        /// <returns></returns>
        public static BrowserInfo GetBrowserInfo(SupportedBrowsersTypes type)
        {
            try
            {
                // Returns the first listed browser of the requested type, or null. Like
                // GetDefaultBrowser, it rescans the registry on every call.
                BrowserInfo[] browserInfo = GetBrowserList();
                foreach (BrowserInfo browser in browserInfo)
                {
                    if (browser.Type == type)
                        return browser;
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
            return null;
        }
        
        #endregion
        #region Открытие ссылки с привяской учетной записи
        /// <summary>
        /// метод открывает переданную ссылку в браузере, отдельно сконфигурированном для данной учетной записи
        /// </summary>
        /// <param name="url">ссылка на бизнес-логику</param>
        /// <param name="accountId">экземпляр AccountID, содержащий корректные данные учетной записи</param>
        public void OpenUrlByAccount(string url, AccountID accountId)
        {
            // An invalid account, or a valid one whose browser type is not among the installed
            // browsers, falls through to opening the URL with the shell's default handler. A valid
            // account whose details cannot be fetched returns without opening anything.
            try
            {
                // The ticket value is masked before the URL is logged.
                Log.WriteDebug(string.Format("(url={0}, account={1})", HideTicket(url), accountId));
                if (accountId.IsValid())
                {
                    TORVOVIAObject accountServiceExtention = null;
                    JsonObject accountProperties = null;
                    try
                    {
                        // The extension is released in the finally block right after the single
                        // GetAccount call; only accountProperties is used after that.
                        accountServiceExtention = GetExtension("AccountService", "1.0.0.0", new JsonObject());
                        accountProperties = this.CallExtensionMethod<JsonObject>(accountServiceExtention, "GetAccount", accountId) as JsonObject;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteDebug("Exception " + ex);
                    }
                    finally
                    {
                        if (accountServiceExtention != null)
                            ReleaseExtension(accountServiceExtention);
                    }
                    
                    if (accountProperties == null)
                        return;
                                        
                    // If the Sid entry is not a JsonString, the as-cast yields null and reading
                    // Value throws. The outer catch then logs the error and nothing is opened.
                    string browserUserId = (accountProperties["Sid"] as JsonString).Value;

                    string domain = "";
                    if (!string.IsNullOrEmpty(browserUserId))
                    {
                        // Only the first two dash-separated parts are kept: 'a-b-c' gives
                        // browserUserId 'a-b' and domain 'b'. A value with no dash clears
                        // browserUserId and leaves domain empty.
                        string[] tmpUserId = browserUserId.Split(new[] { '-' });
                        if (tmpUserId.Length > 1)
                        {
                            browserUserId = tmpUserId[0] + '-' + tmpUserId[1];
                            domain = tmpUserId[1];
                        }
                        else
                        {
                            browserUserId = "";
                        }
                    }

                    if (accountProperties != null)
                    {
                        BrowserInfo[] biList = GetBrowserList();

                        foreach (BrowserInfo bi in biList)
                        {
                            // The account's Options.BrowserType is uppercased and parsed as an
                            // enum name, so 'chrome' becomes CHROME. An unknown name makes
                            // Enum.Parse throw, and the outer catch logs it without opening a
                            // browser.
                            JsonObject options = accountProperties["Options"] as JsonObject;
                            SupportedBrowsersTypes op_browserType = (SupportedBrowsersTypes)Enum.Parse(typeof(SupportedBrowsersTypes), (options["BrowserType"] as JsonString).Value.ToUpper());
                            if (bi.Type == op_browserType)
                            {

                                Log.WriteDebug("Open browser by account:" + bi.Path + " url:" + HideTicket(url));
                                if (!url.Contains("ticket") && !string.IsNullOrEmpty(browserUserId))
                                {
                                    // Positions are tested with > 0, so a '?' or '#' at index 0 is
                                    // treated as absent.
                                    if (url.IndexOf('?') > 0 || url.IndexOf('#') > 0)
                                        url += "&scheme-user-id=" + browserUserId;
                                    else
                                        url += "#scheme-user-id=" + browserUserId;
                                }
                                if (!url.Contains("ticket") && !string.IsNullOrEmpty(domain))
                                {
                                    int questPos = url.IndexOf('?');
                                    int lattPos = url.IndexOf('#');
                                    // user_id is inserted before any fragment so that it stays in
                                    // the query string; '&' is used only when a '?' already
                                    // exists.
                                    if (lattPos > 0)
                                    {
                                        if (questPos > 0)
                                            url = url.Insert(lattPos, "&user_id=" + domain);
                                        else
                                            url = url.Insert(lattPos, "?user_id=" + domain);
                                    }
                                    else
                                    {
                                        if (questPos > 0)
                                            url += "&user_id=" + domain;
                                        else
                                            url += "?user_id=" + domain;
                                    }

                                }
                                // Edge is started by its app user model id through the COM
                                // activation manager, with the URL as the launch argument. The
                                // returned process id and result value are not used afterwards.
                                if (op_browserType == SupportedBrowsersTypes.EDGE)
                                {

                                    string productModelID = "Microsoft.MicrosoftEdge_8wekyb3d8bbwe!MicrosoftEdge";

                                    ApplicationActivationManager appActiveManager = new ApplicationActivationManager();
                                    uint pid;
                                    IntPtr hr = appActiveManager.ActivateApplication(productModelID, url,
                                            ActivateOptions.None, out pid);
                                }
                                else
                                {
                                    System.Diagnostics.Process p = new System.Diagnostics.Process();
                                    System.Diagnostics.ProcessStartInfo pi = new System.Diagnostics.ProcessStartInfo();
                                    pi.FileName = bi.Path;
                                    // The URL is passed as one double-quoted argument. Embedded
                                    // quotes become %22 so they cannot end the quoted argument
                                    // early.
                                    pi.Arguments = "\"" + url.Replace("\"", "%22") + "\"";
                                    p.StartInfo = pi;
                                    try { p.Start(); }
                                    catch (Exception ex) { Log.WriteDebug("Exception " + ex); }
                                }
                                // Returns after the first matching browser, whether or not the
                                // process started.
                                return;
                            }
                        }
                    }
                }

                Log.WriteDebug("Open default browser, url:" + HideTicket(url));
                // Process.Start with a URL relies on the shell's protocol association to choose
                // the browser.
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
        }

        /// <summary>
        /// Masks every 'ticket=' value up to the next '&amp;' or '#', so 'x?ticket=abc&amp;y=1'
        /// becomes 'x?ticket=***&amp;y=1'. Null or empty input is returned unchanged.
        /// </summary>
        private static string HideTicket(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;
            return Regex.Replace(url, @"ticket=[^&#]*", "ticket=***");
        }


        /// <summary>
        /// метод открывает учетную запись в бразузере, ассоциированном с ней
        /// </summary>
        /// <param name="accountId">экземпляр AccountID, содержащий корректные данные учетной записи</param>
        public void OpenAccount(AccountID accountId)
        {
            // The extension is held for the whole method because the error handlers below may call
            // it to re-authorize the account. The finally block releases it on every path.
            TORVOVIAObject accountServiceExtention = null;
            try
            {
                Log.WriteDebug(string.Format("(account={0})", accountId));
                JsonObject accountProperties = null;
                accountServiceExtention = GetExtension("AccountService", "1.0.0.0", new JsonObject());
                accountProperties = this.CallExtensionMethod<JsonObject>(accountServiceExtention, "GetAccount", accountId) as JsonObject;
                if (accountProperties == null) return;

                if (new Version(((JsonString)accountProperties["BlServiceVersion"]).Value) < new Version("3.7.2.200"))
                {
                    OpenUrlByAccount(accountId.UrlToString(), accountId);
                }
                else
                {
                    string sidFull = ((JsonString)accountProperties["Sid"]).Value;
                    JsonString jsonResult = null;
                    string ticket = null;
                    try
                    {
                        // The ticket is requested from the account's RPC endpoint. Any failure
                        // leaves ticket null, and the plain URL is opened below.
                        jsonResult = (JsonString)NetHelper.CallBLObject(accountId.UrlToString() + "/service/torvovia-rpc-service300.dll", sidFull, "САП.GetTicketForCurrentSid");
                        ticket = jsonResult.Value;
                    }
                    catch (AccountUnauthorized401Exception ex)
                    {
                        Log.WriteError(string.Format("Ошибка авторизации (401) при получении  Ticket для AccountId = {0}, exception = {1}", accountId, ex));
                        // On a 401 response a re-authorization is requested at once, and the
                        // account is still opened without a ticket.
                        this.CallExtensionMethod(accountServiceExtention, "ReauthorizeAccountAsyncWithoutDelay", accountId);
                    }
                    catch (WebException ex)
                    {
                        // The 500 response is classified. IP and user bans notify the user through
                        // a core call, an unauthorized user triggers re-authorization, and any
                        // other reason is only logged.
                        var reasonsFor500WebException = AccountHelpers.GetReasonFor500BLResponse(ex);
                        Log.WriteError(string.Format("WebException. Причина {0} для AccountId = {1}, exception = {2}", reasonsFor500WebException, accountId, ex));
                        switch (reasonsFor500WebException)
                        {
                            case ReasonsFor500WebException.AccessDeniedByIP:
                                string message = "Доступ к серверам запрещен. IP-адрес заблокирован.";
                                this.CallCoreMethod("addAccountMessageNotification", accountId, message);
                                break;
                            case ReasonsFor500WebException.UserBanned:
                                message = "Доступ к серверам запрещен. Пользователь заблокирован.";
                                this.CallCoreMethod("addAccountMessageNotification", accountId, message);
                                break;
                            case ReasonsFor500WebException.UserUnauthorized:
                                this.CallExtensionMethod(accountServiceExtention, "ReauthorizeAccountAsyncWithoutDelay", accountId);
                                break;
                            case ReasonsFor500WebException.NoErrorGUIDDetected:
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteError(string.Format("Ошибка получения Ticket для AccountId = {0}, exception = {1}", accountId, ex));
                    }

                    // With a ticket the URL becomes '<account url>/?ticket=<value>', which also
                    // stops OpenUrlByAccount from adding its user id parameters.
                    if (!string.IsNullOrEmpty(ticket))
                        OpenUrlByAccount(accountId.UrlToString() + "/?ticket=" + ticket, accountId);
                    else
                        OpenUrlByAccount(accountId.UrlToString(), accountId);
                }
            }
            catch (Exception ex)
            {
                Log.WriteError(ex.ToString());
            }
            finally
            {
                if (accountServiceExtention != null)
                    ReleaseExtension(accountServiceExtention);
            }

        }

        #endregion
        #region Parsing UserAgent strings
        public static string ParseUserAgent(string userAgent)
        {
            // The search is case-insensitive substring matching. A null userAgent throws here;
            // GetSupportedBrowserType only calls this method with a non-empty string.
            string result = string.Empty;
            // Strings with 'msie', and 'trident' strings that do not mention 'opera', map to
            // iexplore. A 'trident' string that does mention 'opera' is left for the Opera test.
            string uAgent = userAgent.ToLower();
            // Chrome is tested first and excludes the others because Opera, Yandex, Amigo and Edge
            // user-agent strings also contain "chrome". An unmatched string returns empty, which
            // maps to UNKNOWN.
            if (uAgent.IndexOf("chrome") >= 0 && uAgent.IndexOf("opr") < 0 && uAgent.IndexOf("yabrowser") < 0 && uAgent.IndexOf("amigo") < 0 && uAgent.IndexOf("edge") < 0)
                result = "chrome";
            else if (uAgent.IndexOf("msie") >= 0 || (uAgent.IndexOf("trident") >= 0 && uAgent.IndexOf("opera") < 0))
                result = "iexplore";
            else if (uAgent.IndexOf("firefox") >= 0)
                result = "firefox";
            else if (uAgent.IndexOf("opera") >= 0 || uAgent.IndexOf("opr") >= 0)
                result = "opera";
            else if (uAgent.IndexOf("yabrowser") >= 0)
                result = "yabrowser";
            else if (uAgent.IndexOf("amigo") >= 0)
                result = "amigo";
            else if (uAgent.IndexOf("edge") >= 0)
                result = "edge";
            return result;
        }
        #endregion
    }

    namespace Support
    {
        /// <summary>
        /// Flag values for ActivateApplication; they can be combined bitwise, but only None is used
        /// here.
        /// </summary>
        public enum ActivateOptions
        {
            None = 0x00000000,
            DesignMode = 0x00000001,
            NoErrorUI = 0x00000002,
            NoSplashScreen = 0x00000004
        }

        /// <summary>
        /// COM interface for activating packaged apps. With InterfaceIsIUnknown, the method order
        /// must match the native vtable, so members must not be reordered or removed.
        /// </summary>
        [ComImport, Guid("2e941141-7f97-4756-ba1d-9decde894a3d"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IApplicationActivationManager
        {
            IntPtr ActivateApplication([In] string appUserModelId,
                [In] string arguments,
                [In] ActivateOptions options,
                out UInt32 processId);
            IntPtr ActivateForFile([In] string appUserModelId,
                [In] IntPtr /*IShellItemArray* */ itemArray,
                [In] string verb,
                out UInt32 processId);
            IntPtr ActivateForProtocol([In] string appUserModelId,
                [In] IntPtr /* IShellItemArray* */itemArray,
                out UInt32 processId);
        }

        /// <summary>
        /// COM class for the activation manager. Creating it with new instantiates the COM object
        /// for this CLSID, and calls go through the interface above.
        /// </summary>
        [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
        internal class ApplicationActivationManager : IApplicationActivationManager
        {
            /// <summary>
            /// The extern InternalCall bodies are supplied by the runtime's COM interop; the class
            /// has no managed implementation.
            /// </summary>
            [MethodImpl(MethodImplOptions.InternalCall)]
            public extern IntPtr ActivateApplication([In] String appUserModelId, [In] String arguments,
                [In] ActivateOptions options, out UInt32 processId);

            [MethodImpl(MethodImplOptions.InternalCall)]
            public extern IntPtr ActivateForFile([In] String appUserModelId, [In] IntPtr /*IShellItemArray* */ itemArray,
                [In] String verb, out UInt32 processId);

            [MethodImpl(MethodImplOptions.InternalCall)]
            public extern IntPtr ActivateForProtocol([In] String appUserModelId,
                [In] IntPtr /* IShellItemArray* */ itemArray, out UInt32 processId);
        }
    }
}
