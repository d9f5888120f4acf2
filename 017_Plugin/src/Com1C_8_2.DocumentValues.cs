/*
 * Turns descriptor values and objects from a COM application into JSON field values for documents.
 * Live COM objects never go into the JSON: getDescriptionComObject stores each one in ComCash
 * under a fresh GUID string, and descriptors carry that key in "data". calcSelectNumber and
 * calcRelatedTablDoc both evaluate a tabular part and then walk its rows. calcRelatedDoc converts
 * each related document once per unique identifier, using cacheDoc. calcValue formats scalar
 * values by a dotted type string. The Init methods create COM objects only on first use and stamp
 * LastRequestDate, which itsTimeToDispose compares with LifetimeInMin.
 */
namespace Plugin {
    using System;
    using Json;

    using Lib;
    using System.Runtime.InteropServices;

    public partial class Com1C_8_2 : ISBISPlugin, IExtSystems, IDisposable {

        /// <summary>
        /// The first dotted segment of elementValue loses its first and last characters and then
        /// gets the second segment appended. For "&lt;Т&gt;.Н", element1 is "ТН" and the
        /// calcTablDoc key is "ТНН". A value without a dot fails at vals[1], and the catch below
        /// wraps that error.
        /// </summary>
        private IJsonType calcSelectNumber(JsonObject element, string elementKey, IJsonType elementValue, JsonObject dataDoc, JsonObject context, JsonObject result, DictJsonObject cacheDoc) {
            try {
                // Если таблица указана в ссылке, то её нужно вырезать и считать отдельно
                string[] vals = ((JsonString)elementValue).Value.Split(".".ToCharArray());
                string element2 = vals[1];
                string element1 = string.Format("{0}{1}", vals[0].Substring(1, vals[0].Length - 2), element2);
                JsonArray elementArray = new JsonArray();
                JsonObject elementObject = new JsonObject();
                elementObject.Add("Тип", "ТабличнаяЧасть");
                elementObject.Add("Значение", elementValue);
                elementObject.Add("Имя", element1);
                elementArray.Add(elementObject);
                IJsonType calcRelatedTabl = calcTablDoc(string.Format("{0}{1}", element1, element2), elementArray, dataDoc, context, cacheDoc);

                // An array result or an empty string from calcTablDoc yields an empty string
                // instead of a selection.
                if (calcRelatedTabl is JsonArray || (calcRelatedTabl is JsonString && ((JsonString)calcRelatedTabl).Value == "")) {
                    return (JsonString)"";
                }

                // The "СБИС" type strips the first and last characters of the serialized value, so
                // a quoted "3" becomes 3, a zero-based row index.
                string NumberStr = ((JsonString)calcValue(element["Отбор_НомерСтроки"], "СБИС", cacheDoc)).Value;
                int NumberInt = Convert.ToInt32(NumberStr);

                JsonObject outObject = new JsonObject();
                // This reads context[element1], which must hold a "data" array whose row NumberInt
                // has a "v" entry, and a "descr" object with a "field" entry.
                outObject.Add("data", ((JsonObject)((JsonArray)((JsonObject)context[element1])["data"])[NumberInt])["v"]);
                outObject.Add("descr", ((JsonObject)((JsonObject)context[element1])["descr"])["field"]);
                outObject.Add("type", "Отбор");
                return outObject;
            } catch (Exception e) {
                // Each level prefixes its name and key, so nested failures read as a chain of
                // calls.
                throw new Exception(string.Format("calcSelectNumber({1}) -> {0}.", e.Message, elementKey), e);
            }
        }

        private IJsonType calcRelatedTablDoc(string elementKey, IJsonType elementValue, JsonObject dataDoc, JsonObject baseContext, DictJsonObject cacheDoc) {
            try {
                // Working on a copy means the per-row entries added below never reach the caller's
                // context.
                JsonObject baseContextNew = Ini.copyJson(baseContext);
                JsonObject element = (JsonObject)((JsonArray)elementValue)[0];
                string element1 = ((JsonString)element["Имя"]).Value;

                JsonObject calcRelatedTabl = (JsonObject)calcSource(
                    element1,
                    element["Значение"],
                    dataDoc,
                    baseContextNew,
                    cacheDoc
                );

                JsonObject outObjectTablDoc = new JsonObject();
                outObjectTablDoc.Add("data", new JsonObject());
                outObjectTablDoc.Add("type", "ТабличнаяЧасть");
                JsonArray outArrayDoc = new JsonArray();

                // The "data" of the evaluated source is a ComCash key, which is resolved back to
                // the COM collection here.
                ComObject comTabl = ComCash.Get(calcRelatedTabl["data"].ToString());
                int Kol = (int)comTabl.invoke("Количество").Value;
                for (int i = 0; i < Kol; i++) {
                    // Items are fetched by index from 0 to Количество − 1.
                    ComObject comDoc = comTabl.invoke("Получить", i);

                    JsonObject newContext = getDescriptionComObject(comDoc);
                    // The current row is exposed to calcIni under the table's own name, in the
                    // same Com descriptor form as every other COM value.
                    baseContextNew.Add(element1, newContext);

                    // The whole descriptor is re-evaluated for every row. Only rows whose result
                    // has "ТаблДок_ДокументОснование" add an entry, so the array can be shorter
                    // than Kol.
                    IJsonType outDoc = calcIni(elementKey, elementValue, dataDoc, baseContextNew, cacheDoc);
                    if (outDoc is JsonObject) {
                        JsonObject outDocObject = (JsonObject)outDoc;
                        if (outDocObject.ContainsKey("ТаблДок_ДокументОснование")) {
                            outDocObject = (JsonObject)outDocObject["ТаблДок_ДокументОснование"];

                            outArrayDoc.Add(calcRelatedDoc(outDocObject, cacheDoc));
                        }
                    }
                }

                return outArrayDoc;
            } catch (Exception e) {
                throw new Exception(string.Format("calcRelatedDoc({1}) -> {0}.", e.Message, elementKey), e);
            }
        }

        private IJsonType calcRelatedDoc(JsonObject docObject, DictJsonObject cacheDoc) {
            JsonObject outObjectDoc = new JsonObject();
            try {
                // An XDTO serializer turns the document's unique identifier into a string, and
                // that string is the cacheDoc key.
                ComObject comDoc = ComCash.Get(docObject["data"].ToString());
                ComObject comDataXDTOFactory = NewObject("XDTOFactory");
                ComObject comDataXDTOSerializer = NewObject("XDTOSerializer", comDataXDTOFactory.Value);
                string comDataXMLString_id = comDataXDTOSerializer.invoke("XMLString", comDoc.invoke("УникальныйИдентификатор").Value).Value.ToString();
                
                string idType = comDoc.invoke("Метаданные").get("Имя").Value.ToString();

                // On a cache miss with no ini section for the metadata name, the result stays an
                // empty object that still receives Идентификатор and Тип1С below.
                if (!cacheDoc.ContainsKey(comDataXMLString_id)) {
                    // проверяем есть ли такой документ в ini файле
                    JsonObject iniDoc = ini.getIniByName(idType);
                    if (iniDoc != null) {
                        // The document descriptor itself is the data source, and the context
                        // starts empty.
                        outObjectDoc = (JsonObject)calcIni(idType, ini.getIniByName(idType), docObject, new JsonObject(), cacheDoc);
                    }
                } else {
                    // если же такой документ был копируем его из кэша
                    outObjectDoc = cacheDoc.get(comDataXMLString_id);
                }

                if (!outObjectDoc.ContainsKey("Идентификатор")) {
                    // The "type:id" form produced here is the one that Uid parses.
                    outObjectDoc.Add("Идентификатор", idType + ":" + comDataXMLString_id);
                }
                outObjectDoc.Add("Тип1С", comDoc.invoke("Метаданные").get("Имя").Value.ToString());
            } catch (Exception e) {
                throw new Exception(string.Format("calcRelatedDoc() -> {0}.", e.Message), e);
            }
            return outObjectDoc;
        }

        private IJsonType calcValue(IJsonType elementValue, string typeElement, DictJsonObject cacheDoc) {
            string result;
            IJsonType outResult;
            try {
                switch (typeElement) {
                    // "СБИС" strips the outer characters of the serialized value. The plain scalar
                    // type names pass the value through unchanged.
                    case "СБИС":
                        string strVal = elementValue.ToString();
                        outResult = (JsonString)strVal.Substring(1, strVal.Length - 2);
                        return outResult;
                    case "Строка":
                    case "Булево":
                    case "Число":
                    case "Дата":
                        outResult = elementValue;
                        return outResult;
                }

                // All other types are dotted, with the base type first, for example
                // "Дата.ДФ=ггггммдд".
                string[] typeVal = typeElement.Split(".".ToCharArray());
                JsonObject outObject = new JsonObject();

                switch (typeVal[0]) {
                    case "Дата":
                        if (!(elementValue is JsonObject)) {
                            result = elementValue.ToString();
                            // "01.01.0100" is treated as an empty date.
                            if (result == "01.01.0100") {
                                result = "";
                            } else {
                                // Replacing "T" with a space makes ISO-style text fit the pattern.
                                // A null provider means the current culture is used.
                                result = result.Replace("T", " ");
                                try {
                                    DateTime resDate = DateTime.ParseExact(result, "dd.MM.yyyy H:mm:ss", null);
                                    // Substring(5) skips "Дата.". An unrecognised format keeps the
                                    // parsed text as it is. For example, "05.03.2021 7:04:09" with
                                    // ДФ=ггггммдд gives "20210305".
                                    switch (typeElement.Substring(5)) {
                                        case "ДФ=ггггммдд":
                                            result = resDate.ToString("yyyyMMdd");
                                            break;
                                        case "ДФ=dd.MM.yyyy":
                                            result = resDate.ToString("dd.MM.yyyy");
                                            break;
                                        case "ДФ=HH.mm.ss":
                                            result = resDate.ToString("HH.mm.ss");
                                            break;
                                        case "ДФ=HH:mm":
                                            result = resDate.ToString("HH:mm");
                                            break;
                                    }
                                    // The check is repeated because ДФ=dd.MM.yyyy can itself
                                    // produce the empty-date text.
                                    if (result == "01.01.0100") {
                                        result = "";
                                    }
                                } catch (Exception e) {
                                    throw new Exception(string.Format("calcValue({1}) Дата {2} -> {0}.", e.Message, elementValue, result), e);
                                }
                            }
                            outResult = (JsonString)result;
                        } else {
                            outResult = (JsonString)"";
                        }
                        return outResult;
                    case "Число":
                        // Substring(6) skips "Число.".
                        string typeStr = typeElement.Substring(6);
                        int indStr = typeStr.IndexOf("ЧДЦ=");
                        result = elementValue.ToString();

                        if (indStr >= 0 && elementValue is JsonNumber) {
                            double dblVal = ((JsonNumber)elementValue).Value;
                            // The digit count is read between "ЧДЦ=" and the next ";". For
                            // "Число.ЧДЦ=2;", the value 3.14159 becomes "3.14". Without a
                            // following ";", Substring throws and the catch wraps the error.
                            int indNum = Convert.ToInt16(typeStr.Substring(indStr + 4, typeStr.IndexOf(";", indStr + 4) - indStr - 4));
                            if (indNum > 0) {
                                result = dblVal.ToString("F" + indNum.ToString());
                            } else {
                                result = string.Format("{0:0}", dblVal);
                            }
                        }
                        // A culture-specific decimal comma is normalised to a dot.
                        outResult = (JsonString)result.Replace(",", ".");
                        return outResult;
                    case "Перечисление":
                        outResult = elementValue;
                        return outResult;
                    case "Документ":
                    case "Справочник":
                        string comStr = elementValue.ToString();

                        // Only an empty string produces {data:"", type:<second segment>}. Any
                        // other value returns an empty object.
                        if (comStr == "") {
                            outObject.Add("data", (JsonString)"");
                            outObject.Add("type", typeVal[1]);
                        }
                        outResult = outObject;
                        return outResult;
                }
                // An unknown base type yields an empty string.
                outResult = (JsonString)"";
                return outResult;
            } catch (Exception e) {
                throw new Exception(string.Format("calcValue() -> {0}.", e.Message), e);
            }
        }

        /// <summary>
        /// A new GUID per call means the same COM object registered twice gets two distinct keys.
        /// </summary>
        private JsonObject getDescriptionComObject(ComObject comValue) {
            JsonObject outObject = new JsonObject();
            string uuid = Guid.NewGuid().ToString();
            ComCash.Set(uuid, comValue);
            outObject.Add("type", "Com");
            outObject.Add("data", uuid);
            return outObject;
        }

        private void InitApplication() {
            // A second call returns early and does not refresh LastRequestDate.
            if (comApp != null)
                return;
            try {
                comApp = new ComObject(comAppName);
            } catch (Exception e) {
                throw new Exception(string.Format("InitApplication(Не удалось инициализировать Application) -> {0}.", e.Message), e);
            }
            LastRequestDate = DateTime.UtcNow;
        }

        private void InitComConnector() {
            if (comConn != null)
                return;

            try {
                comConn = new ComObject(comConnName);
            } catch (Exception e) {
                // After the first failure, registration is attempted once. Creation is retried
                // only if registryCOM returns JsonBoolean true.
                IJsonType reg = registryCOM();
                if (reg.GetType().Name == "JsonBoolean" && (JsonBoolean)reg == true) {
                    try {
                        comConn = new ComObject(comConnName);
                    } catch (Exception e2) {
                        // The retry's message is reported, but the original failure is kept as the
                        // inner exception.
                        throw new Exception(string.Format("InitComConnector(Не удалось инициализировать ComConnector) -> {0}.", e2.Message), e);
                    }
                } else {
                    throw new Exception(string.Format("InitComConnector(Не удалось зарегистрировать ComConnector) -> {0}.", e.Message), e);
                }
            }
            LastRequestDate = DateTime.UtcNow;
        }


        public bool itsTimeToDispose() {
            // Idle time is measured from the last LastRequestDate stamp, in UTC.
            return (DateTime.UtcNow - LastRequestDate).TotalMinutes > LifetimeInMin;
        }

        public void Dispose() {
            try {
                // If logout throws, comConn.Dispose is skipped. Errors are logged rather than
                // rethrown.
                logout();
                comConn.Dispose();
            } catch (Exception e) {
                Log.WriteError("extCom1C.Dispose: " + e.ToString());
            }
        }
    }


}
