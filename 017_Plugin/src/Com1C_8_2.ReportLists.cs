/*
 * Turns a document-list request, given as a JSON filter, into a 1C query run over the COM
 * connection, then reads back one page of documents as a Records set converted to JSON.
 * getListDocumentPFR and getListDocumentTax follow the same path. They find the organization by
 * ИНН and КПП, load the query text from the ini section, substitute dates and a row limit into
 * that text, set query parameters, and walk the result one document at a time. Both use
 * getNameOfPeriod to build the reporting-period label. Each stage wraps its failures in a
 * PluginException with a stage label, and the outer catch wraps them again with the method name.
 */
namespace Plugin {
    using Json = global::Json;
    using Lib;
    using Records = Lib.Records;
    using System;
    
    
    public partial class Com1C_8_2 : ISBISPlugin, IExtSystems, IDisposable {
        
        /// <summary>
        /// Returns the requested page of documents for the ini section iniName. Each record carries
        /// an identifier, a date, a report name, a reporting-period label, an organization and a
        /// package number. The Вложения record set lists the document itself first, then one entry
        /// per attachment. The filter must contain a "filter" object, which is cast without a
        /// check. "РазмерСтраницы" and "Страница" are read from the top level of the filter.
        /// </summary>
        public Json.IJsonType getListDocumentPFR(string iniName, Json.JsonObject filter) {
            ComObject Query;
            ComObject Ref;
            ComObject Select;
            ComObject Result;
            bool orgFind;
            int pageSize;
            double page;
            string INN;
            string query;
            string queryText;
            string startDateLiteral;
            string endDateLiteral;
            ComObject xdtoFactory;
            ComObject XDTOSerializer;
            double first;
            double docCount;
            double pagesExact;
            double fullPages;
            double pagesBefore;
            int num;
            Records.RecordSet RetVal;
            Records.Record documentRecord;
            DateTime DataDoc;
            string documentDateText;
            string folder;
            DateTime startPeriod;
            DateTime endPeriod;
            int month;
            DateTime divideDate;
            string reportType;
            string reportName;
            string documentID;
            string organization;
            string packageSize;
            Records.RecordSet DocAppsRecordSet;
            Records.Record DocAppsRecord;
            string appID;
            string attachmentUuid;
            Json.IJsonType RetValFunction;
            try {
                // Stamps LastRequestDate with the time of this call; the field is shared with the
                // rest of the class.
                LastRequestDate = DateTime.UtcNow;
                // Ref starts as an empty ComObject, so Ref.Value is what becomes the
                // ТекущаяОрганизация parameter when no organization is given or none matches.
                Ref = new ComObject();
                orgFind = false;
                pageSize = 10;
                page = 1;
                try {
                    // The organization filter is optional. When it is present, both ИНН and КПП
                    // must exist as JSON strings, or the casts throw and the call fails under the
                    // "Поиск организации" label.
                    if (((Json.JsonObject)filter["filter"]).ContainsKey("Организация")) {
                        INN = ((Json.JsonString)((Json.JsonObject)((Json.JsonObject)filter["filter"])["Организация"])["ИНН"]).Value;
                        string КПП = ((Json.JsonString)((Json.JsonObject)((Json.JsonObject)filter["filter"])["Организация"])["КПП"]).Value;
                        query = "ВЫБРАТЬ Организации.Ссылка ИЗ Справочник.Организации КАК Организации ГДЕ (Организации.ИНН = &ИНН)";
                        Query = NewObject(new object[] {
                                "Запрос"});
                        Query.invoke("УстановитьПараметр", new object[] {
                                "ИНН",
                                INN});
                        // An empty КПП matches on ИНН alone. For example, ИНН with КПП "" leaves
                        // the query as written, while a non-empty КПП appends an AND condition and
                        // binds its parameter.
                        if ((КПП.Length > 0)) {
                            query = (query + " И (Организации.КПП = &КПП)");
                            Query.invoke("УстановитьПараметр", new object[] {
                                    "КПП",
                                    КПП});
                        }
                        Query.set("Текст", new object[] {
                                query});
                        // Execute then Choose gives a selection over the matching organizations;
                        // only the first row is read.
                        Select = Query.invoke("Execute", new object[0]).invoke("Choose", new object[0]);
                        bool org = ((bool)(Select.invoke("Next", new object[0]).Value));
                        // The loop runs at most once because of the break, so it acts as an if.
                        // With several organizations sharing an ИНН, the first returned row wins
                        // and orgFind becomes true.
                        while (org) {
                            Ref = Select.get("Ссылка", new object[0]);
                            orgFind = true;
                            break;
                        }
                        // The lookup query and its selection are released here; Query and Select
                        // are reassigned for the main document query below.
                        Query.Dispose();
                        Select.Dispose();
                    }
                }
                catch (Exception Exception) {
                    // The new exception carries the caught exception's InnerException, so the
                    // caught exception itself survives only through its message text.
                    throw new PluginException(string.Format("Поиск организации-> {0}.", Exception.Message), Exception.InnerException, "");
                }
                try {
                    if (filter.ContainsKey("РазмерСтраницы")) {
                        // The page size is converted through its string form, so a JSON number
                        // such as 20 or the string "20" both give 20; anything non-numeric throws
                        // and is reported under the filter-setup label.
                        pageSize = Convert.ToInt32(System.Convert.ToString(filter["РазмерСтраницы"]));
                    }
                    Query = NewObject(new object[] {
                            "Запрос"});
                    // The document-list query text comes from the ini section and must contain the
                    // placeholders that are replaced below and the fixed-length prefix that the
                    // ПЕРВЫЕ splice relies on.
                    queryText = ini.calcTorvoviaParam(iniName, "ЗапросСпискаДокументов");
                    // Both literals default to the year-1 date, which is what gets substituted
                    // when a date key is missing or fails to parse.
                    startDateLiteral = "ДАТАВРЕМЯ(1, 1, 1, 0, 0, 0)";
                    endDateLiteral = "ДАТАВРЕМЯ(1, 1, 1, 0, 0, 0)";
                    if (((Json.JsonObject)filter["filter"]).ContainsKey("ДатаНачала")) {
                        string dateStart = System.Convert.ToString(((Json.JsonObject)filter["filter"])["ДатаНачала"]);
                        int year, monthNumber, day;
                        // Only values of at least 10 characters in yyyy-MM-dd… form are used. Day
                        // and month are read from fixed positions. Any other layout leaves the
                        // year-1 literal in place.
                        if ((dateStart.Length >= 10) && int.TryParse(dateStart.Substring(0, 4), out year) && int.TryParse(dateStart.Substring(5, 2), out monthNumber) && int.TryParse(dateStart.Substring(8, 2), out day)) {
                            startDateLiteral = string.Format("ДАТАВРЕМЯ({0}, {1}, {2}, 0, 0, 0)", year, monthNumber, day);
                        }
                    }
                    // The end date starts at 23:59:59, so the whole final day is included. A value
                    // beginning "2021-03-31" would become ДАТАВРЕМЯ(2021, 3, 31, 23, 59, 59).
                    if (((Json.JsonObject)filter["filter"]).ContainsKey("ДатаКонца")) {
                        string dateEnd = System.Convert.ToString(((Json.JsonObject)filter["filter"])["ДатаКонца"]);
                        int year, monthNumber, day;
                        if ((dateEnd.Length >= 10) && int.TryParse(dateEnd.Substring(0, 4), out year) && int.TryParse(dateEnd.Substring(5, 2), out monthNumber) && int.TryParse(dateEnd.Substring(8, 2), out day)) {
                            endDateLiteral = string.Format("ДАТАВРЕМЯ({0}, {1}, {2}, 23, 59, 59)", year, monthNumber, day);
                        }
                        // &ДатаКон is replaced whenever the key exists, even if parsing failed,
                        // and the query is then told the end date is filled.
                        queryText = queryText.Replace("&ДатаКон", endDateLiteral);
                        Query.invoke("УстановитьПараметр", new object[] {
                                "ЗначениеДатаКонЗаполнено",
                                true});
                    }
                    else {
                        // Without ДатаКонца the placeholder stays in the text as a real query
                        // parameter, bound here, and the flag parameter tells the query to ignore
                        // it.
                        Query.invoke("УстановитьПараметр", new object[] {
                                "ДатаКон",
                                "NULL"});
                        Query.invoke("УстановитьПараметр", new object[] {
                                "ЗначениеДатаКонЗаполнено",
                                false});
                    }
                    // &ДатаНач is always replaced, with either the parsed date or the year-1
                    // literal, so a missing start date leaves no lower bound in effect.
                    queryText = queryText.Replace("&ДатаНач", startDateLiteral);
                    if (filter.ContainsKey("Страница")) {
                        // Страница is cast to JsonNumber, so a page sent as a string throws. The
                        // value is kept as a double and feeds both the ПЕРВЫЕ limit and the page
                        // arithmetic below.
                        page = ((Json.JsonNumber)(filter["Страница"])).Value;
                    }
                    // Page 0 skips the row limit entirely, because the last page can only be found
                    // after all documents have been counted.
                    if ((page != 0)) {
                        // Splices a ПЕРВЫЕ clause into the configured query text. The text keeps
                        // its first 19 characters and resumes from the 21st, so the character at
                        // index 19 is replaced. The query text is therefore expected to start with
                        // a fixed prefix of exactly that length. With pageSize 10 and page 2 this
                        // limits the query to 21 rows, which is enough to reach rows 11–20 of the
                        // requested page.
                        queryText = (queryText.Substring(0, 19) + " ПЕРВЫЕ " + ((pageSize * page) + 1) + " " + queryText.Substring(20));
                    }
                    // &Ответственный is always bound to the empty user reference, so the list is
                    // never narrowed by a responsible user.
                    queryText = queryText.Replace("&Ответственный", "Значение(Справочник.Пользователи.ПустаяСсылка)");
                    Query.set("Текст", new object[] {
                            queryText});
                    // The found organization reference, or an empty value, goes in together with a
                    // flag. The configured query can test that flag to decide whether to filter by
                    // organization.
                    Query.invoke("УстановитьПараметр", new object[] {
                            "ТекущаяОрганизация",
                            Ref.Value});
                    Query.invoke("УстановитьПараметр", new object[] {
                            "ЗначениеТекущаяОрганизацияЗаполнено",
                            orgFind});
                    // No single document is targeted: ТекущийДокумент is empty and its flag is
                    // false.
                    Query.invoke("УстановитьПараметр", new object[] {
                            "ТекущийДокумент",
                            ""});
                    Query.invoke("УстановитьПараметр", new object[] {
                            "ЗначениеТекущийДокументЗаполнено",
                            false});
                    // A fresh temporary table manager is attached to the query before it runs, so
                    // tables created by the query text belong to this request only.
                    Query.set("МенеджерВременныхТаблиц", new object[] {
                            NewObject(new object[] {
                                    "МенеджерВременныхТаблиц"}).Value});
                }
                catch (Exception Exception) {
                    throw new PluginException(string.Format("Устанавливаем фильтры -> {0}.", Exception.Message), Exception.InnerException, "");
                }
                try {
                    // Result is kept separately from Select because the page-0 branch unloads
                    // Result a second time to count documents.
                    Result = Query.invoke("Execute", new object[0]);
                    Select = Result.invoke("Choose", new object[0]);
                }
                catch (Exception Exception) {
                    throw new PluginException(string.Format("Выполняем запрос -> {0}.", Exception.Message), Exception.InnerException, "");
                }
                // The XDTO serializer is used only for XMLString, which turns document and
                // attachment UUIDs into text for the identifiers.
                xdtoFactory = NewObject(new object[] {
                        "XDTOFactory"});
                XDTOSerializer = NewObject(new object[] {
                        "XDTOSerializer",
                        xdtoFactory.Value});
                // Page 0 selects the last page. The result is collapsed by Документ to count
                // distinct documents. With 25 documents and pageSize 10: pagesExact = 2.5, page = 3, first =
                // 21. With 20 documents: pagesExact = 2, page = 2, first = 11. With no documents, first
                // becomes -9, so every row passes the num >= first check.
                if ((page == 0)) {
                    ComObject ValueTable = Result.invoke("Выгрузить", new object[0]);
                    ValueTable.invoke("Свернуть", new object[] {
                            "Документ"});
                    docCount = ((double)(ValueTable.invoke("Count", new object[0]).Value));
                    pagesExact = (docCount / pageSize);
                    fullPages = System.Math.Floor(pagesExact);
                    if ((pagesExact == fullPages)) {
                        page = fullPages;
                        pagesBefore = (pagesExact - 1);
                    }
                    else {
                        page = (fullPages + 1);
                        pagesBefore = fullPages;
                    }
                    first = ((pagesBefore * pageSize) 
                                + 1);
                }
                else {
                    // For an explicit page, first is the 1-based number of the first document on
                    // that page. Page 3 with pageSize 10 gives first = 21.
                    first = (((page - 1) * pageSize) 
                                + 1);
                    docCount = (page * pageSize);
                }
                // num counts documents, not rows: it is incremented once per distinct Документ
                // value, so first and num share the same 1-based numbering.
                num = 0;
                RetVal = new Records.RecordSet();
                // Each call to СледующийПоЗначениюПоля moves to the next distinct Документ. The
                // inner Next loop then reads the rows grouped under that document, which are its
                // attachments.
                while ((bool)Select.invoke("СледующийПоЗначениюПоля", new object[] {
                                "Документ"}).Value) {
                    documentRecord = new Records.Record();
                    //Фильтрация по количеству
                    num = (num + 1);
                    // Documents before first are counted but not output, and their attachment rows
                    // are not read. With first = 11, documents 1–10 are skipped and output begins
                    // at the 11th.
                    if ((num >= first)) {
                        Records.StringFieldType t = new Records.StringFieldType();
                        // The ДатаДокумента cast assumes the query always returns a date here; the
                        // value is formatted as day.month.year, for example 05.04.2021.
                        DataDoc = ((System.DateTime)(Select.get("ДатаДокумента", new object[0]).Value));
                        documentDateText = DataDoc.ToString("dd.MM.yyyy");
                        folder = "";
                        startPeriod = new System.DateTime();
                        endPeriod = new System.DateTime();
                        // A DBNull reporting period leaves folder as an empty string, and both
                        // period dates remain default values.
                        if ((Select.get("ОтчетныйПериод", new object[0]).Value.GetType().Name != "DBNull")) {
                            //Формирование даты ОтчетныйПериод
                            startPeriod = ((System.DateTime)(Select.get("ОтчетныйПериод", new object[0]).Value));
                            // The label always runs from January 1 of the period's year to the end
                            // of the quarter containing it, so it reads as a cumulative period.
                            // Month 5 gives January 1 to June 30, which getNameOfPeriod turns into
                            // "I полугодие" with the year. Month 11 gives the full year.
                            endPeriod = new System.DateTime(startPeriod.Year, 01, 01);
                            month = startPeriod.Month;
                            divideDate = new System.DateTime();
                            // The four month ranges cover 1–12 without overlap, so exactly one
                            // branch sets divideDate for any valid month.
                            if (((month > 9) 
                                        && (month <= 12))) {
                                divideDate = new System.DateTime(startPeriod.Year, 12, 31);
                            }
                            if (((month > 6) 
                                        && (month <= 9))) {
                                divideDate = new System.DateTime(startPeriod.Year, 09, 30);
                            }
                            if (((month > 3) 
                                        && (month <= 6))) {
                                divideDate = new System.DateTime(startPeriod.Year, 06, 30);
                            }
                            if (((month >= 1) 
                                        && (month <= 3))) {
                                divideDate = new System.DateTime(startPeriod.Year, 03, 31);
                            }
                            folder = getNameOfPeriod(endPeriod, divideDate);
                        }
                        // reportType is the metadata name of the document's type, taken from the
                        // document reference.
                        reportType = Select.get("Документ", new object[0]).invoke("Метаданные", new object[0]).get("Имя", new object[0]).Value.ToString();
                        // The document identifier has the form type name, colon, UUID text. It is
                        // used both for the record and for the first Вложения entry.
                        documentID = (reportType + (":" + XDTOSerializer.invoke("XMLString", new object[] {
                                        Select.get("Документ", new object[0]).invoke("УникальныйИдентификатор", new object[0]).Value}).Value.ToString()));
                        // The report name is the COM connection's String() of the document's
                        // metadata object, which is its presentation rather than the internal name
                        // used above.
                        reportName = comConn.invoke("String", new object[] {
                                    Select.get("Документ", new object[0]).invoke("Метаданные", new object[0]).Value}).Value.ToString();
                        organization = Select.get("Организация", new object[0]).Value.ToString();
                        packageSize = Select.get("НомерПачки", new object[0]).Value.ToString();
                        // Each document gets its own attachment set. Its first row is the
                        // document's own identifier, so the set is never empty even when the
                        // document has no attachments.
                        DocAppsRecordSet = new Records.RecordSet();
                        DocAppsRecord = new Records.Record();
                        DocAppsRecord.Add("Идентификатор", documentID, t);
                        DocAppsRecordSet.AddRecord(DocAppsRecord);
                        // Rows whose Приложение is DBNull add nothing. A document with three rows,
                        // one with a null attachment, yields the document entry plus two
                        // attachment entries.
                        while ((bool)Select.invoke("Next", new object[0]).Value) {
                            DocAppsRecord = new Records.Record();
                            //Формирование подтабличных записей
                            Select.get("Приложение", new object[0]);
                            if ((Convert.IsDBNull(Select.get("Приложение", new object[0]).Value) == false)) {
                                attachmentUuid = XDTOSerializer.invoke("XMLString", new object[] {
                                            Select.get("Приложение", new object[0]).invoke("УникальныйИдентификатор", new object[0]).Value}).Value.ToString();
                                appID = (Select.get("Приложение", new object[0]).invoke("Метаданные", new object[0]).get("Имя", new object[0]).Value.ToString() + (":" + attachmentUuid));
                                // The stored attachment identifier is whatever Uid.uid returns for
                                // the type-prefixed string and the bare UUID, not appID itself.
                                DocAppsRecord.Add("Идентификатор", Uid.uid(appID, attachmentUuid).ToString(), t);
                                DocAppsRecordSet.AddRecord(DocAppsRecord);
                            }
                        }
                        // Field names here are the keys that appear in each JSON record; Вложения
                        // is added as a nested record set rather than a string field.
                        documentRecord.Add("Идентификатор", documentID, t);
                        documentRecord.Add("Дата", documentDateText, t);
                        documentRecord.Add("НаименованиеОтчета", reportName, t);
                        documentRecord.Add("ОтчетныйПериод", folder, t);
                        documentRecord.Add("Организация", organization, t);
                        documentRecord.Add("НомерПачки", packageSize, t);
                        documentRecord.Add("Вложения", DocAppsRecordSet);
                        RetVal.AddRecord(documentRecord);
                    }
                }
                // Query and Select are released only on success; when an exception escapes, the
                // outer catch rethrows without disposing them.
                Query.Dispose();
                Select.Dispose();
                // The whole record set is converted to JSON once, after the loop. An empty page
                // gives an empty set rather than an error.
                RetValFunction = RetVal.ToJson();
            }
            catch (Exception Exception) {
                // The outer message is prefixed with "getListDocuments" and the ini section name,
                // so a stage failure reads as that prefix followed by the stage label and the
                // original message.
                throw new PluginException(string.Format("getListDocuments({0}) -> {1}.", iniName, Exception.Message), Exception.InnerException, "");
            }
            return RetValFunction;
        }
        
        /// <summary>
        /// Returns a page of documents in the same way as getListDocumentPFR, with a different
        /// field set per record. It adds Тип, КодНалоговогоОргана and a reporting period taken from
        /// the row's ДатаНачала and ДатаОкончания, and it drops НомерПачки. It also binds the extra
        /// parameters Контрагент, ЗначениеКонтрагентЗаполнено and КонтрагентПодключен.
        /// </summary>
        public Json.IJsonType getListDocumentTax(string iniName, Json.JsonObject filter) {
            ComObject Query;
            ComObject Ref;
            ComObject Select;
            ComObject Result;
            bool counterFind;
            ComObject SelectOrg;
            bool orgFind;
            int pageSize;
            double page;
            string INN;
            string query;
            string queryText;
            string startDateLiteral;
            string endDateLiteral;
            ComObject xdtoFactory;
            ComObject XDTOSerializer;
            double first;
            double docCount;
            double pagesExact;
            double fullPages;
            double pagesBefore;
            int num;
            Records.RecordSet RetVal;
            Records.Record documentRecord;
            DateTime DataDoc;
            string documentDateText;
            string NameDoc;
            string documentID;
            string reportType;
            string organization;
            string taxAuthorityCode;
            DateTime periodStart;
            DateTime periodEnd;
            string folder;
            Records.RecordSet DocAppsRecordSet;
            Records.Record DocAppsRecord;
            string appID;
            string attachmentUuid;
            Json.IJsonType RetValFunction;
            try {
                LastRequestDate = DateTime.UtcNow;
                // Ref and counterFind are not changed anywhere in this method, so the Контрагент
                // parameter always receives the empty reference and its flag is always false.
                Ref = new ComObject();
                counterFind = false;
                SelectOrg = new ComObject();
                orgFind = false;
                pageSize = 10;
                page = 1;
                try {
                    if (((Json.JsonObject)filter["filter"]).ContainsKey("Организация")) {
                        INN = ((Json.JsonString)((Json.JsonObject)((Json.JsonObject)filter["filter"])["Организация"])["ИНН"]).Value;
                        string КПП = ((Json.JsonString)((Json.JsonObject)((Json.JsonObject)filter["filter"])["Организация"])["КПП"]).Value;
                        query = "ВЫБРАТЬ Организации.Ссылка ИЗ Справочник.Организации КАК Организации ГДЕ (Организации.ИНН = &ИНН)";
                        Query = NewObject(new object[] {
                                "Запрос"});
                        Query.invoke("УстановитьПараметр", new object[] {
                                "ИНН",
                                INN});
                        if ((КПП.Length > 0)) {
                            query = (query + " И (Организации.КПП = &КПП)");
                            Query.invoke("УстановитьПараметр", new object[] {
                                    "КПП",
                                    КПП});
                        }
                        Query.set("Текст", new object[] {
                                query});
                        Select = Query.invoke("Execute", new object[0]).invoke("Choose", new object[0]);
                        bool org = ((bool)(Select.invoke("Next", new object[0]).Value));
                        while (org) {
                            // Here the organization lookup stores its result in SelectOrg rather
                            // than Ref, because Ref is used for the Контрагент parameter.
                            SelectOrg = Select.get("Ссылка", new object[0]);
                            orgFind = true;
                            break;
                        }
                        Query.Dispose();
                        Select.Dispose();
                    }
                }
                catch (Exception Exception) {
                    throw new PluginException(string.Format("Поиск организации-> {0}.", Exception.Message), Exception.InnerException, "");
                }
                try {
                    if (filter.ContainsKey("РазмерСтраницы")) {
                        pageSize = Convert.ToInt32(System.Convert.ToString(filter["РазмерСтраницы"]));
                    }
                    Query = NewObject(new object[] {
                            "Запрос"});
                    // The text is read from the same ini key as in getListDocumentPFR; the two
                    // methods differ only through the ini section passed in iniName.
                    queryText = ini.calcTorvoviaParam(iniName, "ЗапросСпискаДокументов");
                    startDateLiteral = "ДАТАВРЕМЯ(1, 1, 1, 0, 0, 0)";
                    endDateLiteral = "ДАТАВРЕМЯ(1, 1, 1, 0, 0, 0)";
                    if (((Json.JsonObject)filter["filter"]).ContainsKey("ДатаНачала")) {
                        string dateStart = System.Convert.ToString(((Json.JsonObject)filter["filter"])["ДатаНачала"]);
                        int year, monthNumber, day;
                        if ((dateStart.Length >= 10) && int.TryParse(dateStart.Substring(0, 4), out year) && int.TryParse(dateStart.Substring(5, 2), out monthNumber) && int.TryParse(dateStart.Substring(8, 2), out day)) {
                            startDateLiteral = string.Format("ДАТАВРЕМЯ({0}, {1}, {2}, 0, 0, 0)", year, monthNumber, day);
                        }
                    }
                    if (((Json.JsonObject)filter["filter"]).ContainsKey("ДатаКонца")) {
                        string dateEnd = System.Convert.ToString(((Json.JsonObject)filter["filter"])["ДатаКонца"]);
                        int year, monthNumber, day;
                        if ((dateEnd.Length >= 10) && int.TryParse(dateEnd.Substring(0, 4), out year) && int.TryParse(dateEnd.Substring(5, 2), out monthNumber) && int.TryParse(dateEnd.Substring(8, 2), out day)) {
                            endDateLiteral = string.Format("ДАТАВРЕМЯ({0}, {1}, {2}, 23, 59, 59)", year, monthNumber, day);
                        }
                        // As in getListDocumentPFR, the end date is substituted whenever the key
                        // exists, and the year-1 literal is used if parsing failed.
                        queryText = queryText.Replace("&ДатаКон", endDateLiteral);
                        Query.invoke("УстановитьПараметр", new object[] {
                                "ЗначениеДатаКонЗаполнено",
                                true});
                    }
                    else {
                        Query.invoke("УстановитьПараметр", new object[] {
                                "ДатаКон",
                                "NULL"});
                        Query.invoke("УстановитьПараметр", new object[] {
                                "ЗначениеДатаКонЗаполнено",
                                false});
                    }
                    queryText = queryText.Replace("&ДатаНач", startDateLiteral);
                    if (filter.ContainsKey("Страница")) {
                        page = ((Json.JsonNumber)(filter["Страница"])).Value;
                    }
                    if ((page != 0)) {
                        // Same ПЕРВЫЕ splice as in getListDocumentPFR. It keeps 19 leading
                        // characters, drops one, and limits the query to pageSize * page + 1 rows.
                        queryText = (queryText.Substring(0, 19) + " ПЕРВЫЕ " + ((pageSize * page) + 1) + " " + queryText.Substring(20));
                    }
                    queryText = queryText.Replace("&Ответственный", "Значение(Справочник.Пользователи.ПустаяСсылка)");
                    Query.set("Текст", new object[] {
                            queryText});
                    // Контрагент, КонтрагентПодключен and the current-document parameters are
                    // bound even though they never carry a value, so a configured query that
                    // references them still finds them set.
                    Query.invoke("УстановитьПараметр", new object[] {
                            "Контрагент",
                            Ref.Value});
                    Query.invoke("УстановитьПараметр", new object[] {
                            "ЗначениеКонтрагентЗаполнено",
                            counterFind});
                    // The organization found by ИНН and КПП is bound, or an empty value if none
                    // was found, together with its flag, exactly as ТекущаяОрганизация is in
                    // getListDocumentPFR.
                    Query.invoke("УстановитьПараметр", new object[] {
                            "ТекущаяОрганизация",
                            SelectOrg.Value});
                    Query.invoke("УстановитьПараметр", new object[] {
                            "ЗначениеТекущаяОрганизацияЗаполнено",
                            orgFind});
                    Query.invoke("УстановитьПараметр", new object[] {
                            "ТекущийДокумент",
                            ""});
                    Query.invoke("УстановитьПараметр", new object[] {
                            "КонтрагентПодключен",
                            ""});
                    Query.invoke("УстановитьПараметр", new object[] {
                            "ЗначениеТекущийДокументЗаполнено",
                            false});
                    Query.set("МенеджерВременныхТаблиц", new object[] {
                            NewObject(new object[] {
                                    "МенеджерВременныхТаблиц"}).Value});
                }
                catch (Exception Exception) {
                    // Unlike getListDocumentPFR, the filter-setup message also includes the whole
                    // filter serialized as JSON, which shows the request that failed.
                    throw new PluginException(string.Format("Устанавливаем фильтры ({1}) -> {0}.", Exception.Message, Json.JsonConvert.Serialize(filter, false)), Exception.InnerException, "");
                }
                try {
                    Result = Query.invoke("Execute", new object[0]);
                    Select = Result.invoke("Choose", new object[0]);
                }
                catch (Exception Exception) {
                    throw new PluginException(string.Format("Выполняем запрос -> {0}.", Exception.Message), Exception.InnerException, "");
                }
                xdtoFactory = NewObject(new object[] {
                        "XDTOFactory"});
                XDTOSerializer = NewObject(new object[] {
                        "XDTOSerializer",
                        xdtoFactory.Value});
                // Page 0 means the last page, computed exactly as in getListDocumentPFR. For
                // example, 25 documents with pageSize 10 gives first = 21; 20 documents gives first =
                // 11.
                if ((page == 0)) {
                    ComObject ValueTable = Result.invoke("Выгрузить", new object[0]);
                    ValueTable.invoke("Свернуть", new object[] {
                            "Документ"});
                    docCount = ((double)(ValueTable.invoke("Count", new object[0]).Value));
                    pagesExact = (docCount / pageSize);
                    fullPages = System.Math.Floor(pagesExact);
                    if ((pagesExact == fullPages)) {
                        page = fullPages;
                        pagesBefore = (pagesExact - 1);
                    }
                    else {
                        page = (fullPages + 1);
                        pagesBefore = fullPages;
                    }
                    first = ((pagesBefore * pageSize) 
                                + 1);
                }
                else {
                    first = (((page - 1) * pageSize) 
                                + 1);
                    docCount = (page * pageSize);
                }
                num = 0;
                RetVal = new Records.RecordSet();
                while ((bool)Select.invoke("СледующийПоЗначениюПоля", new object[] {
                                "Документ"}).Value) {
                    documentRecord = new Records.Record();
                    //Фильтрация по количеству
                    num = (num + 1);
                    if ((num >= first)) {
                        Records.StringFieldType t = new Records.StringFieldType();
                        // The date is handled as in getListDocumentPFR; the document type name is
                        // also kept as NameDoc and output as the Тип field.
                        DataDoc = ((System.DateTime)(Select.get("ДатаДокумента", new object[0]).Value));
                        documentDateText = DataDoc.ToString("dd.MM.yyyy");
                        NameDoc = Select.get("Документ", new object[0]).invoke("Метаданные", new object[0]).get("Имя", new object[0]).Value.ToString();
                        documentID = (NameDoc + (":" + XDTOSerializer.invoke("XMLString", new object[] {
                                        Select.get("Документ", new object[0]).invoke("УникальныйИдентификатор", new object[0]).Value}).Value.ToString()));
                        // The report name here comes from the query's НаименованиеОтчета column,
                        // not from the document metadata.
                        reportType = Select.get("НаименованиеОтчета", new object[0]).Value.ToString();
                        organization = Select.get("Организация", new object[0]).Value.ToString();
                        taxAuthorityCode = Select.get("КодНалоговогоОргана", new object[0]).Value.ToString();
                        // Both period bounds are read as text and parsed back with
                        // Convert.ToDateTime, so each value must be a date whose text form that
                        // parse accepts, or the call fails.
                        periodStart = System.Convert.ToDateTime(Select.get("ДатаНачала", new object[0]).Value.ToString());
                        periodEnd = System.Convert.ToDateTime(Select.get("ДатаОкончания", new object[0]).Value.ToString());
                        // The period label comes straight from the row's own bounds. For example,
                        // a start on April 1 and an end in June give "II квартал" with the year,
                        // while a start not on the 1st gives an empty label.
                        folder = getNameOfPeriod(periodStart, periodEnd);
                        DocAppsRecordSet = new Records.RecordSet();
                        // As in getListDocumentPFR, the attachment set opens with the document's
                        // own identifier before any attachment rows are added.
                        DocAppsRecord = new Records.Record();
                        DocAppsRecord.Add("Идентификатор", documentID, t);
                        DocAppsRecordSet.AddRecord(DocAppsRecord);
                        // Rows with a null Приложение are skipped; each non-null attachment adds
                        // one entry identified through Uid.uid.
                        while ((bool)Select.invoke("Next", new object[0]).Value) {
                            DocAppsRecord = new Records.Record();
                            //Формирование подтабличных записей
                            Select.get("Приложение", new object[0]);
                            if ((Convert.IsDBNull(Select.get("Приложение", new object[0]).Value) == false)) {
                                attachmentUuid = XDTOSerializer.invoke("XMLString", new object[] {
                                            Select.get("Приложение", new object[0]).invoke("УникальныйИдентификатор", new object[0]).Value}).Value.ToString();
                                appID = (Select.get("Приложение", new object[0]).invoke("Метаданные", new object[0]).get("Имя", new object[0]).Value.ToString() + (":" + attachmentUuid));
                                DocAppsRecord.Add("Идентификатор", Uid.uid(appID, attachmentUuid).ToString(), t);
                                DocAppsRecordSet.AddRecord(DocAppsRecord);
                            }
                        }
                        documentRecord.Add("Идентификатор", documentID, t);
                        documentRecord.Add("Дата", documentDateText, t);
                        // Тип carries the metadata type name, which also forms the first part of
                        // the Идентификатор.
                        documentRecord.Add("Тип", NameDoc, t);
                        documentRecord.Add("НаименованиеОтчета", reportType, t);
                        documentRecord.Add("ОтчетныйПериод", folder, t);
                        documentRecord.Add("Организация", organization, t);
                        documentRecord.Add("КодНалоговогоОргана", taxAuthorityCode, t);
                        // No НомерПачки field exists here; KodНалоговогоОргана is written as
                        // returned by the query.
                        documentRecord.Add("Вложения", DocAppsRecordSet);
                        RetVal.AddRecord(documentRecord);
                    }
                }
                Query.Dispose();
                Select.Dispose();
                RetValFunction = RetVal.ToJson();
            }
            catch (Exception Exception) {
                // The outer wrapper names this method and the ini section, ahead of any stage
                // label from the inner catches.
                throw new PluginException(string.Format("getListDocumentTax({0}) -> {1}.", iniName, Exception.Message), Exception.InnerException, "");
            }
            return RetValFunction;
        }
        
        /// <summary>
        /// Функция для получения наименования отчетного периода
        /// </summary>
        /// <param name="beginDate">Начало отчетного периода</param>
        /// <param name="endDate">Конец отчетного периода</param>
        /// <returns>Наименование отчетного периода</returns>
        private string getNameOfPeriod(System.DateTime beginDate, System.DateTime endDate) {
            // Month names are indexed by month minus 1, so January is element 0 and December
            // element 11.
            string monthString = "Январь,Февраль,Март,Апрель,Май,Июнь,Июль,Август,Сентябрь,Октябрь,Ноябрь,Декабрь";
            string[] monthArray = monthString.Split(new string[] {
                        ","}, System.StringSplitOptions.None);
            // Only periods starting on the 1st of a month get a label; any other start day returns
            // an empty string.
            if ((beginDate.Day == 01)) {
                // Same month at both ends gives a single month name. For example, a start on March
                // 1 and an end in March give "Март" followed by the start year and "г.".
                if ((beginDate.Month == endDate.Month)) {
                    return string.Concat(monthArray[(beginDate.Month - 1)], " ", beginDate.Year, " г.");
                }
                // The remaining checks compare only months and take the year from beginDate, so a
                // range that crosses into another year is labeled with the start year alone.
                if (((beginDate.Month == 01) 
                            && (endDate.Month == 03))) {
                    return string.Concat("I квартал ", beginDate.Year, " г.");
                }
                if (((beginDate.Month == 01) 
                            && (endDate.Month == 06))) {
                    return string.Concat("I полугодие ", beginDate.Year, " г.");
                }
                if (((beginDate.Month == 01) 
                            && (endDate.Month == 09))) {
                    return string.Concat("IX месяцев ", beginDate.Year, " г.");
                }
                // January to December is written as the bare year followed by "г.".
                if (((beginDate.Month == 01) 
                            && (endDate.Month == 12))) {
                    return string.Concat(beginDate.Year, " г.");
                }
                if (((beginDate.Month == 04) 
                            && (endDate.Month == 06))) {
                    return string.Concat("II квартал ", beginDate.Year, " г.");
                }
                // The checks for start month 07 are told apart by the end month: an end in 12
                // gives "II полугодие", and an end in 09 gives "III квартал".
                if (((beginDate.Month == 07) 
                            && (endDate.Month == 12))) {
                    return string.Concat("II полугодие ", beginDate.Year, " г.");
                }
                if (((beginDate.Month == 07) 
                            && (endDate.Month == 09))) {
                    return string.Concat("III квартал ", beginDate.Year, " г.");
                }
                if (((beginDate.Month == 10) 
                            && (endDate.Month == 12))) {
                    return string.Concat("IV квартал ", beginDate.Year, " г.");
                }
                // Any other month pair is written as a range. For example, a start on February 1
                // and an end in May give "Февраль - Май" followed by the year.
                return string.Concat(monthArray[(beginDate.Month - 1)], " - ", monthArray[(endDate.Month - 1)], " ", beginDate.Year, " г.");
            }
            // Reached only when beginDate is not the 1st of its month.
            return "";
        }
    }
}
