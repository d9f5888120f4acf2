/*
 * Connects a plugin host to an SAP system over RFC with the SAP .NET Connector: it lists document
 * packets, fetches their attachments and replaces plugin settings stored in SAP. setConnectionInfo
 * collects connection settings in rfcConfigParameters. login adds the credentials and obtains the
 * shared rfcDest, and the listing, fetching, settings and company calls all go through that
 * destination, so login must come first. getListDocument folds a flat result table into packet
 * records, each with an attachment list; getDocument takes one such record back and calls
 * getAttachment once per attachment to build a single packet. addParam flattens a nested settings
 * tree into parent-linked rows through the mutual recursion of convertIniToParamTable and
 * addToParamTable, and errors are rethrown as PluginException with the failing method's name
 * prepended.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SAP.Middleware.Connector;

namespace Plugin
{
    public class SapNetConnector3: ISBISPlugin, IExtSystems, IDisposable
    {
        // свойсва
        RfcDestination rfcDest;   // зададим соединение с сервером SAP NetWeaver
        public String client;
        public String language;
        public String applicationServer;
        public String userLogin;
        public String userPassword;
        public String sysVer;
        public String confVer;
        public String confName;

        public ComObject comApp;
        /// <summary>
        /// Accumulates the connection settings across calls: setConnectionInfo fills the server
        /// part once, and login overwrites user and password each time before building rfcDest from
        /// the whole set.
        /// </summary>
        RfcConfigParameters rfcConfigParameters = new RfcConfigParameters();
        public Ini ini = new Ini();
        /// <summary>
        /// Запись последнего обращения
        /// </summary>
        protected DateTime LastRequestDate = DateTime.UtcNow;
        /// <summary>
        /// Idle limit in minutes checked by itsTimeToDispose against LastRequestDate; only
        /// getListDocument and getDocument refresh that timestamp.
        /// </summary>
        public double LifetimeInMin = 10;

        // конструктор объекта - вызывается один раз
        public SapNetConnector3(Json.JsonObject Params)
        {
        }


        #region IExtSystems

        // для регистрации настроек подключения к системе
        public Json.JsonObject setConnectionInfo(Json.JsonObject param)
        {
            try
            {
                // Runs the setup only while no ASHOST entry exists, so the first call wins and
                // later calls with other values return an empty object without changing anything.
                if (!rfcConfigParameters.ContainsKey("ASHOST"))
                {
                    updateRfcConfigParameters("ASHOST",
                      ((Json.JsonString)param["applicationServer"]).Value);
                    updateRfcConfigParameters(RfcConfigParameters.SystemNumber,
                      ((Json.JsonString)param["systemNumber"]).Value);
                    updateRfcConfigParameters(RfcConfigParameters.SystemID,
                      ((Json.JsonString)param["systemId"]).Value);
                    updateRfcConfigParameters(RfcConfigParameters.Client,
                      ((Json.JsonString)param["client"]).Value);
                    updateRfcConfigParameters(RfcConfigParameters.Language,
                      ((Json.JsonString)param["language"]).Value);
                    // Pool size and destination name are fixed here rather than taken from param.
                    updateRfcConfigParameters(RfcConfigParameters.PoolSize, "5");
                    updateRfcConfigParameters(RfcConfigParameters.Name, @"MYSAPCONNECT");
                }
                return new Json.JsonObject();
            }
            catch (Exception e)
            {
                // Only the message of the cast or lookup failure is kept; the inner exception is
                // not passed on.
                throw new PluginException(string.Format("set_connection_info(): {0}.", e.Message), "");
            }
        }

        /// <summary>
        /// Adds the key when absent and overwrites it when present, so repeated logins replace the
        /// user and password instead of failing on a duplicate key.
        /// </summary>
        void updateRfcConfigParameters(string name, string value)
        {
            if (!rfcConfigParameters.ContainsKey(name)) rfcConfigParameters.Add(name, value);
            else rfcConfigParameters[name] = value;
        }

        // авторизация (для настроек из реестра)
        public Json.JsonObject login(String login, String password)
        {
            try
            {
                updateRfcConfigParameters(RfcConfigParameters.User, login);
                updateRfcConfigParameters(RfcConfigParameters.Password, password);
                // rfcDest is the single destination every later RFC call in this class uses; until
                // this line succeeds those calls have no destination to work with.
                rfcDest = RfcDestinationManager.GetDestination(rfcConfigParameters);
                return new Json.JsonObject();
            }
            catch (Exception e)
            {
                throw new PluginException(string.Format("login({0}): {1}.", login, e.Message), e, "");
            }
        }

        // получить список пользователей, которые зарегистрированы в какой либо компании
        public String[] getUserList()
        {
            try
            {
                return null;
            }
            catch (Exception e)
            {
                throw new PluginException(string.Format("getUserList(): {0}.", e.Message), "");
            }
        }

        // получить информацию о версии плагина
        public Json.JsonObject setSystemInfo()
        {
            return null;
        }

        // разавторизация
        public void logout()
        {
        }

        // получить список документов заданного типа
        public Json.IJsonType getListDocument(String iniName, Json.JsonObject filter)
        {
            try
            {
                // Marks activity so itsTimeToDispose measures idle time from the latest listing
                // request.
                LastRequestDate = DateTime.UtcNow;
                Json.JsonObject arr = new Json.JsonObject();
                Lib.Records.RecordSet jsonFormedDocument = new Lib.Records.RecordSet();    // выходной массив документов

                // Вызов STORE-процедуры поддержки параметров
                RfcRepository repo = rfcDest.Repository;
                // Reads the repository from rfcDest, so this call depends on a successful login.
                IRfcFunction functionIni = repo.CreateFunction("/TORVOVIA/RFC_GET_LIST_PACKET");

                // Сформируем структуру, в которой передаются основные настройки по плагину
                IRfcStructure data = functionIni.GetStructure("IS_FILTER");                       // данные фильтра

                // NextPath - Параметры постраничной навигации из filter
                int page_size = 10;     // размер страницы
                // Defaults are page 1 of 10 rows; filter keys Страница and РазмерСтраницы replace
                // them after conversion with Convert.ToInt32.
                int page_num = 1;       // страница
                if (filter.ContainsKey("Страница"))
                {
                    page_num = Convert.ToInt32(filter["Страница"].ToString());
                }
                if (filter.ContainsKey("РазмерСтраницы"))
                {
                    page_size = Convert.ToInt32(filter["РазмерСтраницы"].ToString());
                }

                // A page number of zero or less is not sent to SAP, yet the same value is still
                // reported back under Навигация.
                if (page_num > 0) data.SetValue("PAGE", page_num);
                data.SetValue("PAGE_SIZE", page_size);

                // FilterPath - Параметры фильтрации из filter
                if (filter.ContainsKey("filter"))
                {
                    if (((Json.JsonObject)filter["filter"]).ContainsKey("ДатаНачала"))
                    {
                        string date_start = ((Json.JsonObject)filter["filter"])["ДатаНачала"].ToString();
                        // Only the first ten characters are sent, so a 19-character value is cut
                        // to its first 10, and a value shorter than ten characters is not sent at
                        // all.
                        if (date_start.Length >= 10)
                            data.SetValue("DATE_FROM", date_start.Substring(0, 10));
                    }
                    if (((Json.JsonObject)filter["filter"]).ContainsKey("ДатаКонца"))
                    {
                        string date_end = ((Json.JsonObject)filter["filter"])["ДатаКонца"].ToString();
                        if (date_end.Length >= 10)
                            data.SetValue("DATE_TO", date_end.Substring(0, 10));
                    }

                    if (((Json.JsonObject)filter["filter"]).ContainsKey("Организация"))
                    {
                        // ИНН and КПП are read by cast to JsonString, so both must be present as
                        // strings inside the Организация object.
                        string org_cod = ((Json.JsonString)((Json.JsonObject)((Json.JsonObject)filter["filter"])["Организация"])["ИНН"]).Value;
                        data.SetValue("ORG_INN", org_cod);
                        string org_kpp = ((Json.JsonString)((Json.JsonObject)((Json.JsonObject)filter["filter"])["Организация"])["КПП"]).Value;
                        data.SetValue("ORG_KPP", org_kpp);
                    }

                    if (((Json.JsonObject)filter["filter"]).ContainsKey("Контрагент"))
                    {
                        string part_cod = ((Json.JsonString)((Json.JsonObject)((Json.JsonObject)filter["filter"])["Контрагент"])["ИНН"]).Value;
                        data.SetValue("PARTNER_INN", part_cod);
                        string part_kpp = ((Json.JsonString)((Json.JsonObject)((Json.JsonObject)filter["filter"])["Контрагент"])["КПП"]).Value;
                        data.SetValue("PARTNER_KPP", part_kpp);
                    }
                }

                // The filter structure and ini name must be set before Invoke; the result table
                // and the EV_MORE_EXIST flag are read only after it.
                functionIni.SetValue("IS_FILTER", data);
                functionIni.SetValue("IV_INI_NAME", iniName);
                functionIni.Invoke(rfcDest);
                IRfcTable rfcDocuments = functionIni.GetTable("ET_LIST_PACKET");

                Json.JsonObject nextPath = new Json.JsonObject();   // навигационный путь
                nextPath.Add("РазмерСтраницы", page_size);
                nextPath.Add("Страница", page_num);

                // The character returned by SAP is stored as its numeric code, not as a letter.
                nextPath.Add("ЕстьЕще", (ushort)functionIni.GetChar("EV_MORE_EXIST"));
                int allrec = 0;
                // Если данные есть
                if (rfcDocuments.RowCount > 0)
                {
                    // Rows belonging to one packet are merged while they follow each other:
                    // OldZipUid holds the key of the packet being built, and record and
                    // jsonM_ATTACHMENT collect it until the key changes.
                    string OldZipUid = null;
                    Lib.Records.Record record = new Lib.Records.Record();
                    Lib.Records.RecordSet jsonM_ATTACHMENT = new Lib.Records.RecordSet();
                    // Зацикливаем внешний список
                    for (int i = 0; i < rfcDocuments.RowCount; i++)
                    {
                        rfcDocuments.CurrentIndex = i;

                        // UID документа по ключу
                        string bukrs = rfcDocuments.CurrentRow.GetValue("BUKRS").ToString();
                        string gjahr = rfcDocuments.CurrentRow.GetValue("GJAHR").ToString();
                        string belnr = rfcDocuments.CurrentRow.GetValue("BELNR").ToString();

                        // Данные пакета
                        string p_name = rfcDocuments.CurrentRow.GetValue("DOC_NAME").ToString();
                        string p_bukrs = rfcDocuments.CurrentRow.GetValue("DOC_BUKRS").ToString();
                        string p_gjahr = rfcDocuments.CurrentRow.GetValue("DOC_GJAHR").ToString();
                        string p_belnr = rfcDocuments.CurrentRow.GetValue("DOC_BELNR").ToString();
                        string p_iniName = rfcDocuments.CurrentRow.GetValue("DOC_INI_NAME").ToString();
                        string p_xblnr = rfcDocuments.CurrentRow.GetValue("DOC_XBLNR").ToString();
                        string p_date = rfcDocuments.CurrentRow.GetValue("DOC_DATE").ToString();
                        string p_sum = rfcDocuments.CurrentRow.GetValue("DOC_SUM").ToString();
                        string p_waers = rfcDocuments.CurrentRow.GetValue("DOC_WAERS").ToString().Replace("RUB", "р.");
                        string p_ben = rfcDocuments.CurrentRow.GetValue("DOC_PARTNER_NAME").ToString();

                        string p_org = rfcDocuments.CurrentRow.GetValue("DOC_ORG_NAME").ToString();
                        string p_user = rfcDocuments.CurrentRow.GetValue("DOC_USER_NAME").ToString();

                        // The packet key combines the requested iniName with the row's own three
                        // key fields, while attachments below use the DOC_ fields and their own
                        // ini name.
                        Uid uid = Uid.uid(iniName, bukrs, gjahr, belnr);

                        // проверка на наличие в пакете 1-го файла
                        if (OldZipUid != uid.ToString())
                        {
                            // добавление записи с готовым составом
                            if (OldZipUid != null)
                            {
                                // A new key closes the previous packet; for example rows keyed A,
                                // A, B give packet A with two attachments, written here when B
                                // arrives.
                                record.Add("Вложения", jsonM_ATTACHMENT);
                                jsonFormedDocument.AddRecord(record);
                            }
                            // Counts packets, not rows, so the A, A, B example ends with
                            // РазмерСписка 2; the same key appearing again after another key
                            // starts a new packet.
                            allrec++;
                            OldZipUid = uid.ToString();
                            record = new Lib.Records.Record();
                            jsonM_ATTACHMENT = new Lib.Records.RecordSet();
                            record.Add("Идентификатор", uid.ToString());
                            record.Add("Дата", p_date);
                            record.Add("Номер", p_xblnr);
                            record.Add("Контрагент", p_ben);
                            record.Add("Организация", p_org);
                            record.Add("Ответственный", p_user);
                            record.Add("Сумма", p_sum);
                        }
                        // Every row, including the one that opened a packet, adds one attachment
                        // record; getDocument later reads its Идентификатор, iniName and Название.
                        Lib.Records.Record a_record = new Lib.Records.Record();
                        a_record.Add("Идентификатор", Uid.uid(p_iniName, p_bukrs, p_gjahr, p_belnr).ToString());
                        a_record.Add("Название", p_name);
                        a_record.Add("iniName", p_iniName);
                        jsonM_ATTACHMENT.AddRecord(a_record);
                    }
                    // добавление записи с готовым составом
                    record.Add("Вложения", jsonM_ATTACHMENT);
                    // The last packet is never closed by a key change inside the loop, so it is
                    // written here; with an empty table this block is skipped and Документ holds
                    // no records.
                    jsonFormedDocument.AddRecord(record);
                }
                nextPath.Add("РазмерСписка", allrec);
                arr.Add("Навигация", nextPath);
                arr.Add("Документ", jsonFormedDocument.ToJson());
                return arr;
            }
            catch (Exception e)
            {
                // The message names the ini so the host can see which list failed; the inner
                // exception is not kept.
                throw new PluginException(string.Format("getListDocuments({0}) -> {1}.", iniName, e.Message), "");
            }
        }

        // получить конкретный документ с вложениями
        public Json.IJsonType getDocument(String nameIni, Json.JsonObject jsonRecordFromListDocuments)
        {
            try
            {
                LastRequestDate = DateTime.UtcNow;
                Json.JsonObject jsonAtt = new Json.JsonObject();
                // Expects the record as produced by getListDocument, with attachments under
                // Вложения; a record without them yields an empty object.
                Lib.Records.Record lf = Lib.Records.Record.FromJson(jsonRecordFromListDocuments);
                if (lf.ContainsKey("Вложения"))
                {
                    int count = 0;
                    Lib.Records.RecordSet jsonM_ATTACHMENT = (Lib.Records.RecordSet)lf.Get("Вложения");
                    foreach (Lib.Records.Record RecordFile in jsonM_ATTACHMENT.GetRecordList())
                    {
                        Uid uid = (Uid)RecordFile.GetString("Идентификатор");
                        string iniName = RecordFile.GetString("iniName");
                        string attachmentName = RecordFile.GetString("Название");
                        // The first attachment builds the whole packet with organisation, partner
                        // and route data; each later one is fetched without packet data and
                        // appended to that packet's Вложение array.
                        if (count == 0)
                            jsonAtt = getAttachment(iniName, uid, attachmentName, true);
                        else ((Json.JsonArray)jsonAtt["Вложение"]).Add(getAttachment(iniName, uid, attachmentName, false));
                        count++;
                    }
                }
                return jsonAtt;
            }
            catch (PluginException e)
            {
                // PluginExceptions from getAttachment keep their message, and the ini name is
                // added to their error type so the call chain stays visible.
                throw new PluginException(e.Message, string.Format("{1} < = getDocument({0}).", nameIni, e.errorType));
            }
            catch (Exception e)
            {
                throw new PluginException(e.Message, string.Format("getDocument({0}).", nameIni));
            }
        }

        // получить одно поле в параметрах
        public Json.IJsonType getParam(String iniName, String parent, String paramName)
        {
            return new Json.JsonObject();
        }

        // добавить параметры
        public Json.IJsonType addParam(Json.IJsonType param)
        {
            // Replaces the settings of every ini named in param. All new rows are first collected
            // into a single IT_SETTINGS table. Then, for each ini, the old rows are deleted in SAP,
            // one call per ini, and the new rows are sent in one ADD call at the end. If that call
            // fails, the deletes have already run.
            try
            {
                // The repository comes from rfcDest, so settings can be written only after login.
                RfcRepository repo = rfcDest.Repository;
                // Запросим репозиторий для получения вызываемой функции
                IRfcFunction func = repo.CreateFunction("/TORVOVIA/RFC_DEL_PARAM");
                IRfcFunction funcp = repo.CreateFunction("/TORVOVIA/RFC_ADD_PARAM");

                // Rows are inserted straight into the ADD function's own table, so the single
                // Invoke at the end sends every ini's rows together.
                IRfcTable itSettings = funcp.GetTable("IT_SETTINGS");
                // Row structures are created from this metadata rather than from the table, one
                // fresh structure per inserted row.
                RfcStructureMetadata lsmParam = rfcDest.Repository.GetStructureMetadata("/TORVOVIA/S_SETTINGS");

                // удаление старых параметров 
                // выполняется простым удалением всех параметров ини и дальнейшим добавлением их из параметра
                // т.к. в параметре содержится полное описание, то это не проблема. 
                // вызов делается для каждого ини отдельно
                foreach (string iniName in ((Json.JsonObject)param).Keys)
                {
                    // добавление параметров в таблицу
                    convertIniToParamTable(iniName, 1, 1, ((Json.JsonObject)param)[iniName], itSettings, lsmParam);
                }
                // One function object serves every delete; only IV_INI_NAME changes between calls.
                foreach (string iniName in ((Json.JsonObject)param).Keys)
                {
                    // сохраняемые параметры
                    func.SetValue("IV_INI_NAME", iniName);
                    func.Invoke(rfcDest);
                }
                // Runs only after all conversions and deletes succeeded; a conversion error
                // earlier stops the method before any delete is sent.
                funcp.Invoke(rfcDest);

                return new Json.JsonObject();
            }
            catch (Exception e)
            {
                throw new PluginException(string.Format("addParam() -> {0}.", e.Message), "");
            }
        }

        /// <summary>
        /// Walks one settings level and returns the last row ID used, so callers continue numbering
        /// from it. addParam starts each ini at ID 1 with parent 1, so IDs are unique within an ini
        /// but repeat across inis in the shared table. Example: {A:{Значение:"x"}} gives A the ID 2
        /// under parent 1, and the method returns 2.
        /// </summary>
        int convertIniToParamTable(string iniName, int id, int parent, Json.IJsonType jsonIni, IRfcTable itSettings, RfcStructureMetadata lsmParam)
        {
            try
            {
                if (jsonIni is Json.JsonObject)
                {
                    Json.JsonObject ini_obj = (Json.JsonObject)jsonIni;
                    foreach (string key in ini_obj.Keys)
                    {
                        // This key is skipped at every level, so it never reaches SAP.
                        if (key == "СписокДокументов")
                        {
                            // список документов игнорируется - это просто служебная информация о 
                            // количестве документов и дате их последнего обновления.
                        }
                        else
                        {
                            Json.JsonObject jparam = (Json.JsonObject)ini_obj[key];
                            Json.IJsonType param;
                            // Without Значение the whole entry object is passed on, which
                            // addToParamTable then handles as a nested object.
                            if (jparam.ContainsKey("Значение")) param = jparam["Значение"];
                            else param = ini_obj[key];
                            id = addToParamTable(jparam, key, param, iniName, id, parent, jsonIni, itSettings, lsmParam);
                        }
                    }
                }
                else if (jsonIni is Json.JsonArray)
                {
                    Json.JsonArray ini_arr = (Json.JsonArray)jsonIni;
                    // Each array entry must be an object with Имя and Значение; a missing Значение
                    // throws with the ini and parameter names.
                    foreach (Json.JsonObject jparam in ini_arr)
                    {
                        id++;
                        string key = (jparam["Имя"]).ToString();
                        if (!jparam.ContainsKey("Значение"))
                            throw new Exception(string.Format("ConvertIniToParamTable({0}, {1}) -> у параметра нет атрибута 'Значение'", iniName, key));
                        Json.IJsonType param = jparam["Значение"];
                        id = addToParamTable(jparam, key, param, iniName, id, parent, jsonIni, itSettings, lsmParam);
                    }
                }
                else
                {
                    string jsonType = jsonIni.GetType().Name;
                    // Any level that is neither object nor array stops the conversion.
                    throw new Exception(string.Format("ConvertIniToParamTable({1}, {2}) -> незнакомый тип {0}", jsonType, iniName, id));
                }
            }
            catch (Exception e)
            {
                // Each level wraps the error with its ini name and current ID and keeps the inner
                // exception, so the message grows along the recursion path.
                throw new Exception(string.Format("ConvertIniToParamTable({1}, {2}) -> {0}.", e.Message, iniName, id), e);
            }
            return id;
        }

        /// <summary>
        /// Inserts the rows for one parameter and returns the updated ID counter. Strings give one
        /// row; arrays give a group row plus child rows; objects give one row per key and recurse
        /// below each.
        /// </summary>
        int addToParamTable(Json.JsonObject element, string elementKey, Json.IJsonType elementValue,
            string iniName, int id, int parent, Json.IJsonType jsonIni, IRfcTable itSettings, RfcStructureMetadata lsmParam)
        {
            try
            {
                string vtype = elementValue.GetType().Name;
                switch (vtype)
                {
                    // A leaf row: its value is read from the element's own Значение, and its type
                    // is Тип when present, else String.
                    case "JsonString":
                        {
                            IRfcStructure param = lsmParam.CreateStructure();
                            id++;
                            param.SetValue("INI_NAME", iniName);
                            param.SetValue("ID", id);
                            param.SetValue("PARENT", parent);
                            param.SetValue("PARAM_NAME", elementKey);
                            // The value is taken from element rather than elementValue, so element
                            // must hold Значение as a JsonString.
                            param.SetValue("PARAM_VALUE", ((Json.JsonString)element["Значение"]).Value);
                            param.SetValue("PARAM_TYPE", element.ContainsKey("Тип") ? (element["Тип"]).ToString() : ("String"));
                            itSettings.Insert(param);
                            return id;
                        }
                    // An array becomes a group row with an empty value and type Тип or List,
                    // followed by its entries.
                    case "JsonArray":
                        {
                            Json.JsonArray jParamArray = (Json.JsonArray)elementValue;
                            string subParamType = element.ContainsKey("Тип") ? (element["Тип"]).ToString() : ("List");
                            id++;

                            // Children take the group row's ID as their parent, while id keeps
                            // advancing through them; for a group row at ID 3, its first child
                            // becomes 4 with parent 3.
                            int parentId = id;

                            IRfcStructure param = lsmParam.CreateStructure();
                            param.SetValue("INI_NAME", iniName);
                            param.SetValue("ID", id);
                            param.SetValue("PARENT", parent);
                            param.SetValue("PARAM_NAME", elementKey);
                            param.SetValue("PARAM_VALUE", "");
                            param.SetValue("PARAM_TYPE", subParamType);
                            itSettings.Insert(param);

                            foreach (Json.JsonObject p in jParamArray)
                                id = addToParamTable(p, (p["Имя"]).ToString(), p["Значение"],
                                    iniName, id, parentId, jsonIni, itSettings, lsmParam);
                            return id;
                        }
                    // Each key of the object becomes a row whose value is the key itself, and the
                    // object under that key is converted with that row's ID as its parent.
                    case "JsonObject":
                        {
                            Json.JsonObject jParamObject = (Json.JsonObject)elementValue;
                            string subParamType = element.ContainsKey("Тип") ? (element["Тип"]).ToString() : ("List");
                            foreach (string v in jParamObject.Keys)
                            {
                                id++;
                                IRfcStructure param = lsmParam.CreateStructure();
                                param.SetValue("INI_NAME", iniName);
                                param.SetValue("ID", id);
                                param.SetValue("PARENT", parent);
                                param.SetValue("PARAM_NAME", elementKey);
                                param.SetValue("PARAM_VALUE", v);
                                param.SetValue("PARAM_TYPE", subParamType);
                                itSettings.Insert(param);

                                // The returned ID is carried forward so the next key's row follows
                                // every row written under the previous one.
                                id = convertIniToParamTable(iniName, id, id, jParamObject[v], itSettings, lsmParam);
                            }
                            return id;
                        }
                    default:
                        break;
                }
                // Values other than string, array or object (numbers, booleans) end here with an
                // error.
                throw new Exception(string.Format("calcElement({0}) -> некорректное описание параметра в файле настроек", elementKey));
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("AddToParamTable({1}, {2}) -> {0}.", e.Message, iniName, id), e);
            }
        }

        // удалить конкретный параметр
        public Json.IJsonType delParam(String iniName, String parent, String paramName)
        {
            return new Json.JsonObject();
        }

        public void GetCompanies()
        {
            // Needs rfcDest from login; the company code list is read into a local table after the
            // call.
            RfcRepository repo = rfcDest.Repository;
            // Запросим репозиторий для получения вызываемой функции
            IRfcFunction functionSAPsettup = repo.CreateFunction("BAPI_COMPANYCODE_GETLIST");

            // После внесения в функцию обязательных для нее данных,
            // мы вызываем нашу функцию для получения данных с сервера SAP      
            functionSAPsettup.Invoke(rfcDest);

            // После  выполнения функции мы получаем результат из таблицы
            // BURS названия таблиц обозначены в SAP NetWeaver заранее 
            IRfcTable rfcBukrs = functionSAPsettup.GetTable("COMPANYCODE_LIST");

        }
        /// <summary>
        /// Запросить ПФ
        /// </summary>
        /// <param name="iniName"></param>
        /// <param name="uid"></param>
        /// <param name="attachmentName"></param>
        /// <param name="createPaket"></param>
        /// <returns></returns>
        Json.JsonObject getAttachment(string iniName, Uid uid, string attachmentName, bool createPaket)
        {
            try
            {
                // Fetches one attachment by the three key parts of uid and the given ini name,
                // then shapes either a bare document or a full packet.
                RfcRepository repo = rfcDest.Repository;
                IRfcFunction func = repo.CreateFunction("/TORVOVIA/RFC_GET_ATTACHMENT");

                IRfcStructure jKey = func.GetStructure("IS_DOC_KEY");
                jKey.SetValue("BUKRS", uid.bukrs);
                jKey.SetValue("GJAHR", uid.gjahr);
                jKey.SetValue("BELNR", uid.belnr);

                func.SetValue("IS_DOC_KEY", jKey);
                func.SetValue("IV_INI_NAME", iniName);
                func.Invoke(rfcDest);

                IRfcStructure jStatus = func.GetStructure("ES_STATUS");
                Json.JsonObject jpacket = new Json.JsonObject();
                int status_code = jStatus.GetInt("STATUS_CODE");
                // Codes above 200 raise an error; for 404 the error type becomes
                // CLIENT_EXT_ERROR|404| followed by the detail text. A code of 200 or lower
                // passes.
                if (status_code > 200)
                    throw new PluginException(jStatus.GetString("STATUS_MSG"),
                        string.Format("CLIENT_EXT_ERROR|{0}|{1}", status_code, jStatus.GetString("STATUS_MSG_DETAIL")));

                IRfcStructure jXML_PACKET = func.GetStructure("ES_XML_PACKET");
                IRfcStructure jXML_ATTACHMENT = func.GetStructure("ES_XML_ATTACHMENT");

                // Сформируем вложение
                Json.JsonObject jdoc = new Json.JsonObject();
                Json.JsonObject jfile = new Json.JsonObject();

                jfile.Add("Имя", jXML_ATTACHMENT.GetString("FILE_NAME"));
                jfile.Add("Название", attachmentName);
                jfile.Add("Тип", jXML_ATTACHMENT.GetString("FILE_FORMAT_TYPE"));
                jfile.Add("Подтип", jXML_ATTACHMENT.GetString("FILE_FORMAT_SUBTYPE"));
                jfile.Add("ВерсияФормата", jXML_ATTACHMENT.GetString("FILE_FORMAT_VERSION"));
                // FILE_DATA arrives as hex text and is sent on as Base64.
                string uDATA = ConvertHexToBase64String(jXML_ATTACHMENT.GetString("FILE_DATA"));
                jfile.Add("ДвоичныеДанные", uDATA);

                Json.JsonObject jnewdoc = new Json.JsonObject();
                // Empty file data gives an empty Base64 string, so the document is returned
                // without a Файл entry.
                if (uDATA != "") jnewdoc.Add("Файл", jfile);

                // Если запрошено создание пакета, то упаковать файл в пакет
                if (createPaket)
                {
                    // Сформируем пакет
                    Json.JsonObject jorg = new Json.JsonObject();
                    // The packet carries organisation and partner details, number, type and route
                    // from ES_XML_PACKET, plus an attachment array that getDocument extends.
                    Json.JsonObject jorgData = new Json.JsonObject();

                    IRfcStructure jOrg = jXML_PACKET.GetStructure("ORG");
                    jorgData.Add("Название", jOrg.GetString("NAME"));
                    jorgData.Add("ИНН", jOrg.GetString("INN"));
                    jorgData.Add("КПП", jOrg.GetString("KPP"));

                    jorg.Add("СвЮЛ", jorgData);
                    jpacket.Add("НашаОрганизация", jorg);

                    Json.JsonObject jpart = new Json.JsonObject();
                    Json.JsonObject jpartData = new Json.JsonObject();

                    IRfcStructure jPART = jXML_PACKET.GetStructure("PARTNER");
                    jpartData.Add("Название", jPART.GetString("NAME"));
                    jpartData.Add("ИНН", jPART.GetString("INN"));
                    jpartData.Add("КПП", jPART.GetString("KPP"));

                    jpart.Add("СвЮЛ", jpartData);
                    jpart.Add("Телефон", jPART.GetString("PHONE"));
                    jpart.Add("Email", jPART.GetString("EMAIL"));
                    jpacket.Add("Контрагент", jpart);

                    jpacket.Add("Номер", jXML_PACKET.GetString("XBLNR"));
                    jpacket.Add("Тип", jXML_PACKET.GetString("TYPE"));

                    Json.JsonObject jroute = new Json.JsonObject();
                    jroute.Add("Название", jXML_PACKET.GetString("ROUTE"));
                    jpacket.Add("Регламент", jroute);

                    Json.JsonArray arrfDoc = new Json.JsonArray();
                    arrfDoc.Add(jnewdoc);
                    // The array starts with this call's document; later attachments are added to
                    // it by getDocument.
                    jpacket.Add("Вложение", arrfDoc);
                    return jpacket;
                }
                else
                {
                    // Without a packet, only the document object is returned for getDocument to
                    // append.
                    return jnewdoc;
                }
            }
            catch (PluginException e)
            {
                // The error type gains a prefix naming this method, the uid type and its BELNR
                // part, while the message stays as SAP gave it.
                throw new PluginException(e.Message, string.Format("{0} <= getAttachment({1}, {2}) -> {0}.",
                    e.errorType, uid.type, uid.belnr));
            }
            catch (Exception e)
            {
                throw new PluginException(string.Format("getAttachment({1}, {2}) -> {0}.",
                    e.Message, uid.type, uid.belnr), e, "");
            }
        }

        /// <summary>
        /// Each pair of hex digits becomes one byte, so the input needs an even length; for example
        /// 0AFF gives the bytes 0x0A and 0xFF and returns Cv8=.
        /// </summary>
        private string ConvertHexToBase64String(string hexInput)
        {
            int numberChars = hexInput.Length;
            byte[] bytes = new byte[numberChars / 2];
            for (int i = 0; i < numberChars; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hexInput.Substring(i, 2), 16);
            }
            return Convert.ToBase64String(bytes); ;
        }
        #endregion

        #region IDisposable Members
        public bool itsTimeToDispose()
        {
            // True once the time since the last listing or document request exceeds LifetimeInMin;
            // with the default 10, an idle time of 11 minutes returns true.
            return (DateTime.UtcNow - LastRequestDate).TotalMinutes > LifetimeInMin;
        }


        public void Dispose()
        {
            try
            {
                // Errors from either step are written to the log and not rethrown, so Dispose does
                // not throw because of them.
                logout();
                comApp.Dispose();
            }
            catch (Exception e)
            {
                Lib.Log.WriteError(e.ToString());
            }
        }
        #endregion
    }
}
