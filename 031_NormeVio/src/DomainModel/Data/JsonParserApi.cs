/*
 * Reads error information from JSON response strings and looks up fields in parsed JSON objects.
 * GetErrorCode follows a fixed key path down to a numeric code. ThereAreErrors reads a count from
 * the "result" object and, if that fails, falls back to CheckErrorCodeByIndex, which finds the
 * "ErrorCode" column through GetIndexParamInJson. Failures come back as -1 or false instead of
 * exceptions.
 */
using System;
using System.Collections.Generic;
using Json;
using Lib.Records;
using NormeVio.Common;

namespace NormeVio.DomainModel.Data
{
    public class JsonParserApi
    {
        public static int GetErrorCode(string response)
        {
            try
            {
                JsonObject json = Json.JsonConvert.Deserialize<JsonObject>(response);
                // ParseError removes keys from the list as it descends, so a new list is built on
                // every call.
                return ParseError(json, new List<string>(new[] { "error", "data", "addinfo", "КодОшибки" }));
            }
            catch (Exception e)
            {
                // Any exception raised while parsing or walking the path gives -1.
                return -1;
            }
        }

        private static int ParseError(JsonObject json, List<string> pathFindParams)
        {
            if (json == null)
                return -1;

            IJsonType data = json[pathFindParams[0]];
            // Drops the key just used so the recursive call starts at the next one.
            pathFindParams.RemoveRange(0, 1);
            if (pathFindParams.Count != 0)
                return ParseError(data as JsonObject, pathFindParams);
            // At the last key the value's text must be an integer, e.g. "5" gives 5.
            return Int32.Parse(data.ToString());
        }

        public static bool ThereAreErrors(string json)
        {
            bool iRet = false;
            try
            {
                JsonObject jsonResult = (JsonObject)Json.JsonConvert.Deserialize<JsonObject>(json)["result"];
                try
                {
                    Record rec = Lib.Records.Record.FromJson(jsonResult);
                    if (rec.GetInteger("КолСОшибками") != 0)
                        iRet = true;
                }
                catch (Exception e)
                {
                    // Reached when the result can't be read as a record or lacks the count. An
                    // exception here skips the assignment and reaches the outer catch, so the
                    // result stays false.
                    iRet = CheckErrorCodeByIndex(jsonResult);
                }
            }
            catch (Exception e)
            {
                LogWriter.Instance.Write(string.Format(@"Не удалось получить признак ошибки из json ответа '{0}'", json));
            }
            return iRet;
        }

        private static bool CheckErrorCodeByIndex(JsonObject jsonResult)
        {
            int interResult;
            JsonArray s = jsonResult["d"] as JsonArray;
            // Only the first row of "d" is examined.
            IJsonType rez = (JsonArray) s[0]; //Чтобы зайти в массив

            IJsonType data = ((JsonArray) rez)[GetIndexParamInJson(jsonResult, "ErrorCode")];

            // Any value whose text parses as an integer counts as an error.
            if (Int32.TryParse(data.ToString(), out interResult)) // значение не null
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Получаем индекс значения в json запросе.
        /// </summary>
        /// <param name="json">Json объект</param>
        /// <param name="_params">Параметр</param>
        public static int GetIndexParamInJson(JsonObject json, string _params)
        {
            try
            {
                int indexParams = -1;
                JsonArray s = json["s"] as JsonArray;
                foreach (var item in s)
                    foreach (KeyValuePair<string, IJsonType> sObj in item as JsonObject)
                        if (sObj.Value.ToString() == _params)
                        {
                            // Position of the first descriptor having any property value equal to
                            // the name, e.g. [{"n":"Id"},{"n":"ErrorCode"}] with "ErrorCode" gives
                            // 1.
                            return s.IndexOf(item);
                        }

                return indexParams;
            }
            catch (Exception ex)
            {
                LogWriter.Instance.Write("GetIndexParamInJson ERROR - " + ex, LogType.Critical);
                return -1;
            }
        }
        
        /// <summary>
        /// Получение nодержимого поля, с проверкой существования поля
        /// </summary>
        /// <param name="jsobObj"></param>
        /// <param name="fieldName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string TryGetValue(JsonObject jsobObj, string fieldName, string defaultValue="")
        {
            // A null object or an absent key both give defaultValue.
            return jsobObj != null
                ? (jsobObj.ContainsKey(fieldName) ? jsobObj[fieldName].ToString() : defaultValue)
                : defaultValue;
        }
    }
}
