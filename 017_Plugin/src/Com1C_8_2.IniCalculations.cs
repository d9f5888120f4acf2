namespace Plugin {
    using System;
    using System.Reflection;
    using Json;

    using Lib;

    /// <summary>
    /// The ini calculations that the rest of Com1C_8_2 calls: values worked out from ini nodes (calcSource,
    /// calcElement, calcTablDoc, calculateValue), the nodes of an ini by name, and the search and
    /// creation of 1C objects for setDocument.
    /// </summary>
    public partial class Com1C_8_2 : ISBISPlugin, IExtSystems, IDisposable {

        /// <summary>
        /// The node of an ini array whose Имя is name; an empty object when there is none.
        /// </summary>
        private JsonObject getNodeIniByName(JsonArray iniArray, string name) {
            foreach (IJsonType node in iniArray) {
                if (node is JsonObject && ((JsonObject)node).ContainsKey("Имя") && ((JsonObject)node)["Имя"].ToString() == name)
                    return (JsonObject)node;
            }
            return new JsonObject();
        }

        /// <summary>
        /// Puts value as the Значение of the node named name, adding the node when there is none.
        /// </summary>
        private void setNodeIniByName(JsonArray iniArray, string name, IJsonType value) {
            JsonObject node = getNodeIniByName(iniArray, name);
            if (!node.ContainsKey("Имя")) {
                node.Add("Имя", name);
                iniArray.Add(node);
            }
            node["Значение"] = value;
        }

        /// <summary>
        /// A 1C value as JSON: strings, numbers, booleans and dates (dd.MM.yyyy H:mm:ss) as they are,
        /// an empty value as "", any other object parked in ComCash.
        /// </summary>
        private IJsonType getJsonValue(ComObject comValue) {
            object value = comValue.Value;
            if (value == null || value is DBNull)
                return (JsonString)"";
            if (value is string)
                return (JsonString)(string)value;
            if (value is bool)
                return (JsonBoolean)(bool)value;
            if (value is DateTime)
                return (JsonString)((DateTime)value).ToString("dd.MM.yyyy H:mm:ss");
            if (value is int || value is long || value is double || value is decimal || value is float || value is short)
                return new JsonNumber(Convert.ToDouble(value));
            return getDescriptionComObject(comValue);
        }

        /// <summary>
        /// The value that an ini node describes: 'константа'; [Имя].Поле… read from the 1C object that
        /// the context holds under Имя; {…} as it is; Справочник.Х, Перечисление.Х as their managers;
        /// Документ.Х as the document being read (dataDoc); constants and registers as "".
        /// </summary>
        private IJsonType calcSource(string elementKey, IJsonType elementValue, JsonObject dataDoc, JsonObject context, DictJsonObject cacheDoc) {
            try {
                string paramDescr = elementValue.ToString();
                switch (paramDescr.Substring(0, 1)) {
                    case "'":
                        return calcValue(elementValue, "СБИС", cacheDoc);
                    case "[":
                        string[] fields = paramDescr.Split('.');
                        string varName = fields[0].Substring(1, fields[0].Length - 2);
                        if (!context.ContainsKey(varName) || !(context[varName] is JsonObject) || !((JsonObject)context[varName]).ContainsKey("data"))
                            return (JsonString)"";
                        ComObject comValue = ComCash.Get(((JsonObject)context[varName])["data"].ToString());
                        if (comValue == null)
                            return (JsonString)"";
                        for (int i = 1; i < fields.Length; i++)
                            comValue = comValue.get(fields[i]);
                        return getJsonValue(comValue);
                    case "{":
                        return elementValue;
                }

                string[] parts = paramDescr.Split('.');
                switch (parts[0]) {
                    case "Документ":
                        return dataDoc;
                    case "Справочник":
                        return getDescriptionComObject(comConn.get("Справочники").get(parts[1]));
                    case "Перечисление":
                        return getDescriptionComObject(comConn.get("Перечисления").get(parts[1]));
                    case "Константа":
                    case "РегистрыСведений":
                        return (JsonString)"";
                }
                throw new Exception(string.Format("calcSource({0}) -> некорректное описание параметра в файле настроек", elementKey));
            } catch (Exception e) {
                throw new Exception(string.Format("calcSource({1}) -> {0}.", e.Message, elementKey), e);
            }
        }

        /// <summary>
        /// Works out one ini element into result and context: a table part selected by row number, a
        /// date or number with its Формат, a simple value, or a group of elements.
        /// </summary>
        private void calcElement(JsonObject element, string elementKey, IJsonType elementValue, JsonObject dataDoc, JsonObject context, JsonObject result, DictJsonObject cacheDoc) {
            try {
                IJsonType res;
                if (element.ContainsKey("Тип")) {
                    switch (element["Тип"].ToString()) {
                        case "ТабличнаяЧасть":
                            if (element.ContainsKey("Отбор_НомерСтроки")) {
                                res = calcSelectNumber(element, elementKey, elementValue, dataDoc, context, result, cacheDoc);
                                result.Add(elementKey, res);
                                context.Add(elementKey, res);
                            }
                            return;
                        case "Дата":
                            res = calcSource(elementKey, elementValue, dataDoc, context, cacheDoc);
                            if (element.ContainsKey("Формат") && res.ToString() != "")
                                res = calcValue(res, "Дата." + element["Формат"].ToString(), cacheDoc);
                            result.Add(elementKey, res);
                            context.Add(elementKey, res);
                            return;
                    }
                }

                if (element.ContainsKey("Формат")) {
                    res = calcValue(calcSource(elementKey, elementValue, dataDoc, context, cacheDoc), "Число." + element["Формат"].ToString(), cacheDoc);
                    result.Add(elementKey, res);
                    context.Add(elementKey, res);
                    return;
                }

                if (elementValue is JsonString) {
                    res = calcSource(elementKey, elementValue, dataDoc, context, cacheDoc);
                    result[elementKey] = res;
                    context[elementKey] = res;
                    return;
                }

                if (elementValue is JsonObject) {
                    JsonObject group = (JsonObject)elementValue;
                    if (!result.ContainsKey(elementKey))
                        result.Add(elementKey, new JsonObject());
                    if (!context.ContainsKey(elementKey))
                        context.Add(elementKey, new JsonObject());
                    foreach (string key in group.Keys) {
                        IJsonType param;
                        if (Ini.checkTableDoc(group[key])) {
                            if (key == "СвязанныеДокументы")
                                param = calcRelatedTablDoc(key, group[key], dataDoc, context, cacheDoc);
                            else
                                param = calcTablDoc(key, group[key], dataDoc, context, cacheDoc);
                        } else {
                            param = calcIni(key, group[key], dataDoc, context, cacheDoc);
                            if (key == "СвязанныеДокументы")
                                param = calcRelatedDoc((JsonObject)((JsonObject)param)["ТаблДок_ДокументОснование"], cacheDoc);
                        }
                        ((JsonObject)result[elementKey]).Add(key, param);
                        ((JsonObject)context[elementKey]).Add(key, param);
                    }
                    return;
                }

                throw new Exception(string.Format("calcElement({0}) -> некорректное описание параметра в файле настроек", elementKey));
            } catch (Exception e) {
                throw new Exception(string.Format("calcElement({1}) -> {0}.", e.Message, elementKey), e);
            }
        }

        /// <summary>
        /// Works out the ini of a table part once per row of the 1C table that its first node names;
        /// each row is in the context under that node's Имя.
        /// </summary>
        private IJsonType calcTablDoc(string name, IJsonType parent, JsonObject dataDoc, JsonObject baseContext, DictJsonObject cacheDoc) {
            try {
                JsonObject context = Ini.copyJson(baseContext);
                JsonObject param = (JsonObject)((JsonArray)parent)[0];
                string key = param["Имя"].ToString();
                IJsonType source = calcSource(key, param["Значение"], dataDoc, context, cacheDoc);
                if (!(source is JsonObject))
                    return (JsonString)"";
                baseContext[key] = source;

                ComObject comTabl = ComCash.Get(((JsonObject)source)["data"].ToString());
                JsonArray resultArray = new JsonArray();
                int count = (int)comTabl.invoke("Количество").Value;
                for (int i = 0; i < count; i++) {
                    context[key] = getDescriptionComObject(comTabl.invoke("Получить", i));
                    resultArray.Add(calcIni(name, parent, dataDoc, context, cacheDoc));
                }
                return resultArray;
            } catch (Exception e) {
                throw new Exception(string.Format("calcTablDoc({1}) -> {0}.", e.Message, name), e);
            }
        }

        /// <summary>
        /// An expression of a setDocument mapping: 'константа'; {Функция}, one of this class's
        /// calculations called with the context; [Имя].Поле… read from the context (through 1C for a
        /// parked object). Anything else gives null: nothing is computed.
        /// </summary>
        private IJsonType calculateValue(string expression, JsonObject context) {
            try {
                if (expression.Length > 1 && expression.StartsWith("'") && expression.EndsWith("'"))
                    return (JsonString)Ini.calcTorvoviaValue(expression);

                if (expression.StartsWith("{") && expression.EndsWith("}")) {
                    MethodInfo method = GetType().GetMethod(expression.Substring(1, expression.Length - 2),
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(JsonObject) }, null);
                    if (method == null)
                        throw new Exception("нет такой функции");
                    object result;
                    try {
                        result = method.Invoke(this, new object[] { context });
                    } catch (TargetInvocationException e) {
                        throw e.InnerException;
                    }
                    if (result is ComObject)
                        return getDescriptionComObject((ComObject)result);
                    return (IJsonType)result;
                }

                if (expression.StartsWith("[")) {
                    string[] parts = expression.Split('.');
                    string name = parts[0].Substring(1, parts[0].Length - 2);
                    if (!context.ContainsKey(name))
                        return null;
                    IJsonType value = context[name];
                    for (int i = 1; i < parts.Length && value != null; i++) {
                        JsonObject obj = value as JsonObject;
                        if (obj == null)
                            return null;
                        if (obj.ContainsKey(parts[i]))
                            value = obj[parts[i]];
                        else if (obj.ContainsKey("type") && obj["type"].ToString() == "Com" && ComCash.ContainsKey(obj["data"].ToString()))
                            value = getJsonValue(ComCash.Get(obj["data"].ToString()).get(parts[i]));
                        else
                            return null;
                    }
                    return value;
                }
                return null;
            } catch (Exception e) {
                throw new Exception(string.Format("calculateValue({1}) -> {0}.", e.Message, expression), e);
            }
        }

        /// <summary>
        /// The own organisation of a document: the Организации item with the ИНН (and КПП) of the
        /// party in the file (СвЮЛ or СвФЛ); an object with Error when there is none.
        /// </summary>
        private IJsonType FindOrganizationOfDocumentTORVOVIA(JsonObject configuration, JsonObject searchData, string key) {
            return findPartyByInn("Организации", searchData, key);
        }

        /// <summary>
        /// A counterparty of a document: the Контрагенты item with the ИНН (and КПП) of the party in
        /// the file; an object with Error when there is none.
        /// </summary>
        private IJsonType FindPartnerOfDocumentTORVOVIA(JsonObject configuration, JsonObject searchData, string key) {
            return findPartyByInn("Контрагенты", searchData, key);
        }

        private IJsonType findPartyByInn(string catalog, JsonObject searchData, string key) {
            JsonObject party = searchData;
            if (searchData.ContainsKey("СвЮЛ"))
                party = (JsonObject)searchData["СвЮЛ"];
            else if (searchData.ContainsKey("СвФЛ"))
                party = (JsonObject)searchData["СвФЛ"];
            string inn = party.ContainsKey("ИНН") ? party["ИНН"].ToString() : "";
            string kpp = party.ContainsKey("КПП") ? party["КПП"].ToString() : "";

            ComObject query = NewObject("Запрос");
            string text = string.Format("ВЫБРАТЬ Стороны.Ссылка ИЗ Справочник.{0} КАК Стороны ГДЕ Стороны.ИНН = &ИНН", catalog);
            query.invoke("УстановитьПараметр", "ИНН", inn);
            if (kpp != "") {
                text += " И Стороны.КПП = &КПП";
                query.invoke("УстановитьПараметр", "КПП", kpp);
            }
            query.set("Текст", text);
            ComObject select = query.invoke("Выполнить").invoke("Выбрать");
            if ((bool)select.invoke("Следующий").Value)
                return getDescriptionComObject(select.get("Ссылка"));

            JsonObject error = new JsonObject();
            error.Add("Error", string.Format("{0}: ИНН {1}{2}", key, inn, kpp != "" ? ", КПП " + kpp : ""));
            return error;
        }

        /// <summary>
        /// The Номенклатура item named like the file row (Название); null when the row has no name or
        /// no item has it.
        /// </summary>
        private IJsonType findNomenclatureSupplier(JsonObject rowFile) {
            if (!rowFile.ContainsKey("Название"))
                return null;
            ComObject query = NewObject("Запрос");
            query.set("Текст", "ВЫБРАТЬ Номенклатура.Ссылка ИЗ Справочник.Номенклатура КАК Номенклатура ГДЕ Номенклатура.Наименование = &Наименование");
            query.invoke("УстановитьПараметр", "Наименование", rowFile["Название"].ToString());
            ComObject select = query.invoke("Выполнить").invoke("Выбрать");
            if ((bool)select.invoke("Следующий").Value)
                return getDescriptionComObject(select.get("Ссылка"));
            return null;
        }

        /// <summary>
        /// A 1C value for a mapped value: a parked object, a catalogue item found by name or an enum
        /// value for {type: "Справочник.Х"/"Перечисление.Х", data}, or the plain string, number or boolean.
        /// </summary>
        private object getComValue(IJsonType value) {
            if (value is JsonObject) {
                JsonObject obj = (JsonObject)value;
                string type = obj.ContainsKey("type") ? obj["type"].ToString() : "";
                string data = obj.ContainsKey("data") ? obj["data"].ToString() : "";
                if (type == "Com" && ComCash.ContainsKey(data))
                    return ComCash.Get(data).Value;
                string[] parts = type.Split('.');
                if (parts[0] == "Справочник")
                    return comConn.get("Справочники").get(parts[1]).invoke("НайтиПоНаименованию", data).Value;
                if (parts[0] == "Перечисление")
                    return comConn.get("Перечисления").get(parts[1]).get(data).Value;
                return null;
            }
            if (value is JsonString)
                return ((JsonString)value).Value;
            if (value is JsonNumber)
                return ((JsonNumber)value).Value;
            if (value is JsonBoolean)
                return (bool)(JsonBoolean)value;
            return null;
        }

        /// <summary>
        /// Creates and writes a document of kind typeDoc from the filled object (arrays are its table
        /// parts); gives the new document parked in ComCash, or the error text.
        /// </summary>
        private IJsonType createDocumentFromObject(string typeDoc, JsonArray iniDoc, JsonObject objectDocument) {
            try {
                ComObject document = comConn.get("Документы").get(typeDoc).invoke("СоздатьДокумент");
                foreach (string key in objectDocument.Keys) {
                    if (objectDocument[key] is JsonArray) {
                        ComObject table = document.get(key);
                        foreach (JsonObject row in (JsonArray)objectDocument[key]) {
                            ComObject line = table.invoke("Добавить");
                            foreach (string field in row.Keys)
                                line.set(field, getComValue(row[field]));
                        }
                    } else {
                        document.set(key, getComValue(objectDocument[key]));
                    }
                }
                document.invoke("Записать");
                return getDescriptionComObject(document.get("Ссылка"));
            } catch (Exception e) {
                string error = e.InnerException != null ? e.InnerException.Message : e.Message;
                Log.WriteError(string.Format("Com1C_8_2.createDocumentFromObject({0}): {1}.", typeDoc, error));
                return (JsonString)string.Format("Ошибка создания документа {0}: {1}.", typeDoc, error);
            }
        }

        /// <summary>
        /// Links the document to a base document of kind baseType that this package already created
        /// (arrayBases), as its ДокументОснование.
        /// </summary>
        private void setRelatedDocuments(string typeDoc, string baseType, IJsonType iniBase, JsonObject objectDocument, JsonArray arrayBases) {
            foreach (JsonObject baseDoc in arrayBases) {
                ComObject comBase = ComCash.Get(baseDoc["data"].ToString());
                if (comBase.invoke("Метаданные").get("Имя").Value.ToString() == baseType)
                    objectDocument["ДокументОснование"] = baseDoc;
            }
        }
    }
}
