/*
 * Converts an unpacked exchange package into 1C documents and returns one result entry per
 * attachment. setDocument picks the attachment list and finds an ini description for each
 * attachment by type and format version. It orders the attachments by the ini weight, then loads
 * each one in two steps: calcDocument builds a JSON document object, and createDocumentFromObject
 * turns that object into a COM document. calcDocument walks the ini elements in order and feeds
 * its results into a substitution object, which calculateValue expressions then read. The helpers
 * calcValueFromFile, setValuePropsFromFile and setValueProps read values from the file structure
 * and write them into the document or into variables. arrayBases collects a description of each
 * created document and is passed on to the filling of later attachments, which is why the weight
 * order matters.
 */
using System;
using ExtSystems;
using Lib;
using Json;
using System.IO;

namespace Plugin
{
    public partial class Com1C_8_2 : ISBISPlugin, IExtSystems, IDisposable
    {
        /// <summary>
        /// Заполнить объект документа из распакованного пакета файлов.
        /// </summary>
        /// <param name="jsonPackage">Контейнер с обменом (основной ini).</param>
        /// <returns>Результат загрузки вложений пакета.</returns>
        public IJsonType setDocument(JsonObject jsonPackage)
        {
            // Any exception in the whole load is logged and rethrown as a PluginException that
            // carries only its message, so callers never get a partial result object.
            try
            {
                // Starts empty, so a package with neither attachment key skips both loops and ends
                // with the "Нет вложений." entry.
                JsonArray arrayAttachments = new JsonArray();
                JsonObject jsonResult = new JsonObject();
                JsonArray dictObjects = new JsonArray();

                // The second else binds to this outer if, because the inner if already has its own
                // else. ВложениеУчета wins unless it is an empty JsonString; in that case Вложение
                // is used. Вложение alone is used only when ВложениеУчета is absent.
                if (jsonPackage.ContainsKey("ВложениеУчета"))
                    if (jsonPackage["ВложениеУчета"].GetType().Name == "JsonString" && jsonPackage["ВложениеУчета"].ToString() == "")
                    {
                        arrayAttachments = (JsonArray) jsonPackage["Вложение"];
                    }
                    else
                    {
                        arrayAttachments = (JsonArray) jsonPackage["ВложениеУчета"];
                    }

                else if (jsonPackage.ContainsKey("Вложение"))
                    arrayAttachments = (JsonArray) jsonPackage["Вложение"];

                JsonObject objectResult = new JsonObject();
                JsonArray arrayErrors = new JsonArray();
                string fileName;
                
                // Each attachment must carry Тип, ВерсияФормата and Название.
                foreach (JsonObject jsonItem in arrayAttachments)
                {
                    fileName = jsonItem["Тип"].ToString();

                    // Dots in the version become underscores. For example, Тип "X" with version
                    // "5.01" gives the ini name "X_5_01".
                    string fileVersion = jsonItem["ВерсияФормата"].ToString().Replace(".", "_"); 
                    string fileType = fileName + "_" + fileVersion;

                    JsonObject fileIni = ini.getIniByName(fileType);

                    // An attachment with no matching ini gets an error entry and is left out of
                    // dictObjects, so it is never loaded. The other attachments still go on.
                    if (fileIni == null)
                    {
                        objectResult = new JsonObject();
                        objectResult.Add("Error", "Не поддерживается.");
                        objectResult.Add("Name", jsonItem["Название"].ToString());
                        arrayErrors.Add(objectResult);

                        continue;
                    }

                    // The default document name has its single quotes removed and then selects
                    // that document's ini array under мДокумент.
                    string typeDoc = ((JsonObject) fileIni["ДокументПоУмолчанию"])["Значение"].ToString().Replace("'", "");
                    JsonArray arrayIni = (JsonArray) ((JsonObject) fileIni["мДокумент"])[typeDoc];

                    JsonObject objectIniWeight = getNodeIniByName(arrayIni, "Вес");
                    int iniWeight = 0;
                    
                    // The weight defaults to 0. The value has its quotes stripped before parsing,
                    // so "'10'" becomes 10. Text that is not a number makes Int32.Parse throw into
                    // the outer catch.
                    if (objectIniWeight.ContainsKey("Значение"))
                    {
                        string test = objectIniWeight["Значение"].ToString();
                        iniWeight = test == null ? 0 : Int32.Parse(test.Replace("'", "")); 
                    }

                    // Bundles everything the second loop needs, so the ini lookup is not repeated
                    // after sorting.
                    JsonObject element = new JsonObject();
                    element.Add("Вес", iniWeight);
                    element.Add("Вложение", jsonItem);
                    element.Add("Ини", arrayIni);
                    element.Add("ИмяИни", fileType);
                    dictObjects.Add(element);
                }

                // сортировка по весу
                for (int i = 0; i < dictObjects.Count - 1; i++)
                {
                    for (int j = i + 1; j < dictObjects.Count; j++)
                    {
                        if ((int) (JsonNumber) ((JsonObject) dictObjects[i])["Вес"] > (int) (JsonNumber) ((JsonObject) dictObjects[j])["Вес"])
                        {
                            JsonObject jsonCashObj = (JsonObject) dictObjects[i];
                            dictObjects[i] = dictObjects[j];
                            dictObjects[j] = jsonCashObj;
                        }
                    }
                }

                // обработка загрузки
                JsonArray arrayBases = new JsonArray();
                // Set only when calcDocument reports an Error. After that, every remaining
                // attachment gets a "not loaded" entry instead of being processed. A failure in
                // createDocumentFromObject does not set it.
                bool flagErrorLoad = false;

                foreach (JsonObject element in dictObjects)
                {
                    // This fresh objectResult is not added anywhere inside the loop.
                    objectResult = new JsonObject();
                    string error = "";
                    JsonObject objectDocument = new JsonObject();

                    JsonObject objectFile = (JsonObject) element["Вложение"];
                    // СтруктураДокумента is the parsed file data that calcDocument reads its
                    // values from.
                    JsonObject objectStruct = (JsonObject) objectFile["СтруктураДокумента"];

                    if (flagErrorLoad)
                    {
                        JsonObject objectElement = new JsonObject();
                        objectElement.Add("Name", objectFile["Название"].ToString());
                        objectElement.Add("Error", "Не загружаем. Ошибка при загрузке предыдущего документа.");
                        arrayErrors.Add(objectElement);
                    }
                    else
                    {
                        JsonObject objectElement = new JsonObject();
                        JsonArray arrayIni = (JsonArray) element["Ини"];

                        // The ini Документ value must contain a dot. "Документы.X" gives
                        // searchIndex "X". A value without a dot makes the [1] index throw into
                        // the outer catch.
                        string typeDocument = getNodeIniByName(arrayIni, "Документ")["Значение"].ToString();
                        string searchIndex = typeDocument.Split('.')[1];

                        // calcDocument fills objectDocument in place. It returns an empty object
                        // on success, or an object with Error when an organization or partner
                        // lookup fails.
                        JsonObject objectResultUsing = calcDocument(searchIndex, objectStruct, arrayIni,
                            objectDocument, arrayBases);

                        // обработка ошибок заполнения
                        if (objectResultUsing.ContainsKey("Error"))
                        {
                            // Keeps a Name that calcDocument already set and adds the attachment's
                            // title only when it is missing.
                            if (!objectResultUsing.ContainsKey("Name"))
                                objectResultUsing.Add("Name", objectFile["Название"].ToString());
                            arrayErrors.Add(objectResultUsing);
                            flagErrorLoad = true;

                            continue;
                        }

                        // A JsonObject result carries, under "data", the ComCash key of the
                        // created document. Any other result type is stored as the error text
                        // itself.
                        IJsonType objectResultUsing1s = createDocumentFromObject(searchIndex, arrayIni, objectDocument);
                        ComObject objectDocUsing = null;
                        if (objectResultUsing1s.GetType().Name == "JsonObject")
                        {
                            JsonObject obj = (JsonObject) objectResultUsing1s;
                            objectDocUsing = ComCash.Get(obj["data"].ToString());
                        }
                        else
                        {
                            objectElement = new JsonObject();
                            objectElement.Add("Name", objectFile["Название"].ToString());
                            objectElement.Add("Error", objectResultUsing1s);
                            arrayErrors.Add(objectElement);

                            continue;
                        }

                        // When ComCash returns null, this attachment gets no entry in the result
                        // and adds nothing to arrayBases.
                        if (objectDocUsing != null)
                        {
                            // The XDTO serializer's XMLString turns the document's unique
                            // identifier into text. extID then has the form
                            // "searchIndex:identifier".
                            ComObject objectFactory = NewObject("ФабрикаXDTO");
                            ComObject objectSerializerXDTO = NewObject("СериализаторXDTO", objectFactory.Value);

                            var extID = searchIndex + ":" +
                                        objectSerializerXDTO.invoke("XMLString",
                                            objectDocUsing.invoke("УникальныйИдентификатор").Value).Value.ToString();
                            objectElement.Add("extID", extID);
                            // The display name is built as metadata synonym + " №" + number + " от
                            // " + date, using the values as the COM objects render them.
                            objectElement.Add("extName", objectDocUsing.invoke("Метаданные").get("Синоним").Value.ToString()
                                                         + " №" + objectDocUsing.get("Номер").Value.ToString()
                                                         + " от " + objectDocUsing.get("Дата").Value.ToString());
                            
                            objectElement.Add("Name", objectFile["Название"].ToString());
                            objectElement.Add("iniName", element["ИмяИни"].ToString());
                            objectElement.Add("ID", objectFile["Идентификатор"].ToString());
                            // Successful attachments also get an Error field, holding an empty
                            // string, so the Attachments array mixes successes and failures.
                            objectElement.Add("Error", error);

                            // Makes this document visible to the base-document linking of the
                            // attachments loaded after it.
                            arrayBases.Add(getDescriptionComObject(objectDocUsing));
                            arrayErrors.Add(objectElement);
                        }
                    }
                }


                // Partner stays empty without a Контрагент. When one is present, СвЮЛ is preferred
                // and СвФЛ is the fallback.
                string keyPartner = "";

                if (jsonPackage.ContainsKey("Контрагент"))
                {
                    JsonObject jsonObj = (JsonObject) jsonPackage["Контрагент"];
                    JsonObject jsonObjItem = jsonObj.ContainsKey("СвЮЛ") ? 
                        (JsonObject) jsonObj["СвЮЛ"]:
                        (JsonObject) jsonObj["СвФЛ"];
 
                    keyPartner = jsonObjItem["Название"].ToString();
                }


                // With a null provider, ParseExact uses the current culture. H accepts a one-digit
                // hour, so a creation time of 9:07:00 gives Time "09.07": HH pads the hour and the
                // output separator is a dot.
                DateTime dateObject = DateTime.ParseExact(jsonPackage["ДатаВремяСоздания"].ToString(),
                    "dd.MM.yyyy H:mm:ss", null);

                jsonResult.Add("Date", dateObject.ToString("dd.MM.yyyy"));
                jsonResult.Add("Time", dateObject.ToString("HH.mm"));
                jsonResult.Add("ID", jsonPackage["Идентификатор"].ToString());
                jsonResult.Add("Partner", keyPartner);

                // Runs only when no attachment list was found or it was empty. The objectResult
                // used here is the one created before the loops, which neither loop touched.
                if (arrayAttachments.Count == 0)
                {
                    objectResult.Add("Name", "");
                    objectResult.Add("Error", "Нет вложений.");
                    arrayErrors.Add(objectResult);
                }

                // One array carries unsupported, skipped, failed and created attachments alike.
                jsonResult.Add("Attachments", arrayErrors);

                return jsonResult;
            }
            catch (Exception e)
            {
                // The first format argument is always empty, so the message reads "setDocument():
                // …".
                string errorMsg = e.Message;

                Log.WriteError(string.Format("Com1C_8_2.setDocument({0}): {1}.", "", errorMsg));
                throw new PluginException(string.Format("setDocument({0}): {1}.", "", errorMsg), "");
            }

        }


        /// <summary>
        /// Заполнить объект документа по описанию ini и структуре данных из файла.
        /// </summary>
        /// <param name="typeDoc">Вид документа.</param>
        /// <param name="objectFile">Структура данных из файла.</param>
        private JsonObject calcDocument(string typeDoc, JsonObject objectFile, IJsonType iniDoc, JsonObject objectDocument, JsonArray arrayBases)
        {
            // Any exception is rewrapped with typeDoc and keeps the inner exception. Error objects
            // are returned, not thrown, only when an organization or partner cannot be found.
            try
            {
                // Receives the values that setValueProps writes to paths starting with a single
                // quote.
                JsonObject variables = new JsonObject();

                // This is the context every calculateValue expression sees. Besides these four
                // entries, it gains each computed element under its Имя, each side's lookup
                // result, the current file row (СтрокаФайла) and the current table row (СтрТабл).
                // Ini elements are processed in array order, so an expression can see only results
                // added before it.
                JsonObject substitutionObject = new JsonObject();
                substitutionObject.Add("Ини", iniDoc);
                substitutionObject.Add("Документ", objectDocument);
                substitutionObject.Add("Переменные", variables);
                substitutionObject.Add("СтруктураФайла", objectFile);

                foreach (JsonObject element in (JsonArray) iniDoc)
                {
                    var flagValue = "";

                    // An element without Значение leaves flagValue empty and goes on to the name
                    // checks below, so such an element must still have an Имя.
                    if (element.ContainsKey("Значение")) flagValue = element["Значение"].GetType().Name;

                    // A string Значение is handled in one of three ways. With Данные, the value is
                    // copied from the file. With a Вычислить key, the expression result is stored
                    // into the document or a variable and also into the context. Otherwise
                    // Значение is itself evaluated, and a non-null result is stored in the context
                    // under Имя.
                    if (flagValue == "JsonString")
                    {
                        try
                        {
                            if (element.ContainsKey("Данные"))
                            {
                                setValuePropsFromFile(element, objectFile, objectDocument);
                            }
                            else
                            {
                                IJsonType result;
                                if (element.ContainsKey("ВычислитьНаСервере") || element.ContainsKey("Вычислить"))
                                {
                                    // ВычислитьНаСервере takes precedence when both keys are
                                    // present.
                                    if (element.ContainsKey("ВычислитьНаСервере"))
                                        result = calculateValue(element["ВычислитьНаСервере"].ToString(), substitutionObject);
                                    else
                                        result = calculateValue(element["Вычислить"].ToString(), substitutionObject);

                                    setValueProps(result, element["Значение"].ToString(), objectDocument, variables);
                                    substitutionObject.Add(element["Имя"].ToString(), result);
                                }
                                else
                                {
                                    result = calculateValue(element["Значение"].ToString(), substitutionObject);
                                    if (result != null)
                                        substitutionObject[element["Имя"].ToString()] = result;
                                }
                            }

                            // String-valued elements never reach the мСторона, мТаблДок or
                            // мОснование branches, so those elements need object values.
                            continue;
                        }
                        catch (Exception E)
                        {
                            // Rewraps the error with the failing element's Значение, so the
                            // message shows which ini line broke.
                            throw new Exception(string.Format("calcDocument({1}) -> {0}.", E.Message,
                                element["Значение"].ToString()), E);
                        }
                    }

                    // Значение maps role names to ini arrays. The organization role is resolved
                    // first, then every other role in key order.
                    if (element["Имя"].ToString() == "мСторона")
                    {
                        substitutionObject["Контрагент_Роль"].ToString();
                        // Организация_Роль must already be in the context, placed there by an
                        // earlier ini element. Its value selects the organization role among the
                        // keys.
                        var organizationKey = substitutionObject["Организация_Роль"].ToString();

                        JsonObject objectConfiguration = ini.getIniByName("Конфигурация");
                        JsonObject objectRequest;
                        IJsonType valueRequest;
                        JsonObject jsonObject = (JsonObject) element["Значение"];

                        // The organization is searched with the data found at the Данные path of
                        // its Сторона node.
                        if (jsonObject.ContainsKey(organizationKey))
                        {
                            objectRequest = getNodeIniByName((JsonArray) jsonObject[organizationKey], "Сторона");
                            JsonObject searchData = (JsonObject) calcValueFromFile(objectRequest["Данные"].ToString(), objectFile);
                            valueRequest = FindOrganizationOfDocumentTORVOVIA(objectConfiguration, searchData,
                                organizationKey);

                            if (objectConfiguration.ContainsKey("ЗапросКонтрагента") &&
                                ((JsonObject)objectConfiguration["ЗапросКонтрагента"]).ContainsKey("ОграничениеПоОрганизации") && 
                                ((JsonObject)objectConfiguration["ЗапросКонтрагента"])["ОграничениеПоОрганизации"].ToString().ToLower() == "да")
                            {
                                ComObject objectMapFilter = NewObject("Структура");
                                objectMapFilter.invoke("Вставить", "Организация", valueRequest);
                            }

                            // Assumes the lookup result is a JsonObject. A lookup Error returns at
                            // once and stops the whole fill, which setDocument then turns into
                            // flagErrorLoad.
                            JsonObject checkRequest = (JsonObject) valueRequest;
                            if (checkRequest.ContainsKey("Error"))
                            {
                                JsonObject objectError = new JsonObject();
                                objectError.Add("Error", "Ошибка: не найдена организация (" + checkRequest["Error"].ToString() + ").");

                                return objectError;
                            }
                                
                            setValueProps(valueRequest, objectRequest["Значение"].ToString(), objectDocument, variables);
                            substitutionObject.Add(organizationKey, valueRequest);
                        }

                        // A role whose data path finds nothing is skipped silently. A Тип
                        // containing "Организации" is looked up as an organization, and any other
                        // role as a partner.
                        foreach (var itemKey in jsonObject.Keys)
                        {
                            if (itemKey != organizationKey)
                            {
                                JsonArray valueArray = (JsonArray) jsonObject[itemKey];
                                objectRequest = getNodeIniByName(valueArray, "Сторона");

                                if(objectRequest.ContainsKey("Данные"))  {
                                    JsonObject searchData = (JsonObject) calcValueFromFile(objectRequest["Данные"].ToString(), objectFile);

                                    if (searchData != null)
                                    {
                                        if (objectRequest.ContainsKey("Тип") && objectRequest["Тип"].ToString().IndexOf("Организации") > -1)
                                            valueRequest = FindOrganizationOfDocumentTORVOVIA(objectConfiguration, searchData, itemKey);
                                        else
                                            valueRequest = FindPartnerOfDocumentTORVOVIA(objectConfiguration, searchData, itemKey);

                                        var request = (JsonObject)valueRequest;
                                        if (request.ContainsKey("Error"))
                                        {
                                            JsonObject objectError = new JsonObject();
                                            objectError.Add("Error", "Ошибка: не найден контрагент (" + request["Error"].ToString() + ").");

                                            return objectError;
                                        }

                                        setValueProps(valueRequest, objectRequest["Значение"].ToString(), objectDocument, variables);
                                        substitutionObject.Add(itemKey, valueRequest);
                                    }
                                }

                                // Вычислить on a Сторона node computes the side value from the
                                // context instead of looking it up, or in addition to the lookup.
                                if(objectRequest.ContainsKey("Вычислить")) {
                                    valueRequest = calculateValue(objectRequest["Вычислить"].ToString(), substitutionObject);
                                    setValueProps(valueRequest, objectRequest["Значение"].ToString(), objectDocument, variables);
                                    substitutionObject.Add(itemKey, valueRequest);
                                }
                            }
                            
                        }
                    }

                    // Значение maps each table-part name to the ini array that describes its
                    // columns.
                    if (element["Имя"].ToString() == "мТаблДок")
                    {
                        int z = 0;
                        JsonObject objectTables = (JsonObject) element["Значение"];

                        foreach (var key in objectTables.Keys)
                        {
                            JsonArray arrayTablePart = (JsonArray) objectTables[key];
                            // Uses this default row path unless the ТаблДок node supplies its own
                            // Данные path.
                            string path = "Файл.Документ.ТаблДок.СтрТабл";

                            JsonObject requestData = getNodeIniByName(arrayTablePart, "ТаблДок");
                            if (requestData.ContainsKey("Данные")) path = requestData["Данные"].ToString();
                            
                            var arrayTablePartFile = (JsonArray) calcValueFromFile(path, objectFile);
                            foreach (JsonObject rowFile in arrayTablePartFile)
                            {
                                // СтрокаФайла is refreshed before the НеЗагружать check. Rows
                                // marked НеЗагружать are skipped entirely.
                                if (substitutionObject.ContainsKey("СтрокаФайла"))
                                    substitutionObject["СтрокаФайла"] = rowFile;
                                else
                                    substitutionObject.Add("СтрокаФайла", rowFile);

                                if (rowFile.ContainsKey("НеЗагружать")) continue;

                                string tableOnLoad = "";
                                // z counts loaded rows across all table parts, and only the very
                                // first loaded row takes the key as its default name. Every other
                                // row gets a name only from the ИмяТЧ expression. A row is kept
                                // only if its final name equals the current key; for example, a
                                // later row with no ИмяТЧ expression ends with "" and is skipped.
                                if (z == 0) tableOnLoad = key;
                                z += 1;
                                string finalKeyTable = tableOnLoad;

                                var iniKey = (JsonObject)getNodeIniByName((JsonArray)iniDoc, "ИмяТЧ");
                                if (iniKey.ContainsKey("Вычислить"))
                                    finalKeyTable = (string)(JsonString)calculateValue(iniKey["Вычислить"].ToString(), substitutionObject);

                                // The table array for the document is created the first time one
                                // of its rows is kept.
                                if (finalKeyTable == key)
                                {
                                    if (!objectDocument.ContainsKey(finalKeyTable))
                                        objectDocument.Add(finalKeyTable, new JsonArray());

                                    JsonObject objectRow = new JsonObject();
                                    if (substitutionObject.ContainsKey("СтрТабл"))
                                        substitutionObject["СтрТабл"] = objectRow;
                                    else
                                        substitutionObject.Add("СтрТабл", objectRow);

                                    // For each column, Данные copies the value from the file row
                                    // into objectRow. Вычислить is evaluated only when the
                                    // expression contains a quote or a brace.
                                    foreach (JsonObject elementRow in arrayTablePart)
                                    {
                                        if (elementRow.ContainsKey("Значение"))
                                        {

                                            if (elementRow.ContainsKey("Данные"))
                                            {
                                                setValuePropsFromFile(elementRow, rowFile, objectRow);
                                            }
                                            
                                            if (elementRow.ContainsKey("Вычислить"))
                                            {
                                                if (elementRow["Вычислить"].ToString().IndexOf("'") > -1 || elementRow["Вычислить"].ToString().IndexOf("{") > -1)
                                                {
                                                    IJsonType result = calculateValue(elementRow["Вычислить"].ToString(), substitutionObject);
                                                    setValueProps(result, elementRow["Значение"].ToString(), objectRow, variables);
                                                }
                                            }
                                        }
                                    }

                                    // нужно связать строку ТЧ с номенклатурой
                                    var nomenclatureSupplier = findNomenclatureSupplier(rowFile);
                                    // A nomenclature match found for the file row is attached to
                                    // the document row under Номенклатура.
                                    if (nomenclatureSupplier != null)
                                        objectRow.Add("Номенклатура", (JsonObject)nomenclatureSupplier);

                                    ((JsonArray)objectDocument[finalKeyTable]).Add(objectRow);

                                    // сохраним ТЧ и координаты строки для последующей обработки в конце цикла
                                    rowFile.Add("ИмяТЧ", finalKeyTable);
                                    // The file row remembers its table name and its zero-based
                                    // index in that table; the third kept row, for example, gets
                                    // НомСтр 2. An existing НомСтр is left untouched.
                                    if (!rowFile.ContainsKey("НомСтр")) rowFile.Add("НомСтр", ((JsonArray)objectDocument[finalKeyTable]).Count - 1);
                                }
                            }
                        }
                    }

                    // For each base entry, the text after the first dot of its Основание value is
                    // passed to setRelatedDocuments along with the documents created so far. "A.B"
                    // gives "B", and a value with no dot is passed whole.
                    if (element["Имя"].ToString() == "мОснование")
                    {
                        JsonObject objectBase = (JsonObject) element["Значение"];

                        foreach (var baseItem in objectBase.Keys)
                        {
                            var path = ((JsonObject) getNodeIniByName((JsonArray) objectBase[baseItem], "Основание"))[
                                "Значение"].ToString();
                            var obj = path.Substring(path.IndexOf(".") + 1);
                            setRelatedDocuments(typeDoc, obj, objectBase[baseItem], objectDocument, arrayBases);
                        }
                    }
                }

                // An empty object tells setDocument that the fill succeeded.
                return new JsonObject();
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("calcDocument({1}) -> {0}.", e.Message, typeDoc), e);
            }
        }


        /// <summary>
        /// Получить значение из файла выгрузки по пути вида "Файл.Документ.СтрокаФайла.идентификатор" или "СтруктураФайла.Документ.СтрокаФайла.идентификатор.Значение".
        /// </summary>
        /// <param name="Path">Путь к значению, разделённый точками.</param>
        /// <param name="objectFile">Объект файла выгрузки, в котором искать значение.</param>
        private IJsonType calcValueFromFile(string Path, IJsonType objectFile)
        {
            // Every segment, including the first, must be a key in the object reached so far. For
            // example, "Файл.Документ.Номер" returns the value found at Файл, then Документ, then
            // Номер.
            var arrayPath = Path.Split('.');
            // The walk runs on a JSON round-trip of objectFile, which must therefore serialize as
            // a JSON object.
            var objectValue = JsonConvert.Deserialize<JsonObject>(JsonConvert.Serialize(objectFile, false));

            for (int i = 0; i < arrayPath.Length; i++)
            {
                string element = arrayPath[i];

                // A missing key returns null. The last segment may hold any JSON value, but every
                // segment before it must be an object, or the cast throws.
                if (objectValue.ContainsKey(element))
                    if (i == arrayPath.Length - 1)
                        return objectValue[element];
                    else
                        objectValue = (JsonObject)objectValue[element];
                else
                    return null;
            }

            return objectValue;
        }


        /// <summary>
        /// Установить значение элемента объекта документа, полученное из файла выгрузки.
        /// </summary>
        /// <param name="element">Элемент из объекта документа (ini).</param>
        /// <param name="objectFile">Объект файла выгрузки.</param>
        /// <param name="objectDocument">Объект документа.</param>
        private void setValuePropsFromFile(JsonObject element, JsonObject objectFile, JsonObject objectDocument)
        {
            // Значение names the target; the source path is taken from Данные.
            string elementPath = element["Значение"].ToString();

            try
            {
                var valueOfFile = calcValueFromFile(element["Данные"].ToString(), objectFile);

                // A target containing "[" writes into the document under the text after its first
                // dot, so "[Документ].Номер" becomes key "Номер". With a Тип, the value is wrapped
                // as {type, data}. A null file value writes nothing.
                if (elementPath.IndexOf("[") != -1)
                {
                    var documentKey = elementPath.Substring(elementPath.IndexOf('.') + 1);
                    if (valueOfFile != null)
                    {
                        if (element.ContainsKey("Тип"))
                        {
                            var dataJson = new JsonObject();
                            dataJson.Add("type", element["Тип"]);
                            dataJson.Add("data", valueOfFile);
                            objectDocument.Add(documentKey, dataJson);
                        }
                        else
                        {
                            objectDocument.Add(documentKey, valueOfFile);
                        }
                    }
                }
                else
                {
                    // Without "[", the file value replaces the ini element's own Значение, so the
                    // ini array itself is changed.
                    element["Значение"] = valueOfFile;
                }
            }
            catch (Exception e)
            {
                // Rewraps the error with the target path so the message shows which mapping
                // failed.
                throw new Exception(string.Format("setValuePropsFromFile({1}) -> {0}.", e.Message, elementPath), e);
            }
        }

        /// <summary>
        /// Установить значение свойства документа или переменной.
        /// </summary>
        /// <param name="paramValue">Элемент, который необходимо передать.</param>
        /// <param name="path">Свойство документа или переменная, в которое необходимо передать значение.</param>
        /// <param name="objectDocument">Объект документа.</param>
        /// <param name="variables">Объект переменных.</param>
        private void setValueProps(IJsonType paramValue, string path, JsonObject objectDocument, JsonObject variables)
        {
            try
            {
                // A null value changes nothing, which leaves any earlier value at that path in
                // place.
                if (paramValue == null)
                    return;

                // A path starting with "[" writes through the indexer, overwriting the document
                // key after its first dot. A path starting with a quote is stored in variables
                // under the full path, quotes included, so "'Sum'" is stored as "'Sum'". Any other
                // path is ignored.
                if (path.IndexOf("[") == 0)
                {
                    var documentKey = path.Substring(path.IndexOf(".") + 1);
                    objectDocument[documentKey] = paramValue;
                }
                else if (path.IndexOf("'") == 0)
                {
                    variables[path] = paramValue;
                }
            }
            catch (Exception e)
            {
                // Rewraps the error with the path so the message shows which target failed.
                throw new Exception(string.Format("setValueProps({1}) -> {0}.", e.Message, path), e);
            }
        }
        
    }
}
