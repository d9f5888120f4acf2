using System;
using System.Collections.Generic;
using System.Text;

using Lib;
using Lib.Records;

using Json;

namespace Plugin
{
    /// <summary>
    /// Keeps per-session state for the object's lifetime: the sign-in answer, the credentials, type
    /// and module tables, and the form, description and value caches. Logout clears only
    /// `userLogin`; everything else stays in place for a later sign-in.
    /// </summary>
    public class Web1CPlatform_8_3_6_2100 : Web1CBase, IDisposable
    {
        // Параметры запуска клиента на сервере 1С
        private JsonObject  clientParam = null;
        // Описание информации о пользователе
        private JsonObject  user        = null;
        // Имя текущего пользователя для подключения
        public  string      userLogin;
        // Пароль текущего пользователя для подключения
        public  string      userPassword;
        // Используемые типы данных БД
        private Types     types       = new Types();
        // Параметры о форме
        private FormParam formParam   = new FormParam();
        // Описание параметров формы
        private FormDescr formDescr   = new FormDescr();

        // Исходящие документы, кэш
        // key     = uuid
        // value   = new Dictionary < string(idTypeForm), new Dictionary    < string(uuidForm),
        //                                                                    new JsonObject(body,descr) > >
        private Dictionary<string, Dictionary<string, Dictionary<string, JsonObject>>>
                        dict = new Dictionary<string, Dictionary<string, Dictionary<string, JsonObject>>>();
        // Используемые индексы выборок
        private Dictionary<string,string>
                        selectIndex = new Dictionary<string,string>();
        // Описание модулей
        private JsonObject modules   = new JsonObject();
        // Кэш объетов
        public  DictJSONObject WebCash = new DictJSONObject();

        /// <summary>
        /// Creates an instance with empty caches; no network request is made until `login` or
        /// another method is called.
        /// </summary>
        public Web1CPlatform_8_3_6_2100()
        {
            // Seeds the selection index read by `calcSelect`. A row value whose reference type
            // name is a key here is compared through the mapped field. A row value of any other
            // reference type makes `calcSelect` reject that row.
            selectIndex.Add("ВидыКонтактнойИнформации", "ИмяПредопределенныхДанных");
        }

        /// <summary>
        /// The finalizer signs out only if a sign-in answer was stored. Any exception from logout
        /// is ignored on the finalizer thread.
        /// </summary>
        ~Web1CPlatform_8_3_6_2100()
        {
            if (user != null)
            {
                try
                {
                    logout();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Получить список пользователей
        /// </summary>
        /// <returns>Массив пользователей</returns>
        public override string[] getUserList()
        {
            try
            {
                // Запрос списка пользователей
                string url      = string.Format("{0}{1}/e1cib/users", this.url, this.locale);
                // The answer is read as plain text. Each non-empty CRLF-separated piece becomes
                // one user name, so an answer "a\r\nb\r\n" gives two entries and an empty answer
                // gives an empty array.
                string response = Request1C(false, url);
                // Выделение имен
                string[] users = response.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                return users;
            }
            catch (Exception ex)
            {
                // Every failure, including the HTTP call, is rethrown as `PluginException` with
                // only the message text. The original exception is not attached as the inner
                // exception.
                throw new PluginException(string.Format("getUserList(): {0}.", ex.Message), "");
            }
        }

        /// <summary>
        /// Настройка клиента 1С для возможности работы с HTTP-сервисом. Выполняется один раз при подключении
        /// </summary>
        public override JsonObject setSystemInfo()
        {
            // The returned object carries only `nameConf`. It is built anew on each call, even
            // when the setup below is skipped.
            JsonObject respObj = new JsonObject();
            try
            {
                // The four setup calls run only while `clientParam` is null, so a successful run
                // happens once per object. If any step throws, `clientParam` stays null and the
                // next call repeats the whole sequence. The order matters: `getTypes` reads
                // `user["types"]` from login, `getModules` sends `confver` from login, and
                // `SetLaunchClientParam` needs the base type ids from `getBasicTypes` and a module
                // id from `getModules`.
                if (clientParam == null)
                {
                    // Получаем информацию о базовых типах
                    getBasicTypes();
                    // Получаем идентификаторы используемых типов данных
                    getTypes();
                    // Получаем информацию о используемых модулях
                    getModules();
                    // Установка параметров клиента
                    clientParam = SetLaunchClientParam();
                }
                respObj.Add("nameConf", ((JsonObject)user["splash"])["copyright"].ToString());
            }
            catch (Exception ex)
            {
                // As above, the cause is turned into a `PluginException` with only its message
                // text.
                throw new PluginException(string.Format("getSystemInfo() -> {0}.", ex.Message), "");
            }
            return respObj;
        }

        /// <summary>
        /// Вход в 1С
        /// </summary>
        /// <param name="login">Наименование пользователя</param>
        /// <param name="password">Пароль пользователя</param>
        public override JsonObject login(string login, string password)
        {
            try
            {
                // Sign-in happens once until logout. Later calls return at once, even if they pass
                // different credentials.
                if (userLogin == null)
                {
                    // <host:port>/<имя базы информационной базы на сервере можно задать любое>/e1cib/login
                    string   url   = string.Format("{0}{1}/e1cib/login", this.url, this.locale);
                    // Сформировать JSON параметров для запроса
                    JsonObject     json  = new JsonObject();
                    // Each sign-in sends a fresh random client id, so two sign-ins never reuse the
                    // same value.
                    json.Add("clnId",   Guid.NewGuid().ToString());
                    // The credentials are sent as `stringToBase64str` of "login:password". For
                    // example, login "u" and password "p" give the text "u:p" before encoding.
                    json.Add("cred",    stringToBase64str(string.Format("{0}:{1}", login, password)));
                    // `sysver` and `locale` come from the base class. The same `locale` also forms
                    // every URL path this class builds.
                    json.Add("version", this.sysver);
                    json.Add("nooida",  "");
                    json.Add("vl",      this.locale);


                    // Запомнить информацию о пользователе
                    user      = Request1CJson(true, url, json);
                    // `userLogin` and the password are stored only after the request returns, so a
                    // failed sign-in leaves the object signed out and a later call tries again.
                    userLogin = login;
                    userPassword = password;
                    // Records the time of the last request. The list and document calls update it
                    // as well.
                    LastRequestDate = DateTime.UtcNow;
                    // Версия конфигурации
                    confver = user["config"].ToString();
                }
                // Returns an empty object both after a real sign-in and when the sign-in was
                // skipped, so the caller cannot tell the two apart.
                return new JsonObject();
            }
            catch (Exception ex)
            {
                // Unlike the public list and document methods, this wraps the failure in a plain
                // `Exception` and keeps the inner exception. The login name appears in the message
                // but the password does not.
                throw new Exception(string.Format("login({0}): {1}.", login, ex.Message), ex);
            }
        }

        /// <summary>
        /// Выход из 1С под текущим пользователем
        /// </summary>
        public override void logout()
        {
            try
            {
                string url = string.Format("{0}{1}/e1cib/logout", this.url, this.locale);
                // The logout request carries an empty root object as its body.
                string body = @"{ ""root"": {}}";
                Request1C(true, url, null, body);
                // Only the login name is cleared. `user`, `clientParam` and all caches remain, so
                // a later `login` signs in again, while `setSystemInfo` skips its setup because
                // `clientParam` is already set.
                userLogin = null;
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception kept. When the finalizer calls this
                // method, the exception is swallowed there.
                throw new Exception(string.Format("logout: {0}.", ex.Message), ex);
            }
        }

        /// <summary>
        /// Получить список документов
        /// </summary>
        /// <param name="nameIni">Имя документа (файла параметров интеграции)</param>
        /// <param name="filter">Фильтр</param>
        public override IJsonType getListDocument(string nameIni, JsonObject filter)
        {
            try
            {
                // The timestamp is updated before any work, so it changes even when the request
                // later fails.
                LastRequestDate = DateTime.UtcNow;
                // Both period bounds default to the zero date text. That text is sent as-is
                // whenever the filter gives no usable date.
                string    dateStart     = "0001-01-01T00:00:00";
                string    dateEnd       = "0001-01-01T00:00:00";
                string    requestParam  = "";
                // The page size defaults to 10 and is used twice: as the `page` value in the
                // request and as the row cap in `dlistToRecordSet`.
                int       maxCount      = 10;

                // ТекущийДокумент
                if (filter.ContainsKey("ТекущийДокумент"))
                {
                    // The current document is given as text cast to `Uid`. Its type id and
                    // document id become the `#current`/`current` pair. The fragment ends in a
                    // comma and a space because it is spliced into the body between `page` and
                    // `source`.
                    Uid uid = (Uid)filter["ТекущийДокумент"].ToString();  
                    requestParam = string.Format("\"#current\": \"{0}\", \"current\": \"{1}\", ", uid.idType, uid.idDoc);
                }
                // РазмерСтраницы
                if (filter.ContainsKey("РазмерСтраницы"))
                    maxCount = Convert.ToInt32(filter["РазмерСтраницы"].ToString());
                // filter
                if (filter.ContainsKey("filter"))
                {
                    // ДатаНачала
                    if (((JsonObject)filter["filter"]).ContainsKey("ДатаНачала"))
                    {
                        // Only the first ten characters are kept and the time is replaced. For
                        // example, "yyyy-MM-ddTHH:mm:ss" becomes "yyyy-MM-ddT00:00:00".
                        string date = ((JsonObject)filter["filter"])["ДатаНачала"].ToString();
                        // Only values of at least the 10-character date part are accepted. Only
                        // the date is kept, and the time is forced to midnight. Shorter values
                        // leave the zero date in place.
                        if (date.Length >= 10)
                            dateStart = String.Format("{0}T00:00:00", date.Substring(0,10)); 
                    }
                    // ДатаКонца
                    if (((JsonObject)filter["filter"]).ContainsKey("ДатаКонца"))
                    {
                        // The end bound follows the same rule as the start, so it also points to
                        // midnight at the start of the given day, not to its end.
                        string date = ((JsonObject)filter["filter"])["ДатаКонца"].ToString();
                        if (date.Length >= 10)
                            dateEnd = String.Format("{0}T00:00:00", date.Substring(0,10));;
                    }
                }

                // Получить имя типа интеграции
                string nameTypeDoc = ini.calcTorvoviaParam(nameIni, "Реестр1С_Тип");
                // Получить описание списка документов
                getDescrListDocument(nameTypeDoc);

                // Получить описание источника данных
                string remoteKey = formParam.get(nameTypeDoc, "remoteKey");
                // `getDescrListDocument` fills `formParam` for this type on its first use, so
                // these reads return the cached list-form values. The key type, in contrast, is
                // looked up as `Документ.<nameIni>` using the map name rather than `nameTypeDoc`.
                string schemeURL = formParam.get(nameTypeDoc, "schemeURL");

                // формировани URL для запроса
                // <host:port>/<имя базы информационной базы на сервере можно задать любое>/e1cib/dlist
                string url  = string.Format("{0}{1}/e1cib/dlist", this.url, this.locale);
                // Сформировать JSON параметров для запроса
                JsonObject request = new JsonObject();
                // Only `cmd` goes in the request parameters; everything else travels in the JSON
                // body below.
                request.Add("cmd", "query");

                // The body is assembled by concatenation. The type ids for `Строка`, `Булево` and
                // the document come from `types`, so `setSystemInfo` must have run first.
                // `formUUID` is `remoteKey` lowercased, the period uses the bounds computed above,
                // and `requestParam` is inserted only when a current document was given.
                string body  = @"{""root"": {""cacheID"": ""undefined"",""list"": {" + 
                                string.Format(@"""MainTable"": ""{0}"", ", formParam.get(nameTypeDoc, "MainTable")) +
                                @"""MainTableCategory"": 1," + 
                                string.Format(@"""KeyType"": ""{0}"", ", types.getIdByName(string.Format("Документ.{0}",nameIni))) +
                                @"""SettingsComposer"": {""source"": {""behaviour"": 2," + 
                                string.Format(@"""#sourceID"": ""{0}"", ", types.getIdByName("Строка")) + 
                                string.Format(@"""sourceID"": ""{0}"", ", schemeURL) + 
                                @"},""fixedSettings"": {""dataParameters"": {""#item"": [""FB40C857-A4A7-43A1-BDA6-DBE22883BD7A""],""item"": [{""parameter"": ""ИспользованиеПроверкиВозможно""," +
                                string.Format(@"""#value"": [""{0}""], ", types.getIdByName("Булево")) +
                                @"""value"": [""true""]}]},""additionalProperties"": {""Property"": []},""#item"": [],""item"": []}}," +
                                string.Format(@"""SchemeURL"": ""{0}"", ", schemeURL) +
                                @"""CurrUsrSettingsKey"": """",""AutoSaveUsrSettings"": ""true"",}," +
                                string.Format(@"""remoteKey"": ""{0}"", ", remoteKey) + 
                                @"""dataPath"": {""id"": [""1""]},""tableId"": 1,""choiceMode"": ""false""," +
                                string.Format(@"""formUUID"": ""{0}"", ", remoteKey.ToLower()) + 
                                string.Format(@"""page"": {0}, ", maxCount) +
                                requestParam +
                                @"""source"": 0,""showTree"": ""false"",""#filter"": [],""filter"": [],""autoParent"": ""true"",""level"": -1,""period"": {" +
                                string.Format(@"""startDate"": ""{0}"", ", dateStart) +
                                string.Format(@"""endDate"": ""{0}"", ", dateEnd) +
                              @"},""presents"": ""true"",""findType"": ""undefined"",""allowAsync"": ""false"",""waitTime"": 200,""needDataDescr"": ""true""}}";

                // Выполнить HTTP-запрос
                JsonObject jsonAnswer = Request1CJson(true, url, request, body);
                // Формирование набора записей
                RecordSet dlistRecordset = dlistToRecordSet(nameIni, jsonAnswer, maxCount);
                // Возврат JSONTypes
                return dlistRecordset.ToJson();
            }
            catch (Exception ex)
            {
                // Any failure, from the filter casts to the HTTP request or the conversion, is
                // reported as a `PluginException` naming the map.
                throw new PluginException(string.Format("getListDocuments({0}) -> {1}.", nameIni, ex.Message), "");
            }
        }

        /// <summary>
        /// Получить документ из 1С
        /// </summary>
        /// <param name="nameIni">Имя документа (файла параметров интеграции)</param>
        /// <param name="jsonRecordFromListDocuments">Запись из списка документов</param>
        public override IJsonType getDocument(string nameIni, JsonObject jsonRecordFromListDocuments)
        {
            try
            {
                // Updated first, as in the list method, so it changes even when the call fails.
                LastRequestDate = DateTime.UtcNow;
                // `cacheDoc` lives for this single call. It is handed to every attachment's
                // evaluation and checked by `calcRelatedDoc` before that method opens a referenced
                // document.
                DictJsonObject cacheDoc   = new DictJsonObject();
                // Holds one evaluated object per attachment, in record order. A record without
                // `Вложения` gives an empty array.
                JsonArray response        = new JsonArray();
                // The record comes from the list result, where `dlistToRecordSet` puts the
                // document itself first in `Вложения`, followed by any subordinate documents.
                Record    itemDocument    = Record.FromJson(jsonRecordFromListDocuments);
                
                // Если есть вложения - выделить вложения
                if (itemDocument.ContainsKey("Вложения"))
                {
                    // Получение вложенных объектов
                    RecordSet relatedDocs = (RecordSet)itemDocument.Get("Вложения"); 
                    foreach (Record relDoc in relatedDocs.GetRecordList())
                    {
                        // Each attachment id is text accepted by the `Uid` cast. Its type id is
                        // mapped back to a full type name through `types`.
                        Uid    relatedUid = (Uid)relDoc.GetString("Идентификатор");
                        
                        // `nameIni` is overwritten on each pass, so a failure message names the
                        // attachment being processed, not the map the caller passed.
                        nameIni = types.getNameById(relatedUid.idType);
                        // Keeps the text after the first dot; for example, "Документ.X" gives "X".
                        // A name without a dot is kept whole, because `IndexOf` gives -1 and the
                        // start index becomes 0.
                        nameIni = nameIni.Substring(nameIni.IndexOf(".") + 1);
                        // Добавить вложенный объект
                        response.Add(getAttachment(nameIni, relatedUid, cacheDoc));
                    }
                }
                return response;
            }
            catch (Exception ex)
            {
                throw new PluginException(string.Format("getDocument({0}): {1}.", nameIni, ex.Message), "");
            }
        }

        /// <summary>
        /// Получить вложенный объект
        /// </summary>
        private JsonObject getAttachment(string nameIni, Uid uid, DictJsonObject cacheDoc)
        {
            try
            {
                // Получить имя ini документа и ini вложенного объекта
                string typeDoc = ini.calcTorvoviaParam(nameIni, "Реестр1С_Тип");
                // Получить объек - форма документа
                JsonObject formObject   = getCacheFormObject("Документ", typeDoc, uid);
                // The object form is fetched through the cache under the 1C type name taken from
                // the map, and the whole map is then evaluated against it, starting from an empty
                // context. `calcIni` returns a `JsonObject` for both map shapes it accepts, so the
                // cast holds whenever it returns.
                JsonObject attachment   = (JsonObject)calcIni(nameIni, ini.getIniByName(nameIni), formObject, new JsonObject(), cacheDoc);
                // The attachment id is added after evaluation, so it sits next to the fields
                // computed from the map.
                attachment.Add("Идентификатор", uid.ToString());
                return attachment;
            }
            catch (Exception ex)
            {
                // Keeps the inner exception and reports the map name.
                throw new PluginException(string.Format("getAttachment({0}) -> {1}.", nameIni, ex.Message), ex, "");
            }
        }


        /// <summary>
        /// Получить объект из 1С - форма определённой страницы
        /// </summary>
        /// <param name="nameType">Имя типа</param>
        /// <param name="nameForm">Имя формы</param>
        private JsonObject getFormObject(string nameType, string nameForm, Uid uid)
        {
            try
            {
                // формировани URL для запроса
                // <host:port>/<имя базы информационной базы на сервере можно задать любое>/e1cib/logForm
                string url = string.Format("{0}{1}/e1cib/logForm", this.url, this.locale);
                // Сформировать JSON параметров для запроса
                JsonObject request = new JsonObject();
                request.Add("cmd", "query");
                // Asks for the object form `<nameType>.<nameForm>.ФормаОбъекта`, passing the
                // parameter `Ключ` with the document's type id as `#val` and its id as `val`.
                string body = @"{""root"": {" + 
                                string.Format(@"""key"": ""{0}.{1}.ФормаОбъекта"", ", nameType, nameForm) + 
                                @"""prms"": {""prm"": [{""#val"": """ + uid.idType + @""",""name"": ""Ключ"",""val"": """ + uid.idDoc + @""",}]}, ""mw"": 0, ""mh"": 0, ""cw"": 0, ""ch"": 0, ""ie9"": true, ""pres"": false, ""trdata"": false, ""cf"": false}}";
                // Выполнить HTTP-запрос
                JsonObject response = Request1CJson(true, url, request, body);
                // Формирование выходной структуры
                JsonObject jsonResponse = new JsonObject();
                // The form id identifies this opened form. It keys `formDescr` and later lets
                // `calcRelatedValue` find the field descriptions.
                jsonResponse.Add("formId", response["id"]);
                // `type` holds the type name passed as `nameForm`, not a form kind.
                jsonResponse.Add("type",   nameForm);
                // The first element of `props.v` holds the form's field values in positional
                // order. Values that come with their own type id are combined with it first.
                JsonArray array = addTypeRelatedTypeToResponse((JsonObject)((JsonArray)((JsonObject)response["props"])["v"])[0]);
                jsonResponse.Add("data", array);
                // Получить идентификатор формы (для кэширования)
                string formId = response["id"].ToString();
                // Кэширование описания данных формы
                getDescrForm(nameForm, formId, array.Count);
                return jsonResponse;
            }
            catch (Exception ex)
            {
                 // Wraps the failure with the inner exception and the type name.
                 throw new Exception(string.Format("getFormObject({0}) -> {1}.", nameForm, ex.Message), ex);
            }
        }

        /// <summary>
        /// Pairs `#v` (type ids) with `v` (values) by position and changes `v` in place. Where the
        /// type id is not "undefined" and both texts are 36 characters long, the value is replaced
        /// by `Uid.get(type, value)`. For example, a 36-character type id at position 2 with a
        /// 36-character value at position 2 yields the combined value there, while a number or a
        /// shorter text is left as it is. Without `#v`, the array is returned unchanged.
        /// </summary>
        private JsonArray addTypeRelatedTypeToResponse(JsonObject response)
        {
            JsonArray    array = (JsonArray)response["v"];
            // Для полей со связью по типу добавить сопоставление
            if (response.ContainsKey("#v"))
            {
                int i = 0;
                foreach (JsonString idForString in (JsonArray)response["#v"])
                {
                    // The type id is lowercased both for the comparison with "undefined" and for
                    // building the combined value.
                    string idForString1 = idForString.Value.ToLower();
                    if (idForString1 != "undefined" && idForString1.Length == 36 && (array[i] is JsonString && ((JsonString)array[i]).Value.Length == 36))
                        array[i] = (JsonString)Uid.get(idForString1, ((JsonString)array[i]).Value);
                    // The position advances for every type id, including skipped ones, so the
                    // pairing with `v` stays aligned.
                    i++;
                }
            }
            return array;
        }

        /// <summary>
        /// Получить описание параметров формы
        /// </summary>
        /// <param name="nameForm">Имя формы</param>
        /// <param name="formId">Идентификатор формы</param>
        /// <param name="countParam">количество параметров списка документов</param>
        private void getDescrForm(string nameForm, string formId, int countParam)
        {
            try
            {
                // Если описание уже имеется - прекратить выполнение функции
                if (formDescr.ContainsKey(formId))
                    return;

                // формировани URL для запроса
                string url = string.Format("{0}{1}/e1cib/logForm", this.url, this.locale);
                // Сформировать JSON параметров для запроса
                JsonObject request = new JsonObject();
                // Requests the data description of an opened form, sending the form id with the
                // platform and configuration versions.
                request.Add("cmd", "dataDescrWMethods");
                request.Add("formId", formId);
                request.Add("sysver", sysver);
                request.Add("confver", confver);
                // Выполнить HTTP-запрос
                JsonObject response = Request1CJson(false, url, request, null);
                // Only the `descr` part is used from here on. It is expected to contain
                // `structure` and may contain `collection`.
                response = (JsonObject)response["descr"];

                // `collection` indexes collection items by `itemType`. `structure` indexes every
                // structure entry by its final name.
                var collection = new DictJsonObject();
                var structure = new DictJsonObject();
                // Разобрать коллекции
                if (response.ContainsKey("collection"))
                {
                    // A repeated `itemType` replaces the earlier entry, because `set` is used
                    // rather than `Add`.
                    foreach (JsonObject item in (JsonArray)response["collection"])
                        collection.set(item["itemType"].ToString(), item);
                }
                // Разобрать структуру
                foreach (JsonObject item in (JsonArray)response["structure"])
                {
                    // A structure entry whose name matches a collection item type is replaced by
                    // that collection item, keyed by the item's own name, with the structure's
                    // `field` list attached. All other entries are stored under their own name.
                    if (collection.ContainsKey(item["name"].ToString()))
                    {
                        JsonObject collect = collection.get(item["name"].ToString());
                        string name = collect["name"].ToString();
                        // The field list is added to the collection item object itself, so the
                        // same object ends up in both dictionaries.
                        collect.Add("field", item["field"]);
                        structure.set(name, collect);
                    }
                    else
                        structure.set(item["name"].ToString(), item);
                }

                string key;
                string description;
                    // обработка контейнеров
               
                // Для переноса по всем вариантам структуры формы
                {
                    // `param` will map each field name to its `dataId` (position in the data
                    // array), its `typeId` (the type object) and, for table parts, a `field` table
                    // of columns.
                    var param = new JsonObject();
                    // Список параметров по умолчанию
                    var root  = new JsonArray();
                    // Наиболее вероятный
                    if (structure.ContainsKey("root.Объект"))
                    {
                        // The fields of `root.Объект` are preferred when that entry exists.
                        root  = (JsonArray)structure.get("root.Объект")["field"];
                    }
                    else if (structure.ContainsKey("root"))
                    {
                        // Otherwise the first field listed under `root` names the entry whose
                        // fields are used. If neither key exists, `root` stays empty, its count is
                        // zero, and only a `countParam` of zero passes the check below.
                        JsonArray paramSubsystem;
                        paramSubsystem  = (JsonArray)structure.get("root")["field"];
                        JsonObject jsonItem = (JsonObject)paramSubsystem[0];
                        JsonString strName = (JsonString)jsonItem["name"];
                        root            = (JsonArray)structure.get("root." + strName)["field"];
                    }
                    // Сформировать описание параметров из данных, полученных с 1С
                    // Контроль колличества
                    int count = root.Count;
                    bool checkDelete;
                    // Equal counts mean every description field maps to a value. A larger
                    // description means fields whose names start with "Удалить" are skipped. A
                    // smaller one throws. For example, six described fields against five values,
                    // one of them "УдалитьX", leaves five.
                    if (count == countParam)
                    {
                        checkDelete = false;
                    }
                    else if (count >= countParam)
                    {
                        checkDelete = true;
                    }
                    else
                        throw new Exception(string.Format("getDescrForm({0}) -> количество параметров описания меньше необходимого", nameForm));
                    {
                        // `dataId` is the index into the form's value array. A field without a
                        // name still uses up an index, while a skipped "Удалить" field does not.
                        int dataId = 0;
                        foreach (JsonObject item in root)
                        {
                            JsonObject paramData  = new JsonObject();
                            JsonObject paramType = new JsonObject();

                            // The Russian name is preferred when present, so descriptions are
                            // keyed by `nameRu` where available.
                            key = "name";
                            if (item.ContainsKey("nameRu"))
                                key = "nameRu";

                            if (!item.ContainsKey(key))
                            {
                                dataId++;
                                continue;
                            }
                            key = item[key].ToString();
                            // Пропустить кнопку удалить
                            if (checkDelete && key.StartsWith("Удалить")) {
                                continue;
                            }
                            // The type object is stored as it is. Its `__content` later carries
                            // either a registered type id or the mark added below.
                            paramType           = (JsonObject)item["type"];
                            paramData.Add("dataId", dataId);

                            // A field whose type name is itself a structure entry is a table part.
                            // Its columns are listed under `field`, each with its own row
                            // `dataId`, and the type object is marked `__content =
                            // ТабличнаяЧасть`, which `calcRelatedValue` checks.
                            if (paramType.ContainsKey("name")
                                && structure.ContainsKey(paramType["name"].ToString()) )
                            {
                                JsonObject table    = new JsonObject();
                                JsonObject paramExt = new JsonObject();
                                paramType.Add("__content", "ТабличнаяЧасть");

                                // Row indexes count only the columns kept, so they follow the
                                // column order after any "Удалить" columns are dropped.
                                int dataIdRow=0;
                                foreach (JsonObject itemRow in (JsonArray)structure.get(paramType["name"].ToString())["field"])
                                {
                                    description = "name";
                                    if (item.ContainsKey("nameRu"))
                                        description = "nameRu";
                                    // The column name is read from the row entry, using the key
                                    // chosen by checking the enclosing field.
                                    description = itemRow[description].ToString();

                                    // Пропустить кнопку удалить
                                    if (checkDelete && description.StartsWith("Удалить")) 
                                    {
                                        continue;
                                    }

                                    paramExt    = new JsonObject();
                                    paramExt.Add("typeId",  itemRow["type"]);
                                    paramExt.Add("dataId",  dataIdRow);
                                    table.Add(description,  paramExt);
                                    dataIdRow++;
                                }

                                paramData.Add("field",  table);

                            }

                            // `typeId` holds the whole type object, not only an id.
                            paramData.Add("typeId", paramType);
                            // Добавить описание в коллекцию                           
                            param.Add(key, paramData);
                            dataId++;
                        }

                    // When skipping was enabled, the number of fields kept must equal the value
                    // count. For example, six fields with one "Удалить" give five and match five
                    // values, while two "Удалить" fields would give four and throw.
                    if (checkDelete && dataId != countParam)
                        throw new Exception(string.Format("getDescrForm({0}) -> количество параметров описания не соответствует данным {1}/{2}",nameForm,dataId,countParam));

                        // The description is cached only after all checks pass. A form whose
                        // description failed stays uncached, and `calcRelatedValue` then logs the
                        // lookup and treats it as empty.
                        formDescr.set(formId, param);
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception and the type name.
                throw new Exception(string.Format("getDescrForm({0}) -> {1}.", nameForm, ex.Message), ex);
            }
        }

        /// <summary>
        /// Получить код модуля по имени
        /// </summary>
        /// <param name="moduleGroup">Группа модулей</param>
        /// <param name="moduleName">Имя модуля</param>
        /// <returns>Код модуля</returns>
        private string getModuleIdByCode(string moduleGroup, string moduleName)
        {
            // Найти модуль
            foreach (JsonObject item in (JsonArray)modules[moduleGroup])
            {
                // Scans the group's entries in order and returns the id of the first entry whose
                // `code` equals the name exactly. `modules` comes from `getModules`, so that call
                // must have run first.
                if (item["code"].ToString().Equals(moduleName))
                    return item["id"].ToString();
            }
            // With no match, null is returned and goes into the `id` request parameter unchanged.
            return null;

        }

        /// <summary>
        /// Установка параметров клиента
        /// </summary>
        private JsonObject SetLaunchClientParam()
        {
            // Calls the server method `ПараметрыРаботыКлиентаПриЗапуске` in the module found by
            // code. The single argument is a `Структура` whose properties each carry a base type
            // id from `getBasicTypes`, so `Строка`, `Булево`, `Число` and `Структура` must already
            // be set. The connection string property is built from `this.url` inside `ws="..."`.
            try
            {
                // Вызов серверного метода
                string url = string.Format("{0}{1}/e1cib/modules/call", this.url, this.locale);
                // Сформировать JSON параметров для запроса
                JsonObject request = new JsonObject();
                // Вызывается серверный модуль
                request.Add("id", getModuleIdByCode("server", "СтандартныеПодсистемыВызовСервера"));

                // Тело запроса
                string body  = @"{""root"": {""name"": ""ПараметрыРаботыКлиентаПриЗапуске""," + 
                                string.Format(@"""#param"": ""{0}""", types.getIdByName("Структура")) +
                                @",""param"": [{ ""Property"": [{""name"": ""ПолученныеПараметрыКлиента""," +
                                string.Format(@"""#Value"": ""{0}""", types.getIdByName("Структура")) +
                                @",""Value"": {""Property"": []}},{""name"": ""ПараметрЗапуска""," +
                                string.Format(@"""#Value"": ""{0}""", types.getIdByName("Строка")) +
                                @",""Value"": """"},{""name"": ""СтрокаСоединенияИнформационнойБазы""," +
                                string.Format(@"""#Value"": ""{0}""", types.getIdByName("Строка")) + @"," +
                                string.Format("\"Value\": \"ws=\\\"{0}\\\";\"", this.url) +
                                @"},{""name"": ""ЭтоВебКлиент""," + 
                                string.Format(@"""#Value"": ""{0}""", types.getIdByName("Булево")) + 
                                @",""Value"": true},{""name"": ""ЭтоВебКлиентПодMacOS""," + 
                                string.Format(@"""#Value"": ""{0}""", types.getIdByName("Булево")) + 
                                @",""Value"": false},{""name"": ""ЭтоLinuxКлиент""," + 
                                string.Format(@"""#Value"": ""{0}""", types.getIdByName("Булево")) + 
                                @",""Value"": false},{""name"": ""ИспользуемыйКлиент""," + 
                                string.Format(@"""#Value"": ""{0}""", types.getIdByName("Строка")) + 
                                @",""Value"": ""ВебКлиент.Chrome.47""},{""name"": ""СкрытьРабочийСтолПриНачалеРаботыСистемы""," + 
                                string.Format(@"""#Value"": ""{0}""", types.getIdByName("Булево")) + 
                                @",""Value"": false},{""name"": ""КаталогПрограммы""," + 
                                string.Format(@"""#Value"": ""{0}""", types.getIdByName("Строка")) + 
                                @",""Value"": """"},{""name"": ""ОперативнаяПамять""," + 
                                string.Format(@"""#Value"": ""{0}""", types.getIdByName("Число")) + 
                                @",""Value"": ""0""}]}]}}";
                // Выполнить HTTP-запрос
                return Request1CJson(true, url, request, body);
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception. `setSystemInfo` then reports it and
                // leaves `clientParam` null.
                throw new Exception(string.Format("SetLaunchClientParam: {0}.", ex.Message), ex);
            }
        }

        /// <summary>
        /// Получить uid базовых типов
        /// </summary>
        private void getBasicTypes()
        {
            // <http://<host:port>/<demo_zup>/scripts/mod_main_loader.js>
            string url      = string.Format("{0}scripts/mod_main_loader.js", this.url);
            // Loads a client script as text and takes the id that follows each literal marker with
            // `parseParamInResponse`. The script URL uses `this.url` without the locale, unlike
            // the `e1cib` calls.
            string response = Request1C(false, url);
            types.set("Строка", parseParamInResponse(response, @"K(""String"",""Строка"","""));
            types.set("Число", parseParamInResponse(response, @"K(""Number"",""Число"","""));
            types.set("Булево", parseParamInResponse(response, @"K(""Boolean"",""Булево"","""));
            types.set("Дата", parseParamInResponse(response, @"K(""Date"",""Дата"","""));

            // <http://<host:port>/<demo_zup>/scripts/mod_main_mainform.js>
            url      = string.Format("{0}scripts/mod_main_mainform.js", this.url);
            // `Структура` is taken from a second script in the same way. This method has no try
            // block, so errors reach `setSystemInfo` unwrapped.
            response = Request1C(false, url);
            types.set("Структура", parseParamInResponse(response, @"K(""Structure"",""Структура"","""));

        }

        /// <summary>
        /// Получить uid ссылочных типов
        /// </summary>
        private void getTypes()
        {
            try
            {
                // Sends the type list from the sign-in answer, so `login` must have succeeded.
                JsonObject request = new JsonObject();
                request.Add("types", user["types"].ToString());
                request.Add("sysver", sysver);

                string url = string.Format("{0}{1}/e1cib/types", this.url, this.locale);
                JsonObject response = Request1CJson(false, url, request, null);
                // `refs` lists reference kinds, each with a Russian name and a list of types.
                JsonArray   references = (JsonArray)response["refs"];

                foreach (JsonObject reference in references)
                {
                    // Removes every "Ссылка" in the name, so "ДокументСсылка" becomes "Документ".
                    // Only documents and catalogs are registered; other reference kinds are
                    // ignored.
                    string ruName = reference["ru"].ToString();
                    // удалить 'Ссылка' у найденного типа
                    ruName = ruName.Replace("Ссылка", "");

                    // Добавить
                    // Ожидаем только документы и справочники
                    if (ruName.Equals("Документ") || ruName.Equals("Справочник"))
                        types.parse_type(ruName, (JsonArray)reference["type"]);
                }
                // Enumerations are read from `enums`, separately and unconditionally, under the
                // kind name `Перечисление`.
                types.parse_type("Перечисление", (JsonArray)((JsonObject)response["enums"])["type"]);
            }
            catch (Exception ex)
            {
                // Only the message text is kept here; the inner exception is not attached.
                throw new Exception(string.Format("getTypes() -> {0}.", ex.Message));
            }
        }

        /// <summary>
        /// Получить список используемых модулей
        /// </summary>
        private void getModules()
        {
            try
            {
                JsonObject request = new JsonObject();
                // The configuration version is sent under the key `types`, as in
                // `getDescrRelatedDocuments`.
                request.Add("types", confver);
                request.Add("sysver", sysver);

                string url = string.Format("{0}{1}/e1cib/modules/defs", this.url, this.locale);
                // The whole answer replaces `modules`, and `getModuleIdByCode` then reads its
                // groups.
                modules = Request1CJson(false, url, request, null);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("getModules() -> {0}.", ex.Message));
            }
        }

        /// <summary>
        /// Получить описание списка документов
        /// </summary>
        private void getDescrListDocument(string nameTypeDoc)
        {
            // A stored `remoteKey` marks the document type as already described, so the list form
            // is requested only once per type for the object's lifetime.
            try
            {
                // Если описание уже имеется - прекратить выполнение функции
                if (formParam.get(nameTypeDoc, "remoteKey") != null)
                    return;

                // <host:port>/<имя базы информационной базы на сервере можно задать любое>/e1cib/logForm
                string url = string.Format("{0}{1}/e1cib/logForm", this.url, this.locale);
                // Сформировать JSON параметров для запроса
                JsonObject request = new JsonObject();
                request.Add("cmd", "query");
                // Asks for the list form `Документ.<type>.ФормаСписка` with no parameters.
                string body     = @"{""root"": {" + 
                                string.Format(@"""key"": ""Документ.{0}.ФормаСписка"",", nameTypeDoc) +
                                @"""prms"": {""prm"": []}, ""mw"": 0, ""mh"": 0, ""cw"": 0, ""ch"": 0, ""ie9"": true, ""pres"": false, ""trdata"": false, ""cf"": false}}";

                JsonObject response = Request1CJson(true, url, request, body);

                // `MainTable` is `altId` with its first 14 characters removed. An `altId` shorter
                // than 14 characters makes `Substring` throw.
                formParam.set(nameTypeDoc, "MainTable", response["altId"].ToString().Substring(14));
                // The answer spells the key `remotekey` in lowercase, while it is stored as
                // `remoteKey`.
                formParam.set(nameTypeDoc, "remoteKey", response["remotekey"].ToString());
                // The scheme URL is taken from the `answer` of the first `dsfd` entry. All three
                // values are then read back by `getListDocument`.
                formParam.set(nameTypeDoc, "schemeURL", ((JsonObject)((JsonObject)((JsonArray)response["dsfd"])      // список и все фильтры
                                                                              [0])["answer"])   // только ответы
                                                                              ["SchemeURL"].ToString());              // только url
            }
            catch (Exception ex)
            {
                // Only the message text is kept here; the inner exception is not attached.
                throw new Exception(string.Format("getDescrListDocument({0}) -> {1}.", nameTypeDoc, ex.Message));
            }
        }


        /// <summary>
        /// Преобразовать JSONObject на запрос dlist в рекордсет
        /// </summary>
        /// <param name="iniName">Имя карты интеграции</param>
        /// <param name="jsonData">Объект полученный с 1С на запрос dlist</param>
        /// <param name="pageSize">Размер страницы</param>
        private RecordSet dlistToRecordSet(string iniName, JsonObject jsonData, int pageSize)
        {
            // Works on `forward[0]` of the answer only. When it has no `rows`, an empty record set
            // is returned before the integration map is read.
            try
            {
                // Рекордсет для хранения результата
                RecordSet recordSet = new RecordSet();
                // Если нет записей - возврат пустого рекордсет 
                if (!((JsonObject)((JsonArray)jsonData["forward"])[0]).ContainsKey("rows"))
                    return recordSet;

                // Карта интеграции
                JsonObject iniFile           = ini.getIniByName(iniName);
                // Описание записей
                JsonArray paramDocument      = (JsonArray) ((JsonObject)((JsonArray)((JsonObject)((JsonObject)((JsonArray)jsonData["forward"])[0])["dataDescr"])["structure"])[0])["field"];
                // Записи
                JsonArray rows               = (JsonArray)((JsonObject)((JsonArray)jsonData["forward"])[0])["rows"];
                // Объект с описанием List
                JsonObject paramList         = (JsonObject)((JsonObject)iniFile["СписокДокументов"])["Данные"];
                // типы данных возможные в документе
                JsonArray refTypes           = (JsonArray)((JsonObject)jsonData["refs"])["item"];

                // Each `descrDoc` entry is a small array: the column index in a row, the map key,
                // and optionally the reference type id whose display texts replace the value.
                JsonArray descrDoc               = new JsonArray();
                // Stays null unless the map's list section has both `Идентификатор` and `Вложения`
                // and the latter's value has `Подчиненные`; only then are subordinate documents
                // requested.
                JsonObject descrRelatedDocuments = null;

                // Кэш для хранения представления данных справочников и перечислений
                Dictionary<string, Dictionary<string, string>> dictionaryTypesUid = new Dictionary<string, Dictionary<string, string>>();
                    
                // Получить имя параметра описывающего вложенные документы
                if (paramList.ContainsKey("Идентификатор") && paramList.ContainsKey("Вложения"))
                {
                    // Holds the subordinate-document description from the map, read only when both
                    // keys above are present.
                    JsonObject paramAttachment = (JsonObject)((JsonObject)paramList["Вложения"])["Значение"];
                    if (paramAttachment.ContainsKey("Подчиненные"))
                        descrRelatedDocuments = (JsonObject)paramAttachment["Подчиненные"];
                }

                // Описание списка документов
                foreach (JsonObject item in refTypes)
                {
                    // Описание элементов справочника                 
                    Dictionary<string, string> items = new Dictionary<string, string>();
                    // Дать имена элементам
                    foreach (JsonObject itemList in (JsonArray)item["ref"])
                    {
                        // `refs.item` lists, for each reference type id, the ids present in the
                        // page and their display texts. These tables turn reference values into
                        // readable names. A repeated id within one type, or a repeated type id,
                        // makes `Dictionary.Add` throw.
                        items.Add(itemList["id"].ToString(), itemList["__content"].ToString());
                    }
                    // Добавить
                    dictionaryTypesUid.Add(item["typeId"].ToString(), items);
                }// цыкл типов документа

                // `index` is reused: first as a column position, then as a row counter.
                int index;
                // Типы данных в описании списка документами
                foreach (string type in (paramList).Keys)
                {
                    // Если Вложения - пропусть элемент
                    if (type.Equals("Вложения"))
                        continue;
                    // Индекс типа
                    index          = 0;
                    // текст типа
                    string descriptionValueType = Ini.calcTorvoviaValue(((JsonObject)paramList[type])["Значение"].ToString());
                    // Ищем тип в ini
                    foreach (JsonObject item in paramDocument)
                    {
                        // The map value, passed through `Ini.calcTorvoviaValue`, is compared with
                        // each column's `nameRu`. The first matching column wins and `index` is
                        // its position. Map keys with no matching column get no entry and never
                        // appear in the records.
                        if (descriptionValueType.Equals(item["nameRu"].ToString()))
                        {
                            // Не описано иначе
                            JsonArray paramPosition = new JsonArray();
                            // The column position comes first and the map key second;
                            // `dlistToRecordSet` reads them back by these positions.
                            paramPosition.Add(index);
                            paramPosition.Add(type);
                            // если есть спец параметр описывающий тип
                            if (item.ContainsKey("type"))
                            {
                                // The column's type id is added as a third element only when the
                                // page's `refs` has a table for it, which switches on display-text
                                // lookup below.
                                string paramValueName = ((JsonObject)item["type"])["__content"].ToString();
                                if (dictionaryTypesUid.ContainsKey(paramValueName))
                                    paramPosition.Add(paramValueName);
                            }
                            // Добавить позицию
                            descrDoc.Add(paramPosition);
                            // Stops at the first match, so a repeated `nameRu` later in the
                            // description is ignored.
                            break;
                        }
                        // Counts non-matching columns so that `index` equals the matching column's
                        // position.
                        index++;
                    }
                }

                // Вывести данные из rows
                index = 0;
                // Rows are processed in server order.
                foreach (JsonObject item in rows)
                {
                    // The title starts empty and gets its first text only from an `Идентификатор`
                    // column that has a type table.
                    string namePagination = "";

                    // Rows are numbered from 1. The row numbered `pageSize + 1` ends the loop, so
                    // at most `pageSize` records are returned. For example, a page size of 10 with
                    // 11 rows keeps 10.
                    index++;
                    if (index > pageSize)
                         return recordSet;

                    // The row's values sit in `v` and are addressed by the column positions
                    // gathered above.
                    JsonArray row  = (JsonArray)item["v"];
                    // Новая запись
                    Record itemRecord = new Record();

                    // Кэш для хранения связей
                    Dictionary<string, string> dictionaryUid = new Dictionary<string, string>();
                    // Заполнение записи
                    foreach (JsonArray param in descrDoc)
                    {
                        // The value is taken as text from the column position, whatever its JSON
                        // type.
                        string val = row[(Int32)(JsonNumber)param[0]].ToString();
                        // Если присутствует ссылка на тип
                        if (param.Count > 2)
                        {
                            // Если нашли идентификатор документа
                            if (param[1].ToString().Equals("Идентификатор"))
                            {
                                // Формирование возвращаемого значения
                                namePagination = dictionaryTypesUid[param[2].ToString()][val];
                                // The identifier becomes "<type id>:<value>", and the display text
                                // of that reference becomes the start of the title.
                                val = param[2].ToString() + ":" + val;
                            }
                            // Иначе - документ - тип 1С
                            else
                            {
                                // Other typed columns are replaced by their display text. A value
                                // missing from the table throws `KeyNotFoundException`, which
                                // fails the whole list.
                                val = dictionaryTypesUid[param[2].ToString()][val];
                            }

                        }
                        // Если явного указание на тип не задано - попытаться самим идентифицировать значение
                        else
                        {
                            // An untyped column is formatted only when its map entry gives both
                            // `Тип` and `Формат`, through `calcValue` with "<Тип>.<Формат>", for
                            // example "Дата.ДФ=dd.MM.yyyy".
                            JsonObject descr = (JsonObject)paramList[param[1].ToString()];
                            if (descr.ContainsKey("Тип") && descr.ContainsKey("Формат"))
                                val = ((JsonString)calcValue((JsonString)val, 
                                                             descr["Тип"].ToString() + "." + descr["Формат"].ToString(), 
                                                             null)).Value;
                        }


                        // добавить значения в рекорд
                        itemRecord.Add(param[1].ToString(), val, StringFieldType.FieldString);
                    }

                    // Сформировать описание в Record
                    RecordSet dataRelatedDocuments = new RecordSet();
                    // Если есть суммы - добавить
                    if (paramList.ContainsKey("Сумма"))
                    {
                        // With `Сумма` in the map, the title gets " на сумму <sum>" followed by
                        // the record's currency, or "руб." when there is no currency. For example,
                        // a title "X" with sum "100.00" and no currency gives "X на сумму 100.00
                        // руб.".
                        namePagination = namePagination + string.Format(" на сумму {0}", itemRecord.GetString("Сумма"));
                        // The currency is used only when the map asks for it and the record
                        // actually has that field.
                        if (paramList.ContainsKey("Валюта") && itemRecord.Keys.Contains("Валюта"))
                            namePagination = namePagination + string.Format(" {0}", itemRecord.GetString("Валюта"));
                        else
                            namePagination = namePagination + string.Format(" {0}", "руб.");
                    }

                    // Each record gets an attachment entry for the document itself, holding its id
                    // and the built title. `getDocument` therefore evaluates the listed document
                    // first and then any subordinates.
                    Record rec = new Record();
                    // попробовать получить наиболее полное описание 
                    rec.Add("Идентификатор", itemRecord.GetString("Идентификатор"), StringFieldType.FieldString);
                    // The title is empty when the map has neither a typed `Идентификатор` column
                    // nor `Сумма`.
                    rec.Add("Название", namePagination, StringFieldType.FieldString);
                    dataRelatedDocuments.AddRecord(rec);
                    
                    // Если есть вложенные документы, получить реестр - нет - добавить к текущей записи
                    if (descrRelatedDocuments != null)
                    {
                        // Subordinate documents are appended to the same record set after the
                        // document's own entry.
                        dataRelatedDocuments = getRelatedDocuments(descrRelatedDocuments, itemRecord.GetString("Идентификатор"), dataRelatedDocuments);
                    }
                    // Добавить вложенные
                    itemRecord.Add("Вложения", dataRelatedDocuments);
                    // The record keeps the listed fields plus `Вложения`.
                    recordSet.AddRecord(itemRecord);
                }// конец обработчика записей

                // вернуть данные
                return recordSet;                
            }                
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception.
                throw new Exception(string.Format("dlistToRecordSet() -> {0}.", ex.Message), ex);
            }
        }

        /// <summary>
        /// Получить так же подчиненные документы
        /// </summary>
        /// <param name="relatedTypes">Типы документов которые требуется найти</param>
        /// <param name="id">Текущий идентификатор документа</param>
        /// <param name="relatedDocs">Переданные - найденные ранее документы</param>
        private RecordSet getRelatedDocuments(JsonObject relatedTypes, string id, RecordSet relatedDocs)
        {
            try
            {
                // Получить описание ссылки на документ
                Uid descrDoc                = (Uid)id;
                // Созать ссылку на текущий рекордсет
                RecordSet result            = relatedDocs;

                // Сразу можно задать имя формы иди получить её
                string nameForm             = "СтруктураПодчиненности";

                // сформировани URL для запроса
                // <host:port>/<имя базы информационной базы на сервере можно задать любое>/e1cib/logForm
                string url = string.Format("{0}{1}/e1cib/logForm", this.url, this.locale);
                // Сформировать JSON параметров для запроса
                JsonObject request = new JsonObject();
                // The body below opens the common form `СтруктураПодчиненности`, filtered on the
                // given document through `ОбъектОтбора`.
                request.Add("cmd", "query");
                string body  = @"{""root"": {""key"": ""ОбщаяФорма.СтруктураПодчиненности"",""prms"": {""prm"": [{""#val"": """ + descrDoc.idType + 
                               @""",""name"": ""ОбъектОтбора"",""val"": """ + descrDoc.idDoc + @""",}]}, ""mw"": 0, ""mh"": 0, ""cw"": 0, ""ch"": 0, ""ie9"": true, ""pres"": false, ""trdata"": false, ""cf"": false}}";
                // Выполнить HTTP-запрос для получения формы
                JsonObject response = Request1CJson(true, url, request, body);
                // Each opening yields a new form id. `getDescrRelatedDocuments` caches
                // descriptions under that id, so a description cached for one opening is not found
                // again for a later one.
                string formId       = response["id"].ToString();
                // Если имеется ссылающиеся документы
                if (!((JsonObject)((JsonArray)((JsonObject)response["props"])["v"])[0]).ContainsKey("item"))
                    return result;
                // The subordinate items come from the first element of `props.v`. When that
                // element has no `item`, the incoming set is returned unchanged.
                JsonArray newDocs   = (JsonArray)((JsonObject)((JsonArray)((JsonObject)response["props"])["v"])[0])["item"];

                // Получить описание новых полей
                JsonObject descrRelatedDoc  = getDescrRelatedDocuments(nameForm, formId);
                // Имена должны соответствовать именам в relatedTypes
                // Получить uid наименований
                Dictionary <string, string> nameForUid = new Dictionary<string, string>();
                // Only document types named in the map that resolve to a type id are accepted. The
                // lookup is keyed by that id so rows can be matched on their `#v` type. Two names
                // resolving to the same id would make `Add` throw.
                foreach (string name in relatedTypes.Keys)
                {
                    // Names are resolved as `Документ.<name>`, the same form used for the list's
                    // key type.
                    string id1C = types.getIdByName(string.Format("Документ.{0}", name));
                    if (id1C != null)
                        nameForUid.Add(id1C, name);
                }

                // Each item is one subordinate document row, with type ids in `#v` and values in
                // `v`.
                foreach (JsonObject item in newDocs)
                {
                    // Если есть вложения вида вид и значение
                    string type  = ((JsonArray)item["#v"])[Convert.ToInt32(descrRelatedDoc["Ссылка"].ToString()) - 1].ToString().ToLower();
                    // Column ids in the description are one-based, so one is subtracted to index
                    // `v` and `#v`. For example, a `Ссылка` id of "3" reads element 2.
                    string value = ((JsonArray)item["v"])[Convert.ToInt32(descrRelatedDoc["Ссылка"].ToString()) - 1].ToString();
                    // `Представление` gives the display text used as the attachment title.
                    string nameDoc = ((JsonArray)item["v"])[Convert.ToInt32(descrRelatedDoc["Представление"].ToString()) - 1].ToString();
                    // The match uses the default case-sensitive dictionary comparison against the
                    // lowercased type id from the row.
                    if (nameForUid.ContainsKey(type))
                    {
                        Record  attach = new Record();
                        // The attachment id is built with `Uid.get`, the same call
                        // `addTypeRelatedTypeToResponse` uses for typed values.
                        attach.Add("Идентификатор", Uid.get(type, value), StringFieldType.FieldString);
                        attach.Add("Название", nameDoc, StringFieldType.FieldString);
                        // The attachment is added to the same set passed in, so the caller's
                        // entries stay first.
                        result.AddRecord(attach);
                    }
                }
            
                // Returns the set that was passed in, now possibly longer.
                return result;
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception and the document id.
                throw new Exception(string.Format("getRelatedDocuments({1}) -> {0}.", ex.Message, id), ex);
            }
        }

        /// <summary>
        /// Добавить описание связи документов
        /// </summary>
        /// <param name="nameForm">Имя формы</param>
        /// <param name="formId">Идентификатор формы</param>
        private JsonObject getDescrRelatedDocuments(string nameForm, string formId)
        {
            try
            {
                // Если описание уже имеется - прекратить выполнение функции
                if (formDescr.ContainsKey(formId))
                    return formDescr.get(formId);

                // формировани URL для запроса
                // Получить форму с получением её описания
                JsonObject request = new JsonObject();
                // Requests the data description of the opened form, in the same way as
                // `getDescrForm`.
                request.Add("cmd", "dataDescrWMethods");
                request.Add("formId", formId);
                request.Add("types", confver);
                request.Add("sysver", sysver);

                string url = string.Format("{0}{1}/e1cib/logForm", this.url, this.locale);
                // The answer's `descr.structure` is searched for the item entry of the
                // subordinate-document tree.
                JsonObject response = Request1CJson(false, url, request, null);
                // Найти структуру формы
                JsonArray structureForm = (JsonArray)((JsonObject)response["descr"])["structure"];
                // Результирующая структура
                JsonObject resultDescr = new JsonObject();

                foreach (JsonObject item in structureForm)
                {
                    // Only the item entry of `ДеревоПодчиненныеДокументы` is used; its fields give
                    // the column names.
                    if (item["name"].ToString().Equals("root.ДеревоПодчиненныеДокументы.item"))
                    {
                        foreach (JsonObject row in (JsonArray)item["field"])
                        {
                            // Maps each column name to its id as text; `getRelatedDocuments` reads
                            // `Ссылка` and `Представление` from this map.
                            resultDescr.Add(row["name"].ToString(), row["id"].ToString());
                        }// Цыкл сбор описания формы
                        // The description is cached only when the entry was found. Otherwise an
                        // empty object is returned and nothing is cached, so the next call asks
                        // the server again.
                        formDescr.set(formId, resultDescr);
                        // Stops at the first matching entry, so later entries with the same name
                        // are ignored.
                        break; // только описание
                    }
                }// цыкл перебор элементов описания
                // Возвращаемое значение
                return resultDescr;
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception and the form name.
                throw new Exception(string.Format("getDescrRelatedDocuments({1}) -> {0}.", ex.Message, nameForm), ex);
            }
        }

        // Обработка типов

        /// <summary>
        /// Преобразовать описание импорта в JSON-формат 1С
        /// </summary>
        /// <param name="name">имя описателя</param>
        /// <param name="parent">Описание (данные) в ini</param>
        /// <param name="dataDoc">Данные с 1С</param>
        /// <param name="BaseContext">Контекст - описание и данные элементов объекта "Заполнение" верхнего уровня</param>
        /// <param name="cacheDoc">Кэш ранее установленных типов объекта</param>
        public IJsonType calcIni(string name, IJsonType parent, JsonObject dataDoc, JsonObject BaseContext, DictJsonObject cacheDoc)
        {
            try
            {
                // Each computed entry is written into `context` by `calcElement`, so later entries
                // at the same level can refer to earlier ones by name.
                JsonObject context = Ini.copyJson(BaseContext);
                JsonObject result  = new JsonObject();
                // Для каждой записи определить тип и описание
                if (parent is JsonObject)
                {
                    // Handles the map shape where each key except `СписокДокументов` describes one
                    // output entry. Entries are computed in key order, which sets what is
                    // available to later references.
                    foreach (string key in ((JsonObject)parent).Keys)
                    {
                        // Обработка именно записи с описанием, а не закрытого по результату
                        if (!key.Equals("СписокДокументов"))
                        {
                            // Every entry must be an object; any other shape makes the cast throw.
                            JsonObject param = (JsonObject)((JsonObject)parent)[key];

                            IJsonType elementValue;
                            // An entry with `Значение` passes only that value on. An entry without
                            // it passes itself whole and is then handled by its shape in
                            // `calcElement`.
                            if (param.ContainsKey("Значение"))
                                elementValue = param["Значение"];
                            else
                                // Запись реестра вложенных документов не описана в ini файле
                                elementValue = ((JsonObject)parent)[key];
                            // Произвести расчет элемента
                            calcElement(param, key, elementValue, dataDoc, context, result, cacheDoc);
                        }
                    }
                    // Returns a new object holding only the entries computed at this level.
                    return result;
                }

                // Handles the array shape built by `calcTablDoc` callers and `calcSelect`, in
                // which each item carries `Имя` and `Значение`.
                if (parent is JsonArray)
                {
                    foreach (JsonObject item in (JsonArray)parent)
                    {
                        string key = item["Имя"].ToString();
                        IJsonType elementValue = item["Значение"];
                        // The item itself doubles as the element description, so its `Тип` and
                        // `Формат` keys steer `calcElement`.
                        calcElement(item, key, elementValue, dataDoc, context, result, cacheDoc);
                    }
                    return result;
                }

                // Any other shape throws. A null `parent` fails earlier, when `GetType` is called
                // for the message.
                throw new Exception(string.Format("calcIni({1}) -> незнакомый тип {0}", parent.GetType().Name, name));
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception and the descriptor name, so nested
                // failures show the whole path of names.
                throw new Exception(string.Format("calcIni({1}) -> {0}.", ex.Message, name), ex);
            }
        }

        /// <summary>
        /// Computes one map entry and stores it under its key in both `result` and `context`. Typed
        /// entries handle table-part selections and dates, entries with `Формат` are treated as
        /// numbers, and the rest are chosen by the value's shape: a string is a single source, an
        /// object is a nested group.
        /// </summary>
        private void calcElement(JsonObject element,
                                 string elementKey,
                                 IJsonType elementValue,
                                 JsonObject dataDoc, JsonObject context,
                                 JsonObject result,
                                 DictJsonObject cacheDoc)
        {
            try
            {             
                // Типизированные объекты
                if (element.ContainsKey("Тип"))
                {
                    IJsonType res;
                    // `Тип` values other than these two fall through to the `Формат` and shape
                    // checks below.
                    switch (element["Тип"].ToString())
                    {
                        // Отбор таблицы документа (по умолчанию последняя строка)
                        case "ТабличнаяЧасть":
                            // обработка элемментов "выборки"
                            if (element.ContainsKey("Отбор_Вид"))
                            {
                                // Picks the first table row whose filter fields match, as built by
                                // `calcSelect`.
                                res = calcSelect(element, elementKey, elementValue, dataDoc, context, result, cacheDoc);
                                result.Add(elementKey, res);
                                context.Add(elementKey, res);
                                return;
                            }
                            // Отбор по номеру строки
                            if (element.ContainsKey("Отбор_НомерСтроки"))
                            {
                                // Picks a row by its position given in `Отбор_НомерСтроки`.
                                res = calcSelectNumber(element, elementKey, elementValue, dataDoc, context, result, cacheDoc);
                                result.Add(elementKey, res);
                                context.Add(elementKey, res);
                                return;
                            }
                            // A table part with neither selection key produces nothing: the key is
                            // left out of both `result` and `context`.
                            return;
                        // Дата
                        case "Дата":
                            // The source is computed first, then formatted with `Дата.<Формат>`
                            // when a format is given. Empty text skips formatting; for example,
                            // `Формат` "ДФ=dd.MM.yyyy" gives the type "Дата.ДФ=dd.MM.yyyy".
                            res = calcSource(elementKey, elementValue, dataDoc, context, cacheDoc);
                            if (element.ContainsKey("Формат") && res.ToString() != "")
                                res = calcValue(res, "Дата." + element["Формат"].ToString(), cacheDoc);
                            result.Add(elementKey, res);
                            context.Add(elementKey, res);
                            return;
                    }
                }

                // обработка типизированных простых типов
                if (element.ContainsKey("Формат"))
                {
                    // Any entry with `Формат` that no `Тип` branch handled is formatted as a
                    // number with `Число.<Формат>`. For example, "ЧДЦ=2;" gives two decimal
                    // places.
                    IJsonType res = calcSource(elementKey, elementValue, dataDoc, context, cacheDoc);
                    res = calcValue(res, "Число." + element["Формат"].ToString(), cacheDoc);
                    result.Add(elementKey, res);
                    context.Add(elementKey, res);
                    return;
                }
                // Смотрим тип элемента - простой и суммарный
                string strTypeElement = elementValue.GetType().Name;
                // The branch is chosen by the runtime class name of the value, so only
                // `JsonString` and `JsonObject` are accepted.
                switch (strTypeElement)
                {
                    // Простой тип
                    case "JsonString":
                        {
                            // A plain source. `AddJson` overwrites an existing key, unlike the
                            // `Add` calls used in the typed branches.
                            IJsonType res = calcSource(elementKey, elementValue, dataDoc, context, cacheDoc);
                            // результат расчетов положить в возвращаемое значение
                            AddJson(result,     elementKey, res);
                            // и в контекст для расчета
                            AddJson(context,    elementKey, res);
                            break;
                        }

                    // Сложный тип
                    case "JsonObject":
                        // A nested group. Each of its keys is computed and added to one object
                        // under `elementKey`.
                        JsonObject jsonObjectElement = (JsonObject)elementValue;

                        // Создать новые результаты
                        JsonObject  jsonResult       = new JsonObject();

                        // Если раньше были заданы ранее атрибуты - при объединении сохранить
                        if (!result.ContainsKey(elementKey))
                            result.Add(elementKey, new JsonObject());

                        // Existing objects are kept, so two map entries with the same key merge
                        // their keys into one object.
                        if (!context.ContainsKey(elementKey))
                            context.Add(elementKey, new JsonObject());

                        // Обработка элементов
                        foreach (string key in jsonObjectElement.Keys)
                        {
                            IJsonType param;
                            // Если не строка а свойство верхнего уровня
                            if (Ini.checkTableDoc(jsonObjectElement[key]))
                            {
                                // Table-shaped values are computed per row. `СвязанныеДокументы`
                                // is routed to the subordinate-document variant.
                                if (key == "СвязанныеДокументы")
                                    param = calcRelatedTablDoc(key, jsonObjectElement[key], dataDoc, context, cacheDoc);
                                else 
                                    param = calcTablDoc(key, jsonObjectElement[key], dataDoc, context, cacheDoc);
                            }
                            else
                            { 
                                // A non-table group is computed as its own map. For
                                // `СвязанныеДокументы`, its `ТаблДок_ДокументОснование` entry,
                                // which must be an object with `uid` and `type`, is then expanded
                                // by `calcRelatedDoc`.
                                param = calcIni(key, jsonObjectElement[key], dataDoc, context, cacheDoc);
                                if (key == "СвязанныеДокументы")
                                {
                                    JsonObject tDoc = (JsonObject)param;
                                    tDoc = (JsonObject)tDoc["ТаблДок_ДокументОснование"];
                                    param = calcRelatedDoc(tDoc, cacheDoc);
                                }
                            }
                            ((JsonObject)result[elementKey]).Add(key, param);
                            ((JsonObject)context[elementKey]).Add(key, param);
                        }
                        // присвоить значения
                        break;

                    // Иначе - ошибка в файле описания
                    default:
                        // Any other value shape is treated as an error in the settings file.
                        throw new Exception(string.Format("calcElement({0}) -> некорректное описание параметра в файле настроек", elementKey));
                }
                return;
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception and the entry key.
                throw new Exception(string.Format("calcElement({1}) -> {0}.", ex.Message, elementKey), ex);
            }
        }
        /// <summary>
        /// Добавить в таблицу
        /// </summary>
        /// <param name="destination">Куда добавлять</param>
        /// <param name="key">Ключ</param>
        /// <param name="value">Значение</param>
        private void AddJson(IJsonType destination, string key, IJsonType value)
        {
            try
            {
                // The destination must be a `JsonObject`; any other type makes the cast throw,
                // which is reported with the key.
                JsonObject dest = (JsonObject)destination;
                // проверка, что уже не существует
                if (dest.ContainsKey(key))
                    dest[key] = value;
                else
                    dest.Add(key, value);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("AddJson({1}) -> {0}.", ex.Message, key), ex);
            }
        }

        /// <summary>
        /// Посчитать значение, которое задано через ссылку
        /// </summary>
        /// <param name="elementKey">имя описателя</param>
        /// <param name="elementValue">Описание (данные) в ini</param>
        /// <param name="dataDoc">Данные с 1С</param>
        /// <param name="context">Контекст - описание и данные элементов объекта "Заполнение" верхнего уровня</param>
        /// <param name="cacheDoc">Кэш ранее установленных типов объекта</param>
        private IJsonType calcRelatedValue(string elementKey, IJsonType elementValue, JsonObject dataDoc, JsonObject context, DictJsonObject cacheDoc)
        {
            try
            {
                string   paramExt = elementValue.ToString();
                    // Вывод из контекста
                string[] parts    = paramExt.Split('.'); 
                // Expects "[name].field". Brackets are removed from the first part with
                // `Substring(1, length - 2)`, so "[A].B" gives the context name "A" and the field
                // "B". Text without a dot makes `parts[1]` throw.
                string varName    = parts[0].Substring(1,parts[0].Length-2);
                // Three early exits return empty text: the name is not in the context, the context
                // entry is an empty string, or the entry is an object without an array `data`. A
                // non-empty string entry returns the reference text unchanged.
                string field      = parts[1];

                // Проверка наличия объекта в контексте или значение пустое (не установлено)
                if (!context.ContainsKey(varName))
                    return (JsonString)"";

                // Проверит тип в контексте - непосредственное значение
                if (context[varName] is JsonString)
                {               
                    // Если некорректное значение в контексте - вернуть "" (всегда имя поля)
                    if (context[varName].ToString().Equals(""))
                        return (JsonString)"";
                    else
                        return elementValue;
                }

                // Поиск значения по полю
                JsonObject var = (JsonObject)context[varName];

                // Это значение необходимо только для типа ТаблДок_ФайлыДополнительныхРеквизитов
                // Проверка описания как корректного типа
                if (!var.ContainsKey("data") || !(var["data"] is JsonArray))
                    return (JsonString)"";

                // Тип результата типа JsonArray {dataId, JsonObject param}
                string type = ((JsonString)var["type"]).Value;

                // Проработать описание в случае обращения к табличной части
                JsonObject descr;
                // An object with `descr` comes from `calcSource`, `calcTablDoc` or the selection
                // methods. For table parts, the column description is under `descr.field`;
                // otherwise the field is looked up directly, and a missing field gives empty text.
                if (var.ContainsKey("descr"))
                {
                    if (type == "ТабличнаяЧасть")
                        descr = (JsonObject)((JsonObject)((JsonObject)var["descr"])["field"])[field];
                    else
                    {
                        if (((JsonObject)var["descr"]).ContainsKey(field))
                           descr = (JsonObject)((JsonObject)var["descr"])[field];
                        else 
                            return (JsonString)"";
                    }
                }
                else
                {
                    // An object without `descr` is a reference built by `calcValue`. Its form id
                    // leads to the description cached by `getDescrForm`.
                    string formId = ((JsonString)var["formId"]).Value;

                    // A form whose description failed or was never read is logged and treated as
                    // empty, not as an error.
                    if (!formDescr.ContainsKey(formId))
                    {
                        // Может быть такое, что форма может быть считана, НО
                        // При формировании выборки вложенных документов при получении описания формы появилась ошибка - в этом случае forml непустой, но не содержит описания
                        Log.WriteError(string.Format("calcRelatedValue({0}) -> Обращение к несуществующему описанию объекта", elementValue.ToString()));
                        return (JsonString)"";
                    }

                    // The cached description maps field names to `dataId` and `typeId`, as built
                    // by `getDescrForm`.
                    descr = formDescr.get(formId);
                    if (!descr.ContainsKey(field))
                    {
                        Log.WriteError(string.Format("calcRelatedValue({0}) -> Отсутствует описание элемента", field));
                        return (JsonString)"";
                    }
                    descr = (JsonObject)descr[field];
                }

                // получить значение
                IJsonType param = ((JsonArray)var["data"])[Convert.ToInt32(descr["dataId"].ToString())];

                // Хранилище реквизитов - если нет типа - таблица
                string idType = ((JsonString)((JsonObject)descr["typeId"])["__content"]).Value;
                // When the field's type id is not a registered reference type, the value is either
                // a table part or a value carrying its own type id.
                if (!types.ContainsId(idType))
                {
                    // Если Табличная часть - разные формы представления
                    // Если Тип ТаблДок_ФайлыДополнительныхРеквизитов
                    if (idType == "ТабличнаяЧасть")
                    {
                        // A table part is returned as `data` plus `descr`. Rows are included only
                        // when its `count` is positive; otherwise `data` is an empty array, so row
                        // loops run zero times.
                        JsonObject extData = (JsonObject)param;
                        JsonObject ext      = new JsonObject();
                        if (Convert.ToInt32(extData["count"].ToString()) > 0)
                        {
                            ext.Add("data",     extData["item"]);
                            ext.Add("descr",    descr);
                        }
                        else
                        {
                            ext.Add("data",     new JsonArray());
                            ext.Add("descr",    descr);
                        }
                        return ext;
                    }
                    // Вставлен uid
                    string newUid = null;
                    // Only string values can carry an embedded type id; any other value falls to
                    // the error branch below.
                    if (param is JsonString)
                        newUid = ((JsonString)param).Value;

                    // A 73-character text is split into 36 characters of type id, one separator
                    // character, and 36 characters of value. The split is used only when that type
                    // id is registered.
                    if (newUid != null && newUid.Length == 73 && types.ContainsId(newUid.Substring(0, 36)))
                    {
                        idType = newUid.Substring(0, 36);
                        param = (JsonString)newUid.Substring(37);
                    }
                    else
                    {
                        // Незарегистрированный uid типа
                        Log.WriteError(string.Format("calcRelatedValue({0}) -> Незарегистрированный тип у {1}", elementKey, paramExt));
                        // An unknown embedded type is logged and treated as empty rather than
                        // failing the document.
                        return (JsonString)"";  
                    }
                }

                // The type's full name, for example "Справочник.X", tells `calcValue` how to
                // expand the value.
                string typeName = types.getNameById(idType);
                IJsonType value ;
                // `WebCash` is keyed by the raw value text and lives as long as the object, across
                // calls. A hit skips `calcValue`, and with it any form request.
                if (WebCash.ContainsKey(param.ToString()))
                {
                    value = WebCash.Get(param.ToString());
                }
                else
                {
                    // Expands the value by type; document and catalog references open their form
                    // through `getCacheFormObject`.
                    value = calcValue(param, typeName, cacheDoc);

                    // Only expanded references carrying `uid` are cached. Empty references and
                    // simple values are computed again on each use.
                    if (value is JsonObject && ((JsonObject)value).ContainsKey("uid") )
                        WebCash.Set(param.ToString(), value);
                }
                // The result is either text or a reference object that can be used for further
                // field lookups.
                return value;
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception and the entry key.
                throw new Exception(string.Format("calcRelatedValue({1}) -> {0}.", ex.Message, elementKey), ex);
            }
        }

        // Посчитать значение simpleSource
        private IJsonType calcSource(string elementKey, IJsonType elementValue, JsonObject dataDoc, JsonObject context, DictJsonObject cacheDoc)
        {
            try
            {
                // The first character chooses the source kind. An empty description makes
                // `Substring` throw.
                string   paramDescr = elementValue.ToString();
                // Вида 'константа'
                string firstChar = paramDescr.Substring(0, 1);
                switch (firstChar)
                {
                    // A quoted literal: `calcValue` with "СБИС" strips one character at each end,
                    // so "'ABC'" gives "ABC".
                    case "'":
                        // Вернуть непосредственное значение
                        return calcValue(elementValue, "СБИС", cacheDoc);

                    // [ДокументПодчиненный.ДокументОснование]
                    case "[":
                        // A bracketed reference is resolved against the context.
                        return calcRelatedValue(elementKey, elementValue, dataDoc, context, cacheDoc);

                    // {VT1}
                    case "{":
                        // A text starting with "{" is returned unchanged.
                        return elementValue;
                }


                // Разбор на составляющие
                string[] parts = paramDescr.Split('.');

                // Первый вариант описания
                    // Документ.<Имя типа>
                JsonObject jsonResult = new JsonObject();
                // Any other description is split on dots, and its first word picks the source:
                // `Документ` is the current form with its cached description; `Перечисление` and
                // `Справочник` give an empty placeholder of that type; `Константа` and
                // `РегистрыСведений` give empty text. Any other word throws.
                switch (parts[0])
                {
                    // Найден объект справочник или документ (их общий признак: data и formId)
                    case "Документ":
                        jsonResult.Add("data",      dataDoc["data"]);
                        jsonResult.Add("formId",    dataDoc["formId"]);
                        // The description was cached by `getFormObject` when the form was opened,
                        // so it is available for lookups by field name.
                        jsonResult.Add("descr",     formDescr.get(((JsonString)dataDoc["formId"]).Value));
                        jsonResult.Add("type",      parts[1]);
                        return jsonResult;

                    // Найден объект перечисление
                    //          справочник
                    case "Перечисление":
                    // The placeholder has empty `data`, so later field lookups on it find no array
                    // and give empty text.
                    case "Справочник":
                        jsonResult.Add("data",      (JsonString)"");
                        jsonResult.Add("type",      parts[1]);
                        return jsonResult;
                    // Для констант или регистров сведениий вернуть "" - источник не присваиваться при расчете    
                    case "Константа" :
                    case "РегистрыСведений":
                        // These sources produce no value during evaluation.
                        return (JsonString)"";
                }

                // Иначе - ошибка в файле описания
                throw new Exception(string.Format("calcSource({0}) -> некорректное описание параметра в файле настроек", elementKey));
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("calcSource({1}) -> {0}.", ex.Message, elementKey), ex);
            }
        }

        /// <summary>
        /// Computes a table-part map, an array of `Имя`/`Значение` items, once per table row. The
        /// first item names the source. Its full table is stored in the caller's `baseContext`
        /// under that name, while the local copy holds the same description with `data` swapped to
        /// each row's `v` before the whole array is computed. Returns one result per row, or empty
        /// text when the source is plain text.
        /// </summary>
        private IJsonType calcTablDoc(string name, IJsonType parent, JsonObject dataDoc, JsonObject baseContext, DictJsonObject cacheDoc)
        {
            try
            {
                // The rows are swapped into this context only, so the caller's `baseContext` keeps
                // the full table.
                JsonObject context = Ini.copyJson(baseContext);
                // Получить описательную часть
                JsonObject param = ((JsonObject)((JsonArray)parent)[0]);
                string     key   = ((JsonString)param["Имя"]).Value;
                // The source is usually a bracketed reference that resolves to a table part from
                // `calcRelatedValue`.
                IJsonType  source = calcSource(key, param["Значение"], dataDoc, context, cacheDoc);

                // Проверить что описание корректное
                if (source is JsonString)
                    return (JsonString)"";
                // A non-text source must be an object carrying `descr` and `data`.
                JsonObject res   = (JsonObject)source;

                JsonObject descrData = new JsonObject();
                // This full-table entry is what `calcSelect` and `calcSelectNumber` later read by
                // row index.
                descrData.Add("descr",      res["descr"]);
                descrData.Add("data",       res["data"]);
                descrData.Add("type",       "ТабличнаяЧасть");
                // Для дальнейшей работы - положить в контекст
                AddJson(baseContext,    key,    descrData);

                // Создать принудительно пустое значение - по нему будет осуществлен перебор
                JsonObject param2 = new JsonObject();
                // The local entry starts with empty data; each row replaces it below.
                param2.Add("descr",     res["descr"]);
                param2.Add("data",      new JsonObject());
                param2.Add("type",      "ТабличнаяЧасть");
                // Для дальнейшей работы - положить в контекст
                AddJson(context,        key,    param2);

                // Теперь можно получить все данные документаы
                JsonArray resultArray = new JsonArray();
                // The loop runs once per table row; an empty table gives an empty array.
                foreach (JsonObject item in (JsonArray)res["data"])
                {
                     ((JsonObject)context[key])["data"] = item["v"];
                     // The whole array is computed again for each row, including the first item.
                     // That item then resolves to the current row through the context.
                     resultArray.Add(calcIni(name, parent, dataDoc, context, cacheDoc));
                }
                // Results follow the table's row order.
                return resultArray;
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception and the table name.
                throw new Exception(string.Format("calcTablDoc({1}) -> {0}.", ex.Message, name), ex);
            }

        }

        /// <summary>
        /// Builds a temporary table map from the reference and the element's `Отбор*` keys,
        /// computes every row with `calcTablDoc`, and returns the raw data of the first row whose
        /// computed filter values match. The result has type `Отбор` and the table's column
        /// description, so later references can read fields from it.
        /// </summary>
        private IJsonType calcSelect(JsonObject element, string elementKey, IJsonType elementValue, JsonObject dataDoc, JsonObject context, JsonObject result, DictJsonObject cacheDoc)
        {
            try
            {
                // Это всегда выборка из табличной части аборот вариант: [ДокументОснование.ТабличнаяЧасть]
                // если отсутствует - строка вида [DogovorKontragenta]
                string paramExt = ((JsonString)elementValue).Value;
                // Вывод из контекста
                string[] parts = paramExt.Split('.');
                // `field` is the part after the first dot; it names the table part and becomes
                // part of the key.
                string field = parts[1];

                // Вызов рекурсивной функции расчета значений
                // Для этого необходимо сформировать набор данных. Условие наложит фильтр
                // Чтобы это сделать необходимо сформировать Параметры для вызова рекурсии. Это будет JsonObject
                JsonArray param = new JsonArray();

                // Создадим вспомогательный параметр, который содержит описание выбираемых данных
                //@ПодТабл_ДокументОснование.НомерСтроки.ТабличнаяЧасть:
                //    Тип: ТабличнаяЧасть
                //   Значение: "[ДокументОснование.ТабличнаяЧасть]"
                //   Отбор_Вид: "[ВидСчетаЗаДоставку]"
                JsonObject newParam = new JsonObject();
                newParam.Add("Тип", "ТабличнаяЧасть");
                newParam.Add("Значение", elementValue);
                // The key joins the first part, without its first and last characters, with
                // `field`. For example, "[A].B" gives "AB".
                string newKey = parts[0].Substring(1, parts[0].Length - 2) + parts[1];
                newParam.Add("Имя", newKey);
                param.Add(newParam);
                // Этот параметр содержит данные отбора
                JsonObject selectionData = new JsonObject();
                // Each element key longer than five characters that starts with "Отбор" adds one
                // filter. The text after its sixth character is the filter name, so "Отбор_Вид"
                // gives "Вид" and the column key "AB_Вид".
                foreach (string itemKey in element.Keys)
                {
                    // ТабльДок – ТипДокументаОснования – Отбор_ТипДокументаОснования: "[ДокументОснование.Ref1]"
                    if (itemKey.Length > 5 && itemKey.Substring(0, 5) == "Отбор")
                    {
                        // Формируем описание отбора
                        string subKey = string.Format("{0}_{1}",       newKey, itemKey.Substring(6));
                        // Добавить в описание ссылки отбора
                        parts         = ((JsonString)element[itemKey]).Value.Split('.');
                        // The expected value is the text after the first dot of the filter's
                        // value; a value without a dot makes `parts[1]` throw.
                        selectionData.Add(subKey, parts[1]);
                                        
                        // Добавляем описание связи
                        JsonObject paramLink = new JsonObject();
                        // Each filter becomes an extra table column that reads the named field of
                        // the current row, "[AB].Вид".
                        paramLink.Add("Значение", string.Format("[{0}].{1}", newKey, itemKey.Substring(6)));
                        paramLink.Add("Имя", subKey);
                        param.Add(paramLink);
                    }
                }                
                // `calcTablDoc` also stores the full table in `context` under the new key, which
                // is where the matched row's raw data is read from below.
                IJsonType resultAllData = calcTablDoc(string.Format("{0}_{1}",newKey, field), param, dataDoc, context, cacheDoc);

                // Необходимо обработать если idTabl нет в 1С и соответственно результат равен ""
                if (!(resultAllData is JsonArray) || resultAllData.ToString() == "")
                    return (JsonString)"";
                // resultAllData конечная выборка данных---------------------------------
                // Данные сейчас в JsonArray (результат рекурсии) с описанием типов полей (и для сложных типов свое описание полей)
                // Приступим к отбору данных (или одной записи)

                // Номер строки выборки
                int ind = 0;
                // Результат цыкла выборки
                JsonArray respArr = (JsonArray)resultAllData;
                // Rows are tried in order, and the first row whose filter values all match wins.
                // `ind` tracks the row's position so the same row can be taken from the raw table.
                foreach (JsonObject rowRez in respArr)
                {
                    bool checkSelect = true;
                    // Sample  Дд.КодВидаОперации: "[КодВидаОперации]"
                    //        "ПКО.Контр.Сотрудник": "[ПКО.Контр.Сотрудник]"
                    foreach (string resKey in selectionData.Keys)
                    {
                        // В имя - первый вариант [Контр_ТипЗначенияВладельца_Тип]
                        IJsonType refOne = rowRez[resKey];
                        IJsonType refTwo;
                        // Если строка - непосредственное значение на проверку
                        if (refOne is JsonString)
                        {
                            // A text value is compared directly.
                            refTwo = refOne;
                        }
                        else
                        {
                            // A reference object is compared through the field named in
                            // `selectIndex` for its type; a type without an entry rejects the row.
                            string keyCode = ((JsonObject)refOne)["type"].ToString();

                            // Для вида без индекса выборки запись не подходит
                            if (!selectIndex.ContainsKey(keyCode))
                            {
                                checkSelect = false;
                                break;
                            }

                            // Выборка для вида контактной информации
                            //  - действие в зависимости от типа контактной информации: например для адреса - отбираем "Страна" вторым вопросом
                            string refFilter  = string.Format("[{0}].{1}", resKey, selectIndex[keyCode]);
                            // Добавить временно в контекст полученную запись
                            context[resKey]  = rowRez[resKey];
                            // The row's value is written into the context under its column key
                            // before lookup, and it stays there for the rest of this call.
                            refTwo           = calcRelatedValue(resKey, (JsonString)refFilter, dataDoc, context, cacheDoc);
                        }

                        // Проверим полученные данные на сравнение
                        if (selectionData[resKey].ToString() != refTwo.ToString())
                        {
                            // One mismatch rejects the row and moves on to the next one.
                            checkSelect = false;
                            break;
                        }
                    }
                    if (checkSelect)
                    {
                        JsonObject result1 = new JsonObject();

                        // Returns the raw values of the matched row rather than its computed
                        // result.
                        result1.Add("data", ((JsonObject)((JsonArray)((JsonObject)context[newKey])["data"])[ind])["v"]);
                        result1.Add("descr", ((JsonObject)((JsonObject)context[newKey])["descr"])["field"]);
                        // The `Отбор` type tells later lookups in `calcRelatedValue` to read the
                        // field directly from `descr`.
                        result1.Add("type", "Отбор");
                        return result1;
                    }
                    ind++;
                }
                // With no matching row, or an empty table, the result is empty text.
                return (JsonString)"";
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception and the entry key.
                throw new Exception(string.Format("calcSelect({1}) -> {0}.", ex.Message, elementKey), ex);
            }

        }


        /// <summary>
        /// Builds a one-item table map from the reference, computes all rows with `calcTablDoc`,
        /// and returns the raw data of the row at the index given by `Отбор_НомерСтроки`, with type
        /// `Отбор`.
        /// </summary>
        private IJsonType calcSelectNumber(JsonObject element, string elementKey, IJsonType elementValue, JsonObject dataDoc, JsonObject context, JsonObject result, DictJsonObject cacheDoc)
        {
            try
            {
                // Это всегда выборка из табличной части аборот вариант: [ДокументОснование.ТабличнаяЧасть]
                // если отсутствует - строка вида [DogovorKontragenta]
                string paramExt = ((JsonString)elementValue).Value;

                // Вывод из контекста
                string[] parts = paramExt.Split('.');
                string field = parts[1];

                // Вызов рекурсивной функции расчета значений
                // Для этого необходимо сформировать набор данных. Условие наложит фильтр
                // Чтобы это сделать необходимо сформировать Параметры для вызова рекурсии. Это будет JsonObject
                JsonArray param = new JsonArray();

                // Создадим вспомогательный параметр, который содержит описание выбираемых данных
                //@ПодТабл_ДокументОснование.НомерСтроки.ТабличнаяЧасть:
                //    Тип: ТабличнаяЧасть
                //   Значение: "[ДокументОснование.ТабличнаяЧасть]"
                JsonObject newParam = new JsonObject();
                newParam.Add("Тип", "ТабличнаяЧасть");
                newParam.Add("Значение", elementValue);
                // The key is the first part without its first character, followed by `field`.
                string newKey = string.Format("{0}{1}", parts[0].Substring(1, parts[0].Length - 1), field);
                newParam.Add("Имя", newKey);
                param.Add(newParam);

                // `calcTablDoc` stores the full table in `context` under the new key; the chosen
                // row is read from there.
                IJsonType resultAllData = calcTablDoc(string.Format("{0}{1}", newKey, field), param, dataDoc, context, cacheDoc);

                // A table that could not be read gives empty text instead of a row.
                if (!(resultAllData is JsonArray))
                    return (JsonString)"";

                // The row number is a quoted literal with its quotes removed, for example "'0'"
                // gives 0. It is used as a zero-based index.
                string rowNumber = ((JsonString)calcValue(((JsonObject)element)["Отбор_НомерСтроки"], "СБИС", cacheDoc)).Value;

                // A non-numeric text makes `Convert.ToInt32` throw.
                int row = Convert.ToInt32(rowNumber);
                JsonObject result1 = new JsonObject();
                // An index outside the table throws, and the error is reported with the entry key.
                result1.Add("data", ((JsonObject)((JsonArray)((JsonObject)context[newKey])["data"])[row])["v"]);
                result1.Add("descr", ((JsonObject)((JsonObject)context[newKey])["descr"])["field"]);
                // Marked `Отбор`, as in `calcSelect`, so later lookups read fields from `descr`
                // directly.
                result1.Add("type", "Отбор");
                return result1;
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception and the entry key.
                throw new Exception(string.Format("calcSelectNumber({1}) -> {0}.", ex.Message, elementKey), ex);
            }

        }



        /// <summary>
        /// Expands a document reference object, which needs `uid` and `type`, into a one-element
        /// array. The document is evaluated with its own map when the map exists and the id is not
        /// in `cacheDoc`; otherwise only the id and the 1C type are returned.
        /// </summary>
        private JsonArray calcRelatedDoc(JsonObject docObject, DictJsonObject cacheDoc)
        {
            try
            {
                JsonArray resultArray = new JsonArray();
                JsonObject response  = new JsonObject();
                // The reference's `uid` text must be accepted by the `Uid` cast used below.
                string idHDoc = ((JsonString)docObject["uid"]).Value;

                // Проверка в кэше
                if (!cacheDoc.ContainsKey(idHDoc))
                {
                    // The type name from the reference is also the name of its integration map.
                    string typeHDoc = ((JsonString)docObject["type"]).Value;
                    JsonObject iniHDoc = ini.getIniByName(typeHDoc);
                    // Without a map for the type, `response` stays empty and only the id and type
                    // are added.
                    if (iniHDoc != null)
                    {
                        // The form is taken from the shared cache, so a document already opened in
                        // this object's lifetime is not requested again.
                        JsonObject formObject   = getCacheFormObject("Документ", typeHDoc, (Uid)idHDoc);
                        // The referenced document is computed from an empty context, independent
                        // of the caller's context.
                        response = (JsonObject)calcIni(typeHDoc, iniHDoc, formObject, new JsonObject(), cacheDoc);
                    }
                }

                // The id and type are added to the evaluated object whether or not evaluation ran.
                response.Add("Идентификатор", idHDoc);
                response.Add("Тип1С", ((JsonString)docObject["type"]).Value);
                resultArray.Add(response);
                return resultArray;
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception.
                throw new Exception(string.Format("calcRelatedDoc() -> {0}.", ex.Message), ex);
            }
        }


        // Подчиненные документы в виде таблицы 

        private IJsonType calcRelatedTablDoc(string elementKey, IJsonType elementValue, JsonObject dataDoc, JsonObject baseContext, DictJsonObject cacheDoc)
        {
            try
            {
                // Rows are swapped into this context only, as in `calcTablDoc`.
                JsonObject context = Ini.copyJson(baseContext);
                // Получить описательную часть
               JsonObject param = ((JsonObject)((JsonArray)elementValue)[0]);
               string     key   = ((JsonString)param["Имя"]).Value;

                // Получить "описание" самого документа - выемка данных документа вынесена ниже
                JsonObject descrDoc;
                // The source must produce an object with `descr` and `data`; a plain-text source
                // makes this cast throw.
                descrDoc = (JsonObject)calcSource(key, param["Значение"], dataDoc, context, cacheDoc);

                // Создать описание данных для контекста
                JsonObject paramNew = new JsonObject();
                // The new context entry has the source's description and empty data; each row
                // replaces the data below.
                paramNew.Add("descr", descrDoc["descr"]);
                paramNew.Add("data", new JsonObject());
                paramNew.Add("type", "ТабличнаяЧасть");

                // Необходимо переопределить описание возврата данных. Была ссылка на представление документа - по умолчанию
                if (context.ContainsKey(key))
                    context[key] = paramNew;
                else
                    context.Add(key, paramNew);

                // Обработать данные и добавить описание в типы
                JsonArray resultArray = new JsonArray();
                // Each row's values are first combined with their type ids through `#v`, so
                // references to other documents carry their type.
                foreach (JsonObject item in (JsonArray)descrDoc["data"])
                {
                    // Создать тип документа идентификатор этот идентификатор v
                    ((JsonObject)context[key])["data"] = addTypeRelatedTypeToResponse(item);
                    // The whole subordinate map is computed for each row against that row's
                    // values.
                    IJsonType resultTmp = calcIni(elementKey, elementValue, dataDoc, context, cacheDoc);
                    // основной документ - добавить
                    if (resultTmp is JsonObject)
                    {
                        JsonObject resultObj = (JsonObject)resultTmp;
                        // Only rows whose result contains `ТаблДок_ДокументОснование` contribute;
                        // other rows are dropped.
                        if (resultObj.ContainsKey("ТаблДок_ДокументОснование"))
                        {
                            resultObj = (JsonObject)resultObj["ТаблДок_ДокументОснование"];
                            // Each contributing row adds its single expanded document.
                            resultArray.Add(calcRelatedDoc(resultObj, cacheDoc)[0]);
                        }
                    }
                }
                // Holds one expanded document per contributing row, in row order.
                return resultArray;

            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("calcRelatedDoc({1}) -> {0}.", ex.Message, elementKey), ex);
            }
        }

        /// <summary>
        /// Расчет значения типа Значение согласно типу
        /// </summary>
        /// <param name="elementValue">Описание (данные) в ini</param>
        /// <param name="typeElement">Тип описания для расчета</param>
        /// <param name="cacheDoc">Кэш документов</param>
        /// <returns></returns>
        private IJsonType calcValue(IJsonType elementValue, string typeElement, DictJsonObject cacheDoc)
        {
            try
            {
                string param;
                switch (typeElement)
                {
                    // Передача значения в СБИС как текст
                    case "СБИС":
                        // Removes one character at each end, so "'ABC'" gives "ABC". Text shorter
                        // than two characters makes `Substring` throw.
                        param = elementValue.ToString();
                        return (JsonString)param.Substring(1, param.Length - 2);
                        
                    // Простые типы
                    case "Строка":
                    case "Булево":
                    case "Число":
                    case "Дата":
                        // Bare simple type names pass the value through unchanged.
                        return elementValue;
                }

                // Names such as "Дата.ДФ=..." or "Документ.X" are split on dots; the first part
                // picks the branch.
                string[]   descr = typeElement.Split('.');
                JsonObject val   = new JsonObject();
                switch (descr[0])
                {
                    // Простой тип, нужно дополнительное форматирование
                    case "Дата":
                        param = elementValue.ToString();
                        // The zero date gives empty text. The `break` leaves the switch and
                        // reaches the final return of empty text.
                        if (param == "0001-01-01T00:00:00") 
                        {
                            param = "";
                            break; 
                        }
                        // Привести к удобному формату
                        param = param.Replace("T", " ");
                        DateTime date;
                        try
                        {
                            // The text must match "yyyy-MM-dd HH:mm:ss" exactly once "T" is
                            // replaced; extra parts such as fractions make parsing throw.
                            date = DateTime.ParseExact(param, "yyyy-MM-dd HH:mm:ss", null);

                            // Cuts off the five characters of "Дата." to get the format code. An
                            // unknown code keeps the "yyyy-MM-dd HH:mm:ss" text.
                            switch (typeElement.Substring(5))
                            {
                                case "ДФ=ггггммдд":
                                    // For example, the code "ДФ=ггггммдд" gives "yyyyMMdd" output.
                                    param = date.ToString("yyyyMMdd");
                                    break;
                                case "ДФ=dd.MM.yyyy":
                                    param = date.ToString("dd.MM.yyyy");
                                    break;
                                case "ДФ=HH.mm.ss":
                                    param = date.ToString("HH.mm.ss");
                                    break;
                                case "ДФ=HH:mm":
                                    param = date.ToString("HH:mm");
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(string.Format("calcValue({1}) Дата {2} -> {0}.", ex.Message, elementValue, param), ex);
                        }
                        return (JsonString)param;

                    case "Число":
                        // Cuts off the six characters of "Число." to get the format text.
                        string strFormat = typeElement.Substring(6);
                        // Найти ЧДЦ=
                        int pos = strFormat.IndexOf("ЧДЦ=");
                        param   = elementValue.ToString();
                        // Only `JsonNumber` values are rounded; other values keep their text.
                        if (pos >= 0 && elementValue is JsonNumber)
                        {
                            double val1 = ((JsonNumber)elementValue).Value;
                            // Reads the number between "ЧДЦ=" and the next ";". For example,
                            // "ЧДЦ=2;" gives 2, so 3.14159 becomes "3.14", while "ЧДЦ=0;" gives
                            // "3". A format without that ";" makes `Substring` throw.
                            int sign = Convert.ToInt16(strFormat.Substring(pos + 4, strFormat.IndexOf(";", pos + 4)-pos-4));
                            if (sign > 0)
                                param = val1.ToString("F" + sign.ToString());
                            else
                                param = String.Format("{0:0}", val1);
                        }
                        // Commas become dots, so a comma decimal separator from the current
                        // culture turns "3,14" into "3.14".
                        return (JsonString)param.Replace(",", ".");

                    // Приводить к простому типу
                    case "Перечисление":
                        // Вернуть строковое представление константы (имя Enum)
                        return elementValue;

                    // Сложные типы
                    case "Документ":
                    case "Справочник":
                        param = elementValue.ToString();
                        // An empty reference gives a placeholder with empty `data`, so field
                        // lookups on it give empty text.
                        if (param=="") {
                            // Если ссылка пустая на документ/справочник необходимо вернуть объекта данных
                            val.Add("data", (JsonString)"");
                            val.Add("type", descr[1]);
                            return val;
                        }
                        try
                        {
                            // Сформировать описатель для формы: получить тип описателя и сам описатель
                            string     id1C    = types.getIdByName(typeElement);
                            // The reference is built from the full type name's id and the value.
                            Uid        uid     = Uid.uid(id1C, param);
                            // The form is fetched through the shared cache under the kind and type
                            // name.
                            JsonObject newForm = getCacheFormObject(descr[0], descr[1], uid);
                            val.Add("data", newForm["data"]);
                            val.Add("formId", newForm["formId"]);
                            val.Add("type", newForm["type"]);
                            // The `uid` marks the result as an expanded reference, which is what
                            // lets `calcRelatedValue` keep it in `WebCash`.
                            val.Add("uid",  uid.ToString());
                            return val;
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(string.Format("calcValue() -> {0}.", ex.Message), ex);
                        }
                }

                // Types matched by no branch produce empty text.
                return (JsonString)"";
            }
            catch (Exception ex)
            {
                // Wraps the failure with the inner exception.
                throw new Exception(string.Format("calcValue() -> {0}.", ex.Message), ex);
            }
        }

        /// <summary>
        /// Получить форму с кэшем
        /// </summary>
        private JsonObject getCacheFormObject(string nameType, string nameForm, Uid uid)
        {            
            // Проверка наличия в кэше
            string cache = uid.ToString();
            // The cache has three levels: kind (for example "Документ"), type name, and the `uid`
            // text. Levels are created on first use.
            if (!dict.ContainsKey(nameType))
                dict.Add(nameType, new Dictionary<string, Dictionary<string, JsonObject>>());
            if (!dict[nameType].ContainsKey(nameForm))
                dict[nameType].Add(nameForm, new Dictionary<string, JsonObject>());

            // On a miss the form is requested and stored. A failed request stores nothing, so the
            // next call tries again.
            if (!dict[nameType][nameForm].ContainsKey(cache))
            {
                JsonObject val = getFormObject(nameType, nameForm, uid);
                dict[nameType][nameForm][cache] = val;
            }

            // Returns the stored object itself, so changes made by a caller are seen by later
            // readers of the same entry.
            return dict[nameType][nameForm][cache];
        }
    }
}
